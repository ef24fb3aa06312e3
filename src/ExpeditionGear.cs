/*
 * Registers the boat hook, the fish hold kits and the catch journal as craftable items with
 * recipes once vanilla prefabs are available, then runs the local player's use of them. Harmony
 * prefixes send item use and journal right-clicks here, and they block inventory clicks and world
 * interaction while a panel is open or a buoy is hooked. Update retries pending hook and hold
 * requests for up to five seconds, refreshes buoy markers every two seconds, and draws and hauls
 * the hooked buoy. Close and ReleaseHook clear the shared panel and hook state, and Dispose calls
 * both before unpatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    /// <summary>
    /// The constructor publishes the live instance through Instance so the static patches can reach
    /// it, and Dispose clears it only while it still points here.
    /// </summary>
    internal sealed class ExpeditionGear : IDisposable
    {
        internal static ExpeditionGear Instance;
        /// <summary>
        /// Gear is recognised by prefab name: Has and the use patch compare an item's
        /// m_dropPrefab.name against these strings.
        /// </summary>
        internal const string Hook = "BA_BoatHook", HoldKit = "BA_FishHoldKit", Journal = "BA_CatchJournal";
        internal readonly ConfigEntry<float> HookReach;
        readonly Harmony _harmony; readonly ManualLogSource _log;
        readonly List<CustomItem> _items = new List<CustomItem>();
        readonly List<Recipe> _recipes = new List<Recipe>();
        /// <summary>
        /// Hooked is a pot whose TryHook succeeded; it stays set until ReleaseHook, which Update
        /// calls once RefreshHook fails.
        /// </summary>
        internal LobsterPot Hooked; BoatFishHold _openHold; bool _journalOpen; GameObject _shield,_hookVisual;
        Material _hookMaterial,_shaftMaterial,_metalMaterial;
        LineRenderer _hookLine; Transform _hookShaft; LineRenderer _hookHead;
        float _markerAt;
        /// <summary>
        /// A pending target is one whose TryHook or Acquire failed; Update keeps retrying it until
        /// the matching deadline, five seconds after the request, and then gives up its authority
        /// claim.
        /// </summary>
        LobsterPot _pendingHook; BoatFishHold _pendingHold;
        float _hookWaitUntil,_holdWaitUntil;
        /// <summary>
        /// The click patch reads this flag, so while either panel is shown, inventory selection,
        /// right-click and crafting are all swallowed.
        /// </summary>
        internal bool IsOpen => _openHold != null || _journalOpen;
        internal ExpeditionGear(ConfigFile config, ManualLogSource log){Instance=this;_log=log;
            // Defaults to 12 m and is limited to 6–18 m; UseHook reads the current value on every
            // use.
            HookReach=config.Bind("Expeditions","BoatHookReach",12f,new ConfigDescription("Maximum boat-hook reach in metres.",new AcceptableValueRange<float>(6f,18f),new ConfigurationManagerAttributes{IsAdminOnly=true}));
            PrefabManager.OnVanillaPrefabsAvailable+=Register;_harmony=new Harmony("lorlatia.valheim.betterangling.expeditions");
            // Each patch class is applied through its own processor, so a new patch class takes
            // effect only once it is added to this array.
            foreach(var t in new[]{typeof(ExpeditionUsePatch),typeof(RecoveredHoldWeightPatch), typeof(RecoveredHoldTeleportPatch),typeof(JournalReadPatch),typeof(ExpeditionClickPatch),typeof(HookedInteractPatch),typeof(JournalRodPatch),typeof(JournalLandingPatch),typeof(BuoyPinLabelPatch),typeof(ShipChestTakeAllPatch)})_harmony.CreateClassProcessor(t).Patch();}
        /// <summary>
        /// The count check makes Register run only once, even if the prefabs-available event fires
        /// again.
        /// </summary>
        void Register(){if(_items.Count>0)return;
            Add(Hook,"Boat hook","Use from inventory/hotbar aboard a boat to hook the buoy you face within 12m. Hold Use to haul. Alternate Use or using the hook again releases it; leaving the boat releases it too.","SpearChitin","FineWood:6,Bronze:2,LeatherScraps:2","forge",1,2);
            Add(HoldKit,"Fish hold kit","Use aboard a boat to install a 24-slot fish-only hold amidships. Net/pot catches try it first. Stored fish add their full weight to the boat. Craft metal hold kits at the forge to expand it; the kit floats with saved catch if the boat sinks.","Wood","FineWood:20,BronzeNails:10,DeerHide:4","piece_workbench",2,8);
            // The first catalog entry is skipped because it is the kit added on the previous line,
            // which is why ValidateRegistered expects All.Length + 2 items. Weight grows with
            // capacity: a 48-slot kit weighs 8 + (48 − 24) × 0.15 = 11.6.
            foreach(var kit in FishHoldCatalog.All.Skip(1))Add(kit.Prefab,kit.Metal+" fish hold kit","Install or upgrade aboard a boat: "+kit.Slots+" fish slots. Upgrading keeps all catch and returns the previous empty kit. Floats with its catch if the boat sinks.","Wood",kit.Costs,"forge",kit.Station,8+(kit.Slots-24)*.15f);
            Add(Journal,"Catch journal","Your catches, your personal bests and the tales you picked up at sea. Right-click this book in your inventory to read.","LeatherScraps","LeatherScraps:4,Feathers:2,Coal:1","piece_workbench",1,.5f);}
        /// <summary>
        /// Clones the template prefab and turns it into a single-stack, single-quality material
        /// with no durability, effects or value. It then registers the item and a one-item recipe,
        /// and throws on any failure, which stops the rest of Register.
        /// </summary>
        void Add(string prefab,string name,string description,string template,string costs,string station,int level,float weight)
        {var item=new CustomItem(prefab,template);var s=item.ItemDrop.m_itemData.m_shared;s.m_name=name;s.m_description=description;s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_maxStackSize=1;s.m_maxQuality=1;s.m_weight=weight;s.m_useDurability=false;
            // Hold kits get a Floating component, reused from the template if it has one, so a
            // dropped kit floats 0.2 above the water line.
            s.m_ammoType="";s.m_consumeStatusEffect=null;s.m_equipStatusEffect=null;s.m_value=0;if(prefab==Journal)MarineItemArt.Apply(item.ItemPrefab);if(UtilityItemArt.HasArt(prefab))UtilityItemArt.Apply(item.ItemPrefab);if(FishHoldCatalog.IsKit(item.ItemDrop.m_itemData)){var f=item.ItemPrefab.GetComponent<Floating>()??item.ItemPrefab.AddComponent<Floating>();f.m_waterLevelOffset=.2f;f.m_force=1f;}
            if(!ItemManager.Instance.AddItem(item))throw new Exception("Could not register "+prefab);_items.Add(item);
            // Costs use "Name:Amount" pairs separated by commas, for example
            // "FineWood:6,Bronze:2". The parser rejects names that do not resolve to a prefab, and
            // its error message is thrown.
            if(!IngredientParser.TryParse(costs,n=>PrefabManager.Instance.GetPrefab(n)!=null,out var ingredients,out string error))throw new Exception(error);
            // The station is looked up by prefab name, so "forge" and "piece_workbench" must
            // exist, and the recipe needs at least the given station level.
            var recipe=ScriptableObject.CreateInstance<Recipe>();recipe.name="Recipe_"+prefab;recipe.m_item=item.ItemDrop;recipe.m_enabled=true;recipe.m_amount=1;recipe.m_minStationLevel=level;recipe.m_craftingStation=PrefabManager.Instance.GetPrefab(station).GetComponent<CraftingStation>();
            recipe.m_resources=ingredients.Select(c=>new Piece.Requirement{m_resItem=PrefabManager.Instance.GetPrefab(c.Item).GetComponent<ItemDrop>(),m_amount=c.Amount}).ToArray();if(!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe,false,false)))throw new Exception("Could not register "+recipe.name);_recipes.Add(recipe);}
        /// <summary>
        /// Returns false for a null player and ignores items that have no drop prefab.
        /// </summary>
        internal static bool Has(Player player,string prefab)=>player!=null&&player.GetInventory().GetAllItems().Any(i=>i.m_dropPrefab!=null&&i.m_dropPrefab.name==prefab);
        /// <summary>
        /// Acts as a toggle: if a buoy is hooked or a request is pending, it releases it and
        /// returns true. Otherwise the hook must be carried and the player must be aboard a boat.
        /// </summary>
        internal bool UseHook(Player player){if(Hooked!=null||_pendingHook!=null){ReleaseHook();LobsterFishing.Say(player,"Boat hook released.");return true;}if(!Has(player,Hook)||BoatFishHold.Aboard(player)==null){LobsterFishing.Say(player,"Use the boat hook from aboard a boat.");return false;}
            var forward=GameCamera.instance!=null?GameCamera.instance.transform.forward:player.transform.forward;
            // A pot qualifies if it is not redeemed, lies within HookReach of the player and is
            // roughly in view. The dot-product limit of 0.55 allows about 57° off the camera's
            // forward direction: a pot dead ahead scores near 1, and one off to the side scores 0
            // and is rejected. The nearest qualifying pot wins.
            var target=LobsterPot.All.Where(p=>p!=null&&p.Data!=null&&!p.Data.GetBool("BA_pot_redeemed")&&Vector3.Distance(player.transform.position,p.transform.position)<=HookReach.Value&&Vector3.Dot(forward.normalized,(p.transform.position-player.GetEyePoint()).normalized)>.55f).OrderBy(p=>Vector3.Distance(player.transform.position,p.transform.position)).FirstOrDefault();
            // If TryHook fails, the pot is queued as pending and true is returned because a
            // request was made; Update finishes the hook later.
            if(target==null){LobsterFishing.Say(player,"Face an available pot buoy within "+HookReach.Value.ToString("F0")+"m.");return false;}if(!target.TryHook(player)){_pendingHook=target;_hookWaitUntil=Time.time+5;LobsterFishing.Say(player,"Requesting buoy access. Another crew member may be using it.");return true;}Hooked=target;BuoyMarkers.Track(player,target);LobsterFishing.Say(player,"Buoy hooked. Hold Use to haul when ready; Alternate Use releases the hook.");return true;}
        /// <summary>
        /// Gives up both the active hook and any pending authority claim. It destroys the cloned
        /// materials one by one, because destroying the visual's GameObject does not destroy
        /// materials assigned through sharedMaterial.
        /// </summary>
        internal void ReleaseHook(){if(Hooked!=null)Hooked.ReleaseHook(Player.m_localPlayer);Hooked=null;if(_pendingHook!=null)ExpeditionAuthority.For(_pendingHook.gameObject).Release(Player.m_localPlayer);_pendingHook=null;if(_hookVisual!=null)UnityEngine.Object.Destroy(_hookVisual);_hookVisual=null;_hookLine=null;if(_hookMaterial!=null)UnityEngine.Object.Destroy(_hookMaterial);_hookMaterial=null;if(_shaftMaterial!=null)UnityEngine.Object.Destroy(_shaftMaterial);_shaftMaterial=null;if(_metalMaterial!=null)UnityEngine.Object.Destroy(_metalMaterial);_metalMaterial=null;_hookShaft=null;_hookHead=null;}
        /// <summary>
        /// Marker network updates run before the player checks, so they continue without a local
        /// player; a missing, dead or teleporting player closes everything.
        /// </summary>
        internal void Update(){BuoyMarkers.UpdateNetwork();var player=Player.m_localPlayer;if(player==null||player.IsDead()||player.IsTeleporting()){Close();ReleaseHook();return;}
            // While the hold panel is open, Acquire is called every frame, and losing the hold
            // closes the panel just as hiding the inventory or opening the menu does.
            if(IsOpen&&(!InventoryGui.IsVisible()||Menu.IsVisible()||(_openHold!=null&&!_openHold.Acquire(player))))Close();
            // The pending hold is cleared before OpenHold runs, because OpenHold calls Close, and
            // Close would otherwise release the claim that was just acquired.
            if(_pendingHold!=null){if(Time.time>_holdWaitUntil||!_pendingHold.CanOperate(player)){ExpeditionAuthority.For(_pendingHold.gameObject).Release(player);_pendingHold=null;LobsterFishing.Say(player,"Fish hold is busy or out of reach.");}else if(_pendingHold.Acquire(player)){var hold=_pendingHold;_pendingHold=null;OpenHold(player,hold);}}
            // Null Data means the pot's network data is gone, which is treated like a timeout.
            if(_pendingHook!=null){if(Time.time>_hookWaitUntil||_pendingHook.Data==null){ReleaseHook();LobsterFishing.Say(player,"Buoy is busy or out of reach.");}else if(_pendingHook.TryHook(player)){Hooked=_pendingHook;_pendingHook=null;BuoyMarkers.Track(player,Hooked);LobsterFishing.Say(player,"Buoy hooked. Hold Use to haul when ready.");}}
            // Markers refresh at most every two seconds, and only while a ZNet instance exists.
            if(Time.time>=_markerAt&&ZNet.instance!=null){_markerAt=Time.time+2;BuoyMarkers.Refresh(player);}
            // The hook is drawn only when rendering is available. Holding Use hauls, and holding
            // Use together with AltPlace releases the hook instead.
            if(Hooked==null)return;if(!Hooked.RefreshHook(player)){ReleaseHook();return;}if(!Application.isBatchMode)DrawHook(player);if(!BoatFishing.CanInput())return;if(ZInput.GetButton("Use")||ZInput.GetButton("JoyUse")){if(ZInput.GetButton("AltPlace")||ZInput.GetButton("JoyAltPlace"))ReleaseHook();else Hooked.InteractAtBuoy(player,true,false);}}
        /// <summary>
        /// Builds the visual once, lazily, and then repositions it every frame until ReleaseHook
        /// destroys it.
        /// </summary>
        void DrawHook(Player player)
        {
            if(_hookVisual==null)
            {
                _hookVisual=new GameObject("BA_BoatHookLine");
                _hookLine=_hookVisual.AddComponent<LineRenderer>();
                // These cloned materials are owned here and are destroyed only in ReleaseHook.
                _hookMaterial=RigVisual.CloneNativeMaterial(null,RigMaterialKind.Rope);
                _hookLine.sharedMaterial=_hookMaterial;
                _hookLine.positionCount=3;
                _hookLine.startWidth=_hookLine.endWidth=.045f;
                _hookLine.generateLightingData=true;
                _shaftMaterial=RigVisual.CloneNativeMaterial(null,RigMaterialKind.Wood);
                _metalMaterial=RigVisual.CloneNativeMaterial(null,RigMaterialKind.Metal);
                var shaft=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                shaft.name="Boat hook shaft";
                shaft.transform.SetParent(_hookVisual.transform,false);
                // Destroy is deferred to the end of the frame, so the collider is disabled first
                // to keep it out of physics during this frame.
                shaft.GetComponent<Collider>().enabled=false;
                UnityEngine.Object.Destroy(shaft.GetComponent<Collider>());
                shaft.GetComponent<Renderer>().sharedMaterial=_shaftMaterial;
                _hookShaft=shaft.transform;
                var head=new GameObject("Curved boat hook");
                head.transform.SetParent(_hookVisual.transform,false);
                _hookHead=head.AddComponent<LineRenderer>();
                _hookHead.sharedMaterial=_metalMaterial;
                _hookHead.positionCount=9;
                _hookHead.startWidth=_hookHead.endWidth=.055f;
                _hookHead.generateLightingData=true;
            }
            // The Unity cylinder primitive is 2 units tall, so a Y scale of 1.2 makes it 2.4 m
            // long. Placing its centre 1.2 m along the direction makes the shaft span from this
            // point to 2.4 m out, which is where the rope begins.
            var from=player.GetEyePoint()-Vector3.up*.45f;
            var direction=(Hooked.transform.position-from).normalized;
            _hookShaft.position=from+direction*1.2f;
            _hookShaft.rotation=Quaternion.FromToRotation(Vector3.up,direction);
            _hookShaft.localScale=new Vector3(.045f,1.2f,.045f);
            // The rope runs from the shaft tip, through a point 65% of the way to the buoy raised
            // by 0.15, to 0.3 above the buoy.
            _hookLine.SetPositions(new[]{from+direction*2.4f,Vector3.Lerp(from,Hooked.transform.position,.65f)+Vector3.up*.15f,Hooked.transform.position+Vector3.up*.3f});
            for(int i=0;i<9;++i)
            {
                // The nine points sweep 1.6π (288°) on a 0.18 radius, from angle 0 at i = 0 to
                // 1.6π at i = 8. They lie in the world X–Y plane, so the curve does not turn with
                // the camera.
                float angle=i/8f*Mathf.PI*1.6f;
                _hookHead.SetPosition(i,Hooked.transform.position+Vector3.up*.3f+new Vector3(Mathf.Cos(angle)*.18f,Mathf.Sin(angle)*.18f,0));
            }
        }
        /// <summary>
        /// A failed Acquire queues the hold for five seconds and returns false. On success, any
        /// previous panel is closed first.
        /// </summary>
        internal bool OpenHold(Player player,BoatFishHold hold){if(!hold.Acquire(player)){_pendingHold=hold;_holdWaitUntil=Time.time+5;LobsterFishing.Say(player,"Requesting fish hold access. Another crew member may be using it.");return false;}Close();_openHold=hold;Shield();return true;}
        internal void OpenJournal(Player player){if(!Has(player,Journal)){LobsterFishing.Say(player,"Carry a catch journal to read your records.");return;}Close();_journalOpen=true;Shield();}
        /// <summary>
        /// The overlay canvas is sorted at short.MaxValue − 6 (32761) so it draws above the
        /// inventory it covers.
        /// </summary>
        void Shield() {if(TackleBag.Instance is TackleBag bag)bag.Close();InventoryGui.instance.Show(null);_shield=new GameObject("BA_ExpeditionInputShield",typeof(RectTransform),typeof(Canvas),typeof(GraphicRaycaster));var c=_shield.GetComponent<Canvas>();c.renderMode=RenderMode.ScreenSpaceOverlay;c.sortingOrder=short.MaxValue-6;
            // A full-screen raycast target catches clicks meant for the inventory underneath. It
            // is tinted dark for the journal and left clear for the hold, and cullTransparentMesh
            // is turned off so the clear backdrop is not culled.
            var blocker=new GameObject("Block inventory clicks",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image)); blocker.transform.SetParent(_shield.transform,false);var blockerRect=blocker.GetComponent<RectTransform>();blockerRect.anchorMin=Vector2.zero;blockerRect.anchorMax=Vector2.one;blockerRect.offsetMin=blockerRect.offsetMax=Vector2.zero;var blockerImage=blocker.GetComponent<Image>();blockerImage.color=_journalOpen?new Color(.025f,.02f,.015f,.82f):Color.clear;blockerImage.raycastTarget=true;((Graphic)blockerImage).canvasRenderer.cullTransparentMesh=false;
            // Each panel is given Close as its close callback, so closing from inside a panel
            // takes the same path as closing from Update.
            if(_openHold!=null)_shield.AddComponent<FishHoldPanel>().Initialize(_openHold,Close);if(_journalOpen)_shield.AddComponent<CatchJournalPanel>().Initialize(Close);}
        /// <summary>
        /// Every step checks for null first, so calling this with nothing open only resets the
        /// fields.
        /// </summary>
        internal void Close(){_openHold?.Release(Player.m_localPlayer);_openHold=null;if(_pendingHold!=null)ExpeditionAuthority.For((_pendingHold).gameObject).Release(Player.m_localPlayer);_pendingHold=null;_journalOpen=false;if(_shield!=null)UnityEngine.Object.Destroy(_shield);_shield=null;}
        /// <summary>
        /// Draws a 560 × 62 box centred horizontally, 145 px above the bottom of the screen. Haul
        /// progress is a fraction, so 0.374 shows as "37%".
        /// </summary>
        internal void DrawStatus() {if(Hooked==null||Hooked.Data==null||!BoatFishing.CanInput()||Hud.instance==null||!Hud.instance.IsVisible()||Hud.IsUserHidden())return; string text="Buoy hooked | "+BuoyMarkers.Status(Hooked.Data)+" | Haul "+(Hooked.Data.GetFloat("BA_pot_progress")*100).ToString("F0")+"%\nHold Use to haul | Alternate Use releases the hook";GUI.Box(new Rect((Screen.width-560)/2,Screen.height-145,560,62),text);}
        /// <summary>
        /// Expects the hook, the journal and one kit per catalog entry, one recipe per item, each
        /// prefab found in ObjectDB by name, and each recipe in ObjectDB's recipe list. Dispose
        /// closes panels and releases the hook before unpatching.
        /// </summary>
        internal bool ValidateRegistered(){bool registered=_items.Count==FishHoldCatalog.All.Length+2&&_recipes.Count==_items.Count&&_items.All(i=>ObjectDB.instance.GetItemPrefab(i.ItemPrefab.name)==(i.ItemPrefab).gameObject)&&_recipes.All(r=>ObjectDB.instance.m_recipes.Contains(r));_log.LogInfo("Expedition gear registration: "+registered);return registered;} public void Dispose(){Close();ReleaseHook();BuoyMarkers.Dispose();PrefabManager.OnVanillaPrefabsAvailable-=Register;_harmony.UnpatchSelf();if(Instance==this)Instance=null;}
    }
    /// <summary>
    /// Applies only to the local player using an item that has a drop prefab. Returning false skips
    /// the game's UseItem, so kits install aboard a boat, or show a hint if the player is not
    /// aboard, instead of being used normally.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid),"UseItem")] static class ExpeditionUsePatch{static bool Prefix(Humanoid __instance,ItemDrop.ItemData item){if((__instance)!=(Player.m_localPlayer)||(item!=null?(item.m_dropPrefab):null)==null)return true;var player=Player.m_localPlayer;if(FishHoldCatalog.IsKit(item)){var fishHold=BoatFishHold.Aboard(player);if(fishHold==null)LobsterFishing.Say(player,"Board a fishing boat to install a fish hold.");else fishHold.Install(player,item);return false;}
        // The hook runs only if the item is still in the player's inventory, and using the journal
        // from the hotbar just points to right-clicking it.
        switch(item.m_dropPrefab.name){case ExpeditionGear.Hook:if(player.GetInventory().ContainsItem(item))ExpeditionGear.Instance.UseHook(player);return false;case ExpeditionGear.Journal:LobsterFishing.Say(player,"Right-click the catch journal in your inventory to read it.");return false;}return true;}}
    /// <summary>
    /// Always returns false for the journal, so the game's right-click never runs for it. The
    /// journal opens only when no panel is open and the click came from the player's own inventory
    /// grid. IsOpen == false is also false when Instance is null.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui),"OnRightClickItem")] static class JournalReadPatch{static bool Prefix(InventoryGrid grid,ItemDrop.ItemData item){if((item!=null?item.m_dropPrefab?.name:null)!="BA_CatchJournal")return true;var player=Player.m_localPlayer;if(player!=null&&!player.IsDead()&&!player.IsTeleporting()){if(ExpeditionGear.Instance?.IsOpen==false&&grid.GetInventory()==player.GetInventory()&&player.GetInventory().ContainsItem(item))ExpeditionGear.Instance.OpenJournal(player);}return false;}}
    /// <summary>
    /// OnRightClickItem is also prefixed by JournalReadPatch; this prefix blocks all three handlers
    /// whenever a panel is open.
    /// </summary>
    [HarmonyPatch] static class ExpeditionClickPatch{static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(InventoryGui),"OnSelectedItem");yield return AccessTools.Method(typeof(InventoryGui),"OnRightClickItem");yield return AccessTools.Method(typeof(InventoryGui),"OnCraftPressed");}static bool Prefix()=>ExpeditionGear.Instance?.IsOpen!=true;}
    /// <summary>
    /// While a buoy is hooked, the local player's world interaction is skipped, which leaves the
    /// Use button to Update's hauling.
    /// </summary>
    [HarmonyPatch(typeof(Player),"Interact")] static class HookedInteractPatch{static bool Prefix(Player __instance)=>(__instance)!=(Player.m_localPlayer)||ExpeditionGear.Instance?.Hooked==null;}
}
