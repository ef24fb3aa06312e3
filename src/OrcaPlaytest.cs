/*
 * Sets up and drives a manual orca test scene around the player's boat, gated by two command-line
 * opt-ins. Prepare runs once: it adjusts the player's inventory, builds the first ice-floe hunt
 * and writes an instruction file. After that, Controls is polled with the current ship and Shift
 * state, and function keys rebuild or clear the encounter. Every spawned orca and seal gets the
 * Tag ZDO flag, so Clear can find and remove only test animals before each new layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling {
  public sealed class OrcaPlaytest : MonoBehaviour {
    internal const string Banner = "ORCA TEST   F6 ice hunt | Shift+F6 clear | F7 boat fight | Shift+F7 water hunt | F8 breach | F10 rescue";
    /// <summary>
    /// ZDO bool key set on every orca and seal spawned here. Clear and Pod match on it, so wild
    /// animals are left alone.
    /// </summary>
    private const string Tag="BA_orca_playtest";
    private Player player; private Ship ship; private ManualLogSource log; private int stars;
    /// <summary>
    /// Both InteractivePlaytest's opt-in and this exact command-line argument are required.
    /// </summary>
    internal static bool Requested=>InteractivePlaytest.Requested&&Environment.GetCommandLineArgs().Contains("-betterangling-orca-playtest");
    internal void Prepare(Player user,Ship boat,string root,ManualLogSource logger){
      // Also requires the world-audit opt-in. Otherwise it throws before touching the player.
      if(!Requested||!WorldAudit.Requested)throw new InvalidOperationException("Isolated orca opt-in required");
      player=user;ship=boat;log=logger;
      // Removes only the first matching item, not every copy.
      var inv=player.GetInventory();var old=inv.GetAllItems().FirstOrDefault(i=>i.m_dropPrefab?.name=="BA_WhiteWhaleCall");if(old!=null)inv.RemoveItem(old);
      // The cape is equipped only if AddItem accepted it.
      var cloak=EquipmentRecord.Create("CapeWolf");if(inv.AddItem(cloak))player.EquipItem(cloak,false);
      inv.Changed(false,false);Reset(true);
      File.WriteAllText(Path.Combine(root,"orca-playtest.txt"),Banner+"\nWatch the ice off the right bow. F6 resets the pod, floe and seal. F4 selects stars for the next pod. F9 switches player safety. F10 returns to the boat.\n");
    }
    private void Say(string message)=>player.Message(MessageHud.MessageType.Center,message,0,null);
    /// <summary>
    /// Rebuilt on every access by scanning all loaded OrcaCreature objects for the tag.
    /// </summary>
    private OrcaCreature[] Pod=>FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).Where(o=>o.Data?.GetBool(Tag)??false).ToArray();
    private void Clear(){
      // Destroy is deferred to the end of the frame, so deactivating first takes the old floe and
      // its collider out of the scene before a new one is placed.
      foreach(var f in FindObjectsByType<OrcaTestFloe>(FindObjectsSortMode.None)){f.gameObject.SetActive(false);Destroy(f.gameObject);}
      // Only the owning peer may destroy a networked object, so orcas owned elsewhere are skipped.
      foreach(var o in Pod)if(o.View.IsOwner())o.View.Destroy();
      // A snapshot of the character list is iterated. Seals must be valid, owned, tagged and
      // recognised by IsSeal.
      foreach(var c in Character.GetAllCharacters().ToArray())if(c!=null&&c.m_nview?.IsValid()==true&&c.m_nview.IsOwner()&&c.m_nview.GetZDO().GetBool(Tag)&&OrcaWildlife.IsSeal(c))c.m_nview.Destroy();
    }
    /// <summary>
    /// Three layouts: hunt and not open is the ice-floe hunt, hunt and open puts seals in open
    /// water, and no hunt sends the pod straight at the boat.
    /// </summary>
    private void Reset(bool hunt,bool open=false){
      if(ship==null){Say("Press F10 for a boat first.");return;}
      Clear();
      if(hunt&&!open){
        // The ledge sits 22 m off the ship's right side and 6 m forward, 0.95 m above the water
        // there. The floe's top face is built at this height.
        var r=ship.transform.right;var ledge=ship.transform.position+r*22+ship.transform.forward*6;ledge.y=OrcaWildlife.Water(ledge)+0.95f;OrcaTestFloe.Place(ledge,r);
        var seal=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Seal"),ledge+Vector3.up*0.04f,Quaternion.LookRotation(ship.transform.forward)).GetComponent<Character>();
        seal.m_nview.GetZDO().Set(Tag,true);
        // Making the seal kinematic keeps it resting on the floe until LetGo is called.
        seal.gameObject.AddComponent<OrcaTestSeal>().Rest();
        var pod=OrcaWildlife.SpawnPod(ledge-r*11,3,stars+1);
        // Orca i is placed (11+2i) m back toward the boat from the ledge and 6i m forward. That
        // gives 11, 13 and 15 m sideways at 0, 6 and 12 m forward, 1 m below the surface and
        // facing the ledge. The rigidbody is moved too, so physics does not pull it back.
        for(int i=0;i<pod.Length;i++){var o=pod[i];o.Data.Set(Tag,true);var p=ledge-r*(11+i*2)+ship.transform.forward*(i*6);p.y=OrcaWildlife.Water(p)-1;o.transform.SetPositionAndRotation(p,Quaternion.LookRotation(r));o.Character.m_body.position=p;o.Character.m_body.rotation=o.transform.rotation;}
        // SyncTransforms pushes these manual moves to the physics scene before anything queries
        // it.
        Physics.SyncTransforms();player.SetLookDir(ledge-player.transform.position);Say("Watch the seal on the ice off the right bow.");log.LogInfo("[ORCA ICE READY] pod="+pod.Length+" ledge="+ledge+" seal="+seal.GetZDOID());return;
      }
      // Spawned 30 m to the right of the ship and 30 m behind it.
      var spawned=OrcaWildlife.SpawnPod(ship.transform.position+ship.transform.right*30-ship.transform.forward*30,3,stars+1);
      foreach(var o in spawned)o.Data.Set(Tag,true);
      if(hunt)for(int i=0;i<3;i++){
        // Seals float 0.2 m below the surface at 24, 33 and 42 m out and 12, 16 and 20 m forward.
        var p=ship.transform.position+ship.transform.right*(24+i*9)+ship.transform.forward*(12+i*4);p.y=OrcaWildlife.Water(p)-0.2f;
        UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Seal"),p,Quaternion.identity).GetComponent<Character>().m_nview.GetZDO().Set(Tag,true);
      }
      Say(hunt?"Seal hunt off the right-hand bow.":"Orcas are approaching the boat.");log.LogInfo("[ORCA PLAYTEST] pod="+spawned.Length+" stars="+stars+" seals="+hunt);
    }
    internal void Controls(Ship current,bool shift){
      if(current!=null)ship=current;
      // stars cycles 0, 1, 2. Pods are spawned with stars+1, so the values passed are 1 to 3.
      if(Input.GetKeyDown(KeyCode.F4)){stars=(stars+1)%3;Say("Next pod: "+stars+" stars.");}
      if(Input.GetKeyDown(KeyCode.F6)){if(shift){Clear();Say("Orca encounter cleared.");}else Reset(true);}
      // Without Shift this calls Reset(false,false), the boat fight. With Shift it calls
      // Reset(true,true), the open-water seal hunt.
      if(Input.GetKeyDown(KeyCode.F7))Reset(shift,shift);
      if(Input.GetKeyDown(KeyCode.F9)){player.SetGodMode(!player.InGodMode());Say(player.InGodMode()?"Player safety ON.":"Player safety OFF. Orcas can now target you while swimming.");}
      if(Input.GetKeyDown(KeyCode.F8)&&ship!=null){
        Clear();
        var end=ship.transform.position+ship.transform.right*21;end.y=OrcaWildlife.Water(end)-1;
        var o=OrcaWildlife.SpawnPod(end,1,stars+1).FirstOrDefault();
        if(o==null){Say("No clear northern water for a breach here.");return;}
        // Zeroing the stored next-attack time lets the orca act at once rather than waiting out a
        // cooldown.
        o.Data.Set(Tag,true);o.Data.Set("BA_orca_nextAttack",0L);
        o.transform.rotation=Quaternion.LookRotation(-ship.transform.right);o.Character.m_body.rotation=o.transform.rotation;
        // Requests a lease tying the orca's ZDO owner and id to the ship's ZDO id, with the value
        // 2.
        OrcaWildlife.Instance.RequestLease(o.Data.GetOwner(),o.Data.m_uid,ship.GetComponent<ZNetView>().GetZDO().m_uid,2);
        Say("Breach demonstration: watch the right-hand rail.");
      }
    }
  }
  /// <summary>
  /// Builds a one-off sea-ice mesh with a snow-topped surface and ice sides, used as the seal's
  /// ledge.
  /// </summary>
  internal sealed class OrcaTestFloe:MonoBehaviour {
    private Mesh mesh; private Material snow,ice;
    internal static void Place(Vector3 ledge,Vector3 forward){
      var go=new GameObject("Sea ice floe");go.layer=LayerMask.NameToLayer("static_solid");
      // The floe's local z axis is the given direction. Its centre is pushed 3.3 m past the ledge
      // point, so the ledge lies inside the outline, whose z runs from -4 to 4.4.
      go.transform.SetPositionAndRotation(ledge+forward*3.3f,Quaternion.LookRotation(forward));
      var part=go.AddComponent<OrcaTestFloe>();
      var outline=new[]{new Vector2(-2.8f,-4),new Vector2(2.4f,-4),new Vector2(4.5f,-2.6f),new Vector2(5.1f,.4f),new Vector2(3.6f,3),new Vector2(1,4.4f),new Vector2(-3,3.7f),new Vector2(-4.7f,1.3f),new Vector2(-4.6f,-1.6f)};
      var verts=new List<Vector3>{Vector3.zero};var snow=new List<int>();var ice=new List<int>();int n=outline.Length;
      // Vertex 0 is the top centre, followed by three rings of n outline points. Ring 0 is the top
      // edge at full size. Ring 1 flares to 104% at 0.22 m down. Ring 2 narrows to 88% at 1.25 m
      // down. Ring l point i is at index 1+i+l*n.
      for(int layer=0;layer<3;layer++)foreach(var p in outline){float e=layer==1?1.04f:layer==0?1:.88f;verts.Add(new Vector3(p.x*e,layer==1?-.22f:layer==0?0:-1.25f,p.y*e));}
      // The snow submesh is a fan from the centre. Each outline edge also adds two side quads,
      // ring0–ring1 and ring1–ring2. With n=9, edge i=8 wraps to next=1. The bottom is left open.
      for(int i=0;i<n;i++){int first=i+1,next=(i+1)%n+1;snow.AddRange(new[]{0,next,first});for(int l=0;l<2;l++){ice.AddRange(new[]{first,next,next+n,first,next+n,first+n});first+=n;next+=n;}}
      var m=new Mesh{name="Snow crust and fractured blue ice",subMeshCount=2};part.mesh=m;m.SetVertices(verts);m.SetTriangles(snow,0);m.SetTriangles(ice,1);m.RecalculateNormals();m.RecalculateBounds();go.AddComponent<MeshFilter>().sharedMesh=m;
      part.snow=MarineItemArt.Material(new Color(.86f,.94f,.98f));part.ice=MarineItemArt.Material(new Color(.26f,.59f,.7f));go.AddComponent<MeshRenderer>().sharedMaterials=new[]{part.snow,part.ice};go.AddComponent<MeshCollider>().sharedMesh=m;Physics.SyncTransforms();
    }
    /// <summary>
    /// The mesh and both materials are created per floe, so they are destroyed along with it.
    /// </summary>
    private void OnDestroy(){Destroy(mesh);Destroy(snow);Destroy(ice);}
  }
  internal sealed class OrcaTestSeal:MonoBehaviour{
    internal bool Resting{get;private set;}
    internal void Rest(){Resting=true;GetComponent<Rigidbody>().isKinematic=true;}
    /// <summary>
    /// Releases the rigidbody only once. Later calls do nothing.
    /// </summary>
    internal void LetGo(){if(!Resting)return;Resting=false;GetComponent<Rigidbody>().isKinematic=false;}
  }
}
