/*
 * Builds and animates the visible body of a marine creature as a child object named
 * BA_MarineModel. For squid and whale species it hands the model to a rig class. For other species
 * it assembles a static whale from generated tube and fin meshes, Unity primitives and line
 * renderers. Each frame, Update reads timestamps and values from the creature's synced data (ZDO)
 * and turns them into animation ages in seconds for the active rig. When there is no rig, it sways
 * the tail and fins and toggles the spout instead. Every mesh and material this component creates
 * is recorded so that OnDestroy can free it.
 */
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace BetterAngling;

public sealed class MarineVisual : MonoBehaviour
{
    internal const int WhaleModelRevision = 3;

    /// <summary>
    /// Cast to MarineKind in Build to pick which body is constructed.
    /// </summary>
    public int Species;
    /// <summary>
    /// Joints of the built-in whale model, which Update animates when neither rig exists.
    /// </summary>
    private Transform _tail, _leftFin, _rightFin, _spout;
    private GameObject _model;
    internal ColossalSquidVisual SquidRig;
    internal SpermWhaleVisual WhaleRig;
    /// <summary>
    /// When true, Update returns before animating either rig, so the rig keeps the pose it was
    /// built in; Build sets it for the Moby kind.
    /// </summary>
    internal bool AuditPose;
    private MarineCreature _creature;
    /// <summary>
    /// Materials and meshes owned by this component, destroyed together in OnDestroy.
    /// </summary>
    private readonly List<Material> _materials = new();
    private readonly List<Mesh> _meshes = new();
    /// <summary>
    /// Yaw from the previous frame, used to derive the turn rate.
    /// </summary>
    private float _lastYaw;
    /// <summary>
    /// Starts false, so the first Update adopts whatever impact stamp is already stored instead of
    /// replaying it.
    /// </summary>
    private bool _whaleImpactPrimed;
    private long _seenWhaleImpact;
    /// <summary>
    /// Synced time in seconds of the last accepted impact; -10 keeps the .75 s impact window closed
    /// until a real impact arrives.
    /// </summary>
    private double _whaleImpactAt = -10;
    private Vector3 _whaleImpactPoint;
    private float _smoothTurn;
    internal GameObject Model => _model;

    internal void Awake()
    {
        // Headless batch-mode processes skip building any renderers.
        if (!Application.isBatchMode) Build();
    }

    internal void Build()
    {
        // Reuses an existing model child, so a repeated Build call never adds a second body.
        if (_model == null) _model = transform.Find("BA_MarineModel")?.gameObject;
        if (_model != null) return;
        var kind = (MarineKind)Species;
        _model = new GameObject("BA_MarineModel");
        _model.transform.SetParent(transform, false);
        if (kind == MarineKind.Squid)
        {
            SquidRig = new ColossalSquidVisual(_model.transform);
            _creature = GetComponent<MarineCreature>();
            _lastYaw = transform.eulerAngles.y;
            return;
        }
        if (kind == MarineKind.Whale)
        {
            WhaleRig = new SpermWhaleVisual(_model.transform, false);
            _creature = GetComponent<MarineCreature>();
            _lastYaw = transform.eulerAngles.y;
            return;
        }
        if (kind == MarineKind.Moby)
        {
            // The Moby body is the whale rig scaled up 2.625 times and built with its alternate
            // flag set.
            _model.transform.localScale = Vector3.one * 2.625f;
            WhaleRig = new SpermWhaleVisual(_model.transform, true);
            AuditPose = true;
            return;
        }
        var whiteWhale = kind == MarineKind.Moby;
        // Colour choice for the fallback whale body, with dark and eye materials made alongside
        // it.
        var skin = Surface(kind == MarineKind.Squid ? new Color(.4f, .12f, .17f) : whiteWhale ? new Color(.88f, .85f, .73f) : new Color(.14f, .2f, .24f));
        var dark = Surface(new Color(.025f, .035f, .04f));
        var eye = Surface(new Color(.65f, .6f, .37f));
        Whale(skin, dark, eye, whiteWhale);
    }

    private Material Surface(Color color)
    {
        // Each call clones a fresh rope material, retints the properties it has, and records it
        // for destruction.
        var material = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .2f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
        material.DisableKeyword("_NORMALMAP");
        _materials.Add(material);
        return material;
    }

