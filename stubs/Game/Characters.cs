// Stand-in for the game's Character class: health, damage, death, motion, water and attach state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public static List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;
    public ZNetView m_nview; public Rigidbody m_body; public CapsuleCollider m_collider; public Animator m_animator; public ZSyncAnimation m_zanim; public BaseAI m_baseAI; public SEMan m_seman; public Transform m_eye;
    public string m_name = ""; public string m_group = ""; public Faction m_faction = Faction.AnimalsVeg; public bool m_boss; public int m_bossOrder; public bool m_dontHideBossHud; public string m_bossEvent = ""; public string m_defeatSetGlobalKey = "";
    public float m_health = 10f; public HitData.DamageModifiers m_damageModifiers; public bool m_tamed; public bool m_flying; public bool m_canSwim = true; public bool m_disableWhileSleeping; public bool m_deathAnimation = true;
    public float m_walkSpeed = 1.6f, m_runSpeed = 4f, m_speed = 2f, m_turnSpeed = 300f, m_runTurnSpeed = 300f, m_acceleration = 1f, m_jumpForce = 8f;
    public float m_swimDepth = 2f, m_swimSpeed = 2f, m_swimTurnSpeed = 100f, m_swimAcceleration = 0.05f, m_flySlowSpeed = 5f, m_flyTurnSpeed = 12f;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList(), m_jumpEffects = new EffectList();
    public Action<float, Character> m_onDamaged; public Action m_onDeath;
    public bool m_isDead; public Vector3 m_currentVel, m_moveDir, m_lookDir = Vector3.forward, m_pushForce; public bool m_run, m_walk, m_groundContact, m_attackHold;
    public int m_level = 1; public HitData m_lastHit; public float m_maxAirAltitude = -10000f; public float m_groundForceTimer, m_jumpTimer = 10f, m_lastGroundTouch;
    public Ship m_standingOnShip; public Collider m_lowestContactCollider; public Rigidbody m_lastGroundBody; public Vector3 m_lastGroundLocal, m_lastGroundPoint; public WaterVolume m_waterVolume; public float m_waterLevel = -10000f, m_liquidLevel = -10000f, m_cashedInLiquidDepth;
    public bool m_attached, m_attachedToShip; public Transform m_attachPoint; public Vector3 m_detachOffset; public string m_attachAnimation = ""; public GameObject m_attachColliderRoot;
    float m_localHealth = -1f, m_localMaxHealth = -1f;
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_collider = GetComponent<CapsuleCollider>(); m_animator = GetComponentInChildren<Animator>(); m_zanim = GetComponent<ZSyncAnimation>(); m_baseAI = GetComponent<BaseAI>();
        m_eye = FindDeep(transform, "EyePos"); m_seman = new SEMan(this, m_nview); m_lookDir = transform.forward; m_maxAirAltitude = transform.position.y;
        RegisterRPCs();
    }
    public void Start() { if (!m_registered) RegisterRPCs(); }
    [NonSerialized] bool m_registered;
    void RegisterRPCs()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_registered = true;
        m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => { HitData hit = new HitData(); hit.Deserialize(pkg); RPC_Damage(sender, hit); });
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        m_nview.Register<float, bool>("RPC_Heal", (sender, hp, showText) => RPC_Heal(sender, hp, showText));
        m_nview.Register<bool>("RPC_SetTamed", (sender, tamed) => RPC_SetTamed(sender, tamed));
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        if (m_nview.IsOwner() && !IsPlayer() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
        OnRegisterRPCs();
    }
    protected virtual void OnRegisterRPCs() {}
    static Transform FindDeep(Transform t, string name) { if (t.name == name) return t; for (int i = 0; i < t.childCount; i++) { Transform r = FindDeep(t.GetChild(i), name); if (r != null) return r; } return null; }
    public void OnDestroy() { s_characters.Remove(this); OnDestroyed(); }
    protected virtual void OnDestroyed() {}
    public void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public void Update() { CustomUpdate(Time.deltaTime); }
    protected virtual void CustomUpdate(float dt) {}
    protected virtual void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateWater();
        if (!m_nview.IsOwner()) return;
        m_seman.Update(dt);
        m_jumpTimer += dt; if (m_groundForceTimer > 0f) m_groundForceTimer -= dt;
        UpdateMotion(dt);
        float y = transform.position.y;
        if (m_groundContact || IsSwimming() || m_attached)
        {
            float fall = m_maxAirAltitude - y;
            if (IsPlayer() && m_groundContact && !IsSwimming() && !m_attached && fall > 4f) { HitData hit = new HitData(); hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f; hit.m_point = transform.position; hit.m_dir = Vector3.up; hit.m_hitType = HitData.HitType.Fall; Damage(hit); }
            m_maxAirAltitude = y;
        }
        else m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        CheckDeath();
    }
    // --- health ---
    public float GetMaxHealth() { ZDO z = m_nview != null ? m_nview.GetZDO() : null; return z != null ? z.GetFloat(ZDOVars.s_maxHealth, m_health) : (m_localMaxHealth >= 0f ? m_localMaxHealth : m_health); }
    public void SetMaxHealth(float health) { ZDO z = m_nview != null ? m_nview.GetZDO() : null; if (z != null) z.Set(ZDOVars.s_maxHealth, health); else m_localMaxHealth = health; if (GetHealth() > health) SetHealth(health); }
    public void SetupMaxHealth() { SetMaxHealth(m_health * Mathf.Max(1, GetLevel())); }
    public float GetHealth() { ZDO z = m_nview != null ? m_nview.GetZDO() : null; return z != null ? z.GetFloat(ZDOVars.s_health, GetMaxHealth()) : (m_localHealth >= 0f ? m_localHealth : GetMaxHealth()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        if (health < 0f) health = 0f;
        ZDO z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null) { m_localHealth = health; return; }
        if (!m_nview.IsOwner()) return;
        z.Set(ZDOVars.s_health, health);
    }
    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }
    public void Heal(float hp, bool showText = true) { if (hp <= 0f) return; if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RPC_Heal", hp, showText); else RPC_Heal(0L, hp, showText); }
    public void RPC_Heal(long sender, float hp, bool showText) { if (IsDead()) return; float before = GetHealth(), max = GetMaxHealth(); if (before <= 0f || before >= max) return; SetHealth(Mathf.Min(before + hp, max)); }
    public virtual bool IsDead() => m_isDead;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { if (level < 1) return; m_level = level; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_level, level); SetupMaxHealth(); }
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    // --- damage, in the order the game runs it ---
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage(); hit.Serialize(pkg);
        m_nview.InvokeRPC("RPC_Damage", pkg);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (IsPlayer() && attacker != null && attacker.IsPlayer() && attacker != this) return;
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        if (m_baseAI != null && attacker != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f) { m_backstabTime = Time.time; hit.ApplyModifier(hit.m_backstabBonus); m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, transform); }
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        ApplyArmor(hit);
        float staggerDamage = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
        m_lastHit = hit;
        ApplyPushback(hit);
        ApplyDamage(hit, true, true, mod);
        if (hit.m_statusEffectHash != 0 && !IsDead()) { StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel); if (se != null && attacker != null) se.SetAttacker(attacker); }
        // Stagger here comes only from a single hit whose stagger damage reaches 40% of max
        // health, whereas the game adds stagger damage up across hits, lets it decay over time,
        // and staggers once the running total passes the threshold.
        if (staggerDamage > 0f && !IsDead() && staggerDamage >= GetMaxHealth() * 0.4f) Stagger(hit.m_dir);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
    }
    public float m_backstabTime = -99999f;
    protected virtual void ApplyArmor(HitData hit) {}
    public void ApplyPushback(HitData hit) { if (hit.m_pushForce <= 0f || m_body == null) return; float mass = Mathf.Max(1f, m_body.mass) * 0.05f; Vector3 f = hit.m_dir; f.y = 0f; m_pushForce += f.normalized * (hit.m_pushForce / Mathf.Max(1f, mass)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (attacker is Player && !IsPlayer() && Game.instance != null) hit.m_damage.Modify(Game.instance.GetDifficultyDamageScaleEnemy(transform.position) * Game.m_playerDamageRate);
        float total = hit.GetTotalDamage();
        if (IsPlayer() && InGodMode()) total = 0f;
        if (total > 0f) SetHealth(GetHealth() - total);
        m_onDamaged?.Invoke(total, attacker);
        if (triggerEffects && total > 2f) { Vector3 dir = hit.m_dir.sqrMagnitude > 0f ? hit.m_dir : Vector3.forward; (mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak ? m_critHitEffects : m_hitEffects).Create(hit.m_point, Quaternion.LookRotation(-dir), transform); }
        CheckDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_isDead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (!IsPlayer() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_RegisterKill", m_name, m_boss ? m_bossOrder : 0);
        m_onDeath?.Invoke();
        OnDied();
    }
    protected virtual void OnDied() { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject); }
    public void Stagger(Vector3 forceDirection) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Stagger", forceDirection); }
    public float m_staggerTimer; public Vector3 m_staggerDir;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerDir = forceDirection; m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
        if (this is Humanoid h && h.m_currentAttack != null) h.m_currentAttack.Stop();
    }
    public bool IsStaggering() => m_staggerTimer > 0f;
    // --- motion ---
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude <= 1e-8f) return; m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public float GetMass() => m_body != null ? m_body.mass : 1f;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public void ForceJump(Vector3 vel, bool effects = true) { if (m_body == null) return; m_body.linearVelocity = vel; m_jumpTimer = 0f; m_groundContact = false; if (effects) m_jumpEffects.Create(transform.position, transform.rotation, transform); if (m_zanim != null) m_zanim.SetTrigger("jump"); }
    public void TimeoutGroundForce(float time) { m_groundForceTimer = time; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPushbackForce(ref Vector3 velocityChange)
    {
        if (m_pushForce == Vector3.zero) return;
        velocityChange += m_pushForce;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, Mathf.Max(1f, m_pushForce.magnitude) * 5f * Time.fixedDeltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        if (m_attached) { m_lastGroundBody = null; UpdateAttached(); return; }
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        UpdateGroundContact();
        bool swimming = IsSwimming(), flying = IsFlying();
        float speed = swimming ? m_swimSpeed : flying ? m_flySlowSpeed : (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed);
        Vector3 move = m_staggerTimer > 0f || IsDead() ? Vector3.zero : m_moveDir;
        if (!swimming && !flying) move.y = 0f;
        Vector3 target = Vector3.ClampMagnitude(move, 1f) * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01((swimming ? m_swimAcceleration : m_acceleration) * 60f * dt));
        Vector3 vel = m_body.linearVelocity, change;
        if (swimming || flying) { m_lastGroundBody = null; change = m_currentVel - vel; if (swimming) { float depth = GetLiquidLevel() - m_swimDepth - transform.position.y; change.y = Mathf.Clamp(depth * 2f, -2f, 2f) * (m_moveDir.y == 0f ? 1f : 0f) + (m_moveDir.y != 0f ? m_currentVel.y - vel.y : -vel.y * 0.5f); } }
        else
        {
            Vector3 carry = Vector3.zero; Rigidbody deck = m_standingOnShip != null && m_groundForceTimer <= 0f ? m_standingOnShip.GetComponent<Rigidbody>() : null; if (deck != null) carry = deck.GetPointVelocity(transform.position);
            // A kinematic body underfoot (a platform moved by MovePosition/MoveRotation) carries him, up and down, as its surface moved under his feet since the last step.
            Rigidbody ground = deck != null || !IsOnGround() ? null : m_groundContact ? m_lowestContactCollider?.attachedRigidbody : m_lastGroundBody;
            if (ground != null && !ground.isKinematic) ground = null;
            if (ground != null && ground == m_lastGroundBody) carry = (ground.transform.TransformPoint(m_lastGroundLocal) - m_lastGroundPoint) / dt;
            m_lastGroundBody = ground; if (ground != null) { m_lastGroundLocal = ground.transform.InverseTransformPoint(transform.position); m_lastGroundPoint = transform.position; }
            change = new Vector3(m_currentVel.x + carry.x - vel.x, ground != null || m_groundContact && vel.y < carry.y ? carry.y - vel.y : 0f, m_currentVel.z + carry.z - vel.z);
        }
        AddPushbackForce(ref change);
        if (!m_body.isKinematic) m_body.linearVelocity = vel + change;
        UpdateRotation(swimming ? m_swimTurnSpeed : flying ? m_flyTurnSpeed : (m_run ? m_runTurnSpeed : m_turnSpeed), dt);
        if (m_zanim != null) { m_zanim.SetFloat("forward_speed", Vector3.Dot(m_body.linearVelocity, transform.forward)); m_zanim.SetBool("inWater", swimming); m_zanim.SetBool("onGround", m_groundContact); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 look = m_lookDir; if (!IsSwimming() && !IsFlying()) look.y = 0f;
        if (look.sqrMagnitude < 1e-6f) return 0f;
        Quaternion target = Quaternion.LookRotation(look.normalized, Vector3.up), from = transform.rotation;
        Quaternion to = IsPlayer() ? target : Quaternion.RotateTowards(from, target, turnSpeed * dt);
        transform.rotation = to; if (m_body != null) m_body.rotation = to;
        return Quaternion.Angle(from, to);
    }
    void UpdateGroundContact()
    {
        m_groundContact = false; m_standingOnShip = null; m_lowestContactCollider = null;
        Vector3 p = transform.position;
        foreach (RaycastHit h in Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 0.65f))
        {
            // A collider that excludes this body's layer makes no contact with it (e.g. hitboxes).
            if (h.collider == null || h.collider.transform.IsChildOf(transform) || (h.collider.excludeLayers & (1 << gameObject.layer)) != 0) continue;
            m_groundContact = true; m_lowestContactCollider = h.collider; m_standingOnShip = h.collider.GetComponentInParent<Ship>(); break;
        }
        if (!m_groundContact && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y <= ground + 0.1f) m_groundContact = true;
        if (m_groundContact) m_lastGroundTouch = 0f; else m_lastGroundTouch += Time.fixedDeltaTime;
    }
    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < 0.2f && m_jumpTimer > 0.2f;
    public Ship GetStandingOnShip() => IsOnGround() ? m_standingOnShip : null;
    // --- water ---
    void UpdateWater() { m_waterLevel = Floating.GetWaterLevel(transform.position, ref m_waterVolume); m_liquidLevel = m_waterLevel; m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y); }
    public void InvalidateCachedLiquidDepth() { m_cashedInLiquidDepth = 0f; UpdateWater(); }
    public float GetLiquidLevel() => m_liquidLevel;
    public bool InLiquidSwimDepth() => m_liquidLevel - transform.position.y > Mathf.Max(0f, m_swimDepth - 0.4f);
    public bool IsSwimming() => m_canSwim && !m_attached && !m_flying && InLiquidSwimDepth();
    public bool IsFlying() => m_flying;
    // --- identity ---
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTamed() { ZDO z = m_nview != null ? m_nview.GetZDO() : null; return z != null ? z.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed; }
    void RPC_SetTamed(long sender, bool tamed) { m_tamed = tamed; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public Faction GetFaction() => m_faction;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public string GetHoverText() => IsTamed() ? GetHoverName() + " ( $hud_tame )" : GetHoverName();
    public virtual bool IsTeleporting() => false;
    public virtual bool InGodMode() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsCrouching() => false;
    public virtual bool InAttack() => false;
    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public Transform GetAttachPoint() => m_attachPoint;
    protected void UpdateAttached()
    {
        if (m_attachPoint == null) { m_attached = false; return; }
        transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation;
        m_body.position = m_attachPoint.position; m_body.rotation = m_attachPoint.rotation;
        Rigidbody carrier = m_attachPoint.GetComponentInParent<Rigidbody>();
        m_body.linearVelocity = carrier != null ? carrier.GetPointVelocity(transform.position) : Vector3.zero; m_body.angularVelocity = Vector3.zero;
        m_maxAirAltitude = transform.position.y;
    }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool forceShow = false) {}
}
