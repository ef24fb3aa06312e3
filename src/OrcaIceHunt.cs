/*
 * Runs an orca's grab attack on a seal resting on ice at the water line. OnIce and Reachable
 * decide whether a seal qualifies, with open water on the side facing the orca. Move is called
 * each step with the attack's age and drives the orca's rigidbody through lunge, hold and retreat,
 * writing contact, grip, impact and splash markers to the orca's ZDO. On the seal owner's side,
 * TowSeal reads the same grip and target keys from every orca in Animals and drags the seal toward
 * a gripping orca's mouth, so the two sides share only ZDO state.
 */
namespace BetterAngling;

internal static class OrcaIceHunt
{
    internal static readonly System.Collections.Generic.List<OrcaCreature> Animals = new();
    /// <summary>
    /// Attack-age boundaries used by Gape and Move: the lunge ends at Close, the retreat starts at
    /// Retreat and the grip is dropped at Release.
    /// </summary>
    private const float Close = 1.25f, Retreat = 1.75f, Release = 4.50f;
    private static readonly int Ground = UnityEngine.LayerMask.GetMask("Default", "Default_small", "piece", "static_solid", "terrain");
    private static bool IceBelow(UnityEngine.Vector3 point)
    {
        // The ray starts 1.2 above the point and runs 2.3 down, so only surfaces from 1.2 above to
        // 1.1 below the point count; trigger colliders are ignored.
        if (!UnityEngine.Physics.Raycast(point + UnityEngine.Vector3.up * 1.2f, UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit, 2.3f, Ground, UnityEngine.QueryTriggerInteraction.Ignore)) return false;
        // Walks from the hit collider up through its parents. Every name containing "piece" also
        // contains "ice", so the second test is what keeps such objects from counting as ice.
        for (UnityEngine.Transform t = hit.collider.transform; t != null; t = t.parent)
            if (t.name.IndexOf("ice", System.StringComparison.OrdinalIgnoreCase) >= 0 && t.name.IndexOf("piece", System.StringComparison.OrdinalIgnoreCase) < 0) return true;
        return false;
    }
    internal static bool OnIce(Character seal)
    {
        if (!OrcaWildlife.IsSeal(seal)) return false;
        UnityEngine.Vector3 pos = seal.transform.position;
        float depth = pos.y - OrcaWildlife.Water(pos);
        // The seal must sit between 0.25 below and 2.8 above the water surface and have ice under
        // it.
        return depth > -0.25f && depth < 2.8f && IceBelow(pos);
    }
    internal static bool Reachable(OrcaCreature orca, Character seal, out UnityEngine.Vector3 dir)
    {
        dir = UnityEngine.Vector3.zero;
        if (!OnIce(seal)) return false;
        UnityEngine.Vector3 sealPos = seal.transform.position;
        // Flattened direction from the orca to the seal. If the two are vertically aligned,
        // normalizing gives a zero vector, which the next check rejects.
        dir = UnityEngine.Vector3.ProjectOnPlane(sealPos - orca.transform.position, UnityEngine.Vector3.up).normalized;
        if (dir.sqrMagnitude < .9f) return false;
        UnityEngine.Vector3 edge = sealPos - dir * 2.4f;
        // Requires no ice 2.4 and 5 units back toward the orca, and the OrcaWildlife.Corridor test
        // from the edge point to 12 units back.
        return !IceBelow(edge) && !IceBelow(sealPos - dir * 5f) && OrcaWildlife.Corridor(edge, sealPos - dir * 12f, 1f);
    }
    /// <summary>
    /// Jaw opening from 0 to 1. It opens smoothly until Close, then closes toward 0.2 over 0.2 of
    /// age; at age 1.35 this gives Lerp(1, .2, .5) = 0.6. It holds 0.2 until Release, then drops to
    /// 0.
    /// </summary>
    internal static float Gape(float age)
    {
        if (age < Close) return UnityEngine.Mathf.SmoothStep(0f, 1f, age / Close);
        if (age < Retreat) return UnityEngine.Mathf.Lerp(1f, .20f, UnityEngine.Mathf.Clamp01((age - Close) * 5f));
        if (age < Release) return .20f;
        return 0f;
    }
    /// <summary>
    /// Returns true while the attack should go on. It returns false when the target is lost or
    /// dead, when contact fails, or once the grip is released.
    /// </summary>
    internal static bool Move(OrcaCreature orca, float age, float dt)
    {
        ZDO data = orca.Data;
        UnityEngine.GameObject view = ZNetScene.instance.FindInstance(data.GetZDOID("BA_orca_attackTarget"));
        Character seal = view != null ? view.GetComponent<Character>() : null;
        if (!OrcaWildlife.IsSeal(seal) || seal.IsDead()) return false;
        UnityEngine.Rigidbody body = orca.Character.m_body;
        // Falls back to the seal position, the orca's forward vector and the current body position
        // when the keys are unset.
        UnityEngine.Vector3 edge = data.GetVec3("BA_orca_iceEdge", seal.transform.position), dir = data.GetVec3("BA_orca_dir", orca.transform.forward), start = data.GetVec3("BA_orca_start", body.position);
        // Hold point 3.45 back from the edge toward the orca and 0.37 below the edge height.
        UnityEngine.Vector3 target = edge - dir * 3.45f; target.y = edge.y - .37f;
        float retreat = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(Retreat, Release, age));
        UnityEngine.Vector3 clear = target - dir * 8f; clear.y = OrcaWildlife.Water(clear) - 1.5f;
        // Lerps from start to the hold point until Close. Because retreat stays 0 until Retreat,
        // the orca then holds there before easing to the clear point by Release.
        UnityEngine.Vector3 desired = age < Close ? UnityEngine.Vector3.Lerp(start, target, UnityEngine.Mathf.SmoothStep(0f, 1f, age / Close)) : UnityEngine.Vector3.Lerp(target, clear, retreat);
        UnityEngine.Quaternion pose = UnityEngine.Quaternion.LookRotation(dir) * UnityEngine.Quaternion.Euler(UnityEngine.Mathf.Lerp(-12f, 5f, retreat), 0f, 0f);
        // Zeroing the velocity keeps physics from adding drift to the scripted move. Rotation is
        // capped at 180 degrees per unit of dt.
        body.linearVelocity = UnityEngine.Vector3.zero; body.MovePosition(desired); body.MoveRotation(UnityEngine.Quaternion.RotateTowards(body.rotation, pose, 180f * dt));
        // The contact flag makes this bite test run only once, on the first step at or after
        // Close.
        if (age >= Close && !data.GetBool("BA_orca_contact", false))
        {
            UnityEngine.Vector3 mouth = orca.transform.TransformPoint(0f, -.24f, 3.5f);
            if (UnityEngine.Vector3.Distance(mouth, seal.transform.position) > 1.65f || !OnIce(seal)) return false;
            // Setting grip is what lets TowSeal start pulling the seal.
            data.Set("BA_orca_contact", true); data.Set("BA_orca_grip", true);
            data.Set("BA_orca_impact", OrcaCreature.Stamp); data.Set("BA_orca_impactPoint", mouth);
        }
        if (age >= Release && data.GetBool("BA_orca_grip", false))
        {
            data.Set("BA_orca_grip", false);
            UnityEngine.Vector3 pos = seal.transform.position;
            // Damage lands only if the seal ended more than 4 from the edge and below the water
            // surface. A level 1 orca deals 65 pierce, per OrcaRules.Damage for Bite.
            if (OrcaCreature.Distance(pos, edge) > 4f && pos.y < OrcaWildlife.Water(pos))
            {
                data.Set("BA_orca_splash", OrcaCreature.Stamp);
                HitData hit = new() { m_point = pos, m_dir = -dir }; hit.SetAttacker(orca.Character);
                hit.m_damage.m_pierce = (float)OrcaRules.Damage(OrcaAttack.Bite, orca.Character.GetLevel());
                seal.Damage(hit); data.Set("BA_orca_hits", orca.Hits + 1);
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Only the seal's owner moves it. Returns true when some gripping orca pulled it this step.
    /// </summary>
    internal static bool TowSeal(Character seal, float dt)
    {
        if (!OrcaWildlife.IsSeal(seal) || !seal.m_nview.IsOwner() || seal.IsDead()) return false;
        foreach (OrcaCreature orca in Animals)
        {
            ZDO data = orca.Data;
            // The negated DyingAge comparison lets both negative and NaN values count as not
            // dying.
            if (data != null && data.GetBool("BA_orca_grip", false) && data.GetZDOID("BA_orca_attackTarget") == seal.GetZDOID()
                && orca.Attack == OrcaAttack.IceGrab && orca.Attacking && orca.HasLease && !(orca.DyingAge >= 0f))
            {
                UnityEngine.Vector3 mouth = orca.transform.TransformPoint(0f, -.22f, 3.65f);
                if (UnityEngine.Vector3.Distance(mouth, seal.transform.position) <= 3.2f)
                {
                    UnityEngine.Rigidbody body = seal.m_body;
                    body.linearVelocity = UnityEngine.Vector3.zero;
                    // Moves at most 12 units per unit of dt toward the mouth. The first matching
                    // orca in Animals wins.
                    body.MovePosition(UnityEngine.Vector3.MoveTowards(body.position, mouth, 12f * dt));
                    return true;
                }
            }
        }
        return false;
    }
}
