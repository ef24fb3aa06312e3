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
    public void OrcaPodInDeepNorthWaterClosesOnASealAndBitesItThroughTheAttackLease()
    {
        Started.Run(_ =>
        {
            Vector3 at = new Vector3(0f, 30f, 8800f); // open water past z 8000: the stand-in world's Deep North
            JobMarineTests.Aboard(at); // the crew on deck keeps this water in the active area; a seal swims 15 m off the beam
            Character seal = Object.Instantiate(ZNetScene.instance.GetPrefab("Seal"), at + new Vector3(15f, -2f, 0f), Quaternion.identity).GetComponent<Character>();
            // The server's roll (12% every 240 s, too slow to wait for here) spawns through SpawnPod, 120-179 m from a player in deep water;
            // this pod starts 60 m astern, and its members close on the seal by themselves until one is granted the lease and bites.
            OrcaCreature[] pod = OrcaWildlife.SpawnPod(at + new Vector3(0f, 0f, -60f), 3, 1);
            for (int i = 0; i < 60 && !pod.Any(o => o.Hits > 0); i++) GameHost.RunSeconds(0.5f);
            OrcaCreature biter = pod.Single(o => o.Hits > 0);
            ZDO podData = biter.Pod;
            Assert.Equal(biter.Data.m_uid, podData.GetZDOID("BA_orca_lease"));
            Assert.Equal(Id(seal), podData.GetZDOID("BA_orca_leaseTarget"));
            Assert.Equal(1, biter.Hits);
            Assert.True(seal.GetHealth() < seal.GetMaxHealth());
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
            OrcaCreature[] pod = OrcaWildlife.SpawnPod(at + new Vector3(6f, 0f, -20f), 2, 1);
            ZDO podData = pod[0].Pod;
            // The members close on the crewed ship by themselves until one of them is granted the lease for its bite.
            for (int frame = 0; frame < 300 && !pod.Any(o => o.HasLease); frame++) GameHost.RunFrames(1);
            OrcaCreature holder = pod.Single(o => o.HasLease), other = pod.Single(o => !o.HasLease);
            void Ask() { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), OrcaWildlife.LeaseRpc, other.Data.m_uid, Id(ship), (int)OrcaAttack.Bite); GameHost.RunFrames(1); }
            GameHost.RunSeconds(1f); // past the other member's staggered first attack (2 s after the spawn)
            Ask();
            Assert.Equal(holder.Data.m_uid, podData.GetZDOID("BA_orca_lease"));
            // Once the holder's turn has run out, the same request is granted.
            while (OrcaCreature.Stamp < podData.GetLong("BA_orca_leaseUntil", 0)) GameHost.RunFrames(1);
            Ask();
            Assert.Equal(other.Data.m_uid, podData.GetZDOID("BA_orca_lease"));
        }, NoSquidOrWhales);
    }
}
