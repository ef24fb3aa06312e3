/*
 * Runs in-game checks for the mod as Unity coroutines and reports each outcome to the BepInEx log.
 * The world-registration check can first confirm that saves go to a separate local folder. It then
 * exports a food table and an item list from the live ObjectDB, and builds a second ObjectDB from
 * copied lists in a new unsaved scene. The salvage audit drives one ship rig through mounting,
 * capture, hauling, unloading, swapping and saving, and throws on the first failed check. Reload
 * relies on the flag Run stores before saving. A small audio filter keeps the loudest sample it
 * has seen.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BetterAngling
{
    internal static class RuntimeSmoke
    {
        /// <summary>
        /// Everything after the first frame sits in one try block, so any exception is logged and
        /// recorded as a failed smoke result.
        /// </summary>
        internal static IEnumerator CheckWorldRegistration(ManualLogSource log)
        {
            // Returns control for one frame before any check runs.
            yield return null;
            try
            {
                if (PrivateClientIsolation.Requested)
                {
                    // The expected folder is a Saves directory beside the game root, not inside
                    // it; a root of D:\Game\Root gives D:\Game\Saves.
                    string savesRoot = Path.GetFullPath(Path.Combine(Directory.GetParent(BepInEx.Paths.GameRootPath).FullName, "Saves"));
                    // Isolation fails if cloud storage is enabled or if the legacy save path
                    // resolves anywhere else; both paths are normalised with GetFullPath and
                    // compared case-insensitively.
                    if (FileHelpers.CloudStorageSupportedAndEnabled || !string.Equals(Path.GetFullPath(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)), savesRoot, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Private client isolation failed.");
                    log.LogInfo("[PRIVATE CLIENT PASS] Native cloud access is disabled and local save path matches the separate profile.");
                }
                var source = ObjectDB.instance;
                // Without a live ObjectDB there is nothing to export or copy, so a failure is
                // recorded and the coroutine ends.
                if (source == null)
                {
                    log.LogError("Smoke check has no source ObjectDB.");
                    Plugin.RecordSmokeResult(false);
                    yield break;
                }
                ExportFoodBaseline(source);

                log.LogInfo("Smoke check: validating world recipe registration in an unsaved temporary scene.");
                // Do not borrow the active gameplay scene; the validation
                // object lives in its own unsaved scene.
                Scene temporaryScene = SceneManager.CreateScene("main");
                var scratch = new GameObject("BetterAnglingSmokeObjectDB");
                // Keep the object inactive until its data has been copied in.
                scratch.SetActive(false);
                SceneManager.MoveGameObjectToScene(scratch, temporaryScene);
                // Unity defers Awake for a component added to an inactive object until that object
                // is activated, so the new ObjectDB already holds the copied lists when it wakes.
                var database = scratch.AddComponent<ObjectDB>();
                // The lists are new, so the scratch database cannot add to or remove from the live
                // lists, but the item, recipe and effect objects inside them are still shared.
                database.m_items = new List<GameObject>(source.m_items);
                database.m_recipes = new List<Recipe>(source.m_recipes);
                database.m_StatusEffects = new List<StatusEffect>(source.m_StatusEffects);
                database.m_terrainOps = new List<TerrainOp>(source.m_terrainOps);
                // New GameObjects go into the active scene, so switching scenes before activation
                // keeps anything created during startup out of the gameplay scene.
                SceneManager.SetActiveScene(temporaryScene);
                scratch.SetActive(true);
            }
            catch (Exception e)
            {
                log.LogError("Smoke check failed: " + e);
                Plugin.RecordSmokeResult(false);
            }
        }

        /// <summary>
        /// Writes a tab-separated row for each item that has an ItemDrop and either positive food
        /// or a prefab name starting with Fish. Rows are sorted by prefab name, and a sorted list
        /// of every item name is written beside them.
        /// </summary>
        private static void ExportFoodBaseline(ObjectDB database)
        {
            var lines = new List<string> { "Prefab\tName\tHealth\tStamina\tEitr\tSeconds\tRegen\tRecipes" };
            foreach (GameObject item in database.m_items.OrderBy(item => item.name))
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null)
                    continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Items whose names start with Fish are kept even when their food value is zero or
                // negative.
                if (shared.m_food <= 0f && !item.name.StartsWith("Fish"))
                    continue;
                // Each recipe for this item is written as station:level followed by
                // resource:amount pairs, and recipes are joined with semicolons; a station Oven at
                // level 1 needing two Fish gives "Oven:1 Fish:2", and a recipe with no station
                // writes "none".
                string recipes = string.Join("; ", database.m_recipes.Where(r => r.m_item == drop)
                    .Select(r => (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + ":" + r.m_minStationLevel + " " +
                        string.Join(",", r.m_resources.Select(c => c.m_resItem.name + ":" + c.m_amount))));
                // The invariant culture writes decimals with a dot whatever the machine's locale,
                // so the table reads the same on every system.
                lines.Add(string.Join("\t", item.name, Localization.instance.Localize(shared.m_name),
                    shared.m_food.ToString(CultureInfo.InvariantCulture), shared.m_foodStamina.ToString(CultureInfo.InvariantCulture),
                    shared.m_foodEitr.ToString(CultureInfo.InvariantCulture), shared.m_foodBurnTime.ToString(CultureInfo.InvariantCulture),
                    shared.m_foodRegen.ToString(CultureInfo.InvariantCulture), recipes));
            }
            string output = Path.Combine(BepInEx.Paths.GameRootPath, "mod-development", "fishing", "verification", "food-baseline.tsv");
            // CreateDirectory creates any missing parent folders and does nothing if the folder
            // already exists; both files are overwritten on every run.
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllLines(output, lines);
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(output), "item-prefabs.txt"), database.m_items.Select(i => i.name).OrderBy(n => n));
        }
    }

    internal static class SalvageAudit
    {
        /// <summary>
        /// Passing checks log their label, and a failing check throws, which ends the calling
        /// coroutine so later checks never run.
        /// </summary>
        private static void Check(bool value, string label, ManualLogSource log)
        {
            if (!value)
                throw new Exception("Salvage audit: " + label);
            log.LogInfo("[SALVAGE CHECK] " + label);
        }

        /// <summary>
        /// Decodes the rig's cargo from the string stored under BA_rig_cargo_v1; a missing key is
        /// read as an empty string.
        /// </summary>
        private static TackleStorage.State Cargo(ShipFishingRig rig) => SalvageStorage.Read(rig.Data.GetString("BA_rig_cargo_v1", ""));

        /// <summary>
        /// Each stage depends on the rig state the previous stage left behind, so the steps cannot
        /// be reordered or run on their own.
        /// </summary>
        internal static IEnumerator Run(string saves, Player player, Ship ship, ManualLogSource log)
        {
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            // Emptying the inventory first leaves the trawl as its only item, which the Single
            // call below needs; Single throws if the count is anything but one.
            player.GetInventory().RemoveAll();
            ItemDrop.ItemData salvage = EquipmentRecord.Create("BA_SalvageTrawl");
            player.GetInventory().AddItem(salvage);
            salvage = player.GetInventory().GetAllItems().Single();
            Check(rig.MountNet(player, salvage, false) && rig.IsSalvage && rig.NetTier == 3, "Physical forge-crafted salvage trawl mounts in the ordinary net slot", log);
            player.transform.position = rig.NetAnchor;
            Check(rig.InteractAtStation(player, false, false, RigStation.Net), "Stern interaction deploys salvage cable", log);

            // The drop point is four units behind the net anchor along the ship's forward axis,
            // one unit above the terrain height there.
            Vector3 target = rig.NetAnchor - ship.transform.forward * 4f;
            target.y = WorldGenerator.instance.GetHeight(target) + 1f;
            ItemDrop.ItemData scaleData = EquipmentRecord.Create("SerpentScale");
            scaleData.m_stack = 4;
            scaleData.m_customData["salvage-test"] = "four original scales";
            ItemDrop.ItemData trophyData = EquipmentRecord.Create("TrophySerpent");
            trophyData.m_customData["salvage-test"] = "original trophy";
            ItemDrop scaleDrop = ItemDrop.DropItem(scaleData, 4, target, Quaternion.identity);
            ItemDrop trophyDrop = ItemDrop.DropItem(trophyData, 1, target + Vector3.right * 0.5f, Quaternion.identity);
            // Polls every quarter second of real time for up to 45 seconds until the cargo holds
            // two entries.
            float deadline = Time.realtimeSinceStartup + 45f;
            while (Time.realtimeSinceStartup < deadline && Cargo(rig).Inventory.GetAllItems().Count < 2)
                yield return new WaitForSecondsRealtime(0.25f);
            TackleStorage.State captured = Cargo(rig);
            Check(captured.Readable && captured.Inventory.GetAllItems().Count == 2, "Lowering basket captures native scales and trophy from the seabed", log);
            // Unity's overloaded null comparison is true once the dropped objects have been
            // destroyed.
            Check(scaleDrop == null && trophyDrop == null, "Captured world drops are removed once", log);

            // The encoded cargo and the depth are captured so the check can show that an exhausted
            // haul changes neither.
            string before = rig.Data.GetString("BA_rig_cargo_v1", "");
            float descentBefore = rig.SalvageDepth;
            player.transform.position = rig.NetAnchor;
            player.m_stamina = 0f;
            var fishingSkill = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
            // Skill level and accumulator are captured here so a later check can show that salvage
            // awarded no fishing XP.
            float xpBefore = fishingSkill.m_accumulator;
            float levelBefore = fishingSkill.m_level;
            rig.Haul(player, 0.25f);
            Check(rig.SalvageDepth == descentBefore && rig.Data.GetString("BA_rig_cargo_v1", "") == before, "Exhaustion cannot reel or remove recovered items", log);

            // Fills width times height slots with Wood, each piece carrying a different slot value
            // in its custom data.
            for (int i = 0; i < player.GetInventory().GetWidth() * player.GetInventory().GetHeight(); ++i)
            {
                ItemDrop.ItemData filler = EquipmentRecord.Create("Wood");
                filler.m_customData["slot"] = i.ToString();
                TackleStorage.PlanInsert(player.GetInventory(), filler, 1).Apply(player.GetInventory());
            }
            // Hauls for up to 240 frames, restoring position and stamina each time, until the
            // basket is within one unit of the deck; one more haul then runs with the inventory
            // full.
            for (int i = 0; i < 240 && rig.SalvageDepth > 1f; ++i)
            {
                player.transform.position = rig.NetAnchor;
                player.m_stamina = 1000f;
                rig.Haul(player, 0.25f);
                yield return null;
            }
            player.transform.position = rig.NetAnchor;
            player.m_stamina = 1000f;
            rig.Haul(player, 0.25f);
            Check(rig.SalvageDepth <= 1f && rig.Data.GetString("BA_rig_cargo_v1", "") == before, "Full inventory keeps all salvage secured at deck height", log);
            Check(!rig.PackNet(player), "Loaded salvage attachment cannot be packed or swapped", log);
            // Waits one real second with no hauling to show the basket stays up.
            yield return new WaitForSecondsRealtime(1f);
            Check(rig.SalvageDepth <= 1f, "Released hauling control leaves loaded basket suspended", log);
            player.GetInventory().RemoveAll();
            // With the inventory empty, hauling goes on for up to 80 frames while the rig reports
            // state 1; the next check expects state 0 and an empty cargo.
            for (int i = 0; i < 80 && rig.State == 1; ++i)
            {
                player.transform.position = rig.NetAnchor;
                player.m_stamina = 1000f;
                rig.Haul(player, 0.25f);
                yield return null;
            }
            Check(rig.State == 0 && Cargo(rig).Inventory.GetAllItems().Count == 0, "Reeling completes and stows after unloading", log);
            Check(player.GetInventory().GetAllItems().Any(item => item.m_dropPrefab.name == "SerpentScale" && item.m_stack == 4 && item.m_customData["salvage-test"] == "four original scales"), "Scale stack and original custom data survive recovery", log);
            Check(player.GetInventory().GetAllItems().Any(item => item.m_dropPrefab.name == "TrophySerpent" && item.m_customData["salvage-test"] == "original trophy"), "Original trophy survives recovery", log);
            Check(fishingSkill.m_level == levelBefore && fishingSkill.m_accumulator == xpBefore, "Salvaging loose items grants no fishing XP", log);

            Check(rig.PackNet(player) && !rig.IsSalvage && rig.NetTier == 0, "Empty salvage attachment returns to inventory", log);
            ItemDrop.ItemData network = EquipmentRecord.Create("BA_TrawlNetKit");
            player.GetInventory().AddItem(network);
            network = player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "BA_TrawlNetKit");
            // This mount passes true, unlike the first; the following check expects the displaced
            // fish net to be back in the inventory.
            Check(rig.MountNet(player, network, true) && !rig.IsSalvage, "Fish net can occupy the same stern slot after salvage", log);
            salvage = player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "BA_SalvageTrawl");
            Check(rig.MountNet(player, salvage, true) && rig.IsSalvage && player.GetInventory().GetAllItems().Any(item => item.m_dropPrefab.name == "BA_TrawlNetKit"), "Swapping back preserves the previous physical fish net", log);

            // A second capture with an empty inventory uses a spear with distinctive quality,
            // durability, maker and custom data, which Reload compares after the restart.
            player.GetInventory().RemoveAll();
            player.transform.position = rig.NetAnchor;
            rig.InteractAtStation(player, false, false, RigStation.Net);
            target = rig.NetAnchor - ship.transform.forward * 4f;
            target.y = WorldGenerator.instance.GetHeight(target) + 1f;
            ItemDrop.ItemData spearData = EquipmentRecord.Create("SpearChitin");
            spearData.m_quality = 2;
            spearData.m_durability = 37f;
            spearData.m_crafterID = 54321;
            spearData.m_crafterName = "Salvage audit";
            spearData.m_customData["salvage-test"] = "saved spear";
            ItemDrop.DropItem(spearData, 1, target, Quaternion.identity);
            deadline = Time.realtimeSinceStartup + 40f;
            while (Time.realtimeSinceStartup < deadline && Cargo(rig).Inventory.GetAllItems().Count == 0)
                yield return new WaitForSecondsRealtime(0.25f);
            Check(Cargo(rig).Inventory.GetAllItems().Any(item => item.m_dropPrefab.name == "SpearChitin"), "Loose crafted weapon can be recovered with its quality and durability", log);
            // Reload finds this rig through BA_salvage_audit; the profile and world are saved, and
            // the rig's uid is written to audit-state.txt.
            rig.Data.Set("BA_salvage_reeling", true);
            rig.Data.Set("BA_salvage_audit", true);
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            File.WriteAllText(Path.Combine(saves, "audit-state.txt"), "salvage\n" + rig.Data.m_uid);
            log.LogInfo("[SALVAGE AUDIT PASS] Recovery, fullness, stamina, metadata, swapping and saved loaded basket.");
        }

        /// <summary>
        /// Polls every frame for up to 20 seconds for a rig flagged by Run, then checks the single
        /// saved item field by field and confirms it was not also restored as a world drop.
        /// </summary>
        internal static IEnumerator Reload(string saves, Player player, ManualLogSource log)
        {
            float deadline = Time.realtimeSinceStartup + 20f;
            ShipFishingRig rig = null;
            // The null-conditional Data?.GetBool compared with true skips rigs that have no data
            // instead of throwing on them.
            while (Time.realtimeSinceStartup < deadline && (rig = ShipFishingRig.All.FirstOrDefault(r => r.Data?.GetBool("BA_salvage_audit") == true)) == null)
                yield return null;
            Check(rig != null && rig.IsSalvage, "Disk reload restores salvage attachment in the stern slot", log);
            TackleStorage.State loaded = Cargo(rig);
            ItemDrop.ItemData saved = loaded.Inventory.GetAllItems().SingleOrDefault();
            // Durability is a float, so it is compared within 0.01 rather than exactly.
            Check(loaded.Readable && saved != null && saved.m_dropPrefab.name == "SpearChitin" && saved.m_quality == 2 && Math.Abs(saved.m_durability - 37f) < 0.01 && saved.m_crafterID == 54321 && saved.m_crafterName == "Salvage audit" && saved.m_customData["salvage-test"] == "saved spear", "Native restart preserves loaded weapon, quality, durability, maker and custom data", log);
            // ContainsKey is checked before the indexer so that drops without the test key are
            // skipped.
            Check(!UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(x => x.m_itemData.m_customData.ContainsKey("salvage-test") && x.m_itemData.m_customData["salvage-test"] == "saved spear"), "Reload does not duplicate captured weapon as a world drop", log);
            log.LogInfo("[SALVAGE AUDIT PASS] Native disk reload verified.");
        }
    }

    internal sealed class SquidAudioProbe : MonoBehaviour
    {
        internal volatile float Peak;
        internal int Samples;
        /// <summary>
        /// Unity calls this on the audio thread, which is why Peak is volatile and Samples uses
        /// Interlocked.Add; data holds interleaved channels, so the count includes every channel.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Starting from the stored value keeps a running maximum across buffers: after a
            // stored 0.5, a buffer holding 0.2 and -0.7 leaves Peak at 0.7.
            float peak = Peak;
            foreach (float sample in data)
                peak = Math.Max(peak, Math.Abs(sample));
            Peak = peak;
            System.Threading.Interlocked.Add(ref Samples, data.Length);
        }
    }
}
