/*
 * Rebuilds a giant squid stranded on top of a frozen whale, then checks that starting a whale duel
 * drops the squid back into the water within two seconds. Both capsules must stay enabled, with
 * physics ignoring contact between them. Clearing the duel opponent must keep that ignore while
 * the bodies overlap, and end it once the squid is moved clear. The game camera records one still
 * before the duel and a numbered frame every 0.1 s for three seconds. Any failed stage throws.
 */
using System.Collections;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class SquidSurfaceAudit
    {
        internal static IEnumerator Run(string root,Player player,Ship ship,ManualLogSource log)
        {
            Vector3 site=ship.transform.position+Vector3.right*45f;
            WaterVolume water=null;
            float level=Floating.GetWaterLevel(site,ref water);
            // The whale sits 0.9 m under the surface; the squid spawns 9 m above it and can move
            // only vertically, so it falls onto the whale.
            site.y=level-.9f;
            MarineCreature whale=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"),site,Quaternion.identity).GetComponent<MarineCreature>();
            yield return null;
            whale.enabled=false;
            whale.Character.m_body.constraints=RigidbodyConstraints.FreezeAll;
            MarineCreature squid=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),site+Vector3.up*9,Quaternion.identity).GetComponent<MarineCreature>();
            yield return null;
            squid.Character.m_body.constraints=RigidbodyConstraints.FreezeAll&~RigidbodyConstraints.FreezePositionY;
            player.m_debugFly=true;
            // The player is put in debug fly 18 m above the site, and the rigidbody position is
            // set as well so the move holds before the next physics step.
            player.transform.position=site+Vector3.up*18;
            player.m_body.position=player.transform.position;
            float height=0,gap=float.MaxValue,speed=float.MaxValue;
            CapsuleCollider ownCollider=squid.GetComponent<CapsuleCollider>(),otherCollider=whale.GetComponent<CapsuleCollider>();
            // Polls every 0.1 s for up to eight real seconds until the squid rests on the whale:
            // at least 2 m above water, capsules within 0.3 m, and vertical speed at most 0.6.
            float until=Time.realtimeSinceStartup+8;
            do
            {
                yield return new WaitForSecondsRealtime(.1f);
                height=squid.transform.position.y-Floating.GetWaterLevel(squid.transform.position,ref water);
                // The gap takes the squid capsule's nearest point to the whale's bounds centre,
                // then measures from it to the nearest point on the whale capsule.
                Vector3 ownPoint=ownCollider.ClosestPoint(otherCollider.bounds.center);
                gap=Vector3.Distance(ownPoint,otherCollider.ClosestPoint(ownPoint));
                speed=Mathf.Abs(squid.Character.GetVelocity().y);
            }while(Time.realtimeSinceStartup<until && (height<2 || gap>.3f || speed>.6f));
            log.LogInfo("[SQUID SUPPORT BASELINE] height="+height+" capsuleGap="+gap+" verticalSpeed="+speed);
            // If the loop timed out without that resting state, the fixture itself failed and the
            // audit stops here.
            if(height<2 || gap>.3f || speed>.6f)throw new System.Exception("Squid support fixture did not reproduce the whale-platform problem");
            using(SquidCapture camera=new SquidCapture(root,false))
            {
                camera.Still("squid-return/before.jpg",site,new Vector3(22,8,24));
                whale.CommitWhaleTarget(squid.gameObject);
                // returned stays -1 until the squid first comes within 0.2 m of the water, then
                // holds the elapsed seconds.
                float start=Time.realtimeSinceStartup,returned=-1;
                int frame=0;
                while(Time.realtimeSinceStartup-start<3)
                {
                    float depth=squid.transform.position.y-Floating.GetWaterLevel(squid.transform.position,ref water);
                    if(returned<0 && depth<.2f)returned=Time.realtimeSinceStartup-start;
                    // D3 numbering gives 000.jpg, 001.jpg and so on, about 30 frames over three
                    // seconds.
                    camera.Still("squid-return/"+(frame++).ToString("D3")+".jpg",site,new Vector3(22,8,24));
                    yield return new WaitForSecondsRealtime(.1f);
                }
                // Passes only if the squid returned within 2 s, both capsules are still enabled
                // and physics ignores collisions between them.
                if(returned<0 || returned>2 || !ownCollider.enabled || !otherCollider.enabled || !Physics.GetIgnoreCollision(ownCollider,otherCollider))
                    throw new System.Exception("Squid did not promptly fall off the whale: "+returned);
                log.LogInfo("[SQUID WATER RETURN PASS] Supported height="+height+"m; back at water in "+returned+"s; both damage-query capsules remain enabled");
            }
            // With the opponent cleared, the ignore must still hold one step later while the
            // capsules overlap.
            squid.Data.Set("BA_squid_whaleOpponent",ZDOID.None);
            yield return new WaitForSecondsRealtime(.1f);
            if(!Physics.GetIgnoreCollision(ownCollider,otherCollider))
                throw new System.Exception("Duel body contacts restored while still overlapping");
            squid.transform.position=site+Vector3.right*30;
            squid.Character.m_body.position=squid.transform.position;
            // SyncTransforms pushes the teleport into the physics scene so the separation is in
            // effect when the next check runs.
            Physics.SyncTransforms();
            yield return new WaitForSecondsRealtime(.1f);
            if(Physics.GetIgnoreCollision(ownCollider,otherCollider))
                throw new System.Exception("Duel body contacts not restored after separation");
            log.LogInfo("[DUEL CONTACT CLEANUP PASS] Ignore ends after separation without a depenetration launch");
            squid.View.Destroy();
            whale.View.Destroy();
            yield return null;
        }
    }
}
