// Stand-in for the game's creature AI (BaseAI, MonsterAI, Tameable), drops, animation sync and equipment visuals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> m_instances = new List<BaseAI>();
    public Character m_character; public ZNetView m_nview; public Rigidbody m_body; public Character m_targetCreature; public bool m_alerted, m_aggravatable;
    public float m_viewRange = 50f, m_timeSinceHurt = 99999f; public Vector3 m_spawnPoint;
    public EffectList m_alertedEffects = new EffectList(), m_idleSound = new EffectList(); public float m_idleSoundInterval = 5f, m_idleSoundChance = 0.5f, m_idleSoundTimer;
    public void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.GetZDO() != null) m_alerted = m_nview.GetZDO().GetBool("alert", false);
    }
    public void OnDestroy() { m_instances.Remove(this); }
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        float dt = Time.fixedDeltaTime; m_timeSinceHurt += dt;
        if (this is MonsterAI monster) monster.UpdateAI(dt); else UpdateIdle(dt);
    }
    protected void UpdateIdle(float dt)
    {
        StopMoving();
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer > m_idleSoundInterval) { m_idleSoundTimer = 0f; if (UnityEngine.Random.value <= m_idleSoundChance) m_idleSound.Create(transform.position, Quaternion.identity, null); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        bool aFriendly = a.IsPlayer() || a.IsTamed() || a.GetFaction() == Character.Faction.PlayerSpawned, bFriendly = b.IsPlayer() || b.IsTamed() || b.GetFaction() == Character.Faction.PlayerSpawned;
        if (aFriendly && bFriendly) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return a.IsTamed() != b.IsTamed() && (a.IsTamed() ? fb : fa) != Character.Faction.AnimalsVeg;
        if (aFriendly || bFriendly) return true;
        if (fa == fb) return false;
        return fa == Character.Faction.Boss || fb == Character.Faction.Boss;
    }
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity, null);
    }
    public bool IsAlerted() => m_alerted;
    public virtual void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; SetAlerted(true); }
    public void MoveTowards(Vector3 dir, bool run) { dir.y = m_character.IsSwimming() || m_character.IsFlying() ? dir.y : 0f; if (dir.sqrMagnitude < 1e-6f) { StopMoving(); return; } m_character.SetMoveDir(dir.normalized); m_character.SetLookDir(dir); m_character.SetRun(run); }
    public void StopMoving() { m_character.SetMoveDir(Vector3.zero); }
    public static Character FindClosestEnemy(Character me, Vector3 point, float maxDistance)
    {
        Character best = null; float bestDistance = maxDistance;
        foreach (Character c in Character.s_characters)
        {
            if (c == null || c == me || c.IsDead() || !IsEnemy(me, c)) continue;
            float d = Vector3.Distance(point, c.transform.position);
            if (d < bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true, m_despawnInDay, m_sleeping; public float m_wakeupRange = 5f, m_minAttackInterval = 2f, m_attackTimer, m_fleeIfLowHealth;
    public EffectList m_wakeupEffects = new EffectList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character.IsDead()) return false;
        if (m_sleeping)
        {
            if (m_timeSinceHurt < 1f || Player.IsPlayerInRange(transform.position, m_wakeupRange)) { m_sleeping = false; m_wakeupEffects.Create(transform.position, Quaternion.identity, null); }
            else { StopMoving(); return true; }
        }
        m_attackTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f)) m_targetCreature = null;
        if (m_targetCreature == null) { Character enemy = FindClosestEnemy(m_character, transform.position, m_viewRange); if (enemy != null && (!enemy.IsPlayer() || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.NoMonsters) == null)) { m_targetCreature = enemy; SetAlerted(true); } }
        if (m_targetCreature == null) { UpdateIdle(dt); return true; }
        Vector3 toward = m_targetCreature.transform.position - transform.position;
        // A creature hurt below its flee share of health turns away from its foe and runs (level, so a swimmer keeps its depth).
        if (m_character.GetHealth() < m_character.GetMaxHealth() * m_fleeIfLowHealth) { MoveTowards(new Vector3(-toward.x, 0f, -toward.z), true); return true; }
        Humanoid humanoid = m_character as Humanoid; ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 2f;
        if (toward.magnitude > range + m_targetCreature.GetRadius()) { MoveTowards(toward, true); return true; }
        StopMoving(); m_character.SetLookDir(toward);
        if (humanoid != null && m_attackTimer <= 0f && humanoid.StartAttack(m_targetCreature, false)) m_attackTimer = m_minAttackInterval;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker == null || attacker == m_character || attacker.IsDead()) return;
        m_targetCreature = attacker; SetAlerted(true);
    }
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_sleeping = false;
        if (attacker != null && m_targetCreature == null && (!attacker.IsPlayer() || !m_character.IsTamed())) SetTarget(attacker);
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character; public ZNetView m_nview;
    /// <summary>
    /// Only caches the two components. The game's Tameable also advances taming through feeding and
    /// switches tamed creatures between following and staying.
    /// </summary>
    public void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale; }
    public Vector3 m_spawnOffset = Vector3.zero; public List<Drop> m_drops = new List<Drop>(); public bool m_dropsEnabled = true; public Character m_character;
    public void Start() { m_character = GetComponent<Character>(); if (m_character != null) m_character.m_onDeath += OnDeath; }
    public void OnDeath() { if (!m_dropsEnabled || m_character == null) return; DropItems(GenerateDropList(), m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset), 0.5f); }
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = Player.GetAllPlayers().Count;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), UnityEngine.Random.Range(0f, dropArea), UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = Object.Instantiate(drop.Key, centerPos + offset, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Rigidbody body = go.GetComponent<Rigidbody>(); if (body != null) body.linearVelocity = Vector3.up * 3f + offset * 2f;
            }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character; public Animator m_animator;
    public void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator; public ZNetView m_nview; public Dictionary<int, bool> m_bools = new Dictionary<int, bool>(); public Dictionary<int, float> m_floats = new Dictionary<int, float>(); public Dictionary<int, int> m_ints = new Dictionary<int, int>(); public List<string> m_triggers = new List<string>();
    public void Awake() { m_animator = GetComponentInChildren<Animator>(); m_nview = GetComponent<ZNetView>(); }
    public static int GetHash(string name) => Animator.StringToHash(name);
    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    /// <summary>
    /// Values reach only the local Animator and these dictionaries. The game's ZSyncAnimation also
    /// writes them to the ZDO, so other clients' animators follow.
    /// </summary>
    public void SetBool(int hash, bool value) { m_bools[hash] = value; if (m_animator != null) m_animator.SetBool(hash, value); }
    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);
    public void SetFloat(int hash, float value) { m_floats[hash] = value; if (m_animator != null) m_animator.SetFloat(hash, value); }
    public void SetInt(string name, int value) => SetInt(GetHash(name), value);
    public void SetInt(int hash, int value) { m_ints[hash] = value; if (m_animator != null) m_animator.SetInteger(hash, value); }
    public void SetTrigger(string name) { if (string.IsNullOrEmpty(name)) return; m_triggers.Add(name); if (m_animator != null) m_animator.SetTrigger(name); }
    public bool GetBool(string name) => GetBool(GetHash(name));
    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool v) && v;
}

