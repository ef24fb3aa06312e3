// Stand-in for the game's combat classes: HitData and its damage types, Attack, Projectile and the hit interfaces.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
public interface IDestructible { void Damage(HitData hit); DestructibleType GetDestructibleType(); }
public interface IHitProjectile { bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal); }
public interface IProjectile { void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo); }

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [Flags] public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024, Physical = 31, Elemental = 448 }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public void Add(DamageTypes other, int multiplier = 1) { m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; }
        public DamageTypes Clone() => this;
    }
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifier GetModifier(DamageType type)
        {
            switch (type) { case DamageType.Blunt: return m_blunt; case DamageType.Slash: return m_slash; case DamageType.Pierce: return m_pierce; case DamageType.Chop: return m_chop; case DamageType.Pickaxe: return m_pickaxe; case DamageType.Fire: return m_fire; case DamageType.Frost: return m_frost; case DamageType.Lightning: return m_lightning; case DamageType.Poison: return m_poison; case DamageType.Spirit: return m_spirit; default: return DamageModifier.Normal; }
        }
        public DamageModifiers Clone() => this;
    }
    public static float ModifierFactor(DamageModifier mod)
    {
        switch (mod) { case DamageModifier.Resistant: return 0.5f; case DamageModifier.VeryResistant: return 0.25f; case DamageModifier.SlightlyResistant: return 0.75f; case DamageModifier.Weak: return 1.5f; case DamageModifier.VeryWeak: return 2f; case DamageModifier.SlightlyWeak: return 1.25f; case DamageModifier.Immune: case DamageModifier.Ignore: return 0f; default: return 1f; }
    }
    public DamageTypes m_damage; public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP; public short m_toolTier; public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero, m_dir = Vector3.zero; public int m_statusEffectHash; public ZDOID m_attacker = ZDOID.None; public Skills.SkillType m_skill; public float m_skillRaiseAmount = 1f, m_skillLevel, m_healthReturn, m_radius;
    public short m_itemLevel; public byte m_itemWorldLevel; public HitType m_hitType;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier significant = DamageModifier.Normal; float largest = 0f;
        void One(ref float value, DamageType type) { if (value <= 0f) return; DamageModifier mod = modifiers.GetModifier(type); if (value > largest) { largest = value; significant = mod; } value *= ModifierFactor(mod); }
        One(ref m_damage.m_blunt, DamageType.Blunt); One(ref m_damage.m_slash, DamageType.Slash); One(ref m_damage.m_pierce, DamageType.Pierce); One(ref m_damage.m_chop, DamageType.Chop); One(ref m_damage.m_pickaxe, DamageType.Pickaxe);
        One(ref m_damage.m_fire, DamageType.Fire); One(ref m_damage.m_frost, DamageType.Frost); One(ref m_damage.m_lightning, DamageType.Lightning); One(ref m_damage.m_poison, DamageType.Poison); One(ref m_damage.m_spirit, DamageType.Spirit);
        significantModifier = significant;
    }
    public static float ApplyArmor(float damage, float armor) { if (damage <= 0f || armor <= 0f) return damage; return armor < damage / 2f ? damage - armor : damage * damage / (4f * armor); }
    public void ApplyArmor(float armor)
    {
        m_damage.m_blunt = ApplyArmor(m_damage.m_blunt, armor); m_damage.m_slash = ApplyArmor(m_damage.m_slash, armor); m_damage.m_pierce = ApplyArmor(m_damage.m_pierce, armor); m_damage.m_fire = ApplyArmor(m_damage.m_fire, armor);
        m_damage.m_frost = ApplyArmor(m_damage.m_frost, armor); m_damage.m_lightning = ApplyArmor(m_damage.m_lightning, armor); m_damage.m_poison = ApplyArmor(m_damage.m_poison, armor); m_damage.m_spirit = ApplyArmor(m_damage.m_spirit, armor);
    }
    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(f);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier); pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker); pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write(m_skillLevel); pkg.Write((int)m_itemLevel); pkg.Write((int)m_itemWorldLevel); pkg.Write((int)m_hitType); pkg.Write(m_healthReturn); pkg.Write(m_radius);
    }
    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle();
        m_itemLevel = (short)pkg.ReadInt(); m_itemWorldLevel = (byte)pkg.ReadInt(); m_hitType = (HitType)pkg.ReadInt(); m_healthReturn = pkg.ReadSingle(); m_radius = pkg.ReadSingle();
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType; public string m_attackAnimation = ""; public int m_attackChainLevels; public bool m_consumeItem; public float m_attackStamina = 20f, m_damageMultiplier = 1f, m_raiseSkillAmount = 1f;
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth, m_maxYAngle, m_attackHitNoise, m_hitTime = 0.3f, m_duration = 0.7f;
    public GameObject m_attackProjectile; public float m_projectileVel = 10f, m_projectileAccuracy = 10f; public int m_projectiles = 1;
    public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList();
    [NonSerialized] public Humanoid m_character; [NonSerialized] public ItemDrop.ItemData m_weapon, m_ammoItem, m_lastUsedAmmo; [NonSerialized] public Rigidbody m_body; [NonSerialized] public ZSyncAnimation m_zanim; [NonSerialized] public VisEquipment m_visEquipment; [NonSerialized] public CharacterAnimEvent m_animEvent;
    [NonSerialized] public float m_time; [NonSerialized] public bool m_attackDone, m_triggered;
    public Attack Clone() => (Attack)MemberwiseClone();
    /// <summary>
    /// In this stub, Start ignores previousAttack, timeSinceLastAttack and attackDrawPercentage, so
    /// attacks never chain and bow draw never scales the shot. The game's Attack.Start uses these
    /// values for chain levels and for the strength of drawn projectile shots.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_body = body; m_zanim = zanim; m_animEvent = animEvent; m_visEquipment = visEquipment; m_weapon = weapon; m_time = 0f; m_attackDone = m_triggered = false;
        if (m_attackType == AttackType.None) return false;
        if (m_attackProjectile != null && m_attackProjectile.GetComponent<FishingFloat>() != null && FishingFloat.FindFloat(character) != null) return false; // the line is out: the attack reels it
        Player player = character as Player;
        if (player != null && m_attackStamina > 0f && !player.HaveStamina(m_attackStamina + 0.1f)) { player.Message(MessageHud.MessageType.Center, "$msg_nostamina"); return false; }
        if (!HaveAmmo(character, weapon)) { character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType); return false; }
        EquipAmmoItem(character, weapon);
        if (player != null) player.UseStamina(m_attackStamina);
        if (m_zanim != null && m_attackAnimation != "") m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }
    /// <summary>
    /// Here the hit fires on a fixed timer once m_time reaches m_hitTime, and the attack ends at
    /// m_duration. In the game, the attack trigger comes from the character's animation event and
    /// not from a timer.
    /// </summary>
    public void Update(float dt)
    {
        if (m_attackDone) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_hitTime) { m_triggered = true; OnAttackTrigger(); }
        if (m_time >= m_duration) m_attackDone = true;
    }
    public bool IsDone() => m_attackDone;
    public void Stop() { m_attackDone = true; }
    public void OnAttackTrigger()
    {
        if (!UseAmmo(out m_lastUsedAmmo)) return;
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) ProjectileAttackTriggered(); else DoMeleeAttack();
        if (m_consumeItem && m_character.GetInventory().ContainsItem(m_weapon))
        {
            if (m_weapon.m_stack <= 1 && m_character.IsItemEquiped(m_weapon)) m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon, 1);
        }
    }
    static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && ammo != weapon && ammo.m_shared.m_ammoType == type && character.GetInventory().ContainsItem(ammo)) return ammo;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems()) if (item != weapon && item.m_shared.m_ammoType == type) return item;
        return null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) => weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        if (ammo == character.GetAmmoItem()) return true;
        return ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || character.EquipItem(ammo, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) { m_character.Message(MessageHud.MessageType.Center, "$msg_outof " + m_weapon.m_shared.m_ammoType); return false; }
        ammoItem = ammo; m_ammoItem = ammo;
        if (ammo.m_stack <= 1 && m_character.IsItemEquiped(ammo)) m_character.UnequipItem(ammo, false);
        m_character.GetInventory().RemoveItem(ammo, 1);
        return true;
    }
    public Transform GetAttackOrigin() => m_visEquipment != null && m_visEquipment.m_rightHand != null && m_attackType == AttackType.Projectile ? m_visEquipment.m_rightHand : m_character.transform;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        Vector3 forward = m_character.transform.forward; forward.y = 0f; forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        float pitch = Mathf.Asin(Mathf.Clamp(m_character.GetLookDir().normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -m_maxYAngle, m_maxYAngle) * Mathf.Deg2Rad;
        attackDir = (forward * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)).normalized;
    }
    public HitData.DamageTypes GetDamage()
    {
        HitData.DamageTypes d = m_weapon.m_shared.m_damages;
        d.Add(m_weapon.m_shared.m_damagesPerLevel, Mathf.Max(0, m_weapon.m_quality - 1));
        if (m_lastUsedAmmo != null && m_lastUsedAmmo != m_weapon) d.Add(m_lastUsedAmmo.m_shared.m_damages, 1);
        d.Modify(m_damageMultiplier);
        return d;
    }
    HitData MakeHit(Vector3 point, Vector3 dir) { HitData hit = new HitData { m_damage = GetDamage(), m_point = point, m_dir = dir, m_skill = m_weapon.m_shared.m_skillType, m_blockable = true, m_dodgeable = true, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit, m_skillRaiseAmount = m_raiseSkillAmount }; hit.SetAttacker(m_character); return hit; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform origin, out Vector3 dir);
        Vector3 start = origin.position + Vector3.up * m_attackHeight + m_character.transform.right * m_attackOffset;
        float radius = Mathf.Max(0.05f, m_attackRayWidth);
        HashSet<GameObject> done = new HashSet<GameObject>(); bool hitCreature = false;
        foreach (RaycastHit h in Physics.SphereCastAll(start, radius, dir, Mathf.Max(0f, m_attackRange - radius)))
        {
            if (h.collider == null) continue;
            GameObject go = Projectile.FindHitObject(h.collider);
            if (go == null || go == m_character.gameObject || !done.Add(go)) continue;
            IDestructible target = go.GetComponent<IDestructible>();
            if (target == null) continue;
            Vector3 point = h.distance <= 0f ? h.collider.ClosestPoint(start) : h.point;
            target.Damage(MakeHit(point, dir));
            m_hitEffect.Create(point, Quaternion.identity, null);
            if (target is Character) hitCreature = true;
        }
        if (hitCreature && m_character is Player p) p.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }
    public void ProjectileAttackTriggered()
    {
        GameObject prefab = m_lastUsedAmmo != null && m_lastUsedAmmo.m_shared.m_attack != null && m_lastUsedAmmo.m_shared.m_attack.m_attackProjectile != null ? m_lastUsedAmmo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        Vector3 dir = m_character.GetLookDir().normalized; if (dir == Vector3.zero) dir = m_character.transform.forward;
        Vector3 spawn = GetAttackOrigin().position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackRange + m_character.transform.right * m_attackOffset;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = Object.Instantiate(prefab, spawn, Quaternion.LookRotation(dir));
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, MakeHit(spawn, dir), m_weapon, m_lastUsedAmmo);
        }
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity, m_rayRadius, m_ttl = 4f, m_hitNoise = 50f, m_attackForce; public bool m_canHitWater, m_respawnItemOnHit = true, m_stayAfterHitStatic; public string m_statusEffect = "";
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList(); public GameObject m_spawnOnHit; public HitData.DamageTypes m_damage; public Skills.SkillType m_skill; public bool m_blockable = true, m_dodgeable = true;
    public ZNetView m_nview; public Character m_owner; public Vector3 m_vel; public ItemDrop.ItemData m_weapon, m_ammo, m_spawnItem; public HitData m_originalHitData; public bool m_didHit;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo; m_originalHitData = hitData;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null) { m_damage = hitData.m_damage; m_attackForce = hitData.m_pushForce; m_skill = hitData.m_skill; m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; }
        if (m_respawnItemOnHit && item != null) { m_spawnItem = item.Clone(); m_spawnItem.m_stack = 1; m_spawnItem.m_equipped = false; }
        if (m_vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(m_vel);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        if (collider.GetComponent<IDestructible>() != null) return collider.gameObject;
        if (collider.attachedRigidbody != null) return collider.attachedRigidbody.gameObject;
        IDestructible parent = collider.GetComponentInParent<IDestructible>();
        return parent is Component c ? c.gameObject : collider.gameObject;
    }
    public void FixedUpdate()
    {
        if (m_didHit || m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime; Vector3 pos = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 step = m_vel * dt; float length = step.magnitude;
        if (length > 0f)
        {
            RaycastHit[] hits = m_rayRadius > 0f ? Physics.SphereCastAll(pos, m_rayRadius, step / length, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(pos, step / length, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                GameObject go = FindHitObject(h.collider);
                if (m_owner != null && go == m_owner.gameObject) continue;
                OnHit(h.collider, h.point, false, h.normal); return;
            }
            if (m_canHitWater) { WaterVolume water = null; float level = Floating.GetWaterLevel(pos + step, ref water); if (water != null && pos.y + step.y < level) { OnHit(null, new Vector3(pos.x + step.x, level, pos.z + step.z), true, Vector3.up); return; } }
        }
        transform.position = pos + step;
        if (m_vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(m_vel);
        m_ttl -= dt; if (m_ttl <= 0f) Remove();
    }
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        GameObject go = FindHitObject(collider);
        IHitProjectile hook = collider != null ? collider.GetComponentInParent<IHitProjectile>() : null;
        bool proceed = hook == null || hook.OnProjectileHit(m_owner, m_weapon, this, collider, hitPoint, water, normal);
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (proceed && target != null)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_pushForce = m_attackForce, m_skill = m_skill, m_ranged = true, m_blockable = m_blockable, m_dodgeable = m_dodgeable, m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit, m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode() };
            hit.SetAttacker(m_owner); target.Damage(hit);
            if (target is Character && m_owner is Player p) p.RaiseSkill(m_skill, 1f);
        }
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity, null);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_respawnItemOnHit && m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 0, hitPoint - m_vel.normalized * 0.25f, transform.rotation);
        if (m_stayAfterHitStatic && target == null && !water) { transform.position = hitPoint; return; }
        Remove();
    }
    void Remove() { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject); }
}
