/*
 * Holds the fixed list of lobster dishes, one for each biome from the Black Forest to the Deep
 * North, with a lookup by prefab name.
 */
namespace BetterAngling;

internal static class LobsterFoodCatalog
{
    /// <summary>
    /// Each recipe string lists comma-separated prefab:amount pairs and starts with a single
    /// BA_Lobster. The first integer column rises from 1 to 7 in list order, matching the order of
    /// the biomes.
    /// </summary>
    internal static readonly FoodDefinition[] All =
    [
        new("LobsterBroth", "Lobster broth", "Black Forest", "BA_Lobster", "CarrotSoup",
            "BA_Lobster:1,Carrot:2,MushroomYellow:1", 1, 15, 45, 0, 2,
            "A simple lobster broth with carrots and golden mushrooms."),
        new("LobsterTurnipHotpot", "Lobster and turnip hotpot", "Swamp", "BA_Lobster", "TurnipStew",
            "BA_Lobster:1,Turnip:2,Thistle:1", 2, 18, 55, 0, 2,
            "Tender lobster and turnips simmered with thistle for a marshland expedition."),
        new("LobsterOnionBisque", "Lobster onion bisque", "Mountains", "BA_Lobster", "OnionSoup",
            "BA_Lobster:1,Onion:2,MushroomYellow:2", 3, 22, 65, 0, 3,
            "A creamy golden bisque warmed with mountain-grown onions."),
        new("LobsterBarleyBowl", "Lobster barley bowl", "Plains", "BA_Lobster", "Bread",
            "BA_Lobster:1,BarleyFlour:3,Cloudberry:2", 4, 25, 75, 0, 3,
            "Lobster over hearty barley, brightened with cloudberries."),
        new("LobsterJotunBisque", "Jotun-puff lobster bisque", "Mistlands", "BA_Lobster", "Salad",
            "BA_Lobster:1,MushroomJotunPuffs:3,Onion:1", 5, 28, 85, 0, 3,
            "A rich lobster bisque with tender jotun puffs and onion."),
        new("LobsterFirepot", "Ashlands lobster firepot", "Ashlands", "BA_Lobster", "ScorchingMedley",
            "BA_Lobster:1,Fiddleheadfern:2,Vineberry:2", 6, 32, 95, 0, 4,
            "Lobster, fiddleheads and vineberries simmered in a fiery red broth."),
        new("LobsterNorthernChowder", "Northern lobster chowder", "Deep North", "BA_Lobster",
            "Pancakes", "BA_Lobster:1,OatFlour:3,Kale:2", 7, 37, 110, 0, 5,
            "Thick lobster chowder with northern oats and kale for the coldest watch.")
    ];

    /// <summary>
    /// Linear, case-sensitive search that returns the first entry whose Prefab matches, or null
    /// when none does, including for a null or empty name.
    /// </summary>
    internal static FoodDefinition? Find(string prefab)
    {
        foreach (var item in All) if (item.Prefab == prefab) return item;
        return null;
    }
}
