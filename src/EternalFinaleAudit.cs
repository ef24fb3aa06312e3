/*
 * Runs in-game audit coroutines for the White Whale hunt ending, and each reports its findings
 * through the supplied check callback as a pass flag plus a description. Portrait poses a castaway
 * on a coffin model high above the player, captures a still and measures the posed skins. Watch
 * samples the live finale view on every frame while the finale runs, latching observed conditions
 * into flags and peak values and writing throttled frame captures with a timing CSV. It asserts
 * those results once the finale ends. Reward checks tooth delivery against a full pack, a rejected
 * profile save, repeated offers and mounting on an item stand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling;

/// <summary>
/// Every member is an IEnumerator, so nothing runs until the caller iterates it, typically as a
/// Unity coroutine.
/// </summary>
internal static class EternalFinaleAudit
{
    internal static IEnumerator Portrait(string saves, Player sailor,
        Action<bool,string> check, BepInEx.Logging.ManualLogSource log)
    {
        // Real-time waits ignore Time.timeScale, so the delay is not stretched or skipped by game
        // pausing or slow motion.
        yield return new WaitForSecondsRealtime(2f);
        var studio=new GameObject("Castaway portrait inspection");
        // The staging object sits 25 units above the player.
        studio.transform.position=sailor.transform.position+Vector3.up*25f;
        var coffin=HuntRelicArt.Build(studio.transform,"queequeg-coffin",
            Vector3.zero,1f).transform;
        var pose=HuntCastawayPose.Create(sailor,coffin);
        // The layer is set after the pose is built, so anything the pose placed under the studio
        // is moved to layer 31 as well.
        foreach(var t in studio.GetComponentsInChildren<Transform>()) t.gameObject.layer=31;
        // One frame passes so the new objects update before they are captured and measured.
        yield return null;
        using(var cap=new SquidCapture(System.IO.Path.GetDirectoryName(saves),true,true))
        {
            cap.StudioLighting(.85f,.45f,.36f);
            // The capture target is 0.38 units above the coffin's local origin, converted to world
            // space.
            cap.Still("castaway-portrait.png",coffin.TransformPoint(0f,.38f,0f),
                new Vector3(2.3f,1.2f,.95f),1.05f);
        }
        var skins=pose.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach(var s in skins) log.LogInfo("[CASTAWAY SKIN] "+s.name+" center="+
            coffin.InverseTransformPoint(s.bounds.center)+" size="+s.bounds.size);
        // This passes when any skinned renderer has its bounds center within 1.25 of the coffin
        // origin and a bounds size magnitude above 1. For example, a size of (0.6, 1.8, 0.4) has a
        // magnitude of about 1.94 and counts. An empty array fails.
        check(System.Linq.Enumerable.Any(skins,s=>Vector3.Distance(coffin.position,
            s.bounds.center)<1.25f && s.bounds.size.magnitude>1f),
            "The native costumed survivor occupies the coffin lid");
        UnityEngine.Object.Destroy(studio);
    }

    internal static IEnumerator Watch(string saves,Player p,string id,
        Action<bool,string> check,BepInEx.Logging.ManualLogSource log)
    {
        var r=EternalHunt.Instance.State.Find(id);
        check(r.Pequod && r.Finale!=null,
            "27th real hit opens the shared ending for the crafted Pequod");
        // Single throws unless exactly one boss carries this hunt id.
        var boss=UnityEngine.Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None)
               .Single(b=>EternalHuntCombat.Id(b.Data)==id);
        var visual=boss.GetComponent<MarineVisual>().WhaleRig;
        var battle=boss.GetComponent<HuntBattleMusic>();
        bool battleOverSwell=false;
        // The ship's position is taken once before the loop and serves as the reference for the
        // offshore-distance measurement.
        var berthBefore=EternalHuntCombat.Ship(id).m_body.position;
        // If the eh_endHull value is missing, its default is ShipPoint. The first distance then
        // equals the second, and one value cannot be both below 0.5 and above 3, so a missing
        // value fails.
        check(Vector3.Distance(boss.Data.GetVec3("eh_endHull",
            EternalHuntArena.ShipPoint),berthBefore)<.5f &&
            Vector3.Distance(berthBefore,EternalHuntArena.ShipPoint)>3f,
            "Final leap targets the actual Pequod berth after boarding");
        check(visual.HuntScarCount==0,
            "First world hunt begins with Moby's original weathering");
        int skinCount=visual.Skeleton.Skins.Count;
        visual.ShowHuntScars(2);
        visual.ShowHuntScars(2);
        // Calling ShowHuntScars(2) twice must still leave exactly two scars and two added skins,
        // which shows the second call adds nothing.
        check(visual.HuntScarCount==2 && visual.Skeleton.Skins.Count==skinCount+2,
            "Two historical wound ribbons bind once to the animated body");

        var frameRoot=System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(saves),"ending-frames");
        System.IO.Directory.CreateDirectory(frameRoot);
        System.IO.File.WriteAllText(System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(saves),"ending-timing.json"),
            Newtonsoft.Json.JsonConvert.SerializeObject(new[]{30.5f,32.5f,33.5f}));
        string csv=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(saves),
            "ending-frames.csv");
        // Rewriting the header truncates any rows left from an earlier run.
        System.IO.File.WriteAllText(csv,"file,realtime,age,mixSeconds\n");
        var mix=GameMixCapture.Begin();
        // If Begin returned null, the null-conditional calls skip audition and finishing, and
        // mixSeconds is recorded as 0.
        if(Array.Exists(Environment.GetCommandLineArgs(),a=>
            a=="-eternal-score-audition")) mix?.AuditionMusic();
        // These flags are latched with |=, so a condition seen on any single sampled frame counts
        // for the whole run.
        bool heardScore=false,handoff=false,scoreOverHorn=false,
            adrift=false,landed=false;
        // The loop stops after 85 real seconds, or earlier once Recovery becomes null.
        var end=Time.realtimeSinceStartup+85f;
        var nextFrame=0f;
        float peakY=0f,peakPitch=0f,peakDive=0f,peakOffshore=0f;
        int frame=0;
        bool thrown=false,impact=false,alive=true,earlyHorn=false;
        int callsAtImpact=0;
        // The using statement spans the whole while loop, so the capture is disposed only after
        // sampling ends.
        using(var cap=new SquidCapture(frameRoot,false,false))
        while(Time.realtimeSinceStartup<end && EternalHunt.Instance.Recovery!=null)
        {
            var view=EternalFinaleView.Live;
            if(view!=null)
            {
                if(view.Adrift!=null)
                {
                    // All three conditions must hold on the same frame.
                    adrift|=view.Adrift.HasCastaway && view.Adrift.Resting &&
                        view.Adrift.Gulls==5;
                    // Landing counts only while the view age is below 30.5 seconds.
                    landed|=view.Adrift.Perched && view.Adrift.Resting &&
                        view.Age<30.5f;
                }
                heardScore|=view.ScoreStarted;
                // This is set if the battle loop is still playing more than 3.68 seconds into the
                // view while the score has started. The final check requires it never happened.
                battleOverSwell|=view.ScoreStarted && battle!=null &&
                    battle.Playing && view.Age>3.68f;
                // The handoff needs the score to be running at the cut and the cut frame to equal
                // a non-negative first-horn frame.
                handoff|=view.ScoreRunningAtCut && view.ScoreCut &&
                    view.FirstHornFrame>=0 && view.ScoreCutFrame==view.FirstHornFrame;
                // Any frame with a horn played while the score is not yet cut marks an overlap.
                scoreOverHorn|=view.HornsPlayed!=0 && !view.ScoreCut;
            }
            if(view!=null)
            {
                thrown|=view.Thrown; impact|=view.ImpactSeen;
                earlyHorn|=view.HornsPlayed==3 && !view.ImpactSeen;
                // This is overwritten on every frame that impact is seen, so it ends as the horn
                // count from the last such sample.
                if(view.ImpactSeen) callsAtImpact=view.HornsPlayed;
            }
            // The whale is looked up again each frame with FirstOrDefault, so a despawned whale
            // skips measurement instead of throwing.
            var whale=UnityEngine.Object.FindObjectsByType<WhiteWhaleBoss>(
                FindObjectsSortMode.None).FirstOrDefault(b=>EternalHuntCombat.Id(b.Data)==id);
            if(whale!=null)
            {
                // Once a dead frame is seen, &= keeps alive false.
                alive &= !whale.Character.IsDead();
                var e=whale.transform.eulerAngles;
                // DeltaAngle maps the 0..360 Euler pitch to -180..180. For example, 320 becomes
                // -40, which records as a pitch of 40.
                peakPitch=Mathf.Max(peakPitch,Mathf.Abs(Mathf.DeltaAngle(0,e.x)));
                // Dive depth and offshore run are sampled only during the first 11 seconds of the
                // view.
                if(view!=null && view.Age<11f)
                {
                    peakDive=Mathf.Max(peakDive,
                        EternalHuntArena.Center.y-whale.transform.position.y);
                    // Projecting onto the horizontal plane drops height, so only sideways distance
                    // from the berth counts.
                    peakOffshore=Mathf.Max(peakOffshore,Vector3.ProjectOnPlane(
                        whale.transform.position-berthBefore,Vector3.up).magnitude);
                }
            }
            if(view!=null && view.Age>=20f &&
                Array.Exists(Environment.GetCommandLineArgs(),a=>
                    a=="-eternal-save-inside"))
            {
                check(EternalHunt.Instance.State.Find(id).Finale.ShipDoomed &&
                    !EternalHunt.Instance.State.Find(id).Finale.Completed,
                    "Interruption fixture stops after durable destruction and before completion");
                whale.AuditHold=true;
                System.IO.File.WriteAllText(System.IO.Path.Combine(
                    saves,"eternal-finale-interrupted.txt"),id);
                mix?.Finish(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(saves),"ending-audio"));
                log.LogInfo("[ETERNAL ENDING SAVE] Holding only this audit actor for an actual post-impact process restart.");
                // This exit skips every final check and the pass marker file.
                yield break;
            }
            peakY=Mathf.Max(peakY,p.transform.position.y-EternalHuntArena.Center.y);
            // Unscaled time throttles capture to about four frames per second.
            if(Time.unscaledTime>=nextFrame && view!=null)
            {
                nextFrame=Time.unscaledTime+.25f;
                // Waiting for end of frame lets the frame finish rendering before the camera is
                // read and the still is taken.
                yield return new WaitForEndOfFrame();
                var camT=GameCamera.instance.m_camera.transform;
                // D4 pads the counter, producing names such as frame-0000.jpg and frame-0001.jpg.
                string file="frame-"+(frame++).ToString("D4")+".jpg";
                float real=Time.realtimeSinceStartup,age=view.Age;
                double mixSeconds=mix?.RecordedSeconds??0;
                cap.Still(file,camT.position+camT.forward*30f,-camT.forward*30f,10f);
                // The invariant culture keeps decimal points as '.', so numbers never add commas
                // that would break the CSV columns.
                System.IO.File.AppendAllText(csv,string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0},{1:F4},{2:F4},{3:F6}\n",file,real,age,mixSeconds));
            }
            yield return null;
        }
        // This runs after the loop however it ended, whether by timeout or by Recovery clearing.
        mix?.Finish(System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(saves),"ending-audio"));
        check(heardScore && !battleOverSwell &&
            HuntBattleMusic.NativeGain==1f,
            "Battle loop yields to the shake-off cue and releases the native music channel");
        check(heardScore&&handoff&&!scoreOverHorn,
            "Orchestra still playing at takeoff cuts on the same frame as the first horn");
        // The horn count at impact must be exactly 3, and three horns must have been seen before
        // impact.
        check(callsAtImpact==3&&earlyHorn,
            "Third horn sounds before the wood breaks");
        check(adrift&&landed&&!p.IsAttached(),
            "Survivor rests on the coffin with five circling gulls, Hugin lands before the fade, and the berth releases at shore");
        // The thresholds are more than 35 degrees of pitch, more than 18 units of dive below arena
        // center, and more than 65 units of horizontal run from the berth.
        check(thrown&&impact&&alive&&peakPitch>35f&&peakDive>18f&&peakOffshore>65f,
            "Native cinematic releases riders, dives, sweeps offshore and breaches (pitch "+
            peakPitch.ToString("F1")+", dive "+peakDive.ToString("F1")+", run "+
            peakOffshore.ToString("F1")+")");
        check(EternalHunt.Instance.State.Find(id).Finale.Completed,
            "Completed catastrophe is durable before home return");
        // Every known ZDO is scanned, and the check passes only if none carries an origin mark
        // equal to this hunt id.
        check(!System.Linq.Enumerable.Any(ZDOMan.instance.m_objectsByID.Values,
            z=>z.GetString("BA_eternal_pequod_origin","")==id),
            "Real marked Pequod is destroyed rather than restored to the ordinary Ocean");
        yield return new WaitForSecondsRealtime(4f);
        check(HuntVoyageSky.Applied!="BA_DrownedStorm",
            "Returning home releases the arena storm");
        var rescueKey=HuntRescueGreeting.SpokenKey(
            ZNet.instance.GetWorldUID(),id);
        // The loop polls each frame for up to 50 real seconds until the player has seen the rescue
        // key.
        float rescueUntil=Time.realtimeSinceStartup+50f;
        while(!p.HaveSeenTutorial(rescueKey) &&
            Time.realtimeSinceStartup<rescueUntil) yield return null;
        // The greeting must match the stored known-text entry exactly, character for character.
        check(p.HaveSeenTutorial(rescueKey) &&
            p.m_knownTexts.TryGetValue("Hugin – Cast ashore",out var greeting) &&
            greeting=="We found you adrift among the timbers, warrior. Munin asked me which shore was yours. For once, neither of us knew. So we brought you here. Dry yourself a while. The sea can wait.",
            "Hugin lands and speaks the rescue greeting after the completed hunt");
        check(EternalFinaleView.Live==null && !EternalFinaleView.Directing &&
            EternalFinaleView.Music==1f,
            "Camera, control restriction, black overlay and music attenuation release at home");
        // This marker is written only when the coroutine reaches its end without taking the
        // save-inside exit.
        System.IO.File.WriteAllText(System.IO.Path.Combine(saves,
            "eternal-finale.txt"),id);
        log.LogInfo("[ETERNAL ENDING PASS] Shared local-host timeline and destructive finale complete; two-client gate deferred.");
    }

    internal static IEnumerator Reward(string saves,Player p,string id,
        Action<bool,string> check,BepInEx.Logging.ManualLogSource log)
    {
        var eternal=EternalHunt.Instance.State;
        var record=eternal.Find(id);
        // Single requires the hunt record to have exactly one crew entry.
        var key=record.Crew.Single().Key;
        check(!p.GetInventory().HaveEmptySlot() && eternal.PendingTooth(key)==id,
            "Full inventory preserves pending tooth entitlement without losing or dropping an item");
        check(eternal.Completions(key)==1 &&
            HuntStory.Dialogue(HuntClue.Harpoon,1).Contains("And yet you stand"),
            "Ishmael recognizes the first completed hunt");
        check(HuntStory.Dialogue(HuntClue.Harpoon,2).Contains("How many times"),
            "Ishmael has repeat-hunt dialogue");
        // Removing one Stone frees a slot; First throws if the inventory holds no Stone.
        var stone=p.GetInventory().GetAllItems().First(i=>i.m_dropPrefab.name=="Stone");
        p.GetInventory().RemoveItem(stone);
        // The flag is set before Receive, so this delivery attempt meets a rejected save. The
        // check then requires no receipt and no tooth.
        HuntProfileSavePatch.RejectNextAuditSave=true;
        check(!HuntToothReward.Receive(eternal.Ledger.World,id) &&
            !p.m_customData.ContainsKey(HuntToothReward.Receipt(eternal.Ledger.World,id)) &&
            !p.GetInventory().GetAllItems().Any(i=>i.m_dropPrefab.name=="BA_MobyTrophy"),
            "Native failed profile save rolls back only the attempted tooth and receipt");
        // The loop polls for up to 10 real seconds for the deferred tooth to appear.
        float wait=Time.realtimeSinceStartup+10f;
        while(Time.realtimeSinceStartup<wait && !p.GetInventory().GetAllItems()
            .Any(i=>i.m_dropPrefab.name=="BA_MobyTrophy")) yield return null;
        var teeth=p.GetInventory().GetAllItems().Where(i=>i.m_dropPrefab.name=="BA_MobyTrophy").ToArray();
        check(teeth.Length==1 &&
            teeth[0].m_shared.m_description==
            "A weathered ivory tooth from the White Whale. A testament to a battle survived, but never won.\n\nThe sea remembers.",
            "Pending claim delivers exactly one tooth when a slot becomes free");
        check(p.m_customData.ContainsKey(HuntToothReward.Receipt(
            eternal.Ledger.World,id)),"Tooth and receipt are checkpointed on the character together");
        // Each of three repeated offers must return true once a receipt exists.
        for(int i=0;i<3;i++) check(HuntToothReward.Receive(
            eternal.Ledger.World,id),"Repeated client offer acknowledges existing receipt "+i);
        // A 3 second wait comes before checking that the pending entitlement is cleared.
        yield return new WaitForSecondsRealtime(3f);
        check(EternalHunt.Instance.State.PendingTooth(key)==null,
            "Server consumes only the acknowledged entitlement");
        check(p.GetInventory().GetAllItems().Count(i=>i.m_dropPrefab.name=="BA_MobyTrophy")==1,
            "Retry does not duplicate the tooth");
        var standPrefab=Jotunn.Managers.PrefabManager.Instance.GetPrefab("itemstand");
        var stand=UnityEngine.Object.Instantiate(standPrefab,
            p.transform.position+Vector3.forward*2f+Vector3.up,
            Quaternion.identity).GetComponent<ItemStand>();
        // && short-circuits, so UseItem runs only if CanAttach accepts the tooth.
        check(stand.CanAttach(teeth[0]) && stand.UseItem(p,teeth[0]),
            "Tooth is accepted by the native wall trophy stand");
        yield return new WaitForSecondsRealtime(2f);
        // The attached item is compared as the stable hash of the prefab name, not as a string.
        check(stand.HaveAttachment() && stand.GetAttachedItem()==
            "BA_MobyTrophy".GetStableHashCode(),
            "Native trophy attachment displays the curved ivory relic");
        check(stand.m_visualItem!=null &&
            stand.m_visualItem.GetComponentsInChildren<Renderer>().Any(r=>r.enabled),
            "Mounted tooth includes its original visible mesh");
        using(var cap=new SquidCapture(System.IO.Path.GetDirectoryName(saves),false,false))
            cap.Still("eternal-mounted-tooth.jpg",stand.transform.position,
                new Vector3(1.0f,1.0f,-2.0f),10f);
        // After mounting, the tooth is no longer in the inventory. Another accepted offer must not
        // place a new one there.
        check(HuntToothReward.Receive(eternal.Ledger.World,id) &&
            !p.GetInventory().GetAllItems().Any(i=>i.m_dropPrefab.name=="BA_MobyTrophy"),
            "Mounting or moving the tooth cannot reopen its claimed entitlement");
        log.LogInfo("[ETERNAL REWARD PASS] Full pack, deferred delivery, durable receipt, retries and native mounting verified.");
    }

}
