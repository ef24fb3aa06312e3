/*
 * Runs an automated in-game coroutine that checks the Ishmael quest from start to finish. Each
 * check throws on failure and logs its label on success, so the run stops at the first failed
 * expectation. The run forces clear weather at a fixed time of day, then verifies in order: a
 * summon refused before the quest, placement of a single shoreline site, the shack and its
 * resident loading, dialogue and call granting, invulnerability, screenshots, and a return to the
 * original boat.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    internal static class IshmaelAudit
    {
        internal static IEnumerator Visit(string saves, Player p, Ship ship, ManualLogSource log)
        {
            // Throwing inside the coroutine ends Visit immediately, and the label names the
            // failing expectation.
            Action<bool,string> check = (ok,label) => { if (!ok) throw new Exception("Ishmael: "+label); log.LogInfo("[ISHMAEL CHECK] "+label); };
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; EnvMan.instance.m_debugEnv="Clear"; EnvMan.instance.ForceInstantEnvironmentSwitch();
            // Real withheld-call path.
            p.m_customData.Remove(IshmaelQuest.QuestKey);
            ItemDrop.ItemData carried=p.GetInventory().GetAllItems().First(i=>i.m_dropPrefab?.name=="BA_WhiteWhaleCall");
            check(!MarineEncounters.Instance.RequestCall(p,carried) && p.GetInventory().ContainsItem(carried),
                "An unknown Ishmael blocks summoning without consuming the call");
            // Polls every frame, for up to 30 real seconds, until a site is reserved; the check
            // afterwards queries again, so a timeout fails.
            float until=Time.realtimeSinceStartup+30f;
            while(!IshmaelQuest.Site(out Vector3 _,out Quaternion _) && Time.realtimeSinceStartup<until) yield return null;
            check(IshmaelQuest.Site(out Vector3 site,out Quaternion facing), "Random shoreline placement reserves exactly one persistent site");
            // The native terrain height at the site must be 25 to 29 inclusive, and the site's y
            // must be exactly 32.
            check(WorldGenerator.instance.GetHeight(site)>=25 && WorldGenerator.instance.GetHeight(site)<=29 && site.y==32,
                "Chosen cabin stands on shoreline stilts with dry floor above native sea level");
            // The boat's position and network id are saved before leaving, so the final check can
            // confirm that the same boat comes back.
            Vector3 shipPos=ship.transform.position; ZDOID boatId=ship.GetComponent<ZNetView>().GetZDO().m_uid;

            // Puts the player 4 units in front of the site and 1.6 up in the site's frame, turned
            // around to face it, so the sector loads.
            MobySession.MovePlayer(p,site+facing*new Vector3(0f,1.6f,4f),facing*Quaternion.Euler(0f,180f,0f));
            // Waits up to 35 real seconds until a shack exists and its resident has spawned.
            until=Time.realtimeSinceStartup+35f; IshmaelShack shack=null;
            while(Time.realtimeSinceStartup<until && ((shack=UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).FirstOrDefault())==null || shack.Resident==null)) yield return null;
            check(shack?.Resident!=null, "Loading the reserved sector builds the shack and human resident");
            yield return new WaitForSecondsRealtime(3f);

            MobySession.MovePlayer(p,shack.transform.TransformPoint(0f,1f,1f),shack.transform.rotation*Quaternion.Euler(0f,180f,0f));
            check(shack.Resident.GetComponentInChildren<Animator>()!=null && shack.Resident.GetComponentsInChildren<SkinnedMeshRenderer>().Length>0,
                "Ishmael uses a real animated human mesh and equipment");

            // Removing the carried call first means the count of exactly one afterwards proves
            // that the conversation granted a call.
            p.GetInventory().RemoveItem(carried);
            check(shack.Resident.Interact(p,false,false), "Actual NPC interaction starts the quest");
            check(IshmaelQuest.Started(p) && p.GetInventory().GetAllItems().Count(i=>i.m_dropPrefab?.name=="BA_WhiteWhaleCall")==1,
                "First conversation grants one call and records personal quest state");
            check(TextViewer.instance.IsVisible(), "Conversation is shown through the native dialogue panel");
            TextViewer.instance.Hide();
            // A second conversation must leave the call count at one.
            shack.Resident.Interact(p,false,false); TextViewer.instance.Hide();
            check(p.GetInventory().GetAllItems().Count(i=>i.m_dropPrefab?.name=="BA_WhiteWhaleCall")==1, "Repeated conversation cannot duplicate an unspent call");
            // Deals a 100000 blunt hit from the player; the resident must still exist and have no
            // Character component afterwards.
            HitData h=new HitData(); h.m_damage.m_blunt=100000; h.SetAttacker(p); shack.Resident.Damage(h);
            check(shack.Resident!=null && shack.Resident.GetComponent<Character>()==null,
                "Resident remains invulnerable and outside hostile creature targeting");

            // The capture object is disposed at the end of the block; images go to the parent
            // folder of the saves path.
            using(SquidCapture visual=new SquidCapture(Path.GetDirectoryName(saves),false,false))
            {
                visual.Still("ishmael-shack.png",shack.transform.position+Vector3.up*2,shack.transform.rotation*new Vector3(11,7,12),10);
                visual.Still("ishmael-resident.png",shack.Resident.transform.position+Vector3.up,shack.transform.rotation*new Vector3(-3,1,4),10);
            }
            // Counts the network objects whose prefab hash equals the stable hash of the shack
            // prefab name; exactly one must exist.
            check(ZDOMan.instance.m_objectsByID.Values.Count(z=>z.GetPrefab()=="BetterAngling_IshmaelsShack".GetStableHashCode())==1,
                "Quest placement has one persistent instance");
            Ship loaded=null;
            // RestoreBoat is driven step by step here, passing along each value it yields, and
            // reports the resolved boat through the callback.
            IEnumerator returnTrip=MobyPlaytest.RestoreBoat(p,shipPos,boatId,b=>loaded=b);
            while(returnTrip.MoveNext()) yield return returnTrip.Current;
            yield return new WaitForSecondsRealtime(2f);
            // The restored boat must carry the network id captured earlier.
            check(loaded!=null && loaded.GetComponent<ZNetView>().GetZDO().m_uid==boatId,
                "F10 return resolves the original unloaded boat without creating another");
            log.LogInfo("[ISHMAEL PASS]");
        }
    }
}
