/*
 * Runs an in-game coroutine check over every entry in NetCatalog.All on a ship's fishing rig. For
 * each net it checks the inventory and deployed models and sets the net through RigControl,
 * watching the crank angle and net scale during payout. Non-salvage nets are then towed, their
 * floatline and shape are measured, and the net is hauled back. Any failed threshold throws and
 * ends the run. Tow and Angle share the ship and pivot state with Run, so they must be driven from
 * inside its loop.
 */
using BepInEx.Logging;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    // Runtime check: every net prefab mounts through RigControl, its inventory and deployed
    // meshes are verified, the crank turns forward and back, and each net is towed, hauled
    // and contracted.
    internal static class DrakkarNetArtAudit
    {
        /// <summary>
        /// Reads the crank's rotation about its local X axis, in degrees from -180 to 180.
        /// Quaternion.Euler(90,0,0) turns up into (0,0,1), and Atan2(1,0) gives 90.
        /// </summary>
        private static float Angle(Transform pivot)
        {
            Vector3 crank = pivot.localRotation * Vector3.up;
            return Mathf.Atan2(crank.z, crank.y) * Mathf.Rad2Deg;
        }
        /// <summary>
        /// Drives the ship forward at 2.65 units per second for the given seconds. The player is
        /// pinned to the same ship-local spot on every physics step, so the player rides along
        /// instead of sliding off.
        /// </summary>
        internal static IEnumerator Tow(Ship ship, Player player, float seconds)
        {
            Vector3 aboard = ship.transform.InverseTransformPoint(player.transform.position);
            // While towing, Y rotation is no longer frozen beyond FreezeRotation. Afterwards the
            // tighter set that Run applies is restored.
            ship.m_body.constraints = RigidbodyConstraints.FreezeRotation
                | RigidbodyConstraints.FreezePositionY;
            float begin = Time.time;
            while (Time.time - begin < seconds)
            {
                ship.m_body.linearVelocity = ship.transform.forward * 2.65f;
                player.m_body.position = player.transform.position
                    = ship.transform.TransformPoint(aboard);
                yield return new WaitForFixedUpdate();
            }
            ship.m_body.linearVelocity = Vector3.zero;
            ship.m_body.constraints = RigidbodyConstraints.FreezeRotation
                | RigidbodyConstraints.FreezeRotationX
                | RigidbodyConstraints.FreezeRotationZ
                | RigidbodyConstraints.FreezePositionY;
        }
        /// <summary>
        /// Needs a ship carrying ShipFishingRig, a BA_NetAnchor child with RigControl, and a
        /// BA_TrawlNet mesh root. The caller must iterate the result as a coroutine.
        /// </summary>
        internal static IEnumerator Run(string root, Ship ship, Player player, ManualLogSource log)
        {
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            RigControl control = ship.transform.Find("BA_NetAnchor").GetComponent<RigControl>();
            Transform pivot = control.transform.Find("BA_Relic_drakkar-deck-winch/Drakkar drum axle");
            MeshFilter crank = pivot.Find("Drakkar spindle and crank").GetComponent<MeshFilter>();
            MeshFilter visibleBed = pivot.parent.GetComponentInChildren<MeshFilter>();
            // The bed found under the winch must not sit under the rotating axle, or it would spin
            // with the crank.
            if (crank == null || visibleBed.transform.IsChildOf(pivot))
                throw new System.Exception("Independent crank and bed");
            Transform meshRoot = ship.transform.Find("BA_TrawlNet/Fishing mesh");
            // Freezing rotation and height on both bodies keeps the angle and scale readings free
            // of physics drift.
            ship.m_body.constraints = RigidbodyConstraints.FreezeRotation
                | RigidbodyConstraints.FreezeRotationX
                | RigidbodyConstraints.FreezeRotationZ
                | RigidbodyConstraints.FreezePositionY;
            player.m_body.constraints = RigidbodyConstraints.FreezeRotation
                | RigidbodyConstraints.FreezeRotationX
                | RigidbodyConstraints.FreezeRotationZ
                | RigidbodyConstraints.FreezePositionY;
            NetDefinition[] nets = NetCatalog.All;
            for (int item = 0; item < nets.Length; item++)
            {
                NetDefinition n = nets[item];
                var d = EquipmentRecord.Create(n.Prefab);
                // Only the prefab named BA_SalvageTrawl gets looser width limits and skips towing,
                // floatline and profile checks.
                bool salvage = n.Prefab == "BA_SalvageTrawl";
                string expected = NetCatalog.Model(n.Tier, salvage, false);
                string mesh = NetCatalog.Model(n.Tier, salvage, true);
                // The inventory model (Model with true) must exist in the drop prefab, including
                // inactive children. The deployed model (false) is checked later under the net
                // mesh root.
                if (d.m_dropPrefab.GetComponentsInChildren<Transform>(true)
                    .All(t => t.name != "BA_Relic_" + mesh))
                    throw new System.Exception("Missing inventory mesh " + mesh);
                TackleTierAudit.RenderIcon(root, n.Prefab, "net-icons");
                // Short-circuits, so a failed AddItem skips UseItem and Interact and reports the
                // same error.
                if (!player.GetInventory().AddItem(d) || !control.UseItem(player, d)
                    || !control.Interact(player, false, false))
                    throw new System.Exception("Set failed for " + n.Name);
                // Payout phase: for 2.8 s the signed crank sweep is summed, and the smallest width
                // and depth scale of the net mesh are recorded.
                float before = Angle(pivot), sweep = 0;
                float minimumWidth = float.MaxValue, minimumDepth = 1, forward = Time.time;
                while (Time.time - forward < 2.8f)
                {
                    yield return null;
                    float current = Angle(pivot);
                    // DeltaAngle handles wraparound. Going from 170 to -170 adds +20 rather than
                    // -340.
                    sweep += Mathf.DeltaAngle(before, current);
                    before = current;
                    minimumDepth = Mathf.Min(minimumDepth, meshRoot.localScale.y);
                    minimumWidth = Mathf.Min(minimumWidth, meshRoot.localScale.x);
                }
                Transform visible = meshRoot.Find("BA_Relic_" + expected);
                // The deployed model must be active and have exactly three MeshRenderers.
                if (visible == null || !visible.gameObject.activeInHierarchy
                    || visible.GetComponentsInChildren<MeshRenderer>().Length != 3)
                    throw new System.Exception("Missing deployed mesh " + expected);
                if (!salvage)
                {
                    // A net that is set but not moving must have no fill and a width scale of at
                    // most 0.34.
                    if (rig.TowFill != 0f
                        || meshRoot.localScale.x > 0.34f)
                        throw new System.Exception("Stationary net opened: " + n.Name);
                    IEnumerator tow = Tow(ship, player, 4.2f);
                    while (tow.MoveNext()) yield return tow.Current;
                    if (rig.TowFill < 0.98f)
                        throw new System.Exception("Tow failed to fill " + n.Name);
                }
                float payoutWidth = meshRoot.localScale.x;
                float payoutDepth = meshRoot.localScale.y;
                // Payout passes when depth dipped to 0.7 or less and width grew by more than 25%
                // (3% for salvage). For example, a payout width of 0.8 needs a minimum below 0.6.
                // Final width must reach at least 0.49 of NetHalfWidth, depth must reach 0.9, and
                // the crank must have turned at least 45° negative. Note that width and depth are
                // read after any tow.
                if (minimumDepth > 0.7f || minimumWidth >= payoutWidth * (salvage ? 0.97f : 0.75f)
                    || payoutWidth < rig.NetHalfWidth * 0.49f
                    || payoutDepth < 0.9f
                    || sweep >= -45f)
                    throw new System.Exception(n.Name + " payout: min=" + minimumWidth
                        + " max=" + payoutWidth + " angle=" + sweep);
                NetProgressionAudit.RenderSpread(root, n.Prefab, ship, rig);
                if (!salvage)
                {
                    // Assert the seven floatline buoys are present and ride the waterline.
                    WaterVolume restVolume = null;
                    // Water level is sampled 1 m under the net root. restImmersion is the root's
                    // depth below that surface and must stay within 0.15 m. restVolume is filled
                    // by ref and must not be null for the profile check below.
                    float restImmersion = Floating.GetWaterLevel(
                        meshRoot.position - Vector3.up, ref restVolume) - meshRoot.position.y;
                    // Buoys are direct siblings of the mesh root under BA_TrawlNet.
                    Transform[] floatBuoys = meshRoot.parent.Cast<Transform>()
                        .Where(t => t.name.StartsWith("Trawl buoy ")).ToArray();
                    if (floatBuoys.Length != 7)
                        throw new System.Exception("Missing floatline on " + n.Name);
                    float maximumWaterDifference = 0;
                    float restError = 0;
                    // Over four frames, each buoy must float 0.025 m above the sampled water
                    // within 0.1 m. The tallest-to-lowest buoy spread is also tracked, and Tier 6
                    // needs at least 0.01 m of it, so its buoys must be moved by waves.
                    for (int step = 0; step < 4; step++)
                    {
                        foreach (Transform buoy in floatBuoys)
                        {
                            float water = Floating.GetWaterLevel(
                                buoy.position - Vector3.up, ref restVolume);
                            restError = Mathf.Max(restError,
                                Mathf.Abs(buoy.position.y - water - 0.025f));
                        }
                        maximumWaterDifference = Mathf.Max(maximumWaterDifference,
                            floatBuoys.Max(b => b.position.y) - floatBuoys.Min(b => b.position.y));
                        yield return null;
                    }
                    if (restError > 0.1f || (n.Tier == 6 && maximumWaterDifference < 0.01f))
                        throw new System.Exception("Floatline error=" + restError
                            + " wave difference=" + maximumWaterDifference);
                    log.LogInfo("[FLOATLINE] " + n.Name + " seven attached buoys, max waterline error "
                        + restError.ToString("F3") + " m, wave difference "
                        + maximumWaterDifference.ToString("F2") + " m");

                    MeshFilter[] fishingMeshes = visible.GetComponentsInChildren<MeshFilter>();
                    // Every mesh vertex of the deployed model is moved to world space to measure
                    // the net's real shape.
                    Vector3[] deployedPoints = fishingMeshes.SelectMany(part =>
                        part.sharedMesh.vertices.Select(v => part.transform.TransformPoint(v))).ToArray();
                    Vector3 rearAxis = meshRoot.forward;
                    // Length is how far the farthest vertex lies behind the root along its forward
                    // axis. Belly is the drop from the root to the lowest vertex. These must be at
                    // least 3.9 m and 1.3 m.
                    float measuredLength = deployedPoints.Max(v => Vector3.Dot(meshRoot.position - v, rearAxis));
                    float measuredBelly = meshRoot.position.y - deployedPoints.Min(v => v.y);
                    if (restVolume == null || Mathf.Abs(restImmersion) > 0.15f
                        || measuredLength < 3.9f || measuredBelly < 1.3f)
                        throw new System.Exception(n.Name + " deployed profile: immersion="
                            + restImmersion + ", length=" + measuredLength + ", belly=" + measuredBelly);
                    log.LogInfo("[TRAWL PROFILE] " + n.Name + " immersion=" + restImmersion.ToString("F2")
                        + " m, length=" + measuredLength.ToString("F2") + " m, belly="
                        + measuredBelly.ToString("F2") + " m");
                    if (n.Tier == 2 || n.Tier == 6)
                    {
                        // The still targets a point 83% of the way from the rig anchor to the net
                        // root, shifted one unit rearward. The other vector is 7 right, 5 up and 3
                        // to the rear.
                        Vector3 under = Vector3.Lerp(rig.NetAnchor, meshRoot.position, .83f)
                            - rearAxis;
                        using (SquidCapture squid = new SquidCapture(root, false, false))
                            squid.Still(n.Tier == 2 ? "bronze-under-tow.png" : "bloodgold-under-tow.png",
                                under, meshRoot.right * 7 + Vector3.up * 5
                                    - rearAxis * 3, 10);
                    }
                    if (n.Tier == 6)
                    {
                        // Once stopped, the net must settle to a narrow sweep around the centre;
                        // a second tow must reopen it.
                        float settleUntil = Time.time + 9;
                        // Waits up to 9 s for fill to fall to 0.002 and width to 0.345. The
                        // stricter limits that follow leave some slack in case the timeout ends
                        // the wait.
                        while (Time.time < settleUntil
                            && (rig.TowFill > .002f || meshRoot.localScale.x > .345f)) yield return null;
                        // When settled, the net must still catch at its centre but not at 80% of
                        // its half-width to the right. After the second tow, that off-centre point
                        // must catch again.
                        if (rig.TowFill > .02f || meshRoot.localScale.x > .37f
                            || !rig.ContainsFish(rig.NetCenter)
                            || rig.ContainsFish(rig.NetCenter + meshRoot.right * (rig.NetHalfWidth * .8f)))
                            throw new System.Exception("Stopped Bloodgold retained its open sweep: fill="
                                + rig.TowFill + " widthScale=" + meshRoot.localScale.x
                                + " speed=" + ship.m_body.linearVelocity + " center="
                                + rig.ContainsFish(rig.NetCenter));
                        IEnumerator tow = Tow(ship, player, 4.2f);
                        while (tow.MoveNext()) yield return tow.Current;
                        if (!rig.ContainsFish(rig.NetCenter + meshRoot.right
                            * (rig.NetHalfWidth * .8f)))
                            throw new System.Exception("Towing failed to restore Bloodgold sweep");
                        log.LogInfo("[TRAWL PROFILE] Bloodgold sagged at rest and reopened on the second tow.");
                    }
                }
                // The haul continues from the payout's last crank reading. Its sweep must come out
                // positive, turning the crank the other way from payout.
                float backward = Time.time, returnedSweep = 0;
                float returned = payoutWidth, returnedDepth = payoutDepth;
                // Stamina is refilled each frame so the repeated haul Interact is never cut short.
                // The loop gives up after 35 s.
                while (rig.State == 1 && Time.time - backward < 35)
                {
                    player.m_stamina = 400;
                    control.Interact(player, true, false);
                    yield return null;
                    float current = Angle(pivot), changed = Mathf.DeltaAngle(before, current);
                    returnedSweep += changed;
                    before = current;
                    // Scale is only sampled while still hauling, so the frame where State changes
                    // is not counted.
                    if (rig.State == 1)
                    {
                        returned = Mathf.Min(returned, meshRoot.localScale.x);
                        returnedDepth = Mathf.Min(returnedDepth, meshRoot.localScale.y);
                    }
                }
                // Hauling must end in State 0 with at least 45° of crank turn. Depth must drop
                // below 85% of payout depth, and width below 85% (99% for salvage).
                if (rig.State != 0 || returnedSweep < 45
                    || returnedDepth >= payoutDepth * .85f
                    || returned >= payoutWidth * (salvage ? .99f : .85f))
                    throw new System.Exception(n.Name + " haul: state=" + rig.State + " width="
                        + returned + " angle=" + returnedSweep);
                log.LogInfo("[TRAWL MOTION] " + n.Name + " width " + minimumWidth.ToString("F2") + " -> "
                    + payoutWidth.ToString("F2") + " -> " + returned.ToString("F2")
                    + ", crank degrees " + sweep.ToString("F0") + " / +" + returnedSweep.ToString("F0"));
                // A short pause separates each net from the next.
                yield return new WaitForSeconds(.4f);
            }
            log.LogInfo("[TRAWL ART PASS] All seven prefabs mounted, expanded, hauled, contracted and reversed the Drakkar crank.");
        }
    }
}
