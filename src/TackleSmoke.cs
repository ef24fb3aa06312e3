/*
 * Runs a runtime self-test of the tackle bag storage. It builds real items from ObjectDB and
 * drives TackleStorage through storing, saving and reloading, cloning, grave transfer, capacity
 * limits, rejection of corrupt data and per-tier behaviour, then runs the patched vanilla fishing
 * and inventory calls with a temporary local player. Every assertion goes through Check, which
 * counts passes in the shared _checks field and throws on the first failure. Run resets that
 * counter, catches the exception, logs it and returns false, so one failed check ends the whole
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BetterAngling
{
    internal static class TackleSmoke
    {
        /// <summary>
        /// Pass counter, reset at the start of each Run and reported in the success log line.
        /// </summary>
        private static int _checks;

        /// <summary>
        /// Counts the check before testing it, so the exception thrown on failure stops the run and
        /// Run's catch block logs the failing message.
        /// </summary>
        private static void Check(bool value, string message)
        {
            _checks++;
            if (!value) throw new InvalidOperationException("Tackle check failed: " + message);
        }

        /// <summary>
        /// Builds a standalone item by cloning the prefab's ItemData rather than spawning an
        /// object. It links the clone back to its prefab so name-based lookups such as
        /// m_dropPrefab.name work, and marks it picked up and unequipped.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, int stack = 1, int quality = 1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_pickedUp = true;
            item.m_equipped = false;
            return item;
        }

        /// <summary>
        /// Puts an item straight into a grid without calling Inventory.AddItem, which the fishing
        /// checks below exercise as a patched method. The insert plan must give the item one new
        /// slot and merge into no existing stack, otherwise the fixture throws. After the list is
        /// changed, UpdateTotalWeight keeps the cached inventory weight in step.
        /// </summary>
        private static void Place(Inventory inventory, ItemDrop.ItemData item)
        {
            TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(inventory, item, item.m_stack);
            if (plan == null || plan.Stacks.Count != 0 || plan.Added.Count != 1)
                throw new InvalidOperationException("Smoke fixture does not fit a distinct slot.");
            item.m_gridPos = plan.Added[0].m_gridPos;
            inventory.GetAllItems().Add(item);
            inventory.UpdateTotalWeight();
        }

        /// <summary>
        /// Round-trips an inventory through the game's own serializer into a new inventory with the
        /// same width and height. Building a fresh ZPackage from the saved bytes makes the load
        /// read from the start, and the source inventory is left as it was.
        /// </summary>
        private static Inventory SaveReload(Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            Inventory reloaded = new Inventory("Smoke reload", null, inventory.GetWidth(), inventory.GetHeight());
            reloaded.Load(new ZPackage(package.GetArray()));
            return reloaded;
        }

        internal static bool Run(ManualLogSource log)
        {
            _checks = 0;
            try
            {
                // A newly created bag must already read as valid, with an empty inner inventory,
                // before anything is stored in it.
                ItemDrop.ItemData bag = Item("BA_TackleBag", 1, 1);
                Check(TackleStorage.Read(bag).Readable && TackleStorage.Read(bag).Inventory.GetAllItems().Count == 0,
                    "New bag is empty");
                foreach (BaitDefinition definition in RecipeCatalog.All)
                    Check(TackleStorage.Accepts(Item(definition.Output)), "Accept regional bait " + definition.Output);
                foreach (string fishName in new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7",
                    "Fish8", "Fish9", "Fish10", "Fish11", "Fish12", "FishRaw", "FishAnglerRaw" })
                    Check(TackleStorage.Accepts(Item(fishName)), "Accept fish " + fishName);
                // The list starts with the bag's own prefab, so a bag can never be put inside
                // another bag.
                foreach (string rejected in new[] { "BA_TackleBag", "Carrot", "ArrowWood", "BA_PerchStew" })
                    Check(!TackleStorage.Accepts(Item(rejected)), "Reject unrelated/nested item " + rejected);
                // A real fish is still refused once it carries the bag-data custom key, so nested
                // bag payloads cannot get in under a fish's name.
                ItemDrop.ItemData disguised = Item("Fish1");
                disguised.m_customData["BetterAngling.TackleBag.Data"] = "hidden bag";
                Check(!TackleStorage.Accepts(disguised), "Reject disguised nested data");
                ItemDrop.ItemData bait = Item("FishingBait", 10);
                Check(TackleStorage.TryAdd(bag, bait, 10), "Store bait stack");
                ItemDrop.ItemData fish = Item("Fish1", 1, 3);
                fish.m_customData["specimen"] = "prize catch";
                fish.m_crafterID = 123L;
                fish.m_crafterName = "Smoke";
                Check(TackleStorage.TryAdd(bag, fish, fish.m_stack), "Store quality fish with metadata");
                // The bag's weight is its own 2 plus the weights of its contents, so ten bait and
                // one fish have to show up in bag.GetWeight.
                float expectedWeight = 2f + bait.GetWeight() + fish.GetWeight();
                Check(Math.Abs(bag.GetWeight() - expectedWeight) < 0.001f,
                    "Contents count toward bag weight");
                Inventory carried = new Inventory("Carried", null, 4, 4);
                Place(carried, bag);
                // Single() also checks that the reloaded inventory holds exactly the one bag
                // placed in it.
                ItemDrop.ItemData restored = SaveReload(carried).GetAllItems().Single();
                TackleStorage.State state = TackleStorage.Read(restored);
                Check(state.Readable && state.Inventory.GetAllItems().Count == 2,
                    "Nested contents survive inventory save/load");
                ItemDrop.ItemData restoredFish = state.Inventory.GetAllItems().Single(item => TackleStorage.IsFish(item));
                Check(restoredFish.m_quality == 3 && restoredFish.m_crafterID == 123L &&
                    restoredFish.m_customData["specimen"] == "prize catch",
                    "Fish quality and metadata survive");
                // Bait is consumed on a clone, and the original's payload string, captured first,
                // must stay the same. This proves the clone's custom data does not share state
                // with the original.
                ItemDrop.ItemData clone = restored.Clone();
                string payloadBefore = restored.m_customData["BetterAngling.TackleBag.Data"];
                ItemDrop.ItemData restoredBait = TackleStorage.Read(clone).Inventory.GetAllItems()
                    .Single(TackleStorage.IsBait);
                Check(TackleStorage.ConsumeBait(clone, restoredBait, out ItemDrop.ItemData consumed) &&
                    consumed.m_stack == 1 && consumed.m_dropPrefab.name == "FishingBait",
                    "Consume one bait from item-bound data");
                Check(Math.Abs(TackleStorage.Read(clone).Inventory.GetTotalWeight()
                    - TackleStorage.Weight(clone)) < 0.001f,
                    "Cached bag inventory weight updates after consumption");
                Check(restored.m_customData["BetterAngling.TackleBag.Data"] == payloadBefore,
                    "Cloned/transferred item data is independent");
                // MoveInventoryToGrave must empty the carried inventory, and the bag that arrives
                // must still hold both stacks after its own save and reload.
                Inventory tombstone = new Inventory("Tombstone", null, 4, 4);
                tombstone.MoveInventoryToGrave(carried);
                Check(carried.GetAllItems().Count == 0 &&
                    TackleStorage.Read(SaveReload(tombstone).GetAllItems().Single()).Inventory.GetAllItems().Count == 2,
                    "Tombstone transfer retains the complete bag");
                // Twenty-four Fish1 with different specimen data cannot merge, so each one takes
                // its own slot, and the next insert is expected to fail.
                ItemDrop.ItemData full = Item("BA_TackleBag");
                for (int i = 0; i < 24; i++)
                {
                    ItemDrop.ItemData distinct = Item("Fish1", 1, 1);
                    distinct.m_customData["specimen"] = i.ToString();
                    Check(TackleStorage.TryAdd(full, distinct, distinct.m_stack), "Fill distinct slot " + i);
                }
                string fullPayload = full.m_customData["BetterAngling.TackleBag.Data"];
                Check(!TackleStorage.TryAdd(full, bait, 10) &&
                    full.m_customData["BetterAngling.TackleBag.Data"] == fullPayload,
                    "Full bag rejects transfer without mutation");
                // The quality-3 fish cannot join any of the quality-1 Fish1 stacks, so it also
                // needs a free slot and is refused.
                Check(!TackleStorage.TryAdd(full, fish, fish.m_stack),
                    "Different fish quality cannot merge into a full bag");
                // Deposit is refused by the full bag, and the source inventory must keep all 10
                // bait instead of losing any part of the stack.
                Inventory source = new Inventory("Transfer source", null, 4, 4);
                Place(source, full);
                Place(source, bait);
                Check(!TackleStorage.Deposit(source, full, source.GetAllItems().Single(TackleStorage.IsBait), 10) &&
                    source.GetAllItems().Single(TackleStorage.IsBait).m_stack == 10,
                    "Rejected deposit retains all source bait");
                ItemDrop.ItemData withdrawBag = Item("BA_TackleBag");
                TackleStorage.TryAdd(withdrawBag, bait, 10);
                // The 1x1 pack is filled by the bag itself, so a withdrawn bait has nowhere to go,
                // and the bag payload must stay unchanged.
                Inventory dropped = new Inventory("Small pack", null, 1, 1);
                Place(dropped, withdrawBag);
                ItemDrop.ItemData stored = TackleStorage.Read(withdrawBag).Inventory.GetAllItems().Single();
                string withdrawPayload = withdrawBag.m_customData["BetterAngling.TackleBag.Data"];
                Check(!TackleStorage.Withdraw(dropped, withdrawBag, stored, 1) &&
                    withdrawBag.m_customData["BetterAngling.TackleBag.Data"] == withdrawPayload,
                    "Full player inventory retains bag contents");
                // After the bag moves to a 4x4 pack, withdrawing 1 from the stack of 10 must leave
                // 9 in the bag and 1 in the pack.
                dropped.RemoveItem(withdrawBag);
                Inventory roomy = new Inventory("Roomy pack", null, 4, 4);
                Place(roomy, withdrawBag);
                Check(TackleStorage.Withdraw(roomy, withdrawBag, stored, 1) &&
                    TackleStorage.Read(withdrawBag).Inventory.GetAllItems().Single().m_stack == 9 &&
                    roomy.GetAllItems().Single(TackleStorage.IsBait).m_stack == 1,
                    "Withdrawal moves exactly one bait");
                Check(Math.Abs(TackleStorage.Read(withdrawBag).Inventory.GetTotalWeight()
                    - TackleStorage.Weight(withdrawBag)) < 0.001f,
                    "Cached bag inventory weight updates after withdrawal");
                // Each payload must lock the bag. The list covers text that is not base64, headers
                // whose schema or version differ from the schema 1, version 110 header used
                // elsewhere, and a well-formed payload that names a prefab Read cannot resolve.
                foreach (string invalid in new[] { "not base64", "", FutureData(2, 110), FutureData(1, 109),
                    MissingItemData() })
                {
                    ItemDrop.ItemData lockedBag = Item("BA_TackleBag");
                    lockedBag.m_customData["BetterAngling.TackleBag.Data"] = invalid;
                    // The cached contents weight of 8 plus the bag's own 2 gives the 10 expected
                    // below, so a locked bag still reports what it last held.
                    lockedBag.m_customData["BetterAngling.TackleBag.Weight"] = "8";
                    Check(!TackleStorage.Read(lockedBag).Readable,
                        "Unsupported/corrupt data is locked");
                    Check(!TackleStorage.TryAdd(lockedBag, bait, bait.m_stack) &&
                        lockedBag.m_customData["BetterAngling.TackleBag.Data"] == invalid,
                        "Unreadable data is preserved unchanged");
                    Check(lockedBag.GetWeight() == 10f,
                        "Unreadable bag retains cached contents weight");
                }
                // Both a bag with fish and bait and a full readable bag are expected not to block
                // teleporting.
                Check(!TackleStorage.BlocksTeleport(bag, false), "Ordinary fish and bait remain teleportable");
                Check(!TackleStorage.BlocksTeleport(full, false), "Readable normal full bag remains teleportable");
                CheckTiers();
                CheckPatchedFishing(log);
                log.LogInfo("Tackle bag runtime checks: " + _checks +
                    " passed (storage, metadata, saves, tombstones, capacity, and real ammo patches).");
                return true;
            }
            catch (Exception error)
            {
                log.LogError(error);
                return false;
            }
        }

        /// <summary>
        /// Repeats the core storage checks for every bag tier in TackleBagCatalog. Each tier must
        /// be recognized and refused as contents, open with its exact width and height, take
        /// exactly tier.Slots distinct quality-3 fish, refuse more, and keep that metadata through
        /// a native save. Bait consumption must also work in each tier.
        /// </summary>
        private static void CheckTiers()
        {
            foreach (TackleBagDefinition tier in TackleBagCatalog.All)
            {
                ItemDrop.ItemData bag = Item(tier.Prefab);
                TackleStorage.State native = TackleStorage.Read(bag);
                Check(TackleStorage.IsBag(bag) && !TackleStorage.Accepts(bag),
                    "Every hide bag recognized; nesting rejected: " + tier.Id);
                Check(native.Inventory.GetWidth() == tier.Width && native.Inventory.GetHeight() == tier.Height,
                    "Exact tier dimensions: " + tier.Id);
                for (int slot = 0; slot < tier.Slots; slot++)
                {
                    ItemDrop.ItemData fish = Item("Fish1", 1, 3);
                    // String plus int concatenation gives each fish a specimen value such as "T0",
                    // "T1" for a tier id "T". This keeps the fish from merging and gives the later
                    // StartsWith(tier.Id) check something to test.
                    fish.m_customData["specimen"] = tier.Id + slot;
                    Check(TackleStorage.TryAdd(bag, fish, fish.m_stack), "Fill " + tier.Id + " slot " + slot);
                }
                string full = bag.m_customData["BetterAngling.TackleBag.Data"];
                Check(!TackleStorage.TryAdd(bag, Item("FishingBait"), 1) &&
                    bag.m_customData["BetterAngling.TackleBag.Data"] == full,
                    "Full tier preserves contents: " + tier.Id);
                Inventory custody = new Inventory("Tier transfer", null, 2, 2);
                Place(custody, bag);
                Inventory saved = TackleStorage.Read(SaveReload(custody).GetAllItems().Single()).Inventory;
                Check(saved.NrOfItems() == tier.Slots && saved.GetAllItems().All(i =>
                    i.m_quality == 3 && i.m_customData["specimen"].StartsWith(tier.Id)),
                    "Tier metadata survives native save: " + tier.Id);
                // Tiers with fewer than 24 slots get a FutureData(1, 110) payload. They must
                // refuse to read or change it rather than cut it down to fit.
                if (tier.Slots < 24)
                {
                    ItemDrop.ItemData preExpansion = Item(tier.Prefab);
                    preExpansion.m_customData["BetterAngling.TackleBag.Data"] = FutureData(1, 110);
                    string payload = preExpansion.m_customData["BetterAngling.TackleBag.Data"];
                    Check(!TackleStorage.Read(preExpansion).Readable &&
                        !TackleStorage.TryAdd(preExpansion, Item("FishingBait"), 1) &&
                        preExpansion.m_customData["BetterAngling.TackleBag.Data"] == payload,
                        "Larger payload never truncated into small bag: " + tier.Id);
                }
                // Two bait go in, and consuming one must leave a single stack of 1.
                ItemDrop.ItemData baited = Item(tier.Prefab);
                TackleStorage.TryAdd(baited, Item("FishingBait", 2, 1), 2);
                Check(TackleStorage.ConsumeBait(baited, TackleStorage.Read(baited).Inventory.GetAllItems().Single(),
                    out _) && TackleStorage.Read(baited).Inventory.GetAllItems().Single().m_stack == 1,
                    "Tier bait consumption: " + tier.Id);
            }
        }

        /// <summary>
        /// Serializes a payload header of integers with the given schema and version, then
        /// base64-encodes it the same way the bag stores its data.
        /// </summary>
        private static string FutureData(int schema, int version)
        {
            ZPackage package = new ZPackage();
            package.Write(1111574321);
            package.Write(schema);
            package.Write(version);
            package.Write(6);
            package.Write(4);
            package.Write(0);
            return Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Writes the same leading integers as FutureData with schema 1 and version 110, then a 1,
        /// a prefab name Read is expected not to resolve, and a saved Fish1 item.
        /// </summary>
        private static string MissingItemData()
        {
            ZPackage package = new ZPackage();
            package.Write(1111574321);
            package.Write(1);
            package.Write(110);
            package.Write(6);
            package.Write(4);
            package.Write(1);
            package.Write("MissingFishingModPrefab");
            Item("Fish1").Save(package);
            return Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Checks the patched vanilla code paths with a real Player. It temporarily installs the
        /// player as the local player, drives Attack ammo checks and use, bait selection, bow
        /// fallback and Inventory.AddItem routing, then restores the previous statics.
        /// </summary>
        private static void CheckPatchedFishing(ManualLogSource log)
        {
            Player oldPlayer = Player.m_localPlayer;
            bool oldExists = Player.m_localPlayerExists;
            // The GameObject is deactivated before the Player component is added, so Unity does
            // not run that component's lifecycle callbacks such as Awake or Update during the
            // test.
            GameObject go = new GameObject("Inactive tackle test player");
            go.SetActive(false);
            Player player = go.AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                Player.m_localPlayerExists = true;
                Inventory inventory = player.GetInventory();

                ItemDrop.ItemData bag = Item("BA_TackleBag");
                Place(inventory, bag);
                TackleStorage.TryAdd(bag, Item("FishingBait", 3), 3);
                // The bait-selection key on the bag names the prefab the rod should draw from the
                // bag.
                bag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBait";
                ItemDrop.ItemData rod = Item("FishingRod");
                player.m_rightItem = rod;
                Attack attack = new Attack { m_character = player, m_weapon = rod };
                Check(Attack.HaveAmmo(player, rod) && Attack.EquipAmmoItem(player, rod),
                    "Drawing a rod works with bait only in bag");
                Check(player.GetAmmoItem()?.m_dropPrefab.name == "FishingBait",
                    "Rod exposes selected bag bait");
                // One cast must return a single bait and reduce the bag's stack from 3 to 2.
                Check(attack.UseAmmo(out ItemDrop.ItemData used) && used.m_dropPrefab.name == "FishingBait" &&
                    used.m_stack == 1 && TackleStorage.Read(bag).Inventory.GetAllItems().Single().m_stack == 2,
                    "Cast consumes exactly one bag bait");
                Check(!inventory.GetAllItems().Any(TackleStorage.IsBait),
                    "Casting never requires a temporary main-inventory bait slot");
                // After forest bait is selected, a cast must take forest bait while the basic bait
                // stack stays at 2.
                TackleStorage.TryAdd(bag, Item("FishingBaitForest", 2), 2);
                bag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBaitForest";
                Check(attack.UseAmmo(out ItemDrop.ItemData regional) &&
                    regional.m_dropPrefab.name == "FishingBaitForest" &&
                    TackleStorage.Read(bag).Inventory.GetAllItems().Single(item =>
                        item.m_dropPrefab.name == "FishingBait").m_stack == 2,
                    "Regional selection consumes the selected type without touching basic bait");
                // This cast takes the last forest bait, going from 2 to 1 to 0. Afterwards
                // TrySelectedBait must fail even though basic bait remains in the bag.
                Check(attack.UseAmmo(out ItemDrop.ItemData lastSelected) &&
                    !TackleBag.Instance.TrySelectedBait(player, rod, out _, out _),
                    "Last selected bait is consumed once; empty selection does not silently switch types");
                bag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBait";
                ItemDrop.ItemData bow = Item("Bow");
                player.m_rightItem = bow;
                // Two arrows in the main inventory let the test confirm that the bow's cast
                // reduces them to 1, with no bait involved.
                ItemDrop.ItemData arrows = Item("ArrowWood", 2);
                Place(inventory, arrows);
                Attack bowAttack = new Attack { m_character = player, m_weapon = bow };
                Check(!TackleBag.Instance.TrySelectedBait(player, bow, out _, out _),
                    "Bag bait never hijacks a bow");
                Check(Attack.HaveAmmo(player, bow) && bowAttack.UseAmmo(out ItemDrop.ItemData arrow) &&
                    arrow.m_dropPrefab.name == "ArrowWood" &&
                    inventory.GetAllItems().Single(item => item.m_dropPrefab.name == "ArrowWood").m_stack == 1,
                    "Bow keeps vanilla arrow consumption");
                player.m_rightItem = rod;
                bag.m_customData["BetterAngling.TackleBag.Bait"] = "";
                Check(!TackleBag.Instance.TrySelectedBait(player, rod, out _, out _),
                    "Explicit main-inventory bait mode is respected");
                bag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBait";
                // AddItem must report success while the catch ends up inside the bag, not in the
                // player's grid, with its quality of 4 and custom data kept.
                ItemDrop.ItemData caught = Item("Fish2", 1, 4);
                caught.m_customData["catch"] = "large";
                Check(inventory.AddItem(caught) && !inventory.ContainsItem(caught) &&
                    TackleStorage.Read(bag).Inventory.GetAllItems().Any(item =>
                        item.m_quality == 4 && item.m_customData.ContainsKey("catch")),
                    "Real AddItem patch stores a catch with quality/metadata");
                int filler = 0;
                // Distinct filler data keeps the carrots from stacking, so Place gives each one
                // its own slot until every grid cell is taken.
                while (inventory.GetAllItems().Count < inventory.GetWidth() * inventory.GetHeight())
                {
                    ItemDrop.ItemData extra = Item("Carrot");
                    extra.m_customData["filler"] = (filler++).ToString();
                    Place(inventory, extra);
                }
                ItemDrop.ItemData fallback = Item("Fish3");
                Check(inventory.CanAddItem(fallback) && inventory.AddItem(fallback),
                    "Full player pack can receive a catch through the bag");
                // The bag is removed from the item list directly, and a rod with no bag present
                // must not find any bag bait.
                inventory.GetAllItems().Remove(bag);
                Check(!TackleBag.Instance.TrySelectedBait(player, rod, out _, out _),
                    "Dropped bag cannot provide bait");
                // A full bag with 24 distinct fish can take no catch. The new fish must go into
                // the ordinary grid and leave the bag payload byte-for-byte the same.
                inventory.GetAllItems().Clear();
                ItemDrop.ItemData full = Item("BA_TackleBag");
                Place(inventory, full);
                for (int i = 0; i < 24; i++)
                {
                    ItemDrop.ItemData distinct = Item("Fish1");
                    distinct.m_customData["distinct"] = i.ToString();
                    TackleStorage.TryAdd(full, distinct, distinct.m_stack);
                }
                string fullBefore = full.m_customData["BetterAngling.TackleBag.Data"];
                ItemDrop.ItemData fallbackFish = Item("Fish6");
                Check(inventory.AddItem(fallbackFish) &&
                    inventory.ContainsItem(fallbackFish) &&
                    full.m_customData["BetterAngling.TackleBag.Data"] == fullBefore,
                    "Full bag falls back to the ordinary inventory without changing contents");
            }
            finally
            {
                // Restored in finally so a failed check cannot leave the test player installed as
                // the local player. The exception still reaches Run's catch.
                Player.m_localPlayer = oldPlayer;
                Player.m_localPlayerExists = oldExists;
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
