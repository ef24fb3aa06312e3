// Stand-in for Jotunn.Entities: the custom item, recipe, piece, prefab, status effect and localization holders.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
public class CustomPrefab
{
    public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    public GameObject Prefab { get; }
    public bool FixReference { get; set; }
    public bool IsValid() => Prefab != null;
}
public class CustomItem
{
    // Clones the named game (or custom) item into a new prefab called name.
    public CustomItem(string name, string basePrefabName)
    {
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
        if (ItemPrefab == null) return;
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
    }
    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }
    /// <summary>
    /// This stub checks only the prefab and its ItemDrop; Jotunn's own check also rejects an item
    /// that has no icons.
    /// </summary>
    public bool IsValid() => ItemPrefab != null && ItemDrop != null;
}
public class CustomRecipe
{
    public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; FixReference = fixReference; FixRequirementReferences = fixRequirementReferences; }
    public Recipe Recipe { get; }
    public bool FixReference { get; set; }
    public bool FixRequirementReferences { get; set; }
    public bool IsValid() => Recipe != null && Recipe.m_item != null;
}
public class CustomPiece
{
    // Clones the named game piece (e.g. "VikingShip") and applies the config's name and description.
    public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
    {
        PieceConfig = pieceConfig;
        PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        if (PiecePrefab == null) return;
        Piece = PiecePrefab.GetComponent<Piece>();
        if (Piece != null) pieceConfig?.Apply(PiecePrefab);
    }
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public PieceConfig PieceConfig { get; }
    public string PieceTable => Names.Table(PieceConfig?.PieceTable);
    public bool IsValid() => PiecePrefab != null && Piece != null;
}
public class CustomStatusEffect
{
    public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
    public StatusEffect StatusEffect { get; }
    public bool FixReference { get; set; }
    public bool IsValid() => StatusEffect != null;
}
public class CustomLocalization
{
    internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();
    // Keys are stored without the leading '$', as the game's tokens are.
    public void AddTranslation(string language, Dictionary<string, string> translations)
    {
        if (!Languages.TryGetValue(language, out Dictionary<string, string> words)) Languages[language] = words = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> pair in translations) words[pair.Key.TrimStart('$')] = pair.Value;
        LocalizationManager.Instance.Apply();
    }
}
}
