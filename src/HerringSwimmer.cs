/*
 * Keeps a spawned school of silver herring swimming along one looping path. SpawnSchool stamps an
 * origin, a network start time and a lane into each fish's ZDO. The SchoolSteering prefix turns
 * those values into a waypoint for the stock fish AI. HerringSwimmer destroys old fish and bends
 * the spine mesh from the smoothed turn rate.
 */
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace BetterAngling
{
    public sealed class HerringSwimmer : MonoBehaviour
    {
        internal const string Origin = "BA_shoal_origin";
        internal const string StartKey = "BA_shoal_start";
        internal const string Lane = "BA_shoal_lane";
        private Fish fish;
        private PelagicSpine spine;
        private float previousHeading, turn, nextExpiryCheck;

        private void Start()
        {
            fish = GetComponent<Fish>();
            previousHeading = transform.eulerAngles.y;
            var model = transform.Find("BA_ItemArt/BA_Relic_silver-herring");
            if (model != null) spine = PelagicSpine.Bind(model.gameObject, 0.28f);
        }

        /// <summary>
        /// Traces a figure eight around home: x swings once and z twice per cycle of about 26.7 s.
        /// For lane 0 at time 0, phase is -0.18 and jitter is -0.41, giving an offset of about
        /// (-0.86, -0.66, -1.15). lane % 4 staggers the phase, lane / 4 widens and shifts the rows,
        /// and lane % 3 sets the depth.
        /// </summary>
        internal static Vector3 Target(Vector3 home, float time, int lane)
        {
            var phase = time * 0.235f + ((lane % 4) - 1.5f) * 0.12f;
            var jitter = ((lane / 4) % 3 - 1) * 0.41f;
            return home + new Vector3(
                (5.2f + jitter) * Mathf.Sin(phase),
                -0.62f - (lane % 3) * 0.13f + 0.10f * Mathf.Sin(phase * 2f),
                2.45f * Mathf.Sin(phase * 2f) + ((lane / 4) - 1) * 0.29f);
        }

        private void LateUpdate()
        {
            if (!fish || !fish.m_nview || !fish.m_nview.IsValid()) return;
            var data = fish.m_nview.GetZDO();
            var started = data.GetLong(StartKey);
            if (Time.time >= nextExpiryCheck)
            {
                // At most every 8 s, an owned school fish that is neither hooked nor picked up is
                // destroyed once more than 360 s of network time (ticks / 1e7) have passed.
                nextExpiryCheck = Time.time + 8f;
                if (started != 0 && fish.m_nview.IsOwner() && !fish.IsHooked()
                    && !fish.m_itemDrop.m_itemData.m_pickedUp
                    && (ZNet.instance.GetTime().Ticks - started) / 1e7 > 360d)
                { fish.m_nview.Destroy(); return; }
            }
            var heading = transform.eulerAngles.y;
            var dt = Mathf.Max(0.001f, Time.deltaTime);
            // Yaw rate in degrees per second, clamped to ±120 and eased with the
            // frame-rate-independent factor 1 - exp(-9 dt). dt is floored so that it never reaches
            // zero.
            turn = Mathf.Lerp(turn, Mathf.Clamp(Mathf.DeltaAngle(previousHeading, heading) / dt, -120f, 120f), 1f - Mathf.Exp(-dt * 9f));
            previousHeading = heading;
            // The per-lane offset keeps neighbouring fish out of step. Out of water, the spine
            // lies straight.
            if (spine != null) spine.Pose(Time.time * 7.5f + data.GetInt(Lane) * 0.81f, turn, !fish.IsOutOfWater());
        }

        internal static void SpawnSchool(Vector3 point, int count)
        {
            var prefab = PelagicFishing.Ingredient("BA_SilverHerring").gameObject;
            var started = ZNet.instance.GetTime().Ticks;
            for (var lane = 0; lane < count; lane++)
            {
                var spawn = Target(point, 0f, lane);
                // Faces each fish toward where its lane will be 0.15 s later.
                var ahead = Target(point, 0.15f, lane) - spawn;
                var data = Object.Instantiate(prefab, spawn, Quaternion.LookRotation(ahead)).GetComponent<ZNetView>().GetZDO();
                data.Set(Origin, point); data.Set(StartKey, started); data.Set(Lane, lane); data.Persistent = false;
            }
        }
    }

    /// Valheim picks a fresh schooling target every few seconds, so adding a swim force to the visible
    /// part could only wiggle the school. Retune before that AI rolls the die, then let its stock
    /// momentum and turning model move the real RigidBody with the same rules as every other fish.
    [HarmonyLib.HarmonyPatch(typeof(Fish), nameof(Fish.CustomFixedUpdate))]
    internal static class SchoolSteering
    {
        private static void Prefix(Fish __instance)
        {
            if (__instance.m_name != "Silver herring" || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner() || __instance.m_waypointFF || __instance.IsHooked()
                || __instance.m_itemDrop.m_itemData.m_pickedUp) return;
            var data = __instance.m_nview.GetZDO();
            var started = data.GetLong(HerringSwimmer.StartKey);
            // Only fish stamped by SpawnSchool are steered.
            if (started == 0) return;
            var origin = data.GetVec3(HerringSwimmer.Origin, __instance.transform.position);
            var elapsed = (float)((ZNet.instance.GetTime().Ticks - started) / 1e7);
            // Network ticks give every owner the same elapsed time. Aiming 0.6 s ahead of the
            // lane's current spot keeps the fish chasing along the path.
            __instance.m_waypoint = HerringSwimmer.Target(origin, elapsed + 0.6f, data.GetInt(HerringSwimmer.Lane));
            __instance.m_haveWaypoint = true;
        }
    }
}
