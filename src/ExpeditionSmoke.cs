/*
 * Runs one self-contained sequence of assertions against the expedition features inside a live
 * game session: buoy RPC binding without a local player, the boat fish hold, ownership handoff of
 * boat storage between peers, pot hooking, the catch journal and buoy map markers. Run first
 * snapshots the global and player state it will disturb, then walks the scenarios in a fixed
 * order; later steps rely on the hold contents, pot and map state left by earlier ones. Check
 * counts each assertion and throws on the first false one, which Run catches to log and return
 * false. The finally block restores statics, player data and inventory, unregisters the created
 * ZDOs and destroys the temporary objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling {
    /// <summary>
    /// Dedicated/host/client checks for the expedition features: fish hold, storage ownership
    /// handoff, pot hooking, catch journal and buoy markers.
    /// </summary>
    internal static class ExpeditionSmoke {
        /// <summary>
        /// Number of assertions evaluated so far in the current run. It is reported in the pass
        /// message and also feeds View's ZDO ids.
        /// </summary>
        static int _checks;

        /// <summary>
        /// The counter is incremented before the test, so a failing check is counted too. The
        /// thrown message carries the label, and the first false value aborts the rest of Run.
        /// </summary>
        static void Check(bool value, string label) {
            _checks++;
            if (!value) throw new Exception("Expedition check failed: " + label);
        }

        /// <summary>
        /// Creates a GameObject that stays inactive and records it in objects, so Run's finally
        /// block can destroy it. Components added to an inactive object are not awoken by Unity,
        /// which is why Run calls Awake itself on the pot.
        /// </summary>
        static GameObject Obj(string name, List<GameObject> objects) {
            var g = new GameObject(name);
            g.SetActive(false);
            objects.Add(g);
            return g;
        }

        /// <summary>
        /// Attaches a ZNetView backed by a new ZDO owned by the local session and registers that
        /// ZDO in the manager, so lookups by id find it. The id is 100000 plus the current check
        /// count; for example, after 12 checks it is 100012.
        /// </summary>
        static ZNetView View(GameObject obj, ZDOMan manager) {
            var view = obj.AddComponent<ZNetView>();
            var id = new ZDOID(ZDOMan.GetSessionID(), (uint)(100000 + _checks));
            view.m_zdo = ZDOPool.Create(id, Vector3.zero);
            view.m_zdo.SetOwnerInternal(ZDOMan.GetSessionID());
            manager.m_objectsByID.Add(id, view.m_zdo);
            return view;
        }

        /// <summary>
        /// Returns true only when every check passes; any exception is logged and turns into false.
        /// The ship needs a rigidbody, and the player needs a ZNetView, inventory, custom data and
        /// skills.
        /// </summary>
        internal static bool Run(Player player, Ship ship, ZDOMan manager, ManualLogSource log) {
            // Resets the counter so the reported total covers this run only, and so View ids
            // restart from 100000.
            _checks = 0;
            var objects = new List<GameObject>();
            var originalMinimap = Minimap.s_instance;
            bool originalServer = ZNet.m_isServer;
            bool originalShip = Ship.s_currentShips.Contains(ship);
            // A null value records that no journal existed, so the finally block removes the key
            // instead of writing one back.
            string originalJournal = player.m_customData.TryGetValue("BetterAngling.Journal.v1", out var tampered)
                ? tampered : null;
            // Serializes the current inventory so the finally block can reload it after the run
            // empties and refills it.
            var originalInventory = new ZPackage();
            player.GetInventory().Save(originalInventory);
            bool originalDead = player.m_nview.GetZDO().GetBool(ZDOVars.s_dead);
            try {
                // Prove the headless-dedicated context: no local player.
                Player.m_localPlayer = null;
                // With no local player, UpdateNetwork must still register both buoy RPCs. They are
                // looked up by the stable hash of their names in the routed RPC table.
                BuoyMarkers.UpdateNetwork();
                Check(ZRoutedRpc.instance.m_functions.ContainsKey(
                        "BA_BuoyQuery".GetStableHashCode()) &&
                      ZRoutedRpc.instance.m_functions.ContainsKey(
                        "BA_BuoyReply".GetStableHashCode()),
                    "Dedicated-server context binds buoy status RPCs without a local player/map");
                // Restores the local player and adds the ship to the current ships only if it was
                // absent, so the finally block removes only what this run added. Placing the
                // player at the ship's position makes the player count as aboard.
                Player.m_localPlayer = player;
                if (!originalShip) Ship.s_currentShips.Add(ship);
                player.transform.position = ship.transform.position;

                // The hold is added to the ship and initialized by a direct Awake call.
                var hold = ship.gameObject.AddComponent<BoatFishHold>();
                hold.Awake();
                // Empties the inventory so the later Single() and Count checks see only the items
                // this run adds.
                player.GetInventory().RemoveAll();
                ItemDrop.ItemData kit = EquipmentRecord.Create("BA_FishHoldKit");
                player.GetInventory().AddItem(kit);
                // Uses the instance actually held in the inventory, so the ContainsItem check
                // after Install tests the stack that was carried.
                kit = player.GetInventory().GetAllItems().Single();
                Check(hold.Install(player, kit) && hold.Installed && !player.GetInventory().ContainsItem(kit),
                    "Fish hold consumes a carried kit once");

                ItemDrop.ItemData fish = EquipmentRecord.Create("Fish3");
                // The quality of 4 and the specimen custom data act as markers, checked again
                // after storing, withdrawing, snapshot restores and landing.
                fish.m_quality = 4;
                fish.m_customData["specimen"] = "record tuna";
                Check(hold.Store(player, fish), "Aboard catch can enter installed hold");
                Check(hold.Read().Inventory.GetAllItems().Single().m_quality == 4 &&
                    hold.Read().Inventory.GetAllItems().Single().m_customData["specimen"] == "record tuna",
                    "Hold preserves quality and custom data");
                Check(Math.Abs(hold.Weight - fish.GetWeight(-1)) < 0.01f,
                    "Hold reports full catch weight");
                // ApplyWeight is called twice. The mass must rise by the catch weight on the first
                // call and stay put on the second; for example, a base of 1000 with a 20 kg fish
                // gives 1020 after both calls.
                float massBefore = ship.m_body.mass;
                hold.ApplyWeight();
                float massCargo = ship.m_body.mass;
                hold.ApplyWeight();
                Check(Math.Abs(massCargo - massBefore - fish.GetWeight(-1)) < 0.01f &&
                    Math.Abs(ship.m_body.mass - massCargo) < 0.01f,
                    "Catch weight changes boat mass exactly once");

                // Saves the encoded cargo, then swaps in an unreadable string. Store must refuse
                // and leave the string untouched; the saved cargo is put back afterwards.
                string originalCargo = hold.Data.GetString("BA_hold_cargo_v1", "");
                hold.Data.Set("BA_hold_cargo_v1", "unsupported hold data");
                Check(!hold.Store(player, fish) &&
                    hold.Data.GetString("BA_hold_cargo_v1", "") == "unsupported hold data",
                    "Corrupt hold is read-only and preserved");
                hold.Data.Set("BA_hold_cargo_v1", originalCargo);
                Check(!hold.Store(player, EquipmentRecord.Create("FishingBait")),
                    "Fish hold rejects bait and non-fish");
                // Withdraw must move the whole stored stack back to the player, and Deposit must
                // then move it into the hold again. Release ends this session's use of the hold
                // before the lease tests.
                ItemDrop.ItemData stored = hold.Read().Inventory.GetAllItems().Single();
                Check(hold.Withdraw(player, stored) && hold.Read().Inventory.GetAllItems().Count == 0,
                    "Withdrawal returns a whole unchanged stack");
                Check(player.GetInventory().GetAllItems().Single().m_customData["specimen"] == "record tuna",
                    "Withdrawal preserves metadata");
                ItemDrop.ItemData deposit = player.GetInventory().GetAllItems().Single();
                Check(hold.Deposit(player, deposit) && !player.GetInventory().ContainsItem(deposit),
                    "Deposit transfers exactly once");
                hold.Release(player);

                // Storage is authoritative: another aboard crew member cannot steal the lease.
                GameObject otherSource = Obj("Other crew", objects);
                ZNetView otherView = View(otherSource, manager);
                Player other = otherSource.AddComponent<Player>();
                other.m_nview = otherView;
                ship.m_players.Add(other);
                Check(hold.Acquire(player), "Hold UI obtains a lease");
                // Switching the local player to the other crew member lets it attempt Own while
                // the first player holds the lease.
                Player.m_localPlayer = other;
                Check(!hold.Own(other), "Another crew member cannot steal an active storage lease");
                Player.m_localPlayer = player;
                hold.Release(player);

                // Production ownership protocol: current owner serializes and verifies the
                // lease, another aboard peer becomes owner, then that peer mutates.
                var authority = ExpeditionAuthority.For(ship.gameObject);
                ZDO shipZdo = hold.Data;
                // Captures the ZDO, then changes it in three ways: an altered value, an extra key
                // and a new rotation. Apply must restore exactly the captured state, which
                // includes deleting the key that the snapshot lacks.
                ZPackage beforeGrant = AuthoritySnapshot.Capture(shipZdo);
                string committed = shipZdo.GetString("BA_hold_cargo_v1", "");
                shipZdo.Set("BA_hold_cargo_v1", "old replication");
                shipZdo.Set("BA_stale_extra", "must disappear");
                shipZdo.m_rotation = Vector3.one;
                Check(AuthoritySnapshot.Apply(shipZdo, beforeGrant, out _) &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == committed &&
                    shipZdo.GetString("BA_stale_extra", "") == "" && shipZdo.m_rotation == Vector3.zero,
                    "Native owner snapshot replaces stale cargo and removes absent fields");
                Check(hold.Read().Inventory.GetAllItems().Single().m_customData["specimen"] == "record tuna",
                    "Ownership snapshot preserves native catch quality and metadata");
                // The hand-built packets each hold an int 1, a ZDOID and a byte array. This one
                // names the other player's id instead of the ship's; each bad packet must be
                // rejected with the cargo still equal to the committed value.
                var wrongId = new ZPackage(); wrongId.Write(1); wrongId.Write(other.GetZDOID());
                wrongId.Write(new byte[0]);
                Check(!AuthoritySnapshot.Apply(shipZdo, wrongId, out _) &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == committed,
                    "Wrong-object ownership packet cannot alter stored contents");
                var malformed = new ZPackage(); malformed.Write(1); malformed.Write(shipZdo.m_uid);
                malformed.Write(new byte[] { 255 });
                Check(!AuthoritySnapshot.Apply(shipZdo, malformed, out _) &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == committed,
                    "Malformed native handoff rolls back to original contents");
                // A valid capture with an extra int appended must still be rejected.
                var trailing = AuthoritySnapshot.Capture(shipZdo); trailing.Write(123);
                Check(!AuthoritySnapshot.Apply(shipZdo, trailing, out _) &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == committed,
                    "Trailing ownership data is rejected without loss");

                // The session id is kept so ownership can be handed back to the local peer after
                // the grant.
                long session = ZDOMan.GetSessionID();
                // The other crew member's ZDO is now owned by peer 42. A grant request from 42 for
                // that player is therefore authentic, and one from 43 is not.
                otherView.GetZDO().SetOwnerInternal(42L); // forged local peer beside the real owner
                // A request whose origin does not own the claimed crew member is rejected.
                Check(!authority.TryGrant(43L, other.GetZDOID(), Guid.NewGuid().ToString("N"), out _),
                    "Owner rejects requests impersonating another crew peer");
                // While the local player holds the lease, a grant to 42 is refused. After Release
                // the grant succeeds, returns a non-empty package and makes 42 the owner; a repeat
                // grant then fails because the local peer no longer owns the ZDO.
                Check(authority.TryAcquire(player) &&
                      !authority.TryGrant(42L, other.GetZDOID(), Guid.NewGuid().ToString("N"), out _),
                    "Active lease blocks a second peer's ownership request");
                authority.Release(player);
                Check(authority.TryGrant(42L, other.GetZDOID(), Guid.NewGuid().ToString("N"), out ZPackage grant) &&
                    grant.Size() > 0 && shipZdo.GetOwner() == 42L,
                    "Current owner grants one authenticated aboard peer with fresh state");
                Check(!authority.TryGrant(42L, other.GetZDOID(), Guid.NewGuid().ToString("N"), out _),
                    "Former owner cannot grant the object twice");
                // Ownership is forced back to the local peer while the lease fields written by the
                // grant remain. TryAcquire stays refused until BA_exp_until is moved one second
                // into the past.
                shipZdo.SetOwnerInternal(session);
                Check(!authority.TryAcquire(player),
                    "Unexpired remote grant still excludes local crew");
                shipZdo.Set("BA_exp_until", ZNet.instance.GetTime().AddSeconds(-1).Ticks);
                Check(authority.TryAcquire(player),
                    "Expired disconnected-crew lease becomes recoverable");
                authority.Release(player);

                // Exercise the receiving-peer install path rather than the owner-side self-apply:
                // preset client state to prove a later/reordered snapshot resets the display.
                BindingFlags privateFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                FieldInfo pendingField = typeof(ExpeditionAuthority).GetField("_pending", privateFlags);
                FieldInfo expectedField = typeof(ExpeditionAuthority).GetField("_expectedOwner", privateFlags);
                FieldInfo retryField = typeof(ExpeditionAuthority).GetField("_retryAt", privateFlags);
                MethodInfo onGrantRpc = typeof(ExpeditionAuthority).GetMethod("OnGrant", privateFlags);
                string nonce = Guid.NewGuid().ToString("N");
                long until = ZNet.instance.GetTime().AddSeconds(3).Ticks;
                // The lease fields are written before the capture, so grantedSnapshot carries the
                // user, nonce and expiry. The cargo is then overwritten to stand for a late
                // replication that arrives before the grant.
                shipZdo.Set("BA_exp_user", player.GetZDOID());
                shipZdo.Set("BA_exp_nonce", nonce);
                shipZdo.Set("BA_exp_until", until);
                ZPackage grantedSnapshot = AuthoritySnapshot.Capture(shipZdo);
                shipZdo.Set("BA_hold_cargo_v1", "late replication");
                pendingField.SetValue(authority, nonce);
                expectedField.SetValue(authority, 42L);
                retryField.SetValue(authority, float.MaxValue);
                // While the grant is pending, TryAcquire and ReadyToWrite must both be false, and
                // the stale cargo must stay as it is.
                Check(!authority.TryAcquire(player) && !authority.ReadyToWrite &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == "late replication",
                    "Ownership arriving before grant cannot expose or simulate stale catch data");
                authority.Release(player);
                Check((string)pendingField.GetValue(authority) == nonce,
                    "Canceling UI keeps in-flight ownership state reception alive");
                // OnGrant takes the sender, nonce, expiry and snapshot. Sender 43 does not match
                // the expected 42, so the nonce stays pending; the call from 42 then completes the
                // handoff and restores the committed cargo.
                onGrantRpc.Invoke(authority, new object[] { 43L, nonce, until, grantedSnapshot });
                Check((string)pendingField.GetValue(authority) == nonce,
                    "Wrong peer cannot complete another owner's handoff");
                onGrantRpc.Invoke(authority, new object[] { 42L, nonce, until, grantedSnapshot });
                Check(authority.TryAcquire(player) &&
                    shipZdo.GetString("BA_hold_cargo_v1", "") == committed,
                    "Authenticated grant installs fresh state before allowing access");
                // A key written after the completed grant must survive a second delivery of the
                // same grant.
                shipZdo.Set("BA_after_grant", "kept");
                onGrantRpc.Invoke(authority, new object[] { 42L, nonce, until, grantedSnapshot });
                Check(shipZdo.GetString("BA_after_grant", "") == "kept",
                    "Replayed grant cannot roll back later boat changes");
                authority.Release(player);

                // A person outside the boat cannot claim its contents; exact land delivery checks.
                ship.m_players.Remove(other);
                Check(!authority.TryGrant(42L, other.GetZDOID(), Guid.NewGuid().ToString("N"), out _),
                    "Crew outside the boat cannot take its contents");
                // A 6x4 net gets one fish through PlanInsert. Landing moves it into the hold,
                // which still has the deposited fish, so the stacks add up to 2 and the player's
                // pack stays empty.
                var net = new Inventory("Net", null, 6, 4);
                // Use the native normalized insertion, not a hand-assigned position convention.
                TackleStorage.PlanInsert(net, fish, 1).Apply(net);
                Check(RigLanding.TryLandAboard(net, player, out ItemDrop.ItemData landed, out _) &&
                    landed.m_quality == 4, "Net catch routes into aboard hold");
                Check(player.GetInventory().GetAllItems().Count == 0 &&
                    hold.Read().Inventory.GetAllItems().Sum(i => i.m_stack) == 2,
                    "Net delivery bypasses main pack without losing catch");
                // Fills all 24 slots of a 6x4 grid with full stacks, placing slot i at (i % 6, i /
                // 6); for example, i = 7 goes to (1, 1). Encoded into the hold, this makes landing
                // fall back to the player's inventory, which then holds exactly one item.
                var full = new Inventory("Full fish hold", null, 6, 4);
                for (int i = 0; i < full.GetWidth() * full.GetHeight(); i++) {
                    ItemDrop.ItemData maximum = fish.Clone();
                    maximum.m_stack = maximum.m_shared.m_maxStackSize;
                    maximum.m_gridPos = new Vector2i(i % 6, i / 6);
                    full.GetAllItems().Add(maximum);
                }
                hold.Data.Set("BA_hold_cargo_v1", TackleStorage.Encode(full));
                Check(RigLanding.TryLandAboard(net, player, out _, out _) &&
                    player.GetInventory().GetAllItems().Count == 1,
                    "Full hold falls back to normal player storage");
                // Clears the cargo so the pot recovery below finds an empty hold and leaves a
                // single lobster.
                hold.Data.Set("BA_hold_cargo_v1", "");

                // The pot gets its own inactive object and registered ZDO. It is initialized with
                // an encoded pot record, 30f and a time one tick in the past.
                GameObject potSource = Obj("Expedition pot", objects);
                ZNetView potView = View(potSource, manager);
                var pot = potSource.AddComponent<LobsterPot>();
                pot.Awake();
                pot.Initialize(
                    EquipmentRecord.Encode(EquipmentRecord.Create("BA_DeepOceanPot")),
                    30f, ZNet.instance.GetTime().Ticks - 1L);
                // The pot is placed 10 units ahead of the aboard player, which is out of bare-hand
                // reach.
                pot.transform.position = player.transform.position + Vector3.forward * 10f;
                Check(!pot.CanOperate(player), "Bare hands cannot reach a 10m buoy");
                player.GetInventory().AddItem(EquipmentRecord.Create("BA_BoatHook"));
                Check(pot.TryHook(player) && pot.CanOperate(player) &&
                      pot.RefreshHook(player), "Carried boat hook extends reach from aboard boat");
                // Moving 20 units back leaves the player 30 units from the pot, so RefreshHook
                // must fail.
                player.transform.position += Vector3.back * 20f;
                Check(!pot.RefreshHook(player), "Hook releases beyond maximum reach");
                player.transform.position = ship.transform.position;
                pot.ReleaseHook(player);
                Check(!pot.CanOperate(player), "Releasing hook restores normal reach");
                Check(pot.TryHook(player), "Hook can be reattached deliberately");
                // Removing the carried hook item must make RefreshHook fail; a new hook item then
                // allows hooking again.
                ItemDrop.ItemData hookItem = player.GetInventory().GetAllItems().Single(
                    i => i.m_dropPrefab.name == "BA_BoatHook");
                player.GetInventory().RemoveItem(hookItem);
                Check(!pot.RefreshHook(player), "Losing the carried tool invalidates hook reach");
                player.GetInventory().AddItem(EquipmentRecord.Create("BA_BoatHook"));
                Check(pot.TryHook(player), "Regained tool can hook the buoy");
                // The native dead flag, not a mod flag, is the source of truth. Even a forged
                // local stale hook and surviving lease cannot reward or drag the dead body.
                player.m_nview.GetZDO().Set(ZDOVars.s_dead, true);
                ExpeditionGear.Instance.Hooked = pot;
                Check(!pot.RefreshHook(player) &&
                      !ExpeditionAuthority.For(pot.gameObject).TryAcquire(player),
                    "Native dead-player state cannot renew a hook or access lease");
                ExpeditionGear.Instance.Update();
                Check(ExpeditionGear.Instance.Hooked == null &&
                      pot.Data.GetZDOID("BA_exp_user") == ZDOID.None,
                    "Death-state update releases hook feedback and the pot lease");
                player.m_nview.GetZDO().Set(ZDOVars.s_dead, false);
                Check(pot.TryHook(player), "Living player can deliberately reattach after death-state release");
                // Pot data is set so that recovery yields a catch. Recover with true must put a
                // lobster into the now empty hold and return the pot item to the player.
                pot.Data.Set("BA_pot_count", 2);
                pot.Data.Set("BA_pot_level", 3);
                pot.Data.Set("BA_pot_progress", 1f);
                Check(pot.Recover(player, true) &&
                    hold.Read().Inventory.GetAllItems().Single().m_dropPrefab.name == "BA_Lobster",
                    "Pot catch routes into hold and pot returns to player");
                Check(player.GetInventory().GetAllItems().Any(LobsterFishing.IsPot),
                    "Stored catch never swallows returned equipment");

                // Optional logbook: persistent, player-scoped, corruption-locking, intentionally not XP.
                player.m_customData.Remove("BetterAngling.Journal.v1");
                float xp = player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator;
                Check(CatchJournal.Record(player, "Fish3", "Tuna", 4, 12, 1, "Net", "test:first", Vector3.one),
                    "New legitimate catch creates journal record");
                // The event id "test:first" is reused, so this record is rejected and its level 5
                // and weight 30 are ignored.
                Check(!CatchJournal.Record(player, "Fish3", "Tuna", 5, 30, 1, "Net", "test:first", Vector3.one),
                    "Same event cannot farm journal counts or records");
                Check(CatchJournal.Record(player, "Fish3", "Tuna", 5, 20, 2, "Rod", "test:second", Vector3.forward),
                    "Another genuine catch updates personal best and method");
                // The totals follow from the accepted calls: count 1 + 2 = 3, best level 5, best
                // weight 20 (not the rejected 30), and methods Net and Rod.
                JournalEntry entry = CatchJournal.Read(player).Entries["Fish3"];
                Check(entry.Count == 3 && entry.BestLevel == 5 && entry.BestWeight == 20 &&
                      entry.Methods.SetEquals(new[] { "Net", "Rod" }),
                    "Journal persists count, record, location and methods");
                Check(player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator == xp,
                    "Reading/recording journal alone awards no XP");
                Check(CatchJournal.Hint("Fish3").Contains("preferred bait:") &&
                      CatchJournal.Hint("Fish3").Contains("below the surface"),
                    "Discovered rod species hints use native bait preferences and swimming depth");
                // The valid journal is swapped for an unreadable string. Record must fail and
                // leave that string untouched; the valid journal is put back afterwards.
                string validJournal = player.m_customData["BetterAngling.Journal.v1"];
                player.m_customData["BetterAngling.Journal.v1"] = "unknown original journal";
                Check(!CatchJournal.Record(player, "Fish1", "Perch", 1, 1, 1, "Rod", "test:corrupt", Vector3.zero) &&
                      player.m_customData["BetterAngling.Journal.v1"] == "unknown original journal",
                    "Unsupported journal remains preserved and locked");
                player.m_customData["BetterAngling.Journal.v1"] = validJournal;

                // Builds a minimal Minimap with every pin type visible, one sprite for Icon3, and
                // an unrelated pin that every later refresh must leave alone.
                var map = Obj("Test expedition map", objects).AddComponent<Minimap>();
                Minimap.s_instance = map;
                map.m_visibleIconTypes = Enumerable.Repeat(
                    true, Enum.GetValues(typeof(Minimap.PinType)).Length).ToArray();
                map.m_icons = new List<Minimap.SpriteData> { new Minimap.SpriteData {
                    m_name = Minimap.PinType.Icon3 } };
                Minimap.PinData unrelated = map.AddPin(Vector3.one, Minimap.PinType.Icon3,
                    "My harbour", true, false, 0L, default);
                // Re-initializing with a ready time 40 seconds ahead makes the pin show soaking.
                // Tracking twice must still produce only one buoy pin.
                pot.Initialize(
                    EquipmentRecord.Encode(EquipmentRecord.Create("BA_DeepOceanPot")),
                    30f, ZNet.instance.GetTime().AddSeconds(40).Ticks);
                BuoyMarkers.Track(player, pot);
                BuoyMarkers.Track(player, pot);
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Count == 2 &&
                      map.m_pins.Single(p => p != unrelated).m_name.Contains("Soaking"),
                    "One soaking pin per buoy; unrelated pin untouched");
                BuoyMarkers.Read(player, out var realBuoys);
                // DisplayName strips the Tag prefix from owned labels and returns untagged labels
                // unchanged.
                Check(BuoyMarkers.DisplayName(BuoyMarkers.Tag(realBuoys.Single()) + " Lobster pot — Ready to haul") ==
                      "Lobster pot — Ready to haul" &&
                      BuoyMarkers.DisplayName("My harbour") == "My harbour",
                    "Map labels show useful pot status while preserving hidden ownership metadata and unrelated labels");
                // A second tagged pin is added for the same buoy, and Refresh must bring the pin
                // count back to two.
                map.AddPin(pot.transform.position, Minimap.PinType.Icon3,
                    BuoyMarkers.Tag(realBuoys.Single()) + " duplicate", true, false, 0L, default);
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Count == 2 && map.m_pins.Contains(unrelated),
                    "Duplicate owned marker is reconciled safely");
                // A ready time one tick in the past must turn the label to Ready on the next
                // refresh.
                pot.Data.Set("BA_pot_ready", ZNet.instance.GetTime().Ticks - 1L);
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Single(p => p != unrelated).m_name.Contains("Ready"),
                    "Marker status updates when soak completes");

                // Even when the host already replaced the stale Awake ZDO with a freshly
                // spawned object, a durable token marker resolves to the new object.
                ZDOID originalPotId = pot.Data.m_uid;
                string potToken = pot.Data.GetString("BA_pot_token", "");
                ZDO spawned = ZDOPool.Create(new ZDOID(ZDOMan.GetSessionID(), 200001u),
                    pot.transform.position);
                spawned.SetOwnerInternal(ZDOMan.GetSessionID());
                spawned.SetPrefab("BetterAngling_LobsterPotBuoy".GetStableHashCode());
                spawned.Set("BA_pot_token", potToken);
                spawned.Set("BA_pot_ready", ZNet.instance.GetTime().Ticks - 1L);
                manager.m_objectsByID.Remove(originalPotId);
                manager.m_objectsByID.Add(spawned.m_uid, spawned);
                potView.m_zdo = spawned;
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Count == 2 && BuoyMarkers.Read(player, out var reconciled) &&
                      reconciled.Single().Id == spawned.m_uid,
                    "Durable buoy GUID reconciles renumbered native IDs without stale/duplicate pin");
                // With the pot unregistered and the server flag off, the client-side refresh must
                // label the pin Unloaded. The ZDO is re-registered right after.
                manager.m_objectsByID.Remove(pot.Data.m_uid);
                ZNet.m_isServer = false;
                BuoyMarkers.Refresh(player);
                // No loaded client object is not evidence that the durable host registry is
                // gone; the label stays unknown until a server reply confirms the status.
                Check(map.m_pins.Single(p => p != unrelated).m_name.Contains("Unloaded"),
                    "Missing client ZDO is shown as unknown, not falsely recovered");
                manager.m_objectsByID.Add(pot.Data.m_uid, pot.Data);
                ZNet.m_isServer = originalServer;
                Check(BuoyMarkers.Read(player, out var reloaded) && reloaded.Count == 1 &&
                    reloaded[0].Id == pot.Data.m_uid,
                    "Buoy registry roundtrips independently of loaded scene");
                // A server snapshot built for the token must apply. The client then shows Ready
                // from that confirmation even after the pot is unregistered again.
                var snapshot = BuoyMarkers.BuildServerSnapshot(new[] { potToken });
                Check(BuoyMarkers.ApplyServerSnapshot(player, snapshot),
                    "Server status snapshot reconciles durable pot identity");
                manager.m_objectsByID.Remove(pot.Data.m_uid);
                ZNet.m_isServer = false;
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Single(p => p != unrelated).m_name.Contains("Ready"),
                    "Fresh server confirmation gives useful status for client-unloaded pot");
                manager.m_objectsByID.Add(pot.Data.m_uid, pot.Data);
                ZNet.m_isServer = originalServer;
                // A slower response after a world switch must not complete the new world's
                // request or wipe that world's markers.
                var crossWorld = new ZPackage();
                crossWorld.Write((ZNet.m_world?.m_uid ?? 0L) + 1L);
                crossWorld.Write(1);
                crossWorld.Write(potToken); crossWorld.Write(false);
                Check(!BuoyMarkers.ApplyServerSnapshot(player, crossWorld) && map.m_pins.Count == 2,
                    "Another world's status cannot erase local markers");
                // Once the pot is marked redeemed, a fresh server snapshot and refresh must remove
                // its pin and registry entry while keeping the harbour pin.
                pot.Data.Set("BA_pot_redeemed", true);
                Check(BuoyMarkers.ApplyServerSnapshot(player, BuoyMarkers.BuildServerSnapshot(new[] { potToken })),
                    "Server-confirmed recovery removes a remote crew member's stale marker");
                BuoyMarkers.Refresh(player);
                Check(map.m_pins.Count == 1 && map.m_pins[0] == unrelated &&
                      BuoyMarkers.Read(player, out var emptyRegistry) && emptyRegistry.Count == 0,
                    "Recovered marker and registry removed, harbour pin preserved");

                // Reached only when every check passed; the count comes from _checks.
                log.LogInfo("PASS: " + _checks +
                    " expedition checks (hook, hold, journal and marker persistence).");
                return true;
            } catch (Exception e) {
                log.LogError(e);
                return false;
            } finally {
                // Restores statics, disposes the buoy markers, undoes the ship-list addition, then
                // puts back the journal, the dead flag and the inventory.
                Player.m_localPlayer = player;
                Minimap.s_instance = originalMinimap;
                ZNet.m_isServer = originalServer;
                BuoyMarkers.Dispose();
                if (!originalShip) Ship.s_currentShips.Remove(ship);
                if (originalJournal == null) player.m_customData.Remove("BetterAngling.Journal.v1");
                else player.m_customData["BetterAngling.Journal.v1"] = originalJournal;
                player.m_nview.GetZDO().Set(ZDOVars.s_dead, originalDead);
                // The package position is rewound to the start before Load, because Save left it
                // at the end.
                originalInventory.SetPos(0);
                player.GetInventory().Load(originalInventory);
                // The pot view now points at the respawned ZDO, so its id is the one unregistered
                // here; the original pot id was already removed during the run.
                foreach (GameObject g in objects) {
                    ZNetView v = g.GetComponent<ZNetView>();
                    if (v != null && v.m_zdo != null) manager.m_objectsByID.Remove(v.m_zdo.m_uid);
                }
                foreach (GameObject g in objects) UnityEngine.Object.Destroy(g);
            }
        }
    }
}
