/*
 * Runs a deep-ocean lobster pot or hide-buoy sea marker whose whole state lives in its networked
 * ZDO, so every client reads the same soak timer, catch, haul progress and buoy wear. A pot soaks
 * until its ready time, then the local player holds Use to spend stamina and raise haul progress;
 * at full progress Recover moves the pot and lobsters into the inventory or the boat's fish hold.
 * The buoy's hide wears out over game days, and once it does the owner sinks the pot to the
 * seabed, where only a salvage trawl rig can take it through CaptureInto. A short hook lease lets
 * one player with a boat hook operate from farther away while locking out others.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs; using Jotunn.Managers; using Jotunn.Utils; using UnityEngine; using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace BetterAngling;

public sealed class LobsterPot : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Registry of live pots; each one adds itself in Awake, skipping duplicates, and removes
    /// itself in OnDestroy.
    /// </summary>
    internal static readonly List<LobsterPot> All = new();
    /// <summary>
    /// The player holding the hook lease, and the tick time at which that lease runs out.
    /// </summary>
    private const string HookUser = "BA_pot_hookUser";
    private const string HookLease = "BA_pot_hookLease";
    /// <summary>
    /// A fresh GUID per placed pot, so a catch-journal key stays distinct for each pot.
    /// </summary>
    internal const string TokenKey = "BA_pot_token";
    internal const string ItemKey = "BA_pot_item";
    internal const string ReadyKey = "BA_pot_ready";
    internal const string DepthKey = "BA_pot_depth";
    internal const string CountKey = "BA_pot_count";
    internal const string LevelKey = "BA_pot_level";
    internal const string ProgressKey = "BA_pot_progress";
    internal const string DoneKey = "BA_pot_redeemed";
    internal ZNetView View;
    /// <summary>
    /// InteractAtBuoy opens a 0.35 s haul window and FixedUpdate hauls only while Time.time is
    /// inside it, so holding Use must keep renewing it.
    /// </summary>
    private Player _hauler;
    private float _haulUntil, _nextWarning;
    private GameObject _visual;
    private string _visualHide;
    private bool _visualSunken;
    /// <summary>
    /// Cached inputs of the current visual; -1 can never match a valid depth of 2 to 120, so
    /// setting it forces Update to rebuild.
    /// </summary>
    private float _visualDepth = -1f;

    /// <summary>
    /// True only if the pot is sunk and unredeemed, and a ship carrying this player has a salvage
    /// rig in state 1, not reeling, with its net centre within 4 m.
    /// </summary>
    internal bool SalvageReachable(ZDOID player)
    {
        if (!Sunken || Data == null || Data.GetBool(DoneKey)) return false;
        return MarineCreature.Ships().Any(ship => ship.IsPlayerInBoat(player) && ship.GetComponent<ShipFishingRig>() is { IsSalvage:true, State:1 } rig && !rig.Data.GetBool("BA_salvage_reeling") && Vector3.Distance(rig.NetCenter, transform.position) <= 4f);
    }
    internal bool CaptureInto(ShipFishingRig rig, Player player)
    {
        // Rechecks reach and takes authority before reading the pot, so two rigs cannot both claim
        // it.
        if (player == null || !Sunken || Data.GetBool(DoneKey) || !SalvageReachable(player.GetZDOID()) || Vector3.Distance(rig.NetCenter, transform.position) > 4f || !ExpeditionAuthority.For(gameObject).TryAcquire(player) || !ReadPot(out var pot)) return false;
        var existing = rig.ReadCargo(); if (!existing.Readable) return false;
        // Passing cargo true copies any rolled catch onto the pot item, so InitializeHide can
        // restore it when the pot is placed again; the insert is planned on a copy so a failure
        // leaves the rig untouched.
        PreserveHide(pot, true); var candidate = TackleStorage.Copy(existing.Inventory);
        // Salvage cargo is capped at 200 weight, counting the pot.
        if (candidate.GetTotalWeight() + pot.GetWeight() > 200f) return false;
        var plan = TackleStorage.PlanInsert(candidate, pot, pot.m_stack); if (plan == null) return false; plan.Apply(candidate);
        var encoded = SalvageStorage.Encode(candidate);
        // The pot is marked redeemed and emptied in the same step that writes the new rig cargo,
        // so it cannot be captured twice.
        Data.Set(DoneKey, true); rig.Data.Set("BA_rig_cargo_v1", encoded); Data.Set(ItemKey, ""); BuoyMarkers.Forget(player, Data.m_uid);
        View.Destroy(); return true;
    }

    internal bool Marker => Data?.GetBool("BA_buoy_marker") == true;
    internal bool Sunken => Data?.GetBool("BA_buoy_sunken") == true;
    /// <summary>
    /// Stored age plus seconds since the start tick; a missing start tick defaults to now, adding
    /// zero, and Math.Max keeps a backward clock from lowering the age.
    /// </summary>
    internal double BuoyAge => Data == null ? 0 : Data.GetFloat("BA_buoy_age") + Math.Max(0, (ZNet.instance.GetTime().Ticks - Data.GetLong("BA_buoy_started", ZNet.instance.GetTime().Ticks)) / (double)TimeSpan.TicksPerSecond);
    internal HideBuoyDefinition Hide => BuoyCatalog.Find(Data?.GetString("BA_buoy_type", "Deer"));
    /// <summary>
    /// Hide life in seconds; Days 0 gives infinity, so TickHide never sinks it. Example: 2 days at
    /// the 1200 s fallback gives 2400 s.
    /// </summary>
    internal double BuoyLife => Hide.Days == 0 ? double.PositiveInfinity : Hide.Days * (EnvMan.instance?.m_dayLengthSec ?? 1200);
    /// <summary>
    /// Static so it can describe a pot straight from its ZDO. Example: 3-day hide, age 1800 s, 1200
    /// s days gives 3 - 1.5, shown as "1.5 days left".
    /// </summary>
    internal static string BuoyStatus(ZDO data)
    {
        if (data.GetBool("BA_buoy_sunken", false)) return "SUNK — recover with salvage trawl";
        var hide = BuoyCatalog.Find(data.GetString("BA_buoy_type", "Deer")); if (hide.Days == 0) return hide.Id + " hide · indefinite";
        double age = data.GetFloat("BA_buoy_age", 0f) + Math.Max(0, (ZNet.instance.GetTime().Ticks - data.GetLong("BA_buoy_started", ZNet.instance.GetTime().Ticks)) / (double)TimeSpan.TicksPerSecond);
        return hide.Id + " hide · " + Math.Max(0, hide.Days - age / (EnvMan.instance?.m_dayLengthSec ?? 1200)).ToString("F1") + " days left";
    }
    /// <summary>
    /// Starts the hide clock from the item's earlier wear. A saved catch is restored clamped to at
    /// most 3 lobsters and level 1 to 3, and the ready time is set to now so it can be hauled at
    /// once.
    /// </summary>
    internal void InitializeHide(ItemDrop.ItemData item, bool marker)
    {
        Data.Set("BA_buoy_marker", marker); Data.Set("BA_buoy_type", BuoyCatalog.Type(item)); Data.Set("BA_buoy_age", (float)BuoyCatalog.Wear(item));
        Data.Set("BA_buoy_started", ZNet.instance.GetTime().Ticks); Data.Set("BA_buoy_sunken", false);
        if (item.m_customData.TryGetValue("BA_pot_savedCatch", out var saved) && int.TryParse(saved, out var count) && count > 0)
        {
            Data.Set(CountKey, Math.Min(3, count));
            Data.Set(LevelKey, item.m_customData.TryGetValue("BA_pot_savedLevel", out var level) && int.TryParse(level, out var quality) ? Mathf.Clamp(quality, 1, 3) : 1);
            Data.Set(ReadyKey, ZNet.instance.GetTime().Ticks);
        }
    }
    /// <summary>
    /// Owner only. Sinks the pot once its age reaches the hide's life, freezing the age at that
    /// life so status shows zero days left.
    /// </summary>
    private void TickHide()
    {
        if (!View.IsOwner() || Sunken || BuoyAge < BuoyLife || !ReadPot(out var item)) return;
        // A ready pot with no catch rolled yet gets one here, 1 to 3 lobsters at level 1 to 3 (the
        // integer Random.Range maximum is exclusive), so salvaging it still yields lobsters.
        if (!Marker && Ready && (Data.GetInt(CountKey, 0) == 0))
        {
            Data.Set(CountKey, UnityEngine.Random.Range(1, 4));
            Data.Set(LevelKey, UnityEngine.Random.Range(1, 4));
        }
        Data.Set("BA_buoy_sunken", true);
        Data.Set("BA_buoy_age", (float)BuoyLife);
        Data.Set("BA_buoy_started", ZNet.instance.GetTime().Ticks);
        // Drops the pot to 0.6 m above the terrain height and clears the cached depth so the
        // sunken visual is rebuilt.
        var position = transform.position; position.y = WorldGenerator.instance.GetHeight(position) + 0.6f;
        transform.position = position; Data.SetPosition(position); _visualDepth = -1f;
    }
    /// <summary>
    /// Writes hide type and wear, capped at its life, into the item's custom data with round-trip
    /// invariant formatting so the wear survives as a string.
    /// </summary>
    internal void PreserveHide(ItemDrop.ItemData item, bool cargo = false)
    {
        item.m_customData["BA_buoy_type"] = Hide.Id;
        item.m_customData["BA_buoy_wear"] = Math.Min(BuoyAge, BuoyLife).ToString("R", CultureInfo.InvariantCulture);
        if (cargo && Data.GetInt(CountKey, 0) > 0) { item.m_customData["BA_pot_savedCatch"] = Data.GetInt(CountKey, 0).ToString(); item.m_customData["BA_pot_savedLevel"] = Data.GetInt(LevelKey, 1).ToString(); }
    }
    /// <summary>
    /// Swaps in a hide buoy from the player's inventory; a worn-out buoy is refused before anything
    /// is removed, and the pot's data changes only after RemoveItem succeeds.
    /// </summary>
    internal bool Refit(Player player, ItemDrop.ItemData buoy)
    {
        if (Sunken || Marker || !BuoyCatalog.IsBuoy(buoy) || !Own(player) || !player.GetInventory().ContainsItem(buoy)) return false;
        var hide = BuoyCatalog.Find(buoy.m_dropPrefab.name); var wear = BuoyCatalog.Wear(buoy);
        if (hide.Days > 0 && wear >= hide.Days * (EnvMan.instance?.m_dayLengthSec ?? 1200)) { LobsterFishing.Say(player, "That hide buoy is worn out."); return false; }
        if (!player.GetInventory().RemoveItem(buoy, 1)) return false;
        Data.Set("BA_buoy_type", hide.Id); Data.Set("BA_buoy_age", (float)wear); Data.Set("BA_buoy_started", ZNet.instance.GetTime().Ticks); _visualDepth = -1f;
        LobsterFishing.Say(player, hide.Id + " buoy fitted. The old worn float was replaced."); return true;
    }

    /// <summary>
    /// Null when the view is missing or invalid; most members check this before touching state.
    /// </summary>
    internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;

    internal void Awake()
    {
        View = GetComponent<ZNetView>();
        if (!All.Contains(this)) All.Add(this);
        if (View != null && View.IsValid()) ExpeditionAuthority.For(gameObject);
    }
    /// <summary>
    /// Resets a newly placed pot: no catch yet, level 1, zero progress, no hook user or lease, and
    /// a new token.
    /// </summary>
    internal void Initialize(string item, float depth, long ready)
    {
        Data.Set(ItemKey, item); Data.Set(DepthKey, depth); Data.Set(ReadyKey, ready);
        Data.Set(CountKey, 0); Data.Set(LevelKey, 1); Data.Set(ProgressKey, 0f); Data.Set(DoneKey, false);
        Data.Set(HookUser, ZDOID.None); Data.Set(HookLease, 0L); Data.Set(TokenKey, Guid.NewGuid().ToString("N"));
    }
    /// <summary>
    /// False when the stored record cannot be decoded or is neither a pot nor a buoy item.
    /// </summary>
    internal bool ReadPot(out ItemDrop.ItemData item) =>
        EquipmentRecord.TryDecode(Data?.GetString(ItemKey), i => LobsterFishing.IsPot(i) || BuoyCatalog.IsBuoy(i), out item, out _);
    /// <summary>
    /// A missing ready time defaults to long.MaxValue, so the pot is never ready; null Data
    /// compares false.
    /// </summary>
    internal bool Ready => Data?.GetLong(ReadyKey, long.MaxValue) <= ZNet.instance.GetTime().Ticks;

    /// <summary>
    /// A live lease held by another player blocks everyone else. Reach is 6 m, or the configured
    /// hook reach only for the lease holder who carries the boat hook and is aboard a vessel with a
    /// fish hold.
    /// </summary>
    internal bool CanOperate(Player player)
    {
        if (BoatFishing.Instance?.Enabled.Value != true || Data == null || Sunken || Data.GetBool(DoneKey) || player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) return false;
        var user = Data.GetZDOID(HookUser); bool healthy = user != ZDOID.None && Data.GetLong(HookLease) > ZNet.instance.GetTime().Ticks;
        if (healthy && user != player.GetZDOID()) return false;
        bool handline = healthy && user == player.GetZDOID() && ExpeditionGear.Has(player, "BA_BoatHook") && BoatFishHold.Aboard(player) != null;
        return Vector3.Distance(player.transform.position, transform.position) < (handline ? ExpeditionGear.Instance.HookReach.Value : 6f);
    }
    /// <summary>
    /// Grants a one-second lease unless another player holds an unexpired one; RefreshHook must
    /// keep extending it or it lapses.
    /// </summary>
    internal bool TryHook(Player player)
    {
        if (Data == null || Sunken || Data.GetBool(DoneKey) || player == null || player != Player.m_localPlayer || player.IsDead() || !ExpeditionGear.Has(player, "BA_BoatHook") || BoatFishHold.Aboard(player) == null || Vector3.Distance(player.transform.position, transform.position) >= ExpeditionGear.Instance.HookReach.Value) return false;
        var current = Data.GetZDOID(HookUser); if (current != ZDOID.None && current != player.GetZDOID() && Data.GetLong(HookLease) > ZNet.instance.GetTime().Ticks) return false;
        if (!ExpeditionAuthority.For(gameObject).TryAcquire(player)) return false;
        Data.Set(HookUser, player.GetZDOID()); Data.Set(HookLease, ZNet.instance.GetTime().AddSeconds(1).Ticks); return true;
    }
    /// <summary>
    /// Only the owner can extend the lease, and only for the player already holding it.
    /// </summary>
    internal bool RefreshHook(Player player)
    {
        if (!CanOperate(player) || Data.GetZDOID(HookUser) != player.GetZDOID() || !View.IsOwner() || !ExpeditionGear.Has(player, "BA_BoatHook") || BoatFishHold.Aboard(player) == null || !ExpeditionAuthority.For(gameObject).TryAcquire(player)) return false;
        Data.Set(HookLease, ZNet.instance.GetTime().AddSeconds(1).Ticks); return true;
    }
    /// <summary>
    /// Clears the lease, releases authority and ends any haul window for that player.
    /// </summary>
    internal void ReleaseHook(Player player)
    {
        if (Data != null && View.IsOwner() && player != null && Data.GetZDOID(HookUser) == player.GetZDOID()) { Data.Set(HookUser, ZDOID.None); Data.Set(HookLease, 0L); ExpeditionAuthority.For(gameObject).Release(player); _hauler=null; _haulUntil=0f; }
    }

    /// <summary>
    /// Gate for refit, interaction and recovery: the player must be able to operate it and win
    /// authority.
    /// </summary>
    private bool Own(Player player) => CanOperate(player) && ExpeditionAuthority.For(gameObject).TryAcquire(player);

    public string GetHoverName() => !Marker ? "Deep-ocean lobster pot" : Hide.Id + " sea marker";
    public float GetHoverOffset() => 0.5f;
    /// <summary>
    /// Markers and sunken pots show only buoy status. Soak time is remaining seconds over day
    /// length, so 600 s left at 1200 s days reads "0.50 days left".
    /// </summary>
    public string GetHoverText()
    {
        if (Data == null) return "";
        if (Marker) return Localization.instance.Localize(GetHoverName() + "\n" + BuoyStatus(Data) + "\n[<color=yellow><b>$KEY_Use</b></color>] Recover marker");
        if (Sunken) return GetHoverName() + "\n" + BuoyStatus(Data);
        if (!ReadPot(out var pot)) return "Deep-ocean lobster pot\nSaved pot unreadable; original contents preserved.";
        double seconds = Math.Max(0, (Data.GetLong(ReadyKey) - ZNet.instance.GetTime().Ticks) / (double)TimeSpan.TicksPerSecond);
        string stage = (Ready ? "Ready to haul" : "Soaking: " + (seconds / Math.Max(1, EnvMan.instance?.m_dayLengthSec ?? 1200)).ToString("0.00") + " days left") + "\n" + BuoyStatus(Data);
        return Localization.instance.Localize("Deep-ocean lobster pot | " + Data.GetFloat(DepthKey).ToString("F0") + "m\n" +
            stage + " | Haul " + (Data.GetFloat(ProgressKey) * 100).ToString("F0") + "%\n" +
            "[<color=yellow><b>$KEY_Use</b></color>] Hold to haul (stamina)\n" +
            "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Recover early (no catch)");
    }
    /// <summary>
    /// Using a buoy item on the pot refits it, for the local player only.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => user == Player.m_localPlayer && BuoyCatalog.IsBuoy(item) && Refit((Player)user, item);
    public bool Interact(Humanoid user, bool hold, bool alt) => BoatFishing.CanInput() && user as Player is {} player && InteractAtBuoy(player, hold, alt);
    /// <summary>
    /// Markers and Alternate Use recover without a catch, on the first press only. When the pot is
    /// ready, each call renews the 0.35 s haul window, and only the first press returns true.
    /// </summary>
    internal bool InteractAtBuoy(Player player, bool hold, bool alt)
    {
        if (!Own(player) || !ReadPot(out _)) return false;
        BuoyMarkers.Track(player, this);
        if (Marker) return !hold && Recover(player, false);
        if (alt) return !hold && Recover(player, false);
        if (!Ready) { if (!hold) LobsterFishing.Say(player, "The baited pot is still soaking. Alternate Use recovers it without a catch."); return false; }
        _hauler = player; _haulUntil = Time.time + 0.35f; return !hold;
    }

    /// <summary>
    /// A start tick of 0 means the hide was never initialised, so the owner sets it up from the
    /// stored item.
    /// </summary>
    private void Update()
    {
        if (Data == null) return;
        if (View.IsOwner() && Data.GetLong("BA_buoy_started") == 0 && ReadPot(out var previous)) InitializeHide(previous, BuoyCatalog.IsBuoy(previous));
        TickHide();
        // A redeemed pot is destroyed by its owner and draws nothing more.
        if (Data.GetBool(DoneKey))
        {
            if (View.IsOwner() && ZNetScene.instance != null) View.Destroy();
            return;
        }

        float depth = Data.GetFloat(DepthKey);
        // Rebuilds only when depth is in the 2 to 120 m range and depth, hide or sunk state
        // changed.
        if (depth is >= 2f and <= 120f && (_visualDepth != depth || _visualHide != Hide.Id || _visualSunken != Sunken)) BuildVisual(depth);
    }

    private void FixedUpdate()
    {
        if (_hauler == null || Time.time > _haulUntil || !View.IsOwner() || !CanOperate(_hauler)) return;
        Haul(_hauler, Time.fixedDeltaTime);
    }

    /// <summary>
    /// The catch is rolled on the first haul tick if not already set, and stays fixed afterwards.
    /// </summary>
    internal void Haul(Player player, float delta)
    {
        if (!CanOperate(player) || !View.IsOwner() || !ExpeditionAuthority.For(gameObject).TryAcquire(player) || !Ready || !ReadPot(out _)) return;

        int level = Data.GetInt(LevelKey, 1);
        if (Data.GetInt(CountKey, 0) == 0)
        {
            level = UnityEngine.Random.Range(1, 4);
            Data.Set(LevelKey, level);
            Data.Set(CountKey, UnityEngine.Random.Range(1, 4));
        }
        float skill = player.GetSkillFactor(Skills.SkillType.Fishing);
        // Depth factor runs 1 to 2 across 15 to 80 m; at 47.5 m InverseLerp gives 0.5, so stamina
        // cost is times 1.5 and progress is divided by 1.5.
        float depth = Mathf.Lerp(1f, 2f, Mathf.InverseLerp(15f, 80f, Data.GetFloat(DepthKey)));
        float cost = RigRules.HaulStaminaPerSecond(level, skill) * depth * delta;
        // Without enough stamina the tick does nothing and progress is kept.
        if (!player.HaveStamina(cost)) return;

        player.UseStamina(cost);
        HaulingAnimation.Pulse(player);
        float progress = Mathf.Clamp01(Data.GetFloat(ProgressKey) +
            RigRules.HaulProgressPerSecond(level, skill) * delta / depth);
        Data.Set(ProgressKey, progress);
        if (progress < 1f) return;

        // A failed recovery at full progress leaves progress at 1, so the next tick retries; the
        // warning shows at most every 3 s.
        if (!Recover(player, true) && Time.time > _nextWarning)
        {
            _nextWarning = Time.time + 3f;
            LobsterFishing.Say(player, "Make room for the pot and lobsters. Your catch and hauling progress are saved.");
        }
    }

    /// <summary>
    /// Builds the whole result on a copy of the inventory and returns false before any state
    /// changes if the pot or catch will not fit.
    /// </summary>
    internal bool Recover(Player player, bool withCatch)
    {
        if (!Own(player) || !ReadPot(out var pot)) return false;
        PreserveHide(pot);
        // The saved catch keys are dropped because this recovery either takes the catch or
        // forfeits it.
        pot.m_customData.Remove("BA_pot_savedCatch");
        pot.m_customData.Remove("BA_pot_savedLevel");
        int count = Data.GetInt(CountKey), level = Data.GetInt(LevelKey, 1);
        // A catch needs a ready pot, full progress, and count and level both in 1 to 3.
        if (withCatch && (!Ready || Data.GetFloat(ProgressKey) < 1f || count is <1 or >3 || level is <1 or >3)) return false;

        var inventory = player.GetInventory();
        var scratch = TackleStorage.Copy(inventory);
        var potPlan = TackleStorage.PlanInsert(scratch, pot, pot.m_stack);
        if (potPlan == null) return false;
        potPlan.Apply(scratch);

        ItemDrop.ItemData catch_ = null;
        BoatFishHold hold = null;
        string holdPayload = null;
        if (withCatch)
        {
            catch_ = EquipmentRecord.Create("BA_Lobster"); catch_.m_quality = level; catch_.m_stack = count; catch_.m_pickedUp = true;
            hold = BoatFishHold.Aboard(player);
            // Lobsters go to the boat's fish hold when Prepare accepts them, otherwise they must
            // fit in the inventory copy.
            if (hold == null || !hold.Prepare(player, catch_, out holdPayload)) { hold = null; var plan = TackleStorage.PlanInsert(scratch, catch_, count); if (plan == null) return false; plan.Apply(scratch); }
        }

        var changed = inventory.GetAllItems();
        // Items in the copy at grid positions the real inventory did not use are the new ones to
        // add.
        var occupied = new HashSet<Vector2i>(changed.Select(i => i.m_gridPos));
        var added = scratch.GetAllItems().Where(i => !occupied.Contains(i.m_gridPos)).ToList();
        if (changed.Capacity < scratch.GetAllItems().Count) changed.Capacity = scratch.GetAllItems().Count;
        // From here the plan is committed: the pot is redeemed and emptied before items are handed
        // over.
        Data.Set(DoneKey, true); Data.Set(ItemKey, "");
        if (hold != null) hold.SetCargo(holdPayload);
        // Each existing item takes the stack size of the item at the same grid position in the
        // copy.
        foreach (var existing in changed) existing.m_stack = scratch.GetAllItems().Single(i => i.m_gridPos == existing.m_gridPos).m_stack;
        changed.AddRange(added);
        inventory.Changed(false, false);
        if (withCatch)
        {
            player.RaiseSkill(Skills.SkillType.Fishing, RigRules.CatchExperience(level) * count);
            // The key combines the ZDO id and the pot's token.
            CatchJournal.Fish(player, catch_, "Pot", $"pot:{Data.m_uid}:{Data.GetString(TokenKey)}", transform.position);
        }
        BuoyMarkers.Forget(player, Data.m_uid);
        _hauler = null; _haulUntil = 0f;
        LobsterFishing.Say(player, withCatch ? "Pot recovered with " + count + " level " + level + " lobster(s)." : "Pot recovered. Bait spent; no catch taken.");
        if (ZNetScene.instance != null) View.Destroy(); return true;
    }
    /// <summary>
    /// Cloned materials owned by this pot, destroyed on each rebuild and in OnDestroy.
    /// </summary>
    private readonly List<Material> _materials = new();
    /// <summary>
    /// Rebuilds the visual by cloning the BA_ItemArt child of the hide prefab and, for pots, of the
    /// pot prefab. A sunken buoy is flattened and offset beside the pot.
    /// </summary>
    private void BuildVisual(float depth)
    {
        if (_visual != null) Destroy(_visual);
        foreach (var material in _materials) Destroy(material);
        _materials.Clear();
        _visualDepth = depth; _visual = new GameObject("BA_PotVisual"); _visual.transform.SetParent(transform, false);
        _visualHide = Hide.Id; _visualSunken = Sunken;
        var buoy = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Hide.Prefab).GetComponentsInChildren<Transform>(true).First(t => t.name == "BA_ItemArt").gameObject, _visual.transform);
        buoy.transform.localPosition = Sunken ? new Vector3(0.5f, 0.1f, 0) : Vector3.zero; buoy.transform.localScale = Sunken ? new Vector3(1.5f, 0.3f, 1.5f) : Vector3.one * 1.5f;
        if (Marker) return;
        var pot = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BA_DeepOceanPot").GetComponentsInChildren<Transform>(true).First(t => t.name == "BA_ItemArt").gameObject, _visual.transform);
        // The pot hangs just above the seabed depth below the buoy, and sits at the buoy's level
        // when sunk. Example: depth 30 puts it at -29.5 with the rope ending at -28.65.
        float rope = Sunken ? 0 : -depth + 0.5f; pot.transform.localPosition = new Vector3(0, rope, 0); pot.transform.localScale = Vector3.one * 2f;
        var line = new GameObject("Pot rope"); line.transform.SetParent(_visual.transform, false);
        var renderer = line.AddComponent<LineRenderer>(); renderer.useWorldSpace = false; renderer.positionCount = 2;
        renderer.SetPositions(new[] { Sunken ? new Vector3(0.5f, 0.1f, 0) : Vector3.zero, new Vector3(0, rope + 0.85f, 0) });
        renderer.startWidth = renderer.endWidth = 0.035f;
        renderer.sharedMaterial = Material(RigMaterialKind.Rope);
        renderer.generateLightingData = true;
    }

    /// <summary>
    /// Clones a rig material and records it so it can be destroyed later.
    /// </summary>
    private Material Material(RigMaterialKind kind)
    {
        var material = RigVisual.CloneNativeMaterial(null, kind); _materials.Add(material); return material;
    }
    /// <summary>
    /// Adds a primitive under the visual with its collider removed, so it cannot block interaction
    /// or physics.
    /// </summary>
    private void Part(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
    {
        var item = GameObject.CreatePrimitive(type); item.name = name; item.transform.SetParent(_visual.transform, false);
        item.transform.localPosition = position; item.transform.localScale = scale;
        item.GetComponent<Collider>().enabled = false; Destroy(item.GetComponent<Collider>());
        item.GetComponent<Renderer>().sharedMaterial = material;
    }
    private void OnDestroy() { All.Remove(this); foreach (var material in _materials) Destroy(material); }
}
