/*
 * Runs an in-game audit coroutine over the mod's features in a fixed order: tackle bag slots and
 * withdrawals, buoy selection and pot deployment, fish hold upgrades, encoding and destruction
 * drops, pike stats, keybinding prompts, squid hitboxes and turning, swimming knife combat and
 * creature targeting, then a nested polish audit. Each result passes through Check, which logs it
 * and bumps the shared static `_failed` counter instead of stopping, so every step still runs.
 * Later steps rely on state left by earlier ones, such as the cleared inventory, the given items
 * and the hold's cargo. CaptureCanvas saves two of the UI panels to PNG files under root.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    // Iteration coverage: native-style bag slots, metal hold upgrades and materials,
    // visible destroy drops, and UI screenshots.
    internal static class IterationAudit
    {
        /// <summary>
        /// Shared by every Check call; Run zeroes it on entry and throws at the very end if it is
        /// nonzero.
        /// </summary>
        private static int _failed;
        /// <summary>
        /// Never throws: a failure is logged as an error and counted, so the audit goes on and
        /// reports every broken check in one run.
        /// </summary>
        private static void Check(bool value, string label, ManualLogSource log)
        {
            if (!value) { _failed++; log.LogError("[ITERATION FAILED] " + label); }
            else log.LogInfo("[ITERATION CHECK] " + label);
        }

        /// <summary>
        /// Creates one item by prefab name and places it through TackleStorage.PlanInsert with
        /// amount 1, throwing when no plan fits. It returns the last inventory item with that
        /// prefab name, which later steps treat as the item just added.
        /// </summary>
        private static ItemDrop.ItemData Give(Player player, string name)
        {
            var stack = EquipmentRecord.Create(name);
            var plan = TackleStorage.PlanInsert(player.GetInventory(), stack, 1);
            if (plan == null) throw new Exception("No room for " + name);
            plan.Apply(player.GetInventory());
            player.GetInventory().Changed(false, false);
            return player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == name);
        }

        /// <summary>
        /// Each yield gives the UI or physics time to update before a check reads the result, so
        /// the waits and the order of sections matter.
        /// </summary>
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
        {
            _failed = 0;
            player.gameObject.AddComponent<InteractivePlaytest>().Prepare(player, ship, root, log);
            var defs = ItemArtAudit.Validate(log, root);
            ItemArtAudit.Render(root, defs);
            Check(player.GetInventory().NrOfItems() < 72, "All 58 custom items and supplies fit test inventory/bag", log);

            var bag = player.GetInventory().GetAllItems().First(TackleStorage.IsBag);
            TackleBag.Instance.Open(bag);
            yield return new WaitForSecondsRealtime(0.5f);
            var panel = UnityEngine.Object.FindFirstObjectByType<TackleBagPanel>();
            Check(panel != null && panel.GetComponentsInChildren<InventoryElement>().Length == 48, "Tackle bag creates 48 native item slots", log);

            var bait = TackleStorage.Read(bag).Inventory.GetAllItems().First(TackleStorage.IsBait);
            // Turns the bait's grid position into a row-major index over a 6-wide grid, e.g.
            // gridPos (2,1) gives 1*6+2 = 8.
            int firstSlot = bait.m_gridPos.y * 6 + bait.m_gridPos.x;
            // The true flag is the right-click path, which must record the bait's prefab name
            // under the bag's selected-bait key.
            panel.StoredClick(firstSlot, true);
            Check(bag.m_customData["BetterAngling.TackleBag.Bait"] == bait.m_dropPrefab.name, "Bag slot right-click selects rod bait", log);

            int before = bait.m_stack;
            string name = bait.m_dropPrefab.name;
            // Totals are summed over every stack with the same name, so a withdrawal that merges
            // into an existing carried stack still balances.
            int bagBefore = TackleStorage.Read(bag).Inventory.GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);
            int carriedBefore = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);
            // If AltPlace is held, the left-click should split off only one item, otherwise the
            // whole stack; a stack of 20 bait thus expects 1 or 20.
            bool splitWithoutPickup = ZInput.GetButton("AltPlace");
            panel.StoredClick(firstSlot, false);
            int expected = splitWithoutPickup ? 1 : before;
            // Diagnostic trace of before and after totals, bag presence, the active bag and all
            // panel text, logged before the pass or fail check.
            log.LogInfo("[BAG TRACE] name=" + name + " slot=" + firstSlot + " requested=" + expected +
                " bag=" + bagBefore + " -> " + TackleStorage.Read(bag).Inventory.GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack) +
                " carried=" + carriedBefore + " -> " + player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack) +
                " bagPresent=" + player.GetInventory().ContainsItem(bag) + " active=" + (TackleBag.Instance.OpenBag == bag) +
                " message=" + string.Join(" | ", panel.GetComponentsInChildren<Text>().Select(t => t.text)));
            Check(TackleStorage.Read(bag).Inventory.GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack) == bagBefore - expected &&
                player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack) == carriedBefore + expected,
                "Bag slot withdraws selected amount without affecting other stacks", log);
            // The panel is captured while still open, before Close tears it down.
            IterationAudit.CaptureCanvas(panel.GetComponent<Canvas>(), Path.Combine(root, "tackle-bag-ui.png"));
            TackleBag.Instance.Close();

            InventoryGui.instance.Hide();
            var playerInventory = player.GetInventory();
            // Emptying the inventory and clearing the stored selection makes the buoy fallback
            // depend only on the two buoys given next.
            playerInventory.RemoveAll();
            player.m_customData.Remove("BetterAngling.SelectedBuoy");
            var firstBuoy = Give(player, "BA_BuoyDeer");
            var selectedBuoy = Give(player, "BA_BuoyWhale");
            Check(BuoySelection.Resolve(player) == firstBuoy, "Buoy fallback uses top-left usable item", log);
            BuoySelection.Select(player, selectedBuoy);
            // Swapping grid positions proves the selection follows the item object, not the slot
            // it occupied.
            var temporaryPosition = firstBuoy.m_gridPos;
            firstBuoy.m_gridPos = selectedBuoy.m_gridPos;
            selectedBuoy.m_gridPos = temporaryPosition;
            Check(BuoySelection.Resolve(player) == selectedBuoy, "Selected buoy follows item when inventory position changes", log);
            // With no pot carried, DeployPot must fail and leave both buoys in place, hence
            // exactly two items.
            Check(!BuoySelection.DeployPot(player, selectedBuoy) && playerInventory.NrOfItems() == 2, "Missing pot warns without consuming buoy", log);
            Give(player, "BA_DeepOceanPot");
            Give(player, "FishRaw");
            // The inventory GUI must be shown and given a frame before its right-click handler is
            // driven.
            InventoryGui.instance.Show(null, 1);

            yield return null;
            // Reflection calls the non-public OnRightClickItem with the player grid, the selected
            // buoy and a default position, as a native right-click would.
            AccessTools.Method(typeof(InventoryGui), "OnRightClickItem")
                .Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, selectedBuoy, default(Vector2i) });
            // Takes the most recent pot that is neither a marker nor already redeemed, i.e. the
            // one this right-click should have spawned.
            var deployedPot = LobsterPot.All.LastOrDefault(p => p != null && p.Data != null && !p.Marker && !p.Data.GetBool("BA_pot_redeemed", false));
            Check(deployedPot != null && deployedPot.Data.GetString("BA_buoy_type", "") == "Whale" &&
                !playerInventory.ContainsItem(selectedBuoy) && !playerInventory.GetAllItems().Any(LobsterFishing.IsPot),
                "Native buoy right-click deploys carried pot with selected float exactly once", log);
            // Once the selected buoy is consumed, the stored selection key must be gone and
            // resolution must fall back to the deer buoy.
            Check(BuoySelection.Resolve(player)?.m_dropPrefab.name == "BA_BuoyDeer" && !player.m_customData.ContainsKey("BetterAngling.SelectedBuoy"),
                "Consumed selected buoy falls back to first usable item, including returned float", log);
            InventoryGui.instance.Hide();

            var hold = ship.GetComponent<BoatFishHold>();
            var fish = Give(player, "Fish1");
            // Quality and a custom-data marker are set so each upgrade can be checked for keeping
            // the catch's metadata.
            fish.m_quality = 3; fish.m_customData["audit"] = "retained";
            Check(hold.Deposit(player, fish), "Fish enters starter hold", log);
            // Skip(1) leaves out the first catalog tier, the starter hold; each later tier is
            // installed in catalog order and capacity must equal its Slots.
            foreach (var tier in FishHoldCatalog.All.Skip(1))
            {
                Check(hold.Install(player, Give(player, tier.Prefab)) && hold.Capacity == tier.Slots &&
                    hold.Read().Inventory.GetAllItems().Single().m_customData["audit"] == "retained", "Hold upgrade preserves catch: " + tier.Metal + " / " + tier.Slots, log);
            }
            var wide = hold.Read().Inventory;
            // Adds 59 stacks beside the deposited fish for 60 in total, written straight into the
            // item list at row-major positions, e.g. n=7 lands at (1,1) and n=59 at (5,9).
            for (int n = 1; n < 60; n++)
            {
                var visible = EquipmentRecord.Create("Fish1");
                visible.m_gridPos = new Vector2i(n % 6, n / 6); visible.m_customData["audit"] = n.ToString();
                wide.GetAllItems().Add(visible);
            }
            // Encoding and storing the whole inventory tests the round trip that the next check
            // reads back.
            hold.SetCargo(FishHoldStorage.Encode(wide));
            Check(hold.Read().Inventory.NrOfItems() == 60 && hold.Read().Readable, "60 unique stacks round-trip with metadata", log);
            // A malformed payload must read as not Readable rather than as an empty hold.
            Check(!FishHoldStorage.Read("BAH2:corrupt", 60).Readable, "Corrupt hold stays locked", log);
            Check(ExpeditionGear.Instance.OpenHold(player, hold), "Expanded hold opens", log);
            yield return new WaitForSecondsRealtime(0.4f);
            IterationAudit.CaptureCanvas(UnityEngine.Object.FindFirstObjectByType<FishHoldPanel>().GetComponent<Canvas>(),
                Path.Combine(root, "metal-hold-ui.png"));
            ExpeditionGear.Instance.Close();
            InventoryGui.instance.Hide();

            // Called twice on purpose: the next check demands exactly one recovered bundle.
            hold.DropOnDestruction(); hold.DropOnDestruction();
            yield return null;
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(i => i.m_itemData.m_customData.ContainsKey("BA_hold_recoveredCargo")).ToArray();
            Check(dropped.Length == 1 && dropped[0].GetComponent<Floating>() != null, "Destroyed hold yields one floating cargo bundle, no duplicate", log);
            var cargoBundle = dropped[0].m_itemData.Clone();
            // The cloned bundle gets the last catalog tier's prefab so it can be inserted as that
            // hold item.
            cargoBundle.m_dropPrefab = ObjectDB.instance.GetItemPrefab(FishHoldCatalog.All.Last().Prefab);
            playerInventory.RemoveAll();
            TackleStorage.PlanInsert(playerInventory, cargoBundle, 1).Apply(playerInventory);
            playerInventory.Changed(false, false);
            var collected = playerInventory.GetAllItems().Single();
            // Order matters under short-circuit evaluation: the first Install must succeed and
            // restore 60 items, and a second Install of the same item must then fail.
            Check(hold.Install(player, collected) && hold.Capacity == 60 && hold.Read().Inventory.NrOfItems() == 60 && !hold.Install(player, collected),
                "Recovered hold restores all cargo once", log);

            var abyssal = Give(player, "BA_AbyssalBoardingPike"); var bronze = Give(player, "BA_BoardingPike");
            Check(abyssal.m_shared.m_damages.m_pierce < bronze.m_shared.m_damages.m_pierce &&
                ObjectDB.instance.GetRecipe(abyssal).m_resources.Any(r => r.m_resItem.name == "Chitin"), "Abyssal pike uses chitin and does less damage", log);
            // The $KEY_Use token must be replaced by a binding while the yellow bold markup around
            // it survives.
            var use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]");
            Check(!use.Contains("$KEY") && use.Contains("<color=yellow><b>"), "Use prompt resolves native highlighted keybinding", log);

            var squid = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                ship.transform.position + Vector3.right * 60f, Quaternion.identity).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(1f);
            // Disabling the behaviour and zeroing velocity keeps the squid still so the physics
            // queries hit fixed colliders.
            squid.enabled = false; squid.Character.m_body.linearVelocity = Vector3.zero;
            // Refresh and SyncTransforms make the physics scene match the current collider
            // transforms before casting.
            var squidHitboxes = squid.GetComponent<SquidHitboxes>(); squidHitboxes.Refresh(); Physics.SyncTransforms();
            var crown = squidHitboxes.DamageColliders.Skip(1).First(); var bounds = crown.bounds;
            // The sphere cast starts 5 units in front of the crown's bounds centre and travels 8
            // units back on the hitbox layer only, ignoring triggers; it must hit the crown and
            // map back to the squid, and exactly 42 colliders must be enabled.
            Check(Physics.SphereCastAll(bounds.center + Vector3.forward * 5f, 0.12f, Vector3.back, 8f,
                1 << LayerMask.NameToLayer("hitbox"), QueryTriggerInteraction.Ignore).Any(h => h.collider == crown && Projectile.FindHitObject(h.collider) == squid.gameObject) &&
                squidHitboxes.DamageColliders.Count(c => c.enabled) == 42, "Native melee queries hit crown and 40 articulated arm sections", log);
            // Yaw is sampled once per fixed update over 65 steps, counting frames that changed by
            // more than 0.001 degrees and the largest single step.
            float initialYaw = squid.Character.m_body.rotation.eulerAngles.y, previousYaw = initialYaw, maxStep = 0f; int changedFrames = 0;
            for (int turn = 0; turn < 65; turn++)
            {
                // A new turn toward a point 20 units to the right is queued every tenth step,
                // seven times in total.
                if (turn % 10 == 0) squid.QueueTurn(squid.transform.position + Vector3.right * 20f, 65f);
                yield return new WaitForFixedUpdate();
                float yaw = squid.Character.m_body.rotation.eulerAngles.y, delta = Mathf.Abs(Mathf.DeltaAngle(previousYaw, yaw));
                if (delta > .001f) changedFrames++; maxStep = Mathf.Max(maxStep, delta); previousYaw = yaw;
            }
            log.LogInfo("[TURN TRACE] changed=" + changedFrames + " maxStep=" + maxStep + " initial=" + initialYaw + " final=" + previousYaw + " fixedDelta=" + Time.fixedDeltaTime);
            // Passing needs more than 35 of the 65 frames to change, every step under 4 degrees
            // and a net turn over 35 degrees.
            Check(changedFrames > 35 && maxStep < 4f && Mathf.Abs(Mathf.DeltaAngle(initialYaw, previousYaw)) > 35f, "Turning advances smoothly across physics frames, without 5Hz jumps", log);
            squid.View.Destroy();

            // Clearing the right hand lets the equip checks below start from a known state.
            player.UnequipItem(player.m_rightItem, false);
            var knife = Give(player, "KnifeChitin"); var spearWeapon = Give(player, "SpearBronze");
            Vector3 seaLocation = ship.transform.position + Vector3.right * 50f;
            WaterVolume seaWater = null;
            // Puts the player 0.6 below the water surface 50 units from the ship, moving both
            // transform and rigidbody and turning off debug flight so swimming can take effect.
            seaLocation.y = Floating.GetWaterLevel(seaLocation, ref seaWater) - 0.6f;
            player.transform.position = seaLocation; player.m_body.position = seaLocation; player.m_debugFly = false;
            yield return new WaitForSecondsRealtime(2f);
            Check(player.IsSwimming() && !player.IsOnGround(), "Fixture is genuinely swimming in deep ocean", log);
            // Short-circuiting means the spear is only tried once the knife is equipped.
            Check(player.EquipItem(knife, false) && !player.EquipItem(spearWeapon, false), "Swimming equips knife while rejecting spear", log);
            yield return new WaitForSecondsRealtime(0.3f);
            Check(player.GetCurrentWeapon() == knife, "Native equipment update keeps swimming knife", log);
            // Passing true asks for the secondary attack, which must be refused while swimming.
            Check(!player.StartAttack(null, true), "Swimming knife leap is rejected", log);
            float knifeStaminaBefore = player.GetStamina();
            Check(player.StartAttack(null, false), "Swimming knife starts native primary attack", log);
            // Holding the attack object lets the check after the wait ask whether that same attack
            // finished.
            var knifeAttack = player.m_currentAttack;
            yield return new WaitForSecondsRealtime(2f);
            Check(knifeAttack.IsDone() && player.GetStamina() < knifeStaminaBefore && player.IsSwimming(), "Swimming knife completes native animation/attack and consumes stamina", log);

            var whale = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"),
                player.transform.position + Vector3.forward * 24f, Quaternion.LookRotation(Vector3.back)).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(1.5f);
            Check(whale.WhaleTarget() == player.gameObject, "Whale acquires nearby swimmer", log);
            whale.View.Destroy();
            yield return null;
            squid = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                player.transform.position - Vector3.forward * 12f, Quaternion.identity).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(1.5f);
            Check(squid.Data.GetZDOID("BA_squid_swimmer") == player.GetZDOID(), "Squid acquires nearby swimmer", log);
            // Polls every frame for up to 18 real seconds until the squid records a hit on the
            // swimmer.
            float squidDeadline = Time.realtimeSinceStartup + 18f;
            while (squid.Data.GetInt("BA_swimmer_hitCount", 0) == 0 && Time.realtimeSinceStartup < squidDeadline)
                yield return null;
            Check(squid.Data.GetInt("BA_swimmer_hitCount", 0) > 0, "Squid's visible attack contacts a swimming player", log);
            squid.View.Destroy();
            // Stepping the nested enumerator by hand and yielding each value lets its waits run
            // inside this coroutine.
            var polish = MarinePolishAudit.Run(root, player, ship, log, true);
            while (polish.MoveNext()) yield return polish.Current;

            // Thrown only after every section, the polish audit included, has run.
            if (_failed > 0) throw new Exception("Iteration failed checks: " + _failed);
            log.LogInfo("[ITERATION AUDIT PASS]");
        }

        /// <summary>
        /// Temporarily moves the canvas and all its children onto layer 31 and switches it to
        /// camera space for a new camera that culls only that layer. It then renders into a
        /// 1600x1000 texture and writes a PNG to path. The finally block restores render mode,
        /// camera, plane distance, layers and the active render texture, and frees the temporaries.
        /// </summary>
        internal static void CaptureCanvas(Canvas canvas, string path)
        {
            if (canvas == null) throw new Exception("Missing audit canvas");
            var transforms = canvas.GetComponentsInChildren<Transform>(true);
            // Layers are saved by index in the same order as transforms so each child can be
            // restored exactly.
            int[] layers = transforms.Select(t => t.gameObject.layer).ToArray();
            RenderMode oldMode = canvas.renderMode;
            Camera oldCamera = canvas.worldCamera;
            float oldPlane = canvas.planeDistance;
            var go = new GameObject("UI audit camera");
            var camera = go.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 10000f, 0f);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.08f, .09f, .09f);
            camera.cullingMask = 1 << 31;
            // A plane distance of 1 sits inside this 0.01 to 10 clip range, so the canvas is not
            // clipped.
            camera.nearClipPlane = 0.01f; camera.farClipPlane = 10f;
            var target = new RenderTexture(1600, 1000, 24);
            camera.targetTexture = target;
            var previousTarget = RenderTexture.active;
            var capture = new Texture2D(1600, 1000, TextureFormat.RGB24, false);
            try
            {
                foreach (var t in transforms) t.gameObject.layer = 31;
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera; canvas.planeDistance = 1f;
                Canvas.ForceUpdateCanvases(); camera.Render();
                // ReadPixels reads from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = target;
                capture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                capture.Apply();
                File.WriteAllBytes(path, capture.EncodeToPNG());
            }
            finally
            {
                // Runs even if rendering or writing fails, so the live UI never stays on the
                // capture layer or camera.
                RenderTexture.active = previousTarget; canvas.renderMode = oldMode;
                canvas.worldCamera = oldCamera; canvas.planeDistance = oldPlane;
                for (int i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = layers[i];
                UnityEngine.Object.Destroy(capture);
                UnityEngine.Object.Destroy(go);
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }
    }
}
