/*
 * Drives a harpooned giant squid through scripted dive attempts to check who pays for each
 * struggle and when. A handheld line costs the harpooner 75 stamina per 12-second dive window,
 * charged once per attempt and only through the owner. A line secured to the ship's holder costs
 * the hull 30 health per surge until the holder's limit snaps it. Each Check throws on failure and
 * logs on success. The finally block destroys the squid and restores the rig and player state
 * saved at the start, even after a failed check.
 */
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class SquidTetherAudit
    {
        /// <summary>
        /// Throws with a prefixed message when the condition is false; otherwise logs the same
        /// message as a passed check.
        /// </summary>
        private static void Check(bool value,string message,ManualLogSource log)
        {
            if(!value)throw new System.Exception("Squid tether audit: "+message);
            log.LogInfo("[SQUID TETHER CHECK] "+message);
        }

        private static SE_Harpooned Hook(MarineCreature squid,Player player)
        {
            // Adds the game's own Harpooned effect by its stable name hash and records the player
            // as its attacker; a null result means the effect was not added.
            SE_Harpooned effect=(SE_Harpooned)squid.Character.GetSEMan().AddStatusEffect("Harpooned".GetStableHashCode(),true);
            if(effect==null)throw new System.Exception("Native Harpooned status is unavailable.");
            effect.SetAttacker(player);
            return effect;
        }

        private static float Health(Ship ship)
        {
            ZNetView view=ship.GetComponent<ZNetView>();
            // Reads the synced health from the ship's ZDO, falling back to the WearNTear health
            // when none is stored.
            return view.GetZDO().GetFloat(ZDOVars.s_health,ship.GetComponent<WearNTear>().m_health);
        }

        internal static IEnumerator Run(Player player,Ship ship,ManualLogSource log)
        {
            // These values are written back in the finally block.
            float stamina=player.m_stamina,regen=player.m_staminaRegenTimer,delay=player.m_staminaRegenDelay;
            Vector3 position=player.transform.position;
            ShipFishingRig rig=ship.GetComponent<ShipFishingRig>();
            int holder=rig.HolderTier;
            MarineCreature squid=null;
            try
            {
                // Spawned 15 m to the side and 1 m down, facing back toward the ship, then given
                // half a second before being taken over.
                squid=Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),ship.transform.position+Vector3.right*15-Vector3.up,Quaternion.LookRotation(Vector3.left)).GetComponent<MarineCreature>();
                yield return new WaitForSecondsRealtime(.5f);
                squid.enabled=false;
                SE_Harpooned hook=Hook(squid,player);
                // Stamina starts at 150 with regen timer and delay at 999; the checks below expect
                // exact values along the path 150→75→0.
                player.m_stamina=150;player.m_staminaRegenTimer=999;player.m_staminaRegenDelay=999;
                Check(squid.TrySquidDive()==SquidDiveResult.Held && Mathf.Abs(player.m_stamina-75)<.01f,"Real harpoon blocks first dive and spends exactly75 native stamina",log);
                for(int i=0;i<20;i++)squid.TrySquidDive();
                Check(player.m_stamina==75,"Repeated dive updates do not double-debit the harpooner",log);
                // The attempt number and harpoon token identify the payment just made; replaying
                // them through PaySquidBrace must report success without charging again.
                long attempt=squid.Data.GetLong("BA_squid_diveAttempt",0);string token=squid.Data.GetString("BA_harpoon_token","");
                Check(MarineCreature.PaySquidBrace(player,token,attempt) && player.m_stamina==75,"Retry receipt returns prior outcome without another payment",log);
                // Calls the private request handler by reflection with a sender id of the owner's
                // plus 101, which can never equal the owner.
                AccessTools.Method(typeof(MarineCreature),"OnSquidDiveRequest").Invoke(squid,new object[]{squid.Data.GetOwner()+101,token,attempt});
                Check(player.m_stamina==75,"Forged non-owner dive request cannot charge stamina",log);
                // Resets the squid to stage 0 at its pinned depth, then lets it run for 11.7 s,
                // just short of the 12-second window opened by the first paid dive.
                squid.Data.Set("BA_squid_stage",0);squid.Character.m_swimDepth=squid.Data.GetFloat("BA_squid_pinnedDepth",.65f);squid.Character.SetMoveDir(Vector3.zero);
                squid.enabled=true;yield return new WaitForSecondsRealtime(12-.3f);
                float depth=squid.Character.GetLiquidLevel()-squid.transform.position.y;
                log.LogInfo("[SQUID TETHER STATE] result="+squid.TrySquidDive()+" stamina="+player.m_stamina+" broken="+hook.m_broken+" effects="+squid.Character.GetSEMan().GetStatusEffects().Count+" depth="+depth+" phase="+squid.SquidStageValue);
                Check(squid.TrySquidDive()==SquidDiveResult.Held && player.m_stamina==75,"Paid line holds until the12-second retry boundary",log);
                // The extra 0.5 s passes the 12-second boundary, so the next dive takes the
                // remaining 75 and leaves stamina at 0.
                yield return new WaitForSecondsRealtime(.5f);
                Check(squid.TrySquidDive()==SquidDiveResult.Held && player.m_stamina==0,"Next12-second dive consumes the final75 stamina",log);
                yield return new WaitForSecondsRealtime(.3f);
                Check(!hook.m_broken && !hook.IsDone() && player.m_stamina==0,"Native rope does not stack continuous drain or cancel a paid hold at zero stamina",log);
                // After another full window with no stamina left, the dive is allowed and the hook
                // is broken.
                yield return new WaitForSecondsRealtime(12);
                Check(squid.TrySquidDive()==SquidDiveResult.Allowed && hook.m_broken && player.m_stamina==0,"Exhausted harpooner releases the next attempted dive",log);
                squid.enabled=false;squid.Character.SetMoveDir(Vector3.zero);squid.Character.m_swimDepth=.65f;player.m_stamina=100;
                long now=ZNet.instance.GetTime().Ticks;
                // Both payments use the same tick with different tokens: the first takes 75 of
                // 100, leaving 25, which is too little for the second.
                Check(MarineCreature.PaySquidBrace(player,"concurrent-a",now) && !MarineCreature.PaySquidBrace(player,"concurrent-b",now) && player.m_stamina==25,"Two simultaneous creature costs cannot overspend the player's actual stamina",log);
                // Shifting the owner id makes this client a non-owner; the real owner is restored
                // right after the check.
                long owner=squid.Data.GetOwner();squid.Data.SetOwner(owner+102);
                Check(squid.TrySquidDive()==SquidDiveResult.Allowed && player.m_stamina==25,"Non-owner simulation cannot debit stamina",log);
                squid.Data.SetOwner(owner);
                squid.Character.GetSEMan().RemoveStatusEffect(hook,true);
                // Second phase: a fresh hook at the harpoon anchor, stamina 150, holder tier 1 and
                // an unbroken tow.
                player.transform.position=rig.HarpoonAnchor;player.m_stamina=150;
                rig.Data.Set("BA_rig_holder",1);rig.Data.Set("BA_rig_towBroken",false);
                hook=Hook(squid,player);
                Check(squid.TrySquidDive()==SquidDiveResult.Held && player.m_stamina==75,"Replacement handheld line pays for its first struggle",log);
                Check(rig.SecureHarpoon(player),"Actual native harpoon transfers to the bow holder",log);
                float before=Health(ship);
                Check(squid.TrySquidDive()==SquidDiveResult.Held && Health(ship)==before && player.m_stamina==75,"Mounting a paid line does not charge the hull or player again inside its12-second window",log);
                // Zero stamina and a cleared diveUntil open a new window after one frame; the
                // mounted line must take exactly 30 hull health and leave stamina at 0.
                player.m_stamina=0;squid.Data.Set("BA_squid_diveUntil",0L);yield return null;
                Check(squid.TrySquidDive()==SquidDiveResult.Held && Mathf.Abs(before-Health(ship)-30)<.01f && player.m_stamina==0,"Mounted surge damages hull by30 instead of charging the player",log);
                attempt=squid.Data.GetLong("BA_squid_diveAttempt",0);token=squid.Data.GetString("BA_harpoon_token","");before=Health(ship);
                Check(rig.ApplySquidDive(squid,token,attempt) && Health(ship)==before,"Duplicate mounted request cannot damage hull twice",log);
                // A second surge on the tier 1 holder must break the tow, clear the rig target and
                // break the hook.
                squid.Data.Set("BA_squid_diveUntil",0L);yield return null;
                Check(squid.TrySquidDive()==SquidDiveResult.Allowed && hook.m_broken && rig.Target==ZDOID.None && rig.Data.GetBool("BA_rig_towBroken",false),"Weak holder's second surge snaps its line and releases squid",log);
                squid.Character.GetSEMan().RemoveStatusEffect(hook,true);
                // Third phase with holder tier 4 and a new hook.
                rig.Data.Set("BA_rig_holder",4);rig.Data.Set("BA_rig_towBroken",false);player.transform.position=rig.HarpoonAnchor;hook=Hook(squid,player);
                Check(rig.SecureHarpoon(player),"Replacement native throw secures to the stronger holder",log);
                token=squid.Data.GetString("BA_harpoon_token","");int mountedSurges=0;before=Health(ship);
                // Seven surges spaced exactly 12 s apart in ticks; the check expects six paid at
                // 30 each (180 hull) and the seventh to break the tow.
                for(int i=1;i<=7;i++) if(rig.ApplySquidDive(squid,token,now+i*12L*System.TimeSpan.TicksPerSecond))mountedSurges++;
                Check(mountedSurges==6 && Mathf.Abs(before-Health(ship)-180)<.01f && rig.Data.GetBool("BA_rig_towBroken",false),"Black-metal holder endures six costly surges before the seventh breaks it",log);
                Check(player.m_stamina==0,"Mounted surges never also charge handheld stamina",log);
            }
            finally
            {
                // Destroys the squid only if its ZDO still exists; the rig target, holder tier,
                // tow flag and the player's stamina and position are always reverted.
                if(squid!=null && squid.Data!=null)squid.View.Destroy();
                rig.Data.Set("BA_rig_target",ZDOID.None);rig.Data.Set("BA_rig_holder",holder);rig.Data.Set("BA_rig_towBroken",false);
                player.m_stamina=stamina;player.m_staminaRegenTimer=regen;player.m_staminaRegenDelay=delay;player.transform.position=position;
            }
        }
    }
}
