using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 2 and 6: float alerts and herring schools, driven through the stand-in game.
public class JobFishingTests
{
    static Player Me => Player.m_localPlayer;
    static bool Drawn(string text) => GUI.drawn.Any(d => d.text == text);
    // Teleports the player far offshore (deep water beyond 6000 m, between the host's islands) and launches a Karve under them.
    static Ship AtSea()
    {
        Me.TeleportTo(new Vector3(800, 30.5f, 6000), Quaternion.identity, false); GameHost.RunSeconds(3);
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(800, 30, 6000), Quaternion.identity).GetComponent<Ship>();
        GameHost.RunFrames(2);
        return ship;
    }

    [Fact]
    public void BiteThenHookedFishDrawAlertsAndPlayClips()
    {
        Started.Run(_ =>
        {
            var ff = Object.Instantiate(ZNetScene.instance.GetPrefab("FishingFloat"), new Vector3(0, 30, 305), Quaternion.identity).GetComponent<FishingFloat>();
            ff.Setup(Me, Vector3.zero, 0f, null, null, null);
            var fish = Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), new Vector3(0, 29, 306), Quaternion.identity).GetComponent<Fish>();
            GameHost.RunFrames(1);
            ff.Nibble(fish, true);
            GameHost.RunFrames(1);
            Assert.True(Drawn("BITE!\nHook now"));
            var sources = BetterAngling.Plugin.Instance.GetComponents<AudioSource>();
            Assert.Contains(sources, s => s.oneShots.Any(o => o.clip.name == "Splash_Water_Small2"));
            Assert.True(ff.Pull());
            GameHost.RunFrames(1);
            Assert.True(Drawn("CALM\nReel in"));
            for (int i = 0; i < 900 && !fish.IsEscaping(); i++) GameHost.RunFrames(1);   // until the fish bolts
            GameHost.RunFrames(1);
            Assert.True(Drawn("STRUGGLING\nEase off the reel"));
            Assert.Contains(sources, s => s.isPlaying && s.clip.name == "Items_Bathtub_Bubbles_Loop");
        });
    }

    [Fact]
    public void HerringSchoolGathersNearCrewedBoatAtSea()
    {
        Started.Run(_ =>
        {
            foreach (string id in new[] { "BA_SilverHerring", "BA_BorealShark", "BA_OceanSwordfish", "BA_HerringChum", "BA_HeavySeaRod" })
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>());
            Ship ship = AtSea();
            GameHost.RunSeconds(65);
            Assert.Equal(12, Fish.Instances.OfType<Fish>().Count(f => f.m_name == "Silver herring" && Vector3.Distance(f.transform.position, ship.transform.position) < 40));
        });
    }
}
