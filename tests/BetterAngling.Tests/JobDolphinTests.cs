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
            Ship ship = JobMarineTests.Aboard(new Vector3(800f, 30f, 800f));
            Player player = Player.m_localPlayer;
            // At the helm: the sail set to Full (Stop, Slow, Half, Full); a ship under full sail for a minute draws dolphins.
            for (int i = 0; i < 3; i++) ship.Forward();
            GameHost.RunSeconds(70f);
            // The server's roll (5% every 180 s, too rare to wait for here) spawns through SpawnAt, 100-150 m from a crewed ship.
            DolphinCreature dolphin = DolphinWildlife.SpawnAt(ship.transform.position + new Vector3(60f, -1f, 80f));
            GameHost.RunSeconds(40f);
            Assert.True(ship.GetSpeed() > 3f);
            Assert.InRange(Vector3.Distance(dolphin.transform.position, ship.transform.position), 5f, 35f);   // it keeps pace beside the bow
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
            float near = Vector3.Distance(dolphin.transform.position, player.transform.position);
            GameHost.RunSeconds(3f);
            Assert.True(Vector3.Distance(dolphin.transform.position, player.transform.position) > near + 15f);
        });
    }
}
