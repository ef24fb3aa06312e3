/*
 * Declares the mod's fish dishes as a fixed table of immutable records. Each entry carries display
 * text, a biome label, the fish it needs, a template item name, a recipe cost string and food
 * stats. Two values are derived from the constructor arguments rather than passed in: the prefab
 * name and the food duration.
 */
namespace BetterAngling
{
    /// <summary>
    /// One immutable dish record whose values are all fixed at construction.
    /// </summary>
    internal sealed class FoodDefinition
    {
        /// <summary>
        /// Costs is a comma-separated list of name:count pairs. In every catalog entry, the first
        /// pair is the entry's own Fish.
        /// </summary>
        internal readonly string Id, Name, Biome, Fish, Template, Costs, Description;
        /// <summary>
        /// Duration is not a constructor argument. It is derived from tier and biome.
        /// </summary>
        internal readonly int Tier, Health, Stamina, Eitr, Duration, Regen;

        /// <summary>
        /// Prefixes the id, so the PerchStew entry yields BA_PerchStew.
        /// </summary>
        internal string Prefab => "BA_" + Id;

        /// <summary>
        /// Argument order is tier, health, stamina, eitr, regen, then description. For example,
        /// PerchStew reads tier 1, health 45, stamina 15, eitr 0 and regen 2. Swapping two of these
        /// silently changes stats rather than failing.
        /// </summary>
        internal FoodDefinition(string id, string name, string biome, string fish, string template,
            string costs, int tier, int health, int stamina, int eitr, int regen, string description)
        {
            Id = id; Name = name; Biome = biome; Fish = fish; Template = template; Costs = costs;
            Tier = tier; Health = health; Stamina = stamina; Eitr = eitr;
            // Tier 1 dishes and Swamp dishes last 1500; everything else lasts 1800. For example,
            // HerringHotpot (tier 2, Swamp) gets 1500, while TunaStew (tier 2, Ocean) gets 1800.
            Regen = regen; Duration = tier == 1 || biome == "Swamp" ? 1500 : 1800;
            Description = description;
        }
    }

