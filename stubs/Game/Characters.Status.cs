// Stand-in for the game's status effects (StatusEffect, SE_Stats, SE_Harpooned, SEMan), Skills and EffectList.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "", m_startMessage = "", m_stopMessage = ""; public Sprite m_icon; public float m_ttl;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    [NonSerialized] public Character m_character; [NonSerialized] public float m_time; [NonSerialized] public GameObject[] m_startEffectInstances = new GameObject[0]; [NonSerialized] public int m_nameHash;
    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public StatusEffect Clone() { NameHash(); return (StatusEffect)MemberwiseClone(); }
    public virtual void Setup(Character character)
    {
        m_character = character; m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        TriggerStartEffects();
    }
    public void TriggerStartEffects() { RemoveStartEffects(); if (m_character != null) m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform); }
    public void RemoveStartEffects()
    {
        foreach (GameObject go in m_startEffectInstances) { if (go == null) continue; ZNetView view = go.GetComponent<ZNetView>(); if (view != null && view.IsValid()) view.Destroy(); else Destroy(go); }
        m_startEffectInstances = new GameObject[0];
    }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop()
    {
        RemoveStartEffects();
        if (m_character == null) return;
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation, null);
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
    }
    public virtual void SetAttacker(Character attacker) {}
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) {}
    public virtual void ResetTime() { m_time = 0f; }
}

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_skillLevel = Skills.SkillType.None, m_skillLevel2 = Skills.SkillType.None; public float m_skillLevelModifier, m_skillLevelModifier2;
    public float m_healthOverTime, m_healthOverTimeDuration, m_addMaxCarryWeight;
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
        if (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill) level += m_skillLevelModifier2;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime != 0f && m_healthOverTimeDuration > 0f && m_time <= m_healthOverTimeDuration && m_character != null)
        { float hp = m_healthOverTime / m_healthOverTimeDuration * dt; if (hp > 0f) m_character.Heal(hp, false); else m_character.SetHealth(m_character.GetHealth() + hp); }
    }
}

public class SE_Harpooned : StatusEffect
{
    public float m_pullForce = 3f, m_forcePower = 2f, m_pullSpeed = 5f, m_smoothDistance = 2f, m_maxLineSlack = 0.3f, m_breakDistance = 4f, m_maxDistance = 30f, m_staminaDrain = 10f, m_staminaDrainInterval = 1f;
    [NonSerialized] public bool m_broken; [NonSerialized] public Character m_attacker; [NonSerialized] public float m_baseDistance = 999999f, m_drainStaminaTimer; [NonSerialized] public LineConnect m_line;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetAttacker(Character attacker)
    {
        m_attacker = attacker; m_time = 0f;
        if (attacker == null || m_character == null) { m_broken = true; return; }
        if (m_character.IsBoss()) { m_broken = true; attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_targettoobig"); return; }
        float distance = Vector3.Distance(attacker.transform.position, m_character.transform.position);
        if (distance > m_maxDistance) { m_broken = true; attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_targettoofar"); return; }
        m_baseDistance = distance;
        attacker.Message(MessageHud.MessageType.Center, m_character.m_name + " $msg_harpoon_harpooned");
        foreach (GameObject go in m_startEffectInstances) { LineConnect line = go != null ? go.GetComponent<LineConnect>() : null; if (line != null) { m_line = line; line.SetPeer(attacker.GetComponent<ZNetView>()); } }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_attacker == null || m_character == null || m_broken) return;
        float distance = Vector3.Distance(m_attacker.transform.position, m_character.transform.position);
        Rigidbody body = m_character.m_body;
        if (body != null && m_character.GetStandingOnShip() == null && !m_character.IsAttached())
        {
            Vector3 toward = m_attacker.transform.position - body.position; float excess = toward.magnitude - m_baseDistance;
            if (excess > 0f)
            {
                Vector3 dir = toward.normalized; float strength = Mathf.Pow(Mathf.Clamp01(excess / Mathf.Max(0.01f, m_smoothDistance)), m_forcePower);
                float along = Vector3.Dot(body.linearVelocity, dir), wanted = m_pullSpeed * strength;
                if (along < wanted) body.linearVelocity += dir * Mathf.Min(wanted - along, m_pullForce * strength);
            }
        }
        if (m_line != null) m_line.SetSlack((1f - Mathf.Clamp01((distance - m_baseDistance / 2f) / Mathf.Max(0.01f, m_baseDistance / 2f))) * m_maxLineSlack);
        if (m_attacker is Player player) { m_drainStaminaTimer += dt; if (m_drainStaminaTimer > m_staminaDrainInterval) { m_drainStaminaTimer = 0f; player.UseStamina(m_staminaDrain); } }
        if (distance - m_baseDistance > m_breakDistance) { m_broken = true; m_attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_linebroke"); }
        if (m_attacker is Player p && !p.HaveStamina(0f)) { m_broken = true; p.Message(MessageHud.MessageType.Center, m_character.m_name + " $msg_harpoon_released"); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDone()
    {
        if (base.IsDone() || m_broken) return true;
        if (m_attacker == null || m_attacker.IsDead() || m_character == null || m_character.IsDead()) return true;
        return m_time > 2f && m_attacker is Humanoid h && h.InAttack();
    }
}

public class SEMan
{
    public Character m_character; public ZNetView m_nview; public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_statusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
    /// <summary>
    /// This stub ignores itemLevel and skillLevel; the game's SEMan hands them to the new effect so
    /// its strength can scale with item quality and skill.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null || m_character == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se); se.Setup(m_character);
        return se;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        if (quiet) se.RemoveStartEffects(); else se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        for (int i = m_statusEffects.Count - 1; i >= 0; i--) { StatusEffect se = m_statusEffects[i]; if (se.IsDone()) { se.Stop(); m_statusEffects.RemoveAt(i); } }
    }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }
    [Serializable] public class SkillDef { public SkillType m_skill = SkillType.Swords; public Sprite m_icon; public string m_description = ""; public float m_increseStep = 1f; }
    public class Skill
    {
        public SkillDef m_info; public float m_level, m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f); m_accumulator = 0f;
            return true;
        }
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }
    public List<SkillDef> m_skills = new List<SkillDef>(); public float m_DeathLowerFactor = 0.05f; public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public void Awake() { if (m_player == null) m_player = GetComponent<Player>(); }
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }
    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        float level = GetSkill(skillType).m_level;
        if (m_player != null && m_player.GetSEMan() != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void OnDeath() { foreach (Skill s in m_skillData.Values) { s.m_level -= s.m_level * m_DeathLowerFactor; s.m_accumulator = 0f; } }
    public void Save(ZPackage pkg) { pkg.Write(2); pkg.Write(m_skillData.Count); foreach (KeyValuePair<SkillType, Skill> kv in m_skillData) { pkg.Write((int)kv.Key); pkg.Write(kv.Value.m_level); pkg.Write(kv.Value.m_accumulator); } }
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt(); m_skillData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { Skill s = GetSkill((SkillType)pkg.ReadInt()); s.m_level = pkg.ReadSingle(); s.m_accumulator = pkg.ReadSingle(); }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab; public bool m_enabled = true; public int m_variant = -1; public bool m_attach, m_follow, m_inheritParentRotation, m_randomRotation, m_scale; public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Transform parent = baseParent; Vector3 pos = basePos;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform)) { Transform child = parent.Find(e.m_childTransform); if (child != null) { parent = child; pos = child.position; } }
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : e.m_inheritParentRotation && parent != null ? parent.rotation : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
