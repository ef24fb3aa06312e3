/*
 * Harmony prefix on ZNetScene.CreateObjects that holds back Leviathan islands near the voyage
 * ship. While the local voyage is sailing and the local player is within 210 m of its ship,
 * persistent Leviathan ZDOs within 210 m of the ship are dropped from both lists before they are
 * instantiated. Any such island that some player stands within 23 m of is kept.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
internal static class HuntLeviathans
{
    private static readonly int Island = "Leviathan".GetStableHashCode();

    internal static bool Defer(ZDO z, Vector3 boat) => z.Persistent && z.GetPrefab() == Island &&
        (z.GetPosition() - boat).sqrMagnitude <= 210f * 210f &&
        !Player.GetAllPlayers().Exists(p => p != null &&
            (p.transform.position - z.GetPosition()).sqrMagnitude < 23f * 23f);

    private static void Prefix(System.Collections.Generic.List<ZDO> currentNearObjects,
        System.Collections.Generic.List<ZDO> currentDistantObjects)
    {
        var voyage = HuntStory.Instance?.Local.Voyage;
        var player = Player.m_localPlayer;
        if (voyage is not { Status: VoyageStatus.Sailing } || player == null) return;
        var ship = ZDOMan.instance.GetZDO(new ZDOID(voyage.ShipUser, voyage.ShipId));
        if (ship == null || (ship.GetPosition() - player.transform.position).sqrMagnitude > 210f * 210f)
            return;
        var center = ship.GetPosition();
        currentNearObjects.RemoveAll(z => Defer(z, center));
        currentDistantObjects.RemoveAll(z => Defer(z, center));
    }
}
