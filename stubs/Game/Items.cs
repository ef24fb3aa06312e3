// Stand-in for the game's item, inventory, ObjectDB, recipe, piece and crafting-station classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes, Feaston, Scythe }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleWeightByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_dodgeable;
            public bool m_blockable;
            public int m_toolTier;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public bool m_pickedUp;
        public bool m_cheated;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            float weight = m_shared.m_weight;
            if (m_shared.m_scaleWeightByQuality != 0f && m_quality != 1) weight += weight * (m_quality - 1) * m_shared.m_scaleWeightByQuality;
            return weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }
        public Sprite GetIcon() { var icons = m_shared.m_icons; return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)]; }
        public bool IsEquipable() { var t = m_shared.m_itemType; return t is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Ammo or ItemType.Legs or ItemType.Hands or ItemType.TwoHandedWeapon or ItemType.Torch or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.Attach_Atgeir or ItemType.TwoHandedWeaponLeft or ItemType.Trinket; }
        public bool IsWeapon() { var t = m_shared.m_itemType; return t is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch; }
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public int GetValue() => m_shared.m_value * m_stack;
        /// <summary>
        /// This stub's tooltip holds only the name, description, weight, quality and durability, as
        /// plain text; the game's ItemData builds a much longer tooltip that also lists stats such
        /// as armor and damage, written with localisation keys.
        /// </summary>
        public string GetTooltip(int stackOverride = -1) => m_shared.m_name + "\n" + m_shared.m_description + "\nWeight: " + GetWeight(stackOverride).ToString("0.0") + (m_quality > 1 ? "\nQuality: " + m_quality : "") + (m_shared.m_useDurability ? "\nDurability: " + Mathf.CeilToInt(GetDurabilityPercentage() * 100f) + "%" : "");
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped); pkg.Write(m_quality); pkg.Write(m_variant);
            pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? ""); pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? ""); }
            pkg.Write(m_worldLevel); pkg.Write(m_pickedUp);
        }
        public static (int, ItemData) Load(ZPackage package, Version.Item version)
        {
            var item = new ItemData();
            int hash = package.ReadInt();
            item.m_stack = package.ReadInt(); item.m_durability = package.ReadSingle(); item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt()); item.m_equipped = package.ReadBool();
            item.m_quality = package.ReadInt(); item.m_variant = package.ReadInt(); item.m_crafterID = package.ReadLong(); item.m_crafterName = package.ReadString();
            int count = package.ReadInt();
            if (count < 0) throw new InvalidOperationException("Invalid item data count.");
            for (int i = 0; i < count; i++) { string key = package.ReadString(); item.m_customData[key] = package.ReadString(); }
            item.m_worldLevel = package.ReadInt(); item.m_pickedUp = package.ReadBool();
            return (hash, item);
        }
    }
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_spawnTime;
    public static string PrefabName(string name) { int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt("stack", 0) <= 0) { if (m_nview.IsOwner()) Save(); } else Load();
    }
    public void OnDestroy() { s_instances.Remove(this); }
    public void Save() { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO()); }
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability); zdo.Set("stack", item.m_stack); zdo.Set("quality", item.m_quality); zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID); zdo.Set("crafterName", item.m_crafterName ?? ""); zdo.Set("worldLevel", item.m_worldLevel); zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData) { zdo.Set("data_" + i, pair.Key); zdo.Set("data__" + i, pair.Value ?? ""); i++; }
    }
    public void Load() { if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO()); }
    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability); item.m_stack = zdo.GetInt("stack", item.m_stack); item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant); item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID); item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel); item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        int count = zdo.GetInt("dataCount", 0);
        item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }
    public bool IsPiece() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("piece", false);
    public void MakePiece() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("piece", true); }
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }
    public void RequestOwn() { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }
    public void Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) { Destroy(gameObject); return; }
        Load(); m_nview.ClaimOwnership(); m_nview.Destroy();
    }
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character != null && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public const int currentVersion = 106;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item; return null; }
    public float GetTotalWeight() => m_totalWeight;
    public void UpdateTotalWeight() { float total = 0f; foreach (var item in m_inventory) total += item.GetWeight(); m_totalWeight = total; }
    public void Changed(bool onlyWeight = false, bool silent = false) { UpdateTotalWeight(); if (!onlyWeight && !silent) m_onChanged?.Invoke(); }
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        if (topFirst) { for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y); }
        else { for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y); }
        return new Vector2i(-1, -1);
    }
    public bool TopFirst(ItemDrop.ItemData item) => item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable;
    static bool Stacks(ItemDrop.ItemData a, string name, int quality, int worldLevel) => a.m_shared.m_name == name && (quality < 0 || a.m_quality == quality) && (worldLevel < 0 || a.m_worldLevel == worldLevel);
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        ItemDrop.ItemData best = null;
        foreach (var item in m_inventory) if (Stacks(item, name, quality, worldLevel) && item.m_stack < item.m_shared.m_maxStackSize && (best == null || item.m_stack < best.m_stack)) best = item;
        return best;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int space = GetEmptySlots() * maxStack;
        if (maxStack > 1) foreach (var other in m_inventory) if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality && other.m_worldLevel == item.m_worldLevel && other.m_stack < other.m_shared.m_maxStackSize) space += other.m_shared.m_maxStackSize - other.m_stack;
        return space >= stack;
    }
    public bool CanAddItem(GameObject prefab, int stack = -1) { var drop = prefab ? prefab.GetComponent<ItemDrop>() : null; return drop != null && CanAddItem(drop.m_itemData, stack); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack == null || stack == item) break;
                int move = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += move; item.m_stack -= move;
            }
            if (item.m_stack > 0)
            {
                Vector2i slot = FindEmptySlot(TopFirst(item));
                if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); } else added = false;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); } else added = false;
        }
        Changed();
        return added;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        var at = GetItemAt(x, y);
        bool added;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_worldLevel != item.m_worldLevel) return false;
            int move = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += move; added = move == amount;
        }
        else
        {
            var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy); added = true;
        }
        Changed();
        return added;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData last = null;
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (stack > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = Mathf.Min(stack, maxStack); item.m_quality = quality; item.m_variant = variant; item.m_durability = item.GetMaxDurability(quality);
            item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp; item.m_worldLevel = worldLevel; item.m_equipped = false;
            int before = item.m_stack;
            if (!CanAddItem(item)) break;
            AddItem(item); stack -= before; last = item;
        }
        return last;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item) ? item : null;
    }
    public bool RemoveItem(ItemDrop.ItemData item) { bool removed = m_inventory.Remove(item); if (removed) Changed(); return removed; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_quality).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) { int count = 0; foreach (var item in m_inventory) if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack; return count; }
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
            if ((isPrefabName ? item.m_dropPrefab && item.m_dropPrefab.name == name : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }
    public ItemDrop.ItemData GetItem(int index) => index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed();
        return true;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        var at = GetItemAt(x, y);
        if (at == item) return true;
        bool moved;
        if (at == null)
        {
            if (fromInventory == this && amount == item.m_stack) item.m_gridPos = new Vector2i(x, y);
            else { var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy); fromInventory.RemoveItem(item, amount); }
            moved = true;
        }
        else
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_worldLevel != item.m_worldLevel || at.m_shared.m_maxStackSize <= 1) return false;
            int move = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (move <= 0) return false;
            at.m_stack += move; fromInventory.RemoveItem(item, move); moved = move == amount;
        }
        Changed(); fromInventory.Changed();
        return moved;
    }
    // The grave takes the original's size and every item in its slot; the original is left empty.
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear(); m_width = original.m_width; m_height = original.m_height;
        m_inventory.AddRange(original.m_inventory); original.m_inventory.Clear();
        Changed(); original.Changed();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToArray())
        {
            if (MoveItemToThis(fromInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) continue;
            if (fromInventory.ContainsItem(item)) MoveItemToThis(fromInventory, item);
        }
        Changed(); fromInventory.Changed();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems = false)
    {
        if (allowAllItems) return true;
        foreach (var item in m_inventory) if (!item.m_shared.m_teleportable) return false;
        return true;
    }
    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion); pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) { pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); item.Save(pkg); }
    }
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt(); int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            var (hash, item) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            item.m_dropPrefab = prefab; item.m_shared = drop.m_itemData.m_shared;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_instance = this; UpdateRegisters(); }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects); UpdateRegisters(); }
    public void UpdateRegisters() { UpdateItemHashes(); }
    public void UpdateItemHashes() { m_itemByHash.Clear(); foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item; }
    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    /// <summary>
    /// On a miss this stub rebuilds the hash table from m_items and looks once more, so a prefab
    /// added to m_items after Awake is still found. The game's ObjectDB looks only in the table
    /// made by its last UpdateRegisters and gives null otherwise.
    /// </summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var item) && item) return item;
        UpdateItemHashes();
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) => m_items.Select(i => i ? i.GetComponent<ItemDrop>() : null).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.gameObject.name.StartsWith(startWith)).ToList();
    public Recipe GetRecipe(ItemDrop.ItemData item) { foreach (var r in m_recipes) if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r; return null; }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_StatusEffects) if (se && se.name.GetStableHashCode() == nameHash) return se; return null; }
    public StatusEffect GetStatusEffect(string name) => GetStatusEffect(name.GetStableHashCode());
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetAmount(int quality) => m_qualityResultAmountMultiplier <= 1f ? m_amount : Mathf.RoundToInt(m_amount * Mathf.Pow(m_qualityResultAmountMultiplier, quality - 1));
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public float m_extraPlacementDistance;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;
    public long m_creator;
    public void Awake() { if (!s_allPieces.Contains(this)) s_allPieces.Add(this); m_nview = GetComponent<ZNetView>(); if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L); }
    public void OnDestroy() { s_allPieces.Remove(this); }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); if (!m_allStations.Contains(this)) m_allStations.Add(this); if (m_roofCheckPoint == null) m_roofCheckPoint = transform; if (m_connectionPoint == null) m_connectionPoint = transform; }
    public void OnDestroy() { m_allStations.Remove(this); }
    // 1 plus the number of different extension pieces of this station within their reach.
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? StationExtension.s_instances.Where(e => e && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
        && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance).Select(e => e.GetComponent<Piece>()?.m_name ?? e.name).Distinct().Count() : 0);
    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    /// <summary>
    /// Always true in this stub, so neither roof nor fire is ever checked. The game's station
    /// refuses use, and can show a message, when m_craftRequireRoof or m_craftRequireFire is set
    /// and it has no roof or no fire.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer || !InUseDistance(user) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) { InventoryGui.instance.m_craftingStation = this; InventoryGui.instance.Show(null); }
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations) if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        return null;
    }
}

