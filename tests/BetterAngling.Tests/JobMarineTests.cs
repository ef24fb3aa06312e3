using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 17-19 and 26 (marine encounters, dolphins, orcas, combat tweaks), driven in the started game.
public class JobMarineTests
{
    // A Karve with the local player on its deck at `at`, far out at sea (the ship is found again after the area loads there).
    internal static Ship Aboard(Vector3 at)
    {
        Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity);
        Player.m_localPlayer.transform.position = at + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return Ship.s_currentShips.Single();
    }
    // Sailing stands in for the plain physics, which keeps velocities but moves nothing: the crewed ship is set down beside `point`.
    internal static void SailTo(Ship ship, Vector3 point)
    {
        Vector3 offset = Player.m_localPlayer.transform.position - ship.transform.position;
        ship.transform.position = new Vector3(point.x, ship.transform.position.y, point.z);
        Player.m_localPlayer.transform.position = ship.transform.position + offset;
    }

    [Fact]
    public void MarineEncounterRollSpawnsSquidNearCrewedShipWhichWarnsAndItsKillIsJournalled()
    {
        Started.Run(_ =>
        {
            Assert.True(MarineEncounters.Instance.ValidateRegistered());
            Player player = Player.m_localPlayer;
            Ship ship = Aboard(new Vector3(800f, 30f, 800f));
            // The server's wildlife roll, every 90 s, picks squid 45% of the time (whales are configured never to come).
            for (int roll = 0; roll < 12 && !Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Any(); roll++) GameHost.RunSeconds(90f);
            MarineCreature squid = Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Single();
            Assert.Equal(MarineKind.Squid, squid.Kind);
            Assert.InRange(Vector3.Distance(squid.transform.position, ship.transform.position), 75f, 85f);
            SailTo(ship, squid.transform.position + Vector3.right * 25f);
            GameHost.RunSeconds(2f);
            Assert.Contains(MessageHud.s_log, m => m.Contains("A colossal squid dives beneath the boat"));
            var hit = new HitData { m_point = squid.transform.position };
            hit.m_damage.m_pierce = 5000f; hit.SetAttacker(player);
            squid.Character.Damage(hit);
            GameHost.RunSeconds(4f); // the squid's death spin
            Assert.True(squid == null);
            Assert.Contains("Hunt", CatchJournal.Read(player).Entries[MarineEncounters.Squid].Methods);
            Assert.True(player.GetSkillLevel(Skills.SkillType.Fishing) > 0f);
        }, "[Colossal squid]\nBase spawn chance = 1\nMaximum spawn chance = 1\nFar ocean distance = 500\n[Giant sperm whales]\nBase spawn chance = 0\n");
    }
}
