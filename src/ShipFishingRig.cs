/*
 * Attaches a stern net or salvage trawl and a bow harpoon holder to a ship, keeps their shared
 * state in the ship's networked ZDO, and draws two HUD gauges from that state. Player actions such
 * as InteractAtStation, UseItem, Install, MountNet and PackNet change keys like StateKey (0
 * stowed, 1 deployed, 2 snapped), NetKey and CargoKey. FixedUpdate runs only on the client whose
 * ExpeditionAuthority is ready to write, in steps of about 0.1 s. Each step updates harpoon
 * towing, net tension and drag, any hauling in progress, and a periodic capture scan that
 * re-encodes cargo into CargoKey. LateUpdate reads the same keys every frame to draw the haul
 * panel and the tension meter. ReadCargo caches the decoded cargo, and the static All list lets
 * ForTarget map a harpooned creature back to its rig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    /// <summary>
    /// One instance per ship, created on a Ship with a valid ZNetView. Awake disables the component
    /// when either is missing, so every other member can assume Ship and View exist while it runs.
    /// </summary>
    public sealed class ShipFishingRig : MonoBehaviour
    {
        /// <summary>
        /// Registry of live rigs. Awake adds to it and OnDestroy removes from it. ForTarget
        /// searches it to find the rig holding a given creature.
        /// </summary>
        internal static readonly List<ShipFishingRig> All = [];
        private RectTransform _haulPanel; private HaulGaugeGraphic _haulGauge;
        private Text _haulPercent, _haulStatus;
        /// <summary>
        /// _seenDeployed remembers whether the rig was deployed on the previous frame, so a
        /// deployed-to-stowed change can be detected. _displayProgress and _lastMovement drive the
        /// HAULING/PAUSED status.
        /// </summary>
        private bool _seenDeployed; private float _displayProgress, _lastMovement;
        /// <summary>
        /// Unscaled time until which the panel keeps showing a just-stowed net. Zero means no
        /// linger.
        /// </summary>
        private float _showStowedUntil;
        /// <summary>
        /// Stores the cable depth at which reeling began. The HUD maps travel from that depth up to
        /// the 1 m rail into a 0–100% fill.
        /// </summary>
        private const string SalvageStartDepthKey = "BA_salvage_haul_from";
        /// <summary>
        /// Starts at -1 so the first visible frame always writes the percent text. After that the
        /// text is only rewritten when the integer value changes.
        /// </summary>
        private int _shownPercent = -1;
        internal bool HaulHudVisible => _haulPanel && _haulPanel.gameObject.activeInHierarchy;
        /// <summary>
        /// Shows, updates or hides the right-side haul panel each frame. When a deployed net is
        /// stowed, the panel stays up for 1.15 s showing STOWED at 100%, so a completed haul is
        /// visible before it disappears.
        /// </summary>
        private void UpdateHaulHud(bool visible, Hud hud)
        {
            bool deployed = State == 1;
            // A relaunch here means the rig was deployed last frame, is stowed now, and still has
            // a net mounted.
            bool relaunched = _seenDeployed && State == 0 && NetTier > 0;
            _seenDeployed = deployed;
            if (relaunched) _showStowedUntil = Time.unscaledTime + 1.15f;
            // Deployment always wins over the post-launch telemetry getting stuck.
            if (deployed || State == 2 || NetTier == 0) _showStowedUntil = 0;
            // The panel hides when the HUD is not visible, or when the net is stowed and the
            // linger window has passed. Smoothing state is reset only while not deployed, so
            // hiding the HUD mid-haul keeps the last progress.
            if (!visible || (!deployed && Time.unscaledTime >= _showStowedUntil))
            {
                if (_haulPanel) _haulPanel.gameObject.SetActive(false);
                if (!deployed) { _displayProgress = 0; _lastMovement = float.NegativeInfinity; }
                return;
            }
            // Built lazily once, beside the stamina bar. hud is non-null here because the caller's
            // visible flag already required it.
            if (!_haulPanel) CreateHaulHud(hud.m_staminaBar2Root.parent);

            _haulPanel.gameObject.SetActive(true);
            // NetGather is 0 for salvage trawls, so salvage progress is computed below from cable
            // depth instead.
            float progress = NetGather;
            bool awaitingItem = false;
            if (deployed && IsSalvage)
            {
                float start = Data.GetFloat(SalvageStartDepthKey, 0);
                bool reeling = Data.GetBool("BA_salvage_reeling", false);
                // 1m is the pickup threshold. Keeping the fill pinned there would
                // make grabbing an item indistinguishable from a full cargo net.
                awaitingItem = reeling && SalvageDepth <= 1;
                // Example: reeling began at 21 m and the cable is now at 11 m, giving
                // (21-11)/(21-1) = 0.5. Before reeling starts, or when the start depth is 1 m or
                // less, the fill is 0, which also avoids dividing by zero.
                progress = awaitingItem ? 1 : reeling && start > 1
                    ? Mathf.Clamp01((start - SalvageDepth) / (start - 1)) : 0;
            }
            // A stowed net always shows a full gauge for the linger window.
            if (!deployed) progress = 1;
            // A rise of more than 0.001 counts as movement and restarts the .45 s HAULING window
            // used by the status text below.
            if (progress > _displayProgress + 0.001f) _lastMovement = Time.unscaledTime;
            if (progress <= 0f) _lastMovement = float.NegativeInfinity;
            _displayProgress = progress;
            _haulGauge.SetProgress(progress);
            // While deployed, the value is floored and capped at 99, so 0.996 reads 99% rather
            // than rounding up to 100%. A stowed net or an item waiting at the rail is rounded, so
            // those read 100%.
            int percent = deployed && !awaitingItem
                ? Mathf.Min(99, Mathf.FloorToInt(progress * 100))
                : Mathf.RoundToInt(progress * 100);
            if (percent != _shownPercent)
            {
                _haulPercent.text = percent + "%";
                _shownPercent = percent;
            }
            // HAULING is shown if the fill rose within the last .45 s. PAUSED is shown if some
            // progress exists but has stalled. NET OUT is shown for a deployed net with no
            // progress.
            string status = !deployed ? "STOWED"
                : awaitingItem ? "AT RAIL"
                : Time.unscaledTime - _lastMovement < .45f ? "HAULING"
                : progress > 0 ? "PAUSED" : "NET OUT";
            // The text is assigned only when it differs, which avoids rebuilding the UI text every
            // frame.
            if (_haulStatus.text != status) _haulStatus.text = status;
        }
        /// <summary>
        /// Builds the 116×194 panel anchored to the right edge at 48% of the parent's height, 28 px
        /// inward. It has a brass accent strip along its top, a title, the gauge, and percent and
        /// status labels below the gauge.
        /// </summary>
        private void CreateHaulHud(Transform parent)
        {
            var panel = Bar(parent, "BA_NetHaul", new Color(.065f, .085f, .082f, .92f));
            _haulPanel = panel.rectTransform;
            _haulPanel.anchorMin = _haulPanel.anchorMax = new Vector2(1, .48f);
            _haulPanel.pivot = new Vector2(1, .5f);
            _haulPanel.anchoredPosition = new Vector2(-28, 0);
            _haulPanel.sizeDelta = new Vector2(116, 194);
            var accent = Bar(_haulPanel, "Brass edge", new Color(.74f, .56f, .29f));
            accent.rectTransform.sizeDelta = new Vector2(112, 2);
            accent.rectTransform.anchoredPosition = new Vector2(0, 95);
            FishHoldPanel.Label(_haulPanel, "NET HAUL", 17, new Vector2(0, 76), 112, 24);

            // HaulGaugeGraphic is created as a component so SetProgress can redraw the fill.
            // Raycasts are turned off so the gauge never blocks clicks.
            var gaugeObject = new GameObject("Haul gauge", typeof(RectTransform),
                typeof(HaulGaugeGraphic));
            gaugeObject.transform.SetParent(_haulPanel, false);
            _haulGauge = gaugeObject.GetComponent<HaulGaugeGraphic>();
            _haulGauge.raycastTarget = false;
            _haulGauge.rectTransform.anchoredPosition = new Vector2(1, 8);
            _haulGauge.rectTransform.sizeDelta = new Vector2(80, 104);
            _haulPercent = FishHoldPanel.Label(_haulPanel, "", 24, new Vector2(0, -57), 110, 30, Color.white);
            _haulStatus = FishHoldPanel.Label(_haulPanel, "", 14, new Vector2(0, -82), 112, 20);
        }
        /// <summary>
        /// Tension meter objects. They are created lazily in LateUpdate and destroyed in OnDestroy.
        /// </summary>
        private GameObject _tensionHud; private RectTransform _meterRect, _meterFill;
        private Image _meterImage;
        private Text _meterLabel, _meterDetails;
        /// <summary>
        /// True while a net is deployed, or while a harpoon target is held and the tow line is not
        /// snapped. When Data is null the null-conditional comparison yields true for the second
        /// part.
        /// </summary>
        internal bool HasActiveTension => State == 1 ||
            (Target != ZDOID.None && Data?.GetBool(TowBrokenKey, false) != true);
        /// <summary>
        /// Runs every frame to show the haul panel and the tension meter, only for the local player
        /// aboard with the HUD, inventory and menu states checked. UpdateHaulHud is called before
        /// the early return so it can hide its own panel when not visible.
        /// </summary>
        private void LateUpdate()
        {
            var player = Player.m_localPlayer; var hud = Hud.instance;
            bool visible = player && Data != null && Ship.IsPlayerInBoat(player) &&
                           hud && hud.IsVisible() && !Hud.IsUserHidden() &&
                           !InventoryGui.IsVisible() && !Menu.IsVisible();
            UpdateHaulHud(visible, hud);
            if (!visible) { if (_tensionHud) _tensionHud.SetActive(false); return; }
            // Looks for a squid in its Grip stage whose stored target is this ship's ZDO id.
            // Finding one switches the meter to a grip countdown even when no line or net is under
            // tension.
            var squid = Character.GetAllCharacters().Select(c => c.GetComponent<MarineCreature>())
                .FirstOrDefault(c => c != null && c.Kind == MarineKind.Squid &&
                                     c.SquidStageValue == SquidStage.Grip &&
                                     c.Data?.GetZDOID("BA_squid_target") == Data.m_uid);
            if (!HasActiveTension && squid == null) { if (_tensionHud) _tensionHud.SetActive(false); return; }

            var staminaRoot = hud.m_staminaBar2Root;
            // One-time construction: a 304×14 border, a 300×10 track, and a fill pivoted at its
            // left edge 2 px in, so changing its width grows it rightward from 0.
            if (!_tensionHud)
            {
                _tensionHud = new GameObject("BA_TensionMeter", typeof(RectTransform));
                _tensionHud.transform.SetParent(staminaRoot.parent, false);
                _meterRect = (RectTransform)_tensionHud.transform;
                var border = Bar(_meterRect, "Border", new Color(.65f, .44f, .2f));
                border.rectTransform.sizeDelta = new Vector2(304, 14);
                var track = Bar(_meterRect, "Track", new Color(.055f, .035f, .02f, .95f));
                track.rectTransform.sizeDelta = new Vector2(300, 10);
                _meterImage = Bar(_meterRect, "Tension", Color.yellow);
                _meterFill = _meterImage.rectTransform; _meterFill.pivot = new Vector2(0, .5f);
                _meterFill.anchorMin = _meterFill.anchorMax = new Vector2(0, .5f);
                _meterFill.anchoredPosition = new Vector2(2, 0); _meterFill.sizeDelta = new Vector2(0, 10);
                _meterLabel = FishHoldPanel.Label(_meterRect, "", 17, new Vector2(0, 20), 440, 25);
                _meterDetails = FishHoldPanel.Label(_meterRect, "", 15, new Vector2(0, -35), 540, 54, Color.white);
            }
            _tensionHud.SetActive(true);
            // Re-anchored every frame to follow the stamina bar and sit 62 px below it.
            _meterRect.anchorMin = staminaRoot.anchorMin; _meterRect.anchorMax = staminaRoot.anchorMax;
            _meterRect.pivot = new Vector2(0.5f, 0.5f);
            _meterRect.sizeDelta = new Vector2(304, 14);
            _meterRect.anchoredPosition = staminaRoot.anchoredPosition + new Vector2(0, -62);
            // Shows the worse of net tension (only while deployed) and tow tension (only while a
            // target is held). Both are read from the ZDO, so every client aboard sees the owner's
            // values.
            float fraction = Math.Max(State == 1 ? Data.GetFloat(NetTensionKey, 0) : 0,
                                    Target != ZDOID.None ? Data.GetFloat(TowTensionKey, 0) : 0);
            // For a squid, the fill is the stage age over a 10 s grip. For example, 4 s gives 0.4.
            float grip = squid ? Mathf.Clamp01(Convert.ToSingle(squid.SquidStageAge / 10d))
                               : Mathf.Clamp01(fraction);
            // Frame-rate independent easing toward the new fill. At 60 fps, dt ≈ 0.0167, so each
            // frame closes about 1 - e^-0.2 ≈ 18% of the gap.
            _meterFill.sizeDelta = new Vector2(300 * Mathf.Lerp(_meterFill.sizeDelta.x / 300, grip,
                1 - Mathf.Exp(-12 * Time.unscaledDeltaTime)), 10);
            // Red for a squid grip or tension at 100% or more, orange from 80%, and a muted green
            // below that. The same 80% threshold adds the SLOW DOWN hint further down.
            _meterImage.color = squid || fraction >= 1f ? new Color(.9f, .15f, .08f)
                              : fraction >= .8f ? new Color(1f, .58f, .06f) : new Color(.62f, .79f, .72f);
            // Countdown is the ceiling of 10 minus the stage age, clamped at 0. For example, age
            // 3.2 s displays 7s.
            _meterLabel.text = squid ? $"CRUSHING GRIP — {Math.Ceiling(Math.Max(0, 10d - squid.SquidStageAge))}s"
                                     : $"LINE TENSION  {fraction * 100:0}%";
            if (squid)
            {
                // Shows grip hits landed so far against the level-dependent count from
                // SquidMotion.GripHits.
                _meterDetails.text = $"Drive it off: {squid.Data.GetInt("BA_squid_gripHits")} / " +
                    $"{SquidMotion.GripHits(squid.Character.GetLevel())} pike or whale-harpoon hits";
            }
            else
            {
                // Names which line is straining the meter: the salvage trawl, the net with its
                // metal tier and catch count, or the harpoon line when no net is deployed.
                string source = State == 1 ? (IsSalvage ? "Salvage trawl" : $"{RigRules.Metal(NetTier)} net · {NetCatchStatus}") : "Harpoon line";
                _meterDetails.text = source + (fraction >= .8f ? " — SLOW DOWN" : "");
            }
        }
        /// <summary>
        /// Creates a child UI Image with raycasts off. It is used for every panel, strip and bar,
        /// and other classes can reach it because it is internal.
        /// </summary>
        internal static Image Bar(Transform parent, string name, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            var image = obj.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
            return image;
        }

        // Shared net synchronization, ownership, cargo and warnings.
        internal const string TargetKey="BA_rig_target", MountedKey="BA_harpoon_mounted",
          AttackerKey="BA_harpoon_attacker", CaptainKey="BA_rig_captain",
          HeartbeatKey="BA_harpoon_updated", TokenKey="BA_harpoon_token",
          TetherTokenKey="BA_rig_tetherToken", HolderKey="BA_rig_holder",
          NetKey="BA_rig_net", StateKey="BA_rig_state", CargoKey="BA_rig_cargo_v1";
        /// <summary>
        /// Over keys accumulate overload for the snap check. Tension keys hold the rounded 0..1+
        /// tension for the HUD. ProgressKey is the fractional progress toward landing the next
        /// item.
        /// </summary>
        private const string NetOverKey="BA_rig_netOver", TowOverKey="BA_rig_towOver", ProgressKey="BA_rig_progress";
        private const string NetTensionKey="BA_rig_netTension", TowTensionKey="BA_rig_towTension", RopeKey="BA_rig_rope";
        private const string TowBrokenKey="BA_rig_towBroken";
        private const string NetItemKey="BA_rig_netItem_v1";
        /// <summary>
        /// Set by MountNet from the mounted item's prefab name. It switches cargo format, capture
        /// rules, the load formula and the net geometry.
        /// </summary>
        internal bool IsSalvage => Data?.GetBool("BA_rig_salvage", false) ?? false;
        internal float SalvageDepth => Data?.GetFloat("BA_salvage_depth", 0) ?? 0;
        /// <summary>
        /// Sinks the salvage basket toward 1.8 m above the terrain under it, clamped between 1 and
        /// 120 m of cable, at 4 m per second. Example: the reference point is at y 30 and the
        /// terrain at 10, so the target is 18.2 m; with dt 0.1 the cable moves 0.4 m toward it.
        /// </summary>
        private void LowerSalvage(float dt)
        {
            if (Data.GetBool("BA_salvage_reeling", false)) return; // rising wins the shared key
            // NetCenter already subtracts the current depth for salvage, so adding it back gives
            // the un-lowered reference point to measure terrain beneath.
            Vector3 center = NetCenter + Vector3.up * SalvageDepth;
            // Without a world generator, terrain is assumed 20 m below the reference point.
            float terrain = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(center) : center.y - 20;
            const float clearance = 1.8f;
            float safeDepth = Mathf.Clamp(center.y - terrain - clearance, 1, 120);
            Data.Set("BA_salvage_depth", Mathf.MoveTowards(SalvageDepth, safeDepth, dt * 4));
        }
        /// <summary>
        /// Pulls at most one thing into the salvage basket per call: first a lobster pot record,
        /// then one loose ItemDrop. A drop must be within 4 m of the basket, at least .5 m
        /// underwater, and accepted by SalvageStorage. Returns true once something is taken.
        /// </summary>
        internal bool CaptureSalvage()
        {
            if (!IsSalvage || State != 1 || Data.GetBool("BA_salvage_reeling", false) ||
                !ExpeditionAuthority.For(gameObject).ReadyToWrite || !ReadCargo().Readable) return false;
            // Fixed fishing gear is not an item and must never be claimed through
            // generic ownership. Capture only the pot's compact meaningful record.
            foreach (var pot in LobsterPot.All.ToArray())
                if (pot != null && pot.Data != null && pot.CaptureInto(this, Player.m_localPlayer)) return true;
            // This scans every ItemDrop in the scene, which is why FixedUpdate calls it only every
            // 1.5 s.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop == null || drop.GetComponent<Fish>() != null || drop.IsPiece() || drop.m_nview == null ||
                    !drop.m_nview.IsValid() || Vector3.Distance(drop.transform.position, NetCenter) > 4) continue;
                WaterVolume water = null;
                if (drop.transform.position.y >= Floating.GetWaterLevel(drop.transform.position, ref water) - .5f) continue;
                var item = drop.m_itemData;
                if (!SalvageStorage.Accepts(item)) continue;
                // This flag on the drop's own ZDO stops a second rig from also counting a drop
                // that is already being taken.
                if (drop.m_nview.GetZDO().GetBool("BA_salvage_captured", false)) continue;
                // When CanPickup(true) fails, ownership is requested and the drop is skipped, so a
                // later scan can take it.
                if (!drop.CanPickup(true)) { drop.RequestOwn(); continue; }
                // The returned prefab can lack world/item state, breaking ownership and folders.
                drop.Load(); var claimed = drop.m_itemData.Clone(); var working = TackleStorage.Copy(ReadCargo().Inventory);
                // The 200-unit weight cap is the same divisor FixedUpdate uses to turn salvage
                // weight into load.
                if (working.GetTotalWeight() + claimed.GetWeight() > 200f) continue;
                // The insert is planned and applied on a copy, so the stored cargo string changes
                // only if the whole item fits.
                var plan = TackleStorage.PlanInsert(working, claimed, claimed.m_stack, false);
                if (plan == null) continue;
                plan.Apply(working); string encoded = SalvageStorage.Encode(working);
                // The captured flag is written before the cargo key and before the drop is
                // destroyed.
                drop.m_nview.GetZDO().Set("BA_salvage_captured", true);
                Data.Set(CargoKey, encoded);
                drop.m_nview.Destroy();
                return true;
            }
            return false;
        }
        /// <summary>
        /// One tick of reeling the salvage trawl, called from Haul. It raises the cable while
        /// deeper than 1 m. At the rail it hands the first basket item to the player once progress
        /// reaches 1, and it stows the rig when the basket empties.
        /// </summary>
        private void HaulSalvage(Player player, float dt)
        {
            // Records the starting depth once per reel, with a minimum of 1 m, because the HUD
            // fill divides by start minus 1.
            if (!Data.GetBool("BA_salvage_reeling", false) || Data.GetFloat(SalvageStartDepthKey, 0) <= 0)
                Data.Set(SalvageStartDepthKey, Mathf.Max(1f, SalvageDepth));
            // Stays true until the next deploy or mount. While it is set, LowerSalvage will not
            // sink the basket again.
            Data.Set("BA_salvage_reeling", true);
            var inv = ReadCargo().Inventory;
            var first = inv.GetAllItems().FirstOrDefault();
            float hauling = player.GetSkillFactor(Skills.SkillType.Fishing);
            // Haul difficulty grows with basket weight: 1 + weight/40, clamped to 1..5. For
            // example, 95 weight gives level 3.
            int level = Mathf.Clamp(1 + (int)(inv.GetTotalWeight() / 40), 1, 5);
            float cost = RigRules.HaulStaminaPerSecond(level, hauling) * dt;
            // Setting _haulUntil to 0 ends the hold window, so FixedUpdate stops calling Haul
            // until Use is held again.
            if (!player.HaveStamina(cost)) { Say(player, "Too tired to reel in the salvage trawl."); _haulUntil = 0; return; }
            // Never clear the rail while inventory cannot accept the bottom-most item.
            TackleStorage.InsertPlan taking = null;
            // The destination slot is planned before stamina is spent, so a full inventory costs
            // nothing and leaves the item in the basket.
            if (SalvageDepth <= 1 && first != null)
            {
                taking = TackleStorage.PlanInsert(player.GetInventory(), first, first.m_stack, false);
                if (taking == null) { Say(player, $"Make room for {Localization.instance.Localize(first.m_shared.m_name)}. Salvage remains secured in the trawl."); _haulUntil = 0; return; }
            }
            player.UseStamina(cost); HaulingAnimation.Pulse(player, HasLongshipDrum ? this : null);
            // The longship drum turns 265 degrees per second of hauling, wrapped to 0..360.
            if (HasLongshipDrum) Data.Set(DrumAngleKey, Mathf.Repeat(DrumAngle + dt * 265, 360));
            if (SalvageDepth > 1)
            {
                // The ascent rate is 4 m/s plus 3 m/s scaled by the fishing skill factor. With a
                // factor of .5 and dt .1, the cable rises .55 m.
                Data.Set("BA_salvage_depth", Mathf.Max(0, SalvageDepth - dt * (4 + hauling * 3))); return;
            }
            // An empty basket at the rail simply stows the rig.
            if (first == null)
            {
                Data.Set(StateKey, 0); Data.Set("BA_salvage_depth", 0f); Data.Set(ProgressKey, 0f);
                Say(player, "Salvage trawl recovered."); return;
            }
            float progress = Data.GetFloat(ProgressKey, 0) +
                dt * RigRules.HaulProgressPerSecond(level, hauling);
            if (progress < 1) { Data.Set(ProgressKey, progress); return; }
            // taking is non-null here because the same tick passed the rail check with this first
            // item. The remaining basket is re-encoded without that item before the plan is
            // applied to the player.
            var rest = TackleStorage.Copy(inv); rest.GetAllItems().RemoveAt(0);
            string encoded = SalvageStorage.Encode(rest);
            Data.Set(CargoKey, encoded); Data.Set(ProgressKey, 0f);
            taking.Apply(player.GetInventory()); player.GetInventory().Changed(false, false);
            Say(player, $"Recovered {first.m_stack} {Localization.instance.Localize(first.m_shared.m_name)}.");
            // The rig stows once the last item has been recovered.
            if (rest.GetAllItems().Count == 0) { Data.Set(StateKey, 0); Data.Set("BA_salvage_depth", 0f); }
        }
        internal ZNetView View;
        /// <summary>
        /// Null whenever the view is missing or invalid. Most members check this before reading
        /// keys.
        /// </summary>
        internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;
        internal Ship Ship; private HeavySeaFishing seaRod;
        internal bool BuiltInHolder { get; private set; }
        private string HolderName => BuiltInHolder ? "Amidships harpoon holder" : "Bow harpoon holder";
        /// <summary>
        /// A ship with a built-in holder reports at least tier 1 even before any HolderKey is
        /// written.
        /// </summary>
        internal int HolderTier => Data is { } d ? Math.Max(BuiltInHolder ? 1 : 0, d.GetInt(HolderKey)) : 0;
        internal int NetTier => Data?.GetInt(NetKey, 0) ?? 0;
        internal bool SupportsNets { get; private set; }
        internal bool HasLongshipDrum { get; private set; }
        private const string SetTimeKey = "BA_trawl_setTime";
        private const string DrumAngleKey = "BA_longship_drumDeg";
        private const string GatherKey = "BA_longship_netGather";

        /// <summary>
        /// Visual pour-in factor after deployment: 1 at the moment the net is set, falling linearly
        /// to 0 over 2.2 s of network time. Network ticks are 10,000,000 per second, so 1.1 s
        /// elapsed gives 0.5.
        /// </summary>
        internal float SettingGather
        {
            get
            {
                long setAt = Data.GetLong(SetTimeKey, 0);
                if (setAt == 0 || State != 1) return 0;
                const float pourSeconds = 2.2f;
                float elapsed = (float)((ZNet.instance.GetTime().Ticks - setAt) / 10_000_000.0);
                return 1 - Mathf.Clamp01(elapsed / pourSeconds);
            }
        }
        internal float DrumAngle => Data?.GetFloat(DrumAngleKey) ?? 0;
        /// <summary>
        /// Reads _visual directly, so it needs the RigVisual that Update creates.
        /// </summary>
        internal Vector3 CrankCenter => _visual.CrankCenter;

        // Smooth visual state updated at approximately 10 Hz.
        internal float NetGather => SupportsNets && State == 1 && !IsSalvage
            ? Mathf.Clamp01(Data.GetFloat(GatherKey)) : 0;
        /// <summary>
        /// Gives the crank and brace points only for the longship drum while deployed and after the
        /// visual exists. Otherwise both are default and the result is false.
        /// </summary>
        internal bool WinchGrips(out Vector3 crank, out Vector3 brace)
        {
            crank = brace = default;
            return HasLongshipDrum && State == 1 && _visual != null && _visual.Grips(out crank, out brace);
        }
        /// <summary>
        /// The winch exists on every non-raft ship whenever the feature toggle is on. A mounted net
        /// is not required.
        /// </summary>
        internal bool WinchInstalled => SupportsNets && Data != null && (BoatFishing.Instance?.Enabled.Value ?? false);
        /// <summary>
        /// Catch line for HUD and hover text, counting total stacks against RigRules.Capacity.
        /// Empty for no net, salvage or a snapped line; an error note when the cargo cannot be
        /// decoded.
        /// </summary>
        internal string NetCatchStatus
        {
            get
            {
                if (NetTier == 0 || IsSalvage || State == 2) return "";
                var cargo = ReadCargo(); if (!cargo.Readable) return "Catch unavailable";
                int catchCount = cargo.Inventory.GetAllItems().Sum(i => i.m_stack);
                int maximum = RigRules.Capacity(NetTier);
                return $"Fish: {catchCount} / {maximum}" + (catchCount >= maximum ? " — FULL" : "");
            }
        }
        /// <summary>
        /// Rafts always report 0 here, whatever value is stored.
        /// </summary>
        internal int State => SupportsNets ? Data?.GetInt(StateKey, 0) ?? 0 : 0;
        internal ZDOID Target => Data?.GetZDOID(TargetKey) ?? ZDOID.None;
        internal Vector3 HarpoonAnchor => transform.TransformPoint(_harpoonAnchorLocal);
        internal Vector3 NetAnchor => transform.TransformPoint(_netAnchorLocal);
        /// <summary>
        /// World-space width of the float collider, with a fallback of 3.
        /// </summary>
        internal float HullWidth => Ship.m_floatCollider != null ? Ship.m_floatCollider.transform.TransformVector(Vector3.right * Ship.m_floatCollider.size.x).magnitude : 3;
        internal float NetHalfWidth => IsSalvage ? 2 : RigRules.NetHalfWidth(NetTier, HullWidth);
        /// <summary>
        /// Yaw only, so pitch and roll of the hull do not tilt the net's reference frame.
        /// </summary>
        internal Quaternion FishingHeading => Quaternion.Euler(0, transform.eulerAngles.y, 0);
        /// <summary>
        /// Salvage: 4 m astern of the tow origin and lowered by the current cable depth. Net: a
        /// point on the keel line at the tow origin's height and z, 7.5 m astern along the yaw
        /// heading, then set to the water surface sampled 3 m below it. If the sampled level is
        /// -9999 or lower, it drops 1.5 m instead.
        /// </summary>
        internal Vector3 NetCenter
        {
            get
            {
                if (IsSalvage) return transform.TransformPoint(_towOriginLocal) - transform.forward * 4 - Vector3.up * SalvageDepth;
                Vector3 start = transform.TransformPoint(new Vector3(0, _towOriginLocal.y, _towOriginLocal.z)),
                        ahead = FishingHeading * Vector3.forward;
                Vector3 center = start - ahead * 7.5f; float water = Floating.GetWaterLevel(center - Vector3.up * 3, ref _towWater);
                center.y = water > -9999f ? water : center.y - 1.5f; return center;
            }
        }
        /// <summary>
        /// As gather goes from 0 to 1, the net mouth slides from NetCenter to a point beside the
        /// lead anchor: .72 m further outboard, .36 m lower and 1.5 m aft.
        /// </summary>
        internal Vector3 GatheringMouth(float gather)
        {
            if (gather <= 0) return NetCenter;
            Vector3 a = _leadAnchorLocal; a += new Vector3(Mathf.Sign(a.x) * .72f, -.36f, -1.5f);
            return Vector3.Lerp(NetCenter, transform.TransformPoint(a), gather);
        }
        /// <summary>
        /// Mouth size shrinks linearly from full at gather 0 to 12% at gather 1. For example,
        /// gather .5 gives .56.
        /// </summary>
        internal static float MouthScale(float gather) => Mathf.Lerp(1f, .12f, gather);
        /// <summary>
        /// Stored as an integer percent, so 0..100 maps to 0..1.
        /// </summary>
        internal float TowFill => Mathf.Clamp01((Data?.GetInt(TowFillKey, 0) ?? 0) / 100f);

        /// <summary>
        /// Lateral spread of the net. An empty tow is narrow: .65 over the half-width, at most .25.
        /// A full tow reaches 1. Example: half-width 4 gives .1625 narrow; at fill .5 that becomes
        /// .58, then it is scaled by the mouth size.
        /// </summary>
        internal float FishingSpread(float gather, float fill)
        {
            var wide = Mathf.Min(.65f / NetHalfWidth, 0.25f);
            return MouthScale(gather) * Mathf.Lerp(wide, 1, fill);
        }
        /// <summary>
        /// Moves the tow fill toward a target set by forward speed along the heading: 0 at .25 m/s,
        /// 1 at 2.25 m/s, so 1.25 m/s targets .5. It opens at .31 per second and sags at .2 per
        /// second. It writes only when the integer percent changes, which limits ZDO traffic.
        /// </summary>
        private void UpdateTowFill(float dt)
        {
            float along = Vector3.Dot(Ship.m_body.linearVelocity, FishingHeading * Vector3.forward);
            float target = Mathf.InverseLerp(.25f, 2.25f, along);
            float fill = TowFill;
            // Deployment and belly-sag time constants.
            float next = Mathf.MoveTowards(fill, target, dt * (target > fill ? .31f : .2f));
            int stored = Mathf.RoundToInt(100 * next);
            if (stored != Data.GetInt(TowFillKey, 0)) Data.Set(TowFillKey, stored);
        }

        // Test the live cone with the request's speed-dependent radius.
        internal bool ContainsFish(Vector3 point)
        {
            // Transforms the point into net space. It undoes a rotation blended from yaw-only to
            // the full hull rotation by gather, measures from the gathering mouth, and divides by
            // mouth scale. x is then divided by the spread at gather 0, so the mouth shrink is not
            // applied twice. RigRules.NetContains decides the shape test.
            float gather = Mathf.Max(SettingGather, NetGather);
            Vector3 p = Quaternion.Inverse(Quaternion.Slerp(FishingHeading, transform.rotation, gather)) *
                        (point - GatheringMouth(gather)) / MouthScale(gather);
            p.x /= FishingSpread(0, TowFill);
            return RigRules.NetContains(p.x, p.y, p.z, NetTier, HullWidth);
        }
        /// <summary>
        /// Harpoon uses its own anchor; any other station uses the net winch.
        /// </summary>
        internal Vector3 AnchorFor(RigStation station) => station == RigStation.Harpoon ? HarpoonAnchor : NetAnchor;
        /// <summary>
        /// Disables itself on ships without a valid network view. Otherwise it works out
        /// capabilities from the prefab name and the presence of PequodVisual, caches the local
        /// anchor points, registers in All, adds the sea rod component and binds the whale shove
        /// RPC.
        /// </summary>
        internal void Awake()
        {
            Ship = GetComponent<Ship>(); View = GetComponent<ZNetView>();
            if (Ship == null || View == null || !View.IsValid()) { enabled = false; return; }
            SupportsNets = Utils.GetPrefabName(gameObject) != "Raft";
            BuiltInHolder = Ship.GetComponent<PequodVisual>() != null;
            HasLongshipDrum = Utils.GetPrefabName(gameObject) == "VikingShip";
            _harpoonAnchorLocal = LocalAnchorFor(Ship, RigStation.Harpoon);
            WinchLayout(Ship, out _netAnchorLocal, out _leadAnchorLocal);
            _towOriginLocal = FloatBoxAnchor(Ship, RigStation.Net);
            // The Ashlands longship overrides only the tow origin's z, keeping the
            // collider-derived x and y.
            if (Utils.GetPrefabName(gameObject) == "VikingShip_Ashlands") _towOriginLocal.z = -14;
            All.Add(this);
            seaRod = gameObject.AddComponent<HeavySeaFishing>();
            BowSoundingLine.Fit(this);
            BindWhaleShove();
        }
        /// <summary>
        /// Harpoon anchor comes from the float box, or from PequodLineStation.Lead on hulls with
        /// PequodVisual. The net anchor is the winch point from WinchLayout.
        /// </summary>
        internal static Vector3 LocalAnchorFor(Ship ship, RigStation station)
        {
            if (station != RigStation.Net)
                return ship.GetComponent<PequodVisual>() == null
                    ? FloatBoxAnchor(ship, station)
                    : PequodLineStation.Lead;
            Vector3 winch, lead; WinchLayout(ship, out winch, out lead); return winch;
        }

        /// <summary>
        /// The listed hulls use fixed coordinates whose x is then multiplied by NetSide, mirroring
        /// them to the side the rudder picks. The default branch returns early because
        /// FloatBoxAnchor already applies the side and the lead offset follows winch.x's sign, so a
        /// second flip would move it to the wrong side.
        /// </summary>
        internal static void WinchLayout(Ship ship, out Vector3 winch, out Vector3 lead)
        {
            // Model-specific fitted stations; the hull geometry below is only a
            // fallback for modded hulls that do not opt into this deck.
            switch (Utils.GetPrefabName(ship.gameObject))
            {
                case "Karve": winch = new Vector3(.45f, 0.47f, -1.8f); lead = new Vector3(.95f, 0.87f, -2.5f); break;
                case "VikingShip": winch = new Vector3(1.35f, 1.01f, -4.45f); lead = new Vector3(1.95f, 1.4f, -5.0f);
                break;
                // Ashlands model-root coordinates, shifted down with the hull.
                case "VikingShip_Ashlands": winch = new Vector3(0.98f, 4.02f, -10.75f); lead = new Vector3(2.06f, 5.47f, -12.25f); break;
                case "BA_Pequod":   winch = new Vector3(1.50f, 1.12f, -4.45f);
                                    lead  = new Vector3(2.30f, 1.88f, -5.00f); break;
                default: winch = FloatBoxAnchor(ship, RigStation.Net);
                         lead  = winch + new Vector3(Mathf.Sign(winch.x) * .29f, .05f, -.23f); return;
            }
            float side = NetSide(ship); winch.x *= side; lead.x *= side;
        }
        /// <summary>
        /// Takes the top of the float collider, 35% of its length forward for the harpoon or aft
        /// for the net, and lifts it .6 m. The net point also moves outboard to 56% of the
        /// half-width on the net side. Without a collider, fixed deck points are used.
        /// </summary>
        internal static Vector3 FloatBoxAnchor(Ship ship, RigStation station)
        {
            if (ship.m_floatCollider != null)
            {
                var box = ship.m_floatCollider; bool harpoon = station == RigStation.Harpoon;
                Vector3 point = box.transform.TransformPoint(box.center + new Vector3(0, box.size.y * .5f, box.size.z * (harpoon ? .35f : -.35f)));
                Vector3 local = ship.transform.InverseTransformPoint(point);
                // Keep stern gear on the accessible outer deck instead of burying it
                // at the collider centre directly over the rowlocks.
                if (!harpoon) local.x = NetSide(ship) * (ship.transform.InverseTransformVector(box.transform.TransformVector(Vector3.right * box.size.x * .5f)).magnitude * .56f);
                local.y += .6f; return local;
            }
            return station == RigStation.Harpoon ? new Vector3(0, .7f, 2.4f) : new Vector3(NetSide(ship) * .9f, .7f, -2.4f);
        }
        // The rudder establishes starboard, which is also the net side.
        private static float NetSide(Ship ship)
        {
            // Uses the rudder if present, else the ship controls. With neither, x is treated as 1.
            var reference = ship.m_rudderObject != null ? ship.m_rudderObject.transform : ship.m_shipControlls != null ?
                ship.m_shipControlls.transform : null;
            // Returns 1 when the reference sits more than .05 m toward local negative x, otherwise
            // -1.
            return (reference != null ? ship.transform.InverseTransformPoint(reference.position).x : 1) < -.05f ? 1f : -1f;
        }
        /// <summary>
        /// Gate for all local actions: the feature is enabled, the player is the live local player
        /// aboard this ship, and rafts are refused for the net station. With atFitting, the player
        /// must also be within 4 m of that station's anchor.
        /// </summary>
        internal bool CanOperate(Player player, bool atFitting = true, RigStation station = RigStation.Net)
        {
            if (station == RigStation.Net && !SupportsNets || Data == null ||
                BoatFishing.Instance?.Enabled.Value != true ||
                player == null || player != Player.m_localPlayer || player.IsDead() ||
                player.IsTeleporting() || !Ship.IsPlayerInBoat(player)) return false;
            return !atFitting || Vector3.Distance(player.transform.position, AnchorFor(station)) < 4;
        }
        /// <summary>
        /// Short-circuit order means authority is only requested after every CanOperate check
        /// passes.
        /// </summary>
        private bool Own(Player player, bool atFitting = true, RigStation station = RigStation.Net) =>
            CanOperate(player, atFitting, station) &&
            ExpeditionAuthority.For(gameObject).TryAcquire(player);

        /// <summary>
        /// The fitting key's action. It runs at the harpoon station without a distance check. Rafts
        /// carrying an old net get one recovery step. When a holder is already fitted or no kit is
        /// carried, it tries to mount the highest-tier net carried. Otherwise one kit is consumed
        /// and HolderKey is set to 1.
        /// </summary>
        internal bool Install(Player player)
        {
            if (!Own(player, false, RigStation.Harpoon)) return false;
            if (!SupportsNets && NetTier > 0) return RecoverRaftNet(player);
            if (HolderTier > 0 || !Has(player, "BA_HarpoonHolderKit", 1))
            {
                if (!SupportsNets) { Say(player, RaftNetMessage); return false; }
                var net = player.GetInventory().GetAllItems().Where(i => NetCatalog.Tier(i) > 0)
                    .OrderByDescending(NetCatalog.Tier).FirstOrDefault();
                if (NetTier == 0 && net != null) return MountNet(player, net, false);
                Say(player, "Craft a net at the forge and carry it aboard. Use a carried net near the stern to swap it."); return false;
            }
            // First cannot throw here because Has just confirmed at least one kit.
            var holder = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "BA_HarpoonHolderKit");
            if (!player.GetInventory().RemoveItem(holder, 1)) return false;
            Data.Set(HolderKey, 1); Say(player, $"Harpoon holder installed at the bow (front)."); return true;
        }
        /// <summary>
        /// Maps a harpooned creature to the rig holding it. The rig needs a holder, its target must
        /// be this creature, its captain must equal the creature's recorded attacker, and its
        /// tether token must equal the creature's. A creature with an empty token never matches.
        /// </summary>
        internal static ShipFishingRig ForTarget(Character target)
        {
            if (target == null) return null; ZDOID id = target.GetZDOID();
            var view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || BoatFishing.Instance?.Enabled.Value != true) return null;
            ZDOID attacker = view.GetZDO().GetZDOID(AttackerKey); string token = view.GetZDO().GetString(TokenKey, "");
            if (string.IsNullOrEmpty(token)) return null;
            return All.FirstOrDefault(rig => rig != null && rig.Data is { } d && rig.HolderTier > 0 && rig.Target == id &&
                d.GetZDOID(CaptainKey) == attacker && d.GetString(TetherTokenKey, "") == token);
        }
        /// <summary>
        /// Slack allowed before tow tension builds. SecureHarpoon sets it to the distance at
        /// securing, at least 3 m.
        /// </summary>
        internal float RopeLength => Data?.GetFloat(RopeKey, 3) ?? 3;
        private void Update()
        {
            if (Data == null) return;
            // The visual is created lazily once a holder or winch exists, and never in batch mode,
            // where no rendering runs.
            if (_visual == null && !Application.isBatchMode && (HolderTier > 0 || WinchInstalled))
                _visual = new RigVisual(this);
            _visual?.Update();
        }
        /// <summary>
        /// Simulation runs only on the writing authority. Losing authority clears the hauler and
        /// _wasOwner, so speed smoothing restarts from the actual speed when authority returns
        /// instead of blending from a stale value.
        /// </summary>
        private void FixedUpdate()
        {
            if (Data == null || BoatFishing.Instance?.Enabled.Value != true ||
                !ExpeditionAuthority.For(gameObject).ReadyToWrite)
            { _hauler = null; _wasOwner = false; return; }
            _tick += Time.fixedDeltaTime;
            // Physics steps are accumulated to about 10 Hz. dt is capped at .25 s so a long stall
            // cannot apply one huge step.
            if (_tick < .1f) return;
            float dt = Math.Min(_tick, .25f); _tick = 0;
            var velocity = Ship.m_body.linearVelocity;
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            if (!_wasOwner) { _smoothSpeed = speed; _wasOwner = true; }
            // Exponential smoothing with a .5 s time constant. At dt .1 each step moves about 18%
            // toward the current speed.
            _smoothSpeed = Mathf.Lerp(_smoothSpeed, speed, 1 - Mathf.Exp(-2 * dt));
            if (Target != ZDOID.None) UpdateTow(dt);
            // Towing was already handled above, so a rig with only a harpoon target still gets its
            // tow update before this return.
            if (NetTier == 0 || State != 1 || !ReadCargo().Readable || !TryMountedNet(out _)) return;
            if (!IsSalvage) UpdateTowFill(dt);
            var cargo = ReadCargo().Inventory;
            // Salvage load is basket weight over 200. Net load counts each fish as .5 plus half
            // its RigRules.Level, summed over stacks and divided by capacity.
            float load = IsSalvage ? cargo.GetTotalWeight() / 200f
                : cargo.GetAllItems().Sum(i => i.m_stack * (.5f + RigRules.Level(i.m_quality) * .5f)) / RigRules.Capacity(NetTier);
            float tension = RigRules.NetTension(_smoothSpeed, load, Ship.m_body.angularVelocity.y, NetTier);
            // Overload accumulates across steps through RigRules.Overload, so a short spike need
            // not snap the line while sustained tension does.
            float over = RigRules.Overload(Data.GetFloat(NetOverKey, 0f), tension, dt);
            // Tension is rounded to two decimals before writing, which reduces ZDO churn from tiny
            // changes.
            Data.Set(NetTensionKey, (float)Math.Round(tension, 2));
            Data.Set(NetOverKey, over);
            if (RigRules.Broken(over))
            {
                BreakNet();
                Warn(IsSalvage ? "SALVAGE LINE SNAPPED - cargo released" : "TRAWL LINE SNAPPED - catch lost"); return;
            }
            if (tension >= .8f) Warn("NET TENSION HIGH - slow the boat");
            // Drag opposes horizontal velocity as an acceleration of .025 plus .03 per unit of
            // load, with load capped at 2. An empty net gives .025; a loaded one reaches up to
            // .085.
            Ship.m_body.AddForce(-Vector3.ProjectOnPlane(Ship.m_body.linearVelocity, Vector3.up) *
                (.025f + .03f * Math.Min(load, 2f)), ForceMode.Acceleration);
            // A haul continues only while the last hold input is less than .35 s old. While
            // hauling, lowering and capture scans are skipped for that step.
            if (_hauler != null && Time.time < _haulUntil && CanOperate(_hauler) && BoatFishing.CanInput())
            { Haul(_hauler, dt); return; }
            _hauler = null;
            if (IsSalvage) LowerSalvage(dt);
            _scan += dt;
            // Capture runs every 1.5 s. Nets also need a smoothed speed of at least .5 m/s;
            // salvage does not.
            if (_scan < 1.5f || (!IsSalvage && _smoothSpeed < .5f)) return;
            _scan = 0;
            if (IsSalvage) CaptureSalvage(); else CaptureFish();
        }
        /// <summary>
        /// Decodes the mounted net record. With no net, it returns true and a null item only if the
        /// record is also empty. A tier outside 1..6, a record that does not decode to that tier,
        /// or a salvage flag that disagrees with the item all return false. A missing record with a
        /// valid tier yields a fresh catalog item.
        /// </summary>
        internal bool TryMountedNet(out ItemDrop.ItemData item)
        {
            item = null;
            if (NetTier == 0)
                return string.IsNullOrEmpty(Data.GetString(NetItemKey, ""));
            if (NetTier is < 1 or > 6)
                return false;

            var encoded = Data.GetString(NetItemKey, "");
            if (string.IsNullOrEmpty(encoded))
            {
                item = EquipmentRecord.Create(NetCatalog.Prefab(NetTier));
            }
            else if (!EquipmentRecord.TryDecode(encoded,
                i => NetCatalog.Tier(i) == NetTier, out item, out _))
            {
                return false;
            }

            // Do not let a damaged but form-compatible net be mislabelled.
            if (item.m_dropPrefab.name == "BA_SalvageTrawl" !=
                IsSalvage)
                return false;
            // The broken mark is stamped on the returned item only, so packing or dropping a
            // snapped net keeps its condition.
            if (Data.GetInt(StateKey, 0) == 2)
                item.m_customData["BA_NetBroken"] = "1";
            return true;
        }

        /// <summary>
        /// Empties a raft's legacy fitting one step per use: first the first cargo item, then the
        /// net itself. The destination is planned before anything is removed, so a full inventory
        /// leaves everything stored.
        /// </summary>
        private bool RecoverRaftNet(Player player)
        {
            var cargo = ReadCargo();
            if (!cargo.Readable || !TryMountedNet(out var net) || net == null)
            {
                Say(player, "Could not read the old raft fitting. Its saved contents were preserved.");
                return false;
            }

            var first = cargo.Inventory.GetAllItems().FirstOrDefault();
            var reward = first ?? net;
            var inventory = player.GetInventory();
            var plan = TackleStorage.PlanInsert(inventory, reward, reward.m_stack, false);
            if (plan == null)
            {
                Say(player, "Make room to recover the raft's old net and cargo.");
                return false;
            }

            if (first != null)
            {
                var remaining = TackleStorage.Copy(cargo.Inventory);
                remaining.GetAllItems().RemoveAt(0);
                // The remainder is re-encoded in the same format the cargo was read with.
                Data.Set(CargoKey, IsSalvage
                    ? SalvageStorage.Encode(remaining) : TackleStorage.Encode(remaining));
            }
            else
            {
                // Clearing the net record resets every related key, so the raft returns to having
                // no fitting.
                Data.Set(NetItemKey, ""); Data.Set(NetKey, 0); Data.Set(StateKey, 0);
                Data.Set(CargoKey, ""); Data.Set("BA_rig_salvage", false);
                Data.Set("BA_salvage_depth", 0f);
            }
            plan.Apply(inventory); inventory.Changed(false, false);
            Say(player, first != null ? "Cargo recovered. Press the fitting key again to collect the rest."
                                      : "Raft net returned to your inventory.");
            return true;
        }

        /// <summary>
        /// Swaps in a carried net. It refuses while deployed, while cargo is unreadable or
        /// non-empty, or when the current net cannot be decoded, so no stored contents are
        /// discarded. The old net is returned to the player in the same step.
        /// </summary>
        internal bool MountNet(Player player, ItemDrop.ItemData incoming, bool atFitting = true)
        {
            int tier = NetCatalog.Tier(incoming);
            // A moving or unreadable net must stay intact; never delete storage.
            if (tier == 0 || !Own(player, atFitting) || !player.GetInventory().ContainsItem(incoming) ||
                State == 1 || !ReadCargo().Readable || ReadCargo().Inventory.GetAllItems().Count != 0 || !TryMountedNet(out var old)) return false;
            // The stored record is a one-item clone; the player's stack is reduced separately.
            var item = incoming.Clone(); item.m_stack = 1;
            string encoded = EquipmentRecord.Encode(item);
            // Plan returning the old net into the same static-weight inventory first.
            var scratch = TackleStorage.Copy(player.GetInventory());
            int index = player.GetInventory().GetAllItems().IndexOf(incoming);
            // Uses the incoming item's position in the real inventory to find its counterpart in
            // the copy.
            var scratched = scratch.GetAllItems()[index]; int scratchedStack = scratched.m_stack - 1;
            scratched.m_stack = scratchedStack;
            if (scratchedStack == 0) scratch.GetAllItems().RemoveAt(index);
            if (old != null && TackleStorage.PlanInsert(scratch, old, 1, false) == null) return false;
            if (!player.GetInventory().RemoveItem(incoming, 1)) return false;
            // If the old net still cannot be added, the one-item clone is put back and the mount
            // is abandoned.
            if (old != null && !player.GetInventory().AddItem(old))
            { player.GetInventory().AddItem(item); return false; }
            Data.Set(NetItemKey, encoded); Data.Set(NetKey, tier);
            Data.Set("BA_rig_salvage", item.m_dropPrefab.name == "BA_SalvageTrawl");
            Data.Set("BA_salvage_depth", 0f); Data.Set("BA_salvage_reeling", false);
            // A net carrying the broken mark mounts in state 2, so a snapped net stays broken
            // across a swap.
            Data.Set(CargoKey, ""); _cargo = null; Data.Set(StateKey, item.m_customData.ContainsKey("BA_NetBroken") ? 2 : 0);
            Data.Set(NetOverKey, 0f); Data.Set(NetTensionKey, 0f); Data.Set(ProgressKey, 0f); _hauler = null; _haulUntil = 0;
            Say(player, item.m_shared.m_name + " mounted at the stern. The previous net was returned if one was fitted."); return true;
        }
        /// <summary>
        /// Returns the mounted net to the player when it is not deployed and carries no cargo. It
        /// clears every net key but leaves the winch and holder in place.
        /// </summary>
        internal bool PackNet(Player player)
        {
            if (!(Own(player) && State != 1 && ReadCargo().Readable && ReadCargo().Inventory.GetAllItems().Count == 0 && TryMountedNet(out var net)))
                return false;
            if (net == null) return false;
            if (TackleStorage.PlanInsert(player.GetInventory(), net, 1, false) == null || !player.GetInventory().AddItem(net))
            { Say(player, "Make room in your inventory before packing the net."); return false; }
            Data.Set(NetItemKey, ""); Data.Set(NetKey, 0); Data.Set(StateKey, 0);
            Data.Set("BA_rig_salvage", false); Data.Set("BA_salvage_depth", 0f); Data.Set(CargoKey, ""); _cargo = null;
            Data.Set(NetTensionKey, 0f); Data.Set(NetOverKey, 0f); Data.Set(ProgressKey, 0f);
            Say(player, "Net packed. Its condition is preserved; the stern winch remains installed."); return true;
        }

        /// <summary>
        /// Entry point for input. InteractAtStation does the work once BoatFishing.CanInput allows
        /// it.
        /// </summary>
        internal bool Interact(Player player, bool hold, bool alt, RigStation station) =>
            BoatFishing.CanInput() && InteractAtStation(player, hold, alt, station);
        /// <summary>
        /// Harpoon station: hands off to a mounted sea rod, releases the line on Alternate Use, or
        /// secures the player's tagged creature. Net station: Alternate Use cuts a deployed net or
        /// packs a stowed one. Holding Use while deployed opens a .35 s haul window for
        /// FixedUpdate. A tap deploys a stowed net.
        /// </summary>
        internal bool InteractAtStation(Player player, bool hold, bool alt, RigStation station)
        {
            if (!Own(player, true, station)) return false;
            if (station == RigStation.Harpoon)
            {
                if (HolderTier == 0) return false;
                if (seaRod.Mounted) return seaRod.Operate(player, hold, alt);
                if (hold) return false;
                if (alt)
                {
                    if (Target != ZDOID.None) { Data.Set(TargetKey, ZDOID.None); Say(player, "Harpoon line released."); }
                    return true;
                }
                if (Target != ZDOID.None) { Say(player, "Creature secured at this holder. Alternate Use releases the line."); return false; }
                if (SecureHarpoon(player)) return true;
                // Falls back to a generic hint only when SecureHarpoon recorded no specific
                // reason.
                Say(player, _secureFailure ?? "Harpoon a creature, then return to the holder to secure your line."); return false;
            }
            if (NetTier == 0) { Say(player, "Use a forge-crafted net from your inventory near this winch to mount it."); return false; }
            if (alt && !hold)
            {
                if (State == 1) { BreakNet(); Say(player, IsSalvage ? "Salvage line cut; cargo released into the water. Repair with leather scraps." : "Net cut loose; catch lost. Repair the stern winch with leather scraps."); }
                else return PackNet(player);
                return true;
            }
            if (hold)
            {
                // Hold returns false even when it starts a haul; the work happens in FixedUpdate.
                if (State == 1 && !alt) { _hauler = player; _haulUntil = Time.time + .35f; }
                return false;
            }
            if (State == 2) { Say(player, "Line snapped. Use 2 leather scraps on the fitting to repair it."); return false; }
            if (!ReadCargo().Readable) { Say(player, "Saved catch is unreadable. Contents preserved; rig locked."); return false; }
            if (State == 0)
            {
                // Deploying stamps the set time for SettingGather and resets gather, tow fill,
                // overload and the salvage reeling flag, so the previous run's values do not carry
                // over.
                Data.Set(SetTimeKey, ZNet.instance.GetTime().Ticks);
                Data.Set(GatherKey, 0f);
                Data.Set(TowFillKey, 0);
                Data.Set(StateKey, 1);
                Data.Set(NetOverKey, 0f);
                Data.Set("BA_salvage_reeling", false);
                Say(player, IsSalvage ? "Salvage trawl lowering. Hold Use to reel it up; loose submerged items enter its basket." : "Net lowered. Sail forward to spread it; hold Use at the fitting to haul.");
            }
            else { _hauler = player; _haulUntil = Time.time + .35f; }
            return true;
        }
        /// <summary>
        /// Item use at a station, checked in order: a net item mounts; sea rod or herring items go
        /// to the sea rod; 2 leather scraps repair a snapped line; 2 of a metal reinforce the
        /// holder. Metal tiers are Copper 1, Bronze 2, Iron 3, BlackMetal 4.
        /// </summary>
        internal bool UseItem(Player player, ItemDrop.ItemData item, RigStation station)
        {
            if (item?.m_dropPrefab == null || !Own(player, true, station) || !player.GetInventory().ContainsItem(item)) return false;
            bool harpoon = station == RigStation.Harpoon;
            if (!harpoon && NetCatalog.Tier(item) > 0) return MountNet(player, item);
            int installed = harpoon ? HolderTier : NetTier; if (installed == 0) return false;
            string prefab = item.m_dropPrefab.name;
            if (harpoon && (prefab == "BA_HeavySeaRod" || prefab == "BA_HerringChum" ||
                            prefab == "BA_SilverHerring")) return seaRod.BaitOrMount(player, item);
            // Repair applies only to a snapped tow line at the holder or a state-2 net at the
            // winch, and needs at least 2 scraps.
            if ((harpoon ? Data.GetBool(TowBrokenKey, false) : State == 2) && prefab == "LeatherScraps" && Has(player, prefab, 2))
            {
                if (!harpoon)
                {
                    // The broken mark is removed from the stored net record, so packing it later
                    // returns an intact net.
                    if (!TryMountedNet(out var incomingNet) || incomingNet == null) return false;
                    incomingNet.m_customData.Remove("BA_NetBroken");
                    Data.Set(NetItemKey, EquipmentRecord.Encode(incomingNet));
                }
                Take(player, prefab, 2);
                if (harpoon) { Data.Set(TowBrokenKey, false); Data.Set(TowOverKey, 0f); Data.Set(TowTensionKey, 0f); }
                else { Data.Set(StateKey, 0); Data.Set(NetOverKey, 0f); Data.Set(NetTensionKey, 0f); }
                Say(player, harpoon ? "Harpoon line repaired." : "Stern trawling net repaired."); return true;
            }
            int tier = Array.IndexOf(new[] { "Copper", "Bronze", "Iron", "BlackMetal" }, prefab) + 1;
            if (!harpoon && tier > 0) { Say(player, "Craft a higher-tier net at the forge, then use that net here to swap it."); return false; }
            // Reinforcement needs a higher tier than installed, no active tow or deployment, and 2
            // of the metal. Because HolderTier is at least 1 here, Copper never upgrades a holder;
            // a tier 1 holder given Iron goes to 3.
            if (tier <= installed || (harpoon ? Target != ZDOID.None : State == 1) || !Has(player, prefab, 2)) return false;
            Take(player, prefab, 2); Data.Set(harpoon ? HolderKey : NetKey, tier);
            Say(player, $"{(harpoon ? HolderName : "Stern trawling winch")} reinforced with {prefab}."); return true;
        }
        /// <summary>
        /// Ties the first creature that qualifies to this holder. It must be alive, not a player,
        /// not a boss unless it is the Moby kind, tagged by this player with a non-empty token, and
        /// within 45 m for marine creatures or 30 m otherwise. Each rejected candidate overwrites
        /// _secureFailure, so the last one's reason is shown.
        /// </summary>
        internal bool SecureHarpoon(Player player)
        {
            _secureFailure = null;
            if (!CanOperate(player, true, RigStation.Harpoon)) return false;
            if (Data.GetBool(TowBrokenKey, false)) { _secureFailure = "Harpoon line snapped. Use 2 leather scraps on this holder to repair it."; return false; }
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c is Player) continue;
                var marine = c.GetComponent<MarineCreature>();
                bool legend = marine?.Kind == MarineKind.Moby;
                if (c.IsBoss() && !legend) continue;
                var view = c.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) continue;
                if (view.GetZDO().GetZDOID(AttackerKey) != player.GetZDOID()) continue;
                // The Moby kind requires holder tier 4, the BlackMetal tier.
                if (legend && HolderTier < 4) { _secureFailure = "The White Whale needs a black-metal-reinforced harpoon holder."; continue; }
                if (string.IsNullOrEmpty(view.GetZDO().GetString(TokenKey, ""))) continue;
                float distance = Vector3.Distance(HarpoonAnchor, c.transform.position);
                float maximum = marine != null ? 45 : 30;
                if (distance > maximum) { _secureFailure = $"Your target is {distance:0}m from this holder. Move within {maximum:0}m to secure it."; continue; }
                Data.Set(TargetKey, c.GetZDOID());
                Data.Set(CaptainKey, player.GetZDOID());
                Data.Set(TetherTokenKey, view.GetZDO().GetString(TokenKey, ""));
                // Secure the line taut at the current distance instead of remote pulling.
                Data.Set(RopeKey, Math.Max(3f, distance));
                Data.Set(TowOverKey, 0f);
                Say(player, c.GetComponent<MarineCreature>()?.Kind == MarineKind.Squid
                    ? "Squid secured. Each dive struggle damages the hull or snaps this line; stronger fittings last longer."
                    : "Harpoon secured. The boat now takes the strain; no holding stamina required."); return true;
            }
            return false;
        }
        /// <summary>
        /// Checks that the tether is still valid, then applies tension and pull. When the creature
        /// is not loaded, the target is cleared only if its ZDO no longer exists at all. A loaded
        /// creature that has died, changed attacker or token, or missed its heartbeat for over 5 s
        /// releases the line.
        /// </summary>
        private void UpdateTow(float dt)
        {
            var taggedObject = ZNetScene.instance?.FindInstance(Target); var character = taggedObject != null ? taggedObject.GetComponent<Character>() : null;
            if (character == null)
            { if (ZDOMan.instance.GetZDO(Target) == null) Data.Set(TargetKey, ZDOID.None); return; }
            var view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || character.IsDead() || view.GetZDO().GetZDOID(AttackerKey) != Data.GetZDOID(CaptainKey) ||
                view.GetZDO().GetString(TokenKey, "") != Data.GetString(TetherTokenKey) ||
                ZNet.instance.GetTime().Ticks - view.GetZDO().GetLong(HeartbeatKey, 0) > TimeSpan.FromSeconds(5).Ticks) { Data.Set(TargetKey, ZDOID.None); return; }
            float distance = Vector3.Distance(HarpoonAnchor, character.transform.position);
            // Tension builds only from distance beyond the rope length, and also depends on
            // smoothed speed, creature mass and holder tier.
            float tension = RigRules.HarpoonTension(_smoothSpeed,
                Math.Max(0, distance - RopeLength), character.GetMass(), HolderTier);
            float over = RigRules.Overload(Data.GetFloat(TowOverKey, 0f), tension, dt);
            Data.Set(TowTensionKey, (float)Math.Round(tension, 2));
            Data.Set(TowOverKey, over);

            // The line snaps on accumulated overload or when the creature is more than 60 m from
            // the holder, whatever the tension.
            if (RigRules.Broken(over) || distance > 60)
            {
                Data.Set(TargetKey, ZDOID.None);
                Data.Set(TowBrokenKey, true);
                Warn("HARPOON LINE SNAPPED"); return;
            }
            if (tension >= .8f) Warn("HARPOON TENSION HIGH - slow the boat");
            // Once the slack is used up, the ship is pulled toward the creature at up to .6 m/s²,
            // a quarter of tension below that cap.
            if (distance > RopeLength)
                Ship.m_body.AddForce((character.transform.position - HarpoonAnchor).normalized *
                    Math.Min(.6f, tension * .25f), ForceMode.Acceleration);
        }
        /// <summary>
        /// Nets at most one fish per call. A fish qualifies if it is free, in water, unhooked,
        /// inside the net cone, eligible and not already captured. Its ownership is claimed and its
        /// hook state rechecked before it is copied into cargo and destroyed.
        /// </summary>
        internal void CaptureFish()
        {
            if (!SupportsNets) return;
            var cargo = ReadCargo().Inventory; int count = cargo.GetAllItems().Sum(i => i.m_stack);
            if (count >= RigRules.Capacity(NetTier)) return;
            // Ownership and hook state are checked again after claiming, before the fish is retired.
            foreach (var fish in Fish.Instances.OfType<Fish>().ToArray())
            {
                if (fish == null || fish.IsHooked() || fish.IsOutOfWater() || fish.m_nview == null || !fish.m_nview.IsValid() ||
                    fish.m_nview.GetZDO().GetInt(ZDOVars.s_hooked) != 0 || FishingFloat.FindFloat(fish) != null ||
                    !ContainsFish(fish.transform.position)) continue;
                var drop = fish.m_itemDrop?.m_itemData; if (!EligibleFish(drop) || fish.m_nview.GetZDO().GetBool("BA_net_captured", false)) continue;
                fish.m_nview.ClaimOwnership();
                if (!fish.m_nview.IsOwner() || fish.IsHooked() || fish.m_nview.GetZDO().GetInt(ZDOVars.s_hooked) != 0 || FishingFloat.FindFloat(fish) != null) continue;
                var working = TackleStorage.Copy(cargo);
                // Each captured fish is a one-item clone marked picked up and net-caught, with a
                // unique catch id that Haul passes to CatchJournal.
                var prototype = drop.Clone(); prototype.m_stack = 1; prototype.m_pickedUp = true;
                prototype.m_customData["BA_net_caught"] = "1"; prototype.m_customData["BA_catch_id"] = Guid.NewGuid().ToString("N");
                // No room in the cargo ends the scan for this call.
                var plan = TackleStorage.PlanInsert(working, prototype, 1, false); if (plan == null) return;
                plan.Apply(working); string cargoData = TackleStorage.Encode(working);
                fish.m_nview.GetZDO().Set("BA_net_captured", true);
                Data.Set(CargoKey, cargoData);
                fish.m_nview.Destroy(); break;
            }
        }

        /// <summary>
        /// Only fish of quality 1..5 that were never picked up or net-caught qualify, so cargo
        /// copies cannot be netted again.
        /// </summary>
        internal static bool EligibleFish(ItemDrop.ItemData item) => TackleStorage.IsFish(item) &&
            !item.m_pickedUp && !item.m_customData.ContainsKey("BA_net_caught") && item.m_quality >= 1 && item.m_quality <= 5;
        private string _cargoRaw; private TackleStorage.State _cargo;
        /// <summary>
        /// Decodes CargoKey and caches the result against the exact raw string, so repeated calls
        /// within a step reuse one decode until the key changes. Salvage uses SalvageStorage. Nets
        /// go through TackleStorage's legacy reader via a scratch item, and an Error is recorded if
        /// any non-fish item is found.
        /// </summary>
        internal TackleStorage.State ReadCargo()
        {
            string raw = Data.GetString(CargoKey, "");
            if (_cargo != null && raw == _cargoRaw) return _cargo;
            _cargoRaw = raw;
            if (IsSalvage) { _cargo = SalvageStorage.Read(raw); return _cargo; }
            var scratch = new ItemDrop.ItemData(); if (!string.IsNullOrEmpty(raw)) scratch.m_customData["BetterAngling.TackleBag.Data"] = raw;
            _cargo = TackleStorage.ReadLegacyCargo(scratch);
            if (_cargo.Readable && _cargo.Inventory.GetAllItems().Any(i => !TackleStorage.IsFish(i)))
                _cargo.Error = "Non-fish cargo; original save preserved.";
            return _cargo;
        }
        /// <summary>
        /// One hauling step while Use is held. Salvage branches to HaulSalvage. For nets, stamina
        /// cost and speed depend on the first fish's quality and the fishing skill; progress
        /// accumulates, and at 1 the first fish is landed aboard, logged, and grants experience.
        /// </summary>
        internal void Haul(Player player, float dt)
        {
            if (!CanOperate(player) || !ExpeditionAuthority.For(gameObject).TryAcquire(player) || State != 1 || !ReadCargo().Readable) return;
            if (IsSalvage) { HaulSalvage(player, dt); return; }
            var cargo = ReadCargo().Inventory;
            var first = cargo.GetAllItems().FirstOrDefault();
            int currentLevel = first != null ? first.m_quality : 1;
            float fishing = player.GetSkillFactor(Skills.SkillType.Fishing);
            float cost = RigRules.HaulStaminaPerSecond(currentLevel, fishing) * dt;
            if (!player.HaveStamina(cost)) { Say(player, "Too tired to haul. Release Use and recover stamina."); _haulUntil = 0; return; }
            player.UseStamina(cost);
            HaulingAnimation.Pulse(player, HasLongshipDrum ? this : null);
            // Accumulate fractional progress so levels 1 and 2 both work.
            float progress = Data.GetFloat(ProgressKey, 0);
            float nextProgress = progress +
                dt * RigRules.HaulProgressPerSecond(currentLevel, fishing);
            if (HasLongshipDrum) Data.Set(DrumAngleKey, Mathf.Repeat(DrumAngle +
                dt * 265f, 360f));
            int remaining = Math.Max(1, cargo.GetAllItems().Sum(i => i.m_stack));
            // Gather moves toward 1 by this step's progress share of what remains. With 4 fish,
            // progress 0 and next .2, it moves 5% of the way. It is capped at .985 so the net
            // never fully closes in the visual.
            Data.Set(GatherKey, Mathf.Min(.985f, Mathf.Lerp(NetGather, 1, (Mathf.Min(
                nextProgress, 1) - progress) / Mathf.Max(.001f, remaining - progress))));
            if (nextProgress < 1) { Data.Set(ProgressKey, nextProgress); return; }
            // A net with no fish stows once progress completes.
            if (first == null)
            {
                Data.Set(StateKey, 0); Data.Set(ProgressKey, 0f);
                Say(player, "Empty net recovered."); return;
            }
            if (!RigLanding.TryLandAboard(cargo, player, out var taken, out var cargoData))
            {
                Say(player, "No room for the catch. Fish remain in the net."); _haulUntil = 0; return;
            }
            Data.Set(CargoKey, cargoData);
            Data.Set(ProgressKey, 0f);
            first.m_customData.TryGetValue("BA_catch_id", out string catchId);
            // A new catch id is generated when the fish carries none.
            CatchJournal.Fish(player, taken, "Net", "net:" + (catchId ?? Guid.NewGuid().ToString("N")), NetAnchor);
            player.RaiseSkill(Skills.SkillType.Fishing, RigRules.CatchExperience(currentLevel));
            Say(player, $"Landed {Localization.instance.Localize(taken.m_shared.m_name)} (level {currentLevel}). Fishing experience gained.");
            // The net stows when the cargo's stack total at this point is exactly one.
            if (cargo.GetAllItems().Sum(i => i.m_stack) == 1) Data.Set(StateKey, 0);
        }
        internal const string RaftNetMessage = "Rafts cannot mount fishing nets or salvage trawls.";
        /// <summary>
        /// Snaps the mounted line. The net record gets the broken mark, cargo is cleared and state
        /// goes to 2. Salvage contents are cloned before clearing and dropped at the basket
        /// position; net fish are discarded. It does nothing if cargo or the net cannot be decoded.
        /// </summary>
        private void BreakNet()
        {
            if (!ReadCargo().Readable || !TryMountedNet(out var net) || net == null) return;
            ItemDrop.ItemData[] bag = IsSalvage ? ReadCargo().Inventory.GetAllItems().Select(i => i.Clone()).ToArray() : null;
            net.m_customData["BA_NetBroken"] = "1";
            Data.Set(NetItemKey, EquipmentRecord.Encode(net)); Data.Set(CargoKey, ""); Data.Set(StateKey, 2);
            Data.Set(ProgressKey, 0f); _haulUntil = 0;
            if (bag != null) foreach (var item in bag) ItemDrop.DropItem(item, item.m_stack, NetCenter, Quaternion.identity);
        }
        private WaterVolume _towWater;
        private const string TowFillKey = "BA_trawl_towFill";
        private Vector3 _harpoonAnchorLocal, _netAnchorLocal, _towOriginLocal, _leadAnchorLocal;
        /// <summary>
        /// _haulUntil is a Time.time deadline refreshed by each hold input. _nextWarning spaces
        /// warnings 4 s apart.
        /// </summary>
        private float _tick, _scan, _smoothSpeed, _haulUntil, _nextWarning;
        private Player _hauler;
        private RigVisual _visual;
        private string _secureFailure;
        private bool _wasOwner;
        private const string WhaleShoveRpc = "BA_WhaleShove";
        /// <summary>
        /// Releases everything stored when the ship is destroyed: cargo, sea rod gear and the
        /// mounted net, all at the net anchor. It then clears the keys, so a second call finds no
        /// net and an empty cargo.
        /// </summary>
        internal void DropOnDestruction()
        {
            if (Data == null || !ExpeditionAuthority.For(gameObject).ReadyToWrite || !ReadCargo().Readable) return;
            foreach (var item in ReadCargo().Inventory.GetAllItems())
                ItemDrop.DropItem(item.Clone(), item.m_stack, NetAnchor, Quaternion.identity);
            seaRod.DropGear(); if (TryMountedNet(out var net) && net != null) ItemDrop.DropItem(net, 1, NetAnchor, Quaternion.identity);
            Data.Set(NetItemKey, ""); Data.Set(NetKey, 0); Data.Set(CargoKey, ""); Data.Set(TargetKey, ZDOID.None);
        }
        /// <summary>
        /// Sums stacks across all matching items, so split stacks count together.
        /// </summary>
        private static bool Has(Player player, string prefab, int amount) => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack) >= amount;
        /// <summary>
        /// Removes across stacks until the amount is met. Callers check Has first.
        /// </summary>
        private static void Take(Player player, string prefab, int amount)
        {
            foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToArray())
            { int take = Math.Min(amount, item.m_stack); player.GetInventory().RemoveItem(item, take); amount -= take; if (amount == 0) break; }
        }
        private static void Say(Player player, string text) { if (player != null) player.Message(MessageHud.MessageType.Center, text); }
        /// <summary>
        /// Shown only to a local player aboard, and at most once every 4 s per rig, so per-step
        /// tension warnings do not flood the screen.
        /// </summary>
        private void Warn(string text) { if (Player.m_localPlayer == null || !Ship.IsPlayerInBoat(Player.m_localPlayer) || Time.time < _nextWarning) return;
            _nextWarning = Time.time + 4; Say(Player.m_localPlayer, text); }
        /// <summary>
        /// Prompt text for each station. The net prompt offers deploy, haul or cut, or repair,
        /// depending on State, and offers pack only when not deployed.
        /// </summary>
        internal string HoverText(RigStation station)
        {
            if (station == RigStation.Harpoon)
            {
                string status = Data.GetBool(TowBrokenKey, false) ? "LINE BROKEN - use 2 Leather Scraps here to repair" :
                    Target == ZDOID.None ? "[Use] Secure your harpooned creature" : "Harpoon secured - [Alternate Use] Release";
                return seaRod.Mounted ? HolderName + "\n" + seaRod.Prompt() : HolderName + "\n" + status +
                    "\nUse a heavy sea rod here to mount it. Use 2 Bronze / Iron / Black Metal to reinforce.";
            }
            if (NetTier == 0) return "Stern trawling winch\nUse a forge-crafted net from your inventory here to mount it.";
            // One station now owns deploy/haul and cut/pack.
            if (IsSalvage) return "Stern salvage trawl\n" + (State == 2 ? "LINE BROKEN - use 2 Leather Scraps to repair" :
                State == 0 ? "[Use] Lower basket | [Alternate Use] Pack attachment" :
                "[Hold Use] Reel in salvage | [Alternate Use] Cut line and release cargo") +
                $"\nCable {SalvageDepth:0} / 120m. Swap attachments while stowed and empty.";
            string action = State == 2 ? "NET BROKEN - use 2 Leather Scraps here to repair" :
                State == 0 ? "[Use] Deploy net" : "[Hold Use] Haul net  |  [Alternate Use] Cut net line";
            return $"Stern trawling winch - {RigRules.Metal(NetTier)} net\n" +
                   (State != 2 ? NetCatchStatus + "\n" : "") +
                   action + (State != 1 ? "\n[Alternate Use] Pack net" : "") +
                  "\nUse another crafted net here to swap; craft net tiers at the forge.";
        }

        /// <summary>
        /// Removes the rig from All and destroys its visual and HUD objects, so no stale rig
        /// remains for ForTarget.
        /// </summary>
        private void OnDestroy() { All.Remove(this); _visual?.Dispose(); if (_tensionHud) UnityEngine.Object.Destroy(_tensionHud); if (_haulPanel) UnityEngine.Object.Destroy(_haulPanel.gameObject); }
        /// <summary>
        /// Resolves one squid dive against the holder, on the ship owner only. Each token and
        /// attempt pair is recorded, so a repeated request returns the stored outcome. Strain
        /// accumulates per token, resetting when the token changes. While it stays below the
        /// holder's capacity, the hull takes a blunt hit; otherwise the line snaps.
        /// </summary>
        internal bool ApplySquidDive(MarineCreature squid, string token, long attempt)
        {
            if (Data == null || !View.IsOwner()) return false;
            string receipt = SquidTetherRules.ReceiptKey(token, attempt);
            string receipts = Data.GetString("BA_squid_braceReceipts");
            if (SquidTetherRules.TryReceipt(receipts, receipt, out bool same)) return same;
            if (Target != squid.Character.GetZDOID() || Data.GetString(TetherTokenKey, "") != token || HolderTier < 1 ||
                Data.GetBool(TowBrokenKey, false)) return false;
            float capacity = SquidTetherRules.Capacity(HolderTier);
            float strain = Data.GetString("BA_squid_strainToken") == token ? Data.GetFloat("BA_squid_strain") : 0;
            strain += SquidEcology.DamageMultiplier(squid.Character.GetLevel());
            bool braced = strain < capacity;
            Data.Set("BA_squid_strainToken", token); Data.Set("BA_squid_strain", strain);
            if (!braced)
            {
                Data.Set(TargetKey, ZDOID.None); Data.Set(TowBrokenKey, true);
                Warn("SQUID SURGE — BOW LINE SNAPPED!");
            }
            else
            {
                // A finite blow takes the damage; it is never a persistent overload.
                var hit = new HitData { m_point = HarpoonAnchor, m_hitType = HitData.HitType.EnemyHit };
                // Hull damage is 30 blunt scaled by the squid's level multiplier.
                hit.m_damage.m_blunt = 30 * SquidEcology.DamageMultiplier(squid.Character.GetLevel()); hit.SetAttacker(squid.Character);
                Ship.GetComponent<WearNTear>().Damage(hit);
                Warn("SQUID SURGE — THE HULL TAKES THE STRAIN!");
            }
            // The receipt stores whether this attempt was braced, which is what a repeat returns.
            Data.Set("BA_squid_braceReceipts", SquidTetherRules.Receipt(receipts, receipt, braced));
            return braced;
        }
        private void BindWhaleShove() =>
            View.Register<ZDOID, long>(WhaleShoveRpc, OnWhaleShove);
        /// <summary>
        /// Sent to the owner of the ship's ZDO, the only client that OnWhaleShove accepts.
        /// </summary>
        internal void RequestWhaleShove(MarineCreature whale, long attack) =>
            View.InvokeRPC(Data.GetOwner(), WhaleShoveRpc, whale.Data.m_uid, attack);

        /// <summary>
        /// Applies a whale's knockback once per attack. The ship owner checks that the sender owns
        /// a giant whale ZDO whose current attack and hit ship match, with impact less than 2 s ago
        /// (20,000,000 ticks).
        /// </summary>
        private void OnWhaleShove(long sender, ZDOID whaleId, long attack)
        {
            if (Data == null || !View.IsOwner() ||
                ZDOMan.instance.GetZDO(whaleId) is not { } whale ||
                whale.GetPrefab() != "BetterAngling_GiantWhale".GetStableHashCode() ||
                sender != whale.GetOwner() ||
                whale.GetLong("BA_whale_attackStart") != attack ||
                whale.GetZDOID("BA_whale_hitShip") != Data.m_uid ||
                ZNet.instance.GetTime().Ticks - whale.GetLong("BA_whale_impact") > 20_000_000) return;

            string key = $"BA_whale_shove_{whaleId}";
            // Stores the highest attack id handled for each whale, so repeated or older requests
            // are ignored.
            if (Data.GetLong(key) >= attack) return;
            Data.Set(key, attack);
            var velocity = Ship.m_body.linearVelocity;
            Vector3 away = transform.position - whale.GetPosition(); away.y = 0;
            var kind = (WhaleAttack)whale.GetInt("BA_whale_attackKind");
            // Breach pushes hardest, then the default kind, then tail, and each whale level above
            // 1 adds 25%, up to two levels. Example: a level 3 breach gives 2.2 × 1.5 = 3.3 m/s.
            float speed = (kind == WhaleAttack.Breach ? 2.2f : kind == WhaleAttack.Tail ? 1.1f : 1.5f) *
                          (1 + .25f * Mathf.Clamp(whale.GetInt(ZDOVars.s_level, 1) - 1, 0, 2));
            // Do not cancel the hull's forward velocity. That otherwise converts
            // a successful breach back into a broadside bounce.
            var desired = Vector3.ClampMagnitude(
                new Vector3(velocity.x, 0, velocity.z) + away.normalized * speed, 6);
            // Only the horizontal velocity is replaced, clamped to 6 m/s. The vertical velocity is
            // kept as it was.
            Ship.m_body.linearVelocity = new Vector3(desired.x, velocity.y, desired.z);
        }
    }
}
