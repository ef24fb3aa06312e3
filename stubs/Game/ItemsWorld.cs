// Stand-in for the game's ships, fish, fishing float, building wear, rope lines and floating objects (plain physics).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public List<Player> m_players = new List<Player>();
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public float m_sailForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_backwardForce = 50f;
    public float m_sailPosition;
    public float m_rudderValue;
    public Speed m_speed;
    public ZNetView m_nview;
    public Rigidbody m_body;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_floatCollider == null) m_floatCollider = GetComponentInChildren<BoxCollider>();
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>();
        if (!s_currentShips.Contains(this)) s_currentShips.Add(this);
    }
    public void OnDestroy() { s_currentShips.Remove(this); }
    public void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateOnboard();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_body == null || m_body.isKinematic) return;
        float target = m_speed switch { Speed.Back => -0.25f, Speed.Slow => 0.25f, Speed.Half => 0.5f, Speed.Full => 1f, _ => 0f };
        m_sailPosition = Mathf.MoveTowards(m_sailPosition, Mathf.Max(0f, target), fixedDeltaTime);
        Vector3 forward = transform.forward, right = transform.right, velocity = m_body.linearVelocity;
        float along = Vector3.Dot(velocity, forward), side = Vector3.Dot(velocity, right);
        // The sail pushes with the fixed wind's share of its force; the water drags the hull forward with the square of its speed, in the
        // share that the water bears of its weight, and sideways in proportion.
        float lift = Mathf.Min(1f, Mathf.Abs(Physics.gravity.y) / (50f * m_force));
        velocity -= forward * (along * Mathf.Abs(along) * m_dampingForward * lift) + right * (side * m_dampingSideway);
        velocity += forward * (m_speed == Speed.Back ? -m_backwardForce * 0.01f * fixedDeltaTime : m_sailPosition * m_sailForceFactor * 0.737f);
        WaterVolume volume = null;
        float depth = Floating.GetWaterLevel(transform.position, ref volume) + m_waterLevelOffset - transform.position.y;
        velocity.y += depth * m_force * 10f * fixedDeltaTime - velocity.y * m_damping;
        m_body.linearVelocity = velocity;
        Vector3 spin = m_body.angularVelocity;
        spin.y += m_rudderValue * m_stearForce * along * fixedDeltaTime;
        m_body.angularVelocity = spin * (1f - m_angularDamping);
    }
    public void UpdateOnboard()
    {
        m_players.Clear();
        if (m_floatCollider == null) return;
        Transform box = m_floatCollider.transform; Vector3 half = m_floatCollider.size * 0.5f, center = m_floatCollider.center;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            Vector3 local = box.InverseTransformPoint(player.transform.position) - center;
            if (Mathf.Abs(local.x) <= half.x + 0.5f && Mathf.Abs(local.z) <= half.z + 0.5f && local.y >= -half.y - 1f && local.y <= half.y + 4f) m_players.Add(player);
        }
    }
    public bool IsPlayerInBoat(Player player) => player != null && m_players.Contains(player);
    public bool IsPlayerInBoat(ZDOID zdoid) => m_players.Any(p => p != null && p.GetZDOID() == zdoid);
    public bool IsPlayerInBoat(long playerID) => m_players.Any(p => p != null && p.GetPlayerID() == playerID);
    public static Ship GetLocalShip()
    {
        Player local = Player.m_localPlayer;
        if (local == null) return null;
        foreach (var ship in s_currentShips) if (ship && ship.IsPlayerInBoat(local)) return ship;
        return null;
    }
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    // Speed steps run Back, Stop, Slow, Half, Full (the enum lists Back after Stop).
    public void Forward() { if (m_speed != Speed.Full) m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed + 1; }
    public void Backward() { if (m_speed != Speed.Back) m_speed = m_speed == Speed.Slow ? Speed.Stop : m_speed == Speed.Stop ? Speed.Back : m_speed - 1; }
    public void Stop() { m_speed = Speed.Stop; }
}

public class ShipControlls : MonoBehaviour
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public ZNetView m_nview;
    public void Awake() { if (m_ship == null) m_ship = GetComponentInParent<Ship>(); m_nview = m_ship != null ? m_ship.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>(); if (m_attachPoint == null) m_attachPoint = transform; }
    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, m_attachPoint.position) < m_maxUseRange;
}

