using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 18 (dolphins), driven in the started game.
public class JobDolphinTests
{
    [Fact]
    public void DolphinSpawnsNearACrewedShipEscortsItUnderSailBreachesAndFleesWhenHurtHarmlessly()
    {
        Started.Run(_ =>
        {
            Vector3 sea = new Vector3(800f, 29f, 800f); // a crewed Karve floats 1 m deep
            Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), sea, Quaternion.identity);
            Player player = Player.m_localPlayer;
            player.transform.position = sea + Vector3.up * 1.3f;
            GameHost.RunSeconds(1f);
            Ship ship = Ship.s_currentShips.Single(); // found again once the area has loaded there
            // The server's roll (5% every 180 s, too rare to wait for here) spawns through SpawnAt, 100-150 m from a crewed ship.
            DolphinCreature dolphin = DolphinWildlife.SpawnAt(sea + new Vector3(90f, 0f, 80f));
            // Under sail at 5 m/s, toward the dolphin and then round it 60 m out. The plain physics keeps velocities but moves
            // nothing, so each frame moves the ship and its crew as sailing would.
            for (int frame = 0; frame < 70 * 30; frame++)
            {
                Vector3 to = dolphin.transform.position - ship.transform.position; to.y = 0f;
                Vector3 heading = to.magnitude > 60f ? to.normalized : Vector3.Cross(Vector3.up, to).normalized, step = heading * 5f * GameHost.FrameTime;
                ship.transform.rotation = Quaternion.LookRotation(heading);
                ship.m_body.linearVelocity = heading * 5f;
                ship.transform.position += step; player.transform.position += step;
                GameHost.RunFrames(1);
            }
            Assert.True(ship.IsPlayerInBoat(player));
            Assert.Same(ship, dolphin.EscortBoat);
            Assert.InRange(Vector3.Distance(dolphin.Destination, ship.transform.position), 10f, 30f);
            Assert.NotEqual(0L, dolphin.Data.GetLong(DolphinCreature.BreachKey));
            // Harmless: its hits do nothing. Hurt by the player, it leaves the boat and flees away from him.
            float health = player.GetHealth();
            var bite = new HitData { m_point = player.transform.position }; bite.m_damage.m_slash = 50f; bite.SetAttacker(dolphin.Character);
            player.Damage(bite);
            var hit = new HitData { m_point = dolphin.transform.position }; hit.m_damage.m_pierce = 10f; hit.SetAttacker(player);
            dolphin.Character.Damage(hit);
            GameHost.RunSeconds(1f);
            Assert.Equal(health, player.GetHealth());
            Assert.True(dolphin.Fleeing);
            Assert.Null(dolphin.EscortBoat);
            Assert.True(Vector3.Distance(dolphin.Destination, player.transform.position) > Vector3.Distance(dolphin.transform.position, player.transform.position) + 30f);
        });
    }
}
