/*
 * Creates one placeable feast platter per Menu dish. For each dish it clones a vanilla feast
 * prefab and its prepared material, copies food stats and build category from a per-dish template
 * item, and registers the material's recipe at the preparation table. Register fills the platters
 * and recipes lists that AddToServingTray and SetCraftingEnabled walk later, so those two only act
 * on dishes Register has already processed. All display strings go into one English translation
 * batch after the loop.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling
{
    internal sealed class FishFeasts
    {
        /// <summary>
        /// Platter prefabs collected by Register; AddToServingTray hands them to the serving tray's
        /// piece table, and an empty list makes that a no-op.
        /// </summary>
        private readonly List<GameObject> platters = new List<GameObject>();
        private readonly List<Recipe> recipes = new List<Recipe>();
        /// <summary>
        /// Each dish gives its Id, display name, description, the Tier key that picks its template
        /// item, a mesh id for the art, and Prefab:Amount ingredient pairs for the prepared
        /// material.
        /// </summary>
        internal static readonly FishFeast[] Menu = new[]
        {
            new FishFeast("ReedbankSmokeBoard","Reedbank Smoke Board","Smoked perch, pike and trollfish share a board with strips of honey-glazed giant herring.","FeastSwamps","reedbank-smoke-board",("Fish1",2),("Fish2",1),("Fish5",1),("Fish6",1),("Honey",3)),
            new FishFeast("FjordFishCakes","Fjord Fish Cakes","Flakes of tuna, coral cod, cave tetra and grouper are pressed into golden barley cakes.","FeastPlains","fjord-fish-cakes",("Fish3",1),("Fish8",1),("Fish4_cave",1),("Fish7",2),("BarleyFlour",4)),
            new FishFeast("MistwaterSkewers","Mistwater Skewers","Anglerfish, dressed pufferfish and silver herring are threaded between violet magecaps.","FeastMistlands","mistwater-skewers",("Fish9",1),("Fish12",1),("BA_SilverHerring",3),("MushroomMagecap",3)),
            new FishFeast("EmberAndIceFeast","Ember and Ice Feast","Seared magmafish, northern salmon, shark and swordfish are finished with tart crushed vineberries.","FeastDeepNorth","ember-and-ice-feast",("Fish11",1),("Fish10",1),("BA_BorealShark",1),("BA_OceanSwordfish",1),("Vineberry",4))
        };
        internal void Register(bool enabled)
        {
            // Keys are added with Add, so two dishes whose Ids lowercase to the same key would
            // throw when the second one is reached.
            var names = new Dictionary<string, string>();
            foreach (var dish in Menu)
            {
                var item = new CustomItem(dish.Id, "FeastOceans");
                var material = new CustomItem(dish.PreparedId, "FeastOceans_Material");
                var template = PelagicFishing.Ingredient(dish.Tier).m_itemData.m_shared;
                var itemData = item.ItemDrop.m_itemData.m_shared;
                var preparedData = material.ItemDrop.m_itemData.m_shared;
                // For ReedbankSmokeBoard the key is item_reedbanksmokeboard, giving that key plus
                // _prepared, _desc and _serve entries that the $-prefixed names below resolve
                // through.
                var key = "item_" + dish.Id.ToLowerInvariant();
                names.Add(key, dish.Name);
                names.Add(key + "_prepared", "Prepared " + dish.Name);
                names.Add(key + "_desc", dish.Description);
                names.Add(key + "_serve", dish.Description + " Set it out with a serving tray.");
                itemData.m_name = "$" + key;
                itemData.m_description = "$" + key + "_desc";
                itemData.m_food = template.m_food;
                itemData.m_foodStamina = template.m_foodStamina;
                itemData.m_foodEitr = template.m_foodEitr;
                itemData.m_foodBurnTime = template.m_foodBurnTime;
                itemData.m_foodRegen = template.m_foodRegen;
                preparedData.m_name = "$" + key + "_prepared";
                preparedData.m_description = "$" + key + "_serve";
                var piece = item.ItemPrefab.GetComponent<Piece>();
                piece.m_name = itemData.m_name;
                piece.m_description = itemData.m_description;
                piece.m_category = PelagicFishing.Ingredient(dish.Tier).GetComponent<Piece>().m_category;
                // Placing the platter consumes one prepared material, and m_recover gives it back
                // when the piece is removed.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = material.ItemDrop, m_amount = 1, m_recover = true } };
                piece.m_icon = FittingItemArt.LoadIcon(dish.Id);
                itemData.m_icons = preparedData.m_icons = new[] { piece.m_icon };
                FishFeastArt.Apply(item.ItemPrefab, material.ItemPrefab, dish.MeshId);
                // The material is added first because the platter's requirement points at it; a
                // failure throws out of the loop, so no later dish is registered.
                if (!ItemManager.Instance.AddItem(material) || !ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + dish.Name);
                platters.Add(item.ItemPrefab);
                recipes.Add(PelagicFishing.Recipe(material, "piece_preptable", 1, 1, dish.Ingredients));
            }
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", names);
            // Recipes start in the state the caller passes and can be toggled later through
            // SetCraftingEnabled without registering again.
            SetCraftingEnabled(enabled);
        }
        internal void AddToServingTray()
        {
            foreach (var platter in platters)
                PieceManager.Instance.RegisterPieceInPieceTable(platter, "_FeasterPieceTable", null);
        }
        internal void SetCraftingEnabled(bool enabled) { foreach (var recipe in recipes) recipe.m_enabled = enabled; }
    }
}