public class Fish : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class BaitSetting { public ItemDrop m_bait; public float m_chance; }
    public static readonly List<Fish> Instances = new List<Fish>();
    public string m_name = "Fish";
    public float m_swimRange = 20f;
    public float m_minDepth = 1f;
    public float m_maxDepth = 4f;
    public float m_speed = 10f;
    public float m_acceleration = 5f;
    public float m_turnRate = 10f;
    public float m_wpDurationMin = 4f;
    public float m_wpDurationMax = 4f;
    public float m_avoidSpeedScale = 2f;
    public float m_avoidRange = 5f;
    public float m_height = 0.2f;
    public float m_escapeMin = 0.5f;
    public float m_escapeMax = 3f;
    public float m_escapeWaitMin = 0.75f;
    public float m_escapeWaitMax = 4f;
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public float m_jumpSpeed = 3f;
    public float m_jumpForwardStrength = 16f;
    public float m_jumpChance = 0.25f;
    public float m_baitRange = 10f;
    public float m_nibbleInterval = 2f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ItemDrop m_itemDrop;
    public FishingFloat m_fishingFloat;
    public FishingFloat m_waypointFF;
    public Vector3 m_spawnPoint;
    public Vector3 m_waypoint;
    public bool m_haveWaypoint;
    public bool m_haveSpawnPoint;
    public bool m_isJumping;
    public bool m_escaping;
    public float m_nextEscapeTime;
    public float m_swimTimer;
    public float m_nextNibble;
    public float m_inWater = -10000f;
    public Vector3 m_velocity;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!Instances.Contains(this)) Instances.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_itemDrop = GetComponent<ItemDrop>();
        m_spawnPoint = transform.position; m_haveSpawnPoint = true;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetVec3("spawnpoint", Vector3.zero) == Vector3.zero) { if (m_nview.IsOwner()) zdo.Set("spawnpoint", m_spawnPoint); }
            else m_spawnPoint = zdo.GetVec3("spawnpoint", m_spawnPoint);
        }
    }
    public void OnDestroy() { Instances.Remove(this); }
    public void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public float GetWaterLevel() { WaterVolume volume = null; m_inWater = Floating.GetWaterLevel(transform.position, ref volume); return m_inWater; }
    public bool IsOutOfWater() => transform.position.y > GetWaterLevel() + m_height;
    public bool IsHooked() => m_fishingFloat != null;
    public bool IsEscaping() => IsHooked() && m_escaping;
    public bool TestBait(ItemDrop.ItemData bait) { string name = bait?.m_dropPrefab ? bait.m_dropPrefab.name : null; return TestBait(name); }
    public bool TestBait(string baitPrefab) => !string.IsNullOrEmpty(baitPrefab) && m_baits.Any(b => b.m_bait != null && b.m_bait.name == baitPrefab && b.m_chance > 0f);
    public void OnHooked(FishingFloat ff)
    {
        m_fishingFloat = ff; m_escaping = false; m_nextEscapeTime = Time.time + UnityEngine.Random.Range(m_escapeWaitMin, m_escapeWaitMax);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_hooked, ff != null ? 1 : 0);
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (IsOutOfWater() ? "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup" : "");
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && !IsHooked() && IsOutOfWater() && Pickup(character);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Pickup(Humanoid character)
    {
        if (character == null) return false;
        // A fish whose pickup item is its own prefab (a reference that Instantiate points at this copy) is picked up itself.
        if (m_pickupItem == null || m_pickupItem == gameObject || m_itemDrop != null && m_pickupItem == m_itemDrop.m_itemData.m_dropPrefab) return character.Pickup(gameObject, false, false);
        ItemDrop drop = m_pickupItem.GetComponent<ItemDrop>();
        if (drop == null) return false;
        var item = drop.m_itemData.Clone(); item.m_dropPrefab = m_pickupItem; item.m_stack = Mathf.Max(1, m_pickupItemStackSize);
        if (!character.GetInventory().CanAddItem(item) || !character.GetInventory().AddItem(item)) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
        return true;
    }
    public void Jump() { if (m_isJumping) return; m_isJumping = true; if (m_body != null) m_body.linearVelocity = Vector3.up * m_jumpSpeed + transform.forward * (m_jumpForwardStrength * 0.1f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_itemDrop != null && m_itemDrop.m_itemData.m_pickedUp) return;
        float water = GetWaterLevel();
        Vector3 position = transform.position;
        if (m_isJumping) { if (position.y <= water) m_isJumping = false; else return; }
        if (IsHooked())
        {
            if (Time.time >= m_nextEscapeTime) { m_escaping = !m_escaping; m_nextEscapeTime = Time.time + (m_escaping ? UnityEngine.Random.Range(m_escapeMin, m_escapeMax) : UnityEngine.Random.Range(m_escapeWaitMin, m_escapeWaitMax)); }
            return;
        }
        FishingFloat bait = m_waypointFF;
        if (bait == null || !bait || bait.GetCatch() != null || Vector3.Distance(bait.transform.position, position) > m_baitRange) bait = FindBaitFloat();
        m_waypointFF = bait;
        if (bait != null) { m_waypoint = bait.transform.position - Vector3.up * m_height; m_haveWaypoint = true; }
        else if (!m_haveWaypoint || (m_swimTimer -= fixedDeltaTime) <= 0f || Vector3.Distance(position, m_waypoint) < 0.5f)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_swimRange;
            m_waypoint = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
            m_waypoint.y = water - UnityEngine.Random.Range(m_minDepth, m_maxDepth);
            m_haveWaypoint = true; m_swimTimer = UnityEngine.Random.Range(m_wpDurationMin, m_wpDurationMax);
        }
        Vector3 toTarget = m_waypoint - position;
        m_velocity = Vector3.MoveTowards(m_velocity, toTarget.normalized * Mathf.Min(m_speed, toTarget.magnitude / Mathf.Max(fixedDeltaTime, 0.0001f)), m_acceleration * fixedDeltaTime);
        Vector3 next = position + m_velocity * fixedDeltaTime;
        next.y = Mathf.Min(next.y, water - m_height);
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = (next - position) / fixedDeltaTime; else transform.position = next;
        if (m_velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(new Vector3(m_velocity.x, 0f, m_velocity.z).sqrMagnitude > 0.0001f ? new Vector3(m_velocity.x, 0f, m_velocity.z) : transform.forward), m_turnRate * fixedDeltaTime * 10f);
        if (bait != null && Vector3.Distance(next, bait.transform.position) < 1f && Time.time >= m_nextNibble)
        {
            m_nextNibble = Time.time + m_nibbleInterval;
            bait.Nibble(this, TestBait(bait.GetBait()));
        }
    }
    public FishingFloat FindBaitFloat()
    {
        FishingFloat best = null; float bestDistance = m_baitRange;
        foreach (var ff in FishingFloat.GetAllInstances())
        {
            if (!ff || ff.GetCatch() != null || !ff.IsInWater()) continue;
            float d = Vector3.Distance(ff.transform.position, transform.position);
            if (d < bestDistance) { best = ff; bestDistance = d; }
        }
        return best;
    }
}

