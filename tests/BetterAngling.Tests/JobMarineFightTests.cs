using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 17 (marine encounters) past its entry: the fight with a squid that came for a crewed ship.
public class JobMarineFightTests
{
    const string SquidOnly = "[Colossal squid]\nBase spawn chance = 1\nMaximum spawn chance = 1\nFar ocean distance = 500\n[Giant sperm whales]\nBase spawn chance = 0\n";

    [Fact]
    public void HarpoonedSquidMustAskTheLineHolderBeforeDivingUnderTheShipAndAFedHolderPaysStaminaToHoldIt()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            player.UseItem(player.GetInventory(), player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_StuffedSquid"), 1), true); // 90 stamina of food
            Ship ship = JobMarineTests.Aboard(new Vector3(800f, 30f, 800f));
            JobMarineTests.Rises();
            MarineCreature squid = JobMarineTests.DivesUnder(ship);
            // The harpoon is thrown as the diving squid comes within its 30 m reach on the way under the keel; its hit carries the
            // game's Harpooned effect, held by the thrower.
            for (int frame = 0; frame < 900 && Vector3.Distance(player.transform.position, squid.transform.position) > 28f; frame++) GameHost.RunFrames(1);
            var hit = new HitData { m_point = squid.transform.position, m_statusEffectHash = "Harpooned".GetStableHashCode() };
            hit.m_damage.m_pierce = 10f; hit.SetAttacker(player);
            Vector3 side = squid.transform.position - ship.transform.position; side.y = 0f;
            squid.Character.Damage(hit);
            float stamina = player.GetStamina();
            GameHost.RunSeconds(2f); // on its next step it asks the holder, whose machine pays
            Assert.Contains(MessageHud.s_log, m => m.Contains("SQUID SURGE! 75 stamina — you hold the line."));
            Assert.True(player.GetStamina() < stamina - 60f);
            GameHost.RunSeconds(4f); // held on the line, it stays on its side of the boat instead of coming up on the far side
            Vector3 held = squid.transform.position - ship.transform.position; held.y = 0f;
            Assert.True(Vector3.Dot(held, side) > 0f);
        }, SquidOnly);
    }

    [Fact]
    public void SquidStrikesACrewmanOverboard()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            JobMarineTests.Aboard(new Vector3(800f, 30f, 800f));
            MarineCreature squid = JobMarineTests.Rises();
            // The sailor steps over the side and swims out toward it until he is 20 m off (it takes swimmers within 30 m for prey).
            for (int frame = 0; frame < 3600 && Vector3.Distance(player.transform.position, squid.transform.position) > 20f; frame++)
            {
                Vector3 toward = squid.transform.position - player.transform.position; toward.y = 0f;
                player.SetLookDir(toward);
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                GameHost.RunFrames(1);
            }
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Assert.True(player.IsSwimming());
            float health = player.GetHealth();
            GameHost.RunSeconds(8f); // it turns on him, strikes with its clubs
            Assert.True(player.GetHealth() < health);
            Assert.Equal(squid.Character, player.m_lastHit.GetAttacker());
        }, SquidOnly);
    }
}
