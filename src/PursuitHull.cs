/*
 * The server packs a hunt stage and the whale's course into a routed RPC sent to the hull's owner,
 * and the owner keeps it as the current course for three seconds. On each physics step while that
 * course is active, FixedUpdate does one of two things. During the stages from Mist to Repel it
 * damps the ship's drift. During the two tow stages it pulls the ship toward the whale's predicted
 * point through a line anchored at the Lead offset. A Harmony prefix reads Fastened to skip
 * WearNTear damage on the towed hull.
 */
#nullable disable
namespace BetterAngling;

using HarmonyLib;
using UnityEngine;

// The hunt's ship is towed by the whale while it is fast to the line. Every pull is derived
// from the course the server sends; only the ship's owner applies it (its ZDO syncs
// position/velocity to everyone). WearNTear damage is suspended while towed.
public sealed class PursuitHull : MonoBehaviour
{
    /// <summary>
    /// Publish sends on this name and Start registers it, so both ends must use the same string.
    /// </summary>
    private const string Rpc = "BA_PursuitHull_v1";
    private ZNetView view;
    private Ship ship;
    private string voyage;
    private HuntWhalePass course;
    private float expires;

    /// <summary>
    /// Subtracts the slack-free line length from the holder-to-whale distance. If Lead.z were 3, a
    /// distance of 40 gives 40 - 30 = 10.
    /// </summary>
    internal static float Stretch(float holderToWhale)
    {
        return holderToWhale - (33f - PequodLineStation.Lead.z);
    }

    private void Start()
    {
        view = GetComponent<ZNetView>();
        ship = GetComponent<Ship>();
        if (view != null && view.IsValid()) view.Register<ZPackage>(Rpc, Receive);
    }

    internal static void Publish(ZDO hull, string id, HuntWhalePass pass)
    {
        // The RPC is addressed to the owner, so an unowned hull gets nothing.
        if (!hull.HasOwner()) return;
        ZPackage packet = new ZPackage();
        packet.Write(id);
        // The field order must match Receive's reads exactly. Receive stops after the stage when
        // it is Legacy.
        packet.Write(pass != null ? (int)pass.Stage : 0);
        if (pass != null) { packet.Write(pass.Start); packet.Write(pass.X); packet.Write(pass.Z);
            packet.Write(pass.Radius); packet.Write(pass.Heading); packet.Write(pass.Side);
            packet.Write(pass.TowBearing); packet.Write(pass.TowLength); }
        // Written last, so Receive can treat it as optional by checking for bytes left over.
        if (pass != null) packet.Write(pass.LastPayout);
        ZRoutedRpc.instance.InvokeRoutedRPC(hull.GetOwner(), hull.m_uid, Rpc, packet);
    }

    private void Receive(long sender, ZPackage packet)
    {
        // Only the server's packets are accepted, and only the owner steers the hull.
        if (sender != ZRoutedRpc.instance.GetServerPeerID() || !view.IsOwner()) return;
        string id = packet.ReadString();
        Pursuit stage = (Pursuit)packet.ReadInt();
        // A Legacy packet clears the course only when its id matches the stored voyage.
        if (stage == Pursuit.Legacy) { if (id == voyage) course = null; return; }
        voyage = id;
        // Unless another packet arrives within three seconds, Active turns false and towing stops.
        expires = Time.unscaledTime + 3f;
        course = new HuntWhalePass { Stage = stage, Start = packet.ReadDouble(), X = packet.ReadSingle(),
            Z = packet.ReadSingle(), Radius = packet.ReadSingle(), Heading = packet.ReadSingle(),
            Side = packet.ReadInt(), TowBearing = packet.ReadSingle(), TowLength = packet.ReadSingle() };
        if (packet.GetPos() < packet.Size()) course.LastPayout = packet.ReadDouble();
    }

    /// <summary>
    /// The ZDO's voyage key must still equal the received id, and BA_eternal_ship must be unset.
    /// </summary>
    private bool Active => course != null && view.IsValid() && view.IsOwner() &&
        Time.unscaledTime < expires && view.GetZDO().GetString("eh_voyage", "") == voyage &&
        string.IsNullOrEmpty(view.GetZDO().GetString("BA_eternal_ship", ""));