public class VisEquipment : MonoBehaviour
{
    [Serializable] public class PlayerModel { public Mesh m_mesh; public Material m_baseMaterial; }
    public SkinnedMeshRenderer m_bodyModel; public ZNetView m_nViewOverride; public Player m_playerComponent; public bool m_isPlayer; public PlayerModel[] m_models = new PlayerModel[0];
    public Transform m_leftHand, m_rightHand, m_backMelee, m_backTool;
    public GameObject m_leftItemInstance, m_rightItemInstance, m_leftBackItemInstance, m_rightBackItemInstance;
    public int m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_beardItem, m_hairItem, m_modelIndex; public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_currentRightItemHash, m_currentLeftItemHash;
    ZDO Data() { ZNetView view = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>(); return view != null && view.IsValid() ? view.GetZDO() : null; }
    void Store(int key, int value) { ZDO z = Data(); if (z != null) z.Set(key, value); }
    public void SetRightItem(int hash) { m_rightItem = hash; Store(ZDOVars.s_rightItem, hash); }
    public void SetLeftItem(int hash) { m_leftItem = hash; Store(ZDOVars.s_leftItem, hash); }
    public void SetChestItem(int hash) { m_chestItem = hash; Store(ZDOVars.s_chestItem, hash); }
    public void SetLegItem(int hash) { m_legItem = hash; Store(ZDOVars.s_legItem, hash); }
    public void SetHelmetItem(int hash) { m_helmetItem = hash; Store(ZDOVars.s_helmetItem, hash); }
    public void SetShoulderItem(int hash) { m_shoulderItem = hash; Store(ZDOVars.s_shoulderItem, hash); }
    public void SetUtilityItem(int hash) { m_utilityItem = hash; Store(ZDOVars.s_utilityItem, hash); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Store("BeardItem".GetStableHashCode(), hash); }
    public void SetHairItem(int hash) { m_hairItem = hash; Store("HairItem".GetStableHashCode(), hash); }
    public void SetModel(int index) { m_modelIndex = index; Store("ModelIndex".GetStableHashCode(), index); if (m_bodyModel != null && index >= 0 && index < m_models.Length && m_models[index] != null) m_bodyModel.sharedMesh = m_models[index].m_mesh; }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; ZDO z = Data(); if (z != null) z.Set("skinColor", color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; ZDO z = Data(); if (z != null) z.Set("hairColor", color); }
    /// <summary>
    /// Only the two hand slots are rebuilt here. The game's VisEquipment also rebuilds armor, back
    /// items, hair and beard from the stored hashes.
    /// </summary>
    public void LateUpdate()
    {
        if (m_rightItem != m_currentRightItemHash) { m_currentRightItemHash = m_rightItem; ReplaceInstance(ref m_rightItemInstance, m_rightItem, m_rightHand); }
        if (m_leftItem != m_currentLeftItemHash) { m_currentLeftItemHash = m_leftItem; ReplaceInstance(ref m_leftItemInstance, m_leftItem, m_leftHand); }
    }
    void ReplaceInstance(ref GameObject instance, int hash, Transform joint)
    {
        if (instance != null) Destroy(instance);
        instance = null;
        if (hash == 0 || joint == null || ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null) return;
        instance = Instantiate(attach.gameObject, joint, false);
        instance.transform.localPosition = attach.localPosition; instance.transform.localRotation = attach.localRotation;
    }
}

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills, HitsTakenEnemies, HitsTakenPlayers, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, TreeTier0, Logs, MineHits, Mines, CreatureTamed, FoodEaten, SkeletonSummons, ArrowsShot, TombstonesOpenedOwn, TombstonesFit, BossKills, BossLastHits, SatOnChair, Count }