public class FishingFloat : MonoBehaviour, IProjectile
{
    public static readonly List<FishingFloat> m_allInstances = new List<FishingFloat>();
    public float m_maxDistance = 30f;
    public float m_pullLineSpeed = 1f;
    public float m_breakDistance = 4f;
    public float m_nibbleTime;
    public float m_hookWindow = 1.5f;
    public float m_catchDistance = 2f;
    public float m_lineLength;
    public Fish m_nibbler;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public EffectList m_nibbleEffect = new EffectList();
    public static List<FishingFloat> GetAllInstances() => m_allInstances;
    public void Awake()
    {
        if (!m_allInstances.Contains(this)) m_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<ZDOID, bool>("RPC_Nibble", RPC_Nibble);
    }
    public void OnDestroy() { m_allInstances.Remove(this); }
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (owner != null) zdo.Set(ZDOVars.s_rodOwner, owner.GetZDOID().UserID);
        zdo.Set("bait", ammo?.m_dropPrefab ? ammo.m_dropPrefab.name : "");
        if (m_body != null) m_body.linearVelocity = velocity;
        m_lineLength = owner != null ? Vector3.Distance(owner.transform.position, transform.position) : 0f;
    }
    public string GetBait() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("bait", "") : "";
    public bool IsInWater() { WaterVolume volume = null; return transform.position.y <= Floating.GetWaterLevel(transform.position, ref volume) + 0.5f; }
    public Character GetOwner()
    {
        if (m_nview == null || !m_nview.IsValid()) return null;
        long owner = m_nview.GetZDO().GetLong(ZDOVars.s_rodOwner, 0L);
        foreach (Player player in Player.GetAllPlayers()) if (player != null && player.GetZDOID().UserID == owner) return player;
        return null;
    }
    public Fish GetCatch()
    {
        if (m_nview == null || !m_nview.IsValid()) return null;
        ZDOID id = m_nview.GetZDO().GetZDOID("catchID");
        if (id == ZDOID.None) return null;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        return go != null ? go.GetComponent<Fish>() : null;
    }
    public void SetCatch(Fish fish)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("catchID", fish != null && fish.m_nview != null && fish.m_nview.IsValid() ? fish.m_nview.GetZDO().m_uid : ZDOID.None);
        if (fish != null) fish.OnHooked(this);
        m_nibbler = null;
    }
    public static FishingFloat FindFloat(Fish fish) { foreach (var ff in m_allInstances) if (ff && ff.GetCatch() == fish) return ff; return null; }
    public static FishingFloat FindFloat(Character owner) { foreach (var ff in m_allInstances) if (ff && ff.GetOwner() == owner) return ff; return null; }
    public void Nibble(Fish fish, bool correctBait)
    {
        if (m_nview == null || !m_nview.IsValid() || fish == null || fish.m_nview == null || !fish.m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Nibble", fish.m_nview.GetZDO().m_uid, correctBait);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        if (GetCatch() != null || Time.time - m_nibbleTime < 0.5f) return;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fishID) : null;
        Fish fish = go != null ? go.GetComponent<Fish>() : null;
        if (fish == null || !correctBait) return;
        m_nibbleTime = Time.time;
        m_nibbler = fish;
        m_nibbleEffect?.Create(transform.position, Quaternion.identity, transform);
    }
    // The owner's held attack reels: it hooks a fish that nibbled within the hook window, then draws the hooked fish in while it isn't
    // escaping, until it comes within the catch distance and is landed. With nothing hooked it draws the float back in; a float whose
    // hooked fish is gone (landed, picked up, killed) leaves.
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Fish fish = GetCatch();
        Character owner = GetOwner();
        bool reeling = owner != null && owner.m_attackHold;
        if (fish == null)
        {
            if (m_nview.GetZDO().GetZDOID("catchID") != ZDOID.None) m_nview.Destroy();
            else if (reeling && m_nibbler != null && m_nibbler && Time.time - m_nibbleTime <= m_hookWindow) SetCatch(m_nibbler);
            else if (reeling)
            {
                Vector3 back = owner.transform.position - transform.position;
                if (back.magnitude <= m_catchDistance) m_nview.Destroy();
                else if (m_body != null) m_body.linearVelocity = back.normalized * m_pullLineSpeed;
            }
            return;
        }
        Vector3 toOwner = owner != null ? owner.transform.position - fish.transform.position : Vector3.zero;
        if (fish.m_body != null) fish.m_body.linearVelocity = reeling && !fish.IsEscaping() ? toOwner.normalized * m_pullLineSpeed : Vector3.zero;
        transform.position = fish.transform.position;
        if (owner != null && toOwner.magnitude <= m_catchDistance) Catch(fish, owner);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        fish.OnHooked(null);
        if (owner is Humanoid humanoid && !fish.Pickup(humanoid)) fish.transform.position = owner.transform.position + Vector3.up;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
    }
}

