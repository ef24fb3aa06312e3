/*
 * Spawns a Pequod ship high above the player and runs a scripted sequence of geometry, interaction
 * and animation checks against it as a coroutine. Check throws on the first failed condition and
 * logs each passing one, so the run stops at the first failure. The player is teleported between
 * test spots and uses ladders, while the ship's sail and rudder state is forced and then read back
 * through PequodVisual.ApplyMotion. A Hugin landing test waits up to 45 seconds for the native
 * raven. Outside batch mode, screenshots are taken with layers temporarily reassigned.
 */
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BetterAngling {
  internal static class PequodModelAudit {
    /// <summary>
    /// A failed condition throws, which ends the enumerator. Passing checks are logged under a
    /// fixed prefix.
    /// </summary>
    private static void Check(bool condition,string text,ManualLogSource log)
    {
      if(!condition)throw new System.Exception("Pequod model audit: "+text);
      log.LogInfo("[PEQUOD CHECK] "+text);
    }
    internal static IEnumerator Run(string root,Player p,ManualLogSource log)
    {
      p.SetGodMode(true);p.m_debugFly=true;
      var start=p.transform.position+Vector3.up*30;
      var ship=Object.Instantiate(HuntStoryAssets.ShipPrefab,start,Quaternion.identity).GetComponent<Ship>();
      // Kinematic with gravity off, the ship hangs 30 m above the player rather than falling or
      // floating.
      ship.m_body.isKinematic=true;ship.m_body.useGravity=false;
      // For 3 real seconds the player is pinned to the deck every frame, so onboard checks such as
      // IsPlayerInBoat see them aboard.
      for(float until=Time.realtimeSinceStartup+3;Time.realtimeSinceStartup<until;){
        MobySession.MovePlayer(p,ship.transform.TransformPoint(0,1.8f,0.6f),Quaternion.identity);
        yield return null;
      }
      var visual=ship.GetComponent<PequodVisual>();
      var model=ship.transform.Find("BA_PequodOriginalModel");
      // Counts triangles (index count / 3) across all child meshes. More than 30000 are required.
      Check(model!=null&&model.GetComponentsInChildren<MeshFilter>().Sum(m=>m.sharedMesh.triangles.Length/3)>30000,"Original multi-part Pequod model loads from embedded assets",log);
      // Every non-particle renderer under ship/visual must be disabled, except those whose name
      // contains "watermask".
      Check(ship.transform.Find("ship/visual").GetComponentsInChildren<Renderer>(true)
        .Where(r=>!(r is ParticleSystemRenderer)&&r.name.IndexOf("watermask",System.StringComparison.OrdinalIgnoreCase)<0).All(r=>!r.enabled),
        "Original longship visuals are hidden while water masking remains",log);
      Check(ship.m_shipControlls!=null&&ship.m_shipControlls.enabled&&ship.m_floatCollider!=null&&ship.IsPlayerInBoat(p),
        "Native helm, flotation and onboard trigger remain intact",log);
      var cargo=ship.GetComponentInChildren<Container>();
      Check(cargo!=null&&cargo.GetInventory()!=null,"Native cargo chest remains usable",log);
      Physics.SyncTransforms();
      // Each side ladder is tested from its own side, -1 for left and +1 for right along the
      // ship's right axis.
      foreach(var name in new[]{"ladder_left","ladder_right"}){
        var ladder=ship.transform.Find("interactive/"+name);
        var visualLadder=ladder.GetComponent<Ladder>();
        var side=ship.transform.right*(name=="ladder_left"?-1:1);
        // A 2 m ray from 1.5 m outside the hull, ignoring triggers, must hit the ladder itself
        // first. Any rail geometry in front of it would fail this.
        Check(!ladder.GetComponent<MeshRenderer>().enabled&&visualLadder.m_targetPos!=null
          &&Physics.Raycast(ladder.position+side*1.5f,-side,out RaycastHit railHit,2,p.m_interactMask,QueryTriggerInteraction.Ignore)
          &&railHit.collider.transform==ladder,name+" keeps its native boarding interaction and is reachable through the new rails",log);
        MobySession.MovePlayer(p,ladder.position+side*.55f,ship.transform.rotation);
        visualLadder.Interact(p,false,false);
        // Interact must have moved the player to within 5 cm of the ladder's target.
        Check(Vector3.Distance(p.transform.position,visualLadder.m_targetPos.position)<.05f,name+" boards the player",log);
      }
      // Single throws unless exactly one renderer uses the transom texture.
      var suffix=model.GetComponentsInChildren<MeshRenderer>().Single(r=>r.sharedMaterial.mainTexture?.name=="pequod-transom");
      Check(model.GetComponentsInChildren<MeshRenderer>().Any(r=>r.sharedMaterial.mainTexture?.name=="pequod-hull-paint"),
        "Whaler paint follows the hull strakes",log);
      var decal=suffix.GetComponent<MeshFilter>().sharedMesh;
      // The stern decal mesh must reach past z = -8 in its local space and be over 2 m tall.
      Check(decal.name.StartsWith("BA_Relic_pequod-hull_")&&decal.bounds.max.z<-8&&decal.bounds.size.y>2,
        "Ship name is painted into the structural stern mesh",log);
      var mastLadder=model.Find("Climb to the lookout").GetComponent<Ladder>();
      var lookoutLadder=model.Find("Return to deck").GetComponent<Ladder>();
      MobySession.MovePlayer(p,ship.transform.TransformPoint(0,.77f,-2.26f),ship.transform.rotation);
      mastLadder.Interact(p,false,false);
      // After climbing, a 0.3 m ray cast from 0.12 m above the player down the ship's up axis must
      // hit the collider named "Lookout floor".
      Check(Vector3.Distance(p.transform.position,mastLadder.m_targetPos.position)<.05f
        &&Physics.Raycast(p.transform.position+ship.transform.up*.12f,-ship.transform.up,out RaycastHit deckHit,.3f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore)
        &&deckHit.collider.name=="Lookout floor","Mast ladder lands the player on the lookout floor",log);
      lookoutLadder.Interact(p,false,false);
      Check(Vector3.Distance(p.transform.position,lookoutLadder.m_targetPos.position)<.05f,"Lookout handhold returns the player to deck",log);
      var chart=ship.GetComponentInChildren<PequodChart>();
      var center=ship.transform.TransformPoint(PequodShipArt.ChartCenter);
      Physics.SyncTransforms();
      // A 1.2 m ray dropped from 0.7 m above the chart centre must hit the chart's own collider on
      // the piece layer.
      Check(chart!=null&&chart.GetHoverText().Contains("begin pursuit")
        &&Physics.Raycast(center+ship.transform.up*.7f,-ship.transform.up,out RaycastHit hit,1.2f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore)
        &&hit.collider.GetComponent<PequodChart>()==chart,
        "Illustrated voyage chart has the original quest interaction and a reachable tabletop",log);
      var chartMaterial=chart.GetComponentsInChildren<Renderer>().Select(r=>r.sharedMaterial).FirstOrDefault(m=>m.mainTexture?.name=="pequod-chart");
      // Texture width over 512 px is checked. Height is not.
      Check(chartMaterial!=null&&((Texture2D)chartMaterial.mainTexture).width>512,"Map illustration is embedded and applied to parchment geometry",log);
      Check(model.GetComponentsInChildren<Transform>().Count(t=>t.name=="HuginLandingFeet")==1,"Exactly one dedicated Hugin landing marker exists",log);
      var landing=visual.HuginLanding.position;
      // A 0.4 m ray starting 0.2 m above the marker must hit the named perch collider.
      Check(Physics.Raycast(landing+ship.transform.up*.2f,-ship.transform.up,out RaycastHit perch,.4f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore)
        &&perch.collider.name=="Hugin dedicated landing platform","Raven landing marker sits on a solid perch",log);
      // The 0.23 m sphere centred 0.43 m up covers 0.2 to 0.66 m above the marker, and it must
      // touch no piece collider.
      Check(!Physics.CheckSphere(landing+ship.transform.up*.43f,.23f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore),"Perch has unobstructed space for Hugin",log);
      ship.m_sailPosition=1;visual.ApplyMotion();
      Check(visual.Canvas.localScale.y>.99f&&visual.Jib.localScale.y>.99f,
        "Square sail and jib deploy with native sail state",log);
      ship.m_sailPosition=0;visual.ApplyMotion();
      // Furled, the canvas is scaled below 0.06 in y and sits at local y ≈ 8.74, within 1 cm.
      Check(visual.Canvas.localScale.y<.06f&&Mathf.Abs(visual.Canvas.localPosition.y-8.74f)<.01f,
        "Sails furl upward around the fixed yard",log);
      // A 17° rudder yaw is copied to the custom rudder within 0.1°.
      ship.m_rudderObject.transform.localRotation=Quaternion.Euler(0,17,0);visual.ApplyMotion();
      Check(Quaternion.Angle(visual.Rudder.localRotation,ship.m_rudderObject.transform.localRotation)<.1f,"Custom steering oar follows the native rudder",log);
      var hints=new HuntRavenHints();Raven.m_tutorialsEnabled=true;
      var story=new HuntStoryReply{World=ZNet.instance.GetWorldUID(),Clue=HuntClue.Harpoon};
      Raven bird=null;
      // Polls for up to 45 real seconds. It stops early once a non-Munin raven showing the perch
      // text has landed.
      for(float until=Time.realtimeSinceStartup+45;Time.realtimeSinceStartup<until;){
        MobySession.MovePlayer(p,ship.transform.TransformPoint(.3f,1.5f,-.3f),ship.transform.rotation);
        hints.Update(story,p);
        if(hints.Perch!=null)bird=Object.FindObjectsByType<Raven>(FindObjectsSortMode.None)
          .FirstOrDefault(r=>!r.m_isMunin&&r.IsSpawned()&&r.m_currentText==hints.Perch.m_text);
        if(bird!=null&&!bird.IsAway())break;
        yield return null;
      }
      Check(hints.Perch!=null&&Vector3.Distance(hints.Perch.transform.position,visual.HuginLanding.position)<.02f,"Hunt hints select the dedicated landing point",log);
      Check(bird!=null&&!bird.IsAway(),"Native Hugin lands at the Pequod perch",log);
      // The ship is shifted 1.5 m and rolled 7°, then the raven must stay within 8 cm of the
      // marker after 1.5 s.
      ship.transform.position+=Vector3.right*1.5f;ship.transform.rotation=Quaternion.Euler(0,16,7);
      for(float until=Time.realtimeSinceStartup+1.5f;Time.realtimeSinceStartup<until;){
        MobySession.MovePlayer(p,ship.transform.TransformPoint(.3f,1.5f,-.3f),ship.transform.rotation);
        hints.Update(story,p);
        yield return null;
      }
      // bird is known to be non-null here because the previous Check would have thrown.
      Check(Vector3.Distance(bird.transform.position,visual.HuginLanding.position)<.08f,"Hugin stays on the perch as the ship moves and rolls",log);
      if(!Application.isBatchMode){
        var captured=ship.GetComponentsInChildren<Transform>(true).Concat(bird.GetComponentsInChildren<Transform>(true)).Distinct().ToArray();
        var layers=captured.Select(t=>t.gameObject.layer).ToArray();
        // Ship and raven objects move to layer 31 for the stills. The finally block restores each
        // original layer, skipping destroyed ones, even if a capture throws.
        try{
          foreach(var t in captured)t.gameObject.layer=31;
          ship.m_sailPosition=1;visual.ApplyMotion();
          using(var c=new SquidCapture(Directory.GetParent(root).FullName,true,true)){
            c.StudioLighting(1.05f,.65f,.65f);
            c.Still("pequod-native.png",ship.transform.TransformPoint(0,4,0),new Vector3(-23,13,21),8.5f);
            c.Still("pequod-stern-game.png",ship.transform.TransformPoint(0,1.12f,-8.65f),ship.transform.TransformDirection(1.3f,1.1f,-9),1.68f);
            c.Still("boarding-ladder-game.png",ship.transform.TransformPoint(2.5f,.76f,-.914f),ship.transform.TransformDirection(4,1.4f,1.2f),1.55f);
            c.Still("pequod-chart.png",center,new Vector3(-1.8f,2.8f,2),1.15f);
            c.Still("pequod-hugin.png",visual.HuginLanding.position,new Vector3(2,1.4f,2),1);
          }
        }finally{for(int i=0;i<captured.Length;i++)if(captured[i])captured[i].gameObject.layer=layers[i];}
      }
      // Hint state is cleared before reporting success.
      hints.Clear();
      log.LogInfo("[WORLD AUDIT PASS] Unique Pequod, voyage chart, native sailing controls and Hugin landing checks passed.");
    }
  }
}
