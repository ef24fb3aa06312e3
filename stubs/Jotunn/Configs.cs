// Stand-in for Jotunn's config classes (PieceConfig, RequirementConfig) and its global ConfigurationManagerAttributes.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
public sealed class ConfigurationManagerAttributes { public bool IsAdminOnly; }
namespace Jotunn.Configs
{
public class RequirementConfig
{
    public RequirementConfig() { }
    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    public string Item { get; set; }
    public int Amount { get; set; } = 1;
    public int AmountPerLevel { get; set; }
    public bool Recover { get; set; }
    // Resolves the item name to its ItemDrop (custom prefabs first, then the game's); null when the name is unknown.
    public Piece.Requirement GetRequirement()
    {
        ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
        if (item == null) { Main.Log.LogWarning("Requirement item " + Item + " not found"); return null; }
        return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }
}
public class PieceConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string PieceTable { get; set; }
    public string CraftingStation { get; set; }
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    // Name and description go on the piece at once; the table, station and requirements are resolved when pieces are registered.
    internal void Apply(GameObject prefab)
    {
        Piece piece = prefab.GetComponent<Piece>();
        if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
        if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
    }
    internal void Resolve(Piece piece)
    {
        if (!string.IsNullOrEmpty(CraftingStation)) piece.m_craftingStation = PrefabManager.Instance.GetPrefab(Names.Station(CraftingStation))?.GetComponent<global::CraftingStation>();
        if (Requirements != null && Requirements.Length > 0) piece.m_resources = Requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
    }
}
// Jotunn accepts the short names ("Hammer", "Workbench") as well as the game's internal names.
internal static class Names
{
    public static string Table(string name) => name switch { "Hammer" => "_HammerPieceTable", "Cultivator" => "_CultivatorPieceTable", "Hoe" => "_HoePieceTable", "Feaster" => "_FeasterPieceTable", _ => name };
    public static string Station(string name) => name switch { "Workbench" => "piece_workbench", "Forge" => "forge", "Cauldron" => "piece_cauldron", "Stonecutter" => "piece_stonecutter", "ArtisanTable" => "piece_artisanstation", "BlackForge" => "blackforge", "MageTable" => "piece_magetable", "FoodPreparationTable" => "piece_preptable", "MeadKetill" => "piece_MeadCauldron", _ => name };
}
}
