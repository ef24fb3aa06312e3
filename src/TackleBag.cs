/*
 * Registers one utility bag item, fishing status effect and workbench recipe per catalog tier
 * through Jotunn, then runs bag behaviour for the local player: opening one bag at a time over the
 * inventory screen, drawing rod bait from a bag, and sending picked-up fish into carried bags. The
 * constructor binds config, adds English texts, hooks Register to the vanilla-prefab event and
 * applies Harmony patches. Carried defines the bag order that Open, TrySelectedBait, TryAutoStore
 * and DrawBaitStatus all share: the marked active bag first, then grid order. Update is meant to
 * run each frame to apply craftable toggles, drop stale open state and handle the hotkey.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling;

internal sealed class TackleBag : IDisposable
{
    /// <summary>
    /// Key marks the active bag in an item's custom data; BaitKey holds the selected bait prefab
    /// name, and an empty value means bag bait is turned off for that bag.
    /// </summary>
    internal const string Key = "BetterAngling.TackleBag.Active", BaitKey = "BetterAngling.TackleBag.Bait";
    /// <summary>
    /// Set by the constructor and cleared only by Dispose of the same object.
    /// </summary>
    internal static TackleBag Instance;
    internal bool IsOpen => _openBag != null;
    internal ItemDrop.ItemData OpenBag => _openBag;
    private readonly ConfigEntry<bool> _craftable, _autoStore, _useBagBait, _showBaitStatus;
    private readonly ConfigEntry<KeyboardShortcut> _hotkey;
    private readonly ManualLogSource _log;
    private readonly Harmony _harmony;
    private readonly List<CustomItem> _items = new List<CustomItem>();
    private readonly List<Recipe> _recipes = new List<Recipe>();
    /// <summary>
    /// Set by the config event handler and consumed in Update, so recipe flags are only changed
    /// from Update and only after Register has built the recipes.
    /// </summary>
    private volatile bool _recipeDirty;
    private ItemDrop.ItemData _openBag;
    /// <summary>
    /// Overlay canvas created by Open and destroyed by Close.
    /// </summary>
    private GameObject _inputShield;
    private GUIStyle _baitStatusStyle;

    internal TackleBag(ConfigFile config, ManualLogSource log)
    {
        Instance = this;
        _log = log;
        _craftable = config.Bind("Tackle bag", "Craftable", true, new ConfigDescription("Enable crafting tackle bags; existing bags remain usable.", null, new ConfigurationManagerAttributes {IsAdminOnly = true}));
        _autoStore = config.Bind("Tackle bag", "AutoStoreFish", true, "Send picked-up whole/raw fish to carried bags first. Full bags fall back to the main inventory.");
        _useBagBait = config.Bind("Tackle bag", "UseBagBait", true, "Use the selected bait directly from your active carried bag.");
        _showBaitStatus = config.Bind("Tackle bag", "ShowBaitStatus", true, "Show selected bag bait and remaining quantity while holding a fishing rod.");
        _hotkey = config.Bind("Tackle bag", "OpenKey", new KeyboardShortcut(KeyCode.F8), "Open/close a carried tackle bag. Right-clicking it in your inventory also opens it.");
        _craftable.SettingChanged += CraftableChanged;
        // Keys follow the "$item_" tokens that Register puts into m_name and m_description; for
        // example the Deer tier gives "item_ba_tackledeer" and a 6-slot description.
        var texts = new Dictionary<string, string>();
        foreach (TackleBagDefinition t in TackleBagCatalog.All)
        { texts["item_" + t.Key] = t.Name; texts["item_" + t.Key + "_desc"] = "A " + t.Slots + "-slot bag for whole fish, raw fish and fishing bait. Right-click to open. Wear it in the utility slot for +" + t.FishingBonus + " Fishing. Contents travel with the bag and count toward carried weight."; }
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", texts);
        // Register may be raised more than once; its _items check turns later calls into no-ops.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        _harmony = new Harmony("lorlatia.valheim.betterangling.tackle");
        // All listed patch types share this Harmony id, so UnpatchSelf in Dispose removes exactly
        // these patches.
        foreach (Type type in TacklePatches.Types) _harmony.CreateClassProcessor(type).Patch();
    }

    private void CraftableChanged(object sender, EventArgs args) => _recipeDirty = true;
    private void Register()
    {
        if (_items.Count != 0) return;
        // TrySelectedBait compares a weapon's ammo type against this value taken from the vanilla
        // rod.
        TackleStorage.FishingAmmoType = PrefabManager.Cache.GetPrefab<GameObject>("FishingRod").GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType;
        foreach (TackleBagDefinition t in TackleBagCatalog.All)
        {
            // Cloned from the vanilla BeltStrength prefab; the consume effect is cleared and the
            // shared fields are overwritten below.
            var item = new CustomItem(t.Prefab, "BeltStrength");
            var shared = item.ItemDrop.m_itemData.m_shared; shared.m_name = "$item_" + t.Key; shared.m_description = "$item_" + t.Key + "_desc"; shared.m_itemType = ItemDrop.ItemData.ItemType.Utility; shared.m_consumeStatusEffect = null;
            // A separate SE_Stats per tier raises Fishing by the tier's bonus; it becomes the
            // equip effect, so it applies while the bag is worn.
            var stats = ScriptableObject.CreateInstance<SE_Stats>(); stats.name = t.Prefab + "_Fishing"; stats.m_name = shared.m_name; stats.m_skillLevel = Skills.SkillType.Fishing; stats.m_skillLevelModifier = t.FishingBonus;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stats, false));
            // One per stack and one quality level, with weight fixed at 2 because scaling by
            // quality is zeroed.
            shared.m_equipStatusEffect = stats; shared.m_maxStackSize = shared.m_maxQuality = 1; shared.m_weight = 2f; shared.m_scaleWeightByQuality = 0f; shared.m_value = 0; shared.m_questItem = false; shared.m_teleportable = true; shared.m_toolTier = 0; shared.m_useDurability = false;
            // A failed registration throws and stops the loop, leaving later tiers unregistered;
            // ValidateRegistered then reports failure because the counts no longer match the
            // catalog.
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + t.Prefab);
            UtilityItemArt.Apply(item.ItemPrefab);
            _items.Add(item);
            // The enabled flag starts from config; later toggles reach recipes through
            // _recipeDirty.
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_" + t.Prefab; recipe.m_item = item.ItemDrop; recipe.m_amount = 1; recipe.m_enabled = _craftable.Value; recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<GameObject>("piece_workbench").GetComponent<CraftingStation>(); recipe.m_minStationLevel = t.Station;
            // Example: the Root tier costs 4 DeerHide, 6 LeatherScraps, 2 Resin and 4 Root.
            var requirements = new List<Piece.Requirement> { Cost(t.Material, 4), Cost("LeatherScraps", 6), Cost("Resin", 2) }; if (t.Extra != null) requirements.Add(Cost(t.Extra, 4));
            recipe.m_resources = requirements.ToArray(); if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new InvalidOperationException("Could not register " + recipe.name); _recipes.Add(recipe);
        }
        _log.LogInfo("Registered " + _items.Count + " hide tackle bags (6-24 slots) and workbench recipes.");
    }
    /// <summary>
    /// Looks in mod-registered prefabs first, then in the vanilla prefab cache.
    /// </summary>
    private static Piece.Requirement Cost(string name, int count) => new Piece.Requirement { m_resItem = (PrefabManager.Instance.GetPrefab(name) ?? PrefabManager.Cache.GetPrefab<GameObject>(name)).GetComponent<ItemDrop>(), m_amount = count };

    /// <summary>
    /// Sorting by the bool puts bags carrying Key (true) before others, then by row and column; a
    /// marked bag at (3,1) comes before an unmarked one at (0,0).
    /// </summary>
    internal static List<ItemDrop.ItemData> Carried(Inventory inventory) => inventory.GetAllItems().Where(TackleStorage.IsBag).OrderByDescending(item => item.m_customData.ContainsKey(Key)).ThenBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
    internal void Update()
    {
        // The Count check keeps a toggle pending until Register has created the recipes.
        if (_recipeDirty && _recipes.Count > 0) { _recipeDirty = false; foreach (Recipe recipe in _recipes) recipe.m_enabled = _craftable.Value; }
        Player player = Player.m_localPlayer;
        // Drops the open bag when it has left the inventory or the inventory screen has closed;
        // when nothing is open this Close only resets already-empty state.
        if (player == null || player.IsDead() || player.IsTeleporting() || (IsOpen && (!player.GetInventory().ContainsItem(_openBag) || !InventoryGui.IsVisible() || Menu.IsVisible()))) { Close(); return; }
        if (!Application.isBatchMode && _hotkey.Value.IsDown() && !Menu.IsVisible() && !Console.IsVisible())
        {
            // Opening picks the first bag from Carried, which is the last bag opened if it is
            // still carried.
            if (IsOpen) Close();
            else { ItemDrop.ItemData bag = Carried(player.GetInventory()).FirstOrDefault(); if (bag != null) Open(bag); else player.Message(MessageHud.MessageType.Center, "Carry a tackle bag to open it."); }
        }
    }
    internal void Open(ItemDrop.ItemData bag)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.GetInventory().ContainsItem(bag) || player.IsDead() || InventoryGui.instance == null) return;
        // No opening while an item is being dragged.
        if (InventoryGui.instance.m_dragItem != null) return;
        // Closes the other gear panel and any already open bag so only one overlay exists.
        ExpeditionGear.Instance?.Close();
        Close();
        // Moving the mark to this bag keeps exactly one marked bag, so later Carried calls list it
        // first.
        foreach (ItemDrop.ItemData previous in Carried(player.GetInventory())) previous.m_customData.Remove(Key);
        bag.m_customData[Key] = "1"; _openBag = bag;
        InventoryGui.instance.Show(null, 1);
        if (_inputShield == null)
        {
            // Sort order 32760 sits near the top of Unity's canvas range so the shield draws above
            // the inventory UI.
            _inputShield = new GameObject("BetterAnglingInputShield", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            Canvas canvas = _inputShield.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32760;
            var blocker = new GameObject("Block inventory clicks", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            blocker.transform.SetParent(_inputShield.transform, false); RectTransform rt = blocker.GetComponent<RectTransform>(); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            // A clear colour hides the full-screen blocker while raycastTarget keeps it catching
            // clicks meant for the inventory beneath.
            Image image = blocker.GetComponent<Image>(); image.color = Color.clear; image.raycastTarget = true; image.canvasRenderer.cullTransparentMesh = false;
            // The panel is a child of the shield, so destroying the shield in Close removes it
            // too.
            _inputShield.AddComponent<TackleBagPanel>().Initialize(this);
        }
    }
    internal void Close()
    {
        _openBag = null;
        if (_inputShield != null) UnityEngine.Object.Destroy(_inputShield);
        _inputShield = null;
    }

    /// <summary>
    /// Succeeds only for the local player holding a weapon whose ammo type and animation state both
    /// match the fishing rod. Uses the first bag from Carried: with a stored selection it finds a
    /// bait stack of that prefab with a positive count, with an empty selection it fails, and with
    /// no selection it takes any bait, preferring the "FishingBait" prefab.
    /// </summary>
    internal bool TrySelectedBait(Humanoid character, ItemDrop.ItemData weapon, out ItemDrop.ItemData bag, out ItemDrop.ItemData bait)
    {
        bag = bait = null;
        if (!_useBagBait.Value || character != Player.m_localPlayer || weapon?.m_dropPrefab == null || weapon.m_shared.m_ammoType != TackleStorage.FishingAmmoType || weapon.m_shared.m_animationState != ItemDrop.ItemData.AnimationState.FishingRod) return false;
        bag = Carried(character.GetInventory()).FirstOrDefault(); if (bag == null) return false;
        var storage = TackleStorage.Read(bag); if (!storage.Readable) return false;
        if (bag.m_customData.TryGetValue(TackleBag.BaitKey, out string selected)) { if (string.IsNullOrEmpty(selected)) return false; bait = storage.Inventory.GetAllItems().FirstOrDefault(item => TackleStorage.IsBait(item) && item.m_dropPrefab.name == selected && item.m_stack > 0); }
        else bait = storage.Inventory.GetAllItems().Where(TackleStorage.IsBait).OrderByDescending(item => item.m_dropPrefab.name == "FishingBait").FirstOrDefault();
        return bait != null;
    }
    internal bool ConsumeSelected(Attack attack, out ItemDrop.ItemData bait)
    {
        // When no bag bait is chosen or taking it fails, false is returned and the attack keeps
        // its own ammo.
        bait = null; if (!TrySelectedBait(attack.m_character, attack.m_weapon, out ItemDrop.ItemData bag, out ItemDrop.ItemData selected) || !TackleStorage.ConsumeBait(bag, selected, out bait)) return false;
        attack.m_ammoItem = bait; NotifyInventory(attack.m_character.GetInventory()); return true;
    }
    /// <summary>
    /// Handles only a fish not already in the player's inventory, i.e. an incoming pickup. A clone
    /// marked as picked up is offered to bags in Carried order, and the first that accepts the
    /// whole stack keeps it; if none does, false is returned.
    /// </summary>
    internal bool TryAutoStore(Inventory inventory, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (!_autoStore.Value || player == null || inventory != player.GetInventory() || !TackleStorage.IsFish(item) || inventory.ContainsItem(item)) return false;
        var acquired = item.Clone();
        acquired.m_pickedUp = true;
        foreach (ItemDrop.ItemData bag in Carried(inventory))
        {
            if (TackleStorage.TryAdd(bag, acquired, acquired.m_stack))
            {
                NotifyInventory(inventory);
                // Failures here are only logged and true is still returned, because the fish is
                // already stored.
                try
                {
                    if (Game.instance != null)
                    {
                        player.AddKnownItem(acquired);
                        // Pickup statistics are counted only when the original item had not been
                        // picked up before.
                        if (!item.m_pickedUp)
                        {
                            PlayerProfile profile = Game.instance.GetPlayerProfile();
                            profile.IncrementStat(PlayerStatType.ItemsPickedUp, 1f, false);
                            profile.IncrementStatItemPickup(acquired.m_shared.m_name, acquired.m_stack, acquired.m_cheated);
                        }
                    }
                }
                catch (Exception ex) { _log.LogWarning("Fish stored; pickup notification failed: " + ex.Message); }
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Applies the same filters as TryAutoStore without storing anything; an amount of zero or less
    /// means the whole stack.
    /// </summary>
    internal bool CanAutoStore(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!_autoStore.Value || Player.m_localPlayer == null || inventory != Player.m_localPlayer.GetInventory() || !TackleStorage.IsFish(item)) return false;
        var acquired = item.Clone(); acquired.m_pickedUp = true;
        return Carried(inventory).Any(bag => TackleStorage.CanStore(bag, acquired, amount > 0 ? amount : acquired.m_stack));
    }
    /// <summary>
    /// A refresh failure is logged rather than thrown so the saved bag change stands.
    /// </summary>
    private void NotifyInventory(Inventory inventory) { try { inventory.Changed(false, false); } catch (Exception ex) { _log.LogWarning("Bag saved; inventory refresh failed: " + ex.Message); } }
    internal void Draw() { }
    /// <summary>
    /// Falls back to the raw prefab name when ObjectDB or the prefab is unavailable.
    /// </summary>
    private static string LocalName(string prefab)
    {
        var item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return item == null ? prefab : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
    }
    /// <summary>
    /// Uses IMGUI calls, so it must run during OnGUI. It is hidden unless a rod is held with the
    /// HUD up and no inventory or menu showing, and also when the bag's selection is empty.
    /// </summary>
    internal void DrawBaitStatus()
    {
        Player player = Player.m_localPlayer;
        if (!_showBaitStatus.Value || !_useBagBait.Value || player == null || player.IsDead() || Hud.instance == null || !Hud.instance.IsVisible() || Hud.IsUserHidden() || InventoryGui.IsVisible() || Menu.IsVisible()) return;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon?.m_shared.m_animationState != ItemDrop.ItemData.AnimationState.FishingRod) return;
        ItemDrop.ItemData bag = Carried(player.GetInventory()).FirstOrDefault(); if (bag == null) return;
        if (bag.m_customData.TryGetValue(BaitKey, out string selected) && selected == "") return;
        // The count adds every matching stack in the bag; stacks of 20 and 5 show "x25".
        string text = "Bag bait empty - using inventory bait"; if (TrySelectedBait(player, weapon, out bag, out ItemDrop.ItemData bait)) text = "Bag bait: " + LocalName(bait.m_dropPrefab.name) + " x" + TackleStorage.Read(bag).Inventory.GetAllItems().Where(item => TackleStorage.IsBait(item) && item.m_dropPrefab.name == bait.m_dropPrefab.name).Sum(item => item.m_stack);
        if (_baitStatusStyle == null) _baitStatusStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
        // A 500 by 28 label centred horizontally at 72% of screen height; drawing black offset by
        // one pixel first and white on top gives a shadow.
        GUIStyle style = _baitStatusStyle; Rect rect = new Rect((Screen.width - 500f) / 2f, Screen.height * 0.72f, 500f, 28f);
        style.normal.textColor = Color.black; GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
        style.normal.textColor = Color.white; GUI.Label(rect, text, style);
    }
    /// <summary>
    /// Checks that every catalog tier produced one item and one recipe, that ObjectDB holds these
    /// same objects, and that stack sizes, recipe amounts and costs match what Register set.
    /// </summary>
    internal bool ValidateRegistered() { bool ok = _items.Count == TackleBagCatalog.All.Length && _recipes.Count == _items.Count && _items.All(item => ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name) == item.ItemPrefab && item.ItemDrop.m_itemData.m_shared.m_maxStackSize == 1) && _recipes.All(recipe => ObjectDB.instance.m_recipes.Contains(recipe) && recipe.m_amount == 1 && recipe.m_resources.All(cost => cost.m_resItem != null && cost.m_amount > 0)); _log.LogInfo("Tackle bag registration: " + (ok ? "valid." : "FAILED.")); return ok; }
    /// <summary>
    /// Reverses the constructor's hooks; Instance is cleared only if it still points here.
    /// </summary>
    public void Dispose() { Close(); PrefabManager.OnVanillaPrefabsAvailable -= Register; _craftable.SettingChanged -= CraftableChanged; _harmony.UnpatchSelf(); if (Instance == this) Instance = null; }
}

internal static class TackleBagArt
{
    internal static void Attach(GameObject prefab, Transform pickup, TackleBagDefinition tier)
    {
        // Renaming existing attach_ children leaves the new holder as the only child with that
        // prefix.
        foreach (Transform child in prefab.transform) if (child.name.StartsWith("attach_")) child.name = "BA_Unused_" + child.name;
        GameObject source = HuntRelicArt.Build(pickup, tier.Model, Vector3.zero, 1f), player = PrefabManager.Cache.GetPrefab<GameObject>("Player");
        Transform bone = Utils.GetBoneTransform(player.GetComponentInChildren<Animator>(true), HumanBodyBones.Hips);
        GameObject holder = new GameObject("attach_" + bone.name);
        // The holder starts inactive.
        Transform attachment = holder.transform; attachment.SetParent(prefab.transform, false); holder.SetActive(false);
        Transform visual = UnityEngine.Object.Instantiate(source, attachment, false).transform; visual.name = source.name;
        // The yaw and offset are given in player space and rotated into the hip bone's local space
        // through the inverse bone rotation.
        visual.localRotation = Quaternion.Inverse(bone.rotation) * player.transform.rotation * Quaternion.Euler(0f, 52f, 0f); visual.localPosition = Quaternion.Inverse(bone.rotation) * player.transform.rotation * new Vector3(-.21f, -.035f, -.105f);
    }
}