    /// <summary>
    /// Holds the one shared list of dishes in declaration order.
    /// </summary>
    internal static class FoodCatalog
    {
        /// <summary>
        /// There are 19 entries with distinct ids, so each derived prefab name is distinct. Several
        /// dishes share a fish: Fish11 appears twice and Fish10 three times. The BA_ fish entries
        /// refer to the mod's own fish prefabs rather than base ones. Tiers run from 1 to 7.
        /// Mage-style dishes trade health and stamina for eitr, such as AnglerMageBroth with eitr
        /// 80 and FrostedSalmonBroth with eitr 105.
        /// </summary>
        internal static readonly FoodDefinition[] All = new[] {
            new FoodDefinition("PerchStew", "Berry Perch Stew", "Meadows", "Fish1",
                "DeerStew", "Fish1:1,Mushroom:1,Raspberry:2", 1, 45, 15, 0, 2,
                "A hearty perch stew with woodland mushrooms and tart berries."),
            new FoodDefinition("HoneyPike", "Honey-glazed Pike", "Meadows", "Fish2",
                "FishCooked", "Fish2:1,Honey:2,Raspberry:2", 1, 15, 40, 0, 2,
                "Sweet pike bites for a long afternoon by the water."),
            new FoodDefinition("TrollfishChowder", "Forest Trollfish Chowder", "Black Forest", "Fish5",
                "CarrotSoup", "Fish5:1,MushroomYellow:2,Carrot:1", 1, 18, 50, 0, 2,
                "Golden mushrooms and trollfish make a warming forest chowder."),
            new FoodDefinition("HerringHotpot", "Herring and Turnip Hotpot", "Swamp", "Fish6",
                "BlackSoup", "Fish6:1,Turnip:2,Thistle:1", 2, 55, 18, 0, 3,
                "A rich herring hotpot to fortify a weary swamp explorer."),
            new FoodDefinition("TunaStew", "Sailor's Tuna Stew", "Ocean", "Fish3",
                "SerpentStew", "Fish3:1,Carrot:2,Thistle:1", 2, 65, 22, 0, 3,
                "A filling tuna stew for long voyages and rough seas."),
            new FoodDefinition("CoralCodBroth", "Coral Cod Broth", "Ocean", "Fish8",
                "CarrotSoup", "Fish8:1,Turnip:2,Honey:1", 2, 22, 65, 0, 2,
                "A light, sweet cod broth that puts strength back in your arms."),
            new FoodDefinition("TetraChowder", "Cave Tetra Chowder", "Mountains", "Fish4_cave",
                "OnionSoup", "Fish4_cave:1,Onion:2,MushroomYellow:2", 3, 22, 65, 0, 3,
                "Rare cave fish simmered with onions and golden mushrooms."),
            new FoodDefinition("GrouperHotpot", "Grouper and Barley Hotpot", "Plains", "Fish7",
                "FishWraps", "Fish7:1,BarleyFlour:3,Cloudberry:2", 4, 75, 25, 0, 4,
                "A substantial grouper dish thickened with barley and brightened with cloudberries."),
            new FoodDefinition("AnglerMageBroth", "Angler Mage Broth", "Mistlands", "Fish9",
                "SeekerAspic", "Fish9:1,MushroomMagecap:2,Sap:2", 5, 28, 14, 80, 3,
                "Anglerfish and magecaps steeped in sap for a spellcaster's supper."),
            new FoodDefinition("PufferStew", "Puffer and Puff Stew", "Mistlands", "Fish12",
                "Salad", "Fish12:1,MushroomJotunPuffs:2,Onion:1", 5, 28, 85, 0, 3,
                "Carefully prepared pufferfish with tender jotun puffs and onion."),
            new FoodDefinition("MagmafishHotpot", "Magmafish Hotpot", "Ashlands", "Fish11",
                "FierySvinstew", "Fish11:1,Fiddleheadfern:2,Vineberry:2", 6, 100, 33, 0, 6,
                "A fierce red fish stew with fiddleheads and vineberries."),
            new FoodDefinition("CinderfinBroth", "Cinderfin Mage Broth", "Ashlands", "Fish11",
                "SparklingShroomshake", "Fish11:1,MushroomMagecap:2,MushroomSmokePuff:2,Sap:2",
                6, 32, 16, 90, 4, "Magmafish and smoky mushrooms lend their strength to this arcane broth."),
            new FoodDefinition("NorthernSalmonStew", "Northern Salmon Stew", "Deep North", "Fish10",
                "SealSoup", "Fish10:1,Kale:2,Poteitr:1", 7, 110, 37, 0, 7,
                "A thick salmon and poteitr stew for the coldest northern expeditions."),
            new FoodDefinition("SalmonOatcakes", "Salmon Oatcakes", "Deep North", "Fish10",
                "Pancakes", "Fish10:1,OatFlour:2,Lingonberry:2", 7, 37, 110, 0, 5,
                "Hearty salmon oatcakes with sharp lingonberries to keep you moving."),
            new FoodDefinition("FrostedSalmonBroth", "Frosted Salmon Broth", "Deep North", "Fish10",
                "FishSoup", "Fish10:1,Poteitr:2,Ice:2", 7, 37, 18, 105, 5,
                "A clear northern salmon broth enriched with poteitr and pure ice."),
            new FoodDefinition("PickledSilverHerring", "Berry-pickled herring", "Ocean",
                "BA_SilverHerring", "FishCooked", "BA_SilverHerring:2,Raspberry:3", 1, 16, 42, 0, 2,
                "Little silver fillets, sharp with fermented berries."),
            new FoodDefinition("ShoalBroth", "Shoal broth", "Ocean",
                "BA_SilverHerring", "CarrotSoup", "BA_SilverHerring:3,Carrot:1,Thistle:1", 1, 42, 18, 0, 2,
                "A fisher's pot of sweet carrots and rich herring broth."),
            new FoodDefinition("BorealSharkStew", "Boreal shark stew", "Deep North",
                "BA_BorealShark", "SerpentStew", "BA_BorealShark:1,Turnip:2,Thistle:2", 4, 75, 26, 0, 4,
                "Slow-simmered grey shark with turnip and thistle."),
            new FoodDefinition("SwordfishSteaks", "Cloudberry swordfish steaks", "Ocean",
                "BA_OceanSwordfish", "FishWraps", "BA_OceanSwordfish:1,Cloudberry:3,BarleyFlour:1", 4, 75, 32, 0, 4,
                "Thick swordfish steaks seared in a barley crust with tart cloudberries.")
        };
    }
}
