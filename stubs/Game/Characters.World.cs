// Stand-in for the game's interaction and world classes: Interactable, Hoverable, Chair, Ladder, Bed, TombStone, EffectArea, Raven, GuidePoint, RandomFlyingBird.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair"; public float m_useDistance = 2f; public Transform m_attachPoint; public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f); public string m_attachAnimation = "attach_chair"; public bool m_inShip;
    public float m_lastSitTime = -10f;
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use") : m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || m_attachPoint == null) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance + 1.5f) return false;
        if (Time.time - m_lastSitTime < 2f) return false;
        Player other = Player.GetClosestPlayer(m_attachPoint.position, 0.1f);
        if (other != null && other != player) { player.Message(MessageHud.MessageType.Center, "$msg_blocked"); return false; }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset, null);
        m_lastSitTime = Time.time;
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Ladder : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_targetPos; public string m_name = "Ladder"; public float m_useDistance = 2f;
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use") : m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPos == null) return false;
        if (Vector3.Distance(character.transform.position, transform.position) > m_useDistance + 2f) return false;
        character.transform.position = m_targetPos.position; character.transform.rotation = m_targetPos.rotation;
        if (character.m_body != null) { character.m_body.position = m_targetPos.position; character.m_body.rotation = m_targetPos.rotation; }
        character.SetLookDir(m_targetPos.forward);
        Physics.SyncTransforms();
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// Bed here implements neither Hoverable nor Interactable and has no sleep or spawn-claim logic,
/// unlike the game's bed, which can be hovered and used to sleep and to set the spawn point.
/// </summary>
public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint; public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;
    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 1f;
    }
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Setup(string ownerName, long ownerUID) { if (m_nview == null || !m_nview.IsValid()) return; m_nview.GetZDO().Set("ownerName", ownerName); m_nview.GetZDO().Set("owner", ownerUID); }
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None; public string m_statusEffect = ""; public Collider m_collider;
    public void Awake() { m_collider = GetComponent<Collider>(); s_allAreas.Add(this); }
    public void OnDestroy() { s_allAreas.Remove(this); }
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            if (area.m_collider == null) area.m_collider = area.GetComponent<Collider>();
            if (area.m_collider != null && (area.m_collider.ClosestPoint(p) - p).magnitude <= radius) return area;
        }
        return null;
    }
}

