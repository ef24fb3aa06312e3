/*
 * Runs an in-game audit coroutine covering net winch placement on the Karve and VikingShip
 * prefabs, rig tension flags, whale target retention and release at set distances, attack sounds,
 * and a live swimmer bite. Each assertion goes through Check, which throws on failure, so the
 * coroutine stops at the first failing step; otherwise it logs a pass line. For the whale checks
 * the component is disabled and its body frozen, and the private WhaleTick is driven by reflection
 * after each placement through Position. Run then chains Swimmer and MarinePolishAudit.Run by
 * pumping their enumerators, so it needs a live player and a ship carrying a ShipFishingRig.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling;

// Native refinement audits: net winch placement opposite the rudder, rig tension,
// whale escalation/memory, chase radii, attack sounds and the swimmer bite.
internal static class MarineRefinementAudit
{
    /// <summary>
    /// The exception is raised inside an iterator, so it surfaces from the caller's MoveNext and
    /// ends the whole chained audit.
    /// </summary>
    private static void Check(bool value,string label,ManualLogSource log)
    {
        if(!value)throw new System.Exception("Marine refinement: "+label);
        log.LogInfo("[REFINEMENT PASS] "+label);
    }
    private static void Tick(MarineCreature whale)
    {
        // Makes exactly one logic step with a fixed 0.2f argument, so each check sees the same
        // step whatever the frame time.
        AccessTools.Method(typeof(MarineCreature),"WhaleTick").Invoke(whale,new object[]{0.2f});
    }
    private static void Position(MarineCreature whale,Vector3 p)
    {
        // The transform and the rigidbody are both moved, and velocity is zeroed. Setting only one
        // of them could let the body pull the whale back or drift on the next physics step.
        whale.transform.position=p;
        whale.Character.m_body.position=p;
        whale.Character.m_body.linearVelocity=Vector3.zero;
        // Pushes the new transform into the physics scene so queries in the next WhaleTick see the
        // whale at its new spot without waiting for a physics step.
        Physics.SyncTransforms();
    }
    internal static IEnumerator Run(string root,Player player,Ship ship,ManualLogSource log)
    {
        // Pins the time of day and the weather so lighting and environment stay the same from one
        // run to the next.
        EnvMan.instance.m_debugTimeOfDay=true;
        EnvMan.instance.m_debugTime=0.5f;
        EnvMan.instance.m_debugEnv="Clear";
        foreach(string native in new[]{"Karve","VikingShip"})
        {
            Ship nativeShip=PrefabManager.Cache.GetPrefab<GameObject>(native).GetComponent<Ship>();
            Vector3 anchor=ShipFishingRig.LocalAnchorFor(nativeShip,RigStation.Net);
            Vector3 rudder=nativeShip.transform.InverseTransformPoint(nativeShip.m_rudderObject.transform.position);
            // The anchor must be aft (local z below zero). The rudder must be near the centreline
            // or on the opposite side, and the two must be more than 1m apart laterally. Example:
            // rudder x=1.2 and net x=-0.8 give a negative product and a 2.0 gap, so the check
            // passes.
            bool opposite=anchor.z<0f&&(Mathf.Abs(rudder.x)<0.05f||anchor.x*rudder.x<0f)&&
                Mathf.Abs(anchor.x-rudder.x)>1f;
            Check(opposite,"Net winch opposite rudder: "+native+" net="+anchor+" rudder="+rudder,log);
        }
        ShipFishingRig rig=ship.GetComponent<ShipFishingRig>();
        // State 1 shows tension and state 2 hides it. A live target keeps tension visible even
        // with state 2 until towBroken is set. The keys are reset afterwards so later audits start
        // from an idle rig.
        rig.Data.Set("BA_rig_state",1);
        Check(rig.HasActiveTension,"Deployed net shows tension",log);
        rig.Data.Set("BA_rig_state",2);
        Check(!rig.HasActiveTension,"Broken net hides tension",log);
        rig.Data.Set("BA_rig_target",player.GetZDOID());
        Check(rig.HasActiveTension,"Intact harpoon remains visible beside broken net",log);
        rig.Data.Set("BA_rig_towBroken",true);
        Check(!rig.HasActiveTension,"Broken harpoon hides tension",log);
        rig.Data.Set("BA_rig_target",ZDOID.None);
        rig.Data.Set("BA_rig_towBroken",false);
        rig.Data.Set("BA_rig_state",0);

        MarineCreature whale=Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"),
            ship.transform.position+Vector3.right*35f,Quaternion.identity).GetComponent<MarineCreature>();
        // Lets the spawned whale initialise in real time. Disabling the component and freezing the
        // body then leaves only the explicit Tick calls to change its state.
        yield return new WaitForSecondsRealtime(0.4f);
        whale.enabled=false;
        whale.Character.m_body.constraints=RigidbodyConstraints.FreezePosition|
            RigidbodyConstraints.FreezeRotation;
        whale.CommitWhaleTarget(ship.gameObject);
        // Step 4 is the one the labels call the fifth breach. Commit expiry is set one second in
        // the past and the origin 400m away, to show that neither ends a fight close to the boat.
        whale.Data.Set("BA_whale_boatAttackStep",4);
        whale.Data.Set("BA_whale_rememberedStep",4);
        whale.Data.Set("BA_whale_nextKind",3);
        whale.Data.Set("BA_whale_commitUntil",ZNet.instance.GetTime().AddSeconds(-1.0).Ticks);
        whale.Data.Set("BA_whale_origin",whale.transform.position+Vector3.right*400f);
        Tick(whale);
        Check(whale.WhaleTarget()==ship.gameObject&&whale.Data.GetInt("BA_whale_boatAttackStep",0)==4,
            "Nearby fight survives old time/origin leash and retains fifth breach",log);
        // 210m must stay engaged. 260m must drop the target but keep provokedBoat equal to the
        // rig's ZDO id. 160m must reacquire the boat with nextKind still 3.
        Position(whale,ship.transform.position+Vector3.right*210f);
        Tick(whale);
        Check(whale.WhaleTarget()==ship.gameObject,
            "Tail-strike separation remains engaged at 210m",log);
        Position(whale,ship.transform.position+Vector3.right*260f);
        Tick(whale);
        Check(whale.WhaleTarget()==null&&whale.Data.GetZDOID("BA_whale_provokedBoat")==rig.Data.m_uid,
            "Outside 240m chase range disengages but remembers boat",log);
        Position(whale,ship.transform.position+Vector3.right*160f);
        Tick(whale);
        Check(whale.WhaleTarget()==ship.gameObject&&whale.Data.GetInt("BA_whale_nextKind",0)==3,
            "Return within 180m resumes fifth breach during rest",log);
        // The crew is copied out before Clear so AddRange can restore the same players for the
        // memory and attack checks that follow.
        Player[] crew=ship.m_players.ToArray();
        ship.m_players.Clear();
        Tick(whale);
        Check(whale.WhaleTarget()==null,"Empty vessel is not reacquired",log);
        ship.m_players.AddRange(crew);
        // With boat memory expired, a tick must clear both the target and the remembered boat id.
        whale.Data.Set("BA_whale_boatMemoryUntil",ZNet.instance.GetTime().AddSeconds(-1.0).Ticks);
        Tick(whale);
        Check(whale.WhaleTarget()==null&&whale.Data.GetZDOID("BA_whale_provokedBoat")==ZDOID.None,
            "Expired memory does not aggress a nearby boat",log);

        Position(whale,ship.transform.position+Vector3.right*35f);
        // Each attack kind is re-committed and started at 35m. After 0.65s, WhaleAudio must report
        // at least one play in slot 1 and be audible.
        foreach(WhaleAttack kind in new[]{WhaleAttack.Ram,WhaleAttack.Tail})
        {
            whale.CommitWhaleTarget(ship.gameObject);
            whale.BeginWhaleAttack(kind,ship.gameObject);
            yield return new WaitForSecondsRealtime(0.65f);
            Check(whale.GetComponent<WhaleAudio>().Played[1]>0&&
                whale.GetComponent<WhaleAudio>().Audible,"Native animal cue remains audible for "+kind,log);
        }
        // Scans the embedded resource names of the assembly that defines MarineCreature; any name
        // containing MinorAttackBell fails the check.
        Check(!typeof(MarineCreature).Assembly.GetManifestResourceNames()
            .Any(n=>n.Contains("MinorAttackBell")),"Ordinary attack bell is absent from the build",log);
        whale.BeginWhaleAttack(WhaleAttack.Breach,ship.gameObject);
        yield return new WaitForSecondsRealtime(0.4f);
        // If there is no EncounterBells child, the null-conditional gives null, which is not 1, so
        // the check fails.
        Check(whale.GetComponentInChildren<EncounterBells>()?.Played==1,
            "Breach retains three-note warning without short bell",log);
        // Destroys this whale through its network view before Swimmer spawns its own.
        whale.View.Destroy();
        yield return null;

        IEnumerator swimmer=Swimmer(root,player,ship,log);
        while(swimmer.MoveNext())yield return swimmer.Current;
        IEnumerator polish=MarinePolishAudit.Run(root,player,ship,log,false);
        while(polish.MoveNext())yield return polish.Current;
        // Swimmer leaves the player flying 4m up. This restores normal movement standing 2m above
        // the ship.
        player.m_debugFly=false;
        player.transform.position=ship.transform.position+Vector3.up*2f;
        player.m_body.position=player.transform.position;
    }
    /// <summary>
    /// Puts the player 0.5m below the water surface 65m from the ship and confirms real swimming.
    /// It then spawns a whale 55m behind the player and samples every 0.2s, for up to 65s, until
    /// the whale records a hit.
    /// </summary>
    private static IEnumerator Swimmer(string root,Player player,Ship ship,ManualLogSource log)
    {
        Vector3 site=ship.transform.position+Vector3.right*65f;
        WaterVolume water=null;
        site.y=Floating.GetWaterLevel(site,ref water)-0.5f;
        player.m_debugFly=false;
        player.transform.position=site;
        player.m_body.position=site;
        player.m_body.linearVelocity=Vector3.zero;
        yield return new WaitForSecondsRealtime(1.5f);
        Check(player.IsSwimming()&&!player.IsOnGround()&&!player.IsAttachedToShip(),
            "Player genuinely swimming for whale bite test",log);
        MarineCreature whale=Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"),
            site-Vector3.forward*55f,Quaternion.identity).GetComponent<MarineCreature>();
        float end=Time.realtimeSinceStartup+65f;
        System.Collections.Generic.List<string> trace=new()
            {"time,range,stage,age,hits,gap,swimming,health"};
        // Food, health and a disabled god mode let the bite do measurable damage. The old god mode
        // value is saved and restored after the loop.
        player.UpdateFood(0f,true);
        player.SetHealth(player.GetMaxHealth());
        bool god=player.m_godMode;
        player.m_godMode=false;
        bool hit=false,animal=false;
        float before=player.GetHealth();
        using(SquidCapture capture=new(root,false,false))
        {
            while(whale!=null&&Time.realtimeSinceStartup<end&&!player.IsDead())
            {
                // Stamina is refilled on every sample so the player stays afloat for the whole
                // test.
                player.AddStamina(100f);
                trace.Add(Time.realtimeSinceStartup+","+Vector3.Distance(whale.transform.position,
                    player.transform.position)+","+whale.WhaleStageValue+","+whale.WhaleAge+","+
                    whale.Data.GetInt("BA_whale_hitCount",0)+","+whale.WhaleContactGap+","+
                    player.IsSwimming()+","+player.GetHealth());
                var audio=whale.GetComponent<WhaleAudio>();
                animal|=audio!=null&&audio.Played[1]>0&&audio.Audible;
                // Every 12 rows, header included, the CSV is rewritten and a still is taken. For
                // example, 24 rows give swimmer-bite/024.jpg.
                if(trace.Count%12==0)
                {
                    File.WriteAllLines(Path.Combine(root,"swimmer-bite.csv"),trace);
                    capture.Still("swimmer-bite/"+trace.Count.ToString("D3")+".jpg",
                        player.transform.position,new Vector3(21f,10f,22f),10f);
                }
                // Leaves the loop as soon as the whale's hit count rises above zero. A timeout, a
                // destroyed whale or a dead player end the loop with hit still false.
                if(whale.Data.GetInt("BA_whale_hitCount",0)>0){hit=true;break;}
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }
        // Final write so rows after the last multiple of 12 are kept.
        File.WriteAllLines(Path.Combine(root,"swimmer-bite.csv"),trace);
        float after=player.GetHealth();
        player.m_godMode=god;
        // Needs a recorded hit, a current attack of Bite, and health lower than before.
        Check(hit&&whale.WhaleAttackValue==WhaleAttack.Bite&&after<before,
            "Whale autonomously finds swimmer at 55m, turns and bites for real damage: "+
            before+" -> "+after,log);
        Check(animal,"Whale bite retains its animal sound",log);
        whale.View.Destroy();
        player.SetHealth(player.GetMaxHealth());
        player.m_debugFly=true;
        player.transform.position=ship.transform.position+Vector3.up*4f;
        player.m_body.position=player.transform.position;
        yield return null;
    }
}
