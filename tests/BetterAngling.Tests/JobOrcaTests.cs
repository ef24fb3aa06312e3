using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 19 (orca pods in Deep North water hunt seals, swimmers and ships through the attack lease RPC), driven in the started game.
public class JobOrcaTests
{
    const string NoSquidOrWhales = "[Colossal squid]\nBase spawn chance = 0\n[Giant sperm whales]\nBase spawn chance = 0\n";
    static ZDOID Id(Component c) => c.GetComponent<ZNetView>().GetZDO().m_uid;

    [Fact]
    public void CrewedShipInDeepNorthWaterDrawsAnOrcaPodThatBitesItThroughTheAttackLease()
    {
        Started.Run(_ =>
        {
            Ship ship = JobMarineTests.Aboard(new Vector3(0f, 30f, 8800f)); // open water past z 8000: the stand-in world's Deep North
            // The server's orca roll, every 240 s, brings a pod of two or three 12% of the time, 120-179 m from the crew.
            for (int roll = 0; roll < 40 && !Object.FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).Any(); roll++) GameHost.RunSeconds(240f);
            OrcaCreature[] pod = Object.FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None);
            Assert.InRange(pod.Length, 2, 3);
            Assert.All(pod, o => Assert.InRange(OrcaCreature.Distance(o.Data.GetVec3("BA_orca_home", Vector3.zero), ship.transform.position), 120f, 180f));
            OrcaCreature lead = pod.Single(o => o.Data.GetInt("BA_orca_slot", -1) == 0);
            // Sailing stands in for the plain physics, which moves nothing: the crewed ship comes up 7 m ahead of the lead orca.
            Vector3 offset = Player.m_localPlayer.transform.position - ship.transform.position;
            ship.transform.position = new Vector3(lead.transform.position.x, ship.transform.position.y, lead.transform.position.z) + Vector3.ProjectOnPlane(lead.transform.forward, Vector3.up).normalized * 7f;
            Player.m_localPlayer.transform.position = ship.transform.position + offset;
            GameHost.RunSeconds(3f);
            ZDO podData = lead.Pod;
            Assert.Equal(lead.Data.m_uid, podData.GetZDOID("BA_orca_lease"));
            Assert.Equal(Id(ship), podData.GetZDOID("BA_orca_leaseTarget"));
            Assert.Equal(1, lead.Hits);
            Assert.True(ship.GetComponent<WearNTear>().GetHealthPercentage() < 1f);
        }, NoSquidOrWhales);
    }

    // The server grants one attack turn per pod: while one member holds the lease, another member's request is refused.
    [Fact]
    public void PodGrantsOneAttackLeaseAtATime()
    {
        Started.Run(_ =>
        {
            Vector3 at = new Vector3(0f, 30f, 8800f);
            Ship ship = JobMarineTests.Aboard(at);
            OrcaCreature[] pod = OrcaWildlife.SpawnPod(at + new Vector3(6f, 0f, -20f), 2, 1); // 20 and 29.5 m off: too far to bite
            GameHost.RunSeconds(2.5f); // past both members' staggered first attack (1 s and 2 s)
            foreach (OrcaCreature orca in pod.Reverse())
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), OrcaWildlife.LeaseRpc, orca.Data.m_uid, Id(ship), (int)OrcaAttack.Bite);
            GameHost.RunFrames(1);
            Assert.Equal(pod[1].Data.m_uid, pod[0].Pod.GetZDOID("BA_orca_lease"));
        }, NoSquidOrWhales);
    }
}
