/*
 * Rebuilds a vanilla Ship as the Pequod. It hides the stock hull renderers and solid colliders,
 * reshapes the water mask, and attaches generated art, grab ropes, boarding ropes, deck colliders
 * from an embedded JSON layout, lookout ladders and a chart station. Build is the entry point, and
 * it stores the moving parts and interaction points it creates on the PequodVisual. In preview
 * mode it leaves the stock colliders on and skips the triggers, seats, boarding gear and deck fit.
 * The fitted meshes and the parsed layout are built once into static fields and reused for every
 * later ship. PequodDescentLadder adjusts the player after a downward ladder use, and PequodStrike
 * stores a hull strike in the ship's ZDO and replays it as a decaying rock around a fixed mooring
 * point.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterAngling
{
    internal static class PequodShipArt
    {
        /// <summary>
        /// Ship-local points; FitDeck places the Hugin landing transform at HuginFeet.
        /// </summary>
        internal static readonly Vector3 HuginFeet = new Vector3(2.18f, 1.942f, -1.65f);
        internal static readonly Vector3 ChartCenter = new Vector3(-1.13f, 1.6f, -0.2f);
        internal static readonly Vector3 CompassPoint = new Vector3(-0.54f, 1.665f, 0.10f);
        internal static readonly Vector3 CoinPoint = new Vector3(0f, 2.30f, 0.53f);
        /// <summary>
        /// Spans x -1.1..1.1, y 7.5..12 and z -0.82..1.38 in ship space, and FitDeck reuses its
        /// center and size for the extra onboard trigger.
        /// </summary>
        internal static readonly Bounds LookoutVolume = new Bounds(new Vector3(0f, 9.75f, 0.28f), new Vector3(2.2f, 4.5f, 2.2f));

        internal static bool InLookout(ZDO ship, Vector3 localFeet)
        {
            // Both checks must hold: the ZDO's prefab hash must equal the stable hash of
            // "BA_Pequod", and localFeet must already be converted into ship-local space.
            return ship.GetPrefab() == "BA_Pequod".GetStableHashCode() && LookoutVolume.Contains(localFeet);
        }

        /// <summary>
        /// Parsed lazily by FitDeck on first use, then kept for the rest of the process.
        /// </summary>
        private static PequodShipArt.Layout layout;
        /// <summary>
        /// These cached meshes are created on first need and then shared by every ship; they are
        /// never rebuilt.
        /// </summary>
        private static Mesh fittedWaterMask;
        private static Mesh deckSurface;
        private static Mesh railRope;
        /// <summary>
        /// RopeBelly and the two RopeShoulder points are the middle control points of the rail rope
        /// curve in FitGrabRopes.
        /// </summary>
        internal static readonly Vector3 RopeBelly = new Vector3(0f, -0.31f, -0.19f);

        internal static Vector3 RopeShoulder(int side)
        {
            // Mirrors across x by side: -1 gives (-0.28, -0.22, -0.15) and 1 gives (0.28, -0.22,
            // -0.15).
            return new Vector3(side * 0.28f, -0.22f, -0.15f);
        }

        private static void FitWaterMask(MeshFilter filter, Transform ship)
        {
            if (filter == null || filter.sharedMesh == null) return;
            if (fittedWaterMask == null)
            {
                // fromSource maps the mask's local vertices into ship space so the hull profile
                // can be applied there, and toSource maps the results back.
                Matrix4x4 fromSource = ship.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Matrix4x4 toSource = fromSource.inverse;
                Vector3[] vertices = filter.sharedMesh.vertices.Select(fromSource.MultiplyPoint3x4).ToArray();
                Bounds bounds = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 vertex in vertices) bounds.Encapsulate(vertex);
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 p = vertices[i];
                    // Each vertex keeps its relative position along the source bounds but is
                    // respaced to z -8.30..9.42; a vertex halfway along the bounds lands at z
                    // 0.56.
                    float z = Mathf.Lerp(-8.30f, 9.42f, Mathf.InverseLerp(bounds.min.z, bounds.max.z, p.z));
                    // The beam narrows toward the ends. At z 0.56 halfWidth is about 2.50, so x is
                    // clamped to about ±2.15 after the 0.91 scale.
                    float halfWidth = 2.50f * Mathf.Pow(1f - Mathf.Pow(Mathf.Abs(z) / 9.70f, 3f), 0.55f);
                    // Past z 8 a separate bow taper applies. At z 9.0 halfWidth is 1.59 ×
                    // (0.65/1.65)^0.92, about 0.68.
                    if (z > 8f) halfWidth = 1.59f * Mathf.Pow((9.65f - z) / 1.65f, 0.92f);
                    float x = Mathf.Clamp(p.x * 0.91f, -halfWidth * 0.86f, halfWidth * 0.86f);
                    // Height is respaced by relative position into 0.18..0.60, so the lowest
                    // source vertex sits at 0.18 and the highest at 0.60.
                    float hullY = Mathf.Lerp(0.18f, 0.60f, Mathf.InverseLerp(bounds.min.y, bounds.max.y, p.y));
                    vertices[i] = toSource.MultiplyPoint3x4(new Vector3(x, hullY, z));
                }
                // Instantiate copies the source mesh, so the triangles are kept and only the
                // vertex positions are replaced, without touching the shared asset.
                fittedWaterMask = UnityEngine.Object.Instantiate(filter.sharedMesh);
                fittedWaterMask.name = "Pequod interior water mask";
                fittedWaterMask.vertices = vertices;
                fittedWaterMask.RecalculateBounds();
            }
            filter.sharedMesh = fittedWaterMask;
        }

        private static Vector3 V(float[] a)
        {
            // Expects at least three elements; a shorter array throws IndexOutOfRangeException.
            return new Vector3(a[0], a[1], a[2]);
        }

        /// <summary>
        /// Deserialized from the embedded layout: center and size are three-element arrays, and yaw
        /// is degrees about the ship's up axis.
        /// </summary>
        private sealed class Collision
        {
            public string name { get; set; }
            public float[] center { get; set; }
            public float[] size { get; set; }
            public float yaw { get; set; }
        }

        private sealed class Layout
        {
            public Collision[] colliders { get; set; }
            /// <summary>
            /// Each entry is an [x, z] pair on the deck plane, in order around the outline.
            /// </summary>
            public float[][] deckOutline { get; set; }
        }

        internal static Ladder AddLookoutLadder(Transform parent, string label, Vector3 position, Vector3 size, Vector3 target, float facing, bool descent = false)
        {
            // The descent flag swaps in the subclass; GetComponent<Ladder> below still finds it
            // because PequodDescentLadder derives from Ladder.
            GameObject ladder = new GameObject(label, new Type[] { typeof(BoxCollider), descent ? typeof(PequodDescentLadder) : typeof(Ladder) });
            ladder.transform.SetParent(parent, false);
            ladder.layer = parent.gameObject.layer;
            ladder.transform.localPosition = position;
            ladder.GetComponent<BoxCollider>().size = size;
            // The landing is parented to the ladder's parent, not the ladder, so rotating or
            // moving the ladder afterwards does not shift the target.
            Transform landing = new GameObject("Landing").transform;
            landing.SetParent(parent, false);
            landing.localPosition = target;
            landing.localRotation = Quaternion.Euler(0f, facing, 0f);
            Ladder component = ladder.GetComponent<Ladder>();
            component.m_name = label;
            component.m_targetPos = landing;
            return component;
        }

        internal static GameObject Build(PequodVisual visual, bool preview = false)
        {
            // Order matters: the hull art must exist before FitGrabRopes reads its rope material,
            // and the chart before FitDeck adds its trigger.
            Ship ship = visual.GetComponent<Ship>();
            Transform visualRoot = ship.transform.Find("ship/visual");
            if (visualRoot != null)
            {
                // The water mask is refitted first, and renderers whose names contain "watermask"
                // are excluded from the hiding below.
                FitWaterMask(visualRoot.Find("watermask")?.GetComponent<MeshFilter>(), ship.transform);
                foreach (LODGroup group in visualRoot.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
                // Particle renderers and water mask renderers stay visible; every other renderer
                // under the visual root is hidden.
                foreach (Renderer renderer in visualRoot.GetComponentsInChildren<Renderer>(true))
                    if (!(renderer is ParticleSystemRenderer) && renderer.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) < 0)
                        renderer.enabled = false;
                Transform customize = visualRoot.Find("Customize");
                // All colliders under Customize are disabled, triggers included.
                if (customize != null) foreach (Collider collider in customize.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (Transform piece in visualRoot)
                {
                    // Only direct children of the visual root whose names start with "hull_"
                    // (case-sensitive) are affected, and their triggers stay enabled.
                    if (!piece.name.StartsWith("hull_", StringComparison.Ordinal)) continue;
                    foreach (Collider collider in piece.GetComponentsInChildren<Collider>(true))
                        if (!collider.isTrigger) collider.enabled = false;
                }
            }
            Transform legacyColliders = ship.transform.Find("ship/colliders");
            // In preview the stock colliders stay active, since no replacement deck colliders are
            // built then.
            if (!preview && legacyColliders != null)
                foreach (Collider collider in legacyColliders.GetComponentsInChildren<Collider>(true))
                    if (!collider.isTrigger) collider.enabled = false;
            foreach (string prefab in new[] { "ladder_left", "ladder_right" })
                ship.transform.Find("interactive/" + prefab)?.gameObject.SetActive(false);
            if (ship.m_rudderObject != null)
                foreach (Renderer renderer in ship.m_rudderObject.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;

            GameObject root = new GameObject("BA_PequodOriginalModel");
            root.transform.SetParent(ship.transform, false);
            root.layer = LayerMask.NameToLayer("piece");
            GameObject hull = HuntRelicArt.Build(root.transform, "pequod-hull", Vector3.zero);
            PequodLineStation.Build(root.transform, ship, hull.transform, preview);
            // Requires the hull art to have a "Weathered flax rope" child with a Renderer;
            // otherwise this line throws.
            FitGrabRopes(root.transform, ship, hull.transform.Find("Weathered flax rope").GetComponent<Renderer>().sharedMaterial, preview);
            if (!preview) visual.BoardingRopes = FitBoardingGear(root.transform);
            GameObject chart = HuntRelicArt.Build(root.transform, "pequod-chart", Vector3.zero);
            chart.name = "Pequod voyage chart station";
            if (!preview) FitDeck(root, chart, ship, visual);

            // Yard and sail share this parent, so turning SailYaw swings both, while the jib hangs
            // from root and does not turn.
            GameObject rotator = new GameObject("Pequod rotating square yard");
            rotator.transform.SetParent(root.transform, false);
            HuntRelicArt.Build(rotator.transform, "pequod-yard", Vector3.zero);
            visual.SailYaw = rotator.transform;
            visual.Canvas = HuntRelicArt.Build(rotator.transform, "pequod-sail", new Vector3(0f, 8.74f, 0.28f)).transform;
            visual.Jib = HuntRelicArt.Build(root.transform, "pequod-jib", new Vector3(0f, 8.74f, 0.28f)).transform;
            GameObject oarPivot = new GameObject("Pequod steering oar pivot");
            oarPivot.transform.SetParent(root.transform, false);
            oarPivot.transform.localPosition = new Vector3(1.6f, 1.26f, -6.72f);
            // The art is offset by the negative of the pivot position, so it sits where it would
            // at root origin while Rudder turns about (1.6, 1.26, -6.72).
            HuntRelicArt.Build(oarPivot.transform, "pequod-rudder", -oarPivot.transform.localPosition);
            visual.Rudder = oarPivot.transform;
            // Runs last so that everything the helpers created, including seats and triggers, ends
            // up on root's layer.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = root.layer;
            return root;
        }

        /// <summary>
        /// Builds four ropes, one for each side and end. When not in preview, each also gets a grab
        /// trigger and a Chair that is stored in PequodVisual.RailGrips: port bow 0, port stern 1,
        /// starboard bow 2, starboard stern 3.
        /// </summary>
        private static void FitGrabRopes(Transform parent, Ship ship, Material flax, bool preview)
        {
            if (railRope == null)
            {
                // Eleven control points mirrored across x, rising at both ends and sagging through
                // the shoulders and belly in the middle.
                Vector3[] points =
                {
                    new Vector3(-0.48f, -0.07f, 0.04f), new Vector3(-0.48f, 0.04f, 0.04f), new Vector3(-0.46f, 0.058f, -0.025f),
                    new Vector3(-0.42f, -0.04f, -0.085f), PequodShipArt.RopeShoulder(-1), PequodShipArt.RopeBelly,
                    PequodShipArt.RopeShoulder(1), new Vector3(0.42f, -0.04f, -0.085f), new Vector3(0.46f, 0.058f, -0.025f),
                    new Vector3(0.48f, 0.04f, 0.04f), new Vector3(0.48f, -0.07f, 0.04f)
                };
                railRope = ColossalSquidVisual.CurveTube(points, points.Select(_ => 0.045f).ToArray(), 8);
                railRope.name = "Pequod rail grab rope";
            }
            // The mast's Chair, if present, supplies the attach animation; otherwise "attach_mast"
            // is used.
            Chair cargoAnchor = ship.transform.Find("interactive/mast")?.GetComponent<Chair>();
            foreach (int side in new[] { -1, 1 })
            {
                foreach (bool bow in new[] { true, false })
                {
                    float longitudinal = bow ? 7.20f : -4.85f;
                    float outboard = bow ? 1.86f : 2.32f;
                    float height = bow ? 2.10f : 1.91f;
                    GameObject rope = new GameObject((side < 0 ? "Port " : "Starboard ") + (bow ? "bow" : "stern") + " grab rope", new Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
                    rope.transform.SetParent(parent, false);
                    rope.transform.localPosition = new Vector3(side * outboard, height, longitudinal);
                    // The yaw is mirrored by side: bow ropes turn ±68° and stern ropes ±96°.
                    rope.transform.localRotation = Quaternion.Euler(0f, side * (bow ? 68f : 96f), 0f);
                    rope.GetComponent<MeshFilter>().sharedMesh = railRope;
                    rope.GetComponent<MeshRenderer>().sharedMaterial = flax;
                    if (!preview)
                    {
                        BoxCollider trigger = rope.AddComponent<BoxCollider>();
                        trigger.center = new Vector3(0f, -0.16f, -0.14f);
                        trigger.size = new Vector3(1.00f, 0.41f, 0.21f);
                        Transform landing = new GameObject("Braced feet").transform;
                        landing.SetParent(rope.transform, false);
                        // The rope's rotation is yaw only, so this offset puts the feet at
                        // ship-local y 0.77. For a bow rope, 0.77 - 2.10 gives -1.33.
                        landing.localPosition = new Vector3(0f, 0.77f - height, -0.38f);
                        Chair station = rope.AddComponent<Chair>();
                        // Requires a PequodVisual on the ship whose RailGrips holds at least four
                        // entries.
                        ship.GetComponent<PequodVisual>().RailGrips[(side < 0 ? 0 : 2) + (!bow ? 1 : 0)] = station;
                        station.m_name = "Hold fast — " + rope.name;
                        station.m_inShip = true;
                        station.m_attachPoint = landing;
                        station.m_useDistance = 2f;
                        station.m_attachAnimation = cargoAnchor != null ? cargoAnchor.m_attachAnimation : "attach_mast";
                        station.m_detachOffset = new Vector3(0f, 0.08f, -0.22f);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 0.10-thick slab: a top ring at y 0.74 and a bottom ring at 0.64. The caps are
        /// fans from vertex 0, and the sides are quads closing back to the first point. A
        /// four-point outline gives 8 vertices and 12 triangles.
        /// </summary>
        private static Mesh DeckSurface(float[][] outline)
        {
            int count = outline.Length;
            Vector3[] vertices = new Vector3[count * 2];
            List<int> triangles = new List<int>();
            for (int i = 0; i < count; i++)
            {
                vertices[i] = new Vector3(outline[i][0], 0.74f, outline[i][1]);
                vertices[i + count] = vertices[i] - Vector3.up * 0.10f;
                // From the third point on, this adds one top fan triangle and one bottom fan
                // triangle, with the bottom wound the other way so it faces opposite.
                if (i >= 2) triangles.AddRange(new[] { 0, i - 1, i, count, count + i, count + i - 1 });
                // The modulo wraps the last side quad back to vertex 0.
                int next = (i + 1) % count;
                triangles.AddRange(new[] { i, i + count, next, next, i + count, next + count });
            }
            Mesh mesh = new Mesh { name = "Pequod deck plank outline", vertices = vertices, triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The side ladders go on the given parent and stay active. The rope art and its handholds
        /// go into a group that starts inactive and is returned for the caller to store as
        /// BoardingRopes.
        /// </summary>
        private static GameObject FitBoardingGear(Transform hull)
        {
            GameObject group = new GameObject("Maelstrom boarding ropes");
            group.transform.SetParent(hull, false);
            group.SetActive(false);
            foreach (int side in new[] { -1, 1 })
            {
                string label = side < 0 ? "Port" : "Starboard";
                WaterHandhold(hull, label + " boarding ladder", side, 2.7f, -0.914f, 1.55f, new Vector3(1.4f * side, 0.86f, -1.3f));
                foreach (int end in new[] { -1, 1 })
                {
                    float z = end * 7.04f;
                    Vector3 position = new Vector3(side * 1.93f, 2.08f, z);
                    // Rope art sits at z ±7.04; port ropes are turned 180° so both sides face
                    // outward the same way.
                    HuntRelicArt.Build(group.transform, "pequod-boarding-rope", position).transform.localRotation = Quaternion.Euler(0f, side < 0 ? 180f : 0f, 0f);
                    WaterHandhold(group.transform, label + (end > 0 ? " bow" : " stern") + " boarding rope", side, 2.15f, z, 1.10f, new Vector3(side * 1.06f, 0.86f, end * 6.77f));
                }
            }
            return group;
        }

        private static void WaterHandhold(Transform hull, string label, int side, float outboard, float z, float width, Vector3 landing)
        {
            // The facing is -90 × side, so port ladders face 90° and starboard ladders face -90°.
            // The tall box starts below the rail at y -0.32.
            Ladder ladder = AddLookoutLadder(hull, label, new Vector3(side * outboard, -0.32f, z), new Vector3(0.36f, 3.85f, width), landing, -90f * side);
            // Raising the center by 0.53 makes the 3.85-tall box reach from about -1.40 to 2.45
            // around its position.
            ladder.GetComponent<BoxCollider>().center = Vector3.up * 0.53f;
            ladder.m_useDistance = 4.25f;
        }

        private static void FitDeck(GameObject root, GameObject chart, Ship ship, PequodVisual visual)
        {
            PequodWorkbench.Build(root.transform, ship);
            if (layout == null)
            {
                // Throws InvalidOperationException if the layout resource is not embedded.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BetterAngling.HuntRelics.pequod-layout.json") ?? throw new InvalidOperationException("Missing Pequod collision layout"))
                using (StreamReader reader = new StreamReader(stream)) layout = JsonConvert.DeserializeObject<Layout>(reader.ReadToEnd());
            }
            foreach (Collision collision in layout.colliders)
            {
                // The chart table entry is skipped; the chart object gets its own box collider at
                // the end of this method.
                if (collision.name == "Voyage chart table") continue;
                GameObject box = new GameObject(collision.name, new Type[] { typeof(BoxCollider) });
                box.transform.SetParent(root.transform, false);
                box.layer = root.layer;
                box.transform.localPosition = V(collision.center);
                box.transform.localRotation = Quaternion.Euler(0f, collision.yaw, 0f);
                box.GetComponent<BoxCollider>().size = V(collision.size);
            }
            if (deckSurface == null) deckSurface = DeckSurface(layout.deckOutline);
            GameObject deck = new GameObject("Walkable deck", new Type[] { typeof(MeshCollider) });
            deck.transform.SetParent(root.transform, false);
            MeshCollider surface = deck.GetComponent<MeshCollider>();
            // The collider is convex, so the deck is treated as the hull of the outline slab.
            surface.convex = true;
            surface.sharedMesh = deckSurface;
            Transform boardingTrigger = ship.transform.Find("OnboardTrigger");
            // The extra trigger is added only when the stock OnboardTrigger exists, and it copies
            // that trigger's layer.
            if (boardingTrigger != null)
            {
                GameObject wide = new GameObject("Lookout onboard trigger", new Type[] { typeof(BoxCollider) });
                wide.transform.SetParent(ship.transform, false);
                wide.layer = boardingTrigger.gameObject.layer;
                BoxCollider trigger = wide.GetComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.center = PequodShipArt.LookoutVolume.center;
                trigger.size = PequodShipArt.LookoutVolume.size;
            }
            GameObject lookout = new GameObject("Lookout floor", new Type[] { typeof(BoxCollider) });
            lookout.transform.SetParent(root.transform, false);
            lookout.transform.localPosition = new Vector3(0f, 9.25f, 0.28f);
            lookout.GetComponent<BoxCollider>().size = new Vector3(0.93f, 0.10f, 0.93f);
            Ladder up = AddLookoutLadder(root.transform, "Climb to the lookout", new Vector3(0f, 1.30f, -1.783f), new Vector3(1.16f, 3.94f, 0.20f), new Vector3(0f, 9.32f, -0.06f), 0f);
            // Tilts the ladder's up axis toward (0, 8.55, 1.46), leaning it about 9.7° forward
            // toward the lookout.
            up.transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(0f, 8.55f, 1.46f));
            up.GetComponent<BoxCollider>().center = Vector3.up * 1.48f;
            up.m_useDistance = 3.4f;
            // The descent variant lands the player at deck height 0.77 behind the mast, facing
            // 180°.
            AddLookoutLadder(root.transform, "Return to deck", new Vector3(0f, 9.41f, -0.43f), new Vector3(0.92f, 1.30f, 0.18f), new Vector3(0f, 0.77f, -2.55f), 180f, true).m_useDistance = 2.4f;
            GameObject hugin = new GameObject("HuginLandingFeet");
            hugin.transform.SetParent(root.transform, false);
            hugin.transform.localPosition = PequodShipArt.HuginFeet;
            visual.HuginLanding = hugin.transform;
            BoxCollider chartTrigger = chart.AddComponent<BoxCollider>();
            chartTrigger.center = new Vector3(-1.13f, 1.51f, -0.20f);
            chartTrigger.size = new Vector3(1.55f, 0.20f, 1.05f);
            chart.AddComponent<PequodChart>().Ship = ship;
        }
    }

    /// <summary>
    /// The new Interact hides the base method; re-listing Interactable makes interface calls reach
    /// this version. After a non-hold use that moved the player down onto the target, it resets the
    /// tracked air altitude to the landing height. It also sets the velocity to the ship's velocity
    /// at that point, or to zero without a Ship.
    /// </summary>
    public sealed class PequodDescentLadder : Ladder, Interactable
    {
        public new bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The height is captured before base.Interact so it can tell whether the player came
            // from above the target.
            float y = user.transform.position.y;
            bool result = base.Interact(user, hold, alt);
            if (!hold)
            {
                Player player = user as Player;
                // Unity's Vector3 equality is approximate, so this checks that the base call
                // actually placed the player on the landing.
                if (player != null && y > m_targetPos.position.y && player.transform.position == m_targetPos.position)
                {
                    player.m_maxAirAltitude = player.transform.position.y;
                    Ship ship = GetComponentInParent<Ship>();
                    player.m_body.linearVelocity = ship != null ? ship.m_body.GetPointVelocity(player.transform.position) : Vector3.zero;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Record stores a strike vector and time in the ship's ZDO. RockAtMooring reads them back on
    /// each call and applies a decaying sway for 2.6 seconds, otherwise holding the body at
    /// EternalHuntArena.ShipPoint.
    /// </summary>
    internal static class PequodStrike
    {
        private const string ImpactTime = "eh_hullStrikeTime";
        private const string ImpactVector = "eh_hullStrike";
        internal static void Record(Ship ship, Vector3 point, Vector3 incoming, WhiteWhaleMove move)
        {
            ZDO data = ship.GetComponent<ZNetView>().GetZDO();
            Vector3 outward = Vector3.ProjectOnPlane(ship.m_body.position - point, Vector3.up);
            // If the ship's center is within 0.5 of the strike point horizontally, the flattened
            // incoming direction is used instead.
            if (outward.sqrMagnitude < 0.25f) outward = Vector3.ProjectOnPlane(incoming, Vector3.up);
            // The strength depends on the move: Breach 1.35, Tail 1.15, Ram 0.9, any other move
            // 0.55.
            float force = move == WhiteWhaleMove.Breach ? 1.35f : move == WhiteWhaleMove.Tail ? 1.15f : move == WhiteWhaleMove.Ram ? .9f : .55f;
            data.Set(ImpactVector, outward.normalized * force);
            MobyStoredTime.WriteMobyTime(data, ImpactTime, MobySession.Now);
        }
        internal static void RockAtMooring(Rigidbody body, ZDO hull)
        {
            float age = (float)(MobySession.Now - MobyStoredTime.ReadMobyTime(hull, ImpactTime));
            // A negative age or an age of 2.6 seconds or more snaps the body straight to the rest
            // pose.
            if (age < 0f || age >= 2.6f)
            {
                body.position = EternalHuntArena.ShipPoint;
                body.rotation = Quaternion.identity;
                return;
            }
            Vector3 force = hull.GetVec3(ImpactVector, Vector3.zero);
            // Starts at 0 and peaks near age 0.175 at about 0.70. By 2.6 the exp factor is about
            // 0.005, so the cutoff is nearly seamless.
            float envelope = Mathf.Sin(age * 9f) * Mathf.Exp(-age * 2.05f);
            // At the peak, a Breach strike gives a horizontal offset of about 0.60 (1.35 × 0.64 ×
            // 0.70) and a lift of about 0.17.
            Vector3 ripple = (force * 0.64f + Vector3.up * (0.18f * force.magnitude)) * envelope;
            body.MovePosition(EternalHuntArena.ShipPoint + ripple);
            // Pitch comes from the z component at 10° per unit and roll from x at -15° per unit; a
            // Breach along x peaks near -14° of roll.
            body.MoveRotation(Quaternion.Euler(force.z * 10f * envelope, 0f, -force.x * 15f * envelope));
        }
    }
}
