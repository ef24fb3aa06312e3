/*
 * Adds configurable workbench bait recipes, redirects boarding-pike melee hits that land on the
 * attacker's own ship, and runs a fish hold fitted to a ship. BaitRecipes binds admin-only
 * settings per catalog definition and builds disabled recipes once vanilla prefabs exist. Each
 * setting change only raises a flag, and the next Update reapplies the settings; after item
 * registration the recipes are checked against ObjectDB. BoardingPikeSweep records the attacking
 * player for the length of a pike swing, and BoardingPikeRailPatch reads that record while a hit
 * target is chosen. BoatFishHold keeps its kit record, encoded cargo, weight snapshot and a short
 * user lease in the ship's ZDO. It plans every inventory change on copies before writing cargo,
 * and drives rigidbody mass and a fill-gauge visual from the stored catch.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Bootstrap;
using Splatform;

namespace BetterAngling
{
/// <summary>
/// Owns one Entry per RecipeCatalog definition, creates the recipes in Register, and reapplies
/// settings through Apply whenever Update finds the dirty flag set.
/// </summary>
internal sealed class BaitRecipes : IDisposable
{
    private readonly ManualLogSource _log;
    private readonly ConfigEntry<bool> _enabled;
    /// <summary>
    /// Set only after Register finishes its loop, even if some entries failed, so recipes are built
    /// once and Update does nothing before that point.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raised by Changed and cleared by Update; volatile, so a write made on another thread is seen
    /// by the next read in Update.
    /// </summary>
    private volatile bool _dirty;
    private readonly List<Entry> _entries = new List<Entry>();

    /// <summary>
    /// Each definition gets a section named "Bait - " plus its Biome, holding Enabled, Amount
    /// (limited to 1..100 by the acceptable range) and Ingredients keys. Two definitions with the
    /// same Biome would bind the same section and keys.
    /// </summary>
    internal BaitRecipes(ConfigFile config, ManualLogSource log)
    {
        _log = log;
        var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
        _enabled = config.Bind("Bait", "Enabled", true,
            new ConfigDescription("Enable our additional workbench recipes. Vanilla recipes remain available.",
                null, admin));
        // Every handler points to Changed, so an edit only marks the state dirty; the recipe
        // itself is rebuilt later in Update.
        _enabled.SettingChanged += Changed;
        foreach (BaitDefinition definition in RecipeCatalog.All)
        {
            string section = "Bait - " + definition.Biome;
            Entry entry = new Entry
            {
                Definition = definition,
                Enabled = config.Bind(section, "Enabled", true,
                    new ConfigDescription("Enable this additional bait recipe.", null, admin)),
                Amount = config.Bind(section, "Amount", 20,
                    new ConfigDescription("Bait produced per craft.",
                        new AcceptableValueRange<int>(1, 100), admin)),
                Costs = config.Bind(section, "Ingredients", definition.Costs,
                    new ConfigDescription("Comma-separated vanilla prefab names and quantities. Invalid costs disable the entire recipe.",
                        null, admin))
            };
            entry.Enabled.SettingChanged += Changed;
            entry.Amount.SettingChanged += Changed;
            entry.Costs.SettingChanged += Changed;
            _entries.Add(entry);
        }
        // Recipes are built when vanilla prefabs become available; the two registration events
        // only count and check what Register produced.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        ItemManager.OnItemsRegisteredFejd += ValidateDefinitions;
        ItemManager.OnItemsRegistered += ValidateRegistered;
    }

    private void Changed(object sender, EventArgs args) { _dirty = true; }
    /// <summary>
    /// Returns the ItemDrop of a cached prefab, or null when the prefab is absent or has no
    /// ItemDrop component. Unity's bool conversion also treats a destroyed object as absent.
    /// </summary>
    private static ItemDrop FindItem(string name)
    {
        GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
        return prefab ? prefab.GetComponent<ItemDrop>() : null;
    }

    private void Register()
    {
        // A missing workbench returns before _ready is set, so a later OnVanillaPrefabsAvailable
        // call tries again. Once a full pass has finished, further calls return here.
        if (_ready) return;
        GameObject workbench = PrefabManager.Cache.GetPrefab<GameObject>("piece_workbench");
        CraftingStation station = workbench ? workbench.GetComponent<CraftingStation>() : null;
        if (!station)
        {
            _log.LogError("Workbench not found; bait recipes were not registered.");
            return;
        }

        // An entry whose output item is missing keeps a null Recipe, and Apply, Update and both
        // validators then treat it as absent.
        foreach (Entry entry in _entries)
        {
            ItemDrop output = FindItem(entry.Definition.Output);
            if (!output)
            {
                _log.LogError("Missing bait item: " + entry.Definition.Output);
                continue;
            }

            // The recipe starts disabled with no resources; Apply fills in costs, amount and the
            // enabled flag only when the Ingredients text parses.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_BetterAngling_" + entry.Definition.Output;
            recipe.m_item = output;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = 1;
            recipe.m_enabled = false; // Enabled only after all costs resolve.
            recipe.m_resources = Array.Empty<Piece.Requirement>();
            entry.Recipe = recipe;
            // Apply runs before AddRecipe, so the recipe handed to Jotunn already carries the
            // current settings.
            Apply(entry);

            // When Jotunn rejects the recipe, the reference is dropped so later Apply calls skip
            // this entry.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
            {
                _log.LogError("Could not register " + recipe.name);
                entry.Recipe = null;
            }
        }

        _ready = true;
        // Counts entries that still hold a recipe, using Unity's bool conversion on Recipe.
        _log.LogInfo("Registered " + _entries.FindAll(entry => entry.Recipe).Count +
                     " additional bait recipes.");
    }

    /// <summary>
    /// Parses the Ingredients string again on every call. The recipe is switched off first, so a
    /// parse failure leaves it disabled with its previous resources unchanged. The predicate
    /// accepts only names that FindItem resolves to an ItemDrop.
    /// </summary>
    private void Apply(Entry entry)
    {
        Recipe recipe = entry.Recipe;
        if (!recipe) return;
        recipe.m_enabled = false;
        Ingredient[] ingredients;
        string error;
        if (!IngredientParser.TryParse(entry.Costs.Value, name => FindItem(name) != null,
            out ingredients, out error))
        {
            _log.LogWarning(entry.Definition.Biome + " bait disabled: " + error);
            return;
        }

        // Each parsed ingredient becomes a flat requirement: the same amount at every level, with
        // m_recover off.
        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        foreach (Ingredient ingredient in ingredients)
        {
            requirements.Add(new Piece.Requirement
            {
                m_resItem = FindItem(ingredient.Item),
                m_amount = ingredient.Amount,
                m_amountPerLevel = 0,
                m_recover = false
            });
        }
        recipe.m_resources = requirements.ToArray();
        recipe.m_amount = entry.Amount.Value;
        // Both the global switch and the entry's own switch must be on. With the global switch
        // off, costs and amount still update but the recipe stays disabled.
        recipe.m_enabled = _enabled.Value && entry.Enabled.Value;
    }

    /// <summary>
    /// Called every frame by the plugin. The flag is cleared before the loop, so a change that
    /// arrives during reapplication is picked up on the next frame.
    /// </summary>
    internal void Update()
    {
        if (!_ready || !_dirty) return;
        _dirty = false;
        foreach (Entry entry in _entries) Apply(entry);
        // Refreshes the local player's known recipe list so changed enabled states take effect for
        // that player.
        if (Player.m_localPlayer) Player.m_localPlayer.UpdateKnownRecipesList();
    }

    // ObjectDB is still unavailable here, so only definitions are validated.
    private void ValidateDefinitions()
    {
        // Counts entries whose recipe Jotunn's ItemManager still finds by name; for example, 3/4
        // when one output item was missing at registration.
        int definitions = _entries.FindAll(entry =>
            entry.Recipe != null && ItemManager.Instance.GetRecipe(entry.Recipe.name) != null).Count;
        _log.LogInfo("Bait definitions ready: " + definitions + "/" + _entries.Count +
                     ". Recipes enter ObjectDB when a world starts.");
    }

    /// <summary>
    /// An entry counts as present only if its exact Recipe instance is in ObjectDB.m_recipes. It is
    /// valid only with the expected output name, a station, level 1, a positive amount, at least
    /// one resource and every requirement resolved. A recipe whose costs never parsed keeps its
    /// empty resource array, so it is logged as unresolved.
    /// </summary>
    private void ValidateRegistered()
    {
        int registered = 0;
        bool valid = true;
        foreach (Entry entry in _entries)
        {
            if (entry.Recipe == null || ObjectDB.instance == null ||
                !ObjectDB.instance.m_recipes.Contains(entry.Recipe))
            {
                _log.LogError("Bait recipe missing from ObjectDB: " + entry.Definition.Output);
                valid = false;
                continue;
            }

            registered++;
            Recipe recipe = entry.Recipe;
            bool resolved = recipe.m_item != null && recipe.m_item.name == entry.Definition.Output &&
                            recipe.m_craftingStation != null && recipe.m_minStationLevel == 1 &&
                            recipe.m_amount > 0 && recipe.m_resources.Length > 0;
            foreach (Piece.Requirement requirement in recipe.m_resources)
                resolved &= requirement.m_resItem != null && requirement.m_amount > 0;
            if (!resolved)
            {
                _log.LogError("Unresolved or invalid bait recipe: " + entry.Definition.Output);
                valid = false;
            }
        }
        _log.LogInfo("Bait recipe validation: " + registered + "/" + _entries.Count +
                     " present in ObjectDB.");
        // Also runs the plugin's cross-feature registration checks when a plugin instance exists.
        valid &= Plugin.Instance && Plugin.Instance.ValidateFoodRegistration();
    }

    /// <summary>
    /// Removes every handler the constructor attached to Jotunn's static events and to the config
    /// entries.
    /// </summary>
    public void Dispose()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        ItemManager.OnItemsRegisteredFejd -= ValidateDefinitions;
        ItemManager.OnItemsRegistered -= ValidateRegistered;
        _enabled.SettingChanged -= Changed;
        foreach (Entry e in _entries)
        {
            e.Enabled.SettingChanged -= Changed;
            e.Amount.SettingChanged -= Changed;
            e.Costs.SettingChanged -= Changed;
        }
    }

    /// <summary>
    /// Per-definition state: the catalog definition, its three bound settings, and the recipe
    /// Register created (null if never created or rejected).
    /// </summary>
    private sealed class Entry
    {
        internal BaitDefinition Definition;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<int> Amount;
        internal ConfigEntry<string> Costs;
        internal Recipe Recipe;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class BoardingPikeSweep
{
    /// <summary>
    /// Names the player swinging a pike only while DoMeleeAttack runs. It is thread-static, so each
    /// thread sees only its own value.
    /// </summary>
    [ThreadStatic] internal static Player User;
    /// <summary>
    /// The previous value is saved in __state so nested melee calls put it back. User is null for
    /// other weapons or attackers that are not players.
    /// </summary>
    private static void Prefix(Attack __instance, out Player __state)
    {
        __state = User;
        User = MarineCrafting.IsPike(__instance.m_weapon?.m_dropPrefab?.name)
            ? __instance.m_character as Player : null;
    }

    /// <summary>
    /// Harmony runs a finalizer even when the original method throws, so User is restored;
    /// returning the exception unchanged lets it propagate.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Player __state)
    {
        User = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.FindHitObject))]
internal static class BoardingPikeRailPatch
{
    /// <summary>
    /// During a pike swing, a hit whose object has a Ship component that the attacker stands in is
    /// replaced by the attacker's own GameObject.
    /// </summary>
    private static void Postfix(ref GameObject __result)
    {
        Player player = BoardingPikeSweep.User;
        if (!player || !__result) return;
        Ship ship = __result.GetComponent<Ship>();
        if (ship && ship.IsPlayerInBoat(player)) __result = player.gameObject;
    }
}

/// <summary>
/// Ship component whose state lives in the ship's ZDO, so every peer reads the same kit, cargo and
/// lease. Local fields only cache decoded values and track visuals and applied mass.
/// </summary>
public sealed class BoatFishHold : MonoBehaviour
{
    /// <summary>
    /// ZDO keys: the encoded kit record, the encoded cargo, and the lease holder with its expiry in
    /// game-time ticks.
    /// </summary>
    internal const string ItemKey = "BA_hold_item";
    internal const string CargoKey = "BA_hold_cargo_v1";
    private const string UserKey = "BA_hold_user";
    private const string LeaseKey = "BA_hold_lease";
    internal Ship Ship;
    internal ZNetView View;
    /// <summary>
    /// _raw and _readSlots record what the cached _state was decoded from; _kitRecord does the same
    /// for _definition.
    /// </summary>
    string _raw, _kitRecord;
    FishHoldDefinition _definition;
    int _readSlots, _visualSlots;
    TackleStorage.State _state;
    /// <summary>
    /// _appliedWeight is the mass already added to the rigidbody, so later updates add only the
    /// difference. _weightTick accumulates fixed time between applications.
    /// </summary>
    float _appliedWeight, _weightTick;
    GameObject _visual, _fill, _gauge;
    string _hull;
    Material _catchMaterial;

    /// <summary>
    /// Null when the network view is missing or invalid; most members then act as if no hold is
    /// installed.
    /// </summary>
    internal ZDO Data { get { return View != null && View.IsValid() ? View.GetZDO() : null; } }
    internal bool Installed { get { return Data != null && !string.IsNullOrEmpty(Data.GetString(ItemKey)); } }
    /// <summary>
    /// Decodes again only when the stored kit record text changes. An empty or undecodable record
    /// falls back to the first catalog entry, so Capacity is defined even with no hold installed.
    /// </summary>
    internal FishHoldDefinition Definition
    {
        get
        {
            string record = Data?.GetString(ItemKey) ?? "";
            if (_definition == null || record != _kitRecord)
            {
                _kitRecord = record;
                ItemDrop.ItemData kit;
                string error;
                _definition = EquipmentRecord.TryDecode(record, FishHoldCatalog.IsKit, out kit, out error)
                    ? FishHoldCatalog.Find(kit.m_dropPrefab.name) : FishHoldCatalog.All[0];
            }
            return _definition;
        }
    }
    internal int Capacity { get { return Definition.Slots; } }
    /// <summary>
    /// A Raft accepts no hold. A Karve accepts a hold no larger than the fourth-from-last catalog
    /// entry; if that entry had 16 slots, a 24-slot kit would not fit. Other hulls accept any kit.
    /// </summary>
    bool Fits(FishHoldDefinition definition)
    {
        return _hull != "Raft" &&
            (_hull != "Karve" || definition.Slots <= FishHoldCatalog.All[FishHoldCatalog.All.Length - 4].Slots);
    }

    internal void Awake()
    {
        Ship = GetComponent<Ship>();
        View = GetComponent<ZNetView>();
        _hull = Utils.GetPrefabName(gameObject);
    }

    /// <summary>
    /// Returns the hold on the local ship only when the player is aboard it; otherwise null,
    /// including for ships without this component.
    /// </summary>
    internal static BoatFishHold Aboard(Player player)
    {
        Ship ship = global::Ship.GetLocalShip();
        return player && ship && ship.IsPlayerInBoat(player)
            ? ship.GetComponent<BoatFishHold>() : null;
    }

    /// <summary>
    /// Decodes again only when the cargo string or the capacity has changed since the last read. If
    /// a decoded item is not a fish, an error text is attached and Readable keeps its decoded
    /// value.
    /// </summary>
    internal TackleStorage.State Read()
    {
        string raw = Data?.GetString(CargoKey) ?? "";
        if (_state != null && _raw == raw && _readSlots == Capacity) return _state;
        _raw = raw;
        _readSlots = Capacity;
        _state = FishHoldStorage.Read(raw, Capacity);
        if (_state.Readable && _state.Inventory.GetAllItems().Any(i => !TackleStorage.IsFish(i)))
            _state.Error = "Unexpected hold contents; original data preserved.";
        return _state;
    }

    /// <summary>
    /// Only the local player may act, and only while alive, not teleporting, aboard this ship and
    /// with boat fishing enabled.
    /// </summary>
    internal bool CanOperate(Player player)
    {
        return Data != null && BoatFishing.Instance?.Enabled.Value == true && player &&
               player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() &&
               Ship.IsPlayerInBoat(player);
    }

    /// <summary>
    /// Another player's lease blocks access until its tick time passes. With no holder, this
    /// player's own lease or an expired one, the decision goes to this ship's ExpeditionAuthority.
    /// </summary>
    internal bool Own(Player player)
    {
        if (!CanOperate(player)) return false;
        ZDOID owner = Data.GetZDOID(UserKey);
        long leased = Data.GetLong(LeaseKey);
        if (owner != ZDOID.None && owner != player.GetZDOID() &&
            leased > ZNet.instance.GetTime().Ticks) return false;
        return ExpeditionAuthority.For(gameObject).TryAcquire(player);
    }

    /// <summary>
    /// On success the player becomes the holder with a lease three seconds of game time ahead; each
    /// successful action renews it.
    /// </summary>
    internal bool Acquire(Player player)
    {
        if (!Installed || !Own(player)) return false;
        Data.Set(UserKey, player.GetZDOID());
        Data.Set(LeaseKey, ZNet.instance.GetTime().AddSeconds(3).Ticks);
        return true;
    }

    /// <summary>
    /// Clears the lease only on the view owner, and only when this player is the current holder.
    /// </summary>
    internal void Release(Player player)
    {
        if (Data == null || !View.IsOwner() || !player || Data.GetZDOID(UserKey) != player.GetZDOID()) return;
        Data.Set(UserKey, ZDOID.None);
        Data.Set(LeaseKey, 0L);
        ExpeditionAuthority.For(gameObject).Release(player);
    }

    /// <summary>
    /// Fits a kit on an empty mount, or replaces the current hold with a larger one and carries the
    /// catch over. Every check that can refuse runs before any item or ZDO value changes.
    /// </summary>
    internal bool Install(Player player, ItemDrop.ItemData kit)
    {
        if (!CanOperate(player) || !FishHoldCatalog.IsKit(kit) || !player.GetInventory().ContainsItem(kit)) return false;
        FishHoldDefinition next = FishHoldCatalog.Find(kit.m_dropPrefab.name);
        bool upgrade = Installed;
        if (!Fits(next))
        {
            LobsterFishing.Say(player, _hull == "Raft" ? "A raft has no fish hold mount." :
                "The Karve fits wood, copper, bronze and iron fish holds.");
            return false;
        }
        if (NeedsRecovery)
        {
            LobsterFishing.Say(player, "Use the boat fitting install key to recover the old fish hold first.");
            return false;
        }
        if (!Own(player)) return false;
        // An upgrade must add slots; for example, a 12-slot hold refuses another 12-slot kit.
        if (upgrade && next.Slots <= Capacity)
        {
            LobsterFishing.Say(player, "Use a larger metal hold kit to expand this hold.");
            return false;
        }
        // A kit that carries recovered cargo can only go onto a mount with no hold installed.
        if (upgrade && kit.m_customData.ContainsKey("BA_hold_recoveredCargo"))
        {
            LobsterFishing.Say(player, "Install the recovered loaded hold on a boat with no hold first.");
            return false;
        }
        string recovered;
        // On an upgrade, the starting cargo is the hold's current contents. On a fresh install it
        // is the kit's recovered cargo, or empty when the kit has none, decoded at the new slot
        // count.
        TackleStorage.State current = upgrade ? Read() : FishHoldStorage.Read(
            kit.m_customData.TryGetValue("BA_hold_recoveredCargo", out recovered) ? recovered : "", next.Slots);
        if (!current.Readable)
        {
            LobsterFishing.Say(player, current.Error);
            return false;
        }

        // The cargo is re-encoded at the new slot count before anything is written.
        string cargo = FishHoldStorage.Encode(FishHoldStorage.Resize(current.Inventory, next.Slots));
        ItemDrop.ItemData old = null;
        // The old kit must decode before the new one is taken, so a failed decode leaves both the
        // inventory and the ZDO unchanged.
        if (upgrade)
        {
            string error;
            if (!EquipmentRecord.TryDecode(Data.GetString(ItemKey), FishHoldCatalog.IsKit, out old, out error))
                return false;
        }
        // The stored record is a clone without the recovered-cargo entry, because that cargo now
        // lives under CargoKey.
        ItemDrop.ItemData installed = kit.Clone();
        installed.m_customData.Remove("BA_hold_recoveredCargo");
        string record = EquipmentRecord.Encode(installed);
        // The kit is removed from the player before the ZDO is written; if removal fails, nothing
        // has been written.
        if (!player.GetInventory().RemoveItem(kit, 1)) return false;
        Data.Set(ItemKey, record);
        SetCargo(cargo);
        // The replaced kit goes back into the player inventory without any cargo entry.
        if (old != null)
        {
            old.m_customData.Remove("BA_hold_recoveredCargo");
            TackleStorage.PlanInsert(player.GetInventory(), old, 1, false)
                .Apply(player.GetInventory());
            player.GetInventory().Changed(false, false);
        }
        LobsterFishing.Say(player, next.Metal + " fish hold " +
            (upgrade ? "expanded" : "installed") + ": " + next.Slots + " slots. Catch preserved.");
        return true;
    }

    /// <summary>
    /// Computes the cargo string that would result from adding one fish, without writing it. It
    /// works on a copy of the cached inventory, so a null plan leaves the hold untouched.
    /// </summary>
    internal bool Prepare(Player player, ItemDrop.ItemData fish, out string encoded)
    {
        encoded = null;
        if (!Installed || !Fits(Definition) || !TackleStorage.IsFish(fish) || !Own(player) || !Read().Readable ||
            Read().Inventory.NrOfItems() > Capacity) return false;
        // The stored form of the fish comes from LandedFish.ForStorage, and its whole stack is
        // planned at once.
        ItemDrop.ItemData incoming = LandedFish.ForStorage(fish);
        Inventory inventory = TackleStorage.Copy(Read().Inventory);
        TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(inventory, incoming,
            incoming.m_stack, false);
        if (plan == null) return false;
        plan.Apply(inventory);
        encoded = FishHoldStorage.Encode(inventory);
        return true;
    }

    /// <summary>
    /// Writes the cargo without taking the fish from any inventory or renewing the lease; Deposit
    /// does both.
    /// </summary>
    internal bool Store(Player player, ItemDrop.ItemData fish)
    {
        string encoded;
        if (!Prepare(player, fish, out encoded)) return false;
        SetCargo(encoded);
        return true;
    }

    /// <summary>
    /// Read() sees the new string and decodes it again, so the weight snapshot reflects the cargo
    /// just written. Weight falls back to that snapshot when the cargo cannot be decoded.
    /// </summary>
    internal void SetCargo(string encoded)
    {
        Data.Set(CargoKey, encoded);
        Data.Set("BA_hold_weight", Read().Inventory.GetTotalWeight());
    }

    /// <summary>
    /// The lease is taken first, and the fish leaves the player list only after the new cargo is
    /// written.
    /// </summary>
    internal bool Deposit(Player player, ItemDrop.ItemData fish)
    {
        string encoded;
        if (!Acquire(player) || !player.GetInventory().ContainsItem(fish) ||
            !Prepare(player, fish, out encoded))
            return false;
        SetCargo(encoded);
        player.GetInventory().GetAllItems().Remove(fish);
        player.GetInventory().Changed(false, false);
        return true;
    }

    /// <summary>
    /// The insert into the player inventory is planned before the hold changes. The hold copy drops
    /// whatever sits at the fish's grid position.
    /// </summary>
    internal bool Withdraw(Player player, ItemDrop.ItemData fish)
    {
        if (!Acquire(player) || !Read().Readable || !Read().Inventory.ContainsItem(fish)) return false;
        Inventory playerInventory = player.GetInventory();
        if (LandedFish.Consolidate(playerInventory)) playerInventory.Changed(false, false);
        TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(playerInventory, fish,
            fish.m_stack, false);
        if (plan == null) return false;
        Inventory inventory = TackleStorage.Copy(Read().Inventory);
        inventory.GetAllItems().Remove(inventory.GetItemAt(fish.m_gridPos.x, fish.m_gridPos.y));
        string encoded = FishHoldStorage.Encode(inventory);
        List<ItemDrop.ItemData> target = playerInventory.GetAllItems();
        // Reserves list room for the planned additions before the cargo is written and the plan is
        // applied.
        if (target.Capacity < target.Count + plan.Added.Count)
            target.Capacity = target.Count + plan.Added.Count;
        SetCargo(encoded);
        plan.Apply(playerInventory);
        playerInventory.Changed(false, false);
        return true;
    }

    /// <summary>
    /// Moves as much catch as fits, allowing partial stacks. For example, a hold stack of 10 with
    /// room for 4 moves 4 (plan.Amount) and leaves 6 in the hold.
    /// </summary>
    internal void TakeAll(Player player)
    {
        if (!Acquire(player) || !Read().Readable) return;
        Inventory playerInventory = player.GetInventory();
        if (LandedFish.Consolidate(playerInventory)) playerInventory.Changed(false, false);
        Inventory inventory = TackleStorage.Copy(playerInventory);
        Inventory remaining = TackleStorage.Copy(Read().Inventory);
        bool changed = false;
        foreach (ItemDrop.ItemData fish in remaining.GetAllItems())
        {
            TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(inventory, fish, fish.m_stack, true);
            if (plan == null) continue;
            plan.Apply(inventory);
            fish.m_stack -= plan.Amount;
            changed = true;
        }
        if (!changed) return;
        // Stacks that were moved in full are removed before the remaining cargo is encoded.
        remaining.GetAllItems().RemoveAll(fish => fish.m_stack == 0);
        string encoded = FishHoldStorage.Encode(remaining);
        List<ItemDrop.ItemData> target = playerInventory.GetAllItems();
        target.Capacity = Math.Max(target.Capacity, inventory.NrOfItems());
        SetCargo(encoded);
        // Fish from the planned copy are matched by grid position: new positions are added to the
        // player list, existing ones get the planned stack size.
        foreach (ItemDrop.ItemData stored in inventory.GetAllItems().Where(TackleStorage.IsFish))
        {
            ItemDrop.ItemData itemAt = playerInventory.GetItemAt(stored.m_gridPos.x, stored.m_gridPos.y);
            if (itemAt == null) target.Add(stored);
            else itemAt.m_stack = stored.m_stack;
        }
        playerInventory.Changed(false, false);
    }

    /// <summary>
    /// Weight of the decoded cargo. If the cargo cannot be decoded, it is the larger of the applied
    /// mass and the ZDO snapshot; with no hold installed, it is 0.
    /// </summary>
    internal float Weight
    {
        get
        {
            return Installed
                ? (Read().Readable ? Read().Inventory.GetTotalWeight()
                    : Mathf.Max(_appliedWeight, Data?.GetFloat("BA_hold_weight") ?? 0f))
                : 0f;
        }
    }
    /// <summary>
    /// True when an installed hold does not fit this hull, for example after the kit record
    /// changed.
    /// </summary>
    internal bool NeedsRecovery { get { return Installed && !Fits(Definition); } }
    /// <summary>
    /// Returns the old kit, with the catch encoded in its custom data, to a free inventory slot,
    /// then clears the mount. Nothing is cleared when no slot is free.
    /// </summary>
    internal bool Recover(Player player)
    {
        ItemDrop.ItemData old;
        string error;
        if (!NeedsRecovery || !Own(player) || !Read().Readable ||
            !EquipmentRecord.TryDecode(Data.GetString(ItemKey), FishHoldCatalog.IsKit, out old, out error)) return false;
        old.m_customData["BA_hold_recoveredCargo"] = FishHoldStorage.Encode(Read().Inventory);
        TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(player.GetInventory(), old, 1, false);
        if (plan == null)
        {
            LobsterFishing.Say(player, "Free one inventory slot to recover the loaded fish hold.");
            return false;
        }
        Data.Set(ItemKey, "");
        Data.Set(CargoKey, "");
        Data.Set("BA_hold_weight", 0f);
        plan.Apply(player.GetInventory());
        player.GetInventory().Changed(false, false);
        LobsterFishing.Say(player, "Recovered the fish hold and its catch.");
        return true;
    }

    /// <summary>
    /// Adds only the change since the last application and keeps mass at least 1. For example, mass
    /// 500 with 20 applied and a weight now of 35 becomes 515.
    /// </summary>
    internal void ApplyWeight()
    {
        if (Ship?.m_body == null) return;
        float next = Weight;
        Ship.m_body.mass = Mathf.Max(1f, Ship.m_body.mass + next - _appliedWeight);
        _appliedWeight = next;
    }

    /// <summary>
    /// Applies weight at most about once per second of fixed time.
    /// </summary>
    void FixedUpdate()
    {
        _weightTick += Time.fixedDeltaTime;
        if (_weightTick < 1f || Ship?.m_body == null) return;
        _weightTick = 0f;
        ApplyWeight();
    }

    void Update()
    {
        // Visuals are skipped in batch mode; an installed hold that no longer fits loses its
        // visual.
        if (Application.isBatchMode) return;
        if (!Installed || !Fits(Definition))
        {
            if (_visual != null) ClearVisual();
            return;
        }
        // Rebuilt when capacity changes, so an upgraded hold gets its new model.
        if (_visual == null || _visualSlots != Capacity)
        {
            ClearVisual();
            BuildVisual();
        }
        if (_fill != null && Read().Readable)
        {
            int used = Read().Inventory.GetAllItems().Count;
            // Fill height runs from 0 to 0.3 by item entries over capacity; for example, 6 entries
            // in 12 slots give 0.15.
            float height = 0.300f * Mathf.Min(used, Capacity) / Capacity;
            _fill.SetActive(used > 0);
            _fill.transform.localScale = new Vector3(1.15f, 0.035f + height, 0.420f);
            _fill.transform.localPosition = new Vector3(0, 0.133f + height / 2f, 0);
            _gauge.transform.localScale = new Vector3(0.026f, 0.012f + height, 0.010f);
            _gauge.transform.localPosition = new Vector3(0.250f, 0.12f + height / 2f, 0.345f);
        }
    }

    void BuildVisual()
    {
        _visualSlots = Capacity;
        _visual = new GameObject("BA_FishHold");
        _visual.layer = LayerMask.NameToLayer("piece");
        _visual.transform.SetParent(transform, false);
        // Karve gets a narrow back-left mounting cradle; her large fill
        // stations remain free. Drakkar remains the single amidships hold.
        Vector3 anchor;
        Quaternion rotation = Quaternion.identity;
        float scale = 1f;
        switch (_hull)
        {
            case "Karve":
                anchor = new Vector3(-0.69f, 0.081f, 0.100f);
                rotation = Quaternion.Euler(0f, 0f, 9.2f);
                scale = 0.81f; break;
            case "VikingShip":
                anchor = new Vector3(-1.03f, 0.639f, 0.85f);
                rotation = Quaternion.Euler(0f, 0f, 1.2f); break;
            case "VikingShip_Ashlands":
                anchor = new Vector3(-1.55f, 1.947f, 1.25f);
                rotation = Quaternion.Euler(0.3f, 0f, 0f);
                scale = 1.12f; break;
            case "BA_Pequod":
                anchor = new Vector3(-1.25f, 0.740f, -1.72f); break;
            // Other hulls mirror the net station's float-box anchor across x, scale that offset by
            // 0.45 and centre it on z.
            default:
                anchor = ShipFishingRig.FloatBoxAnchor(Ship, RigStation.Net);
                anchor.x *= -0.45f;
                anchor.z = 0f; break;
        }
        _visual.transform.localPosition = anchor;
        // The hull tilt is applied first, then a fixed 90 degree yaw.
        _visual.transform.localRotation = rotation * Quaternion.Euler(0f, 90f, 0f);
        _visual.transform.localScale = Vector3.one * scale;
        // The trigger box and FishHoldControl link the visual back to this component.
        BoxCollider collider = _visual.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.285f, 0f);
        collider.size = new Vector3(1.50f, 0.57f, 0.70f);
        collider.isTrigger = true;
        _visual.AddComponent<FishHoldControl>().Hold = this;
        HuntRelicArt.Build(_visual.transform, Definition.Model, Vector3.zero, 1f);
        // Catch level is a native-colour material; the gauge channel
        // shares the piece mesh material so graphics changes cannot mismatch.
        _catchMaterial = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Metal);
        _fill = Part("Visible catch", Vector3.zero, Vector3.zero, _catchMaterial);
        Part("Gauge channel", new Vector3(0.25f, 0.267f, 0.336f),
            new Vector3(0.042f, 0.32f, 0.011f), _visual.GetComponentInChildren<MeshRenderer>().sharedMaterial);
        _gauge = Part("Fill gauge", Vector3.zero, Vector3.zero, _catchMaterial);
    }

    /// <summary>
    /// Builds a cube part under the visual. Its collider is disabled at once because Destroy only
    /// removes it at the end of the frame, so only the trigger box receives hits.
    /// </summary>
    GameObject Part(string name, Vector3 pos, Vector3 scale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(_visual.transform, false);
        part.transform.localPosition = pos;
        part.transform.localScale = scale;
        part.GetComponent<Collider>().enabled = false;
        Destroy(part.GetComponent<Collider>());
        part.GetComponent<Renderer>().sharedMaterial = material;
        return part;
    }

    /// <summary>
    /// Acts only when this ship's ExpeditionAuthority allows writes and the cargo is readable. It
    /// drops the kit with its catch encoded at least 0.7 above the water level, then clears the
    /// three hold keys.
    /// </summary>
    internal void DropOnDestruction()
    {
        if (!Installed || !ExpeditionAuthority.For(gameObject).ReadyToWrite || !Read().Readable) return;
        ItemDrop.ItemData kit;
        string error;
        if (!EquipmentRecord.TryDecode(Data.GetString(ItemKey),
            FishHoldCatalog.IsKit, out kit, out error)) return;
        kit.m_customData["BA_hold_recoveredCargo"] = FishHoldStorage.Encode(Read().Inventory);
        WaterVolume ignored = null;
        Vector3 position = transform.position + Vector3.up;
        position.y = Mathf.Max(position.y, Floating.GetWaterLevel(position, ref ignored) + 0.7f);
        ItemDrop.DropItem(kit, 1, position, Quaternion.identity);
        Data.Set(ItemKey, "");
        Data.Set(CargoKey, "");
        Data.Set("BA_hold_weight", 0f);
    }

    /// <summary>
    /// Also destroys the cloned catch material, which this component owns.
    /// </summary>
    void ClearVisual()
    {
        if (_visual != null) { _visual.SetActive(false); Destroy(_visual); _visual = null; }
        if (_catchMaterial != null) { Destroy(_catchMaterial); _catchMaterial = null; }
    }

    void OnDestroy()
    {
        // Removes the mass this component added, keeping at least 1.
        if (Ship?.m_body != null) Ship.m_body.mass = Mathf.Max(1f, Ship.m_body.mass - _appliedWeight);
        ClearVisual();
    }
}
}
