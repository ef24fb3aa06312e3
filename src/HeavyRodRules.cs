using System;

namespace BetterAngling;

/// <summary>Angling's and harpooning's two heavier paired models — the rules they share.</summary>
internal static class HeavyRodRules
{
    internal const float StrokeSeconds = 0.35f;
    internal const float WarningTension = 0.6f;
    internal const int EscapeVitality = 100;

    /// Run lengths in ticks (10,000,000 ticks is one second): 2.15 s growing by 0.75 s per run,
    /// out to 5.15 s.
    private const long FirstRun = 21_500_000;
    private const long AddedPerRun = 7_500_000;
    private const long LongestRun = 51_500_000;

    /// The pause after each run, in ticks.
    private const long ReelWindow = 38_500_000;

    /// Strength points recovered per second.
    private const int PointsPerSecond = 3;

    /// Whether a run is under way this many ticks after the bite, and the ticks spent in runs so far.
    internal static (bool running, long Reeled) FightClock(long sinceBite)
    {
        if (sinceBite < 0) return (false, 0);
        long reeling = 0;
        long window = FirstRun;
        // Runs grow 2.15, 2.9, 3.65, 4.4, then 5.15 s. LongestRun must be a whole number of
        // AddedPerRun steps past FirstRun, or the equality check below never holds.
        while (window < LongestRun && sinceBite >= window + ReelWindow)
        {
            sinceBite -= window + ReelWindow;
            reeling += window;
            window += AddedPerRun;
        }
        if (window == LongestRun)
        {
            long cycle = window + ReelWindow;
            // Once runs stop growing, every cycle is alike, so whole cycles are counted at once
            // instead of looped.
            reeling += sinceBite / cycle * window;
            sinceBite %= cycle;
        }
        return (sinceBite < window, reeling + Math.Min(sinceBite, window));
    }

    /// Strength recovered between two times, in ticks: full rate during runs, half rate otherwise,
    /// capped at 100.
    internal static float RecoveredVitality(float stored, long resumeAt, long now)
    {
        resumeAt = Math.Max(0, resumeAt);
        if (stored <= 0f || now <= resumeAt) return stored;
        // For example, 10 s with 4 s in runs recovers (4 + 6 × 0.5) × 3 = 21 points.
        long reeled = FightClock(now).Reeled - FightClock(resumeAt).Reeled;
        long ran    = now - resumeAt - reeled;
        double recovered = (reeled + ran * 0.5) * PointsPerSecond / 10_000_000.0;
        return (float)Math.Min(EscapeVitality, stored + recovered);
    }

    /// Strain easing off at a quarter per second once a stroke has passed.
    internal static float Relax(float stored, double secondsSinceStrain)
    {
        // For example, a strain of 1 eases to 0.5 after 2.35 s.
        return (float)Math.Max(0.0, Math.Min(1f, stored) - Math.Max(0.0, secondsSinceStrain - StrokeSeconds) * 0.25);
    }

    internal static float PullAgainstRun(float tension)
    {
        return Math.Min(1f, tension + 0.22f);
    }
}
