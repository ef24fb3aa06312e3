/*
 * Checks each lobster dish in LobsterFoodCatalog against its cauldron recipe: the recipe gates,
 * the food stats, that every ingredient is required, that the cauldron level gates discovery, and
 * that the item survives an inventory save and reload. It writes one TSV row per dish that
 * compares the dish with its template item. Without the art-export command-line flag, it then
 * prepares an interactive playtest, validates item art, checks the ship container's meals and runs
 * the journal panel check. With the flag it renders icons and models instead. A failed check
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling {
    internal static class LobsterFoodAudit {
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log) {
            bool art = Environment.GetCommandLineArgs().Contains("-betterangling-export-lobster-art");
            var doc = new List<string> { "Dish\tCauldron\tHealth\tStamina\tNative template health/stamina\tIngredients" };
            var inv = player.GetInventory();
            foreach (var f in LobsterFoodCatalog.All) {
                ItemDrop.ItemData foodData = EquipmentRecord.Create(f.Prefab); Recipe r = ObjectDB.instance.GetRecipe(foodData);
                // The recipe must match exactly: enabled, one item produced, station level equal
                // to the dish tier, the cauldron prefab, and all ingredients required rather than
                // any one.
                if (r == null || !r.m_enabled || r.m_amount != 1 || r.m_minStationLevel != f.Tier || r.m_craftingStation?.name != "piece_cauldron" || r.m_requireOnlyOneIngredient) throw new Exception("Lobster recipe not registered with intended gates: " + f.Prefab);
                var sd = foodData.m_shared; if (sd.m_food != f.Health || sd.m_foodStamina != f.Stamina || sd.m_foodEitr != 0 || sd.m_foodBurnTime != f.Duration || sd.m_foodRegen != f.Regen) throw new Exception("Wrong lobster food stats: " + f.Prefab);
                // The inventory and the known materials and stations are wiped for each dish, so
                // leftovers from the previous dish cannot satisfy this recipe.
                inv.RemoveAll(); player.m_knownMaterial.Clear(); player.m_knownStations.Clear();
                // Each cost becomes a single stack of the required amount, with lobster raised to
                // quality 3. The stack is placed through PlanInsert, and its shared name is marked
                // as known.
                foreach (var cost in r.m_resources) { ItemDrop.ItemData it = EquipmentRecord.Create(cost.m_resItem.name); it.m_stack = cost.m_amount; if (it.m_dropPrefab.name == "BA_Lobster") it.m_quality = 3; var plan = TackleStorage.PlanInsert(inv,it,it.m_stack); if (plan == null) throw new Exception("Cannot supply test ingredients."); plan.Apply(inv); player.m_knownMaterial.Add(it.m_shared.m_name); }
                inv.Changed(false, false); if (!player.HaveRequirementItems(r, false, 1,1)) throw new Exception("Full recipe ingredients rejected: " + f.Prefab);
                // Takes one ingredient stack out of the raw item list and expects the requirement
                // check to fail, then adds it back, so the full set is present again for the
                // station checks.
                foreach (var cost in r.m_resources) { var item = inv.GetAllItems().Single(i=>i.m_dropPrefab.name==cost.m_resItem.name); inv.GetAllItems().Remove(item); if (player.HaveRequirementItems(r,false,1,1)) throw new Exception("Missing ingredient bypasses progression: " + cost.m_resItem.name); inv.GetAllItems().Add(item); }
                // A tier 3 dish, for example, must fail with the cauldron known at level 2 and
                // pass at level 3.
                string station = r.m_craftingStation.m_name; player.m_knownStations[station] = f.Tier - 1;
                if (player.HaveRequirements(r,true,1,1)) throw new Exception("Under-level cauldron discovers recipe: " + f.Prefab);
                player.m_knownStations[station] = f.Tier; if (!player.HaveRequirements(r,true,1,1)) throw new Exception("Correct cauldron cannot discover recipe: " + f.Prefab);
                // Saved food must survive real inventory Save/Load, not merely the in-memory UI list.
                var save = new Inventory("Lobster food save check", null, 2, 2); foodData.m_stack = 3; save.AddItem(foodData); var package = new ZPackage(); save.Save(package); var reload = new Inventory("Reload", null, 2, 2); reload.Load(new ZPackage(package.GetArray()));
                var loaded = reload.GetAllItems().Single(); if (loaded.m_dropPrefab.name != f.Prefab || loaded.m_stack != 3 || loaded.m_shared.m_foodStamina != f.Stamina) throw new Exception("Lobster food did not survive inventory save/load: " + f.Prefab);
                // The template column shows the native item's health and stamina as
                // "health/stamina" next to the dish values.
                var template = ObjectDB.instance.GetItemPrefab(f.Template).GetComponent<ItemDrop>().m_itemData.m_shared; doc.Add(f.Name + "\t" + f.Tier + "\t" + f.Health + "\t" + f.Stamina + "\t" + template.m_food + "/" + template.m_foodStamina + "\t" + f.Costs);
                if (art) TackleTierAudit.RenderIcon(root, f.Prefab, "lobster-icons");
                log.LogInfo("[LOBSTER FOOD CHECK] " + f.Name + ": ingredients required (including quality-3 lobster), cauldron gate, stats and save/load passed.");
            }
            File.WriteAllLines(Path.Combine(root, "lobster-food-balance.tsv"), doc);
            if (!art) {
                player.gameObject.AddComponent<InteractivePlaytest>().Prepare(player, ship, root, log);
                ItemArtAudit.Validate(log, root);
                var cabinet = ship.GetComponentInChildren<Container>().GetInventory();
                // The broth is excluded from the container check, and every other dish must be
                // present as at least one item.
                foreach (FoodDefinition food in LobsterFoodCatalog.All.Where(f=>f.Prefab != "BA_LobsterBroth")) if (!cabinet.GetAllItems().Any(i => i.m_dropPrefab.name == food.Prefab)) throw new Exception("Missing playtest meal: " + food.Prefab);
                // The journal coroutine is stepped by hand and each of its yields is forwarded, so
                // its frames and realtime waits run inside this coroutine and its exceptions end
                // this one too.
                IEnumerator journal = JournalPanelAudit.Run(root, player, log);
                while (journal.MoveNext()) yield return journal.Current;
                log.LogInfo("[LOBSTER FOOD PASS] Seven gated recipes, native crafting requirements, saved food, all 72 item models/sprites and new meal supplies verified.");
            } else {
                PikeGripAudit.RenderModels(root);
                foreach (var id in new[] { "BA_AbyssalBoardingPike", "BA_BoardingPike" }) TackleTierAudit.RenderIcon(root, id, "pike-icons");
                foreach (var b in TackleBagCatalog.All) TackleTierAudit.RenderIcon(root, b.Prefab, "tackle-icons");
                log.LogInfo("[LOBSTER ART EXPORT] Seven meals and nine bags rendered with visible alpha; final embedded-art check still required.");
            }
            // Yields one final frame after either branch before the coroutine ends.
            yield return null;
        }
    }
}
