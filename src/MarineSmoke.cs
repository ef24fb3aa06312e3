/*
 * Runs a one-shot audit of the marine creature prefabs, their generated models, their loot, the
 * ritual recipe and the Harmony hooks, and counts each check. For every MarineKind it inspects the
 * prefab, builds an inactive MarineVisual fixture, checks the meshes and materials, and drives the
 * squid or whale rigs through their poses. Check counts each call and throws on failure. Run
 * catches the throw, logs it and returns false, or returns true after logging the count. The
 * finally block destroys every fixture, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling;

// Native-prefab/generated-model audit.
internal static class MarineSmoke
{
    /// <summary>
    /// Reset at the start of each Run. It counts checks executed, passing ones included, so the
    /// PASS line reports the total.
    /// </summary>
    private static int _checks;
    private static void Check(bool value,string label)
    {
        _checks++;
        if(!value)throw new Exception("Marine check failed: "+label);
    }
    internal static bool Run(ManualLogSource log)
    {
        _checks=0;
        List<GameObject> models=new();
        try
        {
            // Enum.GetValues covers every MarineKind value, so each new kind must have a prefab
            // and satisfy every generic check below.
            foreach(MarineKind kind in (MarineKind[])Enum.GetValues(typeof(MarineKind)))
            {
                GameObject p=PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(kind));
                Character c=p.GetComponent<Character>();
                // Only Squid and Whale are checked for emptied voice effects and for AudioSources
                // that are disabled and not set to play on awake.
                if(kind==MarineKind.Squid||kind==MarineKind.Whale)
                {
                    MonsterAI ai=p.GetComponent<MonsterAI>();
                    Check(ai.m_idleSound.m_effectPrefabs.Length==0&&
                        ai.m_alertedEffects.m_effectPrefabs.Length==0&&
                        ai.m_wakeupEffects.m_effectPrefabs.Length==0,
                        "Creature has no inherited serpent voice effects: "+kind);
                    Check(p.GetComponentsInChildren<AudioSource>(true).All(s=>!s.enabled&&!s.playOnAwake),
                        "Inherited serpent AudioSources cannot auto-play");
                }
                Check(c.m_health==MarineRules.Health(kind)&&c.m_boss==(kind==MarineKind.Moby),
                    "Distinct native health/boss definition: "+kind);
                float hitboxHeight=p.GetComponent<CapsuleCollider>().height;
                // Whale expects 19.8 and Squid 14.1; every other kind expects MarineRules.Length.
                // The comparison is exact float equality.
                float expected=kind==MarineKind.Whale?19.8f:kind==MarineKind.Squid?14.1f:
                    MarineRules.Length(kind);
                Check(hitboxHeight==expected,
                    "Native hitbox follows solid body size, excluding articulated appendages: "+kind);
                Check(p.GetComponentsInChildren<Renderer>(true).All(r=>!r.enabled),
                    "Original serpent renderers are hidden: "+kind);
                // The prefab's ZNetView must have both m_persistent and m_distant set.
                Check(p.GetComponent<ZNetView>().m_persistent&&p.GetComponent<ZNetView>().m_distant,
                    "Native entity is persistent: "+kind);
                // The fixture is inactive before MarineVisual is added, so Unity does not run the
                // component's Awake. Build is called explicitly instead. The fixture is added to
                // models first, so it is destroyed even if Build throws.
                GameObject model=new("Marine model fixture "+kind);
                model.SetActive(false);
                models.Add(model);
                MarineVisual visual=model.AddComponent<MarineVisual>();
                visual.Species=(int)kind;
                visual.Build();
                // Needs a Model and at least four mesh filters, counting inactive children.
                Check(visual.Model!=null&&model.GetComponentsInChildren<MeshFilter>(true).Length>=4,
                    "Original procedural body and appendages exist: "+kind);
                foreach(MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh=filter.sharedMesh;
                    // Each mesh needs vertices, at least one triangle (three indices) and non-zero
                    // bounds.
                    Check(mesh!=null&&mesh.vertexCount>0&&mesh.triangles.Length>=3&&
                        mesh.bounds.size.sqrMagnitude>0f,
                        "Generated mesh has valid visible geometry: "+kind+"/"+filter.name);
                    Check(mesh.vertices.All(v=>!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&
                        !float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&
                        !float.IsInfinity(v.z)),"All mesh vertices are finite: "+kind+"/"+filter.name);
                }
                // Every renderer needs a material and a shader, with the _EMISSION keyword off.
                Check(model.GetComponentsInChildren<Renderer>(true)
                    .All(r=>r.sharedMaterial!=null&&r.sharedMaterial.shader!=null&&
                        !r.sharedMaterial.IsKeywordEnabled("_EMISSION")),
                    "Marine visuals use configured non-emissive materials: "+kind);
                if(kind==MarineKind.Squid)
                {
                    // Cast over the Model transform visits only direct children, so arms nested
                    // deeper are not counted.
                    Check(visual.Model.transform.Cast<Transform>()
                        .Count(t=>t.name.StartsWith("Arm "))==8,
                        "Squid has eight separately animated arms");
                    Check(visual.Model.transform.Cast<Transform>()
                        .Count(t=>t.name.StartsWith("Feeding tentacle "))==2,
                        "Exactly two distinct long feeding tentacles");
                    foreach(SquidPose pose in (SquidPose[])Enum.GetValues(typeof(SquidPose)))
                    {
                        // Every SquidPose is animated once. Only Dying passes 2 as the sixth
                        // argument; the rest pass 0. After each pose all vertices must be free of
                        // NaN.
                        visual.SquidRig.Animate(2f,0.1f,pose,2d,0.2,pose==SquidPose.Dying?2:0,
                            2f,0.5f,new Vector3(0,1,8),0f);
                        Check(visual.Model.GetComponentsInChildren<MeshFilter>(true).All(f=>f.sharedMesh.vertices
                            .All(v=>!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z))),
                            "Animation has finite geometry: "+pose);
                    }
                    visual.SquidRig.Animate(2f,0.1f,SquidPose.Strike,2d,-10d,0f,0f,0f,
                        new Vector3(0,1,8),0f);
                    // Limbs 8 and 9 are checked against StrikeTip for i=0 and i=1, and must lie
                    // within 1mm.
                    for(int i=0;i<2;i++)Check(Vector3.Distance(visual.SquidRig.Limbs[i+8].Tip,
                        SquidLimb.StrikeTip(i,new Vector3(0,1,8)))<.001f,
                        "Server contact solver matches rendered tentacle centreline");
                    visual.SquidRig.Animate(1.2f,1f,SquidPose.Windup,1.2,-10d,0f,0f,0f,
                        new Vector3(0,1,8),0f);
                    // During windup both limb 8 and limb 9 tip directions need z below -0.35.
                    Check(visual.SquidRig.Limbs[8].TipDirection.z<-.35f&&
                        visual.SquidRig.Limbs[9].TipDirection.z<-.35f,
                        "Both long feeding clubs visibly curl back during the attack windup");
                    visual.SquidRig.Animate(0,10,SquidPose.Swim,-10d,-10d,0f,3f,0f,new Vector3(0,0,8),0f);
                    // The root x of arm 0 at time 0 is taken as the open crown width.
                    float open=visual.SquidRig.Limbs[0].RootPoint.x;
                    bool trailing=true;
                    // 41 samples cover times 0 to 2.0 in 0.05 steps. Every limb tip must keep z
                    // above 0.7 in all of them.
                    for(int i=0;i<=40;i++)
                    {
                        visual.SquidRig.Animate(i*.05f,.05f,SquidPose.Swim,-10d,-10d,0f,3f,0f,new Vector3(0,0,8),0f);
                        trailing&=visual.SquidRig.Limbs.All(l=>l.TipDirection.z>.7f);
                    }
                    visual.SquidRig.Animate(.5f,.05f,SquidPose.Swim,-10d,-10d,0f,3f,0f,new Vector3(0,0,8),0f);
                    // The crown must close: at time 0.5 the root x times 1.4 must stay below the
                    // open width. For example, an open width of 1.4 needs a root x under 1.0.
                    Check(trailing&&open> visual.SquidRig.Limbs[0].RootPoint.x*1.4f,
                        "Native swimming opens and closes the arm crown while every tip remains trailing, without backward sucker curls");
                    Color oldColor=visual.SquidRig.SkinColor;
                    // Levels 2 and 3 must each change the skin colour from the previous level and
                    // report their level. Level 1 is then reset and checked.
                    for(int level=2;level<=3;level++)
                    {
                        visual.SquidRig.SetLevel(level);
                        Color next=visual.SquidRig.SkinColor;
                        Check(visual.SquidRig.ColorLevel==level&&next!=oldColor,
                            "Star variant selects a distinct pigment palette");
                        oldColor=next;
                    }
                    visual.SquidRig.SetLevel(1);
                    Check(visual.SquidRig.ColorLevel==1,"Level reset restores ordinary squid palette");
                }
                if(kind==MarineKind.Whale)
                {
                    Check(c.m_faction==Character.Faction.AnimalsVeg,
                        "Ordinary giant whale is neutral fauna");
                    // A standalone spine is posed 81 times, for times 0 to 4. It tracks the
                    // vertical and lateral range of the point at -8, the largest |y| at -3, and
                    // the largest deviation of adjacent centres from Step.
                    WhaleSpine spine=new();
                    float lowest=99f,highest=-99f,sideLow=99f,sideHigh=-99f,yaw=0f,maxGap=0f;
                    for(int i=0;i<=80;i++)
                    {
                        spine.Pose(i*.05f,2.8f,1f,0f,0f);
                        spine.At(-8f,out Vector3 mid,out _);
                        spine.At(-3f,out Vector3 fluke,out _);
                        lowest=Mathf.Min(lowest,mid.y);highest=Mathf.Max(highest,mid.y);
                        sideLow=Mathf.Min(sideLow,mid.x);sideHigh=Mathf.Max(sideHigh,mid.x);
                        yaw=Mathf.Max(yaw,Mathf.Abs(fluke.y));
                        for(int s=1;s<WhaleSpine.Nodes;s++)maxGap=Mathf.Max(maxGap,
                            Mathf.Abs(Vector3.Distance(spine.Centers[s],spine.Centers[s-1])-
                            WhaleSpine.Step));
                    }
                    Check(highest-lowest>3f&&sideHigh-sideLow>1f&&yaw>.3f,
                        "Swimming moves the whole rear body and sends the tail root through a broad vertical/lateral loop");
                    // Segment lengths must stay within 0.0001 of Step. Bend must leave the point
                    // (1,1,5) unchanged.
                    Check(maxGap<.0001f&&spine.Bend(new Vector3(1,1,5))==new Vector3(1,1,5),
                        "Curved spine preserves segment lengths and keeps the head anchored");
                    // At time 2.45 the rendered tail must sit at (0,0,-8). Its rotation must be
                    // within 0.01 degrees of WhaleMotion.TailAngle for the same time.
                    visual.WhaleRig.Animate(1f,.1f,WhaleAttack.Tail,2.45,3f,0f,0f,-10f,0f,-10f);
                    Check(Vector3.Distance(visual.WhaleRig.Tail.localPosition,
                        new Vector3(0f,0f,-8f))<.0001f&&
                        Quaternion.Angle(visual.WhaleRig.Tail.localRotation,
                        Quaternion.Euler(WhaleMotion.TailAngle(WhaleAttack.Tail,2.45,0,0),0,0))<.01f,
                        "Rendered flukes settle onto the server's timed tail-contact frame");
                    foreach(WhaleAttack attack in (WhaleAttack[])Enum.GetValues(typeof(WhaleAttack)))
                    {
                        visual.WhaleRig.Animate(2f,.1f,attack,1.6,2f,.4f,0f,-10f,0f,-10f);
                        Check(visual.Model.GetComponentsInChildren<MeshFilter>(true).All(f=>f.sharedMesh.vertices
                            .All(v=>!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z))),
                            "Whale attack geometry remains finite: "+attack);
                    }
                    // Whale levels 2 and 3 must each change the skin colour from the one before.
                    Color old=visual.WhaleRig.SkinColor;
                    for(int level=2;level<=3;level++)
                    {
                        visual.WhaleRig.SetLevel(level);
                        Check(visual.WhaleRig.SkinColor!=old,"Whale star palette is distinct: "+level);
                        old=visual.WhaleRig.SkinColor;
                    }
                }
                if(kind==MarineKind.Moby)
                {
                    // Moby needs a WhaleRig, a red channel above 0.85, a child named Old broken
                    // harpoon and a model x scale of exactly 2.625.
                    Check(visual.WhaleRig!=null&&visual.WhaleRig.SkinColor.r>.85f&&
                        visual.Model.transform.Find("Old broken harpoon")!=null&&
                        visual.Model.transform.localScale.x==2.625f,
                        "Moby has a huge chalk-white articulated body and embedded old harpoons");
                }
            }
            // Single throws if there is no matching drop or more than one; the catch turns that
            // into a failed run.
            CharacterDrop.Drop clue=PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale")
                .GetComponent<CharacterDrop>().m_drops.Single(d=>d.m_prefab.name==
                "BA_WhiteWhaleScrimshaw");
            // 1/200 is 0.005. The chance must be within 0.00001 of it, with exactly one item
            // dropped.
            Check(Math.Abs(clue.m_chance-(1.0/200.0))<.00001&&
                clue.m_amountMin==1&&clue.m_amountMax==1,
                "White Whale clue remains one-in-200 and separate from dev spawning");
            // Single again requires exactly one recipe that produces BA_WhiteWhaleCall.
            Recipe ritual=ObjectDB.instance.m_recipes.Single(r=>r.m_item!=null&&
                r.m_item.name=="BA_WhiteWhaleCall");
            Check(ritual.m_craftingStation.name=="forge"&&ritual.m_minStationLevel==3&&
                ritual.m_resources.Any(r=>r.m_resItem.name=="BA_WhiteWhaleScrimshaw"),
                "Normal ritual requires rare clue and level-3 forge");
            foreach(string item in new[]{"BA_SquidInk","BA_WhaleTooth","BA_WhiteWhaleScrimshaw",
                "BA_MobyTrophy","BA_SquidMeat","BA_WhaleMeat"})
            {
                GameObject drop=ObjectDB.instance.GetItemPrefab(item);
                // An item passes if it has no Rigidbody, or if it also carries Floating.
                Check(drop.GetComponent<Rigidbody>()==null||drop.GetComponent<Floating>()!=null,
                    "Marine loot is recoverable at the surface: "+item);
            }
            foreach(MethodInfo method in new[]{AccessTools.Method(typeof(MonsterAI),"UpdateAI"),
                AccessTools.Method(typeof(Character),"RPC_Damage"),
                AccessTools.Method(typeof(Game),"RPC_RegisterKill")})
            {
                // GetPatchInfo returns null for an unpatched method. The null-conditional then
                // gives null, and comparing with true fails the check.
                Check(Harmony.GetPatchInfo(method)?.Owners.Contains("lorlatia.valheim.betterangling.marine")==true,
                    "Native marine hook installed: "+method.Name);
            }
            log.LogInfo("PASS: "+_checks+" marine prefab/model/loot/patch checks.");
            return true;
        }
        catch(Exception e)
        {
            // Logs the exception, including the failing label, and reports failure; _checks keeps
            // the count reached so far.
            log.LogError(e);
            return false;
        }
        finally
        {
            // Object.Destroy is deferred until the end of the frame, so fixtures are gone only
            // after this call returns.
            foreach(GameObject model in models)UnityEngine.Object.Destroy(model);
        }
    }
}
