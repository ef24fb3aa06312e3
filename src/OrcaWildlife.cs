/*
 * Registers an invisible orca and a pod anchor as networked prefabs, spawns rare pods near players
 * in deep northern water on the server, and grants attack leases through a routed RPC. Register
 * clones the Serpent prefab, hides its visuals and child colliders, retunes its stats and adds the
 * orca components. It also records every loaded character prefab whose name contains "seal" as
 * prey. Update re-registers the RPC whenever the ZRoutedRpc instance changes, then drives a
 * 240-second spawn timer. SpawnPod writes the pod ZDOID, pod key, home, slot and first-attack time
 * onto each member, and ResolvePod and RequestLease later read those values back through the pod
 * ZDO.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterAngling;

/// <summary>Rare deep-north seal-hunting orca pods.</summary>
internal sealed class OrcaWildlife : IDisposable
{
    internal const string Prefab = "BetterAngling_Orca";
    internal const string PodPrefab = "BetterAngling_OrcaPod";
    internal const string LeaseRpc = "BA_OrcaAttackLease";
    /// <summary>
    /// Set by the constructor and cleared by Dispose.
    /// </summary>
    internal static OrcaWildlife Instance;
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ManualLogSource Log;
    /// <summary>
    /// Stable hashes of the seal prefab names, filled by Register. IsSeal compares them with a
    /// ZDO's prefab hash, so every instance of a recorded prefab counts as prey.
    /// </summary>
    internal static readonly HashSet<int> SealPrefabs = new();
    internal static readonly List<string> SealNames = new();
    private readonly Harmony harmony;
    /// <summary>
    /// Maps a pod key to the pod's ZDOID as a fast path for ResolvePod. Entries are rechecked
    /// before use, because the ZDO may be gone or reused.
    /// </summary>
    private static readonly Dictionary<string, ZDOID> podCache = new();
    private ZRoutedRpc rpc;
    /// <summary>
    /// Zero means the spawn timer is not armed yet; see Update.
    /// </summary>
    private float nextSpawn;

    /// <summary>
    /// Harmony patches are applied immediately, while prefab registration waits for the vanilla
    /// prefabs to become available.
    /// </summary>
    internal OrcaWildlife(ConfigFile config, ManualLogSource log)
    {
        Instance = this; Log = log;
        Enabled = config.Bind("Deep North orcas", "Enabled", true, new ConfigDescription("Allow rare seal-hunting pods only in Deep North marine territory.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        OrcaAudio.Configure(config);
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        harmony = new Harmony("lorlatia.valheim.betterangling.orcas");
        foreach (Type type in new[] { typeof(OrcaAIPatch), typeof(OrcaMotionPatch), typeof(OrcaEnemyPatch), typeof(OrcaDeathPatch) })
            harmony.CreateClassProcessor(type).Patch();
    }

    private void Register()
    {
        // Returns early if the orca prefab already exists, so a repeated availability event
        // registers nothing twice.
        if (PrefabManager.Instance.GetPrefab(Prefab)) return;
        SealNames.Clear(); SealPrefabs.Clear();
        // Names containing "(" are skipped, which excludes instances such as "(Clone)" copies.
        foreach (var prefab in Resources.FindObjectsOfTypeAll<GameObject>().Where(p => p != null && p.GetComponent<Character>() && p.GetComponent<ZNetView>() && p.name.IndexOf("seal", StringComparison.OrdinalIgnoreCase) >= 0 && !p.name.Contains("(")))
        {
            // Keeps only the object that PrefabManager resolves under that name, and only the
            // first one of each name.
            if (PrefabManager.Instance.GetPrefab(prefab.name) != prefab || SealNames.Contains(prefab.name)) continue;
            SealNames.Add(prefab.name); SealPrefabs.Add(prefab.name.GetStableHashCode());
        }
        Log.LogInfo("[ORCA PREY] Native seal prefabs: " + string.Join(", ", SealNames));
        var animal = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Serpent");
        animal.transform.localScale = Vector3.one;
        foreach (var renderer in animal.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var lod in animal.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        // The root collider stays enabled and is reshaped below; every child collider is turned
        // off.
        foreach (var col in animal.GetComponentsInChildren<Collider>(true)) if (col.gameObject != animal) col.enabled = false;
        OrcaAudio.Prepare(animal);
        var c = animal.GetComponent<Character>();
        c.m_name = "Northern orca"; c.m_health = 850f; c.m_faction = Character.Faction.SeaMonsters; c.m_group = "BetterAnglingOrcas";
        c.m_boss = false; c.m_bossEvent = ""; c.m_defeatSetGlobalKey = ""; c.m_swimDepth = 1f; c.m_swimSpeed = 6f;
        c.m_deathEffects = new(); c.m_hitEffects = new(); c.m_deathAnimation = false;
        var ai = animal.GetComponent<MonsterAI>(); ai.m_attackPlayerObjects = false; ai.m_aggravatable = true; animal.GetComponent<CharacterDrop>().m_drops = new();
        // Direction 2 lays the capsule along local Z, giving a body 7.8 long with a radius of
        // 1.05.
        var col2 = animal.GetComponent<CapsuleCollider>(); col2.direction = 2; col2.radius = 1.05f; col2.height = 7.8f; col2.center = Vector3.zero; animal.GetComponent<Rigidbody>().mass = 900f;
        var view = animal.GetComponent<ZNetView>(); view.m_persistent = true; view.m_distant = true;
        animal.AddComponent<OrcaCreature>(); animal.AddComponent<OrcaVisual>(); animal.AddComponent<OrcaAudio>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(animal, false));
        var pod = PrefabManager.Instance.CreateEmptyPrefab(PodPrefab, true);
        pod.GetComponent<Renderer>().enabled = false; pod.GetComponent<Collider>().enabled = false;
        var podView = pod.GetComponent<ZNetView>(); podView.m_persistent = true; podView.m_distant = true;
        pod.AddComponent<OrcaPod>(); PrefabManager.Instance.AddPrefab(new CustomPrefab(pod, false));
    }

    /// <summary>
    /// False for a null character, a missing or invalid view, or any prefab not recorded by
    /// Register.
    /// </summary>
    internal static bool IsSeal(Character c) => c && c.m_nview && c.m_nview.IsValid() && SealPrefabs.Contains(c.m_nview.GetZDO().GetPrefab());
    /// <summary>
    /// Lookup order: the member's stored pod ZDOID, accepted if it is a pod and its key matches (or
    /// the member has no key). Then the key cache, verified the same way. Then a scan of every ZDO.
    /// A member without a key can only resolve through its stored id. A scan hit refreshes the
    /// cache and, when this peer owns the member, rewrites the member's stored pod id.
    /// </summary>
    internal static ZDO ResolvePod(ZDO member)
    {
        if (member == null || ZDOMan.instance == null) return null;
        var key = member.GetString("BA_orca_podKey", "");
        var known = ZDOMan.instance.GetZDO(member.GetZDOID("BA_orca_pod"));
        if (known != null && known.GetPrefab() == PodPrefab.GetStableHashCode() && (key.Length == 0 || known.GetString("BA_orca_podKey", "") == key)) return known;
        if (key.Length == 0) return null;
        if (podCache.TryGetValue(key, out var cachedID) && ZDOMan.instance.GetZDO(cachedID) is { } cached && cached.GetPrefab() == PodPrefab.GetStableHashCode() && cached.GetString("BA_orca_podKey", "") == key) return cached;
        var pod = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == PodPrefab.GetStableHashCode() && z.GetString("BA_orca_podKey", "") == key);
        if (pod != null) { podCache[key] = pod.m_uid; if (member.IsOwner()) member.Set("BA_orca_pod", pod.m_uid); }
        return pod;
    }
    /// <summary>
    /// Probes one metre below sea level. It uses DolphinCreature's surface height when that is
    /// above -1000; otherwise it uses the flat level, which is 30 when there is no ZoneSystem.
    /// </summary>
    internal static float Water(Vector3 p) { var level = ZoneSystem.instance?.m_waterLevel ?? 30f; p.y = level - 1f; var detail = DolphinCreature.Water(p); return detail > -1000f ? detail : level; }
    internal static bool Habitat(Vector3 p, float depth = 5f)
    {
        var world = WorldGenerator.instance; if (world == null) return false;
        // water is surface height minus terrain height, i.e. the local water depth.
        var biome = world.GetBiome(p); var water = Water(p) - world.GetHeight(p);
        // The point must pass OrcaRules.Habitat and also have at least depth metres of water.
        return OrcaRules.Habitat(WorldGenerator.IsDeepnorth(p.x, p.z), biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Ocean, water, new Vector2(p.x, p.z).magnitude, p.z) && water >= depth;
    }
    /// <summary>
    /// Samples the horizontal path about every 4 m and tests each sample plus one point margin
    /// metres to either side. Example: a 32 m path gives steps = 8, so 9 samples and 27 Habitat
    /// checks.
    /// </summary>
    internal static bool Corridor(Vector3 from, Vector3 to, float margin = 4f)
    {
        var delta = Vector3.ProjectOnPlane(to - from, Vector3.up);
        var span = Vector3.Cross(Vector3.up, delta.normalized) * margin;
        for (int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 4f)), i = 0; i <= steps; i++)
        {
            var point = Vector3.Lerp(from, to, i / (float)steps);
            if (!Habitat(point) || !Habitat(point + span) || !Habitat(point - span)) return false;
        }
        return true;
    }

    internal void Update()
    {
        if (ZRoutedRpc.instance != null && rpc != ZRoutedRpc.instance) { rpc = ZRoutedRpc.instance; rpc.Register(LeaseRpc, new Action<long, ZDOID, ZDOID, int>(RequestLease)); }
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || !Enabled.Value || MarineEncounters.Instance?.WildlifeEnabled.Value != true) return;
        // The first qualifying call only arms the timer, so the first spawn attempt comes 240 s
        // after spawning becomes possible.
        if (nextSpawn == 0f) { nextSpawn = Time.time + 240f; return; }
        if (Time.time < nextSpawn) return;
        nextSpawn = Time.time + 240f;
        // Sorting by a random key picks a random living player who stands in at least 10 m of
        // water.
        var candidates = Player.GetAllPlayers().Where(a => a && !a.IsDead() && Habitat(a.transform.position, 10f)).OrderBy(_ => UnityEngine.Random.value);
        var target = candidates.FirstOrDefault(); if (!target) return;
        // The integer Range excludes its upper bound, so a pod has 2 or 3 members.
        var count = UnityEngine.Random.Range(2, 4);
        var animals = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Prefab.GetStableHashCode()).ToArray();
        // OrcaRules.Spawn decides from a random roll, the total orca count and the number of orcas
        // within 700 m of the target.
        if (!OrcaRules.Spawn(UnityEngine.Random.value, true, true, true, animals.Length, animals.Count(z => Vector3.Distance(z.GetPosition(), target.transform.position) < 700f), count)) return;
        for (var attempt = 0; attempt < 8; attempt++) {
            // A random direction at a distance of 120–179 m; up to eight points are tried until
            // one pod spawns.
            var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(120, 180);
            var point = target.transform.position + new Vector3(ring.x, 0, ring.y);
            if (!Habitat(point, 12f)) continue; var roll = UnityEngine.Random.value;
            // Level roll: below 0.02 gives level 3, 0.02–0.14 gives level 2, and the remaining 86%
            // gives level 1.
            if (SpawnPod(point, count, roll < .02f ? 3 : roll < .14f ? 2 : 1).Length > 0) break;
        }
    }

    /// <summary>
    /// Returns an empty array when it rejects the request, which lets Update try another point.
    /// </summary>
    internal static OrcaCreature[] SpawnPod(Vector3 point, int count, int level)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || count < 1 || count > 3 || !Habitat(point, 8f)) return Array.Empty<OrcaCreature>();
        // Members sit in a staggered row 12 m apart on X and 7 m further back on Z per slot. For
        // count 3 the offsets are (-12,0), (0,-7) and (12,-14).
        var points = Enumerable.Range(0, count).Select(i => point + new Vector3((i - (count - 1) * .5f) * 12, 0, -i * 7)).ToArray();
        // Every member needs a clear 32 m corridor toward +Z.
        if (points.Any(p => !Corridor(p, p + Vector3.forward * 32))) return Array.Empty<OrcaCreature>();
        // Caps the world at 12 orcas, counting the new ones.
        if (ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == Prefab.GetStableHashCode()) + count > 12) return Array.Empty<OrcaCreature>();
        point.y = Water(point) - 2f; var pod = Object.Instantiate(PrefabManager.Instance.GetPrefab(PodPrefab), point, Quaternion.identity).GetComponent<ZNetView>();
        var list = new List<OrcaCreature>(); var key = Guid.NewGuid().ToString("N"); pod.GetZDO().Set("BA_orca_podKey", key);
        for (var i = 0; i < count; i++) {
            var p = points[i]; p.y = Water(p) - 1f; var animal = Object.Instantiate(PrefabManager.Instance.GetPrefab(Prefab), p, Quaternion.identity).GetComponent<OrcaCreature>();
            animal.Data.Set("BA_orca_pod", pod.GetZDO().m_uid); animal.Data.Set("BA_orca_podKey", key); animal.Data.Set("BA_orca_home", point); animal.Data.Set("BA_orca_slot", i);
            // Staggers first attacks: slot i may attack (i+1)×10,000,000 Stamp units after
            // spawning.
            animal.Data.Set("BA_orca_nextAttack", OrcaCreature.Stamp + 10000000L * (i + 1)); animal.Character.SetLevel(Mathf.Clamp(level, 1, 3)); list.Add(animal);
        }
        return list.ToArray();
    }
    /// <summary>
    /// Server handler for a lease request. The sender must own the orca's ZDO, both objects must be
    /// loaded, and the target must be valid and within 30 m of a living orca. The pod lease must
    /// have expired, the orca's cooldown must have passed, and an ice grab must be reachable.
    /// </summary>
    internal void RequestLease(long sender, ZDOID animal, ZDOID target, int kind)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || kind < 0 || kind > 3) return;
        var data = ZDOMan.instance.GetZDO(animal); if (data == null || data.GetPrefab() != Prefab.GetStableHashCode() || data.GetOwner() != sender) return;
        var creature = ZNetScene.instance.FindInstance(animal)?.GetComponent<OrcaCreature>(); var victim = ZNetScene.instance.FindInstance(target);
        if (!creature || !creature.ValidTarget(victim) || creature.DyingAge >= 0f || Vector3.Distance(creature.transform.position, victim.transform.position) > 30f) return;
        var pod = ResolvePod(data); if (pod == null || pod.GetPrefab() != PodPrefab.GetStableHashCode() || OrcaCreature.Stamp < pod.GetLong("BA_orca_leaseUntil", 0)) return;
        if (OrcaCreature.Stamp < data.GetLong("BA_orca_nextAttack", 0)) return;
        if (kind == (int)OrcaAttack.IceGrab && !OrcaIceHunt.Reachable(creature, victim.GetComponent<Character>(), out _)) return;
        // The server takes ownership of the pod ZDO before writing the lease fields.
        pod.SetOwner(ZDOMan.GetSessionID());
        // A seal target is recorded as the pod's hunted seal for 25×10,000,000 Stamp units.
        var seal = IsSeal(victim.GetComponent<Character>()); if (seal) { pod.Set("BA_orca_huntedSeal", target); pod.Set("BA_orca_huntUntil", OrcaCreature.Stamp + 25L * 10000000L); }
        // Lease length is OrcaRules.Duration plus 0.25 for seals or 2 otherwise, scaled by
        // 10,000,000. Example: a duration of 3 against a seal gives 32,500,000.
        pod.Set("BA_orca_lease", animal); pod.Set("BA_orca_leaseTarget", target); pod.Set("BA_orca_leaseKind", kind); pod.Set("BA_orca_leaseStart", OrcaCreature.Stamp); pod.Set("BA_orca_leaseUntil", OrcaCreature.Stamp + (long)((OrcaRules.Duration((OrcaAttack)kind) + (seal ? .25 : 2)) * 10000000));
    }
    /// <summary>
    /// Undoes the constructor and Update: unhooks the event, removes patches, drops the RPC
    /// handler, frees audio and empties the cache.
    /// </summary>
    public void Dispose() { PrefabManager.OnVanillaPrefabsAvailable -= Register; harmony.UnpatchSelf(); if (rpc != null) rpc.m_functions.Remove(LeaseRpc.GetStableHashCode()); OrcaAudio.DisposeClips(); podCache.Clear(); Instance = null; }
}