/// <summary>
/// This stub has no structural support: pieces lose health only from hits. In the game, pieces also
/// weaken and break when their support is too low.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public ZNetView m_nview;
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allInstances.Contains(this)) s_allInstances.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }
    public void OnDestroy() { s_allInstances.Remove(this); }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetHealth() <= 0f || hit == null) return;
        // The raw total of the hit is used in this stub, whereas the game first applies the
        // piece's damage modifiers.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffect?.Create(transform.position, Quaternion.identity, transform);
        ApplyDamage(damage, hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation, null);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    public void Remove(bool blockDrop = false) { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Destroy(null, blockDrop); }
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}

public class LineConnect : MonoBehaviour
{
    public bool m_centerOfCharacter;
    public string m_childObject = "";
    public bool m_hideIfNoConnection = true;
    public Vector3 m_noConnectionWorldOffset = new Vector3(0f, -1f, 0f);
    public bool m_dynamicThickness = true;
    public float m_minDistance = 6f;
    public float m_maxDistance = 30f;
    public float m_minThickness = 0.2f;
    public float m_maxThickness = 0.8f;
    public string m_netViewPrefix = "";
    public float m_slack = 0.5f;
    public ZNetView m_nview;
    public LineRenderer m_lineRenderer;
    public GameObject m_peer;
    public void Awake() { m_lineRenderer = GetComponent<LineRenderer>(); m_nview = GetComponentInParent<ZNetView>(); }
    public void SetPeer(ZNetView other) { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(m_netViewPrefix + "line_peer", other != null && other.IsValid() ? other.GetZDO().m_uid : ZDOID.None); }
    public void SetSlack(float slack) { m_slack = Mathf.Clamp01(slack); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || m_lineRenderer == null) { if (m_lineRenderer != null) m_lineRenderer.enabled = false; return; }
        ZDOID id = m_nview.GetZDO().GetZDOID(m_netViewPrefix + "line_peer");
        m_peer = id != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        Vector3 start = transform.position, end;
        if (m_peer != null)
        {
            Transform target = m_peer.transform;
            if (!string.IsNullOrEmpty(m_childObject)) target = m_peer.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == m_childObject) ?? target;
            end = target.position;
            if (m_centerOfCharacter && m_peer.GetComponent<Character>() is Character character) end = character.GetCenterPoint();
        }
        else if (m_hideIfNoConnection) { m_lineRenderer.enabled = false; return; }
        else end = start + m_noConnectionWorldOffset;
        m_lineRenderer.enabled = true;
        m_lineRenderer.positionCount = 3;
        m_lineRenderer.SetPosition(0, start);
        m_lineRenderer.SetPosition(1, (start + end) * 0.5f - Vector3.up * (m_slack * 0.25f * Vector3.Distance(start, end)));
        m_lineRenderer.SetPosition(2, end);
        if (m_dynamicThickness) { float t = Mathf.InverseLerp(m_minDistance, m_maxDistance, Vector3.Distance(start, end)); m_lineRenderer.widthMultiplier = Mathf.Lerp(m_maxThickness, m_minThickness, t); }
    }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public bool m_inWater;
    public Rigidbody m_body;
    public Collider m_collider;
    public ZNetView m_nview;
    // The surface of the water volume that holds the point (the world's zones and any other volume, e.g. a realm's sea), else the sea level.
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (!(previousAndOut != null && previousAndOut.m_collider != null && previousAndOut.m_collider.bounds.Contains(p)))
            previousAndOut = WaterVolume.s_instances.FirstOrDefault(v => v != null && v.m_collider != null && v.m_collider.bounds.Contains(p));
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : WorldGenerator.WaterLevel;
    }
    public void Awake() { m_body = GetComponent<Rigidbody>(); m_collider = GetComponentInChildren<Collider>(); m_nview = GetComponent<ZNetView>(); }
    public bool IsInWater() => m_inWater;
    public void FixedUpdate()
    {
        if (m_body == null || m_body.isKinematic || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        WaterVolume volume = null;
        float depth = GetWaterLevel(transform.position, ref volume) + m_waterLevelOffset - transform.position.y;
        m_inWater = depth > -m_forceDistance;
        if (!m_inWater) return;
        Vector3 velocity = m_body.linearVelocity;
        velocity.y += Mathf.Clamp01(depth / m_forceDistance + 0.5f) * m_force * 10f * Time.fixedDeltaTime;
        m_body.linearVelocity = velocity * (1f - m_damping);
    }
}
