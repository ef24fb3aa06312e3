/*
 * Builds and animates the visible fishing gear on a ship: a harpoon holder at the bow and, on
 * ships that take nets, a stern winch, rope lines and a deployed net model. The constructor
 * creates the station objects, clones materials from the ship or from cached prefabs, and ends by
 * calling Update once so the first frame already matches the rig. Update is then called repeatedly
 * and reads the rig's state, drum angle, gather, tow fill and salvage depth to ease the rotor, the
 * rope drum, the rope points and the net's pose and scale toward their targets. Every material it
 * creates is recorded so that Dispose can destroy it together with the station objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>Procedurally builds a ship's two fishing stations from ordinary runtime materials and meshes.</summary>
    internal sealed class RigVisual : IDisposable
    {
        internal const string HarpoonNode = "BA_HarpoonAnchor";
        internal const string NetNode = "BA_NetAnchor";

        /// <summary>
        /// The rig whose anchors, state and animation targets drive every visual; the objects built
        /// here are parented under its transform.
        /// </summary>
        private readonly ShipFishingRig _rig;
        /// <summary>
        /// _bow and _stern stay null when their station is not built, and Update checks each one
        /// for null before using it.
        /// </summary>
        private readonly GameObject _bow, _stern, _net, _fishMesh;
        private GameObject _deployedModel;
        private string _modelId;
        /// <summary>
        /// Created only while a non-salvage trawl model is shown; it supplies the tow-rope end
        /// points that would otherwise come from the net's width.
        /// </summary>
        private TrawlFloatline _floatline;
        /// <summary>
        /// Set only on the Ashlands drakkar; Update turns it whenever _mainWarp exists, because
        /// both are created in the same branch.
        /// </summary>
        private Transform _drakkarAxle;
        /// <summary>
        /// _cableMetres is the paid-out line that drives the drakkar drum, and _setRun is the
        /// distance from the mouth to the net centre, measured on the frame the net is first laid.
        /// </summary>
        private float _cableMetres, _setRun;
        /// <summary>
        /// Holds last frame's laid flag so that _setRun is measured only on the frame the line
        /// first goes out.
        /// </summary>
        private bool _hadLineOut;
        /// <summary>
        /// Runtime Material instances are not destroyed along with the objects that use them, so
        /// each clone is kept here for Dispose.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();

        private const float LongshipAxleHeight = 0.48f;
        /// <summary>
        /// A point on the rotor axis at x 0.51, in line with the handle placed at (0.51, 0.22, 0).
        /// _rotor exists only when the longship drum is built.
        /// </summary>
        internal Vector3 CrankCenter => _rotor.TransformPoint(new Vector3(0.51f, 0, 0));
        /// <summary>
        /// Reports the handle and brace-grip positions, which exist only on the longship drum;
        /// otherwise it returns false with zero vectors.
        /// </summary>
        internal bool Grips(out Vector3 crank, out Vector3 brace)
        {
            crank = _handle != null ? _handle.position : Vector3.zero;
            brace = _brace != null ? _brace.position : Vector3.zero;
            return _handle != null && _brace != null;
        }
        private Transform _rotor, _handle, _brace;
        /// <summary>
        /// _gather is 1 when the net is fully gathered or stowed and falls toward 0 as it opens;
        /// _towFill eases toward the rig's tow fill.
        /// </summary>
        private float _gather, _towFill;
        private readonly LineRenderer[] _towRopes;
        /// <summary>
        /// A ship-local point at the stern fairlead where ropes leave the ship; it is set once in
        /// the constructor and reused each frame.
        /// </summary>
        private readonly Vector3 _leadLocal;
        private readonly LineRenderer _mainWarp;
        private readonly Material _rope;

        internal RigVisual(ShipFishingRig rig)
        {
            _rig = rig;
            // The rope material is needed before MakeLine is called, because MakeLine assigns
            // _rope to every line.
            var wood = MaterialFor(RigMaterialKind.Wood);
            var metal = MaterialFor(RigMaterialKind.Metal);
            _rope = MaterialFor(RigMaterialKind.Rope);

            if (!rig.BuiltInHolder)
            {
                _bow = Station(HarpoonNode, rig.HarpoonAnchor, RigStation.Harpoon);
            BuildHarpoonHolder(_bow.transform, wood, metal);
            }

            if (!rig.SupportsNets)
            {
                // With no net support _stern stays null, so this call only sets the bow's
                // visibility and returns early.
                Update();
                return;
            }

            _stern = Station(NetNode, rig.NetAnchor, RigStation.Net);
            // Turns the station 180 degrees about Y when the net anchor lies on the ship's
            // positive local X side.
            if (rig.transform.InverseTransformPoint(rig.NetAnchor).x > 0)
                _stern.transform.localRotation = Quaternion.Euler(0, 180, 0);
            ShipFishingRig.WinchLayout(rig.Ship, out Vector3 forward, out Vector3 sternLocal);
            if (Utils.GetPrefabName(rig.gameObject) == "VikingShip_Ashlands")
            {
                // The drakkar station is tipped 20 degrees about X and uses built models with a
                // separate axle, so that Update can turn the spindle and crank on their own.
                _stern.transform.localRotation *= Quaternion.Euler(20, 0, 0);
                var winch = HuntRelicArt.Build(_stern.transform, "drakkar-deck-winch", Vector3.zero).transform;
                _drakkarAxle = new GameObject("Drakkar drum axle").transform;
                _drakkarAxle.SetParent(winch, false);
                _drakkarAxle.localPosition = Vector3.up * 0.36f;
                // Reparenting with worldPositionStays true keeps the spindle where it was built
                // while it moves under the new axle, 0.36 above the winch.
                winch.Find("Drakkar spindle and crank").SetParent(_drakkarAxle, true);
                var sternCollider = _stern.GetComponent<BoxCollider>();
                // Resizes the trigger that Station created so that it covers the larger drakkar
                // winch.
                sternCollider.center = new Vector3(0.07f, 0.15f, 0); sternCollider.size = new Vector3(2.06f, 1.06f, 1.16f);
                var roller = HuntRelicArt.Build(_stern.transform, "drakkar-stern-roller", Vector3.zero).transform;
                roller.position = rig.transform.TransformPoint(sternLocal); roller.rotation = rig.transform.rotation * Quaternion.Euler(20, 20, 0);
                // A centre fairlead casting makes both outer cheeks one straight path. The anchor is the saddle's bore.
                _leadLocal = rig.transform.InverseTransformPoint(roller.TransformPoint(new Vector3(0, 0.38f, 0)));
                _mainWarp = MakeLine(_stern.transform, new Vector3[3], 0.065f);
                _mainWarp.startColor = _mainWarp.endColor = new Color(1f, 0.83f, 0.57f); _mainWarp.useWorldSpace = true;
            }
            else
            {
                _leadLocal = sternLocal + Vector3.up * 0.075f;
                BuildStandardWinch(wood, metal, sternLocal);
            }

            _net = new GameObject("BA_TrawlNet"); _net.transform.SetParent(rig.transform, false);
            _fishMesh = new GameObject("Fishing mesh"); _fishMesh.transform.SetParent(_net.transform, false);
            // With a main warp, each tow rope runs only from the warp's far point to the net (2
            // points); otherwise it runs drum, fairlead, net (3 points).
            int towSegments = _mainWarp != null ? 2 : 3;
            _towRopes = new[]
            {
                MakeLine(_stern.transform, new Vector3[towSegments], 0.055f),
                MakeLine(_stern.transform, new Vector3[towSegments], 0.055f)
            };
            // Positions are written in world space every frame, so the ropes do not inherit the
            // stern's rotation.
            foreach (var rope in _towRopes) rope.useWorldSpace = true;
            Update();
        }

        private void BuildStandardWinch(Material wood, Material metal, Vector3 lead)
        {
            var deck = _stern.transform;
            // The longship drum gets its own rotating spindle at LongshipAxleHeight; parts
            // parented to axle turn with it, while parts on deck stay still.
            if (_rig.HasLongshipDrum)
            {
                _rotor = new GameObject("Hauling spindle").transform;
                _rotor.SetParent(deck, false);
                _rotor.localPosition = new Vector3(0, LongshipAxleHeight, 0);
                _rotor.localRotation = Quaternion.AngleAxis(_rig.DrumAngle, Vector3.right);
            }
            var axle = _rotor != null ? _rotor : deck;
            // On the spindle the drum sits at the spindle origin; without it, the drum sits 0.06
            // up on the fixed deck.
            float y = _rotor != null ? 0f : 0.06f;
            foreach (float side in new[] { -0.29f, 0.29f })
            {
                Primitive(_stern.transform, "Bed timber", PrimitiveType.Cube, new Vector3(side, -0.35f, 0), new Vector3(0.16f, 0.16f, 0.52f), wood);
                float cap = _rotor != null ? 0.42f : 0f;
                // The cap lengthens the cheek and raises its centre by half as much, so the bottom
                // stays at -0.36: without the cap it is -0.11 - 0.25, and with it -0.11 + 0.21 -
                // 0.46.
                Primitive(deck, "Bearing cheek", PrimitiveType.Cube, new Vector3(side, -0.11f + cap / 2, 0), new Vector3(0.12f, 0.5f + cap, 0.2f), wood);
                foreach (float end in new[] { -0.17f, 0.17f })
                    Primitive(_stern.transform, "Iron dog", PrimitiveType.Cube, new Vector3(side, -0.28f, end), new Vector3(0.17f, 0.04f, 0.05f), metal);
                Primitive(axle, "Flange", PrimitiveType.Cylinder, new Vector3(side, y, 0), new Vector3(0.23f, 0.035f, 0.23f), metal, Quaternion.Euler(0, 0, 90));
            }
            Primitive(axle, "Rope drum", PrimitiveType.Cylinder, new Vector3(0, y, 0), new Vector3(0.17f, 0.26f, 0.17f), wood, Quaternion.Euler(0, 0, 90));
            // Seven rope bands are laid at 0.055 spacing, from x -0.165 to 0.165 across the drum.
            for (int wrap = -3; wrap <= 3; wrap++)
                Primitive(axle, "Wound line", PrimitiveType.Cylinder, new Vector3(wrap * 0.055f, y, 0), new Vector3(0.205f, 0.024f, 0.205f), _rope, Quaternion.Euler(0, 0, 90));
            Primitive(axle, "Axle", PrimitiveType.Cylinder, new Vector3(0, y, 0), new Vector3(0.045f, 0.42f, 0.045f), metal, Quaternion.Euler(0, 0, 90));
            if (_rotor != null)
            {
                Primitive(axle, "Crank", PrimitiveType.Cube, new Vector3(0.41f, 0.11f, 0), new Vector3(0.06f, 0.26f, 0.06f), metal);
                // The handle sits on the rotating spindle, so its position changes with the drum
                // angle that Grips reports.
                _handle = Primitive(axle, "Handle", PrimitiveType.Cylinder, new Vector3(0.51f, 0.22f, 0), new Vector3(0.065f, 0.13f, 0.065f), wood, Quaternion.Euler(0, 0, 90));
                foreach (float end in new[] { 0.10f, 0.32f })
                    Primitive(deck, "Brace bracket", PrimitiveType.Cube, new Vector3(end, 0.02f, -0.22f), new Vector3(0.05f, 0.67f, 0.07f), metal);
                _brace = Primitive(deck, "Brace grip", PrimitiveType.Cylinder, new Vector3(0.21f, 0.34f, -0.22f), new Vector3(0.065f, 0.14f, 0.065f), wood, Quaternion.Euler(0, 0, 90));
            }
            else
            {
                Primitive(deck, "Crank", PrimitiveType.Cube, new Vector3(0.41f, 0.16f, 0), new Vector3(0.06f, 0.25f, 0.06f), metal);
                Primitive(deck, "Handle", PrimitiveType.Cylinder, new Vector3(0.41f, 0.27f, 0.10f), new Vector3(0.055f, 0.12f, 0.055f), wood, Quaternion.Euler(90, 0, 0));
            }

            // lead is in the ship's local space and is converted to the stern's local space,
            // because the station may be rotated relative to the ship.
            var local = _stern.transform.InverseTransformPoint(_rig.transform.TransformPoint(lead));
            Primitive(_stern.transform, "Fairlead saddle", PrimitiveType.Cube, local, new Vector3(0.17f, 0.12f, 0.25f), metal);
            Primitive(_stern.transform, "Fairlead roller", PrimitiveType.Cylinder, local + Vector3.up * 0.06f, new Vector3(0.08f, 0.1f, 0.08f), wood, Quaternion.Euler(90, 0, 0));
        }

        internal static void BuildHarpoonHolder(Transform mount, Material wood, Material metal)
        {
            Primitive(mount, "Foot", PrimitiveType.Cube, new Vector3(0, -0.45f, 0), new Vector3(0.42f, 0.1f, 0.36f), wood);
            Primitive(mount, "Post", PrimitiveType.Cube, new Vector3(0, -0.15f, 0), new Vector3(0.16f, 0.6f, 0.16f), wood);
            Primitive(mount, "Band", PrimitiveType.Cube, new Vector3(0, 0.03f, 0), new Vector3(0.19f, 0.07f, 0.19f), metal);
            Primitive(mount, "Cleat", PrimitiveType.Cylinder, new Vector3(0, 0.2f, 0), new Vector3(0.07f, 0.32f, 0.07f), metal, Quaternion.Euler(0, 0, 90));
            foreach (float side in new[] { -0.22f, 0.22f })
                Primitive(mount, "Horn", PrimitiveType.Cylinder, new Vector3(side, 0.23f, 0), new Vector3(0.07f, 0.06f, 0.07f), metal);
        }

        private Material MaterialFor(RigMaterialKind kind)
        {
            Material fitted;
            if (kind == RigMaterialKind.Rope)
            {
                // Only line renderers on the ship are searched, and materials whose names start
                // with BA_ are skipped so that the rig's own cloned ropes are never picked.
                var nativeLines = _rig.Ship.GetComponentsInChildren<LineRenderer>(true).Select(l => l.sharedMaterial);
                fitted = nativeLines.FirstOrDefault(m => m != null && !m.name.StartsWith("BA_", StringComparison.Ordinal));
            }
            else fitted = null;

            // A ship without line renderers of its own borrows the rope material of the vanilla VikingShip.
            if (kind == RigMaterialKind.Rope && fitted == null)
            {
                var vanilla = PrefabManager.Cache.GetPrefab<GameObject>("VikingShip");
                fitted = vanilla?.GetComponentsInChildren<LineRenderer>(true).Select(l => l.sharedMaterial).FirstOrDefault(m => m != null);
            }

            // A found rope material is copied and named BA_NetRope; any other kind is copied from
            // a ship or fallback material, and either copy is tracked for Dispose.
            Material material = fitted != null ? new Material(fitted) { name = "BA_NetRope" } : CloneNativeMaterial(_rig.Ship.gameObject, kind);
            _materials.Add(material); return material;
        }

        internal static Material CloneNativeMaterial(GameObject ship, RigMaterialKind kind)
        {
            Material source = FindNativeMaterial(ship, kind);
            // FindNativeMaterial returns null only when every fallback prefab lookup comes up
            // empty.
            if (source == null) throw new InvalidOperationException("No configured native material for fishing fitting: " + kind);
            var material = new Material(source) { name = "BA_Rig_" + kind + "_" + source.name };
            // Emission is switched off and any emission colours are set to black, so the copied
            // material does not glow.
            material.DisableKeyword("_EMISSION");
            foreach (var property in new[] { "_EmissionColor", "_EmissiveColor" })
                if (material.HasProperty(property)) material.SetColor(property, Color.black);
            return material;
        }

        internal static Material FindNativeMaterial(GameObject ship, RigMaterialKind kind)
        {
            // The cached prefab of the same name is preferred over the live ship, and the live
            // ship is used when no such prefab is found.
            var vanilla = ship != null ? PrefabManager.Cache.GetPrefab<GameObject>(Utils.GetPrefabName(ship)) : null;
            var preferred = Materials(vanilla != null ? vanilla : ship);
            string[] hints = kind == RigMaterialKind.Metal ? new[] { "iron", "metal", "nail", "steel", "bronze" }
                : kind == RigMaterialKind.Wood ? new[] { "wood", "plank", "hull", "log" }
                : new[] { "rope", "thread", "cord" };
            // Takes the first material whose name contains any hint, ignoring case; for a Wood
            // request, a material named with "hull" matches.
            var selected = preferred.FirstOrDefault(m => hints.Any(h => m.name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0));
            if (selected != null) return selected;
            string fallbackHolder = kind == RigMaterialKind.Metal ? "Iron" : kind == RigMaterialKind.Wood ? "Wood" : "DeerHide";
            selected = Materials(PrefabManager.Cache.GetPrefab<GameObject>(fallbackHolder)).FirstOrDefault();
            return selected ?? preferred.FirstOrDefault() ?? Materials(PrefabManager.Cache.GetPrefab<GameObject>("piece_workbench")).FirstOrDefault();
        }

        private static IEnumerable<Material> Materials(GameObject source)
        {
            if (source == null) return Enumerable.Empty<Material>();
            // Only mesh and skinned-mesh renderers count; BA_ objects and BA_Rig_ clones are
            // excluded so that clones are never cloned again.
            return source.GetComponentsInChildren<Renderer>(true)
                .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.transform.name.StartsWith("BA_", StringComparison.Ordinal))
                .SelectMany(r => r.sharedMaterials).Where(m => m != null && m.shader != null && !m.name.StartsWith("BA_Rig_", StringComparison.Ordinal)
                    && m.shader.name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) < 0 && m.shader.name.IndexOf("unlit", StringComparison.OrdinalIgnoreCase) < 0
                    && m.shader.name.IndexOf("hidden", StringComparison.OrdinalIgnoreCase) < 0).Distinct();
        }

        private GameObject Station(string name, Vector3 worldPosition, RigStation station)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_rig.transform, false);
            go.transform.position = worldPosition;
            go.layer = LayerMask.NameToLayer("piece"); // It is not a piece, but Valheim's interaction raycasts use that layer.

            // A trigger box gives the interaction raycast something to hit while not blocking
            // movement; RigControl links the hit to this rig and station.
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0, -0.05f, 0); box.size = new Vector3(0.95f, 0.9f, 0.65f); box.isTrigger = true;
            var control = go.AddComponent<RigControl>();
            control.Rig = _rig; control.Station = station;
            return go;
        }

        internal static Transform Primitive(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material, Quaternion? rotation = null)
        {
            var piece = GameObject.CreatePrimitive(type);
            piece.name = name;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.transform.localScale = scale;
            piece.transform.localRotation = rotation ?? Quaternion.identity;
            var collider = piece.GetComponent<Collider>();
            // Destroy takes effect only after the current frame, so the collider is disabled first
            // to stop it acting in the meantime.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            piece.GetComponent<Renderer>().sharedMaterial = material;
            return piece.transform;
        }

        private LineRenderer MakeLine(Transform parent, Vector3[] points, float width)
        {
            var lineObject = new GameObject("Net rope");
            lineObject.transform.SetParent(parent, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.generateLightingData = true;
            line.textureMode = LineTextureMode.Tile;
            line.startWidth = line.endWidth = width;
            line.sharedMaterial = _rope;
            return line;
        }

        internal void Update()
        {
            // The bow is shown only at holder tier above 0, and the stern only when the winch is
            // installed.
            if (_bow != null) _bow.SetActive(_rig.HolderTier > 0);
            if (_stern == null) return;
            _stern.SetActive(_rig.WinchInstalled);
            // The net counts as laid only in state 1 with a net tier above 0; everything below
            // animates only while laid.
            bool laid = _rig.NetTier > 0 && _rig.State == 1;
            if (_rotor != null)
            {
                var target = Quaternion.AngleAxis(_rig.DrumAngle, Vector3.right);
                // The rotor turns toward the rig's drum angle at no more than 310 degrees per
                // second.
                _rotor.localRotation = Quaternion.RotateTowards(_rotor.localRotation, target, Time.deltaTime * 310);
            }
            float salvageDepth = _rig.SalvageDepth;
            bool salvaging = _rig.IsSalvage;
            // Tow fill rises at most 0.65 per second while trawling and drops straight to 0 during
            // salvage or when the net is stowed.
            _towFill = laid && !salvaging ? Mathf.MoveTowards(_towFill, _rig.TowFill, Time.deltaTime * 0.65f) : 0;
            // In salvage, gather follows depth: a depth of 2 gives 1 - 0.5 = 0.5, and a depth of 4
            // or more gives 0, fully open.
            float targetGather = salvaging ? 1f - Mathf.Clamp01(salvageDepth / 4f) : _rig.NetGather;
            // While the drum is still turning out line, the visible mouth has not reached its gathered shape yet,
            // so keep a visual reel-in minimum.
            if (laid) targetGather = Mathf.Max(targetGather, _rig.SettingGather);
            // Gather moves 2 per second toward its target and snaps to 1 as soon as the net is not
            // laid.
            _gather = laid ? Mathf.MoveTowards(_gather, targetGather, Time.deltaTime * 2.0f) : 1f;

            if (_mainWarp != null)
            {
                if (laid && !_hadLineOut)
                    _setRun = Vector3.Distance(_rig.GatheringMouth(1f), _rig.NetCenter + (salvaging ? Vector3.up * salvageDepth : Vector3.zero));
                _hadLineOut = laid;
                // Exactly the length of line wound off so far, so the drum turns in step with the rope.
                float lead = laid ? (1f - _gather) * _setRun + (salvaging ? salvageDepth : 0f) : 0;
                if (_rig.State == 2)
                    _cableMetres = 0;
                else _cableMetres = Mathf.MoveTowards(_cableMetres, lead, Time.deltaTime * 18);
                // Each metre of line turns the axle by 1 / 0.315 radians, about 182 degrees; the
                // line itself changes by at most 18 m per second.
                _drakkarAxle.localRotation = Quaternion.AngleAxis(-_cableMetres * Mathf.Rad2Deg / 0.315f, Vector3.right);
                _mainWarp.enabled = _rig.State != 2;
                _mainWarp.positionCount = laid ? 3 : 2;
                // The first warp point is a fixed point on the stern winch, and the second is the
                // fairlead.
                _mainWarp.SetPosition(0, _stern.transform.TransformPoint(new Vector3(-0.15f, 0.62f, -0.14f)));
                _mainWarp.SetPosition(1, _rig.transform.TransformPoint(_leadLocal));
                if (laid)
                {
                    // The third point lies 78% of the way from the fairlead to the mouth; its x is
                    // pushed outward by 0.9 when open and 0.45 when gathered, and in salvage it
                    // drops 1.5 below the fairlead.
                    var thirdFairlead = Vector3.Lerp(_leadLocal, _rig.transform.InverseTransformPoint(_rig.GatheringMouth(_gather)), 0.78f);
                    thirdFairlead.x = _leadLocal.x + Mathf.Sign(_leadLocal.x) * Mathf.Lerp(0.9f, 0.45f, _gather);
                    if (salvaging) thirdFairlead.y = _leadLocal.y - 1.5f;
                    _mainWarp.SetPosition(2, _rig.transform.TransformPoint(thirdFairlead));
                }
            }
            _net.SetActive(laid);
            foreach (var rope in _towRopes) rope.enabled = laid;
            if (!laid) return;

            // The mouth position comes from the rig for the current gather, so the net moves in
            // and out with the warp.
            _net.transform.position = _rig.GatheringMouth(_gather);
            // The trawl follows the fishing heading while open and squares with the ship when salvaging.
            _net.transform.rotation = salvaging ? _rig.transform.rotation : Quaternion.Slerp(_rig.FishingHeading, _rig.transform.rotation, _gather);

            // Replace the fishing model only when the deployed variant actually changes.
            string laidModel = NetCatalog.Model(_rig.NetTier, salvaging, false);
            if (laidModel != _modelId)
            {
                // Hiding the old model before Destroy keeps it from rendering for the rest of the
                // frame.
                _floatline?.Dispose(); _floatline = null;
                if (_deployedModel != null) { _deployedModel.SetActive(false); UnityEngine.Object.Destroy(_deployedModel); }
                _deployedModel = HuntRelicArt.Build(_fishMesh.transform, laidModel, Vector3.zero);
                // Trawls get a separate float line built from their own float mesh.
                if (!salvaging) _floatline = new TrawlFloatline(_deployedModel.transform, laidModel.Substring(0, laidModel.Length - 4) + "float", _rig.NetTier == 6);
                _modelId = laidModel;
            }

            float opening = 1 - _gather;
            float halfWidth = _rig.NetHalfWidth;
            float bag = ShipFishingRig.MouthScale(_gather);
            // SmoothStep eases the opening so that scale changes are gentle near fully gathered
            // and near fully open.
            float headOpening = Mathf.SmoothStep(0f, 1f, opening);
            // Mesh axes are length/width/depth: X spreads the ends, Y raises the head and Z opens the purse.
            _fishMesh.transform.localRotation = salvaging ? Quaternion.identity : Quaternion.AngleAxis(-64f * (1f - _towFill) * opening, Vector3.right);
            if (salvaging)
            {
                bag = Mathf.Lerp(0.83f, 1, headOpening);
                // In salvage the scale goes from (0.83, 0.14, 0.91) when gathered to (1, 1, 1)
                // when open.
                _fishMesh.transform.localScale = new Vector3(bag, Mathf.Lerp(0.14f, 1, headOpening), Mathf.Lerp(0.91f, 1, headOpening));
            }
            else
            {
                bag = _rig.FishingSpread(_gather, _towFill);
                // The mouth flare grows with half-width: 6 gives 0.18, while 16 would give 0.63
                // and is capped at 0.55.
                float mouthFlare = Mathf.Min(0.55f, (halfWidth - 2f) * 0.045f);
                _fishMesh.transform.localScale = new Vector3(
                    halfWidth * 0.5f * bag, // Procedural spans the full side-joined mouth; shown models span one side.
                    Mathf.Lerp(0.1f, Mathf.Lerp(0.24f, 1f, _towFill), headOpening * headOpening),
                    Mathf.Lerp(0.22f, Mathf.Lerp(0.58f, 1 + mouthFlare, _towFill), Mathf.Sqrt(headOpening)));
            }
            _floatline?.Update(headOpening);

            for (int i = 0; i < 2; i++)
            {
                // Both tow ropes branch from the warp's third point, which was set earlier in this
                // frame.
                if (_mainWarp != null) _towRopes[i].SetPosition(0, _mainWarp.GetPosition(2));
                else
                {
                    _towRopes[i].SetPosition(0, _stern.transform.TransformPoint(
                        new Vector3(i == 0 ? -0.14f : 0.14f, _rotor != null ? 0.57f : 0.15f, 0)));
                    _towRopes[i].SetPosition(1, _rig.transform.TransformPoint(_leadLocal + Vector3.forward * (i == 0 ? -0.04f : 0.04f)));
                }
                // Without a float line, each rope ends at half-width times spread along the net's
                // right axis, on its own side.
                var end = _floatline != null ? _floatline.End(i) : _net.transform.position + _net.transform.right * ((i == 0 ? -halfWidth : halfWidth) * bag);
                // The last index is written whatever the segment count, so the 2-point and 3-point
                // ropes share this code.
                _towRopes[i].SetPosition(_towRopes[i].positionCount - 1, end);
            }
        }

        /// <summary>
        /// Destroying the three root objects also removes their children, including the deployed
        /// model under _net; materials are destroyed separately because they are not children.
        /// </summary>
        public void Dispose()
        {
            _floatline?.Dispose();
            UnityEngine.Object.Destroy(_bow);
            UnityEngine.Object.Destroy(_stern);
            UnityEngine.Object.Destroy(_net);
            foreach (var material in _materials) UnityEngine.Object.Destroy(material);
        }
    }
}
