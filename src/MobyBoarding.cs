/*
 * Turns the whale boss into a platform that players can climb onto and stab during its boarding
 * phase. Tick first steers the whale into a lane beside the ship and latches into the Boarding
 * move. From then on it builds the walkable back and ropes, holds the whale near a stored origin,
 * advances rounds and drives the roll. Strike counts qualifying melee stabs in the per-wound
 * counters "ww_scar0".."ww_scar2" on the boss ZDO and sets the boss's health from the total.
 * Update runs the Eternal variant every frame, and the static Live field points at the instance
 * this client last engaged with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    // Moby's back becomes a walkable deck: four overlapping sections form one continuous back.
    public sealed class MobyBoarding : MonoBehaviour
    {
        internal WhiteWhaleBoss Boss;
        /// <summary>
        /// Sums the three wound counters after capping each one; with a scale of 1 the total tops
        /// out at 27, the figure used in every message.
        /// </summary>
        internal int Stabs => StabCount(Boss.Data);
        /// <summary>
        /// A missing or out-of-range "ww_scarScale" becomes 1 to 32, so a counter of 0 or 1000 can
        /// never zero or overflow the stab targets.
        /// </summary>
        internal static int CrewScale(ZDO data) => Mathf.Clamp(data.GetInt("ww_scarScale", 1), 1, 32);
        /// <summary>
        /// The number of stabs each wound needs per round; for example, a scale of 2 gives 6, and
        /// MaxWoundHits then allows 18 across the three rounds.
        /// </summary>
        internal int PerWound => 3 * CrewScale(Boss.Data);
        internal int MaxWoundHits => 3 * PerWound;
        /// <summary>
        /// Each counter is capped separately before summing; with scale 1, counters of 5, 12 and -1
        /// give 5 + 9 + 0 = 14.
        /// </summary>
        internal static int StabCount(ZDO data) => Mathf.Clamp(data.GetInt("ww_scar0", 0), 0, 9 * CrewScale(data)) + Mathf.Clamp(data.GetInt("ww_scar1", 0), 0, 9 * CrewScale(data)) + Mathf.Clamp(data.GetInt("ww_scar2", 0), 0, 9 * CrewScale(data));
        internal int Round => Mathf.Clamp(Boss.Data.GetInt("ww_boardRound", 0), 0, 2);
        /// <summary>
        /// The Eternal variant treats any positive stored time as a flag, while the normal hunt
        /// compares the stored end time with the session clock.
        /// </summary>
        internal bool Intermission => Boss.Eternal ? MobyStoredTime.ReadMobyTime(Boss.Data, "ww_roundUntil", 0) > 0 : MobyStoredTime.ReadMobyTime(Boss.Data, "ww_roundUntil", 0) > MobySession.Now;
        internal int WoundHits(int i) => Mathf.Clamp(Boss.Data.GetInt("ww_scar" + i, 0), 0, MaxWoundHits);
        /// <summary>
        /// The raw counter is interpreted through MobyRealmRules together with the current round,
        /// so progress is measured within the round rather than across the whole fight.
        /// </summary>
        internal int ScarProgress(int i) => MobyRealmRules.ScarProgress(Boss.Data.GetInt("ww_scar" + i, 0), Round, CrewScale(Boss.Data));
        /// <summary>
        /// True only when all three wounds sit exactly at PerWound; this blocks further strikes and
        /// triggers the round break in Strike.
        /// </summary>
        private bool RoundComplete => Enumerable.Range(0, 3).All(i => ScarProgress(i) == PerWound);
        /// <summary>
        /// Positions are in the whale's body space, already multiplied by 1.25 to match the scale
        /// Build gives the fittings.
        /// </summary>
        internal static readonly Vector3[] Wounds = new Vector3[]
        {
            new Vector3(-0.7f, 5.35f, 2), new Vector3(0.7f, 5.6f, 8), new Vector3(-0.5f, 5.55f, 14)
        }.Select(p => p * 1.25f).ToArray();
        internal Vector3 WoundWorld(int i) => transform.TransformPoint(Wounds[i]);

        // Feet must be on the enormous silhouette itself.
        internal bool IsAboard(Player p) => WithinBack(p) && p.IsOnGround();

        /// <summary>
        /// The player's position is divided by 1.25 to return to the unscaled back frame, then
        /// tested against a box above the dorsal surface; a null or dead player is never within it.
        /// </summary>
        internal bool WithinBack(Player p)
        {
            if (p == null || p.IsDead()) return false;
            Vector3 local = transform.InverseTransformPoint(p.transform.position) / 1.25f;
            return Mathf.Abs(local.x) < 3 && local.z > -4 && local.z < 18 &&
                local.y > 3.8f && local.y < 8;
        }

        /// <summary>
        /// Set only while Strike applies its own accounting damage, so other damage hooks can tell
        /// these hits apart.
        /// </summary>
        internal bool ApplyingStab;
        /// <summary>
        /// Every mesh generated here is kept so that OnDestroy can free it.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<MobyWound> woundMarks = new List<MobyWound>();
        /// <summary>
        /// Records only the collider pairs this component switched off, so OnDestroy re-enables
        /// those and no others.
        /// </summary>
        private readonly List<KeyValuePair<Collider, Collider>> hullPairs =
            new List<KeyValuePair<Collider, Collider>>();
        private GameObject fittings;
        private MobyWoundPalette woundPalette;
        internal static MobyBoarding Live;
        /// <summary>
        /// Time.time deadlines that throttle the hull scan to 1 s, the aboard prompt to 12 s and
        /// the wrong-weapon hint to 4 s.
        /// </summary>
        private float nextHullCheck, nextPrompt, nextWarning;
        /// <summary>
        /// Holds the index of the last warned roll cycle; -1 means none has been warned, and Strike
        /// resets it when a break begins.
        /// </summary>
        private int warnedRoll = -1;
        /// <summary>
        /// Non-null during a climb, so Board refuses a second one.
        /// </summary>
        private Player climbing;
        private Material hemp;
        private MobyBoardRope railLine;
        private MobyHempLine crossing;
        /// <summary>
        /// Points 0 to 24 form the spiral wrapped on the rail, and points 25 to 41 form the 17-step
        /// sag across to the eye.
        /// </summary>
        private readonly Vector3[] crossingPath = new Vector3[42];

        /// <summary>
        /// The approach branch returns early, so fittings are built, rounds advanced and the roll
        /// applied only after the move has switched to Boarding.
        /// </summary>
        internal void Tick(Ship ship, float water, float dt)
        {
            if (!Boss.Eternal || EternalHuntCombat.LocalMember(Boss.Data)) Live = this;
            ProtectBoardingBoat(ship);
            if (Boss.Move == WhiteWhaleMove.BoardingApproach)
            {
                if (Boss.Eternal)
                {
                    // Eternal hunts hand the whole approach to PequodBoardingPass and skip the
                    // lane logic below.
                    PequodBoardingPass.HoldAndClose(Boss, ship, water, dt);
                    return;
                }
                // Moby is too large for one abrupt grab. Use a path wide enough to clear
                // Pequod's full timber, line up with its course, then hold station while it slides in.
                float side = Boss.Data.GetFloat("ww_boardSide", 0);
                // Zero means no side has been chosen yet. The choice is stored in the ZDO so it
                // stays fixed for the rest of the approach.
                if (side == 0)
                {
                    // Picks the ship side the whale is already on; a dot product of exactly 0
                    // counts as the right side.
                    side = Vector3.Dot(transform.position - ship.transform.position, ship.transform.right) >= 0 ? 1 : -1;
                    Boss.Data.Set("ww_boardSide", side);
                }
                // Radius along the same lateral axis, plus Moby's clearance.
                float broadside = ship.m_floatCollider.transform.TransformVector(Vector3.right * ship.m_floatCollider.size.x).magnitude * 0.5f;
                Vector3 lane = ship.transform.position + ship.transform.right * (side * (6.125f + broadside + 3));
                // The assembly point lies 38 units behind the lane point, so the whale first lines
                // up astern before closing in.
                Vector3 assembly = lane - ship.transform.forward * 38;
                // The lined-up flag latches once the whale is within 9 units horizontally of the
                // assembly point; nothing here clears it.
                if (!Boss.Data.GetBool("ww_boardLinedUp", false) &&
                    Vector3.ProjectOnPlane(assembly - transform.position, Vector3.up).magnitude < 9)
                    Boss.Data.Set("ww_boardLinedUp", true);
                float reach = Vector3.ProjectOnPlane(lane - transform.position, Vector3.up).magnitude;
                // Once lined up, the goal moves ahead of the lane as the whale closes in: a reach
                // of 12 or more aims at the lane point, 6 aims 4 units ahead and 0 aims 8 units
                // ahead.
                Vector3 goal = Boss.Data.GetBool("ww_boardLinedUp", false)
                    ? lane + ship.transform.forward * Mathf.Lerp(0, 8, 1 - Mathf.Clamp01(reach / 12))
                    : assembly;
                // Speed is a quarter of the remaining distance, held between 2 and 10, and the
                // whale swims 1.75 below the water line.
                Boss.Swim(goal, Mathf.Clamp(reach * 0.25f, 2, 10), water - 1.75f, dt);
                // The switch needs the latch, a distance under 4 and headings within about 32
                // degrees of each other (dot above 0.85).
                if (Boss.Data.GetBool("ww_boardLinedUp", false) && reach < 4 &&
                    Vector3.Dot(transform.forward, ship.transform.forward) > 0.85f)
                {
                    Boss.SetMove(WhiteWhaleMove.Boarding);
                    // Freeze Moby's body at the boarding origin; the standing position below is anchored to it.
                    Boss.Data.Set("ww_boardOrigin", Boss.Character.m_body.position);
                    Boss.Character.m_body.isKinematic = true;
                    if (!Boss.Eternal)
                        MobyRealm.Say("BOARD THE WHITE WHALE — three rounds. Stab each old wound three times, then brace for his roll!");
                }
                return;
            }
            // Only once boarding has begun are the back and its ropes shown.
            Build();
            fittings.SetActive(true);
            Boss.Character.m_body.isKinematic = true;
            // When the Eternal boarding controller returns false, movement, marks and prompts are
            // skipped for this tick.
            if (Boss.Eternal && !GetComponent<EternalBoarding>().Tick()) return;

            double roundEnds = MobyStoredTime.ReadMobyTime(Boss.Data, "ww_roundUntil", 0);
            // Only the normal hunt advances rounds here. Clearing "ww_roundUntil" ends the
            // intermission, and "ww_roundBegan" restarts the roll timer for the new round.
            if (!Boss.Eternal && roundEnds > 0 && MobySession.Now >= roundEnds)
            {
                Boss.Data.Set("ww_boardRound", Mathf.Min(2, Round + 1));
                MobyStoredTime.WriteMobyTime(Boss.Data, "ww_roundUntil", 0);
                MobyStoredTime.WriteMobyTime(Boss.Data, "ww_roundBegan", MobySession.Now);
                MobyRealm.Say("ROUND " + (Round + 1) + " — the old wounds are exposed again!");
            }
            float age = Boss.Age;
            bool aboard = IsAboard(Player.m_localPlayer);
            // If no round start is stored, the fallback makes roundTime equal the boss's age.
            double roundTime = MobySession.Now - MobyStoredTime.ReadMobyTime(Boss.Data, "ww_roundBegan", MobySession.Now - age);
            // Warn once per roll cycle.
            int nextRoll = (int)(roundTime / 13);
            if (!Boss.Eternal && !Intermission && roundTime % 13 > 7 && warnedRoll != nextRoll)
            {
                warnedRoll = nextRoll;
                MobyRealm.Say("HE IS ROLLING — move against the tilt! Crouch to brace.");
            }
            // During a break the roll is fed the time elapsed in the break (break length minus
            // time remaining) instead of the round time.
            float roll = MobyRealmRules.BoardingRoll(Intermission
                ? MobyRealmRules.RoundBreakSeconds - (roundEnds - MobySession.Now) : roundTime, Intermission);
            if (Boss.Eternal && Boss.Data.GetBool("eh_finaleReady", false)) roll = 0;
            // Hold station at the boarding origin rather than chasing Pequod.
            Vector3 stand = Boss.Data.GetVec3("ww_boardOrigin", Boss.Character.m_body.position) +
                new Vector3(Mathf.Sin(age * 0.18f) * 1.2f, 0, Mathf.Sin(age * 0.12f) * 1.5f);
            stand.y = water - 1.6875f + Mathf.Sin(age * 0.75f) * 0.24f;
            Boss.Speed = Boss.Eternal ? 1.2f : aboard ? 1.2f : 0.7f;
            // A holding Eternal whale keeps its stored yaw; otherwise it steers from its current
            // facing.
            Quaternion heading = Boss.Eternal && Boss.Data.GetBool("eh_holding", false)
                ? Quaternion.Euler(0, Boss.Data.GetFloat("eh_holdYaw", 0), 0)
                : Boss.Steer(Boss.Character.m_body.rotation * Vector3.forward, dt);
            Boss.MoveBody(stand, heading, Mathf.Sin(age * 0.4f) * 1.7f, dt, roll);
            RefreshMarks();
            // The round shown is Round + 1, so rounds 0 to 2 appear as 1 to 3.
            if (!Boss.Eternal && aboard && Time.time > nextPrompt)
            {
                nextPrompt = Time.time + 12;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Intermission ? "Hold on! The wounds reopen after his roll."
                    : "Round " + (Round + 1) + " / 3 — " + Stabs + " / 27 stabs. Pike, spear or knife.");
            }
        }

        // The Pequod is a dynamic ship, so these pair guards are renewed while Moby is boarding.
        private void ProtectBoardingBoat(Ship ship)
        {
            if (Time.time < nextHullCheck) return;
            nextHullCheck = Time.time + 1f;
            foreach (Collider obstacle in GetComponentsInChildren<Collider>().Where(
                c => c.enabled && !c.isTrigger))
            {
                foreach (Collider pequod in ship.GetComponentsInChildren<Collider>().Where(
                    c => c.enabled && !c.isTrigger))
                {
                    // Skipping pairs that already ignore each other keeps this scan from adding
                    // them to hullPairs again.
                    if (Physics.GetIgnoreCollision(obstacle, pequod)) continue;
                    Physics.IgnoreCollision(obstacle, pequod);
                    hullPairs.Add(new KeyValuePair<Collider, Collider>(obstacle, pequod));
                }
            }
        }

        // A single convex mesh is a ramp. These four partially overlapping sections follow
        // the back without giving it a vertical cliff edge.
        private void Build()
        {
            // Ends the build if the fittings already exist, so everything below runs at most once
            // per instance.
            if (fittings != null) return;
            fittings = new GameObject("Moby boardable back and ancient ropes");
            fittings.transform.SetParent(transform, false);
            // The back, ropes and wound anchors scale with Moby's body.
            fittings.transform.localScale = Vector3.one * 1.25f;
            for (int stretch = 0; stretch < 4; stretch++)
            {
                // Section centres fall at -2, 2.5, 7 and 11.5, each spanning ±2.4 lengthwise.
                // Neighbours therefore overlap by 0.3; for example, section 0 covers -4.4 to 0.4
                // and section 1 covers 0.1 to 4.9.
                float lowX = -2f + stretch * 4.5f;
                GameObject back = new GameObject("Conforming walkable back");
                back.layer = LayerMask.NameToLayer("Default");
                back.transform.SetParent(fittings.transform, false);
                List<Vector3> points = new List<Vector3>();
                // Each section spans two stations; its top follows Moby's dorsal surface and its
                // base sits at a fixed depth.
                float edge = 2.4f;
                // Two stations times three lateral positions times top and base give 12 vertices,
                // indexed as station × 6 + lateral × 2 + (0 for top, 1 for base).
                foreach (float x in new float[] { lowX - edge, lowX + edge })
                foreach (float side in new float[] { -1.9f, 0, 1.9f })
                {
                    // Samples the dorsal line of the body (angle π/2) at this lengthwise position,
                    // in the shape's 2.1-normalised units, and keeps only its height.
                    float surface = WhaleShape.BodySurface(x / 2.1f, Mathf.PI * 0.5f).y * 2.1f;
                    // The outer edges sit 0.19 lower than the centre line, which slopes the top
                    // toward the flanks.
                    points.Add(new Vector3(side, surface + 0.1f - Mathf.Abs(side) * 0.1f, x));
                    points.Add(new Vector3(side, 3.9f, x));
                }
                Mesh mesh = new Mesh { name = "Moby stable front-back collision section" };
                mesh.vertices = points.ToArray();
                // Twelve triangles close the 12 vertices into one solid block, which the convex
                // collider needs.
                mesh.triangles = new int[] { 0, 4, 6, 4, 10, 6, 1, 7, 5, 5, 7, 11, 0, 6, 1, 1, 6, 7,
                    4, 5, 10, 5, 11, 10, 0, 1, 4, 1, 5, 4, 6, 10, 7, 7, 10, 11 };
                mesh.RecalculateNormals();
                meshes.Add(mesh);
                MeshCollider stretchCollider = back.AddComponent<MeshCollider>();
                stretchCollider.sharedMesh = mesh;
                stretchCollider.convex = true;
            }
            // One hidden hit target for each wound.
            for (int i = 0; i < 3; i++)
            {
                GameObject scar = new GameObject("Old harpoon wound " + (i + 1));
                scar.transform.SetParent(fittings.transform, false);
                // The transform sits 0.55 below the wound, and the sphere centre is raised by the
                // same 0.55, so the sphere stays centred on the wound point.
                scar.transform.localPosition = Wounds[i] / 1.25f - Vector3.up * 0.55f;
                scar.layer = LayerMask.NameToLayer("hitbox");
                SphereCollider wound = scar.AddComponent<SphereCollider>();
                wound.radius = 0.85f;
                wound.center = Vector3.up * 0.55f;
                // A mask of -1 excludes every layer from physical contact, so the sphere only
                // serves as a hit target.
                wound.excludeLayers = new LayerMask { value = -1 };
                MobyWound mark = scar.AddComponent<MobyWound>();
                mark.Boarding = this; mark.Index = i;
                woundMarks.Add(mark);
            }
            foreach (int side in new[] { -1, 1 })
            {
                GameObject gunwale = new GameObject("Ancient boarding rope");
                gunwale.transform.SetParent(fittings.transform, false);
                gunwale.layer = LayerMask.NameToLayer("piece");
                // These are fittings-space coordinates; RopePoint scales the same point by 1.25 in
                // body space to reach the identical world position.
                gunwale.transform.localPosition = new Vector3(side * 4.9f, 1.1f, 0);
                BoxCollider line = gunwale.AddComponent<BoxCollider>();
                line.size = new Vector3(0.7f, 3.2f, 1); line.excludeLayers = new LayerMask { value = -1 };
                MobyBoardRope rope = gunwale.AddComponent<MobyBoardRope>();
                rope.Boarding = this; rope.Side = side;
            }
            // Only a client with visuals has the hemp material.
            hemp = GetComponent<MarineVisual>()?.WhaleRig?.Hemp;
            // Without the hemp material only the colliders exist, and no rope meshes are made.
            if (hemp != null)
            {
                BuildBoardingLine();
            }
        }

        private void RenderRope(Transform parent, string name, MobyHempLine line)
        {
            // Each rope gets its own renderer object sharing the line's mesh. The mesh is added to
            // meshes so that OnDestroy frees it.
            GameObject renderer = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            renderer.transform.SetParent(parent, false);
            renderer.GetComponent<MeshFilter>().sharedMesh = line.Mesh;
            renderer.GetComponent<MeshRenderer>().sharedMaterial = hemp;
            meshes.Add(line.Mesh);
        }

        /// <summary>
        /// The eye centre, in fittings space, sits slightly outboard of the rope colliders at ±4.9.
        /// </summary>
        private static Vector3 EyeBase(int side) => new Vector3(side * 5.13f, 0.87f, 0.12f);

        private void BuildBoardingLine()
        {
            // On each side the line follows the body surface from the lip, loops through an eye
            // and is seized with twine; both sides join into one line.
            List<Vector3> controls = new List<Vector3>();
            foreach (int side in new[] { -1, 1 })
            {
                List<Vector3> eye = new List<Vector3>();
                // Thirty-three points run along the skin from the dorsal line (π/2) down to 0.39
                // rad. The left side mirrors the angle as π − lip, and each point is lifted 0.095
                // along the skin normal.
                for (int i = 0; i <= 32; i++)
                {
                    float axial = i / 32f, lip = Mathf.Lerp(Mathf.PI * 0.5f, 0.39f, axial);
                    if (side < 0) lip = Mathf.PI - lip;
                    Vector3 contact = WhaleShape.BodySurface(
                        (0.12f - 0.31f * Mathf.Cos(lip) * Mathf.Sin(lip)) / 2.1f, lip);
                    eye.Add(contact * 2.1f + MobySkin.Normal(contact.z, lip) * 0.095f);
                }

                Vector3 aperture = EyeBase(side);
                eye.Add(aperture + new Vector3(-side * 0.13f, 0.72f, -0.04f));
                for (int i = 0; i <= 24; i++)
                {
                    float parameter = i / 24f * Mathf.PI * 2;
                    // The radius 0.31(1 + cos) starts at 0.62 and shrinks to 0 halfway round, so
                    // the loop narrows into the eye.
                    float radius = 0.31f * (1 + Mathf.Cos(parameter));
                    eye.Add(aperture + new Vector3(-side * 0.15f * radius, radius,
                        -0.17f * Mathf.Sin(parameter) * (1 - 0.48f * Mathf.Cos(parameter)) + 0.076f * i / 24f));
                }
                eye.Add(aperture + new Vector3(-side * 0.17f, 0.81f, 0.075f));

                Vector3[] eyeSeizing = new Vector3[41];
                for (int i = 0; i < eyeSeizing.Length; i++)
                {
                    // Eight π over the 41 points makes four wraps, rising 0.13 as the twine winds.
                    float twine = i / 40f, parameter = Mathf.PI * 8 * twine;
                    eyeSeizing[i] = aperture + new Vector3(
                        side * (-0.1f - 0.045f * twine + 0.07f * Mathf.Cos(parameter)),
                        0.63f + 0.13f * twine,
                        0.025f + 0.12f * Mathf.Sin(parameter));
                }
                // Render-only; not collider geometry.
                RenderRope(fittings.transform, "Twine seizing on boarding eye", new MobyHempLine(eyeSeizing, 0.018f, false));

                // The left half is reversed so that the line runs from the left eye up to the
                // dorsal line. The right half drops its first point, which coincides with the left
                // half's last (both at angle π/2), so the joined line has no duplicate point.
                if (side < 0) eye.Reverse(); else eye.RemoveAt(0);
                controls.AddRange(eye);
            }

            RenderRope(fittings.transform, "Hemp boarding line with spliced eyes", new MobyHempLine(controls.ToArray(), 0.071f, false));
        }

        internal Vector3 RopePoint(int side) => transform.TransformPoint(new Vector3(side * 4.9f, 1.1f, 0) * 1.25f);

        // Boarding line from the hunting ship's rail to Moby's eye on the berth side.
        private void ShowShipLine(Ship ship)
        {
            // A berth side of 0, or a started finale, hides any existing rail line and returns.
            int side = Boss.Data.GetInt("eh_berthSide", 0);
            if (side == 0 || EternalFinale.Started(Boss.Data))
            {
                if (railLine != null) railLine.gameObject.SetActive(false);
                return;
            }
            Vector3 source = RopePoint(side);
            // Uses the ship side facing the whale's rope, so the rail end lands on the near
            // gunwale.
            float sign = ship.transform.InverseTransformPoint(source).x < 0 ? -1 : 1;
            Vector3 rail = ship.transform.TransformPoint(sign * 1.85f, 1.38f, 0);
            if (railLine == null)
            {
                GameObject gunwale = new GameObject("Pequod boarding line");
                gunwale.transform.SetParent(fittings.transform, false);
                gunwale.layer = LayerMask.NameToLayer("piece");
                SphereCollider line = gunwale.AddComponent<SphereCollider>();
                line.radius = 0.41f; line.excludeLayers = new LayerMask { value = -1 };
                railLine = gunwale.AddComponent<MobyBoardRope>();
                railLine.Boarding = this; railLine.Rail = true;
            }
            railLine.gameObject.SetActive(true);
            railLine.Side = side;
            railLine.transform.position = rail;
            // Without hemp only the collider is positioned, and the visual crossing is neither
            // built nor updated.
            if (hemp == null) return;
            railLine.transform.rotation = ship.transform.rotation;
            // The rail end is wrapped in a spiral, then the line sags across to Moby's eye.
            const float scale = 1.25f;
            for (int i = 0; i <= 24; i++)
            {
                // The rail wrap steps by π/6, so the 24 steps make four turns rising 0.004 each.
                // Values are divided by 1.25 because the rope inherits the fittings scale.
                float parameter = i * Mathf.PI / 6f;
                crossingPath[i] = new Vector3(sign * Mathf.Cos(parameter) * 0.15f, 0.004f * i,
                    Mathf.Sin(parameter) * 0.27f) / scale;
            }
            Vector3 boatEye = railLine.transform.InverseTransformPoint(fittings.transform.TransformPoint(EyeBase(side)));
            // The sag is 12% of the span, capped at 0.32.
            float sag = Mathf.Min(0.32f, Vector3.Distance(crossingPath[24], boatEye) * 0.12f);
            Vector3 down = railLine.transform.InverseTransformDirection(Vector3.down);
            for (int i = 25; i < crossingPath.Length; i++)
            {
                float blend = (i - 24) / 17f;
                // The dip 4b(1 − b) reaches the full sag midway and returns to 0 at the last
                // point, so the line ends exactly at the eye.
                crossingPath[i] = Vector3.Lerp(crossingPath[24], boatEye, blend) + down * (4 * blend * (1 - blend) * sag);
            }
            if (crossing == null)
            {
                // The line is created once and afterwards only updated from the refilled path.
                crossing = new MobyHempLine(crossingPath, 0.047f / scale, true);
                RenderRope(railLine.transform, "Pequod hemp warp", crossing);
            }
            else crossing.Update(crossingPath);
        }

        /// <summary>
        /// Refuses the call unless the whale is in the Boarding move and the player is the live
        /// local one and is not already climbing. The side must be ±1, and the player must be
        /// within 7 of that rope and not yet aboard. Eternal hunts need an authorised call;
        /// otherwise the request goes to EternalBoarding.
        /// </summary>
        internal bool Board(Player p, int side, bool authorized = false)
        {
            if (Boss.Move != WhiteWhaleMove.Boarding || p == null || p != Player.m_localPlayer ||
                p.IsDead() || climbing != null || Mathf.Abs(side) != 1) return false;
            Vector3 rope = RopePoint(side);
            if (Vector3.Distance(p.transform.position, rope) > 7f || IsAboard(p)) return false;
            if (Boss.Eternal && !authorized) return GetComponent<EternalBoarding>().RequestPassage(p, side);
            StartCoroutine(Climb(p, side));
            return true;
        }

        // The character is not made kinematic; it is eased along the climb and finally placed
        // on the back.
        private IEnumerator Climb(Player p, int side)
        {
            climbing = p;
            Vector3 start = p.transform.position;
            float began = Time.time;
            // Detaches the player from anything they are attached to before the climb moves them.
            p.AttachStop();
            while (p != null && !p.IsDead() && Boss != null && Boss.Move == WhiteWhaleMove.Boarding &&
                (!Boss.Eternal || EternalHuntCombat.LocalMember(Boss.Data)) && Time.time - began < 1.25f)
            {
                // Smoothstep over 1.25 s, plus a sine arc that peaks 0.6 high halfway through; the
                // target is recomputed each step from the whale's current transform.
                float eased = Mathf.SmoothStep(0, 1, (Time.time - began) / 1.25f);
                Vector3 targetAtArrival = transform.TransformPoint(new Vector3(side * 0.9f, 5.3f, 0) * 1.25f);
                p.m_body.position = Vector3.Lerp(start, targetAtArrival, eased) + Vector3.up * Mathf.Sin(eased * Mathf.PI) * 0.6f;
                p.transform.position = p.m_body.position;
                p.m_body.linearVelocity = Vector3.zero;
                // Keeps the recorded peak height at the current height throughout, so the lift is
                // not counted as a drop.
                p.m_maxAirAltitude = p.transform.position.y;
                // Follow Moby's still-moving back for the whole climb.
                yield return new WaitForFixedUpdate();
            }
            // The final placement happens only if every condition still holds; otherwise the
            // player stays where the last step left them.
            if (p != null && !p.IsDead() && Boss != null && Boss.Move == WhiteWhaleMove.Boarding &&
                (!Boss.Eternal || EternalHuntCombat.LocalMember(Boss.Data)))
            {
                MobySession.MovePlayer(p, transform.TransformPoint(new Vector3(
                    side * 0.9f, 5.3f, 0) * 1.25f), transform.rotation);
            }
            climbing = null;
        }

        internal void Strike(HitData hit)
        {
            // Eternal hunts do not count stabs here.
            if (Boss.Eternal) return;
            if (Boss.Move != WhiteWhaleMove.Boarding || Boss.Character.IsDead() || Intermission || RoundComplete) return;
            Player attacker = hit.GetAttacker() as Player;
            Skills.SkillType skill = hit.m_skill;
            bool eligible = skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Knives;
            // A stab counts against the old wound nearest the hit point.
            int i = -1;
            // The loop takes the first wound within 2.25 in index order, so a hit near two wounds
            // goes to the lower index.
            for (int w = 0; w < 3; w++)
                if (Vector3.Distance(hit.m_point, WoundWorld(w)) < 2.25f) { i = w; break; }
            if (!hit.m_ranged && eligible && hit.m_damage.m_pierce > 0 && IsAboard(attacker) && i >= 0)
            {
                int hits = Boss.Data.GetInt("ww_scar" + i, 0);
                // A wound already at its target takes no more stabs. One 0.65 s cooldown is shared
                // by all wounds, and the -10 default lets the first stab through.
                if (ScarProgress(i) >= PerWound || MobySession.Now - MobyStoredTime.ReadMobyTime(Boss.Data, "ww_stab", -10) < 0.65) return;
                Boss.Data.Set("ww_scar" + i, hits + 1);
                MobyStoredTime.WriteMobyTime(Boss.Data, "ww_stab", MobySession.Now);
                float health = MobyRealmRules.BoardingRemaining(Stabs, 1);
                HitData scarHit = new HitData { m_point = hit.m_point, m_skill = skill, m_hitType = HitData.HitType.PlayerHit };
                scarHit.SetAttacker(attacker);
                // The hit deals the gap down to the target health, floored at 0. SetHealth then
                // forces the exact value even if the damage was altered on the way.
                scarHit.m_damage.m_damage = Mathf.Max(0, Boss.Character.GetHealth() - health);
                ApplyingStab = true;
                try  // clamp our accounting damage away from the whale's own damage hooks
                {
                    Boss.Character.ApplyDamage(scarHit, true, true);
                    Boss.Character.SetHealth(health);
                }
                finally { ApplyingStab = false; }
                bool completed = ScarProgress(i) == PerWound;
                MobyRealm.Say((completed ? "THE OLD WOUND BREAKS — " : "THE HARPOON WOUND OPENS — ") + Stabs + " / 27");
                // Only completing rounds 0 and 1 starts a break; completing round 2 starts none.
                if (RoundComplete && Round < 2)
                {
                    MobyStoredTime.WriteMobyTime(Boss.Data, "ww_roundUntil", MobySession.Now + MobyRealmRules.RoundBreakSeconds);
                    warnedRoll = -1; MobyRealm.Say("HOLD FAST — he seals the wounds and rolls! Brace for the next round.");
                }
                // At 27 stabs the attacker and everyone aboard go back to the session boat, 1.8
                // above its origin. The player list is copied first because players are moved
                // while iterating.
                if (Stabs == 27 && Boss.Session?.Boat != null)
                    foreach (Player r in Player.GetAllPlayers().Where(r => r == attacker || IsAboard(r)).ToArray())
                        MobySession.MovePlayer(r, Boss.Session.Boat.transform.TransformPoint(0, 1.8f, 0), Boss.Session.Boat.transform.rotation);
            }
            else if (attacker != null && Time.time > nextWarning)
            {
                // Reached by any hit that fails the stab test (wrong weapon, ranged, not aboard or
                // away from a wound), limited to one hint every 4 s.
                nextWarning = Time.time + 4;
                attacker.Message(MessageHud.MessageType.TopLeft, "Climb onto his back and stab an old harpoon wound.");
            }
        }
        private void Update()
        {
            if (Boss?.Data == null) return;
            // Eternal whales are held kinematic every frame while boarding, or while holding on
            // the approach, with the network sync flags set to match.
            if (Boss.Eternal && (Boss.Move == WhiteWhaleMove.Boarding ||
                Boss.Move == WhiteWhaleMove.BoardingApproach && Boss.Data.GetBool("eh_holding", false)))
            {
                Boss.Character.m_body.isKinematic = true;
                ZSyncTransform sync = GetComponent<ZSyncTransform>();
                if (sync != null) { sync.m_isKinematicBody = true; sync.m_useGravity = false; }
                Ship hunted = EternalHuntCombat.Ship(EternalHuntCombat.Id(Boss.Data));
                if (hunted != null) ProtectBoardingBoat(hunted);
                if (Boss.Move == WhiteWhaleMove.Boarding)
                {
                    Build();
                    if (hunted != null) ShowShipLine(hunted);
                }
                if (EternalHuntCombat.LocalMember(Boss.Data)) Live = this;
                RefreshMarks();
            }
            // For both variants the fittings are shown only during the Boarding move.
            if (fittings != null) fittings.SetActive(Boss.Move == WhiteWhaleMove.Boarding);
        }

        // Builds the fittings and wound marks for display.
        internal void ShowDisplayMarks() { Build(); RefreshMarks(); }

        private void RefreshMarks()
        {
            // Batch mode runs without graphics, and a missing rig or skeleton likewise leaves the
            // marks unchanged.
            if (Application.isBatchMode) return;
            SpermWhaleVisual v = GetComponent<MarineVisual>()?.WhaleRig;
            if (v?.Skeleton == null) return;
            // The palette is made once from the hide material; OnDestroy disposes of it.
            if (woundPalette == null) woundPalette = new MobyWoundPalette(v.HideMaterial);
            foreach (MobyWound mark in woundMarks) mark.Show(WoundHits(mark.Index), CrewScale(Boss.Data), v, woundPalette);
        }

        // Tilting the back pushes an aboard player outward, up to 7 m/s on a steep edge;
        // crouching reduces the push.
        internal Vector3 Slide(Player p)
        {
            if (Boss.Move != WhiteWhaleMove.Boarding || !IsAboard(p)) return Vector3.zero;
            if (Boss.Eternal && !EternalHuntCombat.LocalMember(Boss.Data)) return Vector3.zero;
            // The dot product is the sine of the whale's roll. For example, at 20 degrees the push
            // is (20 − 5) × 0.22 = 3.3 m/s, or 1.12 crouched, and it reaches the 7 m/s cap near 37
            // degrees.
            float side = Vector3.Dot(transform.right, Vector3.up);
            float tilt = Mathf.Clamp((Mathf.Abs(Mathf.Asin(Mathf.Clamp(side, -1, 1)) * Mathf.Rad2Deg) - 5) * 0.22f, 0, 7);
            // The push points away from the side whose right axis is raised, so it runs toward the
            // lower flank.
            return -Mathf.Sign(side) * Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized * tilt * (p.IsCrouching() ? 0.34f : 1);
        }

        private void OnDestroy()
        {
            if (woundPalette != null) woundPalette.Dispose();
            if (Live == this) Live = null;
            // A pair is re-enabled only if both of its colliders still exist.
            foreach (KeyValuePair<Collider, Collider> pair in hullPairs)
                if (pair.Key != null && pair.Value != null) Physics.IgnoreCollision(pair.Key, pair.Value, false);
            foreach (Mesh mesh in meshes) Destroy(mesh);
        }
    }
}
