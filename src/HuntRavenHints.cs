/*
 * Places Hugin's shore perch for the current story clue and removes it once it no longer applies.
 * Update runs at most every 0.4 s of unscaled time, checks the player and story state, picks a
 * point near Ishmael's site or a beached wreck, and creates a GuidePoint with the clue's text.
 * Clear destroys the perch. Key builds the seen key that the journal also reads, and AtSea tells
 * whether the player is on or over water.
 */
using System;
using UnityEngine;

namespace BetterAngling;

/// <summary>A visited shore perch; Raven's independent per-world seen key prevents repetition.</summary>
internal sealed class HuntRavenHints
{
    /// <summary>
    /// Indexed by the clue's numeric value, with one entry for each clue the perch covers.
    /// </summary>
    private static readonly (string Topic, string Text)[] Hints =
    {
        ("The man by the sea", "See the chart under my feet? Ishmael has worn the ink thin with his finger. Ask him which ship he keeps looking for."),
        ("The Pequod's doubloon", "The Pequod washed up on the beach Ishmael marked. Look for a gold coin on the broken mast. Men nail strange things to wood when they mean to come back."),
        ("A breath after dark", "Watch the horizon after sunset. See that white breath? Keep it off your bow and sail close."),
        ("Queequeg's coffin", "There it blows again, farther along! Follow it while the stars are out. Where it lingers, look low in the water for a carved lid."),
        ("Ahab's iron", "Take the broken harpoon from the coffin. Bring it to a level-three forge with twelve iron, four silver, six linen thread and two whale teeth. Put the restored harpoon in your hand when you return to Ishmael."),
        ("The Pequod's course", "Build the Pequod by a workbench. See the cross Ishmael drew? That’s where the white breath rose. Take the Pequod there and bind Ahab’s iron at the mast.")
    };

    internal GuidePoint Perch { get; private set; }
    private float nextCheck;

    internal void Update(HuntStoryReply story, Player sailor)
    {
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.4f;
        // The uint cast also pushes negative clue values out of range.
        if (sailor.IsDead() || sailor.IsTeleporting() || AtSea(sailor) || !Raven.m_tutorialsEnabled ||
            Tutorial.instance?.m_ravenPrefab == null || EternalHunt.Instance?.Protected == true ||
            story.Voyage != null || (uint)story.Clue >= Hints.Length) { Clear(); return; }
        var key = Key(story.World, story.Clue);
        // A perch already showing this key is kept even after the key is marked seen, as long as
        // its point does not move.
        var current = Perch != null && Perch.m_text.m_key == key;
        if (!current && sailor.HaveSeenTutorial(key)) { Clear(); return; }
        if (!TryPerch(story, sailor, out var point)) { Clear(); return; }
        if (current && (Perch.transform.position - point).sqrMagnitude < 0.01f) return;
        Clear();
        // Once a perch moves or is cleared, a seen hint is not recreated, and none is placed while
        // a text viewer is open.
        if (sailor.HaveSeenTutorial(key) || TextViewer.instance?.IsVisible() == true) return;
        var go = new GameObject("Hugin's Eternal Hunt perch");
        go.transform.position = point;
        var text = Hints[(int)story.Clue];
        Perch = go.AddComponent<GuidePoint>();
        Perch.m_ravenPrefab = Tutorial.instance.m_ravenPrefab;
        Perch.m_text = new Raven.RavenText {
            m_key = key, m_topic = text.Topic,
            m_text = text.Text, m_label = "Hugin – " + text.Topic,
            m_munin = false, m_isTutorial = true, m_alwaysSpawn = false, m_priority = 2 };
    }

    /// <summary>
    /// The clue appears by its enum name.
    /// </summary>
    internal static string Key(long world, HuntClue clue) =>
        "BA_EternalHunt_" + world + "_" + clue;

    /// <summary>
    /// Any of these counts: swimming, standing on or attached to a ship, being in the local boat,
    /// or standing in the Ocean biome. A null player is never at sea.
    /// </summary>
    internal static bool AtSea(Player sailor) => sailor != null && (sailor.IsSwimming() ||
        sailor.GetStandingOnShip() != null || sailor.IsAttachedToShip() ||
        Ship.GetLocalShip()?.IsPlayerInBoat(sailor) == true ||
        WorldGenerator.instance != null &&
        WorldGenerator.instance.GetBiome(sailor.transform.position) == Heightmap.Biome.Ocean);

    private static bool TryPerch(HuntStoryReply story, Player sailor, out Vector3 point)
    {
        var here = sailor.transform.position;
        // Ishmael's site wins when the player is within 18 m of it; the offset turns with the
        // site's rotation.
        if (IshmaelQuest.Site(out var site, out var rotation) &&
            (here - site).sqrMagnitude < 18f * 18f)
        { point = site + rotation * new Vector3(-1.9f, 1.925f, -1.6f); return true; }
        foreach (var candidate in story.Sites)
        {
            // Otherwise the first beached wreck within 18 m is used, with the offset rotated by
            // its yaw.
            if (candidate.Kind != "wreck" || !candidate.Beached ||
                (here - HuntStory.Point(candidate)).sqrMagnitude >= 18f * 18f) continue;
            point = HuntStory.Point(candidate) +
                Quaternion.Euler(0f, candidate.Yaw, 0f) * new Vector3(0.8f, 0.825f, -5.5f);
            return true;
        }
        point = default;
        return false;
    }

    internal void Clear()
    {
        if (Perch != null) UnityEngine.Object.Destroy(Perch.gameObject);
        Perch = null;
    }
}
