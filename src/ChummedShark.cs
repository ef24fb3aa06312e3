/*
 * Runs net-synced hunting fish, a shark and a swordfish cloned from the Serpent prefab, that
 * wander near where they spawned, circle a chum slick, or follow a boat's lure until they bite.
 * Harmony patches stop MonsterAI updates for these fish and hand Character.UpdateMotion to Move,
 * which rescans boats every 0.3 s through FindLure and steers the rigidbody along the water
 * surface. Claim, cast and bite state live on the fish's ZDO so that one boat's cast holds the
 * fish, while rods point back at it through their target id. Scatter, called from a UseItem patch,
 * drops a chum patch 12 m from the boat and records the nearest shark. The file also holds a
 * kinematic body that sits on water sampled at three points, and a harpoon pickup that stores a
 * per-world receipt in player custom data and rolls back if saving throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling;

/// <summary>
/// Patch, LastShark and SlickUntil are written to the boat's ZDO. Home, Born, Claim, ClaimCast and
/// Bite are written to the fish's ZDO.
/// </summary>
public sealed class ChummedShark:MonoBehaviour{internal const string Prefab="BA_ChummedShark";internal const string SwordPrefab="BA_WildSwordfish";internal const string LastShark="BA_chum_shark";internal const string Patch="BA_chum_patch";
/// <summary>
/// swimming holds every started fish that had a ZDO. Start adds to it and OnDestroy removes, so
/// Nearest only sees live instances.
/// </summary>
const string Home="BA_hunter_home",Born="BA_hunter_born",SlickUntil="BA_slick_until",Claim="BA_hunter_rod",ClaimCast="BA_hunter_cast",Bite="BA_hunter_take";static readonly List<ChummedShark>swimming=new();
internal const float ScentRange=80f;Character animal;float nextScan;ShipFishingRig following,slick;PelagicSpine spine;float heading,turn;
ZDO Data=>animal?.m_nview?.GetZDO();
/// <summary>
/// Any prefab hash other than the swordfish prefab, including a missing ZDO, reads as the shark
/// species.
/// </summary>
internal string Species=>Data?.GetPrefab()==SwordPrefab.GetStableHashCode()?"BA_OceanSwordfish":"BA_BorealShark";
internal ZDOID Id=>Data.m_uid;internal bool Alive=>Data!=null&&!animal.IsDead()&&animal.GetHealth()>0f;
/// <summary>
/// Spawn looks prefabs up by name, so this must run before it. The clone hides every renderer, LOD
/// group and child collider, leaving only the root capsule as the physical body.
/// </summary>
internal static void Register(GameObject catchPrefab,bool sword=false){
var fish=PrefabManager.Instance.CreateClonedPrefab(sword?SwordPrefab:Prefab,"Serpent");fish.transform.localScale=Vector3.one;
foreach(var visual in fish.GetComponentsInChildren<Renderer>(true))visual.enabled=false;
foreach(var lod in fish.GetComponentsInChildren<LODGroup>(true))lod.enabled=false;
foreach(var cage in fish.GetComponentsInChildren<Collider>(true))if(cage.gameObject!=fish)cage.enabled=false;
var capsule=fish.GetComponent<CapsuleCollider>();capsule.direction=2;capsule.radius=sword?.22f:.32f;capsule.height=sword?1.98f:2.6f;capsule.center=Vector3.zero;
fish.GetComponent<Rigidbody>().mass=125f;var character=fish.GetComponent<Character>();character.m_name=sword?"Ocean swordfish":"Boreal shark";character.m_health=75f;character.m_group=sword?"BetterAnglingSwordfish":"BetterAnglingBorealShark";character.m_boss=false;character.m_bossEvent="";character.m_defeatSetGlobalKey="";character.m_swimDepth=.4f;character.m_swimSpeed=3.2f;character.m_deathAnimation=false;character.m_deathEffects=new();
var ai=fish.GetComponent<MonsterAI>();ai.m_attackPlayerObjects=false;ai.m_despawnInDay=false;ai.m_sleeping=false;character.m_disableWhileSleeping=false;
// The only drop is the given catch prefab, unscaled by creature level.
fish.GetComponent<CharacterDrop>().m_drops=new(){new(){m_prefab=catchPrefab,m_levelMultiplier=false,m_dontScale=true}};
var net=fish.GetComponent<ZNetView>();net.m_persistent=false;net.m_distant=true;HuntRelicArt.Build(fish.transform,sword?"ocean-swordfish":"boreal-shark",Vector3.zero,1f);
fish.AddComponent<ChummedShark>();PrefabManager.Instance.AddPrefab(new(fish,false));
}
/// <summary>
/// heading starts at the current yaw so the first LateUpdate turn rate is not a jump from zero.
/// </summary>
void Start(){animal=GetComponent<Character>();if(Data==null)return;bool sword=Species=="BA_OceanSwordfish";spine=PelagicSpine.Bind(transform.Find(sword?"BA_Relic_ocean-swordfish":"BA_Relic_boreal-shark").gameObject,sword?1.98f:2.65f);swimming.Add(this);heading=transform.eulerAngles.y;}
void OnDestroy()=>swimming.Remove(this);
/// <summary>
/// The fish starts 0.3 m below the surface with a random yaw. Home is the centre for later
/// wandering, and Born, in ticks, drives the age despawn in Move.
/// </summary>
internal static ChummedShark Spawn(string species,Vector3 pos){pos.y=OrcaWildlife.Water(pos)-.3f;var fish=Object.Instantiate(PrefabManager.Instance.GetPrefab(species=="BA_OceanSwordfish"?SwordPrefab:Prefab),pos,Quaternion.Euler(0,Random.Range(0,360),0)).GetComponent<ChummedShark>();var data=fish.GetComponent<ZNetView>().GetZDO();data.Persistent=false;data.Set(Home,pos);data.Set(Born,Now);return fish;}
static long Now=>ZNet.instance.GetTime().Ticks;
/// <summary>
/// range shrinks to each closer match, so the result is the closest one. With fish at 50 m and 30 m
/// and range 80, the first sets range to 50 and the second then wins. Claims are only checked when
/// a species is given; a null species matches every live fish.
/// </summary>
internal static ChummedShark Nearest(Vector3 point,string species,float range,ZDOID boat){ChummedShark nearest=null;foreach(var fish in swimming)if(fish.Alive&&(species==null||fish.Species==species)){var claim=fish.Data.GetZDOID(Claim);if(species==null||claim==ZDOID.None||claim==boat){float distance=Vector3.Distance(fish.transform.position,point);if(distance<=range){nearest=fish;range=distance;}}}return nearest;}
internal bool AvailableTo(ZDOID boat)=>Alive&&(Data.GetZDOID(Claim)==ZDOID.None||Data.GetZDOID(Claim)==boat);
/// <summary>
/// True only for the same boat, the same cast stamp and a bite already flagged.
/// </summary>
internal bool Took(ZDOID boat,long cast)=>Alive&&Data.GetZDOID(Claim)==boat&&Data.GetLong(ClaimCast)==cast&&Data.GetBool(Bite);
/// <summary>
/// Leaves when the roll is above 0.45 or any fish is within 135 m. Otherwise it picks a point 38–68
/// m out within ±65° of the bow and spawns either species at even odds, but only if that point is
/// also fishing ground.
/// </summary>
internal static void TryWildSighting(ShipFishingRig rig){if(!HeavySeaFishing.FishingGround(rig.transform.position)||Random.value>.45f||Nearest(rig.transform.position,null,135f,ZDOID.None))return;var direction=Quaternion.Euler(0,Random.Range(-65f,65f),0)*rig.transform.forward;var pos=rig.transform.position+direction*Random.Range(38f,68f);if(HeavySeaFishing.FishingGround(pos))Spawn(Random.value<.5f?"BA_OceanSwordfish":"BA_BorealShark",pos);}
/// <summary>
/// While the slick is active and no shark is recorded yet, it takes the nearest unclaimed shark
/// within ScentRange of the patch, or of HarpoonAnchor when no patch is stored.
/// </summary>
internal static void CheckSlick(ShipFishingRig rig){var data=rig.Data;if(data.GetLong(SlickUntil)<=Now||data.GetZDOID(LastShark)!=ZDOID.None)return;var fish=Nearest(data.GetVec3(Patch,rig.HarpoonAnchor),"BA_BorealShark",ScentRange,ZDOID.None);if(fish)data.Set(LastShark,fish.Id);}
/// <summary>
/// Checked per boat in this order. The claiming rod reports this fish caught (same soak stamp,
/// target and species, bite set) and the fish removes itself. A boat with an active slick naming
/// this fish becomes slick. A rod baited for this species and targeting it, either under the
/// current claim and cast or unclaimed within 92 m of the anchor, is claimed and followed. break
/// ends the scan, so boats later in the list are not checked for a slick.
/// </summary>
void FindLure(){following=slick=null;var claim=Data.GetZDOID(Claim);foreach(var boat in ShipFishingRig.All){var rod=boat.Data;if(rod==null)continue;if(rod.m_uid==claim&&Data.GetLong(ClaimCast)==rod.GetLong("BA_searod_soak")&&rod.GetZDOID("BA_searod_target")==Id&&Data.GetBool(Bite)&&rod.GetString("BA_searod_fish")==Species){animal.m_nview.Destroy();return;}if(rod.GetZDOID(LastShark)==Id&&rod.GetLong(SlickUntil)>Now)slick=boat;if(rod.GetString("BA_searod_bait")==Species&&rod.GetZDOID("BA_searod_target")==Id&&((rod.m_uid==claim&&Data.GetLong(ClaimCast)==rod.GetLong("BA_searod_soak"))||(claim==ZDOID.None&&Vector3.Distance(transform.position,boat.HarpoonAnchor)<=92f))){if(rod.m_uid!=claim)Data.Set(Claim,rod.m_uid);if(rod.m_uid!=claim)Data.Set(ClaimCast,rod.GetLong("BA_searod_soak"));following=boat;break;}}
// A fish whose claim is lost after biting vanishes. One that never bit is released so other boats
// can take it.
if(!following&&claim!=ZDOID.None){if(Data.GetBool(Bite)){animal.m_nview.Destroy();return;}Data.Set(Claim,ZDOID.None);Data.Set(ClaimCast,0L);}
}
/// <summary>
/// Returning false lets the normal Character motion run, which happens for dead fish and on
/// non-owners. 6,000,000,000 ticks of 100 ns is 600 s, so a fish with no lure or slick despawns ten
/// minutes after spawning. Born of 0 skips this.
/// </summary>
internal bool Move(float dt){if(!Alive||!animal.m_nview.IsOwner())return false;if(Time.time>=nextScan){nextScan=Time.time+.3f;FindLure();if(!Alive)return true;var born=Data.GetLong(Born);if(!following&&!slick&&born>0&&Now-born>6000000000L){animal.m_nview.Destroy();return true;}}
// Without a lure the fish traces an ellipse around the slick patch, else Home, else Patch, else
// its own position. Id.ID%31 offsets the phase per fish. Radius 9 gives ±9 m on x and ±6.48 m on
// z, and around a slick the radius is 4.
Vector3 bait=Vector3.zero;Vector3 goal;if(following){bait=HeavySeaFishing.Lure(following);goal=ApproachPoint(following,bait);}else{var center=slick&&slick.Data!=null?slick.Data.GetVec3(Patch,transform.position):Data.GetVec3(Home,Data.GetVec3(Patch,transform.position));float phase=ZNet.instance.GetWrappedDayTimeSeconds()*.2f+Id.ID%31;float radius=slick?4f:9f;goal=center+new Vector3(Mathf.Cos(phase)*radius,0,Mathf.Sin(phase)*radius*.72f);}
// Coming within 1.6 m of the bait while following sets Bite once. The flag stays on the ZDO and is
// what FindLure and Took read.
var pos=transform.position;var to=Vector3.ProjectOnPlane(goal-pos,Vector3.up);if(following&&Vector3.Distance(pos,bait)<1.6f&&!Data.GetBool(Bite))Data.Set(Bite,true);
// Horizontal speed is capped at 2.8 when following and 2 otherwise. The vertical term pulls toward
// 0.29 m below the surface at 3 per metre: 0.5 m too deep gives +1.5, capped at ±3. Turning is
// skipped when the goal is almost straight above or below. Following moves by MovePosition along
// an exact path, and wandering sets velocity.
var body=animal.m_body;body.useGravity=false;body.angularVelocity=Vector3.zero;var velocity=Vector3.ClampMagnitude(to,following?2.8f:2f);velocity.y=Mathf.Clamp((OrcaWildlife.Water(pos)-.29f-pos.y)*3f,-3f,3f);if(to.sqrMagnitude>.08f)body.MoveRotation(Quaternion.RotateTowards(body.rotation,Quaternion.LookRotation(to),125f*dt));if(following){body.linearVelocity=Vector3.zero;body.MovePosition(body.position+velocity*dt);}else body.linearVelocity=velocity;return true;}
/// <summary>
/// When fish and bait are on opposite sides of the keel, the route avoids the hull. bow is the
/// front edge of the float collider plus 3 m in ship space. A fish behind that first heads to a
/// point beside the hull on its own side, 0.6 of HullWidth plus 2 m out. Once level with the bow it
/// crosses to the bait's x there.
/// </summary>
Vector3 ApproachPoint(ShipFishingRig boat,Vector3 bait){var ship=boat.transform;var animalBoat=ship.InverseTransformPoint(transform.position);var boatBait=ship.InverseTransformPoint(bait);var collider=boat.Ship.m_floatCollider;if(!collider||animalBoat.x*boatBait.x>=0f)return bait;float bow=ship.InverseTransformPoint(collider.transform.TransformPoint(collider.center+Vector3.forward*collider.size.z*.5f)).z+3f;if(animalBoat.z<bow-.8f){var side=new Vector3(Mathf.Sign(animalBoat.x)*(boat.HullWidth*.6f+2f),animalBoat.y,bow);return ship.TransformPoint(side);}return ship.TransformPoint(new Vector3(boatBait.x,animalBoat.y,bow));}
/// <summary>
/// turn is the yaw rate in degrees per second, clamped to ±90 and smoothed exponentially at rate 8.
/// It bends the spine pose.
/// </summary>
void LateUpdate(){float angle=transform.eulerAngles.y;turn=Mathf.Lerp(turn,Mathf.Clamp(Mathf.DeltaAngle(heading,angle)/Mathf.Max(.001f,Time.deltaTime),-90f,90f),1-Mathf.Exp(-Time.deltaTime*8f));heading=angle;spine?.Pose(Time.time*4.3f,turn,true);}
internal static bool Scatter(Player p,Inventory inventory,ItemDrop.ItemData chum,Vector3 facing){
// Every failed check returns false and consumes nothing. Authority over the boat must be acquired
// before the boat's slick state is touched.
if(p!=Player.m_localPlayer||p.IsDead()||p.IsTeleporting()||chum?.m_dropPrefab?.name!="BA_HerringChum"||!inventory.ContainsItem(chum)||BoatFishing.Instance?.Enabled.Value!=true)return false;var boat=Ship.GetLocalShip();if(!boat||!boat.IsPlayerInBoat(p)||!HeavySeaFishing.FishingGround(boat.transform.position)){p.Message(MessageHud.MessageType.Center,"Scatter chum from a boat in deep northern or far offshore waters.");return false;}if(!ExpeditionAuthority.For(boat.gameObject).TryAcquire(p))return false;
// 600,000,000 ticks is 60 s, so each boat has at most one slick a minute. Looking straight up or
// down falls back to the boat's right side. The item is removed only after every check passes, and
// LastShark is cleared when no shark is near so that CheckSlick can assign one later.
var data=boat.m_nview.GetZDO();if(data.GetLong(SlickUntil)>Now){p.Message(MessageHud.MessageType.Center,"The chum slick is still spreading.");return false;}var direction=Vector3.ProjectOnPlane(facing,Vector3.up).normalized;if(direction==Vector3.zero)direction=boat.transform.right;var at=boat.transform.position+direction*12f;if(!HeavySeaFishing.FishingGround(at)){p.Message(MessageHud.MessageType.Center,"Cast the chum toward deeper water.");return false;}at.y=OrcaWildlife.Water(at)-.45f;var fish=Nearest(at,"BA_BorealShark",ScentRange,ZDOID.None);if(!inventory.RemoveItem(chum,1))return false;data.Set(Patch,at);data.Set(LastShark,fish?fish.Id:ZDOID.None);data.Set(SlickUntil,Now+600000000L);p.Message(MessageHud.MessageType.Center,fish?"The herring oil spreads. A grey fin turns toward the slick.":"The herring oil spreads across quiet water.");return true;}
}
/// <summary>
/// Only the local player's non-GUI use of chum is caught, and a hovered interactable keeps the
/// normal use. Otherwise the original is always skipped, whether or not Scatter succeeds.
/// </summary>
[HarmonyPatch(typeof(Humanoid),nameof(Humanoid.UseItem))]static class ScatterChumPatch{static bool Prefix(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item,bool fromInventoryGui){if(fromInventoryGui||__instance!=Player.m_localPlayer||item?.m_dropPrefab?.name!="BA_HerringChum")return true;var hover=__instance.GetHoverObject();if(hover&&hover.GetComponentInParent<Interactable>()!=null)return true;ChummedShark.Scatter(Player.m_localPlayer,inventory??__instance.GetInventory(),item,__instance.GetLookDir());return false;}}
[HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.UpdateAI))]static class ChumPatrolPatch{static bool Prefix(MonsterAI __instance)=>!__instance.GetComponent<ChummedShark>();}
/// <summary>
/// The original motion is skipped only when Move returns true.
/// </summary>
[HarmonyPatch(typeof(Character),nameof(Character.UpdateMotion))]static class PelagicMotionPatch{static bool Prefix(Character __instance,float dt)=>__instance.GetComponent<ChummedShark>()?.Move(dt)!=true;}
[RequireComponent(typeof(Rigidbody))]internal sealed class CoffinFlotation:MonoBehaviour{Rigidbody body;WaterVolume headWater,footWater,railWater;
void Awake(){body=GetComponent<Rigidbody>();body.useGravity=false;body.isKinematic=true;}
/// <summary>
/// The body needs a parent. Head, foot and side are sampled at parent-local z ±1 and x 0.45.
/// </summary>
void FixedUpdate(){var ship=transform.parent;Vector3 head=ship.TransformPoint(0,0,1),foot=ship.TransformPoint(0,0,-1),side=ship.TransformPoint(.45f,0,0);
head.y=Floating.GetWaterLevel(head,ref headWater);foot.y=Floating.GetWaterLevel(foot,ref footWater);side.y=Floating.GetWaterLevel(side,ref railWater);
// It waits until all three samples have found water. Crossing the head-to-foot axis with the side
// offset gives an up vector that tilts with the waves, and the body sits at the midpoint.
if(headWater==null||footWater==null||railWater==null)return;var center=(head+foot)*.5f;var direction=(head-foot).normalized;var up=Vector3.Cross(direction,side-center).normalized;body.MovePosition(center);body.MoveRotation(Quaternion.LookRotation(direction,up));
}}
/// <summary>
/// The receipt key is per world, so each player can take one harpoon in each world.
/// </summary>
public sealed class CoffinHarpoon:MonoBehaviour,Hoverable,Interactable{internal static string Receipt(long world)=>"BA_coffin_brokenHarpoon_"+world;
public string GetHoverName()=>"Ahab's broken harpoon";public float GetHoverOffset()=>0;
public string GetHoverText()=>Localization.instance.Localize(GetHoverName()+"\n[<color=yellow><b>$KEY_Use</b></color>] Take");
/// <summary>
/// Only the local player's tap works, and only while the parent ZDO's lid flag is open. The item
/// itself is granted later through Receive.
/// </summary>
public bool Interact(Humanoid user,bool hold,bool alt){if(hold||user!=Player.m_localPlayer||!isActiveAndEnabled)return false;var data=GetComponentInParent<ZNetView>()?.GetZDO();if(data==null||!data.GetBool("eh_coffinLidOpen"))return false;HuntStory.Instance?.Send("coffin_take",data.m_uid);return true;}
public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
/// <summary>
/// An existing receipt, a dead or teleporting player, or a full inventory ends this with nothing
/// granted.
/// </summary>
internal static void Receive(Player p,long world){string key=Receipt(world);if(p.IsDead()||p.IsTeleporting()||p.m_customData.ContainsKey(key))return;var item=EquipmentRecord.Create("BA_AhabsBrokenHarpoon");var inventory=p.GetInventory();if(!inventory.CanAddItem(item)||!inventory.AddItem(item)){p.Message(MessageHud.MessageType.Center,"Make room in your inventory. The broken harpoon is still in the coffin.");return;}
// If saving throws, both the item and the receipt are removed, so the pickup can be retried.
p.m_customData[key]="taken";try{HuntProfileSavePatch.Save();}catch(System.Exception e){inventory.RemoveItem(item);p.m_customData.Remove(key);Debug.LogWarning("Couldn't save broken harpoon pickup: "+e.Message);p.Message(MessageHud.MessageType.Center,"Could not save the pickup. The harpoon is still in the coffin.");return;}
p.Message(MessageHud.MessageType.TopLeft,"Picked up Ahab's broken harpoon",1,item.GetIcon());}}
