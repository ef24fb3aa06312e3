/*
 * Runs a scripted fight between the white whale boss and the ship and throws at the first result
 * that differs from what is expected. The coroutine looks up the ship and the boss, climbs the
 * sailor to the lookout, then strikes the hull once with the tail and samples the recoil. It then
 * runs a ram that must spare a sailor at the stern, throw a sailor at the bow overboard and not
 * hit twice. Last, a tail attack is moved so the flukes land on the sailor. Pose keeps the boss's
 * rigidbody and transform in step so each contact sees the new placement.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Runtime audit of the white whale's tail and ram attacks against the ship,
/// its lookout and a sailor on deck.
/// </summary>
internal static class PequodStrikeAudit {
    /// <summary>
    /// Throwing ends the coroutine at the first failed expectation, and the prefix makes the
    /// failure easy to find in the log.
    /// </summary>
    static void Require(bool condition, string message) {
        if (!condition) throw new InvalidOperationException("[PEQUOD STRIKE] " + message);
    }
    /// <summary>
    /// The yields of WaitForFixedUpdate and WaitForSeconds mean this must be iterated as a Unity
    /// coroutine, not enumerated directly.
    /// </summary>
    internal static IEnumerator Run(Player sailor, ManualLogSource log) {
        var ship = EternalHunt.Instance.Recovery.Id;
        var hull = EternalHuntCombat.Ship(ship);
        var actor = EternalHuntCombat.Actor(ship, false);
        // The boss component is found through the network scene by the combat actor's uid.
        var boss = ZNetScene.instance.FindInstance(actor.m_uid).GetComponent<WhiteWhaleBoss>();
        boss.AuditHold = true;
        Require(GameObject.Find("Temporary crew arrival dock") == null,
                "arrival dock still in the arena");
        // Climb the ship model's ladder to the lookout floor.
        var vessel = hull.transform.Find("BA_PequodOriginalModel");
        var floor = vessel.Find("Lookout floor");
        var ladder = vessel.Find("Climb to the lookout").GetComponent<Ladder>();
        // The start point is in the hull's local frame, so it follows the ship wherever it floats;
        // the ladder must then leave the sailor within 0.65 m of the lookout floor.
        MobySession.MovePlayer(sailor, hull.transform.TransformPoint(0, .77f, -2.26f),
                               hull.transform.rotation);
        ladder.Interact(sailor, false, false);
        Require(Vector3.Distance(sailor.transform.position, floor.position) < .65f,
                "could not climb the mast");
        var center = EternalHuntArena.ShipPoint;
        // A kinematic body ignores forces, so the whale stays exactly where Pose puts it between
        // steps.
        boss.Character.m_body.isKinematic = true;
        var heading = Quaternion.LookRotation(Vector3.right);
        // The whale starts 31 m along +X from the ship point, 1 m lower and 3 m along Z, facing
        // +X.
        Pose(boss, center + new Vector3(31, -1, 3), heading);
        // A tail attack hits the hull once; a second contact is refused.
        boss.StartAttack(WhiteWhaleMove.Tail, center);
        Require(boss.Contact(hull, WhiteWhaleMove.Tail), "expected a real fluke hit on the hull");
        Require(!boss.Contact(hull, WhiteWhaleMove.Tail), "duplicate fluke impact");
        // The expected lookout floor position when the ship is level, relative to the ship point.
        var floorAtRest = center + new Vector3(0, 9.25f, .28f);
        float maxHeel = 0, maxFloorTravel = 0;
        // For 4 real seconds, once per physics step, the largest heel angle from upright and the
        // largest floor offset from rest are recorded.
        float deadline = Time.realtimeSinceStartup + 4;
        while (Time.realtimeSinceStartup < deadline) {
            maxHeel = Mathf.Max(maxHeel, Quaternion.Angle(hull.m_body.rotation, Quaternion.identity));
            maxFloorTravel = Mathf.Max(maxFloorTravel, Vector3.Distance(floor.position, floorAtRest));
            yield return new WaitForFixedUpdate();
        }
        log.LogInfo($"[PEQUOD STRIKE] fluke heel={maxHeel} degrees; lookout travel={maxFloorTravel}m");
        Require(maxHeel > 5 && maxFloorTravel > .75f, "hull or lookout stayed still");
        // After the window the mooring must have brought the hull back within 0.1 degree of
        // upright and the floor within 5 cm of rest.
        Require(Quaternion.Angle(hull.m_body.rotation, Quaternion.identity) < .1f &&
                Vector3.Distance(floor.position, floorAtRest) < .05f, "mooring did not settle");

        var stern = hull.transform.TransformPoint(0, 1.05f, -6.1f);
        var bow = hull.transform.TransformPoint(-.9f, 1.05f, 5.9f);
        MobySession.MovePlayer(sailor, stern, hull.transform.rotation);
        // The whale is placed 23.8875 m along −X from the bow, at the bow's Z and 0.7 m below the
        // ship point; for bow.x = 10 its X is −13.8875.
        Pose(boss, new Vector3(bow.x - 23.8875f, center.y - .7f, bow.z), heading);
        boss.StartAttack(WhiteWhaleMove.Ram, bow);
        // Backdate the attack timer so the ram's windup has already passed.
        MobyStoredTime.WriteMobyTime(boss.Data, "ww_time",
                                     MobySession.Now - MobyRealmRules.Windup(WhiteWhaleMove.Ram) - .05f);
        // After 0.55 s the stern sailor must still be within 1.4 m of the stern and inside the
        // boat trigger.
        yield return new WaitForSeconds(.55f);
        Require(Vector3.Distance(sailor.transform.position, stern) < 1.4f &&
                hull.IsPlayerInBoat(sailor), "sailor clear of the bow was thrown");
        MobySession.MovePlayer(sailor, bow, hull.transform.rotation);
        // Log the whale's nose from its rig skeleton next to the sailor at the bow.
        var visual = boss.GetComponent<MarineVisual>();
        var rig = visual.WhaleRig;
        var nose = rig.Root.TransformPoint(
            rig.Skeleton.Point(new Vector3(0, .1f, 9.1f), MobySkeleton.Region.Body));
        log.LogInfo($"[PEQUOD STRIKE] bow={sailor.GetCenterPoint()} nose={nose} " +
                    $"scale={rig.Root.lossyScale} ship trigger={hull.IsPlayerInBoat(sailor)}");
        yield return new WaitForSeconds(1.65f);
        // Measured in the ship's local frame.
        var lateral = hull.transform.InverseTransformPoint(sailor.transform.position);
        log.LogInfo($"[PEQUOD STRIKE] ram throw: ship-local {lateral} velocity " +
                    $"{sailor.m_body.linearVelocity} swimming={sailor.IsSwimming()}");
        // In the ship's frame X is the sideways offset, and the absolute value accepts a throw to
        // either side; the sailor must also be alive.
        Require(Mathf.Abs(lateral.x) > 3.5f && !sailor.IsDead(),
                "ram did not throw an exposed sailor beyond the rail");
        // Put the sailor back at the bow; the same ram must not hit again.
        MobySession.MovePlayer(sailor, bow, hull.transform.rotation);
        yield return new WaitForSeconds(.45f);
        Require(Vector3.Distance(sailor.transform.position, bow) < 1.6f,
                "same ram hit the sailor twice");

        // Start a tail attack, then move the flukes onto the sailor.
        boss.StartAttack(WhiteWhaleMove.Tail, bow);
        // Starting the tail attack first and then moving the whale 45 m out along +X keeps the
        // attack running while it sits away from the ship.
        Pose(boss, center + Vector3.right * 45f, heading);
        yield return new WaitForSeconds(2.45f);
        var fluke = rig.Root.TransformPoint(
            rig.Skeleton.Point(new Vector3(-3.1f, 0, -11), MobySkeleton.Region.Flukes));
        // The body is shifted by the gap between the sailor's centre and the fluke point. For
        // example, a body at (45,0,0), a fluke at (40,1,−8) and a sailor at (2,3,1) give a body at
        // (7,2,9).
        Pose(boss, boss.Character.m_body.position + sailor.GetCenterPoint() - fluke, heading);
        yield return new WaitForSeconds(1.65f);
        lateral = hull.transform.InverseTransformPoint(sailor.transform.position);
        log.LogInfo($"[PEQUOD STRIKE] fluke throw: ship-local {lateral} " +
                    $"swimming={sailor.IsSwimming()}");
        Require(Mathf.Abs(lateral.x) > 3.5f && !sailor.IsDead(),
                "fluke did not throw a directly struck sailor overboard");
        log.LogInfo("[PEQUOD STRIKE PASS] Clear arena, physical fluke recoil and " +
                    "lookout, missed sailor, ram and fluke overboard contact, one " +
                    "throw per attack.");
    }
    /// <summary>
    /// Physics.SyncTransforms pushes the new pose to the physics scene right away, so contacts in
    /// the same frame use it.
    /// </summary>
    static void Pose(WhiteWhaleBoss boss, Vector3 position, Quaternion rotation) {
        boss.Character.m_body.position = position;
        boss.Character.m_body.rotation = rotation;
        boss.transform.SetPositionAndRotation(position, rotation);
        Physics.SyncTransforms();
    }
}
