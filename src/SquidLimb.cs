/*
 * Animates procedural squid limbs and supplies the pure rules for fishing cues and dolphin
 * encounters. SquidLimb builds one dynamic tube mesh per limb, with hook or sucker shapes added
 * after the tube vertices. Each frame, Animate rebuilds the limb's centerline, orients every ring,
 * and rewrites all vertices. A Harmony postfix adds DolphinBoatPace to ships. The owning client
 * then keeps a sustained-sailing timer and heartbeat on the ship's ZDO, using the Unity-free
 * DolphinEncounterRules; DolphinMotion supplies the breach, swim and slap curves as plain doubles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class SquidLimb
    {
        /// <summary>
        /// The limb has 33 rings, so 32 segments; the literal 32f used throughout is Rings - 1.
        /// Each ring has 8 vertices, and ring r, side s is vertex r * 8 + s.
        /// </summary>
        private const int Rings = 33, Sides = 8;
        private const float TentacleLength = 6.5f;
        private readonly int _index;
        private readonly float _angle, _length;
        private readonly bool _tentacle;
        private readonly Vector3 _base;
        /// <summary>
        /// _xs and _ys keep each ring's frame axes from the last Animate. Later rings and the
        /// detail placement read them.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[Rings], _vertices, _xs = new Vector3[Rings], _ys = new Vector3[Rings];
        private readonly Mesh _mesh;
        private readonly List<Detail> _details = new List<Detail>();
        internal Vector3 Tip => _points[Rings - 1];
        /// <summary>
        /// Maps t in [0,1] onto the 32 segments. For t = 0.5, a = 16, i = 16, and the result is
        /// point 16. For t = 1, i is capped at 31 and the fraction is 1, which returns the tip.
        /// </summary>
        internal Vector3 Sample(float t)
        {
            float a = Mathf.Clamp01(t) * 32f;
            int i = Mathf.Min(31, (int)a);
            return Vector3.Lerp(_points[i], _points[i + 1], a - i);
        }
        // Grab detection: the limb's CURRENT surface, which is what its visible geometry penetrates.
        internal float HitRadius(float t) => Mathf.Max(0.075f, Radius(t) * (_tentacle && t > 0.72f ? 1.25f : 1.05f));
        internal Vector3 RootPoint => _points[0];
        internal Vector3 TipDirection => (_points[Rings - 1] - _points[Rings - 2]).normalized;
        /// <summary>
        /// The root sits on an ellipse around the head at the given angle; tentacles use slightly
        /// different radii and depth from arms. Vertices start at zero and get their real positions
        /// only from Animate.
        /// </summary>
        internal SquidLimb(int index, float angle, float length, bool tentacle, Material skin, Material pale, Material horn, Transform parent, List<Mesh> owned)
        {
            _index = index; _angle = angle; _length = length; _tentacle = tentacle;
            _base = new Vector3(Mathf.Cos(angle) * (_tentacle ? 0.56f : 0.59f), Mathf.Sin(angle) * (_tentacle ? 0.60f : 0.54f), _tentacle ? 1.55f : 1.62f);
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var outer = new List<int>(); var suckers = new List<int>(); var hooks = new List<int>();
            for (int r = 0; r < Rings; r++)
            {
                for (int s = 0; s < Sides; s++)
                {
                    v.Add(Vector3.zero); uv.Add(new Vector2(s / (float)Sides, r / 32f));
                    // Each side quad joins ring r to ring r + 1. The modulo wraps side 7 back to
                    // side 0, which closes the tube.
                    if (r < Rings - 1) { int a = r * Sides + s, b = r * Sides + (s + 1) % Sides; outer.AddRange(new int[] { a, b, a + Sides, b, b + Sides, a + Sides }); }
                }
            }
            // Details go on even rings 2 to 30. On a tentacle, only rings 24 to 30 (fraction 0.72
            // or more) get them, and all of those are hooks. On an arm, rings 12 to 20 (fraction
            // 0.33 to 0.67) get hooks and the rest get suckers. Each chosen ring gets one detail
            // on each side.
            for (int ring = 2; ring < 31; ring += 2)
            {
                if (tentacle && ring / 32f < 0.72f) continue;
                foreach (float side in new float[] { -0.55f, 0.55f })
                {
                    bool hook = tentacle || (ring / 32f >= 0.33f && ring / 32f <= 0.67f);
                    AddDetail(v, uv, hook ? hooks : suckers, ring, side, hook);
                }
            }
            _vertices = v.ToArray();
            // Submesh 0 is the tube, 1 holds the suckers and 2 holds the hooks. They match the
            // skin, pale and horn materials in that order.
            _mesh = new Mesh { name = tentacle ? "Feeding tentacle with hooked club" : "Arm with suckers and fixed hooks", vertices = _vertices, uv = uv.ToArray(), subMeshCount = 3 };
            _mesh.SetTriangles(outer, 0); _mesh.SetTriangles(suckers, 1); _mesh.SetTriangles(hooks, 2);
            _mesh.MarkDynamic(); owned.Add(_mesh);
            // Tentacle names subtract 7 from the index, so index 8 is named "Feeding tentacle 1".
            var go = new GameObject(tentacle ? "Feeding tentacle " + (index - 7) : "Arm " + (index + 1), typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false); go.GetComponent<MeshFilter>().sharedMesh = _mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { skin, pale, horn };
        }
        /// <summary>
        /// Shape points are local coordinates. In Animate, x runs across the limb, y runs out along
        /// the ring normal and z runs along the limb tangent. Start records where the shape begins
        /// in the shared vertex array.
        /// </summary>
        private void AddDetail(List<Vector3> v, List<Vector2> uv, List<int> triangles, int ring, float side, bool hook)
        {
            int start = v.Count; var shape = new List<Vector3>();
            if (hook)
            {
                Vector3[] core = { new Vector3(0, 0, 0), new Vector3(0, .13f, .01f), new Vector3(0, .22f, .12f), new Vector3(0, .17f, .24f) };
                // A hook is four 4-vertex rings along a curved core, tapering in radius from 0.061
                // to 0.006. That gives 16 vertices and three bands of quads.
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { float a = j * Mathf.PI * .5f, radius = (1 - i / 3f) * .055f + .006f; shape.Add(core[i] + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0)); if (i < 3) { int p = start + i * 4 + j, q = start + i * 4 + (j + 1) % 4; triangles.AddRange(new int[] { p, q, p + 4, q, q + 4, p + 4 }); } }
            }
            else
            {
                // A sucker is three 8-vertex layers: a base rim, a slightly wider raised rim and a
                // smaller inner cup. That gives 24 vertices and two bands of quads.
                for (int layer = 0; layer < 3; layer++)
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f, radius = layer == 0 ? .09f : layer == 1 ? .095f : .047f;
                        shape.Add(new Vector3(Mathf.Cos(angle) * radius, layer == 0 ? 0f : layer == 1 ? .07f : .035f, Mathf.Sin(angle) * radius));
                        if (layer < 2) { int p = start + layer * 8 + i, q = start + layer * 8 + (i + 1) % 8; triangles.AddRange(new int[] { p, q, p + 8, q, q + 8, p + 8 }); }
                    }
            }
            _details.Add(new Detail { Ring = ring, Start = start, Shape = shape.ToArray(), Side = side });
            v.AddRange(shape); for (int i = 0; i < shape.Count; i++) uv.Add(Vector2.zero);
        }
        /// <summary>
        /// The contract term thickens the first 16% of the limb next to the head. Arms taper with
        /// (1 - t)^0.75. A tentacle stays thin, except for a club bump that rises from t = 0.72 to
        /// 0.84 and fades out between 0.92 and 1.
        /// </summary>
        private float Radius(float t)
        {
            var contract = 1f - SquidMotion.Smooth(t / 0.16f);
            if (!_tentacle) return .235f * Mathf.Pow(1f - t, .75f) + .018f + contract * .065f;
            var club = SquidMotion.Smooth((t - .72f) / .12) * (1 - SquidMotion.Smooth((t - .92f) / .08));
            return .105f * (1 - t * .6f) + club * .19f + contract * .075f;
        }
        /// <summary>Side-aware strike tip.</summary>
        internal static Vector3 StrikeTip(int side, Vector3 aim)
        {
            var club = StrikeClub(side, aim);
            return club[club.Length - 1];
        }
        /// <summary>The same prehensile tentacle geometry used to animate the target-led strike path.</summary>
        internal static Vector3[] StrikeClub(int side, Vector3 aim)
        {
            // Side 0 uses the same root as a tentacle built at angle -0.30, and side 1 mirrors it.
            // The 0.65 aim push matches the offset Animate applies to tentacles.
            float angle = side == 0 ? -.30f : Mathf.PI + .30f;
            Vector3 root = new Vector3(Mathf.Cos(angle) * .56f, Mathf.Sin(angle) * .60f, 1.55f);
            // Push the nominal aim outward from this side's own head plane before solving the curve.
            aim.x += side == 0 ? .65f : -.65f;
            // ceil(32 * 0.72) = 24, so the returned array holds the 9 club points from point 24 to
            // the tip (point 32). The walk still integrates all 32 segments from the root.
            int firstFreeSegment = Mathf.CeilToInt(32 * .72f);
            Vector3 point = root;
            Vector3 chord = aim - root;
            float arc = StrikeArc(chord.magnitude);
            var club = new Vector3[Rings - firstFreeSegment];
            for (int n = 1; n < Rings; n++)
            {
                point += StrikeDirection((n - .5f) / 32f, chord, arc) * (TentacleLength / 32f);
                if (n >= firstFreeSegment) club[n - firstFreeSegment] = point;
            }
            return club;
        }
        // Great-circle geometry of the solved tentacle curve: the total head-to-target angle
        // and the exact direction of the club tip.
        private static float StrikeArc(float distance)
        {
            // A distance of 3.25 gives a fraction of 0.5, and the search settles near an arc of
            // 1.9 rad. Aims beyond full reach clamp to 1, so the curve stays straight and falls
            // short.
            float fraction = Mathf.Clamp(distance / TentacleLength, 0.05f, 1f);
            if (fraction > .999f) return 0f;
            float low = 0f, high = Mathf.PI;
            // The ratio falls steadily from 1 at arc 0 to 0 at pi, so bisection works. Twelve
            // halvings narrow the answer to about pi/4096.
            for (int i = 0; i < 12; i++)
            {
                float arc = (low + high) * .5f;
                if (Mathf.Sin(arc) / (32f * Mathf.Sin(arc / 32f)) > fraction) low = arc; else high = arc;
            }
            return (low + high) * .5f;
        }
        private static Vector3 StrikeDirection(float t, Vector3 aim, float arc)
        {
            Vector3 toward = aim.sqrMagnitude > .001f ? aim.normalized : Vector3.forward;
            // The curve bends in the vertical plane that holds the chord. If the chord is nearly
            // vertical, forward is used as the bend axis instead.
            Vector3 normal = Vector3.ProjectOnPlane(Vector3.up, toward).normalized;
            if (normal.sqrMagnitude < .1f) normal = Vector3.forward;
            float angle = arc * (1f - 2f * t);
            return toward * Mathf.Cos(angle) + normal * Mathf.Sin(angle);
        }
        internal void Animate(float time, double age, float speed, float bank, float escape, float death, SquidPose pose, Vector3 aim, float swim = 0f, Vector3? wrapTarget = null, Vector3? wrapGuide = null, Transform model = null, float waterLevel = float.NegativeInfinity, float agitation = 0f)
        {
            // These state weights are mixed into the bend in a fixed order, so each later one
            // overrides the earlier: swim, extend, enclose, windup, escape, then death.
            float extend = SquidMotion.Extension(age), enclose = SquidMotion.Enclosure(age), success = SquidMotion.WindupCurl(age) * (1 - escape) * (1 - death);
            var straight = new Vector3(Mathf.Cos(_angle), Mathf.Sin(_angle), 0);
            // Index 8 gets the same outward push as StrikeClub side 0. When extend is 1, the bend,
            // bank, death and wobble terms are all replaced by StrikeDirection, so the tentacle
            // takes StrikeClub's shape.
            if (_tentacle) aim.x += _index == 8 ? .65f : -.65f;
            Vector3 chord = aim - _base;
            float arc = StrikeArc(chord.magnitude);
            float underwater = swim * (1 - success) * (1 - extend) * (1 - escape) * (1 - death);
            float crown = Mathf.Lerp(1f, SquidMotion.SwimCrown(time), underwater);
            // Only the underwater swim cycle scales the root's radial position. The chord above
            // still uses the unscaled base.
            _points[0] = new Vector3(_base.x * crown, _base.y * crown, _base.z);
            // Close to the water the limb is bent along the surface instead of leaving it.
            float contact = model == null || float.IsNegativeInfinity(waterLevel) ? 0f : SquidMotion.Smooth((model.position.y - waterLevel + 3f) / 2f) * (1 - swim) * (1 - success) * (1 - extend) * (1 - enclose) * (1 - escape) * (1 - death);
            Vector3 up = model != null ? model.InverseTransformDirection(Vector3.up) : Vector3.up;
            for (int i = 1; i < Rings; i++)
            {
                float t = i / 32f;
                float flow = Mathf.Sin(time * (1.15f + _index * .045f) - t * 4.2f + _index * 1.71f);
                float normalBend = .18f + t * (_tentacle ? .55f : .65f) + Mathf.Pow(t, 6f) * (_tentacle ? .85f : .5f);
                normalBend += flow * t * (.12f + agitation * .24f) - speed * .035f;
                float swimBend = SquidMotion.SwimBend(t, time, _index, _tentacle) + flow * t * .018f;
                float bend = Mathf.Lerp(normalBend, swimBend, underwater);
                bend = Mathf.Lerp(bend, _tentacle ? .08f : .62f, extend);
                bend = Mathf.Lerp(bend, -.35f + 1.7f * t, enclose * (_tentacle ? .2f : 1f));
                bend = Mathf.Lerp(bend, SquidMotion.WindupBend(t), success);
                bend = Mathf.Lerp(bend, .18f + t * .30f, escape);
                bend = Mathf.Lerp(bend, .55f + t * 1.50f, death);
                Vector3 release = _tentacle ? Vector3.Slerp(straight, (straight * .55f + Vector3.up * .9f).normalized, success) : straight;
                // The bend is an angle measured from straight back (+z) toward the limb's radial
                // direction. A tentacle's radial direction tilts upward as the windup grows.
                Vector3 d = Vector3.forward * Mathf.Cos(bend) + release * Mathf.Sin(bend);
                d.y -= death * t * 1.5f; d.x -= bank * t * .28f;
                if (_tentacle) d = Vector3.Slerp(d, StrikeDirection((i - .5f) / 32f, chord, arc), extend);
                d += new Vector3(Mathf.Sin(_index + time * .75f - t * 5f), flow * .7f, 0) * t * .055f * (1 - death) * (1 - extend);
                if (contact > 0f)
                {
                    // The slope toward the water level at the previous joint tilts the limb
                    // along the surface plane.
                    float step = _length / 32f * 2.1f, h = model.TransformPoint(_points[i - 1]).y;
                    // This aims the previous joint toward 0.12 above the water, over about 2.1
                    // segment lengths. Clamping to ±0.6 keeps the climb or dive under roughly 37°.
                    float slope = Mathf.Clamp((waterLevel + .12f - h) / step, -.6f, .6f);
                    // The flattened part is scaled by sqrt(1 - slope²), so reflected stays a unit
                    // vector.
                    var reflected = Vector3.ProjectOnPlane(d, up).normalized * Mathf.Sqrt(1f - slope * slope) + up * slope;
                    d = Vector3.Slerp(d.normalized, reflected, contact);
                }
                _points[i] = _points[i - 1] + d.normalized * (_length / 32f);
            }
            float wrap = WhaleMotion.DuelWrap(age) * (1 - death) * (1 - escape);
            // Wrapping runs only when the target lies within 98% of the limb length from the root,
            // so the tip can reach it.
            if (wrapTarget != null && wrapGuide != null && wrap > 0f && Vector3.Distance(_points[0], wrapTarget.Value) < _length * .98f)
            {
                Vector3 rootPoint = _points[0], desiredTip = wrapTarget.Value;
                var guide = wrapGuide.Value + new Vector3(Mathf.Sin(time * 4.7f + _index) * (.38f + agitation * .27f), Mathf.Sin(time * 5.4f + _index * .8f) * (.5f + agitation * .35f), Mathf.Sin(time * 3.6f + _index) * .25f) * wrap;
                var path = new Vector3[Rings];
                // A cubic Bézier runs from the root to the target. Its first control point is the
                // jittered guide, and its second sits 65% of the way from the guide to the target.
                for (int i = 0; i < Rings; i++) { float t = i / (float)(Rings - 1), u = 1 - t; path[i] = u * u * u * rootPoint + 3 * u * u * t * guide + 3 * u * t * t * (guide * .35f + desiredTip * .65f) + t * t * t * desiredTip; }
                // PBD on a fixed-length chain.
                var segment = _length / (Rings - 1);
                // Each pass pins the tip to the target, walking segment lengths back to the root,
                // then pins the root and walks forward. Ending on the forward pass keeps the root
                // fixed and every segment exact.
                for (int solve = 0; solve < 8; solve++)
                {
                    path[Rings - 1] = desiredTip;
                    for (int i = Rings - 2; i >= 0; i--) path[i] = path[i + 1] + (path[i] - path[i + 1]).normalized * segment;
                    path[0] = rootPoint;
                    for (int i = 1; i < Rings; i++) path[i] = path[i - 1] + (path[i] - path[i - 1]).normalized * segment;
                }
                // The blend toward the solved path is normalized again, so the limb keeps its
                // segment length at any wrap weight.
                for (int i = 1; i < Rings; i++) { Vector3 blended = Vector3.Lerp(_points[i], path[i], wrap); _points[i] = _points[i - 1] + (blended - _points[i - 1]).normalized * segment; }
            }
            for (int i = 0; i < Rings; i++)
            {
                Vector3 tangent = (_points[Mathf.Min(Rings - 1, i + 1)] - _points[Mathf.Max(0, i - 1)]).normalized;
                // Each ring's normal is the previous ring's normal with the new tangent removed.
                // This stops the tube twisting along its length. The first ring starts from the
                // inward radial direction.
                Vector3 s = i == 0 ? -straight : _ys[i - 1];
                Vector3 normal = (s - tangent * Vector3.Dot(s, tangent)).normalized;
                if (normal.sqrMagnitude < .1f) normal = Vector3.up;
                Vector3 x = Vector3.Cross(normal, tangent).normalized; normal = Vector3.Cross(tangent, x);
                _xs[i] = x; _ys[i] = normal;
                // Between t = 0.72 and 0.82 the tentacle club flattens: up to 35% wider across and
                // 20% thinner along the normal.
                float radius = Radius(i / 32f); float contract = _tentacle ? SquidMotion.Smooth((i / 32f - .72f) / .10f) : 0f;
                for (int n = 0; n < Sides; n++) { float a = n * Mathf.PI * 2 / Sides; _vertices[i * Sides + n] = _points[i] + (x * Mathf.Cos(a) * (1 + contract * .35f) + normal * Mathf.Sin(a) * (1 - contract * .20f)) * radius; }
            }
            foreach (var d in _details)
            {
                int i = d.Ring;
                // The frame is right-handed, so x × normal is the tangent. A shape's z therefore
                // runs along the limb.
                Vector3 x = _xs[i], normal = _ys[i], sideAxis = Vector3.Cross(x, normal);
                float radius = Radius(i / 32f);
                // Details sit 85% of the radius out along the normal, shifted ±0.55 of the radius
                // sideways.
                Vector3 center = _points[i] + normal * radius * .85f + x * d.Side * radius;
                for (int v = 0; v < d.Shape.Length; v++) { Vector3 p = d.Shape[v]; _vertices[d.Start + v] = center + x * p.x + normal * p.y + sideAxis * p.z; }
            }
            _mesh.vertices = _vertices; _mesh.RecalculateNormals(); _mesh.RecalculateBounds();
        }
        private sealed class Detail { internal int Ring, Start; internal Vector3[] Shape; internal float Side; }
    }
    internal static class CueRules
    {
        internal static bool AcceptedNibble(bool correctBait, float before, float after, bool ownFloat)
        {
            // Any change in the value counts, in either direction. An unchanged value is rejected
            // even with the right bait on the player's own float.
            return correctBait && ownFloat && after != before;
        }

        internal static FishingCue Resolve(bool canFish, bool hooked, bool struggling, bool biteWindow)
        {
            if (!canFish) return FishingCue.None;
            // Once a fish is hooked, the bite window no longer matters.
            if (hooked) return struggling ? FishingCue.Struggling : FishingCue.Calm;
            return biteWindow ? FishingCue.Bite : FishingCue.None;
        }
    }
    /// <summary>The owner accumulates sustained sailing progress on the ship's own ZDO.</summary>
    public sealed class DolphinBoatPace : MonoBehaviour
    {
        /// <summary>
        /// SecondsKey holds the sustained-sailing seconds and HeartbeatKey holds the time of the
        /// last owner update. Other clients read both through Eligible.
        /// </summary>
        internal const string SecondsKey = "BA_dolphin_pace", HeartbeatKey = "BA_dolphin_paceAt";
        private Ship ship;
        private ZNetView view;
        private bool wasOwner;
        private float tick;

        private void Awake()
        {
            ship = GetComponent<Ship>();
            view = GetComponent<ZNetView>();
        }

        internal static float TopSpeed(Ship ship)
        {
            return (float)DolphinEncounterRules.SailingTopSpeed(
                ship.m_sailForceFactor,
                ship.m_dampingForward,
                ship.m_force,
                Mathf.Abs(Physics.gravity.y),
                ship.m_body.linearDamping);
        }

        private void FixedUpdate()
        {
            Tick(Time.fixedDeltaTime);
        }

        /// <summary>
        /// The owner accumulates frame time and evaluates about every 0.25 s. Batching keeps each
        /// step far under the 0.5 s limit in Advance.
        /// </summary>
        internal void Tick(float frameSeconds)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
            {
                // Ownership lapses here, so the next time this client becomes owner it starts
                // again.
                wasOwner = false;
                tick = 0f;
                return;
            }

            ZDO zdo = view.GetZDO();
            if (!wasOwner)
            {
                wasOwner = true;
                // A new owner resets the shared timer to zero, so progress never carries over
                // between owners.
                zdo.Set(SecondsKey, 0f);
                tick = 0f;
            }

            tick += frameSeconds;
            if (tick < .25f) return;
            float weight = tick;
            tick = 0f;

            Vector3 forward = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            float forwardSpeed = Vector3.Dot(ship.m_body.linearVelocity, forward);
            // The ship counts as afloat when its center of mass is within the disable level of the
            // water. It must also be upright, with up.y above 0.5 (tilted less than 60°).
            bool afloat = ship.m_body.worldCenterOfMass.y - DolphinCreature.Water(ship.m_body.worldCenterOfMass)
                - ship.m_waterLevelOffset <= ship.m_disableLevel
                && ship.transform.up.y > .5f;
            float seconds = (float)DolphinEncounterRules.Advance(
                zdo.GetFloat(SecondsKey),
                forwardSpeed,
                TopSpeed(ship),
                ship.m_players.Exists(p => p != null && !p.IsDead()),
                afloat,
                weight);
            zdo.Set(SecondsKey, seconds);
            zdo.Set(HeartbeatKey, DolphinCreature.Now);
        }

        /// <summary>
        /// Both keys are read from the ship's ZDO, so any peer can evaluate this, not just the
        /// owner.
        /// </summary>
        internal static bool Eligible(Ship ship)
        {
            ZDO zdo = ship?.m_nview != null && ship.m_nview.IsValid() ? ship.m_nview.GetZDO() : null;
            return zdo != null && DolphinEncounterRules.Eligible(
                zdo.GetFloat(SecondsKey),
                (DolphinCreature.Now - zdo.GetLong(HeartbeatKey)) / 10_000_000d);
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class DolphinShipPacePatch
    {
        /// <summary>
        /// This runs after every Ship.Awake and adds the pace component only to networked ships
        /// that lack one.
        /// </summary>
        private static void Postfix(Ship __instance)
        {
            if (__instance.m_nview != null && __instance.m_nview.IsValid()
                && __instance.GetComponent<DolphinBoatPace>() == null)
            {
                __instance.gameObject.AddComponent<DolphinBoatPace>();
            }
        }
    }

    /// <summary>Pure boat/encounter arithmetic so the sustained-progress rule is not duplicated in Unity code.</summary>
    internal static class DolphinEncounterRules
    {
        internal const double SpeedRatio = .75, RequiredSeconds = 60, SpawnChance = .05, SpawnInterval = 180;
        internal const int PopulationCap = 8;

        /// <summary>
        /// This solves a·v² + c·v = 0.737·sailForce for the positive root v. A non-positive force,
        /// drag, buoyancy or gravity gives 0. A speed of 0 then makes Advance reset the timer.
        /// </summary>
        internal static double SailingTopSpeed(double sailForce, double forwardDrag, double buoyancy, double gravity, double linearDrag)
        {
            if (!(sailForce > 0) || !(forwardDrag > 0) || !(buoyancy > 0) || !(gravity > 0)) return 0;
            double liftFraction = Math.Min(1, gravity / (50 * buoyancy));
            double a = forwardDrag * liftFraction;
            double c = Math.Max(0, linearDrag) * 0.02;
            return (Math.Sqrt(c * c + 4 * a * sailForce * 0.737) - c) / (2 * a);
        }

        internal static double Advance(double seconds, double forwardSpeed, double topSpeed, bool crewed, bool afloat, double dt)
        {
            // Any break resets the timer to 0: no living crew, not afloat, speed at or below 75%
            // of top speed, or a bad or overlong step.
            if (!crewed || !afloat || !(topSpeed > 0) || double.IsInfinity(topSpeed) || !(forwardSpeed / topSpeed > SpeedRatio) || double.IsInfinity(forwardSpeed) || !(dt > 0) || dt > .5)
                return 0;
            // The cap at 61 keeps the value just above RequiredSeconds. Continued sailing
            // therefore keeps the ship eligible without the count growing.
            return Math.Min(RequiredSeconds + 1, Math.Max(0, seconds) + dt);
        }

        internal static bool Eligible(double seconds, double heartbeatAge)
        {
            // At 0.25 s steps, about 241 uninterrupted steps pass before seconds exceeds 60. The
            // owner must also have written within the last 2 seconds.
            return seconds > RequiredSeconds && heartbeatAge >= 0 && heartbeatAge <= 2;
        }

        internal static bool SpawnRoll(double roll, bool server, bool enabled, bool habitat, int global, int nearby)
        {
            // Only the server rolls, and only with no dolphin nearby and fewer than 8 overall. A
            // roll in [0, 0.05) gives a 5% chance per roll.
            return server && enabled && habitat && global < PopulationCap && nearby == 0 && roll >= 0 && roll < SpawnChance;
        }
    }
    /// <summary>Pure timing primitives kept free of Unity references.</summary>
    internal static class DolphinMotion
    {
        internal const double CruiseSpeed = 7, PlaySpeed = 9, FleeSpeed = 13, FleeSeconds = 45;
        internal const double FishChance = .05, FishCheckSeconds = 20, FishCooldownSeconds = 90;
        internal const double Windup = .30, Flight = 2.04;
        internal const double BreachDuration = 2.34;
        internal const double SlapContact = .65, SlapDuration = 1.25;
        internal static double Clamp(double x, double lo, double hi) => Math.Max(lo, Math.Min(hi, x));
        /// <summary>
        /// Smoothstep: 3t² − 2t³ on t clamped to [0,1], with zero slope at both ends.
        /// </summary>
        internal static double Smooth(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
        internal static bool RollFish(double roll, bool owner, bool fleeing, bool busy, bool eligible, double now, double next) =>
            owner && !fleeing && !busy && eligible && now >= next && roll >= 0 && roll < FishChance;

        /// <summary>
        /// Outside the breach the dolphin rests at -0.8. The windup sinks it to -1.2. It then flies
        /// ballistically at 10 up with 9.8 gravity. At t = Flight (2.04) it is back near -1.19,
        /// when BreachDuration (Windup + Flight) ends.
        /// </summary>
        internal static double Height(double age)
        {
            if (age < 0 || age > BreachDuration) return -.8;
            if (age < Windup) return -.8 - .4 * Smooth(age / Windup);
            double t = age - Windup;
            return -1.2 + 10 * t - .5 * 9.8 * t * t;
        }
        internal static double BreachPitch(double age)
        {
            if (age < 0 || age > BreachDuration) return 0;
            if (age < Windup) return -Math.Atan2(10, 9) * 180 / Math.PI * Smooth(age / Windup);
            double t = age - Windup;
            // The pitch follows the flight velocity: vertical 10 - 9.8t against the horizontal
            // speed of 9 used by Travel. It starts near -48°, reaches 0 at the apex (t ≈ 1.02),
            // and the windup eases into the launch angle.
            return -Math.Atan2(10 - 9.8 * t, 9) * 180 / Math.PI;
        }
        internal static double Travel(double age) => 9 * Clamp(age, 0, BreachDuration);
        internal static double SpinePitch(double u, double phase, double speed)
        {
            u = Clamp(u, 0, 1);
            double force = Clamp(speed / FleeSpeed, 0, 1), bodyPhase = phase - u * 1.72;
            // A travelling wave runs back along the body. Amplitude grows toward the tail (u^1.05)
            // and runs from 17° at rest to 34° at flee speed, plus a small second harmonic.
            return Math.Pow(u, 1.05) * (17 + 17 * force) * (Math.Sin(bodyPhase) + .09 * Math.Sin(2 * bodyPhase - .4));
        }
        // Head dips, then the tail rises.
        internal static double Slap(double age)
        {
            // The curve dips to -28 by 0.4 s and swings to +42 at contact (0.65 s). It then eases
            // back to 0 over 0.6 s, ending exactly at SlapDuration.
            if (age < 0 || age > SlapDuration) return 0;
            if (age < .4) return -28 * Smooth(age / .4);
            if (age < SlapContact) return -28 + 70 * Smooth((age - .4) / .25);
            return 42 * (1 - Smooth((age - SlapContact) / .6));
        }
    }
}
