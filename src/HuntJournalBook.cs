/*
 * Keeps a per-world bit mask of journal discoveries in the player's custom data and turns it into
 * journal pages. Remember derives bits from a story reply and ORs them into the stored mask, so
 * pages are never lost. Pages reads the mask for the current world and lists the matching notes
 * newest first. Raven hint keys, recorded as seen tutorials, reveal the first page and mark notes
 * as heard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BetterAngling;

internal static class HuntJournalBook
{
    /// <summary>
    /// One entry per world UID, formatted invariantly so the key reads the same in every locale.
    /// </summary>
    private static string Key(long world) => "BetterAngling.HuntJournal.v1." +
        world.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true with marks 0 when nothing is stored; NumberStyles.None accepts bare digits
    /// only. Any other text returns false, so Remember leaves that entry untouched and Pages shows
    /// nothing.
    /// </summary>
    private static bool Read(Player player, long world, out int marks)
    {
        marks = 0;
        return !player.m_customData.TryGetValue(Key(world), out var text) ||
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out marks) && marks >= 0;
    }

    internal static void Remember(Player player, HuntStoryReply reply)
    {
        if (!Read(player, reply.World, out var old)) return;
        // Bound if the reply says so, or, from clue Harpoon on, while the player is aboard the
        // local ship, it has a PequodVisual and its ZDO carries eh_courseBound.
        var bound = reply.BoundCourse || reply.Clue >= HuntClue.Harpoon &&
            Ship.GetLocalShip() is { } ship && ship.IsPlayerInBoat(player) &&
            ship.GetComponent<PequodVisual>() != null && ship.GetComponent<ZNetView>()?.GetZDO()?.GetBool("eh_courseBound") == true;
        // A missing voyage counts as day 0.
        var watch = Math.Max(reply.FurthestWatch, reply.Voyage?.Day ?? 0);
        var bits = old | HuntJournalNotes.Discoveries(reply.Clue, bound, watch, reply.FinishedHunt);
        // Writes only when a new bit appears; stored bits are never cleared.
        if (bits != old)
            player.m_customData[Key(reply.World)] =
                bits.ToString(CultureInfo.InvariantCulture);
    }

    internal static HuntJournalNote[] Pages(Player player)
    {
        // Without a network instance there is no world UID to key on.
        if (ZNet.instance == null) return Array.Empty<HuntJournalNote>();
        var world = ZNet.instance.GetWorldUID();
        return !Read(player, world, out var bits) ? Array.Empty<HuntJournalNote>() :
            HuntJournalNotes.Pages(bits, clue =>
                player.HaveSeenTutorial(HuntRavenHints.Key(world, clue)));
    }

    /// <summary>
    /// True only for notes tied to a hint whose raven key the player has seen in the current world.
    /// </summary>
    internal static bool Heard(Player player, HuntJournalNote note) =>
        note.Hint.HasValue && ZNet.instance != null &&
        player.HaveSeenTutorial(HuntRavenHints.Key(ZNet.instance.GetWorldUID(), note.Hint.Value));
}

/// <summary>
/// One journal page. Hint ties it to the raven hint for that clue, and Raven is the line about
/// Hugin, empty when there is none.
/// </summary>
internal sealed class HuntJournalNote
{
    internal readonly string Title;
    internal readonly string Text;
    internal readonly HuntClue? Hint;
    internal readonly string Raven;
    internal HuntJournalNote(string title, string text, HuntClue? hint = null, string raven = "")
    { Title = title; Text = text; Hint = hint; Raven = raven; }
}

internal static class HuntJournalNotes
{
    /// <summary>
    /// The array index is the bit number: 0 to 5 follow the six raven hints, 6 is the bound chart,
    /// 7 to 9 are the three watches, and 10 is the end of the hunt.
    /// </summary>
    private static readonly HuntJournalNote[] Notes =
    {
        new("The man by the sea", "A raven perched on a chart so worn I could hardly make out the ink. Someone's finger had followed the same course many times.",
            HuntClue.Unmet, "Hugin wondered which ship Ishmael kept looking for."),
        new("A coin on the mast", "“Call me Ishmael,” he said. He spoke of a white leviathan, then put his finger on a wreck on my chart. Ahab had nailed a gold doubloon to her mast. I wonder if it is still there.",
            HuntClue.Warning, "Hugin said men nail strange things to wood when they mean to come back."),
        new("The torn chart", "The doubloon was still there. Beside it I found Starbuck's pencilled sounding and Stubb's little drawing of a pipe. The last watch had steered by a white breath on the horizon after sunset.",
            HuntClue.Wreck, "Hugin thought the white breath would show against the dark. He spoke of seeing it from a boat."),
        new("A breath in the dark", "As our bow drew near, the white breath rose again farther on. It seemed to lead us somewhere. I thought I caught a glimpse of wood riding the swell.",
            HuntClue.SpiritSpout, "Hugin seemed more interested in the carving on the lid than in what lay inside."),
        new("Beneath the lid", "Queequeg carved a sailor clinging to a living mountain. Fedallah wrote of two hearses on the sea and a rope waiting for its master. Ahab's ruined iron lay tangled beneath the lid.",
            HuntClue.Prophecy, "Hugin reckoned a good forge could mend the iron. He wanted Ishmael to see it whole again."),
        new("The iron remembers", "When Ishmael saw the harpoon in my hand, he said the iron remembered its course. He traced a cross where we first saw the spout. He wants the iron bound at the Pequod's mast in those waters. Every soul aboard ought to hear his warning.",
            HuntClue.Harpoon, "Hugin spoke of the chart at her mast. He said the watch belonged to the open Ocean."),
        new("The Pequod's chart", "Ahab's iron is bound to the mast. Beside it lies the voyage chart. Ishmael spoke of a watch that could only begin out on the open Ocean."),
        new("The first watch", "His back crossed our beam. The bowman had his iron ready and the line laid out by the bow cleat."),
        new("The second watch", "The line parted and mist swallowed the wake. With the ship adrift, we could hear him coming round again."),
        new("The compass turns", "Rain struck the deck after our fifteenth shot struck home. Blue fire ran up the rigging. The bowman gathered his line again."),
        new("After the Pequod", "The last thing I remember of the Pequod is the sound of her timbers. The white whale still swims. I would like to sit by Ishmael's fire again.")
    };

    internal static int Discoveries(HuntClue clue, bool bound, int watch, bool finished)
    {
        var bits = 0;
        // Sets bits 1 up to the clue's numeric value, capped at 5; a clue with value 3 sets bits
        // 1, 2 and 3.
        for (var i = 1; i <= (int)clue && i <= 5; ++i) bits |= 1 << i;
        // The chart page counts once the iron is bound or any watch has been kept.
        if (bound || watch > 0) bits |= 1 << 6;
        // One bit per watch reached, at most three: watch 2 sets bits 7 and 8, and watch 5 sets
        // bits 7, 8 and 9.
        for (var i = 0; i < Math.Min(3, watch); ++i) bits |= 1 << (7 + i);
        if (finished) bits |= 1 << 10;
        return bits;
    }

    internal static HuntJournalNote[] Pages(int bits, Func<HuntClue, bool> heard)
    {
        var pages = new List<HuntJournalNote>();
        // Walks from the highest bit down, so later discoveries come first.
        for (var i = Notes.Length - 1; i >= 0; --i)
            if ((bits & 1 << i) != 0 || i == 0 && heard(HuntClue.Unmet)) pages.Add(Notes[i]);
        return pages.ToArray();
    }
}
