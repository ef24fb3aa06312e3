using System;
using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
public class ProbeHunt
{
    readonly ITestOutputHelper o; public ProbeHunt(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Probe()
    {
        Started.Run(folder =>
        {
            GameHost.RunSeconds(2f);
            o.WriteLine("inst " + (IshmaelQuest.Instance != null) + " fields " + string.Join(",", typeof(IshmaelQuest).GetFields(System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Select(f => f.Name)));
            bool ok = IshmaelQuest.Site(out Vector3 site, out Quaternion rot);
            o.WriteLine($"site {ok} {site}");
            Player.m_localPlayer.TeleportTo(site + new Vector3(0, 0, 3), Quaternion.identity, true);
            for (int i = 0; i < 8; i++) { GameHost.RunSeconds(2f); o.WriteLine($"t {Time.time} loaded {ZoneSystem.instance.IsZoneLoaded(site)} ref {ZNet.instance.GetReferencePosition()} built {ZoneSystem.instance.GetGlobalKey("ba_ishmael_built")} ns {(IshmaelQuest.Instance==null?"-":"")}{typeof(IshmaelQuest).GetField("nearSince", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(IshmaelQuest.Instance!)} nc {typeof(IshmaelQuest).GetField("nextCheck", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(IshmaelQuest.Instance!)} pos {Player.m_localPlayer?.transform.position} inst {IshmaelQuest.Instance != null}"); }
            o.WriteLine("built " + ZoneSystem.instance.GetGlobalKey("ba_ishmael_built") + " record " + (IshmaelQuest.Record != null));
            var shack = UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None);
            o.WriteLine("shacks " + shack.Length + " resident " + (shack.FirstOrDefault()?.Resident != null));
        });
    }
}
