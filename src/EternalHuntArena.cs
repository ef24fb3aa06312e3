/*
 * Builds and runs a private test sea high above the world, where a tagged hull and a boss are
 * kept, moved and protected while a hunt is in its arena stage. The arena class makes the local
 * dock and water, and its static helpers let the server tag a vessel, park it at ShipPoint and
 * later send it home or delete it. The combat helpers find tagged ships and bosses by their
 * 32-character hunt id and advance the boss through phases 1–3 at health floors. The Harmony
 * patches keep those actors server-owned and loaded, freeze tagged hulls, stop the boss from dying
 * or dropping below its floor, and turn a lethal Pequod hit into a recorded wreck. Hunt state is
 * read and changed only through EternalHunt.Instance.State.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BetterAngling
{
    [HarmonyPatch(typeof(PlayerProfile), "Save")]
    static class HuntProfileSavePatch
    {
        /// <summary>
        /// The postfix records a result only while Save has armed watching, so profile saves made
        /// at other times are ignored.
        /// </summary>
        static bool watching, observed, succeeded;
        static PlayerProfile expected;
        /// <summary>
        /// Runs after every PlayerProfile.Save call; it keeps the result only when the saved
        /// profile is the exact object Save captured.
        /// </summary>
        static void Postfix(PlayerProfile __instance, bool __result)
        {
            if (!watching || !ReferenceEquals(__instance, expected)) return;
            observed = true;
            succeeded = __result;
        }
        /// <summary>
        /// Saves the current character and throws IOException unless the patched Save reported
        /// success for that same profile, so a caller's step is abandoned when the checkpoint
        /// fails.
        /// </summary>
        internal static void Save()
        {
            watching = true;
            // Both flags are cleared first, so a result left over from an earlier call cannot
            // count as this save's success.
            observed = succeeded = false;
            expected = Game.instance.GetPlayerProfile();
            try
            {
                Game.instance.SavePlayerProfile(true, false);
                if (!observed || !succeeded)
                    throw new IOException("Character checkpoint could not be saved; passage will not advance.");
            }
            finally
            {
                // Disarming in finally means a save that throws still leaves the postfix inert
                // afterwards.
                watching = false;
                expected = null;
            }
        }
    }
    sealed class HuntCrew
    {
        public string Key;
        public bool Prepared;
        public bool Arrived;
        public bool Returned;
        public bool Taken;
    }

    sealed class HuntRecord
    {
        public string Id;
        public HuntPhase Phase;
        public long BeganUtc;
        public HuntCombat Combat;
        public HuntBoardingProgress Boarding;
        public HuntFinale Finale;
        public bool Pequod;
        public bool Wrecked;
        public float ShipX, ShipY, ShipZ, ShipYaw;
        public string Reason = "";
        public long SourceUser;
        public uint SourceId;
        public List<HuntCrew> Crew = new List<HuntCrew>();
    }
    sealed class HuntLedger
    {
        /// <summary>
        /// Defaults to 4 for a new ledger; a deserialized ledger carries whatever value was stored.
        /// </summary>
        public int Schema = 4;
        public long World, Revision;
        public List<HuntRecord> Hunts = new List<HuntRecord>();
        public List<HuntSite> Sites = new List<HuntSite>();
        public List<HuntVoyage> Voyages = new List<HuntVoyage>();
        public List<HuntSailor> Sailors = new List<HuntSailor>();
    }
    /// <summary>Private transit volume used as a pass-through test locale.</summary>
    sealed class EternalHuntArena
    {
        internal const string ShipTag = "BA_eternal_ship";
        internal const string SourceTag = "BA_eternal_pequod_origin";
        /// <summary>
        /// Far above normal terrain; other code treats a y above 1000 as being in this arena.
        /// </summary>
        internal static readonly Vector3 Center = new Vector3(2048f, 7000f, 2048f);
        GameObject root;
        GameObject arrivalDock;
        Material material, waterMaterial;
        Mesh mesh;

        /// <summary>
        /// Seats fill rows of four across x and step back in z each row; seat 5 gives x = (1 - 1.5)
        /// * 1.5 = -0.75, y 4.7 and z = 1 * 1.5 - 6 = -4.5.
        /// </summary>
        internal static Vector3 Arrival(int seat) => Center + new Vector3((seat % 4 - 1.5f) * 1.5f, 4.7f, (seat / 4) * 1.5f - 6f);
        internal static Vector3 ShipPoint => Center + Vector3.right * 13f;
        internal void ShowArrival(bool visible)
        {
            // The Pequod dock is an invisible collider with no Renderer, so for it this does
            // nothing.
            if (arrivalDock != null && arrivalDock.TryGetComponent<Renderer>(out var shell)) shell.enabled = visible;
        }
        /// <summary>
        /// Places the player on the deck of the hunt's ship; fails until that ship is loaded, has a
        /// PequodVisual with a Canvas and sits within 2 units of ShipPoint.
        /// </summary>
        internal bool Embark(Player sailor, string huntId, int seat)
        {
            Ship vessel = EternalHuntCombat.Ship(huntId);
            if (vessel == null || vessel.GetComponent<PequodVisual>()?.Canvas == null || Vector3.Distance(vessel.transform.position, ShipPoint) > 2f) return false;
            // Same four-per-row seat layout as Arrival, scaled to the deck: 0.84 apart across, 1.8
            // per row, starting 6.2 toward the stern.
            var offset = new Vector3((seat % 4 - 1.5f) * 0.84f, 1.65f, -6.2f + (seat / 4) * 1.8f);
            MobySession.MovePlayer(sailor, vessel.transform.TransformPoint(offset), vessel.transform.rotation);
            // After the first successful boarding the dock is no longer needed, so it is disabled
            // right away and then destroyed.
            if (arrivalDock != null) { arrivalDock.SetActive(false); Object.Destroy(arrivalDock); arrivalDock = null; }
            return true;
        }
        /// <summary>
        /// Builds the dock and a private water body under root; does nothing while root exists, so
        /// Cleanup must run before it can be rebuilt.
        /// </summary>
        internal void Build(bool pequod)
        {
            if (root != null) return;
            // Only a low-lying water volume is taken, so a volume this method created at Center
            // can never be the material source.
            var water = WaterVolume.Instances.FirstOrDefault(w => w != null && w.m_waterSurface != null && w.transform.position.y < 1000f);
            // Throwing leaves root null, so a later call can try again once the world's water
            // exists.
            if (water == null) throw new InvalidOperationException("Waiting for native water before opening the test passage.");
            root = new GameObject("Eternal Hunt — shared travel test");
            root.transform.position = Center;
            // The Pequod variant is only a collider the crew stands on; otherwise a visible cube
            // with a wood-coloured material is used.
            arrivalDock = pequod ? new GameObject("Arrival support", typeof(BoxCollider)) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            arrivalDock.name = "Temporary crew arrival dock";
            arrivalDock.transform.SetParent(root.transform, false);
            arrivalDock.transform.localPosition = new Vector3(0f, 3f, 0f);
            arrivalDock.transform.localScale = new Vector3(8f, 1f, 30f);
            if (!pequod)
            {
                material = MobyArenaVisual.Surface(new Color(.22f, .14f, .085f));
                arrivalDock.GetComponent<Renderer>().sharedMaterial = material;
            }
            var volume = new GameObject("Trial water", typeof(BoxCollider));
            volume.transform.SetParent(root.transform, false);
            volume.layer = LayerMask.NameToLayer("WaterVolume");
            var box = volume.GetComponent<BoxCollider>();
            // The 150-unit-tall trigger is centered 60 units down, so it spans 135 below to 15
            // above the surface quad at local y 0.
            box.isTrigger = true; box.size = new Vector3(500f, 150f, 500f); box.center = Vector3.down * 60f;
            var visual = new GameObject("Trial sea", typeof(MeshFilter), typeof(MeshRenderer));
            visual.transform.SetParent(volume.transform, false);
            // A flat 1200 × 1200 quad, larger than the 500 × 500 trigger, so the edge of the sea
            // is not seen.
            mesh = new Mesh { vertices = new[] { new Vector3(-600f, 0f, -600f), new Vector3(-600f, 0f, 600f), new Vector3(600f, 0f, 600f), new Vector3(600f, 0f, -600f) }, triangles = new[] { 0, 1, 2, 0, 2, 3 }, uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right } };
            mesh.RecalculateNormals(); visual.GetComponent<MeshFilter>().sharedMesh = mesh;
            // The material is copied from native water, and the copy is destroyed in Cleanup.
            waterMaterial = new Material(water.m_waterSurface.sharedMaterial); visual.GetComponent<MeshRenderer>().sharedMaterial = waterMaterial;
            var native = volume.AddComponent<WaterVolume>(); native.m_forceDepth = 1f; native.m_heightmap = null; native.m_useGlobalWind = true; native.m_waterSurface = visual.GetComponent<MeshRenderer>();
            // Makes the new colliders take effect at once instead of at the next physics step.
            Physics.SyncTransforms();
        }
        /// <summary>
        /// True when nothing but tagged ships and players is within 300 units of Center.
        /// </summary>
        internal static bool ClearVolume() => !ZDOMan.instance.m_objectsByID.Values.Any(z => Vector3.Distance(z.GetPosition(), Center) < 300f && string.IsNullOrEmpty(z.GetString(ShipTag, "")) && z.GetPrefab() != "Player".GetStableHashCode());
        /// <summary>
        /// SingleOrDefault throws if more than one Pequod carries this hunt's id in either tag.
        /// </summary>
        internal static ZDO Pequod(HuntRecord h) => h == null || !h.Pequod ? null : ZDOMan.instance.m_objectsByID.Values.SingleOrDefault(z => z.GetPrefab() == "BA_Pequod".GetStableHashCode() && (z.GetString(SourceTag, "") == h.Id || z.GetString(ShipTag, "") == h.Id));
        /// <summary>
        /// Server only and idempotent: reuses a Pequod by tagging it and moving it to ShipPoint, or
        /// spawns a persistent VikingShip with the tag.
        /// </summary>
        internal static void EnsureShip(string id)
        {
            if (!ZNet.instance.IsServer() || EternalHuntCombat.Actor(id, true) != null) return;
            HuntRecord h = EternalHunt.Instance.State.Find(id);
            if (h != null && h.Pequod)
            {
                var d = Pequod(h);
                // A Pequod hunt whose ship cannot be found is returned with a reason instead of
                // getting a substitute hull.
                if (d == null) { EternalHunt.Instance.State.Return(id, "The Pequod was lost before passage."); return; }
                d.Set(ShipTag, id); MoveShip(d, ShipPoint, Quaternion.identity); return;
            }
            ZDO ship = Object.Instantiate(PrefabManager.Instance.GetPrefab("VikingShip"), ShipPoint, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            // The tag is set before SetOwner, so HuntActorOwnerPatch already sees this ZDO as a
            // hunt actor.
            ship.Persistent = true; ship.Set(ShipTag, id); ship.SetOwner(ZDOMan.GetSessionID());
        }
        /// <summary>
        /// Server only. A doomed or wrecked ship is deleted, a Pequod that survived goes back to
        /// its saved spot, and a spawned hull is deleted.
        /// </summary>
        internal static void CleanupShip(string id)
        {
            if (!ZNet.instance.IsServer()) return;
            HuntRecord h = EternalHunt.Instance.State.Find(id);
            if (h?.Finale?.ShipDoomed == true || h?.Wrecked == true)
            {
                // Ownership is taken before each delete; ToArray copies the matches so the loop
                // does not enumerate the dictionary it removes from.
                foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(ShipTag, "") == id || (h.Pequod && z.GetString(SourceTag, "") == id && z.GetPrefab() == "BA_Pequod".GetStableHashCode())).ToArray()) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                return;
            }
            if (h?.Pequod == true)
            {
                var d = Pequod(h);
                // The Pequod is sent back only if it still carries this hunt's tag or is still up
                // in the arena; clearing ShipTag ends the hull freeze and the mooring.
                if (d != null && (d.GetString(ShipTag, "") == id || d.GetPosition().y > 1000f)) { d.Set(SourceTag, h.Id); d.Set(ShipTag, ""); MoveShip(d, new Vector3(h.ShipX, h.ShipY, h.ShipZ), Quaternion.Euler(0f, h.ShipYaw, 0f)); }
                return;
            }
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(ShipTag, "") == id).ToArray()) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }
        /// <summary>
        /// Moves both the saved ZDO and any live instance, so the ship is in the new spot now and
        /// after it reloads.
        /// </summary>
        internal static void MoveShip(ZDO data, Vector3 point, Quaternion rotation)
        {
            data.SetOwner(ZDOMan.GetSessionID());
            data.SetPosition(point);
            data.SetRotation(rotation);
            GameObject live = ZNetScene.instance.FindInstance(data.m_uid);
            if (live == null) return;
            // An untagged ship gets its physics settings back before the move, so the new pose is
            // set on a body that is no longer frozen.
            if (string.IsNullOrEmpty(data.GetString(EternalHuntArena.ShipTag, ""))) live.GetComponent<HuntMooring>()?.Restore();
            live.transform.SetPositionAndRotation(point, rotation);
            Rigidbody body = live.GetComponent<Rigidbody>();
            if (body == null) return;
            body.position = point;
            body.rotation = rotation;
            // Velocity is only cleared on a dynamic body; a kinematic one is moved by its pose
            // alone.
            if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        }
        /// <summary>
        /// Destroys the root with its children and the mesh and materials Build created, so Build
        /// can run again.
        /// </summary>
        internal void Cleanup()
        {
            if (root != null) Object.Destroy(root);
            if (material != null) Object.Destroy(material);
            if (waterMaterial != null) Object.Destroy(waterMaterial);
            if (mesh != null) Object.Destroy(mesh);
            root = arrivalDock = null;
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    static class HuntTrialHullPatch
    {
        internal static int Updates;
        /// <summary>
        /// Replaces the native ship update for tagged hulls only; an untagged ship returns true and
        /// runs as normal.
        /// </summary>
        static bool Prefix(Ship __instance)
        {
            var id = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (id == null || string.IsNullOrEmpty(id.GetString(EternalHuntArena.ShipTag, ""))) return true;
            // HuntMooring's Awake runs during AddComponent, so it captures the original physics
            // flags before the lines below overwrite them.
            if (__instance.GetComponent<HuntMooring>() == null) __instance.gameObject.AddComponent<HuntMooring>();
            Updates++;
            var sync = __instance.GetComponent<ZSyncTransform>();
            if (sync != null) { sync.m_useGravity = false; sync.m_isKinematicBody = true; }
            // Velocities are zeroed while the body is still dynamic, before it is switched to
            // kinematic.
            if (!__instance.m_body.isKinematic) { __instance.m_body.linearVelocity = Vector3.zero; __instance.m_body.angularVelocity = Vector3.zero; }
            __instance.m_body.useGravity = false; __instance.m_body.isKinematic = true;
            // From here the hull moves only by script: the boarding pass when one is planned,
            // otherwise rocking at the mooring.
            if (PequodBoardingPass.Planned(id)) PequodBoardingPass.MoveHull(__instance.m_body, id);
            else PequodStrike.RockAtMooring(__instance.m_body, id);
            // False skips the native ship update for this hull on every fixed step while it stays
            // tagged.
            return false;
        }
    }
    /// <summary>
    /// Remembers a tagged hull's physics flags and puts them back once the ship tag is cleared,
    /// then removes itself.
    /// </summary>
    public sealed class HuntMooring : MonoBehaviour
    {
        /// <summary>
        /// Counts restores that left both the body and its sync fully dynamic and gravity-driven.
        /// </summary>
        internal static int Released;
        bool restored;
        Rigidbody body;
        ZSyncTransform sync;
        bool gravity, kinematic, syncGravity, syncKinematic;
        void Awake()
        {
            body = GetComponent<Rigidbody>();
            sync = GetComponent<ZSyncTransform>();
            gravity = body.useGravity;
            kinematic = body.isKinematic;
            if (sync != null) { syncGravity = sync.m_useGravity; syncKinematic = sync.m_isKinematicBody; }
        }
        /// <summary>
        /// Polls each frame, so clearing the tag anywhere ends the freeze even if MoveShip never
        /// ran here.
        /// </summary>
        void Update()
        {
            if (string.IsNullOrEmpty(GetComponent<ZNetView>()?.GetZDO()?.GetString(EternalHuntArena.ShipTag, ""))) Restore();
        }
        internal void Restore()
        {
            // Runs only once per component; if the ship is tagged again, the hull patch adds a new
            // mooring.
            if (restored) return;
            restored = true;
            if (body != null) { body.useGravity = gravity; body.isKinematic = kinematic; }
            if (sync != null) { sync.m_useGravity = syncGravity; sync.m_isKinematicBody = syncKinematic; }
            if (body != null && body.useGravity && !body.isKinematic && sync != null && sync.m_useGravity && !sync.m_isKinematicBody) Released++;
            Destroy(this);
        }
    }

    static class EternalHuntCombat
    {
        internal const string BossTag = "BA_eternal_boss";
        static Ship loadedShip;
        static ZDOID bossId, shipId;
        /// <summary>
        /// Non-empty values are 32-character hunt ids, so both Tagged and OwnedActor check the
        /// length.
        /// </summary>
        internal static string Id(ZDO data) => data?.GetString(BossTag, "") ?? "";
        internal static bool Tagged(ZDO data) => Id(data).Length == 32;
        internal static bool OwnedActor(ZDO data) => Tagged(data) || (data?.GetString(EternalHuntArena.ShipTag, "").Length ?? 0) == 32;
        internal static HuntRecord Record(ZDO data) => EternalHunt.Instance?.State?.Find(Id(data));
        /// <summary>
        /// A missing or bad value falls back to phase 1; any value is clamped to 1–3.
        /// </summary>
        internal static int Phase(ZDO data) => Mathf.Clamp(data.GetInt("eh_phase", 1), 1, 3);
        static bool BoardingPhase(ZDO data) => Phase(data) == 3;
        /// <summary>
        /// Boss health floor: 19500 in phase 1 and 9000 in phase 2, from a 30000 maximum. In phase
        /// 3 it is the boarding damage still owed, never below 1.
        /// </summary>
        internal static float Floor(ZDO data)
        {
            if (BoardingPhase(data)) return Mathf.Max(1f, MobyRealmRules.BoardingRemaining(MobyBoarding.StabCount(data), MobyBoarding.CrewScale(data)));
            return Phase(data) == 1 ? 19500f : 9000f;
        }
        internal static bool Active(ZDO data) => Record(data)?.Phase == HuntPhase.Arena && (Record(data) == null || Record(data).Combat != HuntCombat.Waiting);
        internal static bool LocalMember(ZDO data) => EternalHunt.Instance?.Recovery?.Id == Id(data) && EternalHunt.Instance.Recovery.Stage == "arena";
        /// <summary>
        /// Returns the cached ship if it still carries this id; otherwise it scans all loaded Ship
        /// objects and caches the result, which may be null.
        /// </summary>
        internal static Ship Ship(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (loadedShip != null && loadedShip.GetComponent<ZNetView>()?.GetZDO()?.GetString(EternalHuntArena.ShipTag, "") == id) return loadedShip;
            loadedShip = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).FirstOrDefault(s => s.GetComponent<ZNetView>()?.GetZDO()?.GetString(EternalHuntArena.ShipTag, "") == id);
            return loadedShip;
        }
        /// <summary>
        /// A crew member counts only while within 240 units of Center.
        /// </summary>
        internal static bool Member(ZDO data, Player player) => player != null && EternalHunt.Instance?.IsCrew(Id(data), player.GetZDOID()) == true && Vector3.Distance(player.transform.position, EternalHuntArena.Center) < 240f;
        /// <summary>
        /// Hits count only in phases 1–2 of an active fight, and only from a crew player whose ZDO
        /// is owned by the peer that sent the hit, with finite damage.
        /// </summary>
        internal static bool AcceptHit(ZDO data, HitData hit, long sender)
        {
            if (!Active(data) || Phase(data) >= 3) return false;
            var attacker = hit?.GetAttacker() as Player;
            return attacker != null && attacker.GetComponent<ZNetView>().GetZDO().GetOwner() == sender && Member(data, attacker) && !float.IsNaN(hit.GetTotalDamage()) && !float.IsInfinity(hit.GetTotalDamage());
        }
        /// <summary>
        /// Checks the cached ZDOID first and falls back to a full scan of all ZDOs when the cache
        /// is stale; a hit refreshes the cache.
        /// </summary>
        internal static ZDO Actor(string id, bool ship)
        {
            ZDOMan manager = ZDOMan.instance; string tag = ship ? EternalHuntArena.ShipTag : BossTag;
            ZDO data = manager.GetZDO(ship ? shipId : bossId);
            if (data != null && data.GetString(tag, "") == id) return data;
            data = manager.m_objectsByID.Values.FirstOrDefault(candidate => candidate.GetString(tag, "") == id);
            if (data != null) { if (ship) shipId = data.m_uid; else bossId = data.m_uid; }
            return data;
        }
        /// <summary>
        /// Server only, once per hunt. The boss gets phase 1, full 30000 health, the crew size, and
        /// old wounds from completed hunts, at most 6 and only when AdditionalScars is on.
        /// </summary>
        internal static void Spawn(string id)
        {
            if (!ZNet.instance.IsServer() || Actor(id, false) != null) return;
            GameObject boss = Object.Instantiate(PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(MarineKind.Moby)), EternalHuntArena.ShipPoint + new Vector3(50f, -4f, 55f), Quaternion.Euler(0f, 220f, 0f));
            ZDO data = boss.GetComponent<ZNetView>().GetZDO(); data.Persistent = true; data.Set(BossTag, id); data.Set("eh_phase", 1);
            EternalHunt h = EternalHunt.Instance;
            data.Set("eh_oldWounds", h.AdditionalScars.Value ? Math.Min(6, h.State.Ledger.Hunts.Count(x => x.Finale?.Completed == true)) : 0);
            data.Set("eh_crew", h.State.Find(id).Crew.Count); data.SetOwner(ZDOMan.GetSessionID());
            // Clearing the defeat key stops this boss from setting a world key.
            Character character = boss.GetComponent<Character>(); character.m_defeatSetGlobalKey = ""; character.SetMaxHealth(30000f); character.SetHealth(30000f);
        }
        internal static void Cleanup(string id)
        {
            if (!ZNet.instance.IsServer()) return;
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.Where(z => Id(z) == id).ToArray()) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }
        /// <summary>
        /// Server-side boss step; returns false when it is not this peer's job or the fight is not
        /// live.
        /// </summary>
        internal static bool Tick(WhiteWhaleBoss boss)
        {
            ZDO data = boss.Data; if (!ZNet.instance.IsServer() || !Active(data)) return false;
            var record = Record(data);
            // The 0.1 tolerance lets health held at the floor by HuntHealthPatch still count as
            // reaching it; combat advances one stage per tick.
            if (record.Combat < HuntCombat.BoardingReady && boss.Character.GetHealth() <= Floor(data) + 0.1f)
            {
                try { EternalHunt.Instance.State.AdvanceCombat(record.Id, record.Combat + 1); }
                catch (Exception e) { Debug.LogWarning("[ETERNAL HUNT] Phase checkpoint deferred: " + e.Message); return false; }
                record = Record(data);
            }
            // The combat stage's number becomes eh_phase, so stage values line up with phases 1–3.
            int phase = (int)record.Combat;
            if (data.GetInt("eh_phase", 0) != phase)
            {
                data.Set("eh_phase", phase);
                // On entering phase 3 the boss's health is reset to the boarding floor.
                if (phase == 3) boss.Character.SetHealth(Floor(data));
                // A phase change interrupts the current move with Recover, except a breach already
                // past its windup and not yet over.
                if (boss.Move != WhiteWhaleMove.Breach || boss.Age < MobyRealmRules.Windup(boss.Move) || boss.Age >= MobyRealmRules.Windup(boss.Move) + MobyRealmRules.BreachDuration)
                    boss.SetMove(WhiteWhaleMove.Recover);
            }
            var sync = boss.GetComponent<ZSyncTransform>(); if (sync != null) sync.m_useGravity = false;
            // Speed and turn rate are written to the ZDO so other peers can read the boss's
            // motion.
            data.Set("eh_speed", boss.Speed); data.Set("eh_turn", boss.TurnRate);
            return true;
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
    static class HuntActorOwnerPatch
    {
        /// <summary>
        /// Every owner change on a boss or hunt ship is redirected to the server peer id, so these
        /// actors stay server-owned whoever asks.
        /// </summary>
        static void Prefix(ZDO __instance, ref long uid)
        {
            if (EternalHuntCombat.OwnedActor(__instance) && ZRoutedRpc.instance != null) uid = ZRoutedRpc.instance.GetServerPeerID();
        }
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects), new Type[] { typeof(List<ZDO>), typeof(List<ZDO>) })]
    static class HuntActorInterestPatch
    {
        // Hunt ZDOs to keep loaded; rebuilt at most once per second, or sooner if ZDOMan is
        // replaced.
        static readonly List<ZDO> interest = new List<ZDO>();
        static float nextRefresh;
        static ZDOMan manager;
        static void Prefix(ZNetScene __instance, List<ZDO> currentNearObjects)
        {
            if (ZNet.instance?.IsServer() != true || EternalHunt.Instance?.State == null) return;
            if (!ReferenceEquals(manager, ZDOMan.instance) || Time.unscaledTime >= nextRefresh)
            {
                manager = ZDOMan.instance; nextRefresh = Time.unscaledTime + 1f; interest.Clear();
                foreach (HuntRecord h in EternalHunt.Instance.State.Ledger.Hunts)
                {
                    void KeepCrew(ZDOID player)
                    {
                        ZDO z = manager.GetZDO(player);
                        if (z != null && !interest.Contains(z) && EternalHunt.Instance.IsCrew(h.Id, player)) interest.Add(z);
                    }
                    if (h.Phase != HuntPhase.Arena) continue;
                    // A doomed ship and a boss whose combat is still Waiting are left out of the
                    // list.
                    ZDO ship = h.Finale?.ShipDoomed == true ? null : EternalHuntCombat.Actor(h.Id, true), boss = h.Combat == HuntCombat.Waiting ? null : EternalHuntCombat.Actor(h.Id, false);
                    if (ship != null) interest.Add(ship);
                    if (boss != null) interest.Add(boss);
                    // Crew are found among connected peers' characters and the host's own player,
                    // each added once.
                    foreach (var peer in ZNet.instance.GetPlayerList()) KeepCrew(peer.m_characterID);
                    if (Player.m_localPlayer != null) KeepCrew(Player.m_localPlayer.GetZDOID());
                }
            }
            foreach (ZDO z in interest)
            {
                // Skips entries whose ZDO was removed or replaced since the list was built.
                if (!ReferenceEquals(manager.GetZDO(z.m_uid), z)) continue;
                // Tracked actors not yet spawned are created here, but only within 260 units of
                // Center and only when their prefab is registered.
                if (!z.Created && Vector3.Distance(z.GetPosition(), EternalHuntArena.Center) < 260f && __instance.GetPrefab(z.GetPrefab()) != null) __instance.CreateObject(z);
                // Adding to the near list keeps these objects loaded as if a player stood next to
                // them.
                if (!currentNearObjects.Contains(z)) currentNearObjects.Add(z);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    static class HuntHealthPatch
    {
        static void Prefix(Character __instance, ref float health)
        {
            ZDO z = __instance.m_nview?.GetZDO();
            if (!EternalHuntCombat.Tagged(z)) return;
            float floor = EternalHuntCombat.Floor(z);
            // Phase 3 and non-finite values pin health to the floor; otherwise it is clamped to
            // [floor, 30000]. In phase 1, 15000 becomes 19500.
            health = EternalHuntCombat.Phase(z) == 3 || float.IsNaN(health) || float.IsInfinity(health) ? floor : Mathf.Clamp(health, floor, 30000f);
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class HuntNoDeathPatch
    {
        static bool Prefix(Character __instance)
        {
            // Skipping OnDeath means a tagged boss never runs the death logic.
            return !EternalHuntCombat.Tagged(__instance.m_nview?.GetZDO());
        }
    }
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    static class HuntHullHealthPatch
    {
        /// <summary>
        /// Applies only to pieces of a ship carrying a hunt tag.
        /// </summary>
        static void Prefix(WearNTear __instance, ref float damage)
        {
            ZDO z = __instance.m_nview?.GetZDO();
            if (string.IsNullOrEmpty(z?.GetString(EternalHuntArena.ShipTag, ""))) return;
            EternalHuntState state = EternalHunt.Instance?.State;
            string id = z.GetString(EternalHuntArena.ShipTag, "");
            HuntRecord record = state?.Find(id);
            // A Pequod in a live arena fight with no finale can be wrecked, decided only by the
            // peer that owns the hull.
            if (record?.Pequod == true && record.Phase == HuntPhase.Arena && record.Combat != HuntCombat.Waiting && record.Finale == null && __instance.m_nview.IsOwner())
            {
                if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f) { damage = 0f; return; }
                // A hit smaller than the hull's current health goes through unchanged.
                if (damage < z.GetFloat(ZDOVars.s_health, __instance.m_health)) return;
                try
                {
                    // A lethal hit first records the wreck; if the state refuses, the hit is
                    // dropped.
                    if (!state.Wreck(id)) { damage = 0f; return; }
                    EternalHuntCombat.Actor(id, false)?.Set("eh_castaways", true);
                    // Castaways are flagged on the boss and the hull goes back to its saved spot;
                    // the lethal damage is left as it is and still applies.
                    EternalHuntArena.MoveShip(z, new Vector3(record.ShipX, record.ShipY, record.ShipZ), Quaternion.Euler(0f, record.ShipYaw, 0f));
                }
                catch (Exception e) { damage = 0f; Debug.LogWarning("Pequod sinking deferred: " + e.Message); }
                return;
            }
            // Every other tagged hull keeps at least 1 health: with 500 health a 800 hit becomes
            // 499, and NaN becomes 0.
            damage = float.IsNaN(damage) ? 0f : Mathf.Clamp(damage, 0f, Mathf.Max(0f, z.GetFloat(ZDOVars.s_health, __instance.m_health) - 1f));
        }
    }
}
