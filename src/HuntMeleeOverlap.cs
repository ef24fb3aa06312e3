/*
 * Harmony prefix and finalizer on Attack.DoMeleeAttack for the local player fighting the arena
 * actor before phase 3. When a short probe from the attack origin lies wholly inside the actor's
 * capsule, a small hitbox-layer sphere is placed at the probe's end for the attack. The finalizer
 * disables it afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class HuntMeleeOverlap
{
    private static SphereCollider contact;

    private static void Prefix(Attack __instance, out SphereCollider __state)
    {
        __state = null;
        if (__instance.m_character is not Player player || player != Player.m_localPlayer ||
            EternalHunt.Instance?.Recovery?.Stage != "arena") return;
        var actor = EternalHuntCombat.Actor(EternalHunt.Instance!.Recovery!.Id, false);
        if (actor == null || EternalHuntCombat.Phase(actor) >= 3) return;
        var go = ZNetScene.instance.FindInstance(actor.m_uid);
        var capsule = go?.GetComponent<CapsuleCollider>();
        if (capsule == null)
            return;
        __instance.GetMeleeAttackDir(out var origin, out var dir);
        var base0 = origin.position + Vector3.up * __instance.m_attackHeight +
            player.transform.right * __instance.m_attackOffset;
        // Example: range 2 and ray width 0.35 give max(0.5, 0.57) = 0.57, which is under 1.94, so
        // the probe is 0.57 long.
        var length = Mathf.Min(__instance.m_attackRange - 0.06f,
            Mathf.Max(0.5f, __instance.m_attackRayWidth + 0.22f));
        var end = base0 + dir.normalized * length;
        // ClosestPoint returns the point itself inside the collider, so both ends must lie within
        // 0.01 of their closest points.
        if (length <= 0f || (capsule.ClosestPoint(base0) - base0).sqrMagnitude > 1e-4f ||
            (capsule.ClosestPoint(end) - end).sqrMagnitude > 1e-4f) return;
        // A single sphere is reused; it is rebuilt when destroyed or when it is parented to a
        // different actor instance.
        if (contact == null || contact.transform.parent != go!.transform)
        {
            var root = new GameObject("Interior melee contact") {
                layer = LayerMask.NameToLayer("hitbox")
            };
            root.transform.SetParent(go!.transform, false);
            contact = root.AddComponent<SphereCollider>();
            contact.excludeLayers = ~0;
            contact.radius = 0.09f;
        }
        contact.transform.position = end;
        contact.enabled = true;
        // Lets this frame's physics queries see the moved collider.
        Physics.SyncTransforms();
        __state = contact;
    }

    private static Exception Finalizer(SphereCollider __state, Exception __exception)
    {
        // Runs even when the attack throws; returning the exception rethrows it unchanged.
        if (__state != null) __state.enabled = false;
        return __exception;
    }
}
