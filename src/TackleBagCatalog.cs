/*
 * Fixed list of nine bag tiers; each tier's prefab name, display name, model name, slot count and
 * localization key are derived from its id and grid size, and Find maps a prefab name back to its
 * tier.
 */
using System.Linq;

namespace BetterAngling;

internal sealed class TackleBagDefinition
{
    internal readonly string Id, Material, Extra;
    internal readonly int Width, Height, Station, FishingBonus;
    /// <summary>
    /// Whale alone uses the bare name; other tiers append their id, e.g. "BA_TackleBagDeer".
    /// </summary>
    internal string Prefab => Id == "Whale" ? "BA_TackleBag" : "BA_TackleBag" + Id;
    internal string Name => Id == "Root" ? "Root-bound tackle bag" : Id + " hide tackle bag";
    internal string Model => "tackle-" + Id.ToLowerInvariant();
    /// <summary>
    /// Deer gives 3 by 2 = 6 slots and Whale 6 by 4 = 24.
    /// </summary>
    internal int Slots => Width * Height;
    internal string Key => Prefab.ToLowerInvariant();
    internal TackleBagDefinition(string id, string material, int width, int height, int station, int fishingBonus, string extra = null) { Id = id; Material = material; Width = width; Height = height; Station = station; FishingBonus = fishingBonus; Extra = extra; }
}
internal static class TackleBagCatalog
{
    internal static readonly TackleBagDefinition[] All =
    {
        new TackleBagDefinition("Deer", "DeerHide", 3, 2, 1, 1), new TackleBagDefinition("Troll", "TrollHide", 4, 2, 2, 2), new TackleBagDefinition("Root", "DeerHide", 5, 2, 2, 3, "Root"), new TackleBagDefinition("Wolf", "WolfPelt", 4, 3, 3, 4), new TackleBagDefinition("Lox", "LoxPelt", 5, 3, 3, 5), new TackleBagDefinition("Gjall", "Bilebag", 6, 3, 4, 6), new TackleBagDefinition("Asksvin", "AskHide", 5, 4, 4, 7), new TackleBagDefinition("Seal", "SealHide", 6, 4, 4, 8), new TackleBagDefinition("Whale", "BA_WhaleHide", 6, 4, 4, 9)
    };
    /// <summary>
    /// Returns null for a prefab name not in the catalog.
    /// </summary>
    internal static TackleBagDefinition Find(string prefab) => All.FirstOrDefault(t => t.Prefab == prefab);
}
