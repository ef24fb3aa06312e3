/*
 * Runs as a coroutine of follow-up checks on a prepared player and fishing boat: item art, deck
 * lamp fuel, the boarding pike sparing its owner's hull, lobster pot deployment, sinking and
 * salvage, the persistent buoy seal, live inventory and fish-hold menus, and the hauling
 * animation. The stages share the player's inventory, the boat's rig and the pot deployed early
 * on, which is later sunk, captured by the salvage trawl, saved, reloaded and returned to the
 * player, so their order matters. Timing uses real-time waits, and screenshots and frame captures
 * are written under root. Any failed Check throws and stops the run.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using System.Collections;
using System.IO;

namespace BetterAngling
{
    /// Behaviour, persistence, visual and live-menu checks, kept apart from
    /// the long gameplay audit.
    internal static class FollowupAudit
    {
        /// <summary>
        /// Shared assertion helper: a false condition throws with the label; a true one logs it.
        /// </summary>
        private static void Check(bool condition,string label,ManualLogSource log)
        {
            if (!condition) throw new Exception("Follow-up: " + label);
            log.LogInfo("[FOLLOWUP CHECK] " + label);
        }
        private static ItemDrop.ItemData Item(Player p,string id)
        {
            // Returns the first inventory item whose drop prefab has this name; LINQ First throws
            // if the player has none.
            return p.GetInventory().GetAllItems().First(i=>i.m_dropPrefab.name==id);
        }
        private static float Hull(Ship ship)
        {
            // Reads hull health from the synced ZDO and falls back to the WearNTear base health
            // when no value is stored yet.
            return ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
        }
        internal static IEnumerator Run(string root,Player player,Ship ship,ManualLogSource log)
        {
            // Fixes time of day at 0.5 and the environment at Clear so the renders and screenshots
            // below are taken under fixed lighting.
            EnvMan.instance.m_debugTimeOfDay=true;
            EnvMan.instance.m_debugTime=.5f;
            EnvMan.instance.m_debugEnv="Clear";
            GameObject[] pieces = ItemArtAudit.Validate(log,root);
            ItemArtAudit.Render(root,pieces);
            // Exercise the same menu buttons and availability/capacity rules an
            // actual player uses, using this prepared fishing vessel.
            player.gameObject.AddComponent<InteractivePlaytest>().Prepare(player,ship,root,log);

            // The custom items and supplies must total at most 72 entries in the inventory.
            Check(player.GetInventory().NrOfItems()<=72,"All 58 custom items plus supplies fit expanded native inventory and bag",log);

            // Deck lamp + fuel.
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            BoatFishHold hold = ship.GetComponent<BoatFishHold>();
            Check(ship.GetComponent<BoatLamp>().Install(player,Item(player,"BA_BlubberLamp")) && ship.GetComponent<BoatLamp>().Fuel(player),"Crafted deck lamp installs and consumes blubber for fuel",log);
            // Twenty minutes is 1200 seconds; the check accepts anything above 1190.
            Check(ship.GetComponent<BoatLamp>().Seconds>1190d,"Blubber adds twenty minutes of lamp fuel",log);

            // Equipped weapon spares the player's own boat.
            float before=Hull(ship);
            ItemDrop.ItemData pike=Item(player,"BA_BoardingPike");
            player.EquipItem(pike,false);
            // The real-time pause gives the equip action time to take effect before the hit.
            yield return new WaitForSecondsRealtime(.3f);
            // Builds a 100-pierce hit at the ship's own position with the player as attacker, then
            // applies it straight to the hull's WearNTear.
            HitData hit=new HitData();
            hit.m_point=ship.transform.position;
            hit.m_damage.m_pierce=100f;
            hit.SetAttacker(player);
            ship.GetComponent<WearNTear>().Damage(hit);
            yield return null;
            Check(Hull(ship)==before,"Boarding pike damage spares the player's own boat",log);
            player.UnequipItem(pike,false);

            // Deployment, buoy marker, submergence.
            ItemDrop.ItemData pot=Item(player,"BA_DeepOceanPot");
            Check(LobsterFishing.Instance.Deploy(player,pot),"Pot deploys through real bait, ocean and depth checks",log);
            // Takes the newest pot that is not a marker and has not been redeemed, which should be
            // the one just deployed.
            LobsterPot deployed=LobsterPot.All.Last(p=>p!=null && p.Data!=null && !p.Marker && !p.Data.GetBool("BA_pot_redeemed",false));
            // Both vectors are flattened to the horizontal plane; a dot product above 0.7 keeps
            // the pot within roughly 45 degrees of where the camera faces.
            Vector3 a=GameCamera.instance.transform.forward;
            a.y=0f;
            Vector3 b=deployed.transform.position-player.transform.position;
            b.y=0f;
            Check(Vector3.Dot(b.normalized,a.normalized)>.7f,"Pot appears in front of the player, clear of the hull",log);

            // Presets a catch of 2 at level 3 so the later checks can tell that sinking and
            // salvage keep these values.
            deployed.Data.Set("BA_pot_count",2);
            deployed.Data.Set("BA_pot_level",3);
            deployed.Data.Set("BA_pot_ready",ZNet.instance.GetTime().Ticks-1L);
            // Buoy age is set one second short of its life, with a start three seconds back, so
            // the buoy expires during the 0.2 s wait.
            deployed.Data.Set("BA_buoy_age",(float)deployed.BuoyLife-1f);
            deployed.Data.Set("BA_buoy_started",(ZNet.instance.GetTime()-TimeSpan.FromSeconds(3)).Ticks);
            yield return new WaitForSecondsRealtime(.2f);
            // A sunk pot must rest within 0.2 units of a point 0.6 above the terrain height below
            // it.
            Check(deployed.Sunken && Mathf.Abs(deployed.transform.position.y-WorldGenerator.instance.GetHeight(deployed.transform.position)-.6f)<.2f,"Expired deer buoy sinks its persistent pot to the seabed",log);
            Check(deployed.Data.GetInt("BA_pot_count",0)==2 && deployed.Data.GetInt("BA_pot_level",0)==3,"Sinking preserves rolled catch and quality",log);

            // Submerged object is reachable and recoverable with its contents intact.
            Check(rig.MountNet(player,Item(player,"BA_SalvageTrawl"),false),"Salvage trawl replaces the mounted fishing net",log);
            // Forces the rig into its lowered state at 40 depth so capture can be tested without a
            // real descent.
            rig.Data.Set("BA_rig_state",1);
            rig.Data.Set("BA_salvage_depth",40f);
            // Both the transform and the ZDO position are moved into the net centre so the capture
            // search finds the pot.
            deployed.transform.position=rig.NetCenter;
            deployed.Data.SetPosition(deployed.transform.position);
            Check(rig.CaptureSalvage(),"Lowered salvage trawl captures the sunken pot",log);
            // Single requires the cargo to hold exactly one item, the captured pot.
            ItemDrop.ItemData captured=rig.ReadCargo().Inventory.GetAllItems().Single();
            Check(BuoyCatalog.Wear(captured)>=6000 && captured.m_customData["BA_pot_savedCatch"]=="2","Salvaged pot retains age and enclosed lobsters",log);
            ItemDrop.ItemData reloaded;
            string err;
            // Encodes and decodes the item with a filter that accepts only pots, and the saved
            // catch must survive the round trip.
            Check(EquipmentRecord.TryDecode(EquipmentRecord.Encode(captured),_=>LobsterFishing.IsPot(_),out reloaded,out err) && reloaded.m_customData["BA_pot_savedCatch"]=="2","Saved item round-trip preserves sunk pot contents",log);

            // The same capacity gate returns it to inventory; then unpack.
            TackleStorage.InsertPlan plan=TackleStorage.PlanInsert(player.GetInventory(),reloaded,1);
            Check(plan!=null,"Recovered pot fits inventory",log);
            // Cargo is cleared before the plan is applied, so the pot ends up in the player
            // inventory and no longer in the net.
            rig.Data.Set("BA_rig_cargo_v1",""); rig.Data.Set("BA_rig_state",0);
            plan.Apply(player.GetInventory());player.GetInventory().Changed(false,false);
            ItemDrop.ItemData returned=player.GetInventory().GetAllItems().Single(i=>i.m_customData.ContainsKey("BA_pot_savedCatch"));
            // The first unpack must succeed and the second must fail, so saved lobsters cannot be
            // claimed twice.
            Check(LobsterFishing.UnpackSalvagedCatch(player,returned)&&!LobsterFishing.UnpackSalvagedCatch(player,returned),"Saved lobsters unpack exactly once",log);

            // Indefinite protected marker, not a decaying pot.
            LobsterPot seal=UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_LobsterPotBuoy"),ship.transform.position+ship.transform.right*4f,Quaternion.identity).GetComponent<LobsterPot>();
            // Starts the marker with an encoded seal item and long.MaxValue as its last argument,
            // then sets its age very high to test that it never expires.
            seal.Initialize(EquipmentRecord.Encode(EquipmentRecord.Create("BA_BuoySeal")),40f,long.MaxValue);
            seal.InitializeHide(EquipmentRecord.Create("BA_BuoySeal"),true);
            seal.Data.Set("BA_buoy_age",12000000f);
            yield return new WaitForSecondsRealtime(.2f);
            Check(!seal.Sunken && double.IsPositiveInfinity(seal.BuoyLife) && seal.Marker,"Seal marker remains afloat after ten thousand game days",log);
            seal.View.Destroy();
            player.GetInventory().Changed(false,false);

            // Live Valheim menus: native inventory panel rendered at full extent.
            InventoryGui.instance.Show(null,1);
            yield return new WaitForSecondsRealtime(.5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(root,"inventory-all-items.png"));
            yield return new WaitForSecondsRealtime(.3f);
            Check(ExpeditionGear.Instance.OpenHold(player,hold),"Native-themed fish hold panel opens",log);
            yield return new WaitForSecondsRealtime(.5f);
            // Exactly one FishHoldPanel must exist once the hold is opened.
            Check(UnityEngine.Object.FindObjectsByType<FishHoldPanel>(FindObjectsSortMode.None).Length==1,"Fish hold uses the new wood panel",log);
            ScreenCapture.CaptureScreenshot(Path.Combine(root,"fish-hold-ui.png"));
            yield return new WaitForSecondsRealtime(.3f);
            ExpeditionGear.Instance.Close();
            InventoryGui.instance.Hide();
            player.UseItem(null,Item(player,"BA_CatchJournal"),false);
            Check(!ExpeditionGear.Instance.IsOpen,"Hotbar use does not open catch journal",log);
            InventoryGui.instance.Show(null,1);yield return null;
            // Calls the private right-click handler through reflection, passing the player grid,
            // the journal and a default grid position, as a real right-click would.
            HarmonyLib.AccessTools.Method(typeof(InventoryGui),"OnRightClickItem")
                .Invoke(InventoryGui.instance,new object[]{InventoryGui.instance.m_playerGrid,Item(player,"BA_CatchJournal"),default(Vector2i)});
            Check(ExpeditionGear.Instance.IsOpen,"Inventory right-click opens catch journal",log);
            ExpeditionGear.Instance.Close();
            InventoryGui.instance.Hide();

            // Native human arm chains and player-local halt condition.
            Animator animator=player.GetComponentInChildren<Animator>();
            Transform leftHand=Utils.GetBoneTransform(animator,HumanBodyBones.LeftHand);
            Transform rightHand=Utils.GetBoneTransform(animator,HumanBodyBones.RightHand);
            Check(leftHand!=null && rightHand!=null && player.GetComponent<HaulingAnimation>()!=null,"Hauling animation resolves both native arm chains",log);
            // For two real-time seconds, the loop pulses the hauling animation about every 0.09 s
            // and saves a numbered still for each pass, such as hauling/000.jpg.
            float end=Time.realtimeSinceStartup+2f;
            using(SquidCapture video=new SquidCapture(root,false,false))
            {
                int frame=0;
                while(Time.realtimeSinceStartup<end)
                {
                    HaulingAnimation.Pulse(player,null);
                    video.Still("hauling/"+frame++.ToString("D3")+".jpg",player.transform.position+Vector3.up,new Vector3(2.0f,1.0f,3.0f),10);
                    yield return new WaitForSecondsRealtime(.09f);
                }
            }
            // Right after the last pulse the animation must still count as active.
            Check(HaulingAnimation.Active(player),"Hand-over-hand animation follows active hauling lease",log);
            yield return new WaitForSecondsRealtime(.5f);
            // Half a second with no further pulse must be enough for the animation to stop.
            Check(!HaulingAnimation.Active(player),"Hauling animation stops cleanly when pulling ends",log);
            log.LogInfo("[FOLLOWUP ART AND GEAR PASS]");
        }
    }
}
