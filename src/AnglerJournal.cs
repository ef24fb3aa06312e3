/*
 * Data holders for an angler journal: string-keyed entries with counts, best level and weight, and
 * position, plus a token set and an error whose presence marks the state unreadable.
 */
using System.Collections.Generic;
using UnityEngine;
namespace BetterAngling
{
    internal sealed class JournalEntry
    {
        internal string Species, Name, Biome, World; internal int Count, BestLevel; internal float BestWeight; internal Vector3 Position;
        internal readonly HashSet<string> Methods = new HashSet<string>();
    }
    internal sealed class JournalState
    {
        internal readonly Dictionary<string, JournalEntry> Entries = new Dictionary<string, JournalEntry>();
        internal readonly HashSet<string> Tokens = new HashSet<string>();
        internal string Error; internal bool Readable => Error == null;
    }
}
