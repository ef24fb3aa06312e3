/*
 * A fixed table of nine bait recipes, one per biome. Each gives the crafted item and its costs as
 * comma-separated "Item:count" pairs.
 */
namespace BetterAngling {
    internal sealed class BaitDefinition {
        internal readonly string Biome,Output,Costs;
        internal BaitDefinition(string biome,string output,string costs){Biome=biome;Output=output;Costs=costs;}
    }
    internal static class RecipeCatalog {
        /// <summary>
        /// Apart from the Meadows entry, every recipe takes 20 base FishingBait plus one or two
        /// biome materials.
        /// </summary>
        internal static readonly BaitDefinition[] All={
            new BaitDefinition("Meadows","FishingBait","NeckTail:2,Honey:1"),
            new BaitDefinition("Black Forest","FishingBaitForest","FishingBait:20,TrollHide:1"),
            new BaitDefinition("Swamp","FishingBaitSwamp","FishingBait:20,Entrails:2"),
            new BaitDefinition("Mountains","FishingBaitCave","FishingBait:20,FreezeGland:1"),
            new BaitDefinition("Plains","FishingBaitPlains","FishingBait:20,Cloudberry:3"),
            new BaitDefinition("Ocean","FishingBaitOcean","FishingBait:20,Chitin:1"),
            new BaitDefinition("Mistlands","FishingBaitMistlands","FishingBait:20,Carapace:1"),
            new BaitDefinition("Ashlands","FishingBaitAshlands","FishingBait:20,CharredBone:2"),
            new BaitDefinition("Deep North","FishingBaitDeepNorth","FishingBait:20,FreezeGland:1,Feathers:2")
        };
    }
}
