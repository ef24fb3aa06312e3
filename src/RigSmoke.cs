/*
 * Runs a series of runtime checks on the boat fishing rigs and reports pass or fail. Check counts
 * each assertion and throws on the first false one, and Run catches that, logs it and returns
 * false. The checks cover kit items and recipes, net recipes and encoding, salvage round trips and
 * corrupt data, pot recipes, fish eligibility, cargo save and landing, and Harmony patches. The
 * results are read back through the real storage paths. Only when every check passes is the count
 * logged and the result of the world checks returned.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Runtime checks for the boat fishing rigs: kits, net recipes, cargo and
/// salvage storage, landing the catch and the required game patches.
/// </summary>
internal static class RigSmoke {
    /// <summary>
    /// Reset at the start of Run and shown in the pass message.
    /// </summary>
    static int _checks;
    static void Check(bool value, string label) {
        _checks++;
        // The label names the failed check, and Run catches the exception.
        if (!value) throw new InvalidOperationException("Boat rig check failed: " + label);
    }
    /// <summary>
    /// Each fixture is a clone of the prefab's item data with a fresh stack of 1, the given quality
    /// and no picked-up flag, so changes never touch the prefab.
    /// </summary>
    static ItemDrop.ItemData Item(string prefab, int level = 1) {
        var prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
        var item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefabObject;
        item.m_quality = level;
        item.m_stack = 1;
        item.m_pickedUp = false;
        return item;
    }
    static Inventory Cargo(params ItemDrop.ItemData[] items) {
        var inventory = new Inventory("Net cargo", null, 6, 4);
        foreach (var item in items) {
            // A null plan means the item does not fit the 6×4 grid and is thrown as a setup error,
            // which Run turns into false.
            var plan = TackleStorage.PlanInsert(inventory, item, item.m_stack);
            if (plan == null) throw new Exception("Invalid smoke fixture");
            plan.Apply(inventory);
        }
        return inventory;
    }
    static Inventory Reload(string raw) {
        // Read back through the tackle storage's cargo path.
        var outcome = TackleStorage.ReadLegacyCargo(
            new ItemDrop.ItemData { m_customData = { ["BetterAngling.TackleBag.Data"] = raw } });
        Check(outcome.Readable, "Saved cargo decodes with the game's native item version");
        return outcome.Inventory;
    }

    internal static bool Run(ManualLogSource log) {
        _checks = 0;
        try {
            foreach (var name in new[] { "BA_HarpoonHolderKit", "BA_TrawlNetKit" }) {
                var kit = Item(name);
                // A kit must not stack, must have an empty ammo type and must have a recipe with
                // exactly three resources.
                Check(kit.m_shared.m_maxStackSize == 1 && kit.m_shared.m_ammoType == "",
                      "Kit is a fitting, never bait: " + name);
                Check(ObjectDB.instance.m_recipes.Any(recipe =>
                    recipe.m_item != null && recipe.m_item.gameObject.name == name &&
                    recipe.m_resources.Length == 3),
                      "Kit has a real crafting recipe: " + name);
            }
            foreach (var net in NetCatalog.All) {
                // Single throws unless exactly one recipe makes the net, and Run treats that as a
                // failure.
                var recipe = ObjectDB.instance.m_recipes.Single(r =>
                    r.m_item != null && r.m_item.gameObject.name == net.Prefab);
                Check(recipe.m_craftingStation != null && recipe.m_craftingStation.name == "forge" &&
                      recipe.m_minStationLevel == net.ForgeLevel && recipe.m_enabled,
                      "Net is craftable at its forge level: " + net.Name);
                var made = Item(net.Prefab);
                made.m_customData["maker"] = "sailor";
                // The decode predicate accepts only an item of the same tier, and the custom
                // "maker" entry must come back unchanged.
                Check(EquipmentRecord.TryDecode(EquipmentRecord.Encode(made),
                                                item => NetCatalog.Tier(item) == net.Tier,
                                                out var decoded, out _) &&
                      decoded.m_customData["maker"] == "sailor",
                      "Native net item data survives storage: " + net.Name);
            }
            Check(!EquipmentRecord.TryDecode("unsupported", item => true, out _, out _),
                  "Invalid equipment fails closed");

            // Salvage keeps a stack's custom data and an equipment item's
            // quality, durability and maker.
            var salvage = new Inventory("Salvage", null, 4, 2);
            var original = Item("SerpentScale");
            original.m_stack = 7;
            original.m_customData["origin"] = "original stack";
            // If the plan were null, the null-forgiving operator would let Apply throw, and Run
            // would catch it.
            TackleStorage.PlanInsert(salvage, original, original.m_stack)!.Apply(salvage);
            var equipment = Item("SpearChitin", 2);
            equipment.m_durability = 37;
            equipment.m_crafterID = 54321;
            equipment.m_crafterName = "Sailor";
            TackleStorage.PlanInsert(salvage, equipment, 1)!.Apply(salvage);
            var salvageRaw = SalvageStorage.Encode(salvage);
            var reloaded = SalvageStorage.Read(salvageRaw);
            // Indexes 0 and 1 rely on the items being returned in the order they were inserted.
            Check(reloaded.Readable && reloaded.Inventory.GetAllItems()[0].m_stack == 7 &&
                  reloaded.Inventory.GetAllItems()[0].m_customData["origin"] == "original stack",
                  "Salvage stack metadata survives native serialization");
            var recovered = reloaded.Inventory.GetAllItems()[1];
            Check(recovered.m_quality == 2 && recovered.m_durability == 37 &&
                  recovered.m_crafterID == 54321 && recovered.m_crafterName == "Sailor",
                  "Recovered equipment retains quality, durability and maker");
            // Unreadable salvage must keep its raw text verbatim.
            Check(!SalvageStorage.Read("broken original").Readable &&
                  SalvageStorage.Read("broken original").Raw == "broken original",
                  "Corrupt salvage contents are preserved and locked");
            // Appending one byte to the decoded data and re-encoding it must make the read fail.
            Check(!SalvageStorage.Read(Convert.ToBase64String(
                      Convert.FromBase64String(salvageRaw).Concat(new byte[] { 1 }).ToArray()))
                      .Readable, "Trailing salvage data rejected");
            var full = new Inventory("Full pack", null, 1, 1);
            full.AddItem(Item("Wood"));
            // A 1×1 pack holding Wood has no room, so the plan must be null and the salvage
            // encoding must stay byte-for-byte the same.
            Check(TackleStorage.PlanInsert(full, original, 7) == null &&
                  SalvageStorage.Encode(salvage) == salvageRaw,
                  "Failed salvage insertion cannot erase or partially transfer cargo");

            foreach (var name in new[] { "BA_DeepOceanPot", "BA_LobsterBroth" }) {
                Check(ObjectDB.instance.m_recipes.Any(recipe =>
                          recipe.m_item != null && recipe.m_item.gameObject.name == name &&
                          recipe.m_minStationLevel == (name == "BA_LobsterBroth" ? 1 : 3) &&
                          recipe.m_enabled),
                      "Pot uses level 3 crafting and Black Forest broth uses level 1: " + name);
            }
            // Each flag is tested on its own at every level: clearing m_pickedUp before setting
            // the net marker makes the third check depend only on the marker.
            for (var level = 1; level <= 5; level++) {
                var wild = Item("Fish1", level);
                Check(ShipFishingRig.EligibleFish(wild), "Wild level " + level + " fish can enter the trawl");
                wild.m_pickedUp = true;
                Check(!ShipFishingRig.EligibleFish(wild), "Previously picked up fish cannot farm net XP");
                wild.m_pickedUp = false;
                wild.m_customData["BA_net_caught"] = "1";
                Check(!ShipFishingRig.EligibleFish(wild), "Previously netted fish cannot farm XP after dropping");
            }
            Check(!ShipFishingRig.EligibleFish(Item("FishingBait")), "Bait cannot become net cargo");
            // The level-5 fish carries both flags and still goes into cargo; the check is that its
            // level and custom data survive the save.
            var large = Item("Fish9", 5);
            large.m_pickedUp = true;
            large.m_customData["BA_net_caught"] = "1";
            large.m_customData["specimen"] = "large tuna";
            // The large fish is inserted first, so it is item 0 after reload.
            var saved = TackleStorage.Encode(Cargo(large, Item("Fish1", 2)));
            var stored = Reload(saved);
            Check(stored.GetAllItems()[0].m_quality == 5 &&
                  stored.GetAllItems()[0].m_customData["specimen"] == "large tuna",
                  "Level and metadata survive a cargo save roundtrip");
            var fullPack = new Inventory("Full pack", null, 1, 1);
            fullPack.AddItem(Item("Wood"));
            // The full-pack landing must fail and leave the encoded cargo equal to the saved
            // string.
            Check(!RigLanding.TryLand(stored, fullPack, out _, out _) &&
                  TackleStorage.Encode(stored) == saved,
                  "A full pack never erases or partially lands the catch");
            var pack = new Inventory("Empty pack", null, 2, 1);
            // With two fish stored, landing moves the first, level-5 fish into the 2×1 pack and
            // returns the rest as a raw string that must reload to one item.
            Check(RigLanding.TryLand(stored, pack, out var landed, out var remaining),
                  "Actual inventory receives one landed fish");
            Check(landed.m_quality == 5 && pack.GetAllItems().Count == 1,
                  "Landed fish retains its original level");
            Check(Reload(remaining!).GetAllItems().Count == 1,
                  "Persistent remainder removes exactly one fish");
            // Catch experience for level 5 must be greater than for level 1.
            Check(RigRules.CatchExperience(landed.m_quality) > RigRules.CatchExperience(1),
                  "XP reflects the actual landed level");
            Check(!RigLanding.TryLand(Cargo(), pack, out _, out _),
                  "Empty hauling cannot produce a catch/XP result");
            var invalid = new ItemDrop.ItemData();
            invalid.m_customData["BetterAngling.TackleBag.Data"] = "invalid saved net";
            // Reading corrupt cargo must fail and leave the stored string untouched.
            Check(!TackleStorage.ReadLegacyCargo(invalid).Readable &&
                  invalid.m_customData["BetterAngling.TackleBag.Data"] == "invalid saved net",
                  "Corrupt cargo remains preserved and locked");

            // GetPatchInfo returns null for a method with no patches, and the rigs Harmony id must
            // be among the owners of each of the six methods.
            foreach (var method in new[] {
                AccessTools.Method(typeof(Ship), "Awake"),
                AccessTools.Method(typeof(SE_Harpooned), "SetAttacker"),
                AccessTools.Method(typeof(SE_Harpooned), "UpdateStatusEffect"),
                AccessTools.Method(typeof(SE_Harpooned), "IsDone"),
                AccessTools.Method(typeof(LineConnect), "LateUpdate"),
                AccessTools.Method(typeof(WearNTear), "Destroy")
            }) {
                var info = Harmony.GetPatchInfo(method);
                Check(info != null && info.Owners.Contains("lorlatia.valheim.betterangling.rigs"),
                      "Required game method is patched: " + method.Name);
            }
            log.LogInfo($"PASS: {_checks} boat rig runtime checks (kits, native cargo, " +
                        "landing, anti-farming and harpoon patches).");
            // The pass line is logged before the world checks run, and their result is returned as
            // the overall result.
            return RigWorldSmoke.Run(log);
        } catch (Exception ex) {
            log.LogError(ex);
            return false;
        }
    }
}
