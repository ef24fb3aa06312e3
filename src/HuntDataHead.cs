/*
 * Plain records of hunt state as the server reports it: a sailor's clue, a site's pose, and one
 * voyage. HuntVoyage derives its first-tow schedule, day and stage flags from Stage, StageAge,
 * Payouts, crew size and SecondsPerDay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

internal sealed class HuntSailor
{
    public string Key;
    public HuntClue Clue;
}

internal sealed class HuntSite
{
    public string Kind;
    public float X, Y, Z, Yaw;
    public bool Beached;
    public float? OffshoreX, OffshoreZ;
}

/// <summary>One voyage's server truth.</summary>
internal sealed class HuntVoyage
{
    public string Id, Captain;
    public long ShipUser;
    public uint ShipId;
    public VoyageStatus Status;
    public double Elapsed;
    public double SecondsPerDay;
    /// <summary>The current stage of the pursuit.</summary>
    public Pursuit Stage;
    /// <summary>Server time inside the current stage — for display; truth is the schedule.</summary>
    public double StageAge;
    /// <summary>Successful holder checks this stage.</summary>
    public int Payouts;
    public double LastPayout;
    public string HuntId = "";
    public List<string> Crew = new();
    public List<string> RepelShots = new();
    internal int HitsToStorm => 15 * Math.Max(1, Crew.Count);
    internal int RepelHits => RepelShots.Count;

    /// <summary>
    /// Holder checks needed in the first tow: one per started 36 s of tow length, at least one,
    /// plus one per extra sailor up to two. With SecondsPerDay 1800 the tow lasts 96 s, giving 3,
    /// and a crew of two makes 4.
    /// </summary>
    internal int RequiredPayouts => Math.Max(1, (int)Math.Ceiling(Math.Min(96d, SecondsPerDay * 0.65) / 36d)) +
        Math.Min(2, Math.Max(0, Crew.Count - 1));

    /// <summary>
    /// Checks are spread evenly over the tow: 96 s with 4 required puts the first at 19.2 s and the
    /// next at 38.4 s.
    /// </summary>
    private double NextPayoutAge => StageDuration * (Payouts + 1) / (RequiredPayouts + 1);

    internal bool LineStraining => Stage == Pursuit.FirstTow && Payouts < RequiredPayouts && StageAge >= NextPayoutAge;

    /// <summary>Scheduled boundary, delayed only by an unanswered holder. Never the day clock.</summary>
    internal double WatchLimit => Stage == Pursuit.FirstTow && Payouts < RequiredPayouts
        ? Math.Min(StageDuration - 0.1, NextPayoutAge + 5d)
        : StageDuration;

    /// <summary>
    /// Legacy counts days from elapsed time, capped at three; other stages map by their declared
    /// order in Pursuit.
    /// </summary>
    public int Day => Stage switch
    {
        Pursuit.Legacy => Math.Min(3, 1 + (int)(Elapsed / SecondsPerDay)),
        <= Pursuit.FirstTow => 1,
        <= Pursuit.Repel => 2,
        _ => 3
    };
    public bool Towing => Stage is Pursuit.FirstTow or Pursuit.FinalTow;
    public bool Casting => Stage is Pursuit.FirstCast or Pursuit.LastCast;

    internal double StageDuration => Stage switch
    {
        Pursuit.Sighting => 8, Pursuit.Mist => 7, Pursuit.FirstTow => Math.Min(96, SecondsPerDay * 0.65),
        Pursuit.Storm => Math.Min(35, SecondsPerDay * 0.75), _ => double.PositiveInfinity,
    };
}
