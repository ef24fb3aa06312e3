/*
 * Shows a one-time raven message to a player whose custom data marks a pending rescue in the
 * current world. Each `Update` call checks the pending entry, then spawns the text at top priority
 * and has a non-Munin raven speak it once it has landed near the player. Once the per-rescue
 * tutorial key counts as seen, the pending entry is deleted. `Clear` withdraws the text.
 */
using System;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// A one-time raven visit greeting a sailor who was rescued and brought ashore.
/// </summary>
internal sealed class HuntRescueGreeting
{
    internal const string Topic = "Cast ashore";
    internal const string Words = "We found you adrift among the timbers, warrior. Munin asked me which shore was yours. For once, neither of us knew. So we brought you here. Dry yourself a while. The sea can wait.";
    /// <summary>
    /// The text entry this instance spawned, kept so it can be withdrawn or found missing.
    /// </summary>
    private Raven.RavenText visit;
    internal static string PendingKey(long world) { return "BA_hunt_rescue_" + world.ToString(); }
    /// <summary>
    /// Appending the rescue id gives each rescue its own seen flag: world 42 and id `a` give
    /// `BA_hunt_rescue_42_a`.
    /// </summary>
    internal static string SpokenKey(long world, string id) { return PendingKey(world) + "_" + id; }

    internal void Update(Player sailor, long world)
    {
        var pending = PendingKey(world);
        if (!sailor.m_customData.TryGetValue(pending, out var id)) return;
        var key = SpokenKey(world, id);
        // Removing the pending entry stops the greeting from ever coming back for that rescue.
        if (sailor.HaveSeenTutorial(key)) { sailor.m_customData.Remove(pending); Clear(); return; }
        // The pending entry stays, so the greeting is retried on a later call.
        if (sailor.IsDead() || sailor.IsTeleporting() || !Raven.m_tutorialsEnabled ||
            Tutorial.instance?.m_ravenPrefab == null) { Clear(); return; }
        // The text is respawned when none is held, the key has changed, or the game has dropped it
        // from the temporary list.
        if (visit?.m_key != key || !Raven.m_tempTexts.Contains(visit))
        {
            Clear();
            Tutorial.instance.SpawnRaven(key, Topic, Words, "Hugin – Cast ashore", false);
            visit = Raven.m_tempTexts.Find(t => t.m_key == key);
            if (visit == null) return;
            // Moving the text to the front with priority 100 lets it go ahead of other queued
            // raven texts.
            Raven.m_tempTexts.Remove(visit);
            Raven.m_tempTexts.Insert(0, visit);
            visit.m_priority = 100;
            visit.m_isTutorial = true;
        }
        var instance = Raven.m_instance;
        if (instance == null || instance.m_isMunin)
            instance = Array.Find(UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None),
                r => !r.m_isMunin);
        // The raven speaks only when this text is current, it is landed, and the player is within
        // cull distance. A cull distance of 10 means a squared distance under 100.
        if (instance != null && ReferenceEquals(instance.m_currentText, visit) && instance.IsSpawned() && !instance.IsFlying() &&
            (instance.transform.position - sailor.transform.position).sqrMagnitude <
            instance.m_textCullDistance * instance.m_textCullDistance) instance.Talk();
    }

    internal void Clear()
    {
        if (visit != null) Raven.m_tempTexts.Remove(visit);
        visit = null;
    }
}
