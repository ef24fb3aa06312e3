/*
 * Spawns a tagged test pod of three dolphins and twelve fish around a ship, and runs forced
 * fish-slap and breach demonstrations on request. It only runs on a server that passed the opt-in
 * flags. Prepare must run first: it stores the player, ship and logger, spawns the pod and writes
 * an instruction file. Controls then takes the key flags and the current ship. The ship, the pod
 * start time and the demonstrating flag are shared by the reset, the demos and the lane targets
 * that ReviewLane computes for each slot.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    public sealed class DolphinPlaytest : MonoBehaviour
    {
        internal const string Banner =
            "DOLPHIN PLAYTEST   F6 reset pod + fish | F7 fish-slap demo | F8 breach demo | F10 back aboard / repair";
        /// <summary>
        /// ZDO bool key stamped on every dolphin and fish this class spawns, so resets and Pod
        /// touch only fixture objects.
        /// </summary>
        private const string Tag = "BA_dolphin_playtest_fixture";
        private Player player;
        private Ship ship;
        private ManualLogSource log;
        private bool demonstrating;
        private double podStarted;

        /// <summary>
        /// Requires both the general interactive playtest flag and this dolphin-specific
        /// command-line argument.
        /// </summary>
        internal static bool Requested => InteractivePlaytest.Requested &&
            Environment.GetCommandLineArgs().Contains("-betterangling-dolphin-playtest");

        /// <summary>
        /// Re-searches the scene on each access and keeps only tagged dolphins that are owned
        /// locally and still alive.
        /// </summary>
        private DolphinCreature[] Pod => FindObjectsByType<DolphinCreature>(FindObjectsSortMode.None)
            .Where(d => d.Data != null && d.Data.GetBool(Tag) && d.View.IsOwner() && !d.Character.IsDead()).ToArray();

        internal void Prepare(Player user, Ship boat, string root, ManualLogSource logger)
        {
            // Throws unless the run opted in and this peer is the server, so the fixture is never
            // spawned on a client.
            if (!Requested || ZNet.instance == null || !ZNet.instance.IsServer())
                throw new InvalidOperationException("Dolphin playtest opt-in missing.");
            player = user; ship = boat; log = logger; ResetPod();
            File.WriteAllText(Path.Combine(root, "dolphin-playtest.txt"),
                "Three dolphins and twelve fish beside a fitted longship.\n" + Banner +
                "\nF7 is a forced one-off demonstration; normal play remains 5% with its cooldown.\n" +
                "Player god mode is on. Hit a dolphin to test escape; F6 supplies a fresh pod.\n");
        }
        private void Say(string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
        internal void Controls(bool reset, bool slap, bool breach, Ship currentShip)
        {
            if (currentShip != null) ship = currentShip;
            // Stops any running fish demo before respawning, and clears the flag directly so F7 is
            // accepted again afterwards.
            if (reset) { StopAllCoroutines(); demonstrating = false; ResetPod(); }
            // F7 is ignored while a fish demo is already running.
            if (slap && !demonstrating) StartCoroutine(FishDemo());
            if (breach) BreachDemo();
        }
        private void ResetPod()
        {
            // Without a ship nothing is removed or spawned, and podStarted keeps its old value.
            if (ship == null) { Say("Press F10 to return to a boat first."); return; }
            // Restarts the lane phase clock used by ReviewLane, so each slot begins again at phase
            // slot × 2.25.
            podStarted = Time.timeAsDouble;
            foreach (DolphinCreature old in FindObjectsByType<DolphinCreature>(FindObjectsSortMode.None))
                if (old.Data != null && old.Data.GetBool(Tag) && old.View.IsOwner()) old.View.Destroy();
            // Fish that are hooked or have a float attached survive the reset, so a catch in
            // progress is not removed.
            foreach (Fish fish in Fish.Instances.OfType<Fish>().ToArray())
                if (fish.m_nview != null && fish.m_nview.IsValid() && fish.m_nview.IsOwner() &&
                    fish.m_nview.GetZDO().GetBool(Tag) && !fish.IsHooked() && FishingFloat.FindFloat(fish) == null)
                    fish.m_nview.Destroy();
            // The dolphins alternate sides and step back: i=0 goes 14 right and 6 forward, i=1 17
            // left and 14 forward, i=2 20 right and 22 forward, each 0.8 below the surface.
            for (int i = 0; i < 3; i++)
            {
                float side = i % 2 == 0 ? 1f : -1f;
                Vector3 position = ship.transform.position + ship.transform.right * (side * (14 + i * 3)) + ship.transform.forward * (6 + i * 8);
                position.y = DolphinCreature.Water(position) - 0.8f;
                GameObject go = Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_Dolphin"), position,
                    Quaternion.LookRotation(ship.transform.forward));
                DolphinCreature dolphin = go.GetComponent<DolphinCreature>();
                dolphin.Review = this;
                dolphin.Data.Set(Tag, true);
                dolphin.Data.Set("BA_dolphin_lane", i);
                // First jumps are staggered at 3, 7 and 11 s and first fish plays at 10, 13 and 16
                // s of network time, stored as ticks.
                dolphin.Data.Set("BA_dolphin_nextJump",
                    (ZNet.instance.GetTime() + TimeSpan.FromSeconds(3 + i * 4)).Ticks);
                dolphin.Data.Set("BA_dolphin_nextFish",
                    (ZNet.instance.GetTime() + TimeSpan.FromSeconds(10 + i * 3)).Ticks);
            }
            for (int i = 0; i < 12; i++)
            {
                // Twelve fish sit 30° apart on an ellipse centred 12 ahead of the ship; for
                // example i=3 gives angle π/2, so cos 0 and sin 1 put it 30 straight ahead.
                float angle = i * Mathf.PI * 2f / 12f;
                Vector3 position = ship.transform.position + ship.transform.right * (Mathf.Cos(angle) * 20f) +
                    ship.transform.forward * (12f + Mathf.Sin(angle) * 18f);
                position.y = DolphinCreature.Water(position) - UnityEngine.Random.Range(0.7f, 1.6f);
                Fish fish = Instantiate(PrefabManager.Instance.GetPrefab("Fish1"), position, Quaternion.Euler(0f, i * 30f, 0f)).GetComponent<Fish>();
                fish.m_nview.GetZDO().Set(Tag, true);
                fish.m_minDepth = 0.6f; fish.m_maxDepth = 1.8f; fish.m_swimRange = 10f;
            }
            log.LogInfo("[DOLPHIN PLAYTEST] Three owned dolphins and twelve native fish spawned around the longship.");
            Say("Three dolphins nearby. Watch both sides of the bow. F7 demonstrates the fish slap.");
        }
        internal Ship ReviewLane(int slot, out Vector3 target)
        {
            target = Vector3.zero;
            if (ship == null) return null;
            // The phase advances 0.64 rad per second. For slot 0 at the start, cos is 1 and sin is
            // 0, so the target is 11 right and 5 ahead. Over time it swings between 11 and 23 to
            // the side and from 9 behind to 19 ahead.
            float phase = (float)((Time.timeAsDouble - podStarted) * 0.64 + slot * 2.25), side = slot % 2 == 0 ? 1f : -1f;
            // Flattening the forward vector keeps ship pitch and roll from tilting the target. The
            // cross product gives the horizontal right-hand direction.
            Vector3 forward = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            Vector3 lateral = Vector3.Cross(Vector3.up, forward);
            target = ship.transform.position + lateral * (side * (17 + slot * 2 - 6f * Mathf.Cos(phase))) +
                forward * (5f + 14f * Mathf.Sin(phase));
            return ship;
        }
        private IEnumerator FishDemo()
        {
            if (ship == null) { Say("Press F10 to return to a boat first."); yield break; }
            // Picks the pod dolphin nearest the ship. If none is left, the pod is respawned and
            // the first new dolphin is used.
            DolphinCreature dolphin = Pod.OrderBy(d => Vector3.Distance(d.transform.position, ship.transform.position)).FirstOrDefault();
            if (dolphin == null) { ResetPod(); dolphin = Pod.FirstOrDefault(); }
            if (dolphin == null) yield break;
            demonstrating = true;
            // AuditHold stays true while the dolphin is placed by hand. It is cleared before
            // planning, and again in finally.
            dolphin.AuditHold = true;
            try
            {
                Vector3 point = ship.transform.position + ship.transform.right * 11f + ship.transform.forward * 2f;
                point.y = DolphinCreature.Water(point) - 0.8f;
                Vector3 heading = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
                dolphin.transform.SetPositionAndRotation(point, Quaternion.LookRotation(heading));
                dolphin.Character.m_body.position = point; dolphin.Character.m_body.rotation = dolphin.transform.rotation;
                dolphin.Character.m_body.linearVelocity = Vector3.zero;
                // Zeroes the flee, breach and slap values and the chosen fish, and sets the next
                // jump 12 s ahead.
                foreach (string key in new[] { "BA_dolphin_flee", "BA_dolphin_breach", "BA_dolphin_slap" })
                    dolphin.Data.Set(key, 0L);
                dolphin.Data.Set("BA_dolphin_fish", ZDOID.None);
                dolphin.Data.Set("BA_dolphin_nextJump", (ZNet.instance.GetTime() + TimeSpan.FromSeconds(12)).Ticks);
                // The demo fish is placed 1.9 behind the dolphin, facing the same way. Its speed
                // is saved so it can be restored, then speed, jump chance and avoid range are
                // zeroed to hold it in place.
                Fish fish = Instantiate(PrefabManager.Instance.GetPrefab("Fish1"), point - heading * 1.9f,
                    Quaternion.LookRotation(heading)).GetComponent<Fish>();
                fish.m_nview.GetZDO().Set(Tag, true);
                float swimSpeed = fish.m_speed;
                fish.m_speed = 0f; fish.m_jumpChance = 0f; fish.m_avoidRange = 0f;
                Say("Fish-slap demo: look over the right-hand rail.");
                yield return new WaitForSeconds(1.5f);
                // Either object may have been destroyed during the wait; Unity's null check
                // catches that.
                if (dolphin == null || fish == null) yield break;
                // Both objects are snapped to the water height again, since the surface may have
                // moved during the wait.
                point.y = DolphinCreature.Water(point) - 0.8f; dolphin.transform.position = point;
                dolphin.Character.m_body.position = point;
                Vector3 fishPosition = point - heading * 1.9f;
                fishPosition.y = DolphinCreature.Water(fishPosition) - 0.8f;
                fish.transform.position = fishPosition;
                fish.m_body.position = fishPosition; fish.m_body.linearVelocity = Vector3.zero;
                // Gives the fish a fixed waypoint 10 ahead along the heading. SyncTransforms
                // pushes the moved transforms into physics before planning.
                fish.m_waypoint = fishPosition + heading * 10f; fish.m_haveWaypoint = true;
                fish.m_swimTimer = 99f; Physics.SyncTransforms();
                // The next-fish time is zeroed so TryPlanPlay(0) is not held back by the scheduled
                // delay.
                dolphin.Data.Set("BA_dolphin_nextFish", 0L);
                bool scheduled = dolphin.TryPlanPlay(0);
                dolphin.AuditHold = false;
                log.LogInfo($"[DOLPHIN PLAYTEST DEMO] Fish slap scheduled={scheduled}; normal probability unchanged.");
                if (!scheduled) { Say("The fish moved out of reach. Press F7 to set up another attempt."); yield break; }
                Fish target = ZNetScene.instance.FindInstance(dolphin.Data.GetZDOID("BA_dolphin_fish"))?.GetComponent<Fish>();
                yield return new WaitForSeconds(2f);
                // Counts the slap as successful only if, 2 s later, the fish the dolphin chose has
                // a fishCooldown value later than DolphinCreature.Now.
                bool slapped = target != null && target.m_nview.IsValid() &&
                    target.m_nview.GetZDO().GetLong("BA_dolphin_fishCooldown") > DolphinCreature.Now;
                log.LogInfo($"[DOLPHIN PLAYTEST DEMO] Existing fish launched={slapped}");
                Say(slapped ? "Fish flick! F7 repeats the demo; F6 resets the whole pod." :
                    "The fish escaped the flick. Press F7 to try again.");
                fish.m_speed = swimSpeed;
            }
            finally
            {
                // Runs on every exit path, so an early yield break still releases the dolphin and
                // re-enables F7.
                if (dolphin != null) dolphin.AuditHold = false;
                demonstrating = false;
            }
        }
        private void BreachDemo()
        {
            int activated = 0;
            // Tries a breach on every live pod dolphin and counts those whose BeginBreach returned
            // true.
            foreach (DolphinCreature dolphin in Pod) if (dolphin.BeginBreach()) activated++;
            Say(activated > 0 ? "Watch the dolphins breach!" :
                "No clear jump lane right now. Let them turn, then try F8 again.");
            log.LogInfo($"[DOLPHIN PLAYTEST DEMO] Clear-lane breaches={activated}");
        }
    }
}
