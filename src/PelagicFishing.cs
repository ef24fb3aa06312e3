/*
 * Registers herring, boreal shark, ocean swordfish, herring chum and a heavy sea rod, plus the
 * chum and rod recipes, once vanilla prefabs are available. The school, chum and motion Harmony
 * patches are applied at construction. Item clones a template, sets shared data and an icon, swaps
 * in built display art, and records the ItemDrop so that Ingredient finds mod items before falling
 * back to a prefab lookup. Dispose unhooks the event, removes the patches and empties the map,
 * which lets Register run again.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

/// <summary>Silver herring schools plus fishable shark and swordfish.</summary>
internal sealed class PelagicFishing : IDisposable
{
    internal const string Herring="BA_SilverHerring", Shark="BA_BorealShark", Sword="BA_OceanSwordfish", Chum="BA_HerringChum", Rod="BA_HeavySeaRod";
    /// <summary>
    /// Keyed by item id. Register also treats a non-empty map as already registered.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop> items=new();
    private readonly Harmony harmony=new("lorlatia.valheim.betterangling.pelagic");
    internal PelagicFishing() { PrefabManager.OnVanillaPrefabsAvailable+=Register; harmony.CreateClassProcessor(typeof(SchoolSteering)).Patch(); harmony.CreateClassProcessor(typeof(ScatterChumPatch)).Patch(); harmony.CreateClassProcessor(typeof(ChumPatrolPatch)).Patch(); harmony.CreateClassProcessor(typeof(PelagicMotionPatch)).Patch(); }
    /// <summary>
    /// Returns null when the id is neither recorded here nor a prefab with an ItemDrop.
    /// </summary>
    internal static ItemDrop Ingredient(string id) => items.TryGetValue(id,out var item)?item:PrefabManager.Instance.GetPrefab(id)?.GetComponent<ItemDrop>();
    private static CustomItem Item(string id,string template,string name,string text,string model,float weight,int stack)
    {
        var custom=new CustomItem(id,template); var data=custom.ItemDrop.m_itemData.m_shared;
        data.m_name=name; data.m_description=text; data.m_weight=weight; data.m_maxStackSize=stack; data.m_maxQuality=1; data.m_icons=new[]{FittingItemArt.LoadIcon(id)};
        var display=MarineItemArt.Replace(custom.ItemPrefab);
        // Only the herring's display is parented to the prefab root, keeping its local transform.
        if(id==Herring) display.SetParent(custom.ItemPrefab.transform,false);
        HuntRelicArt.Build(display,model,Vector3.zero,1f);
        // Throws if ItemManager rejects the item. A duplicate id would also throw at items.Add.
        if(!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Could not register "+id); items.Add(id,custom.ItemDrop); return custom;
    }
    internal static Recipe Recipe(CustomItem item,string station,int tier,int servings,params (string id,int amount)[] ingredients)
    {
        // m_amount is the yield per craft: the chum recipe turns 2 herring into 3 chum.
        var recipe=ScriptableObject.CreateInstance<Recipe>(); recipe.name="Recipe_"+item.ItemPrefab.name; recipe.m_item=item.ItemDrop; recipe.m_amount=servings; recipe.m_minStationLevel=tier;
        recipe.m_craftingStation=PrefabManager.Instance.GetPrefab(station).GetComponent<CraftingStation>();
        // A missing ingredient throws, with its id as the message.
        recipe.m_resources=Array.ConvertAll(ingredients,i=>new Piece.Requirement{m_resItem=Ingredient(i.id)??throw new InvalidOperationException(i.id),m_amount=i.amount});
        if(!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe,false,false))) throw new InvalidOperationException(recipe.name); return recipe;
    }
    private static void Register()
    {
        if(items.Count>0)return;
        // The caught herring picks up as its own prefab, and HerringSwimmer is added alongside the
        // Fish settings.
        var herring=Item(Herring,"Fish1","Silver herring","A silver flash from a coastal shoal. Cook it, chop it for shark chum, or fish it whole for swordfish.","silver-herring",.18f,40); var fish=herring.ItemPrefab.GetComponent<Fish>(); fish.m_name="Silver herring"; fish.m_pickupItem=herring.ItemPrefab; fish.m_speed=1.55f; fish.m_turnRate=120f; fish.m_minDepth=.35f; fish.m_maxDepth=1.5f; fish.m_height=.035f; fish.m_jumpChance=0f; fish.m_avoidRange=150f; fish.m_avoidSpeedScale=1f; fish.m_swimRange=5f; herring.ItemPrefab.AddComponent<HerringSwimmer>();
        var shark=Item(Shark,"FishRaw","Boreal shark","A heavy northern shark hauled over the gunwale.","boreal-shark",12f,5); var sword=Item(Sword,"FishRaw","Ocean swordfish","A long-billed hunter taken on the heavy rod.","ocean-swordfish",10f,5);
        // Shark and swordfish are retyped as fish, and Floating is added unless the template
        // already has it.
        foreach(var item in new[]{shark,sword}){item.ItemDrop.m_itemData.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Fish; if(!item.ItemPrefab.GetComponent<Floating>())item.ItemPrefab.AddComponent<Floating>();}
        ChummedShark.Register(shark.ItemPrefab,false);
        ChummedShark.Register(sword.ItemPrefab,true);
        var chum=Item(Chum,"FishingBait","Herring chum","Chopped silver herring. Use it over the side to draw a hunting shark, or on a mounted heavy sea rod to fish for one. Seek deep northern or far offshore waters.","herring-chum",.3f,30);
        // Overrides the bait template's item type and ammo type.
        chum.ItemDrop.m_itemData.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Material; chum.ItemDrop.m_itemData.m_shared.m_ammoType="";
        Recipe(chum,"piece_cauldron",1,3,(Herring,2));
        // The rod needs a level 3 forge and 16 Blackwood, 6 FlametalNew and 8 LinenThread.
        Recipe(Item(Rod,"FineWood","Heavy sea rod","Fit to a boat's harpoon holder. Look for a fin in the deep. Draw a shark alongside with chum, or a swordfish with whole herring.","heavy-sea-rod",6f,1),"forge",3,1,("Blackwood",16),("FlametalNew",6),("LinenThread",8));
    }
    public void Dispose() { PrefabManager.OnVanillaPrefabsAvailable-=Register; harmony.UnpatchSelf(); items.Clear(); }
}