public class Raven : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true, m_munin, m_isTutorial; public int m_priority; public string m_key = "", m_topic = "", m_label = "", m_text = "";
        [NonSerialized] public bool m_static; [NonSerialized] public GuidePoint m_guidePoint;
    }
    public static List<RavenText> m_tempTexts = new List<RavenText>(), m_staticTexts = new List<RavenText>(); public static Raven m_instance; public static bool m_tutorialsEnabled = true;
    public GameObject m_visual; public string m_name = "Hugin"; public bool m_isMunin;
    public float m_textCullDistance = 20f, m_spawnDistance = 15f, m_despawnDistance = 20f, m_autoTalkDistance = 3f, m_flyInTime = 2f;
    public EffectList m_spawnEffect = new EffectList(), m_despawnEffect = new EffectList();
    public RavenText m_currentText; public bool m_spawned, m_hasTalked; public float m_flyTimer; public string m_lastTalk = "";
    public void Awake() { if (!m_isMunin) m_instance = this; if (m_visual != null) m_visual.SetActive(false); }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    public static bool IsInstantiated() => m_instance != null;
    public static void RegisterStaticText(RavenText text) { if (!m_staticTexts.Contains(text)) m_staticTexts.Add(text); }
    public static void UnregisterStaticText(RavenText text) { m_staticTexts.Remove(text); }
    public bool IsSpawned() => m_spawned;
    public bool IsFlying() => m_flyTimer > 0f;
    // Not landed beside the player: not spawned, or still flying in.
    public bool IsAway() => !m_spawned || IsFlying();
    public void Update()
    {
        if (m_flyTimer > 0f) m_flyTimer -= Time.deltaTime;
        Player player = Player.m_localPlayer;
        if (player == null) { if (m_spawned) Despawn(); return; }
        if (m_spawned)
        {
            RavenText t = m_currentText;
            bool listed = t != null && (m_tempTexts.Contains(t) || m_staticTexts.Contains(t));
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (!listed || t.m_key != "" && player.HaveSeenTutorial(t.m_key) || t.m_isTutorial && !m_tutorialsEnabled || distance > m_despawnDistance && !t.m_static) Despawn();
            else if (!m_hasTalked && !IsFlying() && distance < m_autoTalkDistance) Talk();
            return;
        }
        RavenText best = GetBestText(player);
        if (best != null) Spawn(best, false);
    }
    RavenText GetBestText(Player player)
    {
        RavenText best = null;
        foreach (RavenText t in m_staticTexts) if (Eligible(t, player) && t.m_guidePoint != null && Vector3.Distance(t.m_guidePoint.transform.position, player.transform.position) < m_spawnDistance && (best == null || t.m_priority > best.m_priority)) best = t;
        foreach (RavenText t in m_tempTexts) if (Eligible(t, player) && (best == null || t.m_priority > best.m_priority)) best = t;
        return best;
    }
    bool Eligible(RavenText t, Player player) => t != null && t.m_munin == m_isMunin && (t.m_key == "" || !player.HaveSeenTutorial(t.m_key)) && (m_tutorialsEnabled || !t.m_isTutorial);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Spawn(RavenText text, bool forceTeleport)
    {
        Player player = Player.m_localPlayer;
        if (text == null || player == null) return false;
        Vector3 point = text.m_static && text.m_guidePoint != null ? text.m_guidePoint.transform.position : player.transform.position;
        if (!FindSpawnPoint(point, out Vector3 landPoint, out GameObject landOn)) return false;
        transform.position = landPoint;
        Vector3 face = player.transform.position - landPoint; face.y = 0f; if (face.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(face);
        m_currentText = text; m_spawned = true; m_hasTalked = false; m_flyTimer = forceTeleport ? 0f : m_flyInTime;
        if (m_visual != null) m_visual.SetActive(true);
        m_spawnEffect.Create(landPoint, transform.rotation, null);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(Vector3 point, out Vector3 landPoint, out GameObject landOn)
    {
        landPoint = point; landOn = null;
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 5f, Vector3.down, 20f);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits) { if (h.collider == null || h.collider.GetComponentInParent<Character>() != null) continue; landPoint = h.point; landOn = h.collider.gameObject; return true; }
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground)) { landPoint = new Vector3(point.x, ground, point.z); return true; }
        return false;
    }
    public void Despawn()
    {
        if (!m_spawned) return;
        m_despawnEffect.Create(transform.position, transform.rotation, null);
        m_spawned = false; m_currentText = null; m_hasTalked = false;
        if (m_visual != null) m_visual.SetActive(false);
    }
    /// <summary>
    /// Talk in this stub only stores the label in m_lastTalk and shows nothing, whereas the game's
    /// raven displays its text beside the bird when it talks.
    /// </summary>
    public void Talk() { if (m_currentText == null) return; m_hasTalked = true; m_lastTalk = m_currentText.m_label; }
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact") : m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_currentText == null || !(character is Player player)) return false;
        RavenText text = m_currentText;
        if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Raven, text.m_topic, text.m_text, true);
        if (text.m_key != "") player.SetSeenTutorial(text.m_key);
        if (!text.m_static) m_tempTexts.Remove(text);
        Despawn();
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText(); public GameObject m_ravenPrefab;
    public void Start()
    {
        if (!Raven.IsInstantiated() && m_ravenPrefab != null) Instantiate(m_ravenPrefab, Vector3.zero, Quaternion.identity);
        m_text.m_static = true; m_text.m_guidePoint = this;
        Raven.RegisterStaticText(m_text);
    }
    public void OnDestroy() { Raven.UnregisterStaticText(m_text); }
}

/// <summary>
/// This stub has only fields and no update logic, so the bird never moves or swaps between its
/// flying and landed models, unlike the game's bird, which flies about on its own.
/// </summary>
public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel, m_landedModel; public float m_speed = 10f, m_turnRate = 10f;
}
