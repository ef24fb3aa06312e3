/*
 * Adds a dolphin creature built from a cloned serpent prefab. DolphinWildlife registers the prefab
 * once vanilla prefabs exist, installs Harmony patches, and, on the server, periodically spawns
 * dolphins near a random ship. Each dolphin's DolphinCreature replaces vanilla AI and motion while
 * its ZNetView owner runs it, keeping shared state (flee, breach, slap, fish target, home, lane)
 * in ZDO keys so other clients can read it. The patches switch off enemy logic and targeting for
 * dolphins and filter their damage. EncounterBells plays a cached PCM clip from a child
 * AudioSource, offset by how long ago a shared tick stamp was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>Vanilla serpent body with custom dolphin state and no enemy AI.</summary>
    internal sealed class DolphinWildlife : IDisposable
    {
        /// <summary>
        /// Prefab name; its stable hash also finds existing dolphin ZDOs when counting the
        /// population.
        /// </summary>
        internal const string Prefab = "BetterAngling_Dolphin";
        private readonly Harmony harmony;
        /// <summary>
        /// Time.time of the next spawn attempt. Zero means the timer has not been armed yet.
        /// </summary>
        private float nextSpawn;

        internal DolphinWildlife()
        {
            // Register waits for this event because it clones the vanilla "Serpent" prefab, which
            // must already exist.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            harmony = new Harmony("lorlatia.valheim.betterangling.dolphin");
            // Each listed class is patched on its own, and UnpatchSelf in Dispose removes them
            // together under this Harmony id.
            foreach (var type in new[]
            {
                typeof(DolphinAIPatch), typeof(DolphinMotionPatch), typeof(DolphinEnemyPatch),
                typeof(DolphinTargetPatch), typeof(DolphinDamagePatch), typeof(DolphinShipPacePatch)
            })
                harmony.CreateClassProcessor(type).Patch();
        }

        private void Register()
        {
            // Guard against registering twice if the event fires again.
            if (PrefabManager.Instance.GetPrefab(Prefab) != null) return;

            var creature = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Serpent");
            creature.transform.localScale = Vector3.one;
            // Hides the clone's renderers and LOD groups and disables every collider on a child
            // object, so only colliders on the root object stay active.
            foreach (var renderer in creature.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var group in creature.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (var collider in creature.GetComponentsInChildren<Collider>(true))
                if (collider.gameObject != creature) collider.enabled = false;

            var character = creature.GetComponent<Character>();
            character.m_name = "Dolphin";
            character.m_health = 180;
            character.m_group = "BetterAnglingDolphins";
            // AnimalsVeg faction and the cleared boss fields keep the serpent clone from acting as
            // a hostile boss.
            character.m_faction = Character.Faction.AnimalsVeg;
            character.m_boss = false;
            character.m_bossEvent = "";
            character.m_defeatSetGlobalKey = "";
            character.m_swimDepth = 0.8f;
            character.m_swimSpeed = 7;
            character.m_deathEffects = new EffectList();
            character.m_hitEffects = new EffectList();

            var ai = creature.GetComponent<MonsterAI>();
            // MonsterAI stays on the prefab, but DolphinAIPatch skips its UpdateAI for any object
            // carrying DolphinCreature.
            ai.m_attackPlayerObjects = false;
            ai.m_alertedEffects = new EffectList();
            ai.m_aggravatable = true;
            creature.GetComponent<CharacterDrop>().m_drops = new List<CharacterDrop.Drop>();
            var cap = creature.GetComponent<CapsuleCollider>();
            // Direction 2 lays the capsule along local Z: a 3.6 m long, 0.36 m radius body along
            // the swim direction, centred on the pivot.
            cap.direction = 2; cap.radius = .36f; cap.height = 3.6f; cap.center = Vector3.zero;
            creature.GetComponent<Rigidbody>().mass = 90;
            var view = creature.GetComponent<ZNetView>();
            // Persistent and distant views keep the dolphin's ZDO, and the state stored in it,
            // when players move away.
            view.m_persistent = true; view.m_distant = true;
            creature.AddComponent<DolphinCreature>();
            creature.AddComponent<DolphinVisual>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(creature, false));
        }

        public void Dispose()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony.UnpatchSelf();
        }

        /// <summary>
        /// Server-only spawn tick that needs wildlife enabled. The first qualifying call only arms
        /// the timer: at Time.time 30 it sets nextSpawn to 210, and attempts then repeat every 180
        /// s.
        /// </summary>
        internal void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                MarineEncounters.Instance?.WildlifeEnabled.Value != true) return;
            if (nextSpawn == 0f) { nextSpawn = Time.time + 180; return; }
            if (Time.time < nextSpawn) return;
            nextSpawn = Time.time + 180;

            // Picks one ship uniformly at random by shuffling with random sort keys.
            var boat = MarineCreature.Ships().OrderBy(s => UnityEngine.Random.value).FirstOrDefault();
            if (boat == null) return;
            var prefab = Prefab.GetStableHashCode();
            // Scans every ZDO for dolphins. The total and the count within 600 m of the chosen
            // ship are inputs to the spawn roll.
            var all = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab).ToArray();
            var nearby = all.Count(z => Vector3.Distance(z.GetPosition(), boat.transform.position) < 600f);
            if (!DolphinEncounterRules.SpawnRoll(UnityEngine.Random.value, true, true, Habitat(boat.transform.position), all.Length, nearby))
                return;
            // Up to five random points on a ring 100 to 149 m from the ship (integer Range
            // excludes 150) are tried. The first one that is deep ocean gets the dolphin.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(100, 150);
                var point = boat.transform.position + new Vector3(offset.x, 0, offset.y);
                if (!Habitat(point)) continue;
                SpawnAt(point);
                return;
            }
        }

        /// <summary>
        /// Valid habitat is the Ocean biome with more than 8 m between the water surface and the
        /// terrain.
        /// </summary>
        internal static bool Habitat(Vector3 point) =>
            WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Ocean && DolphinCreature.Deep(point, 8);

        /// <summary>
        /// Returns null on clients or outside habitat. Otherwise the dolphin spawns 0.8 m below the
        /// surface, matching m_swimDepth, with a random yaw.
        /// </summary>
        internal static DolphinCreature SpawnAt(Vector3 point)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Habitat(point)) return null;
            point.y = DolphinCreature.Water(point) - .8f;
            var spawned = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Prefab), point,
                Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
            var dolphin = spawned.GetComponent<DolphinCreature>();
            // Home anchors the idle orbit. Lane is an integer 0 to 3 that picks its escort slot
            // beside a ship.
            dolphin.Data.Set("BA_dolphin_home", point);
            dolphin.Data.Set("BA_dolphin_lane", UnityEngine.Random.Range(0, 4));
            return dolphin;
        }
    }

    public sealed class DolphinCreature : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys shared between owner and observers. Flee stores an end time in ticks, breach
        /// and slap store start times, and fish stores a target ZDOID.
        /// </summary>
        internal const string FleeKey = "BA_dolphin_flee";
        internal const string BreachKey = "BA_dolphin_breach";
        internal const string SlapKey = "BA_dolphin_slap";
        internal const string FishKey = "BA_dolphin_fish";
        internal Character Character;
        internal ZNetView View;
        /// <summary>
        /// Null while the network view is invalid. Most members return early on null.
        /// </summary>
        internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;
        /// <summary>
        /// Now and all stored stamps are ZNet time ticks, 10,000,000 per second.
        /// </summary>
        internal bool Fleeing => Data != null && Now < Data.GetLong(FleeKey, 0);
        internal double BreachAge => Age(BreachKey);
        internal double SlapAge => Age(SlapKey);
        /// <summary>
        /// A breach lasts 2.34 s and a slap 1.25 s from their start stamps. Age returns -10 when
        /// the key is unset, so both read as inactive.
        /// </summary>
        internal bool Breaching => BreachAge >= 0 && BreachAge < 2.34;
        internal bool Slapping => SlapAge >= 0 && SlapAge < 1.25;
        private float scan, turnVelocity, speed, avoidAt;
        private Vector3 destination, avoidDirection;
        private Ship boat;
        private bool wasOwner;
        internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
        /// <summary>
        /// The owner reports its scripted speed. Other clients read the body's velocity, which the
        /// owner syncs.
        /// </summary>
        internal float TravelSpeed => View != null && View.IsOwner() ? speed : Character?.GetVelocity().magnitude ?? 0f;

        /// <summary>
        /// Seconds since the tick stamp under key. For example, a stamp 15,000,000 ticks old gives
        /// 1.5.
        /// </summary>
        internal double Age(string key)
        {
            var stamp = Data?.GetLong(key, 0) ?? 0L;
            return stamp > 0 ? (Now - stamp) / 1e7 : -10;
        }

        private void Awake()
        {
            Character = GetComponent<Character>();
            View = GetComponent<ZNetView>();
        }

        private void Start() => Character.m_onDamaged += Hurt;
        private void OnDestroy() { if (Character != null) Character.m_onDamaged -= Hurt; }

        /// <summary>
        /// Only the owner reacts to positive damage. It starts a flee of FleeSeconds away from the
        /// attacker, or from a point 4 m behind itself if there is no attacker. It also cancels any
        /// slap and fish target, drops the escort ship and forces a new destination scan.
        /// </summary>
        private void Hurt(float amount, Character attacker)
        {
            if (amount <= 0 || Data == null || !View.IsOwner()) return;
            Data.Set(FleeKey, ZNet.instance.GetTime().AddSeconds(DolphinMotion.FleeSeconds).Ticks);
            Data.Set("BA_dolphin_threat", attacker != null ? attacker.transform.position : transform.position - transform.forward * 4);
            Data.Set(SlapKey, 0L); Data.Set(FishKey, ZDOID.None); boat = null; scan = 0;
        }

        internal static float Water(Vector3 p)
        {
            WaterVolume volume = null;
            return Floating.GetWaterLevel(p, ref volume);
        }

        /// <summary>
        /// True when the water column at p, from surface to terrain height, is deeper than depth
        /// metres.
        /// </summary>
        internal static bool Deep(Vector3 p, float depth = 4f) =>
            WorldGenerator.instance != null && Water(p) - WorldGenerator.instance.GetHeight(p) > depth;

        /// <summary>
        /// Returns true when it has driven the body this frame, so DolphinMotionPatch skips vanilla
        /// UpdateMotion. Non-owners, dead dolphins and invalid views return false and fall back to
        /// vanilla motion.
        /// </summary>
        internal bool Move(float dt)
        {
            if (Data == null || !View.IsOwner() || Character.IsDead()) { wasOwner = false; return false; }
            var body = Character.m_body;
            // Gravity and spin are removed because this method sets velocity and rotation directly
            // every frame.
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            Character.SetMoveDir(Vector3.zero);
            // On gaining ownership, speed is seeded from the body's current velocity (capped at
            // 13) and scan is reset so a destination is picked at once.
            if (!wasOwner) { wasOwner = true; speed = Mathf.Min(13, body.linearVelocity.magnitude); scan = 0; }
            // A breach is fully scripted from the stored start, direction, water level and age, so
            // every client that reads those keys computes the same arc.
            if (Breaching)
            {
                var age = BreachAge;
                var dir = Data.GetVec3("BA_dolphin_jumpDir", transform.forward);
                var start = Data.GetVec3("BA_dolphin_jumpStart", transform.position) + dir * (float)DolphinMotion.Travel(age);
                start.y = Data.GetFloat("BA_dolphin_jumpWater", 0f) + (float)DolphinMotion.Height(age);
                body.linearVelocity = Vector3.zero;
                body.MovePosition(start);
                body.MoveRotation(Quaternion.LookRotation(dir) * Quaternion.Euler((float)DolphinMotion.BreachPitch(age), 0, 0));
                speed = 9;
                return true;
            }
            // While slapping, the dolphin stops and only holds 0.5 m below the surface. TickSlap
            // fires the hit once inside its window.
            if (Slapping)
            {
                TickSlap();
                body.linearVelocity = new Vector3(0, Mathf.Clamp((Water(transform.position) - .5f - transform.position.y) * 3f, -3f, 3f), 0);
                speed = 0;
                return true;
            }
            // The destination is refreshed every 0.5 s and the obstacle-avoiding heading every
            // 0.25 s, not every frame.
            if (Time.time >= scan) { scan = Time.time + .5f; ChooseDestination(); }
            var toward = destination - transform.position; toward.y = 0;
            var heading = toward.sqrMagnitude > .01f ? toward.normalized : transform.forward;
            if (Time.time >= avoidAt) { avoidAt = Time.time + .25f; avoidDirection = SafeHeading(heading); }
            if (avoidDirection.sqrMagnitude > .1f) heading = avoidDirection;
            var yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            // Turning is faster while fleeing, with a smoothing time of 0.2 s and a maximum of 190
            // deg/s against 0.4 s and 110 deg/s, and is capped again at 160 deg/s by
            // RotateTowards.
            var angle = Mathf.SmoothDampAngle(transform.eulerAngles.y, yaw, ref turnVelocity, Fleeing ? .2f : .4f, Fleeing ? 190 : 110, dt);
            var now = Quaternion.Euler(0, angle, 0);
            body.MoveRotation(Quaternion.RotateTowards(body.rotation, now, 160 * dt));
            // Target speed is 13 when fleeing. When escorting, it is the ship's speed plus 2,
            // clamped to 9..13, so a ship at 5 m/s gives 9. Otherwise it is 7.
            var target = Fleeing ? 13f : boat != null ? Mathf.Clamp(boat.m_body.linearVelocity.magnitude + 2f, 9f, 13f) : 7f;
            // A zero heading from SafeHeading means all eight probes failed, so the dolphin slows
            // to a stop.
            if (avoidDirection == Vector3.zero) target = 0;
            // Near a fish target, speed is capped at twice the remaining distance but not below 1.
            // At 2 m away the cap is 4.
            if (Data.GetZDOID(FishKey) != ZDOID.None) target = Mathf.Min(target, Mathf.Max(1, toward.magnitude * 2));
            speed = Mathf.MoveTowards(speed, target, dt * (Fleeing ? 8 : 4));
            var surface = Fleeing ? 2f : .8f;
            var velocity = now * Vector3.forward * speed;
            // Depth is held by a proportional correction (gain 3) toward 0.8 m below the surface,
            // or 2 m when fleeing. Being 1 m above that depth gives -3 m/s.
            velocity.y = Mathf.Clamp((Water(transform.position) - surface - transform.position.y) * 3f, -6, 5);
            body.linearVelocity = velocity;
            // nextJump is rescheduled 6 to 12 s ahead before BeginBreach runs, so a blocked breach
            // waits for the next window.
            if (!Fleeing && Data.GetZDOID(FishKey) == ZDOID.None && Now >= Data.GetLong("BA_dolphin_nextJump", 0))
            {
                Data.Set("BA_dolphin_nextJump", ZNet.instance.GetTime().AddSeconds(UnityEngine.Random.Range(6f, 12f)).Ticks);
                BeginBreach();
            }
            return true;
        }

        internal Ship EscortBoat => boat;
        internal Vector3 Destination => destination;

        /// <summary>
        /// Destination priority is flee point, fish approach, escort slot beside a nearby ship,
        /// move away from a close ship, then orbit around home. A play roll follows, except after
        /// the flee, fish and move-away cases, which return early.
        /// </summary>
        internal void ChooseDestination()
        {
            if (Fleeing)
            {
                var away = transform.position - Data.GetVec3("BA_dolphin_threat", transform.position - transform.forward);
                away.y = 0;
                // The flee point is 35 m directly away from the stored threat position, projected
                // flat.
                destination = transform.position + (away.sqrMagnitude > .01f ? away.normalized : transform.forward) * 35;
                return;
            }
            if (TryApproachFish()) return;
            // Server time in seconds drives the sway and orbit phases, so they line up across
            // clients.
            var shared = Now / 1e7;
            var lane = Data.GetInt("BA_dolphin_lane", 0);
            var side = lane % 2 == 0 ? 1f : -1f;
            boat = MarineCreature.Ships().Where(s => DolphinBoatPace.Eligible(s) && Vector3.Distance(s.transform.position, transform.position) < 100)
                       .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
            // Escort slot: lane 0 is 14 m ahead and 7 m to starboard. Lane 3 is 20 m ahead and 11
            // m to port, using integer lane/2. A sine adds ±2 m of lateral sway.
            if (boat != null)
                destination = boat.transform.position + boat.transform.forward * (14 + lane * 2) +
                    boat.transform.right * side * (7 + lane / 2 * 4 + Mathf.Sin((float)shared * .6f + lane) * 2);
            else
            {
                // With no eligible ship within 100 m, any ship from MarineCreature.Ships() within
                // 45 m pushes the dolphin to a point 65 m away from it. That point also becomes
                // the new home, so later orbits stay clear.
                var serpent = MarineCreature.Ships().Where(s => Vector3.Distance(s.transform.position, transform.position) < 45)
                    .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
                if (serpent != null)
                {
                    var away = Vector3.ProjectOnPlane(transform.position - serpent.transform.position, Vector3.up).normalized;
                    if (away.sqrMagnitude < .1f) away = serpent.transform.right;
                    destination = serpent.transform.position + away * 65;
                    Data.Set("BA_dolphin_home", destination);
                    return;
                }
                // A zero vector counts as an unset home and is replaced by the current position.
                if (Data.GetVec3("BA_dolphin_home", Vector3.zero) == Vector3.zero) Data.Set("BA_dolphin_home", transform.position);
                var home = Data.GetVec3("BA_dolphin_home", transform.position);
                // Orbit of radius 22 m around home, with a period of about 45 s (2π/0.14). The ZDO
                // id offsets each dolphin's phase.
                var phase = (float)(shared * .14) + (float)Data.m_uid.ID * .17f;
                destination = home + new Vector3(Mathf.Sin(phase), 0, Mathf.Cos(phase)) * 22;
            }
            if (Now >= Data.GetLong("BA_dolphin_nextFish", 0)) TryPlanPlay(UnityEngine.Random.value);
        }

        /// <summary>
        /// Tries the desired heading first and then wider turns up to a full reversal. A heading is
        /// accepted when the water 6 m ahead is over 4 m deep and a 0.65 m sphere cast of 6 m hits
        /// no Obstacle. Layer mask ~4 leaves out layer 2. Returns zero if every probe fails.
        /// </summary>
        private Vector3 SafeHeading(Vector3 desired)
        {
            foreach (var angle in new[] { 0f, 35f, -35f, 75f, -75f, 130f, -130f, 180f })
            {
                var track = Quaternion.Euler(0, angle, 0) * desired;
                if (!Deep(transform.position + track * 6f)) continue;
                var blocked = Physics.SphereCastAll(transform.position, .65f, track, 6, ~4, QueryTriggerInteraction.Ignore)
                    .Any(h => Obstacle(h.collider));
                if (!blocked) return track;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Reason the last BeginBreach attempt failed, or empty after success. "state" covers the
        /// early state and direction checks.
        /// </summary>
        internal string BreachBlocker = "";
        internal bool BeginBreach()
        {
            BreachBlocker = "state";
            if (Data == null || !View.IsOwner() || Fleeing || Breaching || Slapping || Character.IsDead()) return false;
            var dir = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (dir.sqrMagnitude < .5f) return false;
            // Checks that the six points 0, 4.4, … 22 m along the jump line all have more than 6 m
            // of water.
            for (var step = 0; step <= 5; step++)
                if (!Deep(transform.position + dir * (step * 4.4f), 6f))
                {
                    BreachBlocker = "shallow route " + step;
                    return false;
                }
            // A 1.4 m sphere cast, 23 m long from 1 m above the dolphin, covers the jump's path.
            // The first Obstacle hit is recorded as collider/root name.
            var blocked = Physics.SphereCastAll(transform.position + Vector3.up, 1.4f, dir, 23f, ~4, QueryTriggerInteraction.Ignore)
                .FirstOrDefault(h => Obstacle(h.collider));
            if (blocked.collider != null)
            {
                BreachBlocker = blocked.collider.name + "/" + blocked.collider.transform.root.name;
                return false;
            }
            // Stores the start, direction, water level and start time that Move replays during the
            // breach.
            Data.Set("BA_dolphin_jumpStart", transform.position);
            Data.Set("BA_dolphin_jumpDir", dir);
            Data.Set("BA_dolphin_jumpWater", Water(transform.position));
            Data.Set(BreachKey, Now);
            BreachBlocker = "";
            return true;
        }

        /// <summary>
        /// Ignores the dolphin's own hierarchy, fish, water volumes, the Water layer and zone water
        /// surface objects.
        /// </summary>
        private bool Obstacle(Collider c) => c != null && c.transform.root != transform.root &&
            c.GetComponentInParent<Fish>() == null && c.GetComponentInParent<WaterVolume>() == null &&
            c.gameObject.layer != LayerMask.NameToLayer("Water") &&
            !(c.name == "WaterSurface" && c.transform.root.name.StartsWith("_Zone", StringComparison.Ordinal));

        /// <summary>
        /// A fish qualifies only when this client owns it, it is not hooked (checked both by method
        /// and by ZDO), it has no float, it is not jumping, out of water or picked up, its dolphin
        /// cooldown has expired, and it is within 2.5 m vertically of the surface.
        /// </summary>
        internal bool Eligible(Fish fish) => fish != null && fish.m_nview != null && fish.m_nview.IsValid() &&
            fish.m_nview.IsOwner() && !fish.IsHooked() && fish.m_nview.GetZDO().GetInt(ZDOVars.s_hooked, 0) == 0 &&
            FishingFloat.FindFloat(fish) == null && !fish.m_isJumping && !fish.IsOutOfWater() &&
            !fish.m_itemDrop.m_itemData.m_pickedUp && Now >= fish.m_nview.GetZDO().GetLong("BA_dolphin_fishCooldown", 0) &&
            Mathf.Abs(fish.transform.position.y - Water(fish.transform.position)) < 2.5f;

        /// <summary>
        /// Looks for the nearest eligible fish within 12 m and lets DolphinMotion.RollFish decide
        /// on play, with roll in seconds-based timing. The next check time moves FishCheckSeconds
        /// ahead whenever it has come due, whether or not play starts.
        /// </summary>
        internal bool TryPlanPlay(double roll)
        {
            if (Data == null || !View.IsOwner()) return false;
            var fish = Fish.Instances.OfType<Fish>().Where(f => Eligible(f) && Vector3.Distance(f.transform.position, transform.position) < 12)
                .OrderBy(f => Vector3.Distance(f.transform.position, transform.position)).FirstOrDefault();
            var now = Now / 1e7;
            var next = Data.GetLong("BA_dolphin_nextFish", 0) / 1e7;
            var play = DolphinMotion.RollFish(roll, true, Fleeing, Breaching || Slapping || Data.GetZDOID(FishKey) != ZDOID.None, fish != null, now, next);
            if (now >= next) Data.Set("BA_dolphin_nextFish", ZNet.instance.GetTime().AddSeconds(DolphinMotion.FishCheckSeconds).Ticks);
            if (!play) return false;
            // A successful roll stores the fish and a 5 s deadline, forces a new scan and avoid
            // probe, and drops speed to at most 3.
            Data.Set(FishKey, fish.m_nview.GetZDO().m_uid);
            Data.Set("BA_dolphin_fishDeadline", ZNet.instance.GetTime().AddSeconds(5).Ticks);
            scan = 0; avoidAt = 0; speed = Mathf.Min(speed, 3);
            return true;
        }

        /// <summary>
        /// Called every destination scan. When the stored fish is not found, no longer qualifies,
        /// or its deadline has passed, the target is cleared and the normal choice continues.
        /// </summary>
        private bool TryApproachFish()
        {
            var fish = ZNetScene.instance.FindInstance(Data.GetZDOID(FishKey))?.GetComponent<Fish>();
            if (!Eligible(fish) || Now > Data.GetLong("BA_dolphin_fishDeadline", 0))
            {
                Data.Set(FishKey, ZDOID.None);
                return false;
            }
            // Aims 1.9 m past the fish along the dolphin's heading, so the tail point that
            // TickSlap checks, 1.9 m behind, lands near the fish.
            destination = fish.transform.position + Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 1.9f;
            var distance = Vector3.Distance(Vector3.ProjectOnPlane(destination - transform.position, Vector3.up), Vector3.zero);
            // Within 0.8 m horizontally, the slap starts and the next play is pushed
            // FishCooldownSeconds away.
            if (distance < .8f)
            {
                Data.Set(SlapKey, Now);
                Data.Set("BA_dolphin_slapDone", false);
                Data.Set("BA_dolphin_nextFish", ZNet.instance.GetTime().AddSeconds(DolphinMotion.FishCooldownSeconds).Ticks);
            }
            return true;
        }

        /// <summary>
        /// The hit applies at most once, between 0.65 and 1.25 s into the slap. slapDone and the
        /// fish target are cleared before the fish is checked, so a miss still ends the attempt.
        /// </summary>
        internal bool TickSlap()
        {
            if (Data == null || !View.IsOwner() || Fleeing || SlapAge < .65 || SlapAge > 1.25 || Data.GetBool("BA_dolphin_slapDone", false)) return false;
            Data.Set("BA_dolphin_slapDone", true);
            var fish = ZNetScene.instance.FindInstance(Data.GetZDOID(FishKey))?.GetComponent<Fish>();
            Data.Set(FishKey, ZDOID.None);
            // The fish must still qualify and be within 2.2 m of the point 1.9 m behind the
            // dolphin.
            if (!Eligible(fish) || Vector3.Distance(fish.transform.position, transform.TransformPoint(0, 0, -1.9f)) > 2.2f) return false;
            fish.m_nview.GetZDO().Set("BA_dolphin_fishCooldown", ZNet.instance.GetTime().AddSeconds(DolphinMotion.FishCooldownSeconds).Ticks);
            fish.Jump();
            // Sends the fish up at 7 m/s with 2 m/s toward the dolphin's right.
            fish.m_body.linearVelocity = Vector3.up * 7 + transform.right * 2;
            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class DolphinAIPatch
    {
        /// <summary>
        /// Returning false skips vanilla UpdateAI for dolphins and reports false as its result.
        /// Other monsters run normally.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (__instance.GetComponent<DolphinCreature>() == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    internal static class DolphinMotionPatch
    {
        /// <summary>
        /// Vanilla UpdateMotion is skipped only when Move returned true.
        /// </summary>
        private static bool Prefix(Character __instance, float dt) => __instance.GetComponent<DolphinCreature>()?.Move(dt) != true;
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class DolphinEnemyPatch
    {
        private static bool Prefix(Character a, Character b, ref bool __result)
        {
            // Any pair that includes a dolphin on either side is reported as not enemies.
            if (a?.GetComponent<DolphinCreature>() == null && b?.GetComponent<DolphinCreature>() == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget))]
    internal static class DolphinTargetPatch
    {
        /// <summary>
        /// Target setting is skipped when either the monster or the attacker is a dolphin.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character attacker) =>
            __instance.GetComponent<DolphinCreature>() == null && attacker?.GetComponent<DolphinCreature>() == null;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DolphinDamagePatch
    {
        /// <summary>
        /// Damage dealt by a dolphin is dropped. A dolphin takes damage only from players or from
        /// hits without an attacker.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            var attacker = hit.GetAttacker();
            return attacker?.GetComponent<DolphinCreature>() == null &&
                (__instance.GetComponent<DolphinCreature>() == null || attacker == null || attacker is Player);
        }
    }

    public sealed class EncounterBells : MonoBehaviour
    {
        private static UnityEngine.AudioClip _clip;
        private UnityEngine.AudioSource _source;
        internal int Played;
        internal long StartedAt;

        /// <summary>
        /// Builds the clip once and caches it statically. The resource holds 16-bit little-endian
        /// mono samples at 44,100 Hz, each scaled by 1/32768 into -1..1.
        /// </summary>
        private static UnityEngine.AudioClip Clip()
        {
            if (_clip != null) return _clip;
            using (var resource = typeof(EncounterBells).Assembly.GetManifestResourceStream("BetterAngling.EncounterBells.pcm"))
            using (var reader = new System.IO.BinaryReader(resource ?? throw new InvalidOperationException("Encounter bell excerpt is missing")))
            {
                var samples = new float[resource.Length / 2];
                for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                _clip = UnityEngine.AudioClip.Create("BA supplied three-note bell excerpt", samples.Length, 1, 44100, false);
                _clip.SetData(samples, 0);
            }
            return _clip;
        }

        /// <summary>
        /// Creates a child AudioSource on the creature the first time and reuses it after that.
        /// Mostly 3D, it falls off linearly between 45 and 180 m.
        /// </summary>
        internal static void Play(UnityEngine.GameObject creature, Vector3 point, UnityEngine.Audio.AudioMixerGroup mixer, float volume, long stamp)
        {
            var bells = creature.GetComponentInChildren<EncounterBells>();
            if (bells == null)
            {
                var gameObject = new UnityEngine.GameObject("Three-note encounter warning");
                gameObject.transform.SetParent(creature.transform, false);
                bells = gameObject.AddComponent<EncounterBells>();
                bells._source = gameObject.AddComponent<UnityEngine.AudioSource>();
                bells._source.playOnAwake = false;
                bells._source.loop = false;
                bells._source.dopplerLevel = 0f;
                bells._source.spatialBlend = .85f;
                bells._source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
                bells._source.minDistance = 45f;
                bells._source.maxDistance = 180f;
                bells._source.priority = 25;
            }
            bells.transform.position = point;
            bells._source.outputAudioMixerGroup = mixer;
            bells._source.volume = volume;
            bells._source.clip = Clip();
            bells._source.pitch = 1f;
            // Playback starts at the seconds elapsed since stamp, capped at 4.99, so a listener
            // who arrives late joins mid-clip.
            var elapsed = Mathf.Max(0, (float)((ZNet.instance.GetTime().Ticks - stamp) / 1e7));
            bells._source.time = Mathf.Min(elapsed, 4.99f);
            bells._source.Play();
            bells.Played++;
            bells.StartedAt = stamp;
        }

        /// <summary>
        /// Releases the shared clip. The next Play rebuilds it from the resource.
        /// </summary>
        internal static void DisposeClip()
        {
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _clip = null;
        }
    }
}
