/*
 * Builds a hidden species-2 whale model 5000 units above the origin, takes still shots, then
 * drives it through a scripted 38-second swim at 30 fps. Each frame it bakes the skinned meshes
 * and measures bone-length drift, skull rigidity, seam gaps and dorsal-crest bending, while
 * exporting rig frames. Skin data is validated before animating, and a 60-versus-10 fps comparison
 * runs afterwards. A report file is written, and an exception is thrown if any measurement falls
 * outside its bounds; the model is destroyed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace BetterAngling
{
 internal static class MobyVisualAudit
 {
  /// <summary>
  /// Outputs go to the parent directory of saves; film controls whether a JPG is written for every
  /// animation frame.
  /// </summary>
  internal static void Render(string saves,bool film=true)
  {
   // The model stays inactive while it is built and moved to layer 31, including inactive
   // children, and is switched on only afterwards.
   string repo=Path.GetDirectoryName(saves);var model=new GameObject("Moby model review");model.SetActive(false);model.transform.position=new Vector3(0,5000,0);var v=model.AddComponent<MarineVisual>();v.Species=2;v.Build();foreach(var t in model.GetComponentsInChildren<Transform>(true))t.gameObject.layer=31;model.SetActive(true);
   try{using(var cap=new SquidCapture(repo,true,true)){cap.StudioLighting(1.1f,.55f,.45f);
    cap.Still("moby-model.png",model.transform.position,new Vector3(52,24,36),36);cap.Still("moby-head.png",model.transform.position+new Vector3(0,0,16),new Vector3(-25,9,20),13);
    var m=v.WhaleRig;var main=m.Root.Find("Massive wrinkled head and body").GetComponent<SkinnedMeshRenderer>();
    var spray=m.Root.Find("Left offset blowhole").GetComponent<SkinnedMeshRenderer>();var flukes=m.Root.Find("Broad notched flukes").GetComponent<SkinnedMeshRenderer>();
    var bakedMain=new Mesh();var bakedSpray=new Mesh();var bakedFluke=new Mesh();var sprayVerts=new List<Vector3>();
    var texture=(Texture2D)main.sharedMaterial.mainTexture;var visualExport=new MobyRigExport(Path.Combine(repo,"editable-rig"),m,model.transform.position);
    // Weights are checked before any animation, so bad skin data fails before frames are captured
    // or exported.
    ValidateWeights(m);foreach(var r in m.Skeleton.Skins)r.forceMatrixRecalculationPerRender=true;File.WriteAllBytes(Path.Combine(repo,"moby-aged-skin.png"),texture.EncodeToPNG());
    float minPose=100,maxPose=-100,minTail=100,maxTail=-100,tailJoin=0,blowholeJoin=0;double maxCpu=0;var cpu=new System.Diagnostics.Stopwatch();float maxBoneError=0f,maxSkullError=0f,maxSkinError=0f;
    // A and B are skull-region points whose skinned distance must stay sqrt(27), about 5.196, if
    // the skull moves rigidly.
    Vector3 A=new Vector3(0,0,4),B=new Vector3(1,1,9);float expectedSpan=Vector3.Distance(A,B);var bindVertices=main.sharedMesh.vertices;
    // Finds the bind-pose vertex nearest the body-surface point at length z and angle pi/2 by
    // sorting every vertex by distance; it runs once per landmark.
    int MainIndex(float z){var p=WhaleShape.BodySurface(z,Mathf.PI/2);return Enumerable.Range(0,bindVertices.Length).OrderBy(k=>(bindVertices[k]-p).sqrMagnitude).First();}
    // frames is 38 s at 30 fps, giving 1140 frames.
    int dorsal=MainIndex(3.5f),jaw=MainIndex(2.05f);float minHeading=float.PositiveInfinity,maxHeading=float.NegativeInfinity,heading=0,turnRate=0,turnAcceleration=0;Vector3 at=model.transform.position;int frames=38*30;
    // Target heading is 0 for 4 s, 140 until 10 s, then -45 for the rest of the run.
    for(int frameIndex=0;frameIndex<frames;frameIndex++){float second=frameIndex/30f;float targetTurn=second<4?0:second<10?140:second<16?-45:-45;
    turnRate=MobyRealmRules.TurnRate(Mathf.DeltaAngle(heading,targetTurn),turnRate,ref turnAcceleration,1/30f);heading+=turnRate/30f;
    // blend is seconds into the current attack window and -10 outside the windows; at second 18 it
    // is 2 into the Ram.
    float swim=second<16?2.8f:second<22?4f:second<30?.5f:2f;WhaleAttack attack=second<22?WhaleAttack.Ram:(second<26?WhaleAttack.Sweep:(second<30?WhaleAttack.Flick:WhaleAttack.Ram));float blend=second<16?-10:(second<22?second-16:(second<26?second-22:(second<30?second-26:-10)));float rise=0,pitch=0;
    // The breach starts at 31 s. Pitch follows the slope of a vertical speed of 15 - 9.81·age
    // against 20 forward, so it is about -36.9 degrees at age 0 and passes 0 near age 1.53 s.
    if(second>=31f && second<31f+MobyRealmRules.BreachDuration){float age=second-31f;rise=MobyRealmRules.BreachHeight(age)+3;pitch=-Mathf.Atan2(15f-9.81f*age,20)*Mathf.Rad2Deg;}
    // Only the Animate call is timed; maxCpu accumulates a total that the report divides by frames
    // to give a mean.
    model.transform.SetPositionAndRotation(at+Vector3.up*rise,Quaternion.Euler(pitch,heading,0));cpu.Restart();m.Animate(second,1/30f,attack,blend,swim,turnRate/32f,0,-10,0,-10);cpu.Stop();maxCpu+=cpu.Elapsed.TotalMilliseconds;
    main.BakeMesh(bakedMain,true);spray.BakeMesh(bakedSpray,true);visualExport.Frame(second);
    // Compares each bone's distance to its parent against the same distance at rest.
    foreach(var b in m.Skeleton.Bones)if(b.Parent>=0)maxBoneError=Mathf.Max(maxBoneError,Mathf.Abs(Vector3.Distance(b.Position,m.Skeleton.Bones[b.Parent].Position)-Vector3.Distance(b.Rest,m.Skeleton.Bones[b.Parent].Rest)));
    maxSkullError=Mathf.Max(maxSkullError,Mathf.Abs(Vector3.Distance(m.SkinPoint(A),m.SkinPoint(B))-expectedSpan));
    // The stroke and tail ranges are sampled only in the first 16 s, before the swim speed changes
    // and the attacks begin.
    if(second<16){float skullArc=m.SkinPoint(new Vector3(0,0,4)).y;minPose=Mathf.Min(minPose,skullArc);maxPose=Mathf.Max(maxPose,skullArc);minTail=Mathf.Min(minTail,m.Tail.localPosition.y);maxTail=Mathf.Max(maxTail,m.Tail.localPosition.y);}
    // The dorsal-to-jaw vector is rotated into the skull bone's frame, and its yaw is tracked only
    // during the two turns from 4 s to 16 s.
    var vertices=bakedMain.vertices;if(second>=4 && second<16){Vector3 local=Quaternion.Inverse(m.Skeleton.Bones[m.Skeleton.Skull].Rotation)*(vertices[dorsal]-vertices[jaw]);float currentHeading=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg;minHeading=Mathf.Min(minHeading,currentHeading);maxHeading=Mathf.Max(maxHeading,currentHeading);}
    // Vertex 4000 is both baked and queried from its bind position, so the mesh must have at least
    // 4001 vertices.
    maxSkinError=Mathf.Max(maxSkinError,Vector3.Distance(vertices[4000],m.SkinPoint(main.sharedMesh.vertices[4000])));
    // The first 48 body and fluke vertices are compared pairwise in world space; sprayVerts is
    // reused as the buffer for the baked fluke vertices.
    flukes.BakeMesh(bakedFluke,true);bakedFluke.GetVertices(sprayVerts);for(int k=0;k<48;k++)tailJoin=Mathf.Max(tailJoin,Vector3.Distance(m.Root.TransformPoint(vertices[k]),m.Root.TransformPoint(sprayVerts[k])));
    blowholeJoin=Mathf.Max(blowholeJoin,Vector3.Distance(m.Root.TransformPoint(bakedSpray.vertices[0]),m.BlowholeWorld));
    // The camera stays at the start position, so it does not follow the breach rise; names are
    // five-digit padded, such as 00042.jpg.
    if(film)cap.Still("moby-model-animation/"+frameIndex.ToString("D5")+".jpg",at,new Vector3(52,24,-38),36);}
    // The written rate matches the 30 fps step used above.
    File.WriteAllText(Path.Combine(repo,"moby-model-fps.txt"),"30");visualExport.Save();
    // With BoardingBalance set to 1, the rig runs 180 frames (6 s) from t=40, and deck points are
    // then checked for drift from their rest positions.
    CheckLowRate(m);m.BoardingBalance=1;for(int frame=0;frame<180;frame++)m.Animate(40+frame/30f,1/30f,WhaleAttack.Ram,-10,1f,0,0,-10,0,-10);
    float boardingDrift=0;foreach(float z in new[]{-2f,0f,2f,4f,6.5f})boardingDrift=Mathf.Max(boardingDrift,Vector3.Distance(m.SkinPoint(new Vector3(.5f,2.4f,z)),new Vector3(.5f,2.4f,z)));float luminance=texture.GetPixels().Average(c=>c.grayscale);
    string log="Moby 0.13.4 weighted skeleton: "+m.Skeleton.Bones.Count+" bones; "+m.Skeleton.Skins.Count+" skinned parts; "+bakedMain.vertexCount+" body vertices.\n"+
     "Upper-body stroke travel="+(maxPose-minPose)+" model metres; tail travel="+(maxTail-minTail)+".\n"+
     "Tail join maximum gap="+tailJoin+" world metres; blowhole maximum gap="+blowholeJoin+".\n"+
     "Boarding deck drift="+boardingDrift+" model metres; skin mean luminance="+luminance+".\nBone length error="+maxBoneError+"; skull rigidity error="+maxSkullError+"; native skinning/query agreement="+maxSkinError+".\nMean bone-pose CPU="+(maxCpu/frames).ToString("F3")+"ms, excluding skinning/capture.";
    float headingRange=maxHeading-minHeading;log+="\nDorsal crest heading range behind eyes across both turns="+headingRange.ToString("F2")+" degrees relative to skull.\n";
    File.WriteAllText(Path.Combine(repo,"moby-anatomy-checks.txt"),log);
    if(headingRange<5f||headingRange>14f)throw new Exception("Dorsal crest is locked or over-bending: "+log);
    // Every bound is tested at once, and the full log goes into the message.
    if(bakedMain.vertexCount<6500||maxPose-minPose<.35f||maxTail-minTail<3||tailJoin>.005f||blowholeJoin>.005f||boardingDrift>.02f||maxBoneError>.001f||maxSkullError>.001f||maxSkinError>.005f||luminance>.62f||luminance<.20f)throw new Exception("Moby anatomy checks failed: "+log);
    // The baked meshes are destroyed only on a pass; a failure leaves just the model to the
    // finally block.
    UnityEngine.Object.Destroy(bakedMain);UnityEngine.Object.Destroy(bakedSpray);UnityEngine.Object.Destroy(bakedFluke);Debug.Log("[MOBY ANATOMY PASS] "+log.Replace('\n',' '));
   }}finally{UnityEngine.Object.Destroy(model);}
  }
  /// <summary>
  /// Runs the rig at 60 and at 10 fps with 5 s of warm-up, then samples five landmarks every 0.1 s
  /// for 12 s, giving 120 samples per rate. fps/10 is 6 or 1, so both rates sample the same times.
  /// </summary>
  static void CheckLowRate(SpermWhaleVisual rig)
  {
   var men=new Vector3[2,120,5];
   // Strength spans 0.8 to 3.8, so the clamp to 0..4 does not change it.
   for(int mode=0;mode<2;mode++){int fps=mode==0?60:10;float dt=1/(float)fps;rig.Animate(0,1/60f,WhaleAttack.Ram,-10,2.3f,0,0,-10,-10,-10);for(int n=-5*fps;n<12*fps;n++){float t=n*dt;float swim=Mathf.Sin(t*.62f);float strength=Mathf.Clamp(2.3f+1.5f*Mathf.Sin(t*.4f),0,4);
     rig.Animate(100+t,dt,WhaleAttack.Ram,-10,strength,swim,0,-10,-10,-10);if(n>=0&&n%(fps/10)==0){int index=n/(fps/10);men[mode,index,0]=rig.SkinPoint(new Vector3(0,0,9));men[mode,index,1]=rig.SkinPoint(new Vector3(0,0,2));men[mode,index,2]=rig.SkinPoint(new Vector3(0,0,-6.4f));men[mode,index,3]=rig.Skeleton.Point(new Vector3(4.6f,0,-11),MobySkeleton.Region.Flukes);men[mode,index,4]=rig.Skeleton.Point(WhaleShape.JawHinge+WhaleShape.JawTip,MobySkeleton.Region.Jaw);}}}
   // Peak and RMS are taken over all 600 landmark pairs, which is 120 samples times 5 landmarks.
   float peak=0,sum=0;for(int i=0;i<120;i++)for(int p=0;p<5;p++){float d=Vector3.Distance(men[0,i,p],men[1,i,p]);peak=Mathf.Max(peak,d);sum+=d*d;}
   Debug.Log("[MOBY RATE CHECK] 60 vs 10 fps RMS model metres "+Mathf.Sqrt(sum/600)+"; peak "+peak);
   if(peak>1.05f)throw new Exception("Frame-rate divergence at a body or fluke landmark: "+peak);
  }
  /// <summary>
  /// Requires 42 bones, and in each skin one weight per vertex plus 42 bind poses and bone
  /// references. Each weight set must sum to 1 within 1e-5 and be sorted in descending order, so a
  /// non-negative weight3 makes all four weights non-negative.
  /// </summary>
  static void ValidateWeights(SpermWhaleVisual rig)
  {
   if(rig.Skeleton==null||rig.Skeleton.Bones.Count!=42)throw new Exception("Moby skeleton hierarchy missing");
   foreach(var r in rig.Skeleton.Skins){var m=r.sharedMesh;if(m.boneWeights.Length!=m.vertexCount||m.bindposes.Length!=42||r.bones.Length!=42)throw new Exception("Missing skin data: "+r.name);
    foreach(var w in m.boneWeights)if(Mathf.Abs(w.weight0+w.weight1+w.weight2+w.weight3-1)>1e-5f||w.weight3<0||w.weight0<w.weight1||w.weight1<w.weight2||w.weight2<w.weight3)throw new Exception("Invalid weight normalization/order: "+r.name);
   }
  }
 }
}
