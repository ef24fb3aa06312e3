// Stand-in for Jotunn.Managers: PrefabManager, ItemManager, PieceManager and LocalizationManager keep the plug-in's custom content and put it into the game's ZNetScene, ObjectDB and piece tables (see HostHooks).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Jotunn.Managers
{
public class PrefabManager
{
    public static PrefabManager Instance { get; } = new PrefabManager();
    public static event Action OnVanillaPrefabsAvailable;
    internal static void RaiseVanillaPrefabsAvailable() => Main.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
    internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
    GameObject _container;
    // Custom prefabs live under an inactive holder, so they stay prefabs: never awake, never in the world.
    internal Transform PrefabContainer
    {
        get
        {
            if (_container == null) { _container = new GameObject("Prefabs"); _container.SetActive(false); Object.DontDestroyOnLoad(_container); }
            return _container.transform;
        }
    }
    public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
    {
        GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = name;
        prefab.transform.SetParent(PrefabContainer, false);
        if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
        return prefab;
    }
    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject basePrefab = GetPrefab(baseName);
        if (basePrefab == null) { Main.Log.LogError("Failed to clone " + baseName + " as " + name + ": base prefab not found"); return null; }
        return CreateClonedPrefab(name, basePrefab);
    }
    public GameObject CreateClonedPrefab(string name, GameObject prefabToClone)
    {
        GameObject clone = Object.Instantiate(prefabToClone, PrefabContainer);
        clone.name = name;
        return clone;
    }
    public void AddPrefab(CustomPrefab customPrefab)
    {
        if (customPrefab == null || !customPrefab.IsValid()) { Main.Log.LogError("Custom prefab is not valid"); return; }
        string name = customPrefab.Prefab.name;
        if (Prefabs.ContainsKey(name)) { Main.Log.LogWarning("Custom prefab " + name + " already exists"); return; }
        Prefabs.Add(name, customPrefab);
    }
    // Custom prefabs first, then the game's ZNetScene, then every loaded object.
    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
        return Cache.GetPrefab<GameObject>(name);
    }
    internal void Register(ZNetScene scene)
    {
        foreach (CustomPrefab custom in Prefabs.Values)
        {
            GameObject prefab = custom.Prefab;
            if (prefab == null) continue;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject old) && ReferenceEquals(old, prefab)) continue;
            scene.m_prefabs.RemoveAll(p => ReferenceEquals(p, old) || p != null && p.name == prefab.name);
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
    internal void Clear() { Prefabs.Clear(); if (_container != null) Object.DestroyImmediate(_container); _container = null; OnVanillaPrefabsAvailable = null; }
    public static class Cache
    {
        // Looks through the game's ZNetScene and ObjectDB prefabs, then through all loaded objects of the type.
        public static T GetPrefab<T>(string name) where T : Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (typeof(T) == typeof(GameObject)) return FindGameObject(name) as T;
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                GameObject owner = FindGameObject(name);
                if (owner != null && owner.GetComponent(typeof(T)) is T found) return found;
            }
            return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o != null && o.name == name);
        }
        static GameObject FindGameObject(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) prefab = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o != null && o.name == name).OrderBy(o => o.transform.parent != null).FirstOrDefault();
            return prefab;
        }
    }
}
public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();
    public static event Action OnItemsRegisteredFejd;
    public static event Action OnItemsRegistered;
    internal static void RaiseItemsRegistered(bool fejd) { if (fejd) Main.Raise(OnItemsRegisteredFejd, nameof(OnItemsRegisteredFejd)); else Main.Raise(OnItemsRegistered, nameof(OnItemsRegistered)); }
    internal readonly List<CustomItem> Items = new List<CustomItem>();
    internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
    internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
    public bool AddItem(CustomItem customItem)
    {
        if (customItem == null || !customItem.IsValid()) { Main.Log.LogError("Custom item is not valid"); return false; }
        string name = customItem.ItemPrefab.name;
        if (Items.Any(i => i.ItemPrefab.name == name) || PrefabManager.Instance.Prefabs.ContainsKey(name)) { Main.Log.LogWarning("Custom item " + name + " already exists"); return false; }
        Items.Add(customItem);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
        return true;
    }
    public bool AddRecipe(CustomRecipe customRecipe)
    {
        if (customRecipe == null || !customRecipe.IsValid()) { Main.Log.LogError("Custom recipe is not valid"); return false; }
        if (GetRecipe(customRecipe.Recipe.name) != null) { Main.Log.LogWarning("Custom recipe " + customRecipe.Recipe.name + " already exists"); return false; }
        Recipes.Add(customRecipe);
        return true;
    }
    public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
    {
        if (customStatusEffect == null || !customStatusEffect.IsValid()) { Main.Log.LogError("Custom status effect is not valid"); return false; }
        if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name)) { Main.Log.LogWarning("Custom status effect " + customStatusEffect.StatusEffect.name + " already exists"); return false; }
        StatusEffects.Add(customStatusEffect);
        return true;
    }
    public CustomRecipe GetRecipe(string recipeName) => Recipes.FirstOrDefault(r => r.Recipe.name == recipeName);
    // Same-named entries already in the database give way to the custom ones.
    internal void Register(ObjectDB db)
    {
        foreach (CustomItem item in Items) { item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab; Put(db.m_items, item.ItemPrefab); }
        foreach (CustomStatusEffect effect in StatusEffects) Put(db.m_StatusEffects, effect.StatusEffect);
        foreach (CustomRecipe recipe in Recipes) Put(db.m_recipes, recipe.Recipe);
        db.UpdateRegisters();
    }
    static void Put<T>(List<T> list, T value) where T : Object
    {
        if (list.Contains(value)) return;
        list.RemoveAll(o => o != null && o.name == value.name);
        list.Add(value);
    }
    internal void Clear() { Items.Clear(); Recipes.Clear(); StatusEffects.Clear(); OnItemsRegistered = null; OnItemsRegisteredFejd = null; }
}
public class PieceManager
{
    public static PieceManager Instance { get; } = new PieceManager();
    public static event Action OnPiecesRegistered;
    internal static void RaisePiecesRegistered() => Main.Raise(OnPiecesRegistered, nameof(OnPiecesRegistered));
    internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();
    public bool AddPiece(CustomPiece customPiece)
    {
        if (customPiece == null || !customPiece.IsValid()) { Main.Log.LogError("Custom piece is not valid"); return false; }
        string name = customPiece.PiecePrefab.name;
        if (Pieces.Any(p => p.PiecePrefab.name == name) || PrefabManager.Instance.Prefabs.ContainsKey(name)) { Main.Log.LogWarning("Custom piece " + name + " already exists"); return false; }
        Pieces.Add(customPiece);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
        return true;
    }
    /// <summary>
    /// A category name that is not a Piece.PieceCategory value leaves m_category unchanged in this
    /// stub, whereas Jotunn adds such a name as a custom piece category.
    /// </summary>
    public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
    {
        PieceTable table = GetPieceTable(pieceTable);
        if (table == null) { Main.Log.LogWarning("Could not find piece table " + pieceTable + " for " + prefab.name); return; }
        if (category != null && Enum.TryParse(category, true, out Piece.PieceCategory parsed)) prefab.GetComponent<Piece>().m_category = parsed;
        if (table.m_pieces.Contains(prefab)) return;
        table.m_pieces.RemoveAll(p => p != null && p.name == prefab.name);
        table.m_pieces.Add(prefab);
    }
    // Piece tables are the build tools' m_buildPieces (the hammer's "_HammerPieceTable", the serving tray's "_FeasterPieceTable", ...).
    internal PieceTable GetPieceTable(string name)
    {
        name = Names.Table(name);
        if (ObjectDB.instance != null)
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && table.name == name) return table;
            }
        return PrefabManager.Cache.GetPrefab<PieceTable>(name);
    }
    internal void Register()
    {
        foreach (CustomPiece piece in Pieces)
        {
            piece.PieceConfig?.Resolve(piece.Piece);
            if (!string.IsNullOrEmpty(piece.PieceTable)) RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable);
        }
    }
    internal void Clear() { Pieces.Clear(); OnPiecesRegistered = null; }
}
public class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new LocalizationManager();
    CustomLocalization _localization = new CustomLocalization();
    public CustomLocalization GetLocalization() => _localization;
    // Puts the words of the game's selected language, over English ones, into the game's Localization.
    internal void Apply()
    {
        Localization localization = Localization.instance;
        if (localization == null) return;
        foreach (string language in new[] { "English", localization.GetSelectedLanguage() }.Distinct())
            if (_localization.Languages.TryGetValue(language, out Dictionary<string, string> words))
                foreach (KeyValuePair<string, string> word in words) localization.AddWord(word.Key, word.Value);
    }
    internal void Clear() => _localization = new CustomLocalization();
}
}
