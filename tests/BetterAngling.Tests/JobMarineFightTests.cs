using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 17 (marine encounters) past its entry: the fight with a squid that came for a crewed ship.
public class JobMarineFightTests
{
    const string SquidOnly = "[Colossal squid]\nBase spawn chance = 1\nMaximum spawn chance = 1\nFar ocean distance = 500\n[Giant sperm whales]\nBase spawn chance = 0\n";

    // A Karve with the local player on deck far out at sea; the server's 90 s rolls until a squid rises near it.
    static (Ship ship, MarineCreature squid) SquidNearShip()
    {
        Ship ship = JobMarineTests.Aboard(new Vector3(800f, 30f, 800f));
        for (int roll = 0; roll < 12 && !Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Any(); roll++) GameHost.RunSeconds(90f);
        return (ship, Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Single());
    }

    [Fact]
    public void HarpoonedSquidMustAskTheLineHolderBeforeDivingUnderTheShipAndAFedHolderPaysStaminaToHoldIt()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            player.UseItem(player.GetInventory(), player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_StuffedSquid"), 1), true); // 90 stamina of food
            (Ship ship, MarineCreature squid) = SquidNearShip();
            JobMarineTests.SailTo(ship, squid.transform.position + Vector3.right * 20f);
            // The harpoon's hit carries the game's Harpooned effect, held by the thrower.
            var hit = new HitData { m_point = squid.transform.position, m_statusEffectHash = "Harpooned".GetStableHashCode() };
            hit.m_damage.m_pierce = 10f; hit.SetAttacker(player);
            squid.Character.Damage(hit);
            float stamina = player.GetStamina();
            GameHost.RunSeconds(4f); // the squid jets off the hurt, then goes for the ship within 32 m
            Assert.Contains(MessageHud.s_log, m => m.Contains("SQUID SURGE! 75 stamina — you hold the line."));
            Assert.True(player.GetStamina() < stamina - 60f);
            Assert.DoesNotContain(MessageHud.s_log, m => m.Contains("A colossal squid dives beneath the boat"));
        }, SquidOnly);
    }

    [Fact]
    public void SquidStrikesACrewmanOverboard()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            MarineCreature squid = SquidNearShip().squid;
            // The sailor goes over the side and swims up to 8 m from the squid, at his swimming depth (water level 30).
            player.transform.position = new Vector3(squid.transform.position.x + 8f, 30f - player.m_swimDepth, squid.transform.position.z);
            float health = player.GetHealth();
            GameHost.RunSeconds(8f); // it turns on him, strikes with its clubs
            Assert.True(player.GetHealth() < health);
            Assert.Equal(squid.Character, player.m_lastHit.GetAttacker());
        }, SquidOnly);
    }
}
