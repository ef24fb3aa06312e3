/*
 * Registers a persistent networked prefab that carries a MobySession, opens that session when the
 * White Whale call item is used, and keeps the local player in the arena high above the world
 * while the session exists. Summon checks the item, the quest, single-player hosting, the boat and
 * the habitat before it spawns the session and takes one call. Update runs every two seconds of
 * unscaled time and finds the session ZDO whose id matches the tag in the player's custom data. A
 * player who has dropped below y 5900 is moved back, to the stored return point while state is 0
 * and otherwise to a fixed arena point. The Harmony patches use Inside to change simulation
 * distance, treat the arena volume as active and stop surface spawning.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BetterAngling
{
    internal sealed class MobyRealm : IDisposable
    {
        internal const string Prefab = "BetterAngling_DrownedCourt";
        internal const string Tag = "BA_whiteRealm";
        internal static MobyRealm Instance;
        private readonly ConfigEntry<bool> enabled;
        internal readonly ManualLogSource Log;
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        private float nextRecovery;

        internal MobyRealm(ConfigFile config, ManualLogSource log)
        {
            Instance = this; Log = log;
            enabled = config.Bind("White Whale realm", "Enabled", true, "Single-player prototype: the White Whale call opens a separate storm-ocean arena.");
            // Registration waits until vanilla prefabs exist; Dispose removes this handler again.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private void Register()
        {
            // Guard so that a repeated event doesn't add the prefab twice.
            if (PrefabManager.Instance.GetPrefab(Prefab) != null) return;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true);
            // The empty prefab's renderer and collider are switched off, so the session object is
            // invisible and not solid.
            prefab.GetComponent<Renderer>().enabled = false;
            prefab.GetComponent<Collider>().enabled = false;
            ZNetView view = prefab.GetComponent<ZNetView>(); view.m_persistent = true; view.m_distant = true;
            prefab.AddComponent<MobySession>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>
        /// Searches every loaded MobySession on each access and returns the first with a ZDO, or
        /// null.
        /// </summary>
        internal static MobySession Active { get { return UnityEngine.Object.FindObjectsByType<MobySession>(FindObjectsSortMode.None).FirstOrDefault(s => s.Data != null); } }
        /// <summary>
        /// True only for a local host with no peers, not dedicated, whose player is tagged and
        /// stands above y 5900.
        /// </summary>
        internal static bool Inside { get { return Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y > 5900f && Player.m_localPlayer.m_customData.ContainsKey(Tag) && ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && ZNet.instance.GetPeers().Count == 0; } }

        internal void Update()
        {
            if (Time.unscaledTime < nextRecovery) return;
            nextRecovery = Time.unscaledTime + 2f;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0 || !player.m_customData.TryGetValue(Tag, out string id)) return;
            // Linear scan over all ZDOs, matching both the prefab hash and the id stored on the
            // player.
            ZDO data = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == Prefab.GetStableHashCode() && z.GetString("id", "") == id);
            if (data == null) return;
            // Only moves the player when no session object is loaded and the player has fallen
            // below the arena height.
            if (Active == null && player.transform.position.y < 5900f)
            {
                // An unset return vector reads as Vector3.zero.
                Vector3 ret = data.GetInt("state") == 0 ? data.GetVec3("return", Vector3.zero) : new Vector3(0f, 6002f, -105f);
                MobySession.MovePlayer(player, ret, Quaternion.identity);
            }
        }

        internal bool Summon(Player player, ItemDrop.ItemData item)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
                item?.m_dropPrefab?.name != "BA_WhiteWhaleCall" || !player.GetInventory().ContainsItem(item)) return false;
            if (!enabled.Value) { Say("The White Whale realm is disabled."); return false; }
            if (!IshmaelQuest.Started(player)) { Say("Find Ishmael at his sea shack and hear his story before sounding the White Whale call."); return false; }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0)
            { Say("The White Whale realm is currently a single-player encounter."); return false; }
            var ship = BoatFishHold.Aboard(player)?.GetComponent<Ship>();
            if (ship == null || !MarineEncounters.ValidHabitat(MarineKind.Moby, ship.transform.position)) { Say("Use the White Whale call aboard a boat in Ocean water at least 40m deep."); return false; }
            // Only one realm ZDO may exist in the world at a time.
            if (ZDOMan.instance.m_objectsByID.Values.Any(z => z.GetPrefab() == Prefab.GetStableHashCode()))
            { Say("A passage to the Drowned Court is already open."); return false; }
            var session = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Prefab), ship.transform.position, Quaternion.identity).GetComponent<MobySession>();
            if (session?.Data == null) return false;
            // The session is spawned before the call is taken; if removal fails, the new session
            // is destroyed so nothing stays behind.
            if (!player.GetInventory().RemoveItem(item, 1)) { session.View.Destroy(); return false; }
            session.Begin(player, ship);
            Say("THE SEA ANSWERS — hold fast. A maelstrom opens beneath the keel.");
            return true;
        }

        internal static void Say(string message) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message); }

        public void Dispose() { PrefabManager.OnVanillaPrefabsAvailable -= Register; if (Instance == this) Instance = null; }
    }

    [HarmonyPatch(typeof(ZNet), "GetSyncedSimulationDistance")]
    internal static class MobySimulationPatch
    {
        private static void Postfix(ref SimulationDistance __result)
        {
            // Replaces the host's synced simulation distance while the player is inside.
            if (MobyRealm.Inside) __result = new SimulationDistance(6, 2, false);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "PointInsideActiveArea")]
    internal static class MobyActiveAreaPatch
    {
        private static bool Prefix(Vector3 point, ref bool __result)
        {
            // Points within 250 of y 6000 and 320 horizontally from the origin count as active;
            // the original check decides everything else.
            if (!MobyRealm.Inside || Mathf.Abs(point.y - 6000f) > 250f || new Vector2(point.x, point.z).magnitude > 320f) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class MobySurfaceSpawnPatch
    {
        /// <summary>
        /// Returning false skips normal creature spawning while the player is inside.
        /// </summary>
        private static bool Prefix() { return !MobyRealm.Inside; }
    }
}
