using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 21-25, the deeper steps: the Pequod's bench in the arena, the White Whale boarded to his death, the hunt
// story voyage, the hull HUD.
public class JobHuntDeepTests
{
    static ItemDrop.ItemData Give(string name, int amount = 1) => Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);

    // A Pequod 700 m out at sea with the local player aboard.
    static Ship Pequod()
    {
        Player player = Player.m_localPlayer;
        player.transform.position = new Vector3(0, 32, 700);
        GameHost.RunSeconds(1f);
        Ship pequod = Object.Instantiate(ZNetScene.instance.GetPrefab("BA_Pequod"), new Vector3(0, 30, 700), Quaternion.identity).GetComponent<Ship>();
        player.transform.position = pequod.transform.position + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return pequod;
    }

    [Fact]
    public void PequodWorkbenchIsInstalledAndPatchesTheHullInTheArena()
    {
        Started.Run(folder =>
        {
            Player player = Player.m_localPlayer;
            Ship pequod = Pequod();
            PequodWorkbench bench = pequod.GetComponentInChildren<PequodWorkbench>();
            Give("Wood", 10);
            player.transform.position = bench.transform.position + Vector3.forward;
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.True(bench.Installed);
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            ZDO boat = pequod.GetComponent<ZNetView>().GetZDO();
            Assert.NotNull(EternalHunt.Instance.BeginPequod(EternalHunt.Instance.CrewAt(boat.m_uid), boat));
            GameHost.RunSeconds(12f);
            Assert.Equal("arena", EternalHunt.Instance.Recovery.Stage);
            WearNTear hull = pequod.GetComponent<WearNTear>();
            hull.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = hull.m_health * 0.5f } });
            player.EquipItem(Give("Hammer"));
            player.transform.position = bench.transform.position + Vector3.forward;
            MessageHud.s_log.Clear();
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("You patched the Pequod's hull."));
            Assert.Equal(hull.m_health * 0.7f, hull.GetHealth(), 1);
        });
    }
}
