/*
 * Runs a whale-hunt ship encounter. PequodBeach searches around a shack for an even shore to beach
 * a wreck on. PequodBreaker damages the hull once per voyage on a server RPC, then rolls it and
 * plays impact sounds. PequodBoardingPass parks the whale boss and hauls the ship beside it before
 * boarding starts. PequodGripPose poses a player's hands on a rail grip.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    internal static class PequodBeach
    {
        /// <summary>
        /// Random probes widen in three rings. Attempts 0–1999 reach 180–850 m from the shack, the
        /// next 1600 reach 1800 m and the last 1200 reach 3600 m. The method returns null when all
        /// 4800 probes fail.
        /// </summary>
        internal static HuntSite Find(Vector3 shack, System.Random random)
        {
            var world = WorldGenerator.instance; var water = ZoneSystem.instance.m_waterLevel;
            for (var attempt = 0; attempt < 4800; attempt++)
            {
                var wander = attempt < 2000 ? 850 : attempt < 3600 ? 1800 : 3600;
                var distance = Mathf.Lerp(180f, wander, (float)random.NextDouble()); var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                var point = shack + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                if (point.x * point.x + point.z * point.z > 9500f * 9500f) continue;
                var biome = world.GetBiome(point); if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest) continue;
                var ground = world.GetHeight(point);
                if (ground < water + 0.85f || ground > water + 2.2f) continue;
                // Central differences over 16 m on each axis give the horizontal downhill
                // direction. Flat ground yields zero and is rejected next.
                var down = new Vector3(world.GetHeight(point - Vector3.right * 8f) - world.GetHeight(point + Vector3.right * 8f), 0, world.GetHeight(point - Vector3.forward * 8f) - world.GetHeight(point + Vector3.forward * 8f)).normalized;
                // The sea must be at least 0.5 m deep 24 m downhill and 2 m deep 55 m out, while
                // the ground 10 m inland must stand at least 1 m above water.
                if (down == Vector3.zero || world.GetHeight(point + down * 24f) > water - 0.5f || world.GetHeight(point + down * 55f) > water - 2f || world.GetHeight(point - down * 10f) < water + 1f) continue;
                var sideways = Vector3.Cross(down, Vector3.up); var dry = true;
                // Seven stripes 3 m apart along the shore, from -9 to +9 m, must each stay within
                // 0.85 m of the centre ground. Their points 4 m inland must stay at least 0.6 m
                // above water and between 0.3 m below and 0.95 m above the centre. The loop stops
                // at the first stripe that fails.
                for (var side = -9; side <= 9 && dry; side += 3)
                {
                    var stripe = point + sideways * side;
                    var shelf = world.GetHeight(stripe - down * 4f);
                    dry = Mathf.Abs(world.GetHeight(stripe) - ground) < 0.85f && shelf >= water + 0.6f && shelf < ground + 0.95f && shelf > ground - 0.3f;
                }
                // A site is rejected if any ZDO within 23 m has a nonzero creator or is the shack.
                // The wreck sits 0.2 m into the ground, with its yaw running along the shore.
                if (dry && !ZDOMan.instance.m_objectsByID.Values.Any(z => (z.GetPosition() - new Vector3(point.x, ground, point.z)).sqrMagnitude < 23f * 23f && (z.GetLong(ZDOVars.s_creator) != 0 || z.GetPrefab() == "BetterAngling_IshmaelsShack".GetStableHashCode())))
                    return new HuntSite { Kind = "wreck", Beached = true, X = point.x, Z = point.z, Y = ground - 0.2f, Yaw = Quaternion.LookRotation(sideways).eulerAngles.y };
            }
            return null;
        }
    }

    public sealed class PequodBreaker : MonoBehaviour
    {
        internal const string Rpc = "BA_PequodBreaker";
        internal const string Mark = "eh_breakerVoyage";
        private double heard = -1;
        private ZNetView view;
        private Ship ship;

        private void Start()
        {
            view = GetComponent<ZNetView>(); ship = GetComponent<Ship>();
            if (view.IsValid()) view.Register<string>(Rpc, OnBreaker);
        }

        /// <summary>
        /// Only the owner acts, and only on RPCs from the server peer whose voyage matches
        /// eh_voyage and is not yet marked, so each voyage hits the hull once. The damage is a
        /// fifth of WearNTear's m_health value.
        /// </summary>
        private void OnBreaker(long sender, string voyage)
        {
            var data = view.GetZDO();
            if (!view.IsOwner() || sender != ZRoutedRpc.instance.GetServerPeerID()
                || string.IsNullOrEmpty(voyage) || data.GetString("eh_voyage", "") != voyage || data.GetString(Mark, "") == voyage) return;
            data.Set(Mark, voyage); MobyStoredTime.WriteMobyTime(data, "eh_breakerTime", MobySession.Now);
            var wear = ship.GetComponent<WearNTear>(); wear.ApplyDamage(wear.m_health * 0.2f, null);
        }

        internal float Age
        {
            get
            {
                var data = view?.GetZDO();
                // Without a ZDO or a stored time, the breaker time is taken as -100, which puts
                // the age past both effect windows for any non-negative session time.
                return (float)(MobySession.Now - (data != null ? MobyStoredTime.ReadMobyTime(data, "eh_breakerTime", -100) : -100));
            }
        }

        private void FixedUpdate()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || ship.m_body.isKinematic) return;
            var age = Age / 3.8f; if (age < 0f || age >= 1f) return;
            if (!string.IsNullOrEmpty(view.GetZDO().GetString("BA_eternal_ship", ""))) return;
            var forward = transform.forward;
            var roll = Vector3.SignedAngle(Vector3.ProjectOnPlane(Vector3.up, forward), transform.up, forward);
            // The target list, 49·sin²(πt), peaks at 49° halfway through (1.9 s) and returns to 0.
            // The roll error times a gain of 4 becomes a rate clamped to ±85°/s. For example, a
            // roll of 30° at the peak gives (49 - 30) · 4 = 76°/s.
            var listTarget = Mathf.Clamp((49f * Mathf.Pow(Mathf.Sin(age * Mathf.PI), 2f) - roll) * 4f, -85f, 85f) * Mathf.Deg2Rad;
            // Replaces only the angular velocity about the forward axis, leaving pitch and yaw
            // motion as they are.
            ship.m_body.angularVelocity += forward * (listTarget - Vector3.Dot(ship.m_body.angularVelocity, forward));
        }

        private void Update()
        {
            if (Application.isBatchMode || view == null || !view.IsValid()) return;
            var age = Age; if (age < 0 || age > 1.5f) return;
            var voyage = MobyStoredTime.ReadMobyTime(view.GetZDO(), "eh_breakerTime", -100);
            // heard remembers the breaker time last played, so each break sounds once per client.
            if (voyage == heard) return; heard = voyage;
            AudioSource.PlayClipAtPoint(WhaleAudio.Clip(WhaleSound.TailImpact), transform.position, 0.85f);
            AudioSource.PlayClipAtPoint(HuntImpactAudio.Timber, transform.position, 0.55f);
        }
    }

    internal static class PequodBoardingPass
    {
        private const string PassId = "eh_berthId";
        internal const string Mark = "eh_berthMark";
        internal const string Yaw = "eh_berthYaw";
        internal const string Side = "eh_berthSide";

        /// <summary>
        /// The haul counts as planned when the pass id written by HoldAndClose matches the ship's
        /// BA_eternal_ship value. Alongside also requires the stored haul duration to have run out.
        /// </summary>
        internal static bool Planned(ZDO ship) { return ship.GetString(PassId, "") != "" && ship.GetString(PassId, "") == ship.GetString("BA_eternal_ship", ""); }
        internal static bool Alongside(ZDO ship) { return Planned(ship) && MobySession.Now >= MobyStoredTime.ReadMobyTime(ship, "eh_haulStart", 0) + ship.GetFloat("eh_haulDuration", 0); }

        internal static void HoldAndClose(WhiteWhaleBoss boss, Ship ship, float water, float dt)
        {
            var data = boss.Data; var body = boss.Character.m_body;
            var shipData = ship.GetComponent<ZNetView>().GetZDO();
            // The first call stores a hold point 1.6875 m below the water, plus the current yaw.
            // Later calls keep the whale pinned there.
            if (!data.GetBool("eh_holding", false))
            { var boarding = body.position; boarding.y = water - 1.6875f; data.Set("ww_boardOrigin", boarding); data.Set("eh_holdYaw", body.rotation.eulerAngles.y); data.Set("eh_holding", true); }
            var point = data.GetVec3("ww_boardOrigin", body.position);
            var courseYaw = data.GetFloat("eh_holdYaw", 0f); var course = Quaternion.Euler(0, courseYaw, 0f);
            // Velocities are zeroed before the body turns kinematic. After that, the whale moves
            // only through MoveBody, sinking or rising toward the hold depth at up to 8 m/s.
            boss.Speed = boss.TurnRate = boss.TurnAcceleration = 0; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.isKinematic = true; }
            var water0 = point; water0.y = Mathf.MoveTowards(body.position.y, point.y, 8f * dt);
            boss.MoveBody(water0, course, 0, dt, 0);
            if (!Planned(shipData))
            {
                // The first stroke needs a hunt member actually aboard the hull.
                if (!Player.GetAllPlayers().Any(p => !p.IsDead() && ship.IsPlayerInBoat(p) && EternalHuntCombat.Member(data, p))) return;
                var from = ship.m_body.position; var side = course * Vector3.right;
                // The berth goes on whichever side of the whale the ship is already on. Its
                // distance is 6.125 m, plus the half beam clamped to 1.7–2.35 m, plus 0.45 m. A 4
                // m wide float collider gives 8.575 m.
                var sign = Vector3.Dot(from - point, side) >= 0 ? 1 : -1;
                var beam = Mathf.Clamp(ship.m_floatCollider.size.x * 0.5f, 1.7f, 2.35f);
                var target = point + side * (sign * (6.125f + beam + 0.45f));
                target.y = water; var yaw = ship.m_body.rotation.eulerAngles.y; var wanted = course.eulerAngles.y;
                // Flips the wanted heading when the hull points more than 90° from the whale's
                // course, so the ship turns the short way.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, wanted)) > 90) wanted += 180;
                shipData.Set("eh_haulFrom", from); shipData.Set("eh_haulYaw", yaw); shipData.Set(Mark, target); shipData.Set(Yaw, wanted);
                // The haul takes one second per 8 m, clamped to 2–8 s: 40 m gives 5 s and 10 m
                // gives 2 s.
                shipData.Set("eh_haulDuration", Mathf.Clamp(Vector3.Distance(from, target) / 8f, 2f, 8f));
                MobyStoredTime.WriteMobyTime(shipData, "eh_haulStart", MobySession.Now);
                // The pass id is written last, so Planned turns true only once every haul value is
                // stored. After that, the plan is not rebuilt.
                data.Set(Side, sign); shipData.Set(PassId, EternalHuntCombat.Id(data));
            }
            // Boarding starts once the haul time has passed, with the hull within 0.35 m of its
            // mark and the whale within 0.15 m of hold depth.
            if (Alongside(shipData) && Vector3.Distance(ship.m_body.position, shipData.GetVec3(Mark, point)) < 0.35f && Mathf.Abs(water0.y - point.y) < 0.15f)
                boss.SetMove(WhiteWhaleMove.Boarding);
        }

        internal static void MoveHull(Rigidbody body, ZDO ship)
        {
            // SmoothStep clamps progress to 0..1, so the hull waits at eh_haulFrom before the
            // start and stays on the mark afterwards. The duration is floored at 0.1 s. Only yaw
            // is set, so pitch and roll are levelled.
            var phase = Mathf.SmoothStep(0f, 1f, (float)(MobySession.Now - MobyStoredTime.ReadMobyTime(ship, "eh_haulStart", 0))
                / Mathf.Max(0.1f, ship.GetFloat("eh_haulDuration", 0)));
            body.MovePosition(Vector3.Lerp(ship.GetVec3("eh_haulFrom", EternalHuntArena.ShipPoint), ship.GetVec3(Mark, EternalHuntArena.ShipPoint), phase));
            body.MoveRotation(Quaternion.Euler(0f, Mathf.LerpAngle(ship.GetFloat("eh_haulYaw", 0), ship.GetFloat(Yaw, 0), phase), 0f));
        }
    }

    [DefaultExecutionOrder(10020)]
    public sealed class PequodGripPose : MonoBehaviour
    {
        private Player sailor;
        private Hand left, right;
        private Transform lastAttach;
        private Chair localGrip; private PequodVisual remoteShip; private ZDOID remoteShipId;
        private bool holding, stowedItems;
        private Chair activeGrip;     // local plank or remote rail-local attach point; null releases IK
        private void Awake() { sailor = GetComponentInParent<Player>(); }
        /// <summary>
        /// For the owner, the attach point is mapped to one of the ship's rail grips, and this
        /// lookup reruns only when the attach point changes. A remote player must show the
        /// attach_mast animator flag. Their grip is the one whose ship-local position lies within
        /// 0.2 m of the synced relative position.
        /// </summary>
        private Chair FindGrip()
        {
            if (sailor.IsDead() || sailor.m_nview == null || !sailor.m_nview.IsValid()) return null;
            if (sailor.m_nview.IsOwner())
            {
                var attach = sailor.GetAttachPoint();
                if (attach != lastAttach)
                {
                    // Resolve the chair only when the attach point changes.
                    lastAttach = attach; localGrip = null;
                    var visual = attach != null ? attach.GetComponentInParent<PequodVisual>() : null;
                    if (visual != null) foreach (var grip in visual.RailGrips) if (grip != null && grip.m_attachPoint == attach) { localGrip = grip; break; }
                }
                return attach != null ? localGrip : null;
            }
            if (!sailor.m_animator.GetBool(ZSyncAnimation.GetHash("attach_mast"))) return null;
            var zdo = sailor.m_nview.GetZDO();
            var hull = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
            if (hull.IsNone()) return null;
            if (hull != remoteShipId || remoteShip == null)
            { remoteShipId = hull; remoteShip = ZNetScene.instance?.FindInstance(hull)?.GetComponent<PequodVisual>(); }
            if (remoteShip == null) return null;
            var anchor = zdo.GetVec3(ZDOVars.s_relPosHash, Vector3.zero);
            foreach (var grip in remoteShip.RailGrips)
            {
                if (grip == null) continue;
                var local = remoteShip.transform.InverseTransformPoint(grip.m_attachPoint.position);
                if ((local - anchor).sqrMagnitude < 0.04f) return grip;
            }
            return null;
        }

        private void Update()
        {
            if (sailor.m_animator == null) return;
            activeGrip = FindGrip();
            // On release, hand items are shown again only if this component hid them and both
            // hands are still empty. Both flags then reset.
            if (activeGrip == null) { if (holding && stowedItems && !sailor.IsDead() && sailor.m_leftItem == null && sailor.m_rightItem == null) sailor.ShowHandItems(false, false); holding = stowedItems = false; return; }
            // The owner hides tools on the first grip frame only.
            if (!holding && sailor == Player.m_localPlayer) stowedItems = sailor.HideHandItems(false, false);
            holding = true;
            if (!sailor.m_animator.isHuman) return;
            if (left == null) { left = new Hand(sailor.m_animator, -1); right = new Hand(sailor.m_animator, 1); }
        }

        private void OnAnimatorIK(int layer)
        {
            if (activeGrip == null || left == null) return;
            left.Hold(activeGrip.transform, true); right.Hold(activeGrip.transform, true);
        }

        private void LateUpdate()
        {
            // OnAnimatorIK first steers both arms with IK. This pass then sets the bones directly
            // after animation, aiming the arm, turning the wrist and curling the fingers.
            if (activeGrip == null || left == null) return;
            left.Hold(activeGrip.transform, false); right.Hold(activeGrip.transform, false);
        }

        private sealed class Hand
        {
            private readonly int side;
            private readonly Animator animator;
            private readonly Transform upper, lower, wrist, middle;
            private readonly Transform[] fingers = new Transform[12];

            internal Hand(Animator animator, int side)
            {
                this.side = side; this.animator = animator;
                var left = side < 0;
                upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                wrist = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                var start = left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal;
                // The twelve bones starting from the index proximal cover the index, middle, ring
                // and little fingers, three joints each. fingers[3] is therefore the middle
                // finger's proximal joint.
                for (var i = 0; i < fingers.Length; i++) fingers[i] = animator.GetBoneTransform(start + i);
                middle = fingers[3];
            }

            internal void Hold(Transform rail, bool ik)
            {
                if (upper == null || lower == null || wrist == null || middle == null) return;
                var shoulder = PequodShipArt.RopeShoulder(side);
                // The grip point lies 83% of the way from the rope belly to this hand's shoulder
                // point, in rail space. right points outward for each hand.
                var hold = rail.TransformPoint(Vector3.Lerp(PequodShipArt.RopeBelly, shoulder, 0.83f));
                var right = rail.TransformDirection((shoulder - PequodShipArt.RopeBelly) * side).normalized;
                var forward = Vector3.ProjectOnPlane(rail.forward, right).normalized;
                var up = Vector3.Cross(right, forward).normalized;
                var wristRotation = Quaternion.LookRotation(up, forward);

                var middleOffset = Quaternion.Inverse(wrist.rotation) * (middle.position - wrist.position);
                // Subtracting the rotated wrist-to-knuckle offset places the middle knuckle, not
                // the wrist, 0.057 m below and 0.013 m behind the grip point.
                var target = hold - up * 0.057f - forward * 0.013f - wristRotation * middleOffset;
                if (ik)
                {
                    var goal = side < 0 ? AvatarIKGoal.LeftHand : AvatarIKGoal.RightHand;
                    var hint = side < 0 ? AvatarIKHint.LeftElbow : AvatarIKHint.RightElbow;
                    animator.SetIKPositionWeight(goal, 1f); animator.SetIKPosition(goal, target);
                    animator.SetIKHintPositionWeight(hint, 0.85f);
                    animator.SetIKHintPosition(hint, upper.position + rail.right * side * 0.35f - rail.up * 0.36f - rail.forward * 0.15f);
                    return;
                }
                HaulingAnimation.AimArm(upper, lower, wrist, target, rail.right * side - rail.up * 0.7f - rail.forward * 0.35f, 1f);
                wrist.rotation = wristRotation;
                // The loop steps by three, once per finger. The three joints curl 18°, 53° and
                // 58°, and the proximal spread runs -3°, -1°, 1° and 3° from index to little,
                // mirrored by side.
                for (var finger = 0; finger < fingers.Length; finger += 3)
                {
                    if (fingers[finger] != null) fingers[finger].localRotation = Quaternion.Euler(18f, 0, (finger / 3 - 1.5f) * side * 2f);
                    if (fingers[finger + 1] != null) fingers[finger + 1].localRotation = Quaternion.Euler(53f, 0, 0);
                    if (fingers[finger + 2] != null) fingers[finger + 2].localRotation = Quaternion.Euler(58f, 0, 0);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    internal static class PequodGripPlayerPatch
    {
        /// <summary>
        /// Skipped in batch mode. The component goes on the animator's object so that Unity calls
        /// its OnAnimatorIK.
        /// </summary>
        private static void Postfix(Player __instance) { if (!Application.isBatchMode) __instance.m_animator.gameObject.AddComponent<PequodGripPose>(); }
    }
}