    private void Whale(Material skin, Material dark, Material eye, bool white)
    {
        // The white variant is scaled by 18.2/12.6, about 1.44.
        var scale = white ? 18.2f / 12.6f : 1;
        _model.transform.localScale = Vector3.one * scale;
        // Eight rings along z from -8 (tail) to 8.5 (head), with half-widths that swell to 2.1
        // near the front and narrow at both ends.
        var depths = new[] { -8f, -7f, -5f, -2f, 1f, 4f, 7f, 8.5f };
        var halfWidths = new[] { .16f, .5f, 1.1f, 1.6f, 1.9f, 2.05f, 2.1f, 1.7f };
        var centers = new List<Vector3>();
        var radii = new List<float>();
        for (var i = 0; i < depths.Length; i++)
        {
            centers.Add(new(0, 0, depths[i]));
            radii.Add(halfWidths[i]);
        }
        // With 12 sides and a flatten of .75, each ring's vertical radius is three quarters of its
        // width.
        MeshPart("Whale body", Tube(centers, radii, 12, .75f), _model.transform, skin);
        foreach (var side in new[] { -1, 1 })
        {
            Primitive("Eye", PrimitiveType.Sphere, new(side * 1.9f, -.3f, 5.8f), Vector3.one * .22f, dark);
            Primitive("Eye glint", PrimitiveType.Sphere, new(side * 2.01f, -.27f, 5.82f), Vector3.one * .07f, eye);
            var fin = MeshPart(
                "Pectoral flipper",
                Fin(new[]
                {
                    new Vector3(side * 1.3f, -.5f, 2.0f), new Vector3(side * 4.2f, -1.0f, -.7f),
                    new Vector3(side * 2.7f, -.6f, -1.3f), new Vector3(side * 1.2f, -.5f, .2f),
                }),
                _model.transform,
                skin);
            // The flipper objects are kept so that Update can rock them.
            if (side < 0) _leftFin = fin.transform; else _rightFin = fin.transform;
            Line("Jaw", _model.transform, new[] { new Vector3(side * 1.7f, -.85f, 8.45f), new Vector3(side * 2f, -.9f, 6f), new Vector3(side * 1.7f, -.8f, 3.5f) }, .055f, dark);
        }
        var flukeHost = new GameObject("Animated flukes");
        flukeHost.transform.SetParent(_model.transform, false);
        // The fluke pivot sits at z -7.5, so rotating _tail swings the flukes about the tail stock
        // rather than the body centre.
        flukeHost.transform.localPosition = new(0, 0, -7.5f);
        _tail = flukeHost.transform;
        MeshPart("Tail flukes", Fin(new[]
        {
            new Vector3(0,0,-.3f), new Vector3(-3.6f,-.1f,-1.1f), new Vector3(-2.9f,.05f,-2.1f), new Vector3(0,0,-1.45f),
            new Vector3(2.9f,.05f,-2.1f), new Vector3(3.6f,-.1f,-1.1f),
        }), _tail, skin);
        MeshPart("Dorsal hump", Fin(new[] { new Vector3(0,1.15f,-3.5f), new Vector3(0,2.2f,-2.4f), new Vector3(0,1.6f,-.2f) }), _model.transform, skin);
        var breath = Surface(new Color(.65f,.8f,.83f));
        // The spout stays in the hierarchy, and Update switches it on and off.
        _spout = Primitive("Breathing spout", PrimitiveType.Cylinder, new(0,2.7f,5.8f), new(.16f,1.4f,.16f), breath).transform;
        if (white)
        {
            var scar = Surface(new Color(.48f,.36f,.32f));
            // Raw, visibly old Moby Dick signatures: three deep cutting scars
            // and broken harpoon wood remain part of the otherwise albino body.
            foreach (var z in new[] { -2f, 1f, 3.5f })
                Line("Old scar", _model.transform, new[] {new Vector3(1.8f,.45f,z), new Vector3(1.9f,.2f,z+.5f), new Vector3(1.9f,-.15f,z+1)}, .09f, scar);
            // Three old, sunk harpoon shafts remain broken in the hide instead
            // of a single tidy black prop.
            var harpoon = Surface(new Color(.25f, .27f, .28f));
            // Three shafts spaced 2 units apart at z -2, 0 and 2, each tilted 45 degrees about z.
            for (var i = 0; i < 3; i++)
                Primitive("Broken harpoon", PrimitiveType.Cylinder, new(-1.6f, 1f, -2 + i * 2), new(.04f,.8f,.04f), harpoon, Quaternion.Euler(0,0,45));
        }
    }

