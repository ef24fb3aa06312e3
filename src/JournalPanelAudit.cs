/*
 * Runs the catch journal panel through a scripted UI check as a coroutine. It clears the player's
 * saved journal, opens the book through the inventory GUI's private right-click handler, then
 * writes an encoded test journal into the player's custom data and checks the panel's counts,
 * filters, page button, close button and handling of an unreadable save. A failed check throws,
 * and each checkpoint saves a PNG of the panel canvas under root. The caller must step it with
 * MoveNext so frames pass between UI actions.
 */
using System;
using System.IO;
using System.Linq;

namespace BetterAngling {
    internal static class JournalPanelAudit {
        internal static System.Collections.IEnumerator Run(string root, Player player, BepInEx.Logging.ManualLogSource log) {
            // Records whether a journal string existed, so the finally block can restore that
            // exact value or remove the key again.
            string oldData; bool hadData = player.m_customData.TryGetValue("BetterAngling.Journal.v1", out oldData);
            try {
                player.m_customData.Remove("BetterAngling.Journal.v1");
                // Single throws unless exactly one inventory item has the journal drop prefab, so
                // a missing or duplicated book stops the run here.
                ItemDrop.ItemData journal = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "BA_CatchJournal");
                InventoryGui.instance.Show(null, 1);
                yield return null;
                // The handler is private, so it is reached by reflection. It is called with the
                // player grid, the journal item and a default grid position, as a real click
                // would.
                HarmonyLib.AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, journal, default(Vector2i) });
                // A realtime wait is not affected by the game's time scale.
                yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                CatchJournalPanel panel = UnityEngine.Object.FindFirstObjectByType<CatchJournalPanel>();
                if (panel == null || !ExpeditionGear.Instance.IsOpen || panel.VisibleCount != 0) throw new System.Exception("Native journal right-click did not show empty panel.");
                IterationAudit.CaptureCanvas(panel.GetComponent<UnityEngine.Canvas>(), Path.Combine(root, "journal-empty.png"));
                var general = new JournalState();
                // Grouping by Fish and keeping the first catalog row gives one entry per species,
                // so Entries.Add never gets a duplicate key from this loop.
                foreach (var food in FoodCatalog.All.GroupBy(f => f.Fish).Select(g=>g.First())) {
                    ItemDrop.ItemData fish = EquipmentRecord.Create(food.Fish);
                    var e = new JournalEntry { Species = food.Fish, Name = Localization.instance.Localize(fish.m_shared.m_name), Biome = food.Biome, World = "AnglingLab MP", Count = 6, BestLevel = 3, BestWeight = fish.GetWeight(-1), Position = new UnityEngine.Vector3(-52,30,39) };
                    e.Methods.Add("Rod"); e.Methods.Add("Net"); general.Entries.Add(e.Species,e);
                }
                // No BestWeight is set here, which the empty weight-text check under the wildlife
                // filter relies on.
                var wildlife = new JournalEntry { Species = "BetterAngling_GiantWhale", Name = "Giant sperm whale", Biome = "Ocean", World = "AnglingLab MP", Count = 2, BestLevel = 3, Position = new UnityEngine.Vector3(-52,30,39) };
                wildlife.Methods.Add("Sighting"); general.Entries.Add(wildlife.Species, wildlife);
                // The encoded journal is stored under the same key before the filter changes. The
                // checks that follow expect the panel to show entries from it.
                string encoded = CatchJournal.Encode(general); player.m_customData["BetterAngling.Journal.v1"] = encoded; panel.SetFilter(2);
                yield return null;
                if (panel.VisibleCount != 1 || panel.SelectedSpecies != "BetterAngling_GiantWhale" || panel.WeightText != "") throw new System.Exception("Wildlife filter or weight display incorrect.");
                if (panel.LocationText != JournalBearings.Describe(wildlife)) throw new System.Exception("Wildlife page did not show the recorded sailing directions.");
                IterationAudit.CaptureCanvas(panel.GetComponent<UnityEngine.Canvas>(), Path.Combine(root, "journal-wildlife.png"));
                panel.SetFilter(1);
                yield return null;
                if (panel.VisibleCount != 8 || panel.WeightText == "") throw new System.Exception("Catch page or weight display incorrect.");
                IterationAudit.CaptureCanvas(panel.GetComponent<UnityEngine.Canvas>(), Path.Combine(root, "journal-catches.png"));
                // Single throws unless exactly one child button is labelled ">", so a duplicated
                // or missing page control fails here.
                panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b=>b.GetComponentInChildren<UnityEngine.UI.Text>().text == ">").onClick.Invoke();
                if (panel.VisibleCount != 4) throw new System.Exception("Journal pagination lost discovered species.");
                // An exact string comparison proves that browsing and paging did not rewrite the
                // saved data.
                if (player.m_customData["BetterAngling.Journal.v1"] != encoded) throw new System.Exception("Reading altered saved catch records.");
                panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b=>b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Close").onClick.Invoke();
                if (ExpeditionGear.Instance.IsOpen) throw new System.Exception("Journal close button left input shield open.");
                yield return null;
                // Stores a string that is not a valid encoding, then reopens the journal through
                // the gear's own entry point rather than a right-click.
                player.m_customData["BetterAngling.Journal.v1"] = "invalid saved journal"; ExpeditionGear.Instance.OpenJournal(player);
                yield return null;
                // The panel is looked up again after the close and reopen instead of reusing the
                // earlier reference, and it is refreshed explicitly before the checks.
                panel = UnityEngine.Object.FindFirstObjectByType<CatchJournalPanel>(); panel.Refresh();
                if (panel.VisibleCount != 0 || player.m_customData["BetterAngling.Journal.v1"] != "invalid saved journal") throw new System.Exception("Unreadable journal was changed or exposed stale entries.");
                IterationAudit.CaptureCanvas(panel.GetComponent<UnityEngine.Canvas>(), Path.Combine(root,"journal-unreadable.png"));
                log.LogInfo("[JOURNAL UI PASS] Native book right-click, empty state, catch/wildlife filters, pagination, sighting stats, saved-data preservation, unreadable state and close button verified.");
            } finally {
                // Runs when the iterator finishes, throws or is disposed, so the UI is closed and
                // the player's journal restored even after a failed check.
                ExpeditionGear.Instance.Close(); InventoryGui.instance.Hide();
                if (hadData) player.m_customData["BetterAngling.Journal.v1"] = oldData; else player.m_customData.Remove("BetterAngling.Journal.v1");
            }
        }
    }
}