// A piece that raises its station's level while it stands within reach of it.
public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> s_instances = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public void Awake() { if (!s_instances.Contains(this)) s_instances.Add(this); }
    public void OnDestroy() { s_instances.Remove(this); }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public string m_lastDataString = "";
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }
    public Inventory GetInventory() { if (m_inventory == null) Awake(); return m_inventory; }
    public void OnContainerChanged() { Save(); }
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        m_lastDataString = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set("items", m_lastDataString);
    }
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        string data = m_nview.GetZDO().GetString("items", "");
        if (string.IsNullOrEmpty(data) || data == m_lastDataString) return;
        var onChanged = m_inventory.m_onChanged; m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_inventory.m_onChanged = onChanged; m_lastDataString = data;
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    /// <summary>
    /// This stub opens the container at once for the local player. The game's Container also checks
    /// ward and private-chest access and asks the ZDO's owner, through an RPC, before it opens.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        Load();
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour
{
    [Flags] public enum Orientation { None = 0, Floor = 1, Wall = 2, Ceiling = 4 }
    [Serializable]
    public class OrientationSettings { public Orientation m_orientations; public Vector3 m_rotation; public Vector3 m_position; }
    public string m_name = "";
    public Transform m_attachOther;
    public Orientation m_orientationType = Orientation.Wall;
    public ZNetView m_nview;
    public GameObject m_visualItem; string m_visualName = "";
    public void Awake() { m_nview = GetComponent<ZNetView>(); if (m_attachOther == null) m_attachOther = transform; }
    string Attached() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";
    public bool HaveAttachment() => Attached() != "";
    public bool CanAttach(ItemDrop.ItemData item) => item?.m_dropPrefab != null && GetAttachPrefab(item.m_dropPrefab) != null;
    // Hangs one of the item on the stand: its data goes into the stand's ZDO and Update shows it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Attached() != "" || m_nview == null || !m_nview.IsValid() || !CanAttach(item)) return false;
        ItemDrop.SaveToZDO(item, m_nview.GetZDO()); m_nview.GetZDO().Set("stack", 1); m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
        if (user.IsItemEquiped(item)) user.UnequipItem(item, true);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
    public void DropItem()
    {
        GameObject prefab = HaveAttachment() ? ZNetScene.instance.GetPrefab(Attached()) : null;
        if (prefab == null) return;
        ItemDrop drop = Instantiate(prefab, m_attachOther.position, m_attachOther.rotation).GetComponent<ItemDrop>();
        if (drop != null) { ItemDrop.LoadFromZDO(drop.m_itemData, m_nview.GetZDO()); drop.Save(); }
        m_nview.GetZDO().Set("item", "");
    }
    // Shows the attached item's attach object at m_attachOther, placed by the item's offsets for this stand's orientation.
    public void Update()
    {
        string name = Attached();
        if (name == m_visualName) return;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null; m_visualName = name;
        GameObject prefab = name != "" ? ZNetScene.instance.GetPrefab(name) : null, attach = prefab != null ? GetAttachPrefab(prefab) : null;
        if (attach == null) return;
        m_visualItem = Instantiate(attach, m_attachOther);
        var offset = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemStandOffsets.Find(o => (o.m_orientations & m_orientationType) != 0);
        if (offset != null) m_visualItem.transform.SetLocalPositionAndRotation(offset.m_position, Quaternion.Euler(offset.m_rotation));
    }
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach != null ? attach.gameObject : null;
    }
    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        Transform offset = prefab.transform.Find("attach_offset");
        return offset != null ? offset.gameObject : prefab;
    }
}

public class Feast : MonoBehaviour
{
    [Serializable]
    public class FeastLevel { public GameObject m_onAboveEquals; public float m_threshold; }
    public ItemDrop m_foodItem;
    public int m_eatStacks = 5;
    public List<FeastLevel> m_feastParts = new List<FeastLevel>();
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); UpdateVisual(); }
    public int GetStackSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("stack", m_eatStacks) : m_eatStacks;
    public void UpdateVisual()
    {
        float fill = m_eatStacks > 0 ? (float)GetStackSize() / m_eatStacks : 0f;
        foreach (var part in m_feastParts) if (part.m_onAboveEquals) part.m_onAboveEquals.SetActive(fill >= part.m_threshold);
    }
}
