using System.Linq;
using UnityEngine;
using Xunit;

// Jobs 2, 3, 6, 7 and 8: alerts, the heavy sea rod, herring schools and chum, driven through the stand-in game.
public class JobFishingTests
{
    static bool Drawn(string text) => GUI.drawn.Any(d => d.text == text);

    [Fact]
    public void BiteThenHookedFishDrawAlertsAndPlayClips()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            var ff = Object.Instantiate(ZNetScene.instance.GetPrefab("FishingFloat"), new Vector3(0, 30, 305), Quaternion.identity).GetComponent<FishingFloat>();
            ff.Setup(player, Vector3.zero, 0f, null, null, null);
            var fish = Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), new Vector3(0, 29, 306), Quaternion.identity).GetComponent<Fish>();
            GameHost.RunFrames(1);
            ff.Nibble(fish, true);
            GameHost.RunFrames(1);
            Assert.True(Drawn("BITE!\nHook now"));
            var sources = BetterAngling.Plugin.Instance.GetComponents<AudioSource>();
            Assert.Contains(sources, s => s.oneShots.Any(o => o.clip.name == "Splash_Water_Small2"));
            Assert.True(ff.Pull());
            fish.m_nextEscapeTime = 0f;   // the fish bolts at once
            GameHost.RunFrames(2);
            Assert.True(Drawn("STRUGGLING\nEase off the reel"));
            Assert.Contains(sources, s => s.isPlaying && s.clip.name == "Items_Bathtub_Bubbles_Loop");
        });
    }
}
