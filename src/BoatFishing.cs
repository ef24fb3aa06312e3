/*
 * Registers the craftable boat fittings with Jotunn: a harpoon holder kit plus one item for each
 * NetCatalog entry. It also applies Harmony patches and equips every networked ship with its
 * fishing components when the ship awakes. BoatFishing owns the config, the registration and the
 * install key, and its Update routes a key press either to fish-hold recovery or to rig
 * installation. BoatLamp keeps its installed item and fuel expiry in the ship's ZDO, the synced
 * network record, and builds a local lamp model from it. BoatLampControl and BoatLampUsePatch turn
 * player interactions into calls on that lamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Hover and interaction target for a fish hold; Hold must be assigned before any hover,
    /// because every method dereferences it. A plain Use opens the hold, but only for a local
    /// player whose input is free. Using a fittings kit on it tries to install the kit through the
    /// hold.
    /// </summary>
    public sealed class FishHoldControl : MonoBehaviour, Hoverable, Interactable
    {
        internal BoatFishHold Hold;
        public string GetHoverName() { return Hold.Definition.Metal + " fish hold"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// When the hold is readable this shows used slots over capacity and the weight to one
        /// decimal, for example "3/8 slots | 12.5 weight" with the open prompt. Otherwise it shows
        /// the error from Read().
        /// </summary>
        public string GetHoverText()
        { return Localization.instance.Localize(GetHoverName() + "\n" + (Hold.Read().Readable ? Hold.Read().Inventory.GetAllItems().Count + "/" + Hold.Capacity + " slots | " + Hold.Weight.ToString("F1") + " weight\n[<color=yellow><b>$KEY_Use</b></color>] Open" : Hold.Read().Error)); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        { if (!hold && !alt && user is Player local && BoatFishing.CanInput()) return ExpeditionGear.Instance.OpenHold(local, Hold); return false; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return user is Player local && FishHoldCatalog.IsKit(item) && Hold.Install(local, item); }
    }

    internal sealed class BoatFishing : IDisposable
    {
        internal const string HolderKit = "BA_HarpoonHolderKit", NetKit = "BA_TrawlNetKit";
        internal static BoatFishing Instance;
        internal readonly ConfigEntry<KeyboardShortcut> InstallKey;
        internal readonly ConfigEntry<bool> Enabled;
        private readonly Harmony _harmony;
        private readonly ManualLogSource _log;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        /// <summary>
        /// Instance is set first so the static CanInput callers and patches can reach this object.
        /// Registration is deferred to OnVanillaPrefabsAvailable because Cost and the recipes look
        /// up vanilla prefabs by name. Only the patch classes listed here are applied, each through
        /// its own class processor under this Harmony id.
        /// </summary>
        internal BoatFishing(ConfigFile config, ManualLogSource log)
        {
            Instance = this; _log = log;
            // Marked admin-only through the configuration manager attribute, so only admins are
            // meant to change it.
            Enabled = config.Bind("Boat fishing", "Enabled", true, new ConfigDescription("Enable boat fittings and pot interactions. Disable only with all nets and lobster pots recovered and tethers released.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            InstallKey = config.Bind("Boat fishing", "InstallKey", new KeyboardShortcut(KeyCode.F9), "Install a carried holder/net kit aboard a boat. One fitting of each type per boat.");
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _harmony = new Harmony("lorlatia.valheim.betterangling.rigs");
            foreach (Type type in new[] { typeof(RigShipPatch), typeof(HaulingPlayerPatch), typeof(HaulingCrouchPatch), typeof(RigAttackerPatch), typeof(RigHarpoonUpdatePatch), typeof(RigHarpoonDonePatch), typeof(RigLinePatch), typeof(RigDestroyPatch), typeof(NetUsePatch), typeof(NetTooltipPatch) })
                _harmony.CreateClassProcessor(type).Patch();
        }

        private void Register()
        {
            // The event can fire more than once; a non-empty item list means registration already
            // ran, so items and recipes are not added twice.
            if (_items.Count != 0) return;
            // The holder kit clones the Bronze item as its template and is crafted at a level 1
            // workbench.
            Add(HolderKit, "Harpoon holder kit", "Install aboard a boat with F9. Secure a harpooned serpent at the bow holder (front); the boat takes the strain.", "Bronze", new[] { Cost("FineWood", 10), Cost("Bronze", 3), Cost("LeatherScraps", 4) }, "piece_workbench", 1);
            foreach (NetDefinition net in NetCatalog.All)
            {
                // Net costs are stored as text and parsed here; a parse failure throws with the
                // parser's message, which stops the rest of the registration.
                if (!IngredientParser.TryParse(net.Costs, null, out Ingredient[] parsed, out string error)) throw new InvalidOperationException(error);
                // The salvage trawl gets its own text and no width note. Other nets state the
                // capacity from RigRules for their tier and add a width line: a fixed 4m at tier
                // 1, two hull-widths each side at tier 6, and a relative wording for the tiers
                // between.
                Add(net.Prefab, net.Name, (net.Prefab == "BA_SalvageTrawl"
                    ? "Mount in the stern net slot. Lower over submerged loose items, then hold Use to reel them aboard. Recovers scales, trophies and equipment, preserving item details. Eight cargo slots, 200 weight, 120m cable. Tow slowly; full inventory leaves cargo secured. Pack only after unloading."
                    : "Forge-crafted net. Carry aboard and use near the stern winch to mount or swap; F9 mounts a first net. Capacity " + RigRules.Capacity(net.Tier) + ". Alternate Use at a stowed winch returns the net to your inventory.") + (net.Prefab == "BA_SalvageTrawl" ? "" : net.Tier == 1 ? " Deployed width: 4m." : net.Tier == 6 ? " Spreads two hull-widths to each side of the boat's centerline." : " Wider fishing spread than the preceding metal tier."),
                    "LinenThread", Array.ConvertAll(parsed, c => Cost(c.Item, c.Amount)), "forge", net.ForgeLevel);
            }
            _log.LogInfo("Registered harpoon holder, six forge-crafted fishing nets and salvage trawl.");
        }
        /// <summary>
        /// Clones the template item and overwrites its shared data into a single-stack,
        /// single-quality material of weight 5 with no value, durability, ammo type or status
        /// effects. It then registers a one-output recipe at the named station and level. Either
        /// registration failing throws. The item and recipe lists feed the guard in Register and
        /// the checks in ValidateRegistered.
        /// </summary>
        private void Add(string prefab, string name, string description, string template, Piece.Requirement[] costs, string station, int level)
        {
            CustomItem item = new CustomItem(prefab, template);
            ItemDrop.ItemData.SharedData d = item.ItemDrop.m_itemData.m_shared;
            d.m_name = name; d.m_description = description; d.m_itemType = ItemDrop.ItemData.ItemType.Material; d.m_maxStackSize = 1; d.m_maxQuality = 1; d.m_weight = 5f; d.m_value = 0; d.m_ammoType = ""; d.m_useDurability = false; d.m_consumeStatusEffect = null; d.m_equipStatusEffect = null;
            FittingItemArt.Apply(item.ItemPrefab);
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + prefab);
            _items.Add(item);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_" + prefab; recipe.m_item = item.ItemDrop; recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_minStationLevel = level; recipe.m_resources = costs; recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<GameObject>(station).GetComponent<CraftingStation>();
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new InvalidOperationException("Could not register recipe " + prefab);
            _recipes.Add(recipe);
        }
        private static Piece.Requirement Cost(string name, int amount) { return new Piece.Requirement { m_resItem = PrefabManager.Cache.GetPrefab<GameObject>(name).GetComponent<ItemDrop>(), m_amount = amount }; }

        /// <summary>
        /// The checks run in order: feature enabled, key pressed, input free, then the local player
        /// aboard the local ship. A hold that needs recovery takes the key press first and consumes
        /// it, so the rig install only runs when no recovery is pending.
        /// </summary>
        internal void Update()
        {
            if (!Enabled.Value || !InstallKey.Value.IsDown() || !CanInput()) return;
            Ship ship = Ship.GetLocalShip();
            if (ship == null || Player.m_localPlayer == null || !ship.IsPlayerInBoat(Player.m_localPlayer)) return;
            BoatFishHold hold = ship.GetComponent<BoatFishHold>();
            if (hold != null && hold.NeedsRecovery) { hold.Recover(Player.m_localPlayer); return; }
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            if (rig != null) rig.Install(Player.m_localPlayer);
        }

        /// <summary>
        /// Returns false on a batch-mode (headless) instance, with no local player, when the player
        /// is dead or teleporting, or while the menu, inventory, console or chat input is active.
        /// </summary>
        internal static bool CanInput() { return !Application.isBatchMode && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()); }
        internal bool ValidateRegistered()
        {
            // The expected count is one entry per net plus the holder kit. Each item must also be
            // the exact prefab ObjectDB returns for its name, and each recipe must appear in
            // ObjectDB's recipe list.
            bool valid = _items.Count == NetCatalog.All.Length + 1 && _recipes.Count == NetCatalog.All.Length + 1;
            foreach (CustomItem item in _items) valid &= ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name) == item.ItemPrefab;
            foreach (Recipe recipe in _recipes) valid &= ObjectDB.instance.m_recipes.Contains(recipe);
            _log.LogInfo("Boat fitting registration: " + (valid ? "valid." : "FAILED."));
            return valid;
        }
        public void Dispose()
        {
            // Iterates a copy of ShipFishingRig.All so the loop does not walk the live collection
            // while destroying rigs. Instance is cleared only if it still points at this object.
            PrefabManager.OnVanillaPrefabsAvailable -= Register; _harmony.UnpatchSelf();
            foreach (ShipFishingRig rig in new List<ShipFishingRig>(ShipFishingRig.All)) if (rig != null) UnityEngine.Object.Destroy(rig);
            if (Instance == this) Instance = null;
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class RigShipPatch
    {
        /// <summary>
        /// Each component is added only to ships with a valid ZNetView and only when it is absent,
        /// so a second Awake adds no duplicates. BoatFishHold must be present for BoatLamp.Own to
        /// work.
        /// </summary>
        private static void Postfix(Ship __instance)
        {
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.GetComponent<ShipFishingRig>() == null) __instance.gameObject.AddComponent<ShipFishingRig>();
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.GetComponent<BoatFishHold>() == null) __instance.gameObject.AddComponent<BoatFishHold>();
            if (__instance.m_nview != null && __instance.m_nview.IsValid()) ExpeditionAuthority.For(__instance.gameObject);
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.GetComponent<BoatLamp>() == null) __instance.gameObject.AddComponent<BoatLamp>();
        }
    }

    /// <summary>
    /// Deck lamp state lives in the ship's ZDO. ItemKey holds the encoded lamp item, and an empty
    /// value means none is installed. FuelKey holds the network-time tick at which the fuel runs
    /// out.
    /// </summary>
    public sealed class BoatLamp : MonoBehaviour
    {
        internal const string ItemKey = "BA_lamp_item", FuelKey = "BA_lamp_until";
        private ZNetView _view; private Ship _ship; private GameObject _model, _flame; private Light _light; private Material _flameMaterial;
        private ZDO Data { get { return _view != null && _view.IsValid() ? _view.GetZDO() : null; } }
        internal bool Installed { get { return !string.IsNullOrEmpty(Data?.GetString(ItemKey)); } }
        /// <summary>
        /// Ticks are 100 ns, so the tick difference divided by 10,000,000 gives seconds. For
        /// example, an expiry 12,000,000,000 ticks ahead gives 1200. Past expiry clamps to 0, as
        /// does a missing ZDO.
        /// </summary>
        internal double Seconds { get { var d = Data; return d == null ? 0 : Math.Max(0, (d.GetLong(FuelKey) - ZNet.instance.GetTime().Ticks) / 10000000.0); } }
        private void Awake() { _view = GetComponent<ZNetView>(); _ship = GetComponent<Ship>(); }
        private bool Own(Player p) { return p != null && !p.IsDead() && _ship.IsPlayerInBoat(p) && GetComponent<BoatFishHold>().Own(p); }
        internal bool Install(Player p, ItemDrop.ItemData kit)
        {
            // The item is encoded before it leaves the inventory so its details can be restored
            // when packed or dropped. Fuel starts at 0, so a new lamp is unlit.
            if (Installed || !Own(p) || kit?.m_dropPrefab?.name != "BA_BlubberLamp" || !p.GetInventory().ContainsItem(kit)) return false;
            string saved = EquipmentRecord.Encode(kit);
            if (!p.GetInventory().RemoveItem(kit, 1)) return false;
            Data.Set(ItemKey, saved); Data.Set(FuelKey, 0L); LobsterFishing.Say(p, "Deck lamp installed beside the mast. Add whale blubber at the lamp.");
            return true;
        }
        internal bool Fuel(Player p)
        {
            // Each blubber adds 1200 seconds, capped at 24000. With 23500 left the new expiry is
            // now plus 24000, so part of that blubber is lost. A lamp already at 24000 refuses
            // fuel.
            if (!Installed || !Own(p) || Seconds >= 24000) return false;
            ItemDrop.ItemData blubber = p.GetInventory().GetItem(PrefabManager.Instance.GetPrefab("BA_WhaleBlubber").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            if (blubber == null) { LobsterFishing.Say(p, "Carry whale blubber to fuel this lamp."); return false; }
            if (!p.GetInventory().RemoveItem(blubber, 1)) return false;
            Data.Set(FuelKey, ZNet.instance.GetTime().AddSeconds(Math.Min(24000, Seconds + 1200)).Ticks);
            return true;
        }
        internal bool Pack(Player p)
        {
            if (!Installed || !Own(p)) return false;
            // Packing needs empty fuel, a decodable lamp record and room in the inventory.
            // PlanInsert returning null means no room, and the stored state stays untouched.
            if (Seconds > 0) { LobsterFishing.Say(p, "Let the lamp burn empty before packing it."); return false; }
            if (!EquipmentRecord.TryDecode(Data.GetString(ItemKey), i => i.m_dropPrefab.name == "BA_BlubberLamp", out ItemDrop.ItemData lamp, out string error)) return false;
            TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(p.GetInventory(), lamp, 1, false);
            if (plan == null) return false;
            Data.Set(ItemKey, ""); plan.Apply(p.GetInventory()); p.GetInventory().Changed(false, false);
            return true;
        }
        /// <summary>
        /// Purely visual, so skipped on batch-mode instances. The model is built lazily once; if
        /// the lamp prefab lacks a BA_ItemArt child, the build is retried every frame.
        /// </summary>
        private void Update()
        {
            if (Application.isBatchMode) return;
            if (!Installed) { if (_model != null) UnityEngine.Object.Destroy(_model); _model = null; return; }
            if (_model == null)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab("BA_BlubberLamp");
                Transform art = prefab?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "BA_ItemArt");
                if (art == null) return;
                _model = UnityEngine.Object.Instantiate(art.gameObject, transform); _model.name = "BA_DeckLamp"; _model.SetActive(true);
                // Sits 0.95 to the side of the ship's centre, 0.65 above the net station anchor
                // height, at 1.5 times scale.
                _model.transform.localPosition = new Vector3(.95f, ShipFishingRig.FloatBoxAnchor(_ship, RigStation.Net).y + .65f, 0); _model.transform.localRotation = Quaternion.identity; _model.transform.localScale = Vector3.one * 1.5f;
                // A trigger collider on the piece layer makes the model hoverable and
                // interactable, with BoatLampControl linking back to this lamp.
                BoxCollider c = _model.AddComponent<BoxCollider>(); c.center = new Vector3(0, .2f, 0); c.size = new Vector3(.6f, .7f, .6f); c.isTrigger = true; _model.layer = LayerMask.NameToLayer("piece");
                _model.AddComponent<BoatLampControl>().Lamp = this;
                GameObject lightObj = new GameObject("Blubber flame light", typeof(Light)); lightObj.transform.SetParent(_model.transform, false); lightObj.transform.localPosition = new Vector3(0, .25f, 0);
                _light = lightObj.GetComponent<Light>(); _light.type = LightType.Point; _light.range = 9f; _light.color = new Color(1f, .63f, .24f); _light.shadows = LightShadows.None;
                _flame = new GameObject("Blubber flame"); _flame.transform.SetParent(_model.transform, false);
                FittingItemArt.Shape shape = new FittingItemArt.Shape(); shape.Taper(new Vector3(0, .2f, 0), new Vector3(.018f, .38f, 0), .045f, .002f);
                _flameMaterial = MarineItemArt.Material(new Color(1f, .55f, .06f)); if (_flameMaterial.HasProperty("_EmissionColor")) { _flameMaterial.EnableKeyword("_EMISSION"); _flameMaterial.SetColor("_EmissionColor", new Color(1.7f, .48f, .025f)); }
                shape.Finish(_flame.transform, "Flame", _flameMaterial);
            }
            // Light and flame show only while fuel remains. Intensity flickers 1.2 ± 0.07 and
            // flame height 1 ± 0.09, both on sine waves.
            _light.enabled = Seconds > 0; _light.intensity = 1.2f + Mathf.Sin(Time.time * 9f) * .07f; _flame.SetActive(Seconds > 0); _flame.transform.localScale = new Vector3(1, 1 + Mathf.Sin(Time.time * 11f) * .09f, 1);
        }
        /// <summary>
        /// The flame material is created per lamp, so it is destroyed with it.
        /// </summary>
        private void OnDestroy() { if (_flameMaterial != null) UnityEngine.Object.Destroy(_flameMaterial); }
        /// <summary>
        /// Only the ZDO owner drops items, so a destroyed ship yields them once. The lamp item is
        /// dropped, plus one blubber per whole 1200 s left: 3000 s gives 2. Both keys are then
        /// cleared.
        /// </summary>
        internal void DropOnDestruction()
        {
            if (!Installed || !_view.IsOwner()) return;
            if (EquipmentRecord.TryDecode(Data.GetString(ItemKey), i => i.m_dropPrefab.name == "BA_BlubberLamp", out ItemDrop.ItemData lamp, out string _)) ItemDrop.DropItem(lamp, 1, transform.position + Vector3.up, Quaternion.identity);
            int burning = (int)(Seconds / 1200); if (burning > 0) { ItemDrop.ItemData stack = EquipmentRecord.Create("BA_WhaleBlubber"); stack.m_stack = burning; ItemDrop.DropItem(stack, burning, transform.position + Vector3.up, Quaternion.identity); }
            Data.Set(ItemKey, ""); Data.Set(FuelKey, 0L);
        }
    }
    public sealed class BoatLampControl : MonoBehaviour, Hoverable, Interactable
    {
        internal BoatLamp Lamp;
        public string GetHoverName() { return "Whaler's deck lamp"; }
        public float GetHoverOffset() { return .4f; }
        /// <summary>
        /// Minutes round up, so 61 seconds shows as 2 minutes.
        /// </summary>
        public string GetHoverText() { return Localization.instance.Localize(GetHoverName() + " | " + Math.Ceiling(Lamp.Seconds / 60.0) + " minutes\n[<color=yellow><b>$KEY_Use</b></color>] Add whale blubber\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Pack empty lamp"); }
        /// <summary>
        /// Only the local player acts; a plain Use adds fuel, the alternate Use packs, and a held
        /// Use does nothing.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && user == Player.m_localPlayer && (alt ? Lamp.Pack((Player)user) : Lamp.Fuel((Player)user)); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return item?.m_dropPrefab?.name == "BA_WhaleBlubber" && user == Player.m_localPlayer && Lamp.Fuel((Player)user); }
    }
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class BoatLampUsePatch
    {
        /// <summary>
        /// Intercepts the local player using a BA_BlubberLamp and always returns false for it, so
        /// the game's own item use never runs for the lamp. A missing hold or a failed install
        /// shows the guidance message.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer || item?.m_dropPrefab?.name != "BA_BlubberLamp") return true;
            BoatFishHold hold = BoatFishHold.Aboard(Player.m_localPlayer);
            if (hold == null || hold.GetComponent<BoatLamp>()?.Install(Player.m_localPlayer, item) != true) LobsterFishing.Say(Player.m_localPlayer, "Use this kit aboard a boat without a deck lamp.");
            return false;
        }
    }
}
