/*
 * Parses comma-separated Item:Amount text into Ingredient objects, stopping at the first bad entry
 * with a message explaining it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class Ingredient
    {
        internal readonly string Item;
        internal readonly int Amount;
        internal Ingredient(string item, int amount) { Item = item; Amount = amount; }
    }

    internal static class IngredientParser
    {
        private static readonly System.Text.RegularExpressions.Regex ItemName = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        internal static bool TryParse(string text, Func<string, bool> exists, out Ingredient[] ingredients, out string error)
        {
            // Outputs are set first so every failure returns an empty array rather than a partial
            // list.
            ingredients = Array.Empty<Ingredient>(); error = null;
            if (string.IsNullOrWhiteSpace(text)) { error = "Ingredients cannot be empty."; return false; }
            List<Ingredient> parsed = new List<Ingredient>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // A trailing or doubled comma yields an empty part, which fails the two-field check.
            foreach (string part in text.Split(','))
            {
                string[] fields = part.Trim().Split(':');
                if (fields.Length != 2 || !ItemName.IsMatch(fields[0].Trim()) ||
                    !int.TryParse(fields[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int amount) || amount < 1 || amount > 1000)
                { error = "Expected Item:Amount (1-1000), found '" + part + "'."; return false; }
                string item = fields[0].Trim();
                // Ordinal comparison makes 'Wood' and 'wood' distinct, so both are accepted.
                if (!seen.Add(item)) { error = "Duplicate ingredient '" + item + "'."; return false; }
                // A null exists callback skips the lookup and accepts any well-formed name.
                if (exists != null && !exists(item)) { error = "Unknown item '" + item + "'."; return false; }
                parsed.Add(new Ingredient(item, amount));
            }
            ingredients = parsed.ToArray();
            return true;
        }
    }

}
