using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 17-19 and 26 (marine encounters, dolphins, orcas, combat tweaks), driven in the started game.
public class JobMarineTests
{
    internal const string Dives = "A colossal squid dives beneath the boat";

    // A Karve with the local player on its deck at `at`, far out at sea (the ship is found again after the area loads there).
    internal static Ship Aboard(Vector3 at)
    {
        Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity);
        Player.m_localPlayer.transform.position = at + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return Ship.s_currentShips.Single();
    }
    // The server's wildlife roll, every 90 s, until a creature rises near the crewed ship.
    internal static MarineCreature Rises()
    {
        for (int roll = 0; roll < 12 && !Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Any(); roll++) GameHost.RunSeconds(90f);
        return Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Single();
    }
    // Squid roam where they rose; the first to come within 32 m of the crewed ship dives under it (that squid is returned).
    internal static MarineCreature DivesUnder(Ship ship)
    {
        for (int second = 0; second < 1200 && !MessageHud.s_log.Any(m => m.Contains(Dives)); second++) GameHost.RunSeconds(1f);
        Assert.Contains(MessageHud.s_log, m => m.Contains(Dives));
        return Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).OrderBy(c => Vector3.Distance(c.transform.position, ship.transform.position)).First();
    }

    [Fact]
    public void MarineEncounterRollSpawnsSquidNearCrewedShipWhichWarnsAndItsKillIsJournalled()
    {
        Started.Run(_ =>
        {
            Assert.True(MarineEncounters.Instance.ValidateRegistered());
            Player player = Player.m_localPlayer;
            Ship ship = Aboard(new Vector3(800f, 30f, 800f));
            WearNTear hull = ship.GetComponent<WearNTear>();
            // The roll picks squid 45% of the time (whales are configured never to come); it rises 80 m out.
            MarineCreature risen = Rises();
            Assert.Equal(MarineKind.Squid, risen.Kind);
            Assert.InRange(Vector3.Distance(risen.transform.position, ship.transform.position), 75f, 85f);
            MarineCreature squid = DivesUnder(ship);
            float health = hull.GetHealth();
            GameHost.RunSeconds(30f); // it crosses under the keel, rises on the far side and strikes the hull with its clubs
            Assert.True(hull.GetHealth() < health);
            var hit = new HitData { m_point = squid.transform.position };
            hit.m_damage.m_pierce = 5000f; hit.SetAttacker(player);
            squid.Character.Damage(hit);
            GameHost.RunSeconds(4f); // the squid's death spin
            Assert.True(squid == null);
            Assert.Contains("Hunt", CatchJournal.Read(player).Entries[MarineEncounters.Squid].Methods);
            Assert.True(player.GetSkillLevel(Skills.SkillType.Fishing) > 0f);
        }, "[Colossal squid]\nBase spawn chance = 1\nMaximum spawn chance = 1\nFar ocean distance = 500\n[Giant sperm whales]\nBase spawn chance = 0\n");
    }

    [Fact]
    public void WhaleStruckFromTheDeckRamsTheShip()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            Ship ship = Aboard(new Vector3(800f, 30f, 800f));
            WearNTear hull = ship.GetComponent<WearNTear>();
            MarineCreature whale = Rises(); // the roll picks whales 55% of the time (squid are configured never to come)
            Assert.Equal(MarineKind.Whale, whale.Kind);
            // Its head and body are one closed skin: every edge is shared by exactly two triangles (the crown closes the forehead).
            Mesh skin = whale.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Massive wrinkled head and body").sharedMesh;
            Vector3[] at = skin.vertices; int[] corners = skin.triangles;
            var edges = Enumerable.Range(0, corners.Length).Select(i => new[] { at[corners[i]], at[corners[i - i % 3 + (i + 1) % 3]] }.Select(v => (Mathf.Round(v.x * 1e3f), Mathf.Round(v.y * 1e3f), Mathf.Round(v.z * 1e3f))).OrderBy(v => v).ToArray());
            Assert.All(edges.Where(e => e[0] != e[1]).GroupBy(e => (e[0], e[1])), g => Assert.Equal(2, g.Count()));
            // A hit from the deck provokes it against the boat its attacker stands in.
            var hit = new HitData { m_point = whale.transform.position };
            hit.m_damage.m_pierce = 10f; hit.SetAttacker(player);
            whale.Character.Damage(hit);
            float health = hull.GetHealth();
            // It swims in to 22 m, lines up, lowers its head and charges into the hull.
            for (int t = 0; t < 60 && hull.GetHealth() == health; t++) GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, m => m.Contains("SPERM WHALE — head down, charge incoming!"));
            Assert.True(hull.GetHealth() < health);
        }, "[Colossal squid]\nBase spawn chance = 0\n[Giant sperm whales]\nBase spawn chance = 1\nMaximum spawn chance = 1\n");
    }
}
