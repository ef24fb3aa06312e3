/*
 * Spawns a giant squid beside the ship, freezes it and drives its visual rig by hand to check
 * three pose rules, using a studio SquidCapture for two stills. Resting hover arms must stay
 * within 0.8 m of the water surface. The water level passed to Animate must not move the strike
 * contact tips. A fin above water must move far less than one under water. Any failure throws;
 * success logs one pass line, then the squid is destroyed.
 */
using System.Collections;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class SquidRestPoseAudit
    {
        internal static IEnumerator Run(string root,Ship ship,ManualLogSource log)
        {
            Vector3 site=ship.transform.position+Vector3.right*45f;
            WaterVolume water=null;
            float level=Floating.GetWaterLevel(site,ref water);
            // The squid sits 0.65 m below the sampled surface; level is reused as the water height
            // passed to the Animate calls below.
            site.y=level-.65f;
            MarineCreature squid=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),site,Quaternion.identity).GetComponent<MarineCreature>();
            yield return null;
            // Disabling the creature component and freezing the body leaves the rig under direct
            // control of the Animate calls below.
            squid.enabled=false;
            squid.Character.m_body.constraints=RigidbodyConstraints.FreezeAll;
            MarineVisual visual=squid.GetComponent<MarineVisual>();
            visual.AuditPose=true;
            ColossalSquidVisual rig=visual.SquidRig;
            Vector3 target=new Vector3(0,1,7);
            // Layer 31 is the only layer the studio camera and lights render, so only the squid
            // appears in the stills.
            foreach(Transform tr in squid.GetComponentsInChildren<Transform>(true))tr.gameObject.layer=31;
            using(SquidCapture camera=new SquidCapture(root,true,true))
            {
                // 120 steps of 1/60 s settle two seconds of hover animation before the arms are
                // measured.
                for(int i=0;i<120;i++)rig.Animate(i/60f,1f/60f,SquidPose.Hover,-10,-10,0,0,0,target,1,null,0,level);
                float items=0;
                // Samples each limb at 50%, 75% and 100% of its length, converts to world space
                // and keeps the highest point above water; starting at 0 means arms below the
                // surface report 0.
                foreach(SquidLimb limb in rig.Limbs)for(int i=2;i<=4;i++)items=Mathf.Max(items,rig.Root.TransformPoint(limb.Sample(i/4f)).y-level);
                if(items>.8f)throw new System.Exception("Resting arms remain raised above water: "+items);
                camera.Still("squid-resting-arms.png",site+Vector3.forward*3,new Vector3(21,5,14));
                rig.Animate(3,.02f,SquidPose.Strike,1.95,-10,0,0,0,target,1,null,0,level);
                Vector3[] active=rig.ContactTips;
                camera.Still("squid-strike-arms.png",site+Vector3.forward*4,new Vector3(21,5,14));
                // Same strike frame but with water at negative infinity; the first two contact
                // tips must match the previous ones within 1 mm.
                rig.Animate(3,.02f,SquidPose.Strike,1.95,-10,0,0,0,target,1,null,0,float.NegativeInfinity);
                Vector3[] still=rig.ContactTips;
                if(Vector3.Distance(active[0],still[0])>.001f || Vector3.Distance(active[1],still[1])>.001f)throw new System.Exception("Rest pose changed authoritative strike reach");
                Mesh fin=rig.Root.Find("Left fleshy fin").GetComponent<MeshFilter>().sharedMesh;
                float dryMin=float.MaxValue,dryMax=float.MinValue,wetMin=float.MaxValue,wetMax=float.MinValue;
                int index=0;
                Vector3[] vertices=fin.vertices;
                // Picks the fin vertex with the smallest local x as the tracked point.
                for(int i=1;i<vertices.Length;i++)if(vertices[i].x<vertices[index].x)index=i;
                // 240 frames at 1/30 s cover eight seconds; each frame is animated twice, with
                // water 10 m below (dry) and 10 m above (wet), tracking the vertex's y range for
                // each.
                for(int frame=0;frame<240;frame++)
                {
                    float time=frame/30f;
                    rig.Animate(time,1f/30f,SquidPose.Hover,-10,-10,0,6,0,target,0,null,0,level-10);
                    float y=fin.vertices[index].y;
                    dryMin=Mathf.Min(dryMin,y);dryMax=Mathf.Max(dryMax,y);
                    rig.Animate(time,1f/30f,SquidPose.Hover,-10,-10,0,6,0,target,0,null,0,level+10);
                    y=fin.vertices[index].y;
                    wetMin=Mathf.Min(wetMin,y);wetMax=Mathf.Max(wetMax,y);
                }
                float dryAmp=dryMax-dryMin,wetAmp=wetMax-wetMin;
                // Dry motion must stay within 4 cm and wet motion must be at least eight times
                // larger; for example, dry 0.02 requires wet of at least 0.16.
                if(dryAmp>.04f || wetAmp<dryAmp*8f)throw new System.Exception("Exposed fin did not settle: dry="+dryAmp+" wet="+wetAmp);
                log.LogInfo("[SQUID REST POSE PASS] distal arms max="+items+"m above water; strike reach unchanged; fin excursion dry="+dryAmp+" wet="+wetAmp);
            }
            squid.View.Destroy();
            yield return null;
        }
    }
}