    // the whale is fast: WearNTear must not sink the deck meanwhile
    internal bool Fastened => Active && (course.Stage == Pursuit.FirstTow || course.Stage == Pursuit.FinalTow);

    private void FixedUpdate()
    {
        if (!Active || ship.m_body.isKinematic) return;
        // Relies on every stage from Mist to Repel lying between them in enum order.
        bool running = course.Stage >= Pursuit.Mist && course.Stage <= Pursuit.Repel;
        if (!Fastened && !running) return;
        if (course.AtMaelstrom(transform.position, MobySession.Now)) return;

        Rigidbody body = ship.m_body;
        Vector3 current = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Forced on every step, so the crew's sail setting cannot fight the tow.
        ship.m_speed = Ship.Speed.Stop;
        if (running)
        {
            // unpowered drift: damp the ship's own motion
            body.AddForce(Vector3.ClampMagnitude(-current * 2.5f, 6f), ForceMode.Acceleration);
            return;
        }
        Vector3 lead = transform.TransformPoint(PequodLineStation.Lead);
        double now = MobySession.Now;
        Vector3 whale = Vector3.ProjectOnPlane(course.Point(now) - lead, Vector3.up);
        Vector3 direction = whale.normalized;
        float stretch = Stretch(whale.magnitude) - course.PaidSlack(now);
        // For a stretch of 5, the target line speed is 3.5. If the lead already moves at 1 along
        // the line, drag is clamp(2.5 × 2.4) = 6.
        float speed = Mathf.Clamp(stretch * 0.7f, 0f, 7f);
        float pull = Vector3.Dot(body.GetPointVelocity(lead), direction);
        float drag = stretch > 0f ? Mathf.Clamp((speed - pull) * 2.4f, 0f, 6f) : 0f;
        // Applied at the lead's x/z but at centre-of-mass height, so the pull yaws the hull
        // without tipping it.
        Vector3 at = new Vector3(lead.x, body.worldCenterOfMass.y, lead.z);
        body.AddForceAtPosition(direction * (body.mass * drag), at, ForceMode.Force);

        // while the line is taut, turn the bow toward the whale and trim the pitch
        if (stretch > 0f)
        {
            // Full effect at 4 units of stretch. At 2, turning and trim are halved.
            float load = Mathf.Clamp01(stretch / 4f);
            float turn = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), direction, Vector3.up);
            body.AddTorque(Vector3.up * (load * Mathf.Clamp(turn * 0.04f, -1.25f, 1.25f)), ForceMode.Acceleration);
            float trim = (course.Stage == Pursuit.FinalTow ? 21f : 9f) * load;
            // A lowered bow reads as positive pitch, so trim sets the bow down by 21° in the final
            // tow and 9° otherwise.
            float pitch = -Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 nose = transform.right;
            float spin = Vector3.Dot(body.angularVelocity, nose);
            float wanted = Mathf.Clamp((trim - pitch) * 2f, -15f, 15f) * Mathf.Deg2Rad;
            float rate = course.Stage == Pursuit.FinalTow ? 6f : 1.6f;
            // Sets the pitch rate directly, moving it toward the wanted rate (at most ±15°/s) by a
            // bounded step.
            body.angularVelocity += nose * (Mathf.MoveTowards(spin, wanted, rate * Time.fixedDeltaTime * load) - spin);
        }

        // The sideways part of the velocity is bled off at 1.4 per second, and yaw spin is damped.
        Vector3 lateral = current - direction * Vector3.Dot(current, direction);
        body.AddForce(-lateral * 1.4f, ForceMode.Acceleration);
        body.AddTorque(-Vector3.up * body.angularVelocity.y * 1.8f, ForceMode.Acceleration);
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
internal static class PursuitHullDamage
{
    /// <summary>
    /// Returning false skips ApplyDamage while this hull is Fastened.
    /// </summary>
    private static bool Prefix(WearNTear __instance) =>
        !__instance.TryGetComponent<PursuitHull>(out PursuitHull hull) || !hull.Fastened;
}