    /// <summary>
    /// Lofts an elliptical tube through the given ring centres, with vertex i of ring r at index
    /// r*sides+i.
    /// </summary>
    internal static Mesh Tube(IList<Vector3> centers, IList<float> radii, int sides, float flatten)
    {
        var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
        for (var ring = 0; ring < centers.Count; ring++)
            for (var side = 0; side < sides; side++)
            {
                // Each ring vertex lies at angle theta on an ellipse of radius radii[ring] in x
                // and radii[ring]*flatten in y, in the ring's z plane.
                var theta = side * Mathf.PI * 2 / sides;
                vertices.Add(centers[ring] + new Vector3(Mathf.Cos(theta) * radii[ring], Mathf.Sin(theta) * radii[ring] * flatten, 0));
                // U wraps around the ring and V runs from 0 at the first ring to 1 at the last.
                uvs.Add(new(side / (float)sides, ring / (float)(centers.Count - 1)));
                // The last ring has no ring after it, so it adds vertices but starts no quad.
                if (ring == centers.Count - 1) continue;
                var a = ring * sides + side;
                // The modulo joins the last side back to side 0 and closes the seam.
                var b = ring * sides + (side + 1) % sides;
                var c = a + sides;
                var d = b + sides;
                // Two triangles per quad between this ring and the next.
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }
        // Adds one centre vertex per end and fans it to that ring; the first cap's winding is
        // reversed so both caps face outward. Eight rings of 12 sides give 98 vertices, 168 side
        // triangles and 24 cap triangles.
        for (var i = 0; i < 2; i++)
        {
            var cap = vertices.Count;
            var ring = i == 0 ? 0 : centers.Count - 1;
            vertices.Add(centers[ring]); uvs.Add(new(.5f, .5f));
            for (var side = 0; side < sides; side++)
            {
                var a = ring * sides + side;
                var b = ring * sides + (side + 1) % sides;
                triangles.AddRange(i == 0 ? new[] { cap, b, a } : new[] { cap, a, b });
            }
        }
        var mesh = new Mesh { name = "BetterAngling original marine mesh" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a double-sided flat polygon by fanning from point 0.
    /// </summary>
    private static Mesh Fin(Vector3[] points)
    {
        // The points are stored twice so that each face has its own vertices, and
        // RecalculateNormals gives opposite normals to the two faces instead of averaging them.
        var vertices = new Vector3[points.Length * 2];
        System.Array.Copy(points, vertices, points.Length);
        System.Array.Copy(points, 0, vertices, points.Length, points.Length);
        var triangles = new List<int>();
        for (var i = 1; i < points.Length - 1; i++)
            triangles.AddRange(new[] { 0, i, i + 1, points.Length, points.Length + i + 1, points.Length + i });
        var mesh = new Mesh { name = "BetterAngling original fin", vertices = vertices, triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private GameObject MeshPart(string name, Mesh mesh, Transform parent, Material material)
    {
        // Recorded for destruction in OnDestroy; the mesh is assigned as sharedMesh, not copied.
        _meshes.Add(mesh);
        var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(parent, false);
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    /// <summary>
    /// Primitives are always parented to the model root, whatever their purpose.
    /// </summary>
    private GameObject Primitive(string name, PrimitiveType type, Vector3 pos, Vector3 scale, Material material, Quaternion? rotation = null)
    {
        var p = GameObject.CreatePrimitive(type);
        p.name = name;
        p.transform.SetParent(_model.transform, false);
        p.transform.localPosition = pos;
        p.transform.localScale = scale;
        p.transform.localRotation = rotation ?? Quaternion.identity;
        // The collider is disabled first because Object.Destroy takes effect only at the end of
        // the frame.
        p.GetComponent<Collider>().enabled = false;
        Object.Destroy(p.GetComponent<Collider>());
        p.GetComponent<Renderer>().sharedMaterial = material;
        return p;
    }

    /// <summary>
    /// Line vertices are in the parent's local space, so the lines follow the model's transform and
    /// scale.
    /// </summary>
    private static void Line(string name, Transform parent, Vector3[] points, float width, Material material)
    {
        var host = new GameObject(name);
        host.transform.SetParent(parent, false);
        var line = host.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.sharedMaterial = material;
        line.startWidth = line.endWidth = width;
        line.generateLightingData = true;
    }

    /// <summary>
    /// Clamps the input to [-1, 1] and eases toward it at a rate independent of frame rate. At 60
    /// fps the step is 1 - e^(-8/60), about .125.
    /// </summary>
    private float SmoothTurn(float value)
    {
        _smoothTurn = Mathf.Lerp(_smoothTurn, Mathf.Clamp(value, -1, 1),
            1 - Mathf.Exp(-Time.deltaTime * 8));
        return _smoothTurn;
    }

    private void Update()
    {
        // Synced time from ZNet, converted from 100-nanosecond ticks to seconds and wrapped at
        // 10000 s so the float keeps enough precision for the sine phases. It falls back to local
        // time when there is no ZNet.
        var t = ZNet.instance != null ? (float)(ZNet.instance.GetTime().Ticks / 1e7 % 10000) : Time.time;
        if (WhaleRig != null)
        {
            if (AuditPose) return;
            var d = _creature?.Data;
            var now = ZNet.instance != null
                ? ZNet.instance.GetTime().Ticks / 1e7 : Time.time;
            // The rig is driven entirely from synced data, with defaults of 0 (or level 1) when
            // the creature or its data is missing.
            WhaleRig.SetLevel(d?.GetInt(ZDOVars.s_level, 1) ?? 1);
            var attackKind = (WhaleAttack)(d?.GetInt("BA_whale_attackKind", 0) ?? 0);
            var attackStart = d?.GetLong("BA_whale_attackStart", 0) ?? 0;
            var hurt = d?.GetLong("BA_whale_hurt", 0) ?? 0;
            var death = d?.GetLong("BA_whale_death", 0) ?? 0;
            var blow = d?.GetLong("BA_whale_blow", 0) ?? 0;
            // Attack age in seconds. An attack stamped at 1000 s seen at 1000.5 s gives .5, and no
            // attack gives the -10 sentinel.
            var attackAge = attackStart > 0 ? now - attackStart / 1e7 : -10;
            var velocity = _creature?.Character?.GetVelocity() ?? Vector3.zero;
            var yaw = transform.eulerAngles.y;
            // Yaw change converted to degrees per second, then divided by 60. A 3 degree turn over
            // .05 s gives 60 deg/s, which becomes 1.
            var turnRate = Mathf.DeltaAngle(_lastYaw, yaw) / Mathf.Max(0.001f, Time.deltaTime) / 60f;
            _lastYaw = yaw;
            turnRate = SmoothTurn(turnRate);
            // Travel pitch is zeroed while an attack animation is still within its duration.
            var travelPitch = attackAge >= 0 && attackAge < WhaleMotion.Duration(attackKind)
                ? 0 : _creature?.TravelPitch ?? 0;
            // Seconds since the last struggle stamp; a missing stamp of 0 makes this very large.
            var struggle = now - (d?.GetLong("BA_marine_struggle", 0) ?? 0) / 1e7;
            var target = _creature?.WhaleTarget()?.GetComponent<MarineCreature>();
            var duelActive = target != null && target.Kind == MarineKind.Squid &&
                !_creature.DuelBreaking &&
                Vector3.Distance(transform.position, target.transform.position) < 32;
            // A rising ramp on struggle/.4 multiplied by a falling ramp that starts at 1.6 s and
            // spans 1.1 s.
            var duelPulse = WhaleMotion.Smooth(struggle / .4) * (1 - WhaleMotion.Smooth((struggle - 1.6) / 1.1));
            // Duel struggle eases toward .45 to 1 while a squid target is within 32 units and the
            // duel is not breaking, and toward 0 otherwise.
            WhaleRig.DuelStruggle = Mathf.Lerp(WhaleRig.DuelStruggle,
                duelActive ? .45f + .55f * duelPulse : 0,
                1 - Mathf.Exp(-Time.deltaTime * 5));
            // Hurt and blow ages use -10 when never set, and death age uses 0 when the whale is
            // alive.
            WhaleRig.Animate(t, Time.deltaTime, attackKind, attackAge, velocity.magnitude,
                turnRate, travelPitch,
                hurt > 0 ? (float)(now - hurt / 1e7) : -10,
                death > 0 ? (float)(now - death / 1e7) : 0,
                blow > 0 ? (float)(now - blow / 1e7) : -10);
            var impact = d?.GetLong("BA_whale_impact", 0) ?? 0;
            if (!_whaleImpactPrimed) { _seenWhaleImpact = impact; _whaleImpactPrimed = true; }
            // Only a newer stamp counts. It is played only if it is under 1.5 s old, so stale
            // impacts arriving late are ignored.
            if (impact > _seenWhaleImpact)
            {
                _seenWhaleImpact = impact;
                var age = now - impact / 1e7;
                if (age >= 0 && age < 1.5)
                {
                    _whaleImpactAt = impact / 1e7;
                    _whaleImpactPoint = d.GetVec3("BA_whale_impactPoint", transform.position);
                }
            }
            // A real impact plays for .75 s. Otherwise, during the first 1.7 s of a struggle, the
            // impact loops every .75 s at the tail's position moved to the water surface. Passing
            // -1 clears it.
            if (now - _whaleImpactAt < .75)
                WhaleRig.AnimateImpact(now - _whaleImpactAt, _whaleImpactPoint);
            else if (struggle < 1.7)
            {
                var tailBase = WhaleRig.Tail.position;
                WaterVolume waterVolume = null;
                tailBase.y = Floating.GetWaterLevel(tailBase, ref waterVolume);
                WhaleRig.AnimateImpact(struggle % .75, tailBase);
            }
            else WhaleRig.AnimateImpact(-1, Vector3.zero);
            return;
        }
        if (SquidRig != null)
        {
            if (AuditPose) return;
            var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 1e7 : Time.time;
            var d = _creature?.Data;
            // Level comes from synced data first, then the character, then 1.
            SquidRig.SetLevel(d?.GetInt(ZDOVars.s_level, 1) ?? _creature?.Character?.GetLevel() ?? 1);
            var attack = (d?.GetLong("BA_squid_attack", 0) ?? 0) / 1e7;
            var hurt = (d?.GetLong("BA_squid_hurt", 0) ?? 0) / 1e7;
            var death = (d?.GetLong("BA_squid_death", 0) ?? 0) / 1e7;
            var speed = _creature?.Character?.GetVelocity().magnitude ?? 0;
            var yaw = transform.eulerAngles.y;
            var turnRate = Mathf.DeltaAngle(_lastYaw, yaw) / Mathf.Max(0.001f, Time.deltaTime) / 60f;
            _lastYaw = yaw;
            turnRate = SmoothTurn(turnRate);
            // Without data, the squid aims 12 units straight ahead.
            var aim = d?.GetVec3("BA_squid_aim", transform.position + transform.forward * 12)
                ?? transform.position + transform.forward * 12;
            var localAim = _creature != null ? _creature.SquidLocalAim(aim)
                : transform.InverseTransformPoint(aim) / 2.1f;
            // Hurt reaches the pose chooser only in the Grip stage, or when there is no creature.
            var hurtAge = _creature == null || _creature.SquidStageValue == SquidStage.Grip ? hurt : 0;
            var pose = SquidMotion.Pose(now, attack, hurtAge, death, speed);
            // Stage-driven poses override the timed pose only while the squid is alive.
            if (death <= 0)
            {
                if (_creature?.SquidStageValue == SquidStage.Grip)
                {
                    pose = SquidPose.Strike;
                    // Back-dates the attack so its age is min(2.8, 1.95 + stage age). A stage age
                    // of .3 s gives 2.25, and from .85 s onward it stays at 2.8, holding the
                    // strike at its later phase.
                    attack = now - System.Math.Min(2.8, 1.95 + _creature.SquidStageAge);
                    speed = 0;
                }
                else if (_creature?.SquidStageValue == SquidStage.Approach)
                    pose = speed > .35f ? SquidPose.Swim : SquidPose.Hover;
                else if (_creature?.SquidStageValue == SquidStage.Retreat)
                {
                    pose = SquidPose.Swim;
                    // Turning is suppressed so the retreat swim does not bank.
                    turnRate = 0;
                }
            }
            Vector3[] grip = null;
            var opponent = _creature?.SquidWhaleOpponent;
            SquidRig.DuelActivity = opponent != null && !opponent.Character.IsDead() &&
                !_creature.DuelBreaking &&
                Vector3.Distance(transform.position, opponent.transform.position) < 32 ? 1 : 0;
            // Tentacle grip points are built only when the grapple stamp matches the current
            // attack stamp, so the grip belongs to this attack.
            if (opponent != null && !opponent.Character.IsDead() && !_creature.DuelBreaking &&
                d.GetLong("BA_squid_grapple", 0) == d.GetLong("BA_squid_attack", 0) && attack > 0)
            {
                var whaleRoot = opponent.GetComponent<MarineVisual>()?.WhaleRig?.Root
                    ?? opponent.transform;
                // Twenty points: for each of 10 arms, an anchor on the whale's body and a lift
                // point, both in squid-local space.
                grip = new Vector3[20];
                for (var i = 0; i < 10; i++)
                {
                    // Arms 0 to 7 take their side from cos at (i+.5)*45 degrees: arms 0, 1, 6 and
                    // 7 get +1 and arms 2 to 5 get -1. Arm 8 gets +1 and arm 9 gets -1.
                    var side = i >= 8 ? (i == 8 ? 1 : -1) : Mathf.Cos((i + .5f) * Mathf.PI / 4) > 0 ? 1 : -1;
                    var scar = WhaleShape.BodySurface(i >= 8 ? 8.4f : 9.45f,
                        side > 0 ? .1f : Mathf.PI - .1f);
                    scar.x += side * .28f;
                    var lift = new Vector3(side * 1.3f, 2.7f, 10.65f);
                    // Arms 4 to 7 have a negative sine, so their lift point drops to y -2.45.
                    if (i < 8 && Mathf.Sin((i + .5f) * Mathf.PI / 4) < 0) lift.y = -2.45f;
                    grip[i * 2] = _creature.SquidLocalAim(whaleRoot.TransformPoint(scar));
                    grip[i * 2 + 1] = _creature.SquidLocalAim(whaleRoot.TransformPoint(lift));
                }
            }
            // Attack and hurt ages use -10 when unset, and death age uses 0 while alive. Liquid
            // level defaults to negative infinity when there is no character.
            SquidRig.Animate(t, Time.deltaTime, pose, attack > 0 ? now - attack : -10, hurt > 0 ? now - hurt : -10, death > 0 ? (float)(now - death) : 0, speed, turnRate, localAim, _creature?.SquidLift ?? 0, grip, _creature?.TravelPitch ?? 0, _creature?.Character?.GetLiquidLevel() ?? float.NegativeInfinity);
            return;
        }
        // The fallback whale only sways its flukes by up to 12 degrees and its flippers by up to 4
        // degrees in opposite directions.
        if (_tail != null) _tail.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.4f) * 12, 0, 0);
        if (_leftFin != null) _leftFin.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * .7f) * 4);
        if (_rightFin != null) _rightFin.localRotation = Quaternion.Euler(0, 0, -Mathf.Sin(t * .7f) * 4);
        var creature = GetComponent<MarineCreature>();
        // The spout shows throughout the Warning phase, or for the first 1.3 s of every 18 s cycle
        // while the depth is under 3. A missing creature counts as depth 1.5.
        if (_spout != null) _spout.gameObject.SetActive(creature?.Phase == MobyPhase.Warning || (t % 18 < 1.3f && (creature?.CurrentDepth ?? 1.5f) < 3));
    }

    private void OnDestroy()
    {
        SquidRig?.Dispose();
        WhaleRig?.Dispose();
        // Destroys only the meshes and materials this component recorded; primitives' built-in
        // meshes were never added to the lists.
        foreach (var mesh in _meshes) Object.Destroy(mesh);
        foreach (var material in _materials) Object.Destroy(material);
    }
}
