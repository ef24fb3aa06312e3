/*
 * Builds and animates a sounding line fitted at a ship's bow. Fit places a cleat on the hull rail,
 * Build adds the hemp coils, lead and wool marks, and LateUpdate redraws them every frame. The
 * line's state lives in three ZDO fields on the rig: the lowered flag, the start tick and the
 * stored length. Payout turns these into the current paid-out length from elapsed network time, so
 * the length follows from the clock rather than from per-frame writes. Interact flips the
 * direction and re-bases the stored length at that instant, and the hover text reports whether the
 * lead is stowed, running, at the last mark or on the bottom.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    public sealed class BowSoundingLine : MonoBehaviour, Hoverable, Interactable
    {
        private const string LoweredKey = "BA_lead_lower";
        private const string TimeKey = "BA_lead_time";
        private const string LengthKey = "BA_lead_length";
        /// <summary>
        /// Maximum paid-out length; Payout clamps to it, and the coil and hover logic measure
        /// against it.
        /// </summary>
        internal const float Capacity = 38f;

        /// <summary>
        /// Nine coil meshes on the cleat, shrunk and then hidden one by one as the line pays out.
        /// </summary>
        private readonly Transform[] turns = new Transform[9];
        /// <summary>
        /// Nine wool marks, one every 4 units of line, from 4 up to 36.
        /// </summary>
        private readonly Transform[] tags = new Transform[9];
        /// <summary>
        /// Line points: three fixed on the cleat, the rail point at index 3, then 15 points running
        /// from the rail down to the lead.
        /// </summary>
        private readonly Vector3[] path = new Vector3[19];
        private ShipFishingRig rig;
        private Transform lead;
        private LineRenderer hemp;
        /// <summary>
        /// floor is the last probed ground height, vertical is the clamped drop below the rail, and
        /// deployed is the length after any bottom trim.
        /// </summary>
        private float floor, nextProbe, vertical, deployed;
        private bool bottom;
        /// <summary>
        /// Rail anchor and yaw cached per ship prefab name and shared by every rig, so each ship
        /// type's hull mesh is scanned once.
        /// </summary>
        private static readonly Dictionary<string, (Vector3 anchor, float yaw)> rails = new Dictionary<string, (Vector3, float)>();
        private static Material fibre, red, ochre;

        /// <summary>
        /// Set in LateUpdate, so a read before this frame's LateUpdate returns the previous frame's
        /// value.
        /// </summary>
        internal float Paid => this.deployed;

        internal Vector3 Weight => this.lead.position;

        /// <summary>
        /// Finds the top of the hull side at the station's z. Each triangle edge crossing that
        /// plane is cut there in ship-local space. Crossings inboard of 60% of station.x, or more
        /// than 1.1 above station.y, are dropped, and the highest crossing wins, with a slight
        /// outward bias from 0.08·x. For a station x of 2, only crossings at x ≥ 1.2 count. Returns
        /// false when the mesh cannot be read or no crossing passes.
        /// </summary>
        private static bool RailEdge(MeshFilter hull, Transform ship, Vector3 station, out Vector3 point)
        {
            Mesh mesh = hull.sharedMesh;
            point = Vector3.zero;
            if (!mesh || !mesh.isReadable) {
                return false;
            }
            Vector3[] vertices = mesh.vertices;
            // Vertices are moved into ship-local space so they compare directly with station
            // coordinates, which are given relative to the ship.
            Matrix4x4 local = ship.worldToLocalMatrix * hull.transform.localToWorldMatrix;
            for (int i = 0; i < vertices.Length; ++i) {
                vertices[i] = local.MultiplyPoint3x4(vertices[i]);
            }
            int[] triangles = mesh.triangles;
            float best = float.MinValue;
            for (int i = 0; i < triangles.Length; i += 3) {
                for (int side = 0; side < 3; ++side) {
                    Vector3 a = vertices[triangles[i + side]], b = vertices[triangles[i + (side + 1) % 3]];
                    // Skips edges lying wholly on one side of the plane and edges nearly flat in
                    // z, which also keeps the lerp divisor away from zero.
                    if ((a.z < station.z) == (b.z < station.z) || Mathf.Abs(b.z - a.z) < 1E-4f) {
                        continue;
                    }
                    Vector3 at = Vector3.Lerp(a, b, (station.z - a.z) / (b.z - a.z));
                    if (at.x < station.x * 0.6f || at.y > station.y + 1.1f) {
                        continue;
                    }
                    float score = at.y + 0.08f * at.x;
                    if (score > best) {
                        best = score;
                        point = at;
                    }
                }
            }
            return best > float.MinValue;
        }

        /// <summary>
        /// Known ship prefabs get a station and unknown ones get zero. On first use per prefab, the
        /// rail is sampled 0.22 ahead of and behind the station on a child mesh named hull. The
        /// midpoint plus a small offset becomes the anchor, and the heading between the two samples
        /// becomes the yaw. If no hull mesh yields both samples, the station with a -15° yaw is
        /// cached instead. A trigger collider on the piece layer makes the cleat hoverable and
        /// usable.
        /// </summary>
        internal static void Fit(ShipFishingRig rig)
        {
            string name = Utils.GetPrefabName(rig.gameObject);
            Vector3 station = name == "Karve" ? new Vector3(1.13f, 1.2f, 1.95f) : name == "VikingShip" ? new Vector3(2f, 1.68f, 4.65f) : name == "VikingShip_Ashlands" ? new Vector3(2.2f, 5.15f, 10.25f) : name == "BA_Pequod" ? new Vector3(1.99f, 2.1f, 6.5f) : default;
            if (!rails.TryGetValue(name, out var cleat)) {
                cleat = (station, -15f);
                foreach (MeshFilter filter in rig.GetComponentsInChildren<MeshFilter>(true)) {
                    if (!filter.name.Equals("hull", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    if (RailEdge(filter, rig.transform, station - Vector3.forward * 0.22f, out Vector3 left) && RailEdge(filter, rig.transform, station + Vector3.forward * 0.22f, out Vector3 right)) {
                        // Example: left (1.9, 1.6, 4.43) and right (2.0, 1.6, 4.87) give a yaw of
                        // atan2(0.1, 0.44) ≈ 12.8°.
                        cleat = ((left + right) * 0.5f + new Vector3(-0.025f, 0.027f, 0f), Mathf.Atan2(right.x - left.x, right.z - left.z) * Mathf.Rad2Deg);
                        break;
                    }
                }
                rails.Add(name, cleat);
            }
            GameObject parent = HuntRelicArt.Build(rig.transform, "sounding-cleat", cleat.anchor);
            parent.transform.localRotation = Quaternion.Euler(0f, cleat.yaw, 0f);
            BowSoundingLine device = parent.AddComponent<BowSoundingLine>();
            device.rig = rig;
            BoxCollider pick = parent.AddComponent<BoxCollider>();
            pick.center = new Vector3(-0.1f, -0.04f, 0f);
            pick.size = new Vector3(0.38f, 0.43f, 0.6f);
            pick.isTrigger = true;
            parent.layer = LayerMask.NameToLayer("piece");
            device.Build();
        }

        private void Build()
        {
            // Materials are static and created once for all instances; ochre and red alternate on
            // the marks.
            if (!fibre) {
                fibre = MarineItemArt.Material(new Color(0.62f, 0.49f, 0.29f));
                red = MarineItemArt.Material(new Color(0.73f, 0.25f, 0.16f));
                ochre = MarineItemArt.Material(new Color(0.91f, 0.66f, 0.22f));
            }
            for (int i = 0; i < this.turns.Length; ++i) {
                // Each coil sits 0.013 further along -x, with small sine offsets giving uneven
                // height and tilt.
                this.turns[i] = HuntRelicArt.Build(base.transform, "hemp-turn", new Vector3(-0.066f - i * 0.013f, -0.103f + 0.003f * Mathf.Sin(i), 0f)).transform;
                this.turns[i].localRotation = Quaternion.Euler(Mathf.Sin(i * 1.8f) * 3f, 0f, 0f);
            }
            this.lead = HuntRelicArt.Build(base.transform, "sounding-lead", Vector3.zero).transform;
            this.hemp = MakeLine(base.transform, "Working hemp", fibre, 0.02f, this.path.Length);
            for (int i = 0; i < this.tags.Length; ++i) {
                LineRenderer mark = MakeLine(base.transform, "Wool sounding mark", i % 2 == 0 ? ochre : red, 0.034f, 3);
                // Marks draw in their own local space, so LateUpdate only has to move and aim each
                // transform.
                mark.useWorldSpace = false;
                mark.SetPositions(new[] { Vector3.down * 0.035f, Vector3.up * 0.030f, new Vector3(0.044f, 0.038f, 0f) });
                this.tags[i] = mark.transform;
            }
        }

        /// <summary>
        /// Lines default to world space; callers switch to local space where needed.
        /// </summary>
        internal static LineRenderer MakeLine(Transform parent, string name, Material material, float width, int count)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.positionCount = count;
            line.startWidth = line.endWidth = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            return line;
        }

        /// <summary>
        /// Adds elapsed seconds since the start tick to the stored length, at 2.8 per second while
        /// lowering or -4.5 while hauling, then clamps to 0..Capacity. No start tick means 0, and
        /// negative elapsed time counts as zero. Example: stored 10, hauling for 2 s gives 10 − 9 =
        /// 1; lowering from 0 reaches 38 after about 13.6 s.
        /// </summary>
        private float Payout(ZDO data)
        {
            long since = data.GetLong(TimeKey, 0);
            if (since == 0) {
                return 0f;
            }
            double elapsed = (ZNet.instance.GetTime().Ticks - since) / (double)TimeSpan.TicksPerSecond;
            bool lower = data.GetBool(LoweredKey);
            return Mathf.Clamp(data.GetFloat(LengthKey) + (float)Math.Max(0.0, elapsed) * (lower ? 2.8f : -4.5f), 0f, Capacity);
        }

        private void LateUpdate()
        {
            if (!this.rig || this.rig.Data == null || this.lead == null) {
                return;
            }
            this.deployed = this.Payout(this.rig.Data);
            Vector3 rail = base.transform.TransformPoint(new Vector3(0.17f, 0.077f, 0.11f));
            // Drift is the ship's horizontal velocity reversed, scaled by 0.2 and capped at 0.55,
            // then multiplied by the length, so the lead trails further astern the more line is
            // out.
            Vector3 flow = Vector3.ClampMagnitude(-Vector3.ProjectOnPlane(this.rig.Ship.m_body.linearVelocity, Vector3.up) * 0.20f, 0.55f) * this.deployed;
            Vector3 target = rail + flow;
            // Ground is probed at most every 0.28 s and only while line is out; the WorldGenerator
            // height is the fallback when the zone ground height is unavailable.
            if (this.deployed > 0f && Time.time >= this.nextProbe) {
                this.nextProbe = Time.time + 0.28f;
                if (!ZoneSystem.instance.GetGroundHeight(target, out this.floor)) {
                    this.floor = WorldGenerator.instance.GetHeight(target);
                }
            }
            // Free drop from line length and drift by Pythagoras, plus 0.24; the field below then
            // clamps it between 0.24 and 0.15 above the floor. Example: length 10 and drift 6 give
            // 8 + 0.24 = 8.24.
            float vertical = Mathf.Sqrt(Mathf.Max(0f, this.deployed * this.deployed - flow.sqrMagnitude)) + 0.24f;
            this.vertical = this.deployed <= 0f ? 0.24f : Mathf.Max(0.24f, Mathf.Min(vertical, rail.y - this.floor - 0.15f));
            // The lead is on the bottom when the free drop would reach the floor. The length is
            // then cut to the hanging hypotenuse plus 0.35 of slack, so Paid and the marks use
            // that shorter line.
            this.bottom = this.deployed > 0.2f && vertical >= rail.y - this.floor - 0.15f;
            if (this.bottom) {
                this.deployed = Mathf.Min(this.deployed, Mathf.Sqrt(this.vertical * this.vertical + flow.sqrMagnitude) + 0.35f);
            }
            Vector3 end = rail + flow - Vector3.up * this.vertical;
            this.path[0] = base.transform.TransformPoint(new Vector3(-0.14f, 0.025f, 0.14f));
            this.path[1] = base.transform.TransformPoint(new Vector3(-0.065f, 0.118f, 0.13f));
            this.path[2] = base.transform.TransformPoint(new Vector3(0.08f, 0.111f, 0.11f));
            this.path[3] = rail;
            // fraction runs from 1/15 at index 4 to 1 at index 18, so the last point is the lead.
            // When bottomed, slack bows the line sideways by 0.3 of the excess drop, capped at
            // 0.48 and peaking mid-span.
            for (int i = 4; i < this.path.Length; ++i) {
                float fraction = (i - 3) / (float)(this.path.Length - 4);
                float bow = this.bottom ? Mathf.Min(0.48f, (vertical - this.vertical) * 0.30f) : 0f;
                this.path[i] = Vector3.Lerp(rail, end, fraction) + base.transform.right * (Mathf.Sin(fraction * Mathf.PI) * bow);
            }
            this.hemp.SetPositions(this.path);
            this.lead.position = end;
            // The lead is aimed along the last line segment.
            this.lead.rotation = Quaternion.FromToRotation(Vector3.down, (this.path[this.path.Length - 1] - this.path[this.path.Length - 2]).normalized);
            for (int i = 0; i < this.turns.Length; ++i) {
                // Coils go out in ninths of Capacity, last coil first. Example: length 19 gives
                // 19/38·9 = 4.5, so coils 5–8 are gone, coil 4 is half scaled and coils 0–3 are
                // full. A coil is hidden once 0.03 or less of it remains.
                float firstGoneOut = 1f - Mathf.Clamp01(this.deployed / Capacity * this.turns.Length - (this.turns.Length - 1 - i));
                this.turns[i].gameObject.SetActive(firstGoneOut > 0.03f);
                this.turns[i].localScale = new Vector3(1f, Mathf.Lerp(0.22f, 1f, firstGoneOut), Mathf.Lerp(0.26f, 1f, firstGoneOut));
            }
            for (int i = 0; i < this.tags.Length; ++i) {
                float markAt = (i + 1) * 4f;
                this.tags[i].gameObject.SetActive(this.deployed >= markAt);
                if (this.deployed >= markAt) {
                    // Each mark sits markAt from the lead, placed proportionally along the 15
                    // rail-to-lead segments. The cap below index 18 keeps a + 1 in range. Example:
                    // length 20 puts the first mark (at 4) at 3 + 0.8·15 = 15.
                    float along = Mathf.Min(this.path.Length - 1.001f, 3f + (1f - markAt / this.deployed) * (this.path.Length - 4));
                    int a = Mathf.FloorToInt(along);
                    this.tags[i].position = Vector3.Lerp(this.path[a], this.path[a + 1], along - a);
                    this.tags[i].up = (this.path[a] - this.path[a + 1]).normalized;
                }
            }
        }

        public string GetHoverName() => "Bow sounding line";

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Returns empty when rig data is missing or boat fishing is off. The state line is chosen
        /// in order: bottom, full capacity, over 8, over 0.2, else stowed. The action label follows
        /// the stored lowered flag rather than the visible motion.
        /// </summary>
        public string GetHoverText()
        {
            if (!this.rig || this.rig.Data == null || BoatFishing.Instance?.Enabled.Value != true) {
                return "";
            }
            bool weighted = this.rig.Data.GetBool(LoweredKey);
            string state = this.bottom ? "The lead settles. Slack in the hemp." : this.deployed >= Capacity ? "Last mark out. No bottom." : this.deployed > 8f ? "The ochre marks slip under. Still running." : this.deployed > 0.2f ? "The lead is running." : "Lead stowed on the pegs.";
            return Localization.instance.Localize(this.GetHoverName() + "\n" + state + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (weighted ? "Haul in" : "Cast the lead"));
        }

        /// <summary>
        /// Only a tap from the local player, inside this ship, within 4 of the cleat and holding
        /// the rig's expedition authority toggles the line. The current length is frozen into
        /// LengthKey and the timer restarted, so Payout continues from that length at the new rate.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer || BoatFishing.Instance?.Enabled.Value != true || !this.rig.Ship.IsPlayerInBoat(player) || Vector3.Distance(player.transform.position, base.transform.position) > 4f || !ExpeditionAuthority.For(this.rig.gameObject).TryAcquire(player)) {
                return false;
            }
            ZDO data = this.rig.Data;
            bool lower = !data.GetBool(LoweredKey);
            float payout = this.Payout(data);
            // Hauling from the bottom first trims the stored length to the rail-to-lead distance
            // plus 0.5, so the haul does not start by reeling in slack that exists only in the
            // time-based length.
            if (this.bottom && !lower) {
                payout = Mathf.Min(payout, Vector3.Distance(this.path[3], this.lead.position) + 0.5f);
            }
            data.Set(LengthKey, payout);
            data.Set(TimeKey, ZNet.instance.GetTime().Ticks);
            data.Set(LoweredKey, lower);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
