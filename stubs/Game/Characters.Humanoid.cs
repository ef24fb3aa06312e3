// Stand-in for the game's Humanoid class: inventory, equipment slots, item use, pickup and attacks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class Humanoid : Character
{
    public Inventory m_inventory; public VisEquipment m_visEquipment; public CharacterAnimEvent m_animEvent;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack, m_previousAttack; public bool m_currentAttackIsSecondary; public float m_timeSinceLastAttack = 999f, m_lastCombatTimer = 999f;
    public ItemDrop m_unarmedWeapon; public EffectList m_pickupEffects = new EffectList(), m_equipEffects = new EffectList();
    public GameObject m_hovering; public Character m_hoveringCreature;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public new void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>(); m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }
    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hovering;
    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAttack(dt); UpdateEquipment(dt);
    }
    // --- equipment ---
    static bool Is(ItemDrop.ItemData item, params ItemType[] types) { if (item == null || item.m_shared == null) return false; foreach (ItemType t in types) if (item.m_shared.m_itemType == t) return true; return false; }
    public static bool IsWeapon(ItemDrop.ItemData item) => Is(item, ItemType.OneHandedWeapon, ItemType.Bow, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft, ItemType.Torch);
    public static bool IsEquipable(ItemDrop.ItemData item) => Is(item, ItemType.Tool, ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft, ItemType.Bow, ItemType.Shield, ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Ammo, ItemType.Torch, ItemType.Utility, ItemType.Trinket);
    static bool TwoHanded(ItemDrop.ItemData item) => Is(item, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft, ItemType.Bow);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (m_inventory == null || !m_inventory.ContainsItem(item)) return false;
        if (InAttack()) return false;
        if (IsSwimming() && !IsOnGround()) { Message(MessageHud.MessageType.Center, "$msg_cantequipinwater"); return false; }
        switch (item.m_shared.m_itemType)
        {
            case ItemType.OneHandedWeapon: case ItemType.Tool: case ItemType.Torch:
                UnequipItem(m_rightItem, triggerEquipEffects); if (TwoHanded(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects); if (TwoHanded(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemType.Bow: case ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity, transform);
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null; if (m_leftItem == item) m_leftItem = null; if (m_chestItem == item) m_chestItem = null; if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null; if (m_shoulderItem == item) m_shoulderItem = null; if (m_utilityItem == item) m_utilityItem = null; if (m_trinketItem == item) m_trinketItem = null; if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems() { foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem }) UnequipItem(i, false); }
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item || m_ammoItem == item);
    public float GetBodyArmor() { float armor = 0f; foreach (ItemDrop.ItemData i in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (i != null) armor += i.GetArmor(); return armor; }
    protected override void ApplyArmor(HitData hit) { hit.ApplyArmor(GetBodyArmor()); }
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (IsWeapon(m_rightItem)) return m_rightItem;
        if (IsWeapon(m_leftItem) && m_leftItem.m_shared.m_itemType != ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    protected virtual void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(ItemHash(m_rightItem)); m_visEquipment.SetLeftItem(ItemHash(m_leftItem));
            m_visEquipment.SetChestItem(ItemHash(m_chestItem)); m_visEquipment.SetLegItem(ItemHash(m_legItem)); m_visEquipment.SetHelmetItem(ItemHash(m_helmetItem)); m_visEquipment.SetShoulderItem(ItemHash(m_shoulderItem)); m_visEquipment.SetUtilityItem(ItemHash(m_utilityItem));
        }
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (i != null && i.m_shared.m_equipStatusEffect != null) wanted.Add(i.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects) if (!wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in wanted) if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se, false);
        m_equipmentStatusEffects = wanted;
    }
    static int ItemHash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    /// <summary>
    /// In this stub, UpdateEquipment only hides hand items while swimming. The game's version also
    /// drains durability from equipped items that wear out over time, such as torches.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems(false, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        ItemDrop.ItemData left = m_leftItem, right = m_rightItem;
        if (!onlyRightHand) { UnequipItem(left, true); m_hiddenLeftItem = left; }
        UnequipItem(right, true); m_hiddenRightItem = right;
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
        return true;
    }
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = m_hiddenLeftItem, right = m_hiddenRightItem;
        if (left == null && right == null) return;
        m_hiddenLeftItem = null; m_hiddenRightItem = null;
        if (left != null && !onlyRightHand) EquipItem(left, true);
        if (right != null) EquipItem(right, true);
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
    }
    // --- item use and pickup ---
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || inventory == null || !inventory.ContainsItem(item)) return;
        GameObject hover = GetHoverObject();
        if (hover != null && !fromInventoryGui && hover.GetComponentInParent<Hoverable>() != null)
        {
            Interactable interactable = hover.GetComponentInParent<Interactable>();
            if (interactable != null && interactable.UseItem(this, item)) { if (m_zanim != null) m_zanim.SetTrigger("interact"); return; }
        }
        if (IsEquipable(item)) { if (IsItemEquiped(item)) UnequipItem(item, true); else EquipItem(item, true); return; }
        if (ConsumeItem(inventory, item)) return;
        if (!fromInventoryGui) Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemType.Consumable) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsTeleporting() || m_inventory == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (m_inventory.ContainsItem(item)) return false;
        if (!m_inventory.CanAddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy(); else Destroy(go);
        if (autoequip && item.m_shared.m_itemType == ItemType.Ammo && m_ammoItem == null) EquipItem(item, true);
        m_pickupEffects.Create(transform.position, Quaternion.identity, null);
        OnPickedUp(item);
        return true;
    }
    protected virtual void OnPickedUp(ItemDrop.ItemData item) {}
    // Drops amount of the item in front of the character as a world item.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || inventory == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, true);
        if (ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation) == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }
    // --- attacks ---
    public override bool InAttack() => m_currentAttack != null;
    /// <summary>
    /// In this stub, StartAttack always passes a draw percentage of 1 to Attack.Start. The game
    /// passes the character's current bow draw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsStaggering() || IsDead() || m_attached) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation) && template.m_attackType != Attack.AttackType.Projectile) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 1f)) return false;
        m_currentAttack = attack; m_currentAttackIsSecondary = secondaryAttack; m_lastCombatTimer = 0f;
        return true;
    }
    public void UpdateAttack(float dt)
    {
        m_timeSinceLastAttack += dt; m_lastCombatTimer += dt;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; m_timeSinceLastAttack = 0f; }
    }
}
