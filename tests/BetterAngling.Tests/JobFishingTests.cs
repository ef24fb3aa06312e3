using System.Linq;
using BetterAngling;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Jobs 2, 3, 6, 7 and 8: float alerts, the heavy sea rod and its HUD, herring schools and chum, driven through the stand-in game.
public class JobFishingTests
{
    static Player Me => Player.m_localPlayer;
    static bool Drawn(string text) => GUI.drawn.Any(d => d.text == text);
    static bool Said(string text) => MessageHud.s_log.Any(m => m.Contains(text));
    static ItemDrop.ItemData Give(string name, int amount = 1)
    {
        var item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = amount;
        Me.GetInventory().AddItem(item);
        return Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == name);
    }
    // Teleports the player far offshore (deep water beyond 6000 m, between the host's islands), launches a Karve there and steps aboard;
    // a seed of 1 makes the first wild fin a shark about 35 s later.
    static Ship AtSea(int? seed = null)
    {
        MessageHud.s_log.Clear(); if (seed != null) Random.InitState(seed.Value);
        Me.TeleportTo(new Vector3(800, 30.5f, 6000), Quaternion.identity, false); GameHost.RunSeconds(3);
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(800, 30, 6000), Quaternion.identity).GetComponent<Ship>();
        Me.transform.position = ship.transform.position + Vector3.up * 1.3f;   // on its deck
        GameHost.RunFrames(2);
        return ship;
    }
    // Waits (up to 10 game minutes) for a wild shark or swordfish fin near the boat.
    static ChummedShark Fin(string species = null)
    {
        for (int i = 0; i < 600; i++, GameHost.RunSeconds(1))
            foreach (var fin in Object.FindObjectsByType<ChummedShark>(FindObjectsSortMode.None)) if (species == null || fin.Species == species) return fin;
        return null;
    }
    // Fits the bow holder (F9 with the kit) and seats the heavy rod on it, looking at the holder.
    static (HeavySeaFishing rod, GameObject holder) Rod(Ship ship)
    {
        Give("BA_HarpoonHolderKit"); Input.Press(KeyCode.F9); GameHost.RunFrames(2);
        GameObject holder = ship.transform.Find("BA_HarpoonAnchor").gameObject;
        Me.SetLookDir(holder.transform.position - Me.GetEyePoint()); GameHost.RunFrames(1);
        Me.UseItem(null, Give("BA_HeavySeaRod"), false);
        return (ship.GetComponent<HeavySeaFishing>(), holder);
    }
    // Baits the seated rod with chum for a shark or whole herring for a swordfish and waits for the take.
    static void Bait(HeavySeaFishing rod, string species)
    {
        Me.UseItem(null, Give(species == "BA_BorealShark" ? "BA_HerringChum" : "BA_SilverHerring"), false);
        for (int i = 0; i < 1800 && rod.Cue == HeavyRodCue.Waiting; i++) GameHost.RunFrames(1);
        GameHost.RunFrames(1);
    }
    static (HeavySeaFishing rod, GameObject holder) Hooked()
    {
        var (rod, holder) = Rod(AtSea(1));
        Bait(rod, Fin().Species);
        return (rod, holder);
    }
    static void Until(HeavySeaFishing rod, HeavyRodCue cue, System.Action each = null) { for (int i = 0; i < 900 && rod.Cue != cue; i++) { each?.Invoke(); GameHost.RunFrames(1); } }

    // The player's held attack with the rod out, as the game's controls hand it on: it reels the line in.
    internal static void HoldAttack(bool held) => Me.SetControls(Vector3.zero, false, held, false, false, false, false, false, false, false, false, false);

    [Fact]
    public void RodCastFromTheShoreBitesIsHookedAndReeledInWithAlertsAndClips()
    {
        Started.Run(_ =>
        {
            // On an island's beach facing the sea; the rod casts its float up and out onto the water, 2 m deep there.
            Me.TeleportTo(new Vector3(1600, 31, 117), Quaternion.identity, true);
            for (int i = 0; i < 600 && Me.IsTeleporting(); i++) GameHost.RunFrames(1);
            Give("FishingBait", 5); Assert.True(Me.EquipItem(Give("FishingRod")));
            Me.SetLookDir(new Vector3(0, 1, 1)); GameHost.RunFrames(1);
            Assert.True(Me.StartAttack(null, false));
            GameHost.RunSeconds(4);
            var ff = FishingFloat.m_allInstances.Single();
            Assert.True(ff.IsInWater() && ff.transform.position.z > 125);
            var fish = Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), ff.transform.position + new Vector3(0, -1, 3), Quaternion.identity).GetComponent<Fish>();
            for (int i = 0; i < 900 && !Drawn("BITE!\nHook now"); i++) GameHost.RunFrames(1);   // it swims to the bait and nibbles
            Assert.True(Drawn("BITE!\nHook now"));
            var sources = BetterAngling.Plugin.Instance.GetComponents<AudioSource>();
            Assert.Contains(sources, s => s.oneShots.Any(o => o.clip.name == "Splash_Water_Small2"));
            HoldAttack(true);
            GameHost.RunFrames(2);
            Assert.True(Drawn("CALM\nReel in"));
            for (int i = 0; i < 900 && !Drawn("STRUGGLING\nEase off the reel"); i++) GameHost.RunFrames(1);   // until the fish bolts
            Assert.Contains(sources, s => s.isPlaying && s.clip.name == "Items_Bathtub_Bubbles_Loop");
            for (int i = 0; i < 3600 && fish != null; i++) GameHost.RunFrames(1);
            HoldAttack(false);
            Assert.Equal(1, Me.GetInventory().CountItems("$item_fish1"));
            // The float leaves with its fish, so the rod casts again; an empty float is drawn back in and the next cast is accepted.
            GameHost.RunFrames(2);
            Assert.True(Me.StartAttack(null, false));
            GameHost.RunSeconds(4);
            Assert.True(FishingFloat.m_allInstances.Single().IsInWater());
            HoldAttack(true);
            for (int i = 0; i < 3600 && FishingFloat.m_allInstances.Count > 0; i++) GameHost.RunFrames(1);
            HoldAttack(false);
            Assert.Empty(FishingFloat.m_allInstances);
            Assert.True(Me.StartAttack(null, false));
        });
    }

    [Fact]
    public void HeavyRodFightShowsCentreMessagesTensionBarAndSnap()
    {
        Started.Run(_ =>
        {
            var (rod, holder) = Hooked();
            Assert.True(Said("Stop reeling — let it run!"));
            Until(rod, HeavyRodCue.Reel);
            GameHost.RunFrames(1);
            Assert.True(Said("Reel now"));
            Until(rod, HeavyRodCue.Struggling);
            Until(rod, HeavyRodCue.Snapped, () => Me.Interact(holder, true, false));   // reeling against the run
            Transform bar = Hud.instance.m_staminaBar2Root.parent.Find("BA_HeavyRodTension");
            Assert.Contains(bar.GetComponentsInChildren<Text>(true), t => t.text.EndsWith("%") && int.Parse(t.text.TrimEnd('%')) >= 60);
            Assert.True(Said("Ease off! The line is near breaking."));
            GameHost.RunFrames(1);
            Assert.True(Said("The line snapped! Fish and bait lost."));
            Assert.False(bar.gameObject.activeSelf);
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

    // With the hammer in hand, chooses the piece and places it (the attack) where the look meets the ground.
    static void Build(string piece, Vector3 look)
    {
        Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
        Me.SetLookDir(look); GameHost.RunFrames(1);
        Me.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false); GameHost.RunFrames(1);
    }

    [Fact]
    public void HeavySeaRodIsCraftedAtAForgeRaisedToLevelThreeByTwoExtensions()
    {
        Started.Run(_ =>
        {
            Assert.True(Me.EquipItem(Give("Hammer"))); Give("Wood", 30);
            Build("forge", new Vector3(0, -1, 0.9f));
            CraftingStation forge = Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).Single();
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item?.name == "BA_HeavySeaRod");
            foreach (var r in recipe.m_resources) Give(r.m_resItem.name, r.m_amount);
            Me.Interact(forge.gameObject, false, false);
            InventoryGui.instance.m_selectedRecipe = recipe;
            string rod = recipe.m_item.m_itemData.m_shared.m_name;
            InventoryGui.instance.OnCraftPressed();
            Assert.Equal(0, Me.GetInventory().CountItems(rod));   // the forge alone is level 1; the rod needs 3
            Build("forge_ext1", new Vector3(-1, -1, 0.5f)); Build("forge_ext2", new Vector3(1, -1, 0.5f));
            Assert.Equal(3, forge.GetLevel());
            InventoryGui.instance.OnCraftPressed();
            Assert.Equal(1, Me.GetInventory().CountItems(rod));
        });
    }

    [Fact]
    public void HeavyRodLandsFishIntoInventoryJournalAndSkill()
    {
        Started.Run(_ =>
        {
            var (rod, holder) = Hooked();
            string species = rod.Species;
            Until(rod, HeavyRodCue.Land, () => { if (rod.Cue == HeavyRodCue.Reel) Me.Interact(holder, true, false); });
            Me.Interact(holder, false, false);
            Assert.Equal(1, Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(species).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.True(Me.m_customData.ContainsKey("BetterAngling.Journal.v1"));
            Assert.True(Me.GetSkillLevel(Skills.SkillType.Fishing) > 0);
            Assert.Equal(HeavyRodCue.None, rod.Cue);
        });
    }

    [Fact]
    public void ChumSlickAboardMarksSharkThatTakesTheLure()
    {
        Started.Run(_ =>
        {
            Ship ship = AtSea(1);
            ChummedShark shark = Fin("BA_BorealShark");
            ItemDrop.ItemData chum = Give("BA_HerringChum", 2);
            Me.SetLookDir(shark.transform.position - ship.transform.position); GameHost.RunFrames(1);
            Me.UseItem(null, chum, false);
            Assert.Equal(1, chum.m_stack);
            ZDO data = ship.m_nview.GetZDO();
            Assert.True(data.GetLong("BA_slick_until") > ZNet.instance.GetTime().Ticks);
            Assert.Equal(shark.Id, data.GetZDOID(ChummedShark.LastShark));
            Assert.True(Said("A grey fin turns toward the slick."));
            // It swims to the slick and circles it, about 4 m out.
            Vector3 patch = data.GetVec3(ChummedShark.Patch, Vector3.zero);
            float Off() => Vector3.ProjectOnPlane(shark.transform.position - patch, Vector3.up).magnitude;
            for (int i = 0; i < 90 && Off() > 5f; i++) GameHost.RunSeconds(1);
            Vector3 was = shark.transform.position; GameHost.RunSeconds(3);
            Assert.InRange(Off(), 2f, 5f);
            Assert.True(Vector3.Distance(was, shark.transform.position) > 1f);
            var (rod, _) = Rod(ship);
            Bait(rod, "BA_BorealShark");   // the chummed shark takes the lure
            Assert.Equal(HeavyRodCue.Struggling, rod.Cue);
            Assert.Equal("BA_BorealShark", rod.Species);
        });
    }
}
