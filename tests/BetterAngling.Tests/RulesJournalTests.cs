/*
 * Records perch catches through CatchJournal for one local player and reads them back, then checks
 * JournalBearings' place text. The constructor resets the engine and clears the world before
 * making the player. Dispose drops the local player, restores the world and resets again, so no
 * state carries into the next test.
 */
using System;
using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 16: the catch journal kept in the player's custom data, and where its entries say a catch was made.
public class RulesJournalTests : IDisposable
{
    readonly Player player;
    /// <summary>
    /// Field initialisers run before the constructor body, so this keeps the world ZNet held
    /// beforehand, and Dispose puts it back.
    /// </summary>
    readonly World world = ZNet.m_world;

    public RulesJournalTests()
    {
        Engine.Reset();
        ZNet.m_world = null;
        player = new GameObject("Angler").AddComponent<Player>();
        player.SetLocalPlayer();
    }

    public void Dispose() { Player.m_localPlayer = null; ZNet.m_world = world; Engine.Reset(); }

    /// <summary>
    /// Species, item and place are fixed, so every catch here lands in the same journal entry.
    /// </summary>
    bool Catch(string token, int level, float weight, int count, string method) =>
        CatchJournal.Record(player, "FishRaw", "Perch", level, weight, count, method, token, new Vector3(5, 0, 5));

    [Fact]
    public void JournalCountsEachCatchOnceAndKeepsBests()
    {
        Assert.True(Catch("rod:1", 7, 2.5f, 1, "Rod"));
        Assert.False(Catch("rod:1", 7, 2.5f, 1, "Rod")); // the same catch again
        Assert.True(Catch("net:1", 2, 1f, 2, "Net"));
        Assert.False(Catch("net:2", 2, 1f, 0, "Net"));
        // A player other than the local one gets nothing recorded.
        Assert.False(CatchJournal.Record(new GameObject("Other").AddComponent<Player>(), "FishRaw", "Perch", 1, 1f, 1, "Rod", "rod:9", Vector3.zero));

        var state = CatchJournal.Read(player);
        Assert.True(state.Readable, state.Error);
        var entry = Assert.Single(state.Entries.Values);
        // Count 3 is the one rod fish plus two net fish; the repeated token and the zero-count
        // catch add none.
        Assert.Equal((3, 5, 2.5f), (entry.Count, entry.BestLevel, entry.BestWeight));
        Assert.Equal(new[] { "Net", "Rod" }, entry.Methods.OrderBy(m => m));
        Assert.Equal(new[] { "net:1", "rod:1" }, state.Tokens.OrderBy(t => t));
    }

    [Fact]
    public void DamagedJournalLocksUpdatesAndIsPreserved()
    {
        Assert.True(Catch("rod:1", 1, 1f, 1, "Rod"));
        // Appends one zero byte to the decoded data and re-encodes it, so the base64 stays valid
        // but the payload is one byte too long.
        string raw = Convert.ToBase64String(Convert.FromBase64String(player.m_customData[CatchJournal.Key]).Append((byte)0).ToArray());
        player.m_customData[CatchJournal.Key] = raw;

        Assert.StartsWith("Unexpected journal data", CatchJournal.Read(player).Error);
        Assert.False(Catch("rod:2", 1, 1f, 1, "Rod"));
        // The refused update leaves the damaged text byte for byte as it was.
        Assert.Equal(raw, player.m_customData[CatchJournal.Key]);

        player.m_customData[CatchJournal.Key] = "#";
        Assert.False(CatchJournal.Read(player).Readable);
    }

    [Fact]
    public void EntryPlaceNamesWatersAndCompassReach()
    {
        string Where(float x, float z, string world = "Unknown world", string species = "FishRaw") =>
            JournalBearings.Describe(new JournalEntry { Species = species, Biome = "Ocean", World = world, Position = new Vector3(x, 0, z) });

        Assert.Equal("Open sea, in the central reaches.", Where(100, 100));
        Assert.Equal("Open sea, in the east reaches.", Where(1000, 0));
        Assert.Equal("Open sea, in the southwest reaches.", Where(-1000, -1000));
        Assert.Equal("Open sea, in the north reaches.", Where(-170, 1000)); // -9.6° still rounds to north
        Assert.Equal("Open sea, in the central reaches.\nFrom the voyage to Midgard.", Where(0, 0, "Midgard"));
        Assert.Equal("In the Heart of the Sea", Where(0, 0, species: "BetterAngling_MobyDick"));
    }
}
