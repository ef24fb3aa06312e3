#nullable disable
namespace BetterAngling;

using BepInEx;
using HarmonyLib;
using UnityEngine;

// Reports the local player's hits during the hunt: a throw of Ahab's harpoon while the line
// is being cast, or a projectile hit while the whale is being repelled.
public sealed class PursuitShot : MonoBehaviour, IHitProjectile
{
    // A throw of Ahab's harpoon from the active voyage's ship is a line cast.
    internal static bool LineCast(Character owner, ItemDrop.ItemData item)
    {
        // Only the local player's Ahab's harpoon counts.
        if (owner == null || owner != Player.m_localPlayer || item?.m_dropPrefab?.name != "BA_AhabsHarpoon") return false;
        HuntVoyage voyage = HuntStory.Instance?.Local.Voyage;
        Ship ship = Ship.GetLocalShip();
        // The local ship must be the active voyage's hull.
        return voyage != null && voyage.Status == VoyageStatus.Sailing && ship != null &&
            ship.GetComponent<ZNetView>().GetZDO()?.m_uid == new ZDOID(voyage.ShipUser, voyage.ShipId);
    }

    public bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile,
        Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        HuntStory story = HuntStory.Instance;
        HuntVoyage voyage = story?.Local.Voyage;
        if (owner != Player.m_localPlayer || weapon == null || voyage == null || voyage.Status != VoyageStatus.Sailing) return true;
        Ship ship = Ship.GetLocalShip();
        ZDOID hull = new ZDOID(voyage.ShipUser, voyage.ShipId);
        if (ship == null || ship.GetComponent<ZNetView>().GetZDO()?.m_uid != hull) return true;
        bool harpoon = weapon.m_dropPrefab?.name == "BA_AhabsHarpoon";
        // A harpoon cast takes precedence over a repel hit.
        if (voyage.Casting && harpoon)
            story.Send("cast", hull, false, hitPoint);
        else if (voyage.Stage == Pursuit.Repel && projectile != null)
        {
            // A projectile without a network id cannot be reported.
            ZDOID shot = projectile.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            if (shot != ZDOID.None) story.Send("shoot", hull, false, hitPoint, shot);
        }
        return true;
    }
}

// A line cast does not consume the harpoon.
[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
internal static class PursuitLineCast
{
    private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
    {
        // Only projectile attacks can be line casts.
        if (__instance.m_attackType == Attack.AttackType.Projectile && PursuitShot.LineCast(character, weapon))
            __instance.m_consumeItem = false;
    }
}

// A line cast's projectile does not drop the harpoon where it hits.
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class PursuitLineProjectile
{
    private static void Prefix(Projectile __instance, Character owner, ItemDrop.ItemData item)
    {
        if (PursuitShot.LineCast(owner, item)) __instance.m_respawnItemOnHit = false;
    }
}
