/*
 * Harmony patches that tie a harpooned sea creature to a ship-mounted rig instead of to the
 * thrower, along with the landing and tuning rules the rig code uses. Harpoon state lives in the
 * creature's ZDO, and only the ZDO owner writes it. SetAttacker writes the attacker, a fresh token
 * and a timestamp. UpdateStatusEffect records which rig holds the target. IsDone ends the effect
 * and clears those keys, and LineConnect reads the mounted key to redraw the rope. Squids with no
 * rig get their own pull and break handling. RigLanding takes one fish at a time out of stored
 * cargo, and RigRules holds clamped formulas for nets, tension, hauling and tiers.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace BetterAngling {
    [HarmonyPatch(typeof(SE_Harpooned),"SetAttacker")]
    internal static class RigAttackerPatch {
        /// <summary>
        /// For a Moby-kind creature, m_boss is cleared only while the original SetAttacker runs,
        /// and the character is passed on through __state. Both Postfix and Finalizer set it back,
        /// so an exception thrown by the original does not leave the flag cleared.
        /// </summary>
        static void Prefix(SE_Harpooned __instance,out Character __state){__state=__instance.m_character?.GetComponent<MarineCreature>()?.Kind==MarineKind.Moby?__instance.m_character:null;if(__state!=null)__state.m_boss=false;}
        static Exception Finalizer(Exception __exception,Character __state){if(__state!=null)__state.m_boss=true;return __exception;}
        static void Postfix(SE_Harpooned __instance,Character attacker,Character __state){
            if(__state!=null)__state.m_boss=true;
            ZNetView view=__instance.m_character?.GetComponent<ZNetView>();
            if(view!=null&&view.IsValid()&&view.IsOwner()){
                // With no attacker or a broken harpoon, the attacker and token are written as
                // empty values, so readers see no live harpoon.
                view.GetZDO().Set("BA_harpoon_attacker",attacker!=null&&!__instance.m_broken?attacker.GetZDOID():ZDOID.None);
                view.GetZDO().Set("BA_harpoon_mounted",ZDOID.None);
                view.GetZDO().Set("BA_harpoon_updated",ZNet.instance.GetTime().Ticks);
                // The "N" format gives 32 hex digits with no dashes, and each successful attach
                // gets a new value.
                view.GetZDO().Set("BA_harpoon_token",attacker!=null&&!__instance.m_broken?Guid.NewGuid().ToString("N"):"");
                // The pinned depth is the liquid level minus the creature's height, clamped to
                // 0.65–14. For example, a liquid level of 30 at y=27 gives 3, and y=31 gives −1,
                // which is raised to 0.65.
                if(__instance.m_character.GetComponent<MarineCreature>()?.Kind==MarineKind.Squid)view.GetZDO().Set("BA_squid_pinnedDepth",Mathf.Clamp(__instance.m_character.GetLiquidLevel()-__instance.m_character.transform.position.y,0.65f,14));
            }
        }
    }
    [HarmonyPatch(typeof(SE_Harpooned),"UpdateStatusEffect")]
    internal static class RigHarpoonUpdatePatch {
        /// <summary>
        /// Harmony runs this postfix even when the prefix skips the original. A tick is 100 ns, so
        /// 500*10000 ticks is 0.5 s: the timestamp is rewritten at most twice a second, or at once
        /// if the clock went backwards.
        /// </summary>
        static void Postfix(SE_Harpooned __instance){ZNetView view=__instance.m_character?.GetComponent<ZNetView>();if(view==null||!view.IsValid()||!view.IsOwner())return;long now=ZNet.instance.GetTime().Ticks;long last=view.GetZDO().GetLong("BA_harpoon_updated",0);if(now<last||now-last>=500*10000L)view.GetZDO().Set("BA_harpoon_updated",now);}
        static bool Prefix(SE_Harpooned __instance,float dt){
            // With no rig, only squids are handled here; every other creature falls through to the
            // original. The squid is pulled toward its attacker, and the line slack is scaled by
            // one minus LerpStep over baseDistance/2 to baseDistance. The harpoon breaks once the
            // distance exceeds baseDistance by more than breakDistance, for example past 25 when
            // base is 10 and break is 15.
            ShipFishingRig rig=ShipFishingRig.ForTarget(__instance.m_character);if(rig==null){Character fish=__instance.m_character;if(fish==null||fish.GetComponent<MarineCreature>()?.Kind!=MarineKind.Squid)return true;__instance.m_time+=dt;Character attacker=__instance.m_attacker;Character target=__instance.m_character;if(attacker==null||attacker.IsDead()||__instance.m_broken){__instance.m_broken=true;return false;}Rigidbody body=target.GetComponent<Rigidbody>();float distance=Vector3.Distance(attacker.transform.position,target.transform.position);if(body!=null&&target.GetStandingOnShip()==null&&!target.IsAttached())Utils.Pull(body,attacker.transform.position,__instance.m_baseDistance,__instance.m_pullSpeed,__instance.m_pullForce,__instance.m_smoothDistance,true,true,__instance.m_forcePower);if(__instance.m_line!=null)__instance.m_line.SetSlack((1-Utils.LerpStep(__instance.m_baseDistance/2f,__instance.m_baseDistance,distance))*__instance.m_maxLineSlack);if(distance-__instance.m_baseDistance>__instance.m_breakDistance)__instance.m_broken=true;return false;}Character character=__instance.m_character;ZNetView view=character.GetComponent<ZNetView>();
            // A peer that does not own the creature runs the original update, because only the
            // owner may move it and write its ZDO.
            if(view==null||!view.IsValid()||!view.IsOwner())return true;
            __instance.m_time+=dt;
            // This mounted key is what makes IsDone finish non-rig harpoon effects and makes
            // LineConnect aim at the anchor.
            view.GetZDO().Set("BA_harpoon_mounted",rig.View.GetZDO().m_uid);
            Rigidbody rb=character.GetComponent<Rigidbody>();
            if(rb!=null&&character.GetStandingOnShip()==null&&!character.IsAttached())
                Utils.Pull(rb,rig.HarpoonAnchor,rig.RopeLength,__instance.m_pullSpeed,__instance.m_pullForce,__instance.m_smoothDistance,true,true,__instance.m_forcePower);
            // The rope is redirected to the rig's "BA_HarpoonAnchor" child and held at a fixed
            // small slack, instead of the slack depending on distance.
            if(__instance.m_line!=null){__instance.m_line.m_childObject="BA_HarpoonAnchor";__instance.m_line.SetPeer(rig.View);__instance.m_line.SetSlack(0.15f);}
            return false;
        }
    }
    [HarmonyPatch(typeof(SE_Harpooned),"IsDone")]
    internal static class RigHarpoonDonePatch {
        /// <summary>
        /// For a rig target, the effect ends only when the harpoon breaks or the creature dies. Any
        /// other effect on a creature whose ZDO has a mounted rig ends at once, leaving the rig as
        /// the only holder.
        /// </summary>
        static bool Prefix(SE_Harpooned __instance,ref bool __result){ShipFishingRig rig=ShipFishingRig.ForTarget(__instance.m_character);if(rig!=null){__result=__instance.m_broken||__instance.m_character.IsDead();return false;}ZNetView view=__instance.m_character?.GetComponent<ZNetView>();if(view!=null&&view.IsValid()&&view.GetZDO().GetZDOID("BA_harpoon_mounted")!=ZDOID.None){__result=true;return false;}return true;}
        /// <summary>
        /// When the effect is done, the owner clears the attacker, mounted and token keys. The
        /// timestamp key is left as it is.
        /// </summary>
        static void Postfix(SE_Harpooned __instance,bool __result){if(!__result)return;ZNetView view=__instance.m_character?.GetComponent<ZNetView>();if(view!=null&&view.IsValid()&&view.IsOwner()){view.GetZDO().Set("BA_harpoon_attacker",ZDOID.None);view.GetZDO().Set("BA_harpoon_mounted",ZDOID.None);view.GetZDO().Set("BA_harpoon_token","");}}
    }
    [HarmonyPatch(typeof(LineConnect),"LateUpdate")]
    internal static class RigLinePatch {
        /// <summary>
        /// This reads the synced ZDO, so every instance that sees the mounted key draws the line to
        /// the anchor child, not just the owner.
        /// </summary>
        static void Prefix(LineConnect __instance){ZNetView view=__instance.m_nview;if(view!=null&&view.IsValid()&&view.GetZDO().GetZDOID("BA_harpoon_mounted")!=ZDOID.None)__instance.m_childObject="BA_HarpoonAnchor";}
    }
    [HarmonyPatch(typeof(WearNTear),"Destroy")]
    internal static class RigDestroyPatch {
        /// <summary>
        /// This runs before the piece is destroyed, so each optional component can drop its
        /// contents. A missing component is skipped by the null-conditional call, and the doubloon
        /// is also searched for in child objects.
        /// </summary>
        static void Prefix(WearNTear __instance){__instance.GetComponent<ShipFishingRig>()?.DropOnDestruction();__instance.GetComponent<BoatFishHold>()?.DropOnDestruction();__instance.GetComponent<BoatLamp>()?.DropOnDestruction();__instance.GetComponentInChildren<PequodDoubloon>()?.DropOnDestruction();}
    }
    internal static class RigLanding {
        /// <summary>
        /// The first cargo entry is cloned to a single item, and the first stack of the Copy result
        /// is decremented, so cargo itself is not changed here. A stack of 3 leaves 2 in the
        /// encoded remainder, and a stack of 1 drops the entry. If the boat hold aboard takes the
        /// item, that result is returned. Otherwise TryLand places it in the player's inventory.
        /// </summary>
        internal static bool TryLandAboard(Inventory cargo,Player player,out ItemDrop.ItemData landed,out string remaining){landed=null;remaining=null;if(cargo.GetAllItems().Count>0){var items=cargo.GetAllItems();ItemDrop.ItemData template=items[0].Clone();template.m_stack=1;LandedFish.ClearNetTags(template);Inventory stored=TackleStorage.Copy(cargo);ItemDrop.ItemData stack=stored.GetAllItems()[0];int remain=stack.m_stack-1;stack.m_stack=remain;if(remain==0)stored.GetAllItems().RemoveAt(0);string encoded=TackleStorage.Encode(stored);if(BoatFishHold.Aboard(player)?.Store(player,template)==true){landed=template;remaining=encoded;return true;}}return TryLand(cargo,player.GetInventory(),out landed,out remaining);}
        internal static bool TryLand(Inventory cargo,Inventory destination,out ItemDrop.ItemData landed,out string remaining){
            landed=null;remaining=null;
            // An empty or non-fish cargo returns false with both out values left null.
            if(cargo.GetAllItems().Count==0)return false;
            var items=cargo.GetAllItems();ItemDrop.ItemData source=items[0];
            if(!TackleStorage.IsFish(source))return false;
            ItemDrop.ItemData template=source.Clone();template.m_stack=1;
            LandedFish.ClearNetTags(template);
            Inventory stored=TackleStorage.Copy(cargo);
            ItemDrop.ItemData stack=stored.GetAllItems()[0];int q=stack.m_stack-1;stack.m_stack=q;if(q==0)stored.GetAllItems().RemoveAt(0);
            string encoded=TackleStorage.Encode(stored);
            // On failure nothing is returned, so the caller keeps its existing cargo encoding.
            if(!destination.CanAddItem(template,1)||!destination.AddItem(template))return false;
            landed=template;remaining=encoded;return true;
        }
    }
    internal static class RigRules {
        internal const int MaxNetTier=6;
        /// <summary>
        /// NaN maps to low instead of propagating through Max and Min.
        /// </summary>
        internal static float Clamp(float value,float low,float high){return float.IsNaN(value)?low:Math.Max(low,Math.Min(high,value));}
        internal static int Tier(int tier){return Math.Max(1,Math.Min(MaxNetTier,tier));}
        /// <summary>
        /// The half-width is interpolated from 2 at tier 1 up to max(2, hull×2) at tier 6. For a
        /// hull of 3, tier 3 gives 2+(6−2)×2/5=3.6.
        /// </summary>
        internal static float NetHalfWidth(int tier,float hullWidth){const float min=2,add=2;return min+(Math.Max(min,Clamp(hullWidth,1,100)*add)-min)*(Tier(tier)-1)/(MaxNetTier-1);}
        /// <summary>
        /// This is an inclusive ellipsoid test with x semi-axis halfWidth+1.2 and y and z semi-axes
        /// of 3.2. At tier 1 that is a sphere of radius 3.2, so (3,1,0) gives 0.977 and counts as
        /// inside.
        /// </summary>
        internal static bool NetContains(float x,float y,float z,int tier,float hullWidth){float halfWidth=NetHalfWidth(tier,hullWidth)+1.2f;return x*x/(halfWidth*halfWidth)+(y*y+z*z)/(3.2f*3.2f)<=1;}
        internal static float SafeSpeed(int tier){return 3+(Tier(tier)-1)*0.8f;}
        internal static int Capacity(int tier){return 6+(Tier(tier)-1)*2;}
        /// <summary>
        /// At tier 1, a speed of 3 with load 1 and no turning gives 0.12+0.58+0.3=1.0, which is
        /// just at the point where Overload starts to build.
        /// </summary>
        internal static float NetTension(float speed,float load,float turnSpeed,int tier){speed=Clamp(speed,0,50);float ratio=speed/SafeSpeed(tier);return Clamp(0.12f+ratio*ratio*0.58f+Clamp(load,0,2)*0.3f+Clamp(Math.Abs(turnSpeed),0,10)*0.08f,0,4);}
        /// <summary>
        /// The tier is first capped at 4, so the safe speed tops out at 5.4 and the crew divisor at
        /// 2.05. At tier 1, speed 3, stretch 2 and mass 200 give 0.35+0.36+0.2=0.91.
        /// </summary>
        internal static float HarpoonTension(float speed,float stretch,float mass,int tier){tier=Math.Max(1,Math.Min(4,tier));float ratio=Clamp(speed,0,50)/SafeSpeed(tier);float crew=1+(Tier(tier)-1)*0.35f;return Clamp((ratio*ratio*0.35f+Clamp(stretch,0,80)*0.18f+Clamp(mass,0,1000)*0.001f)/crew,0,4);}
        /// <summary>
        /// Tension above 1 adds dt, and anything else removes 2·dt. Because dt is capped at 0.25,
        /// reaching 2 takes at least 2 s of overload over at least 8 updates.
        /// </summary>
        internal static float Overload(float accumulated,float tension,float dt){dt=Clamp(dt,0,0.25f);float delta=tension>1?dt:-dt*2;return Clamp(accumulated+delta,0,2);}
        internal static bool Broken(float overload){return overload>=2;}
        /// <summary>
        /// At level 1 this gives 6.5 stamina per second with no skill and 2.6 at full skill.
        /// </summary>
        internal static float HaulStaminaPerSecond(int level,float skill){return(4+Level(level)*2.5f)*(1-0.6f*Clamp(skill,0,1));}
        /// <summary>
        /// At level 1 with no skill, progress is 1/3.9 ≈ 0.256 per second, so a haul takes about
        /// 3.9 s.
        /// </summary>
        internal static float HaulProgressPerSecond(int level,float skill){return(1+Clamp(skill,0,1)*0.5f)/(3+Level(level)*0.9f);}
        internal static float CatchExperience(int level){return 0.35f*Level(level);}
        internal static int Level(int level){return Math.Max(1,Math.Min(5,level));}
        /// <summary>
        /// The six names match MaxNetTier, and Tier keeps the index in range.
        /// </summary>
        internal static string Metal(int tier){string[] names={"Copper","Bronze","Iron","BlackMetal","Flametal","Bloodgold"};return names[Tier(tier)-1];}
    }
}
