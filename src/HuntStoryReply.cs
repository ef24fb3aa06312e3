using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

/// <summary>Story state sent from the server, tagged with its world and revision.</summary>
internal sealed class HuntStoryReply
{
    public long World;
    public long Revision;
    /// <summary>
    /// Defaults keep both strings non-null when a reply leaves them unset.
    /// </summary>
    public string Text = "", Title = "The Eternal Hunt";
    public HuntClue Clue;
    public HuntVoyage Voyage;
    public bool BoundCourse, FinishedHunt;
    public string BrokenHarpoonFor;
    public int FurthestWatch;
    public HuntWhalePass Pass;
    public List<HuntSite> Sites = new List<HuntSite>();
}
