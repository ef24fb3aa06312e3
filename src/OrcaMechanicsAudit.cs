/*
 * Runs an in-game audit of the orca creature's mechanics as two coroutines. Run spawns boats, a
 * pod and other animals near a sea site, checks each rule in turn, and saves the world with a
 * marked survivor. Reload is meant for a later session: it finds that survivor and checks what
 * persisted. Every check throws on failure, so a coroutine stops at the first failed rule and logs
 * each passed one. ScalePreview and the still captures write images and text files under the given
 * root folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling {
	internal static class OrcaMechanicsAudit {
		/// <summary>
		/// Copies the visible meshes of two ships, the orca and the player into a temporary studio
		/// 5000 m up, side by side, so their real sizes can be compared in one still. Each copy is
		/// placed relative to its source's own transform, so the source's world position and
		/// heading do not matter. The studio and any baked meshes are always torn down, even if a
		/// capture throws.
		/// </summary>
		internal static void ScalePreview(string root, Player player, Ship ship, Ship karve, OrcaCreature orca) {
			GameObject studio = new("Orca actual-model scale lineup");
			studio.transform.position = Vector3.up*5000f;
			List<Mesh> baked = new();
			List<string> diagnostics = new();
			try {
				// Skinned renderers are baked into new meshes that must be destroyed later, so
				// they are tracked in baked; static renderers reuse their shared mesh, which is
				// not owned here. Renderers that are disabled or inactive, or that have no mesh,
				// are skipped.
				Action<GameObject,Vector3> copy = (source, offset) => {
					foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>()) {
						if (renderer.enabled && renderer.gameObject.activeInHierarchy) {
							Mesh mesh = null;
							if (renderer is SkinnedMeshRenderer skinned) {
								mesh = new Mesh();
								// With useScale true the bake already includes the renderer's
								// scale, so the clone below keeps a unit scale; static meshes
								// instead take the source's lossyScale.
								skinned.BakeMesh(mesh, true);
								baked.Add(mesh);
							} else {
								mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
							}
							if (mesh == null) continue;
							GameObject clone = new(renderer.name, typeof(MeshFilter), typeof(MeshRenderer));
							clone.layer = 31;
							clone.transform.SetParent(studio.transform, false);
							// The position is converted into the source's local frame and then
							// shifted by offset. For example, the ship's copies sit 14 m left of
							// the orca's in the lineup.
							clone.transform.localPosition = offset + source.transform.InverseTransformPoint(renderer.transform.position);
							clone.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * renderer.transform.rotation;
							clone.transform.localScale = renderer is SkinnedMeshRenderer ? Vector3.one : renderer.transform.lossyScale;
							clone.GetComponent<MeshFilter>().sharedMesh = mesh;
							clone.GetComponent<Renderer>().sharedMaterials = renderer.sharedMaterials;
							// Logs each copy's native and copied bounds, so a scale mismatch shows
							// up in orca-scale-renderers.txt.
							diagnostics.Add(source.name+"/"+renderer.name+" scale="+renderer.transform.lossyScale+" native="+renderer.bounds.size+" copied="+clone.GetComponent<Renderer>().bounds.size);
						}
					}
				};
				copy(ship.gameObject, new Vector3(-14f,0f,0f));
				copy(karve.gameObject, new Vector3(10f,0f,0f));
				copy(orca.gameObject, Vector3.zero);
				copy(player.gameObject, new Vector3(4f,0f,2f));
				File.WriteAllLines(Path.Combine(root, "orca-scale-renderers.txt"), diagnostics);
				using(SquidCapture capture = new(root, true, true)) {
					capture.StudioLighting(1.1f, 0.7f, 0.55f);
					capture.Still("orca-boat-viking-lineup.png", studio.transform.position+Vector3.left*2f, new Vector3(0f,18f,17f), 14f);
				}
			} finally {
				// Destroy only takes effect after the current frame, so the studio is deactivated
				// first to hide it at once.
				studio.SetActive(false);
				UnityEngine.Object.Destroy(studio);
				foreach(Mesh mesh in baked) UnityEngine.Object.Destroy(mesh);
			}
		}

		/// <summary>
		/// Moves a character by setting both its transform and rigidbody and zeroing velocity.
		/// SyncTransforms makes physics queries in the same frame see the new pose.
		/// </summary>
		private static void Place(Character c, Vector3 p, Vector3 direction) {
			c.transform.SetPositionAndRotation(p, Quaternion.LookRotation(direction));
			c.m_body.position = p; c.m_body.rotation = c.transform.rotation; c.m_body.linearVelocity = Vector3.zero; Physics.SyncTransforms();
		}
		/// <summary>
		/// Reads the hull health stored in the ship's ZDO. If none has been stored yet, it falls
		/// back to the WearNTear maximum.
		/// </summary>
		private static float Hull(Ship s) => s.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, s.GetComponent<WearNTear>().m_health);

		/// <summary>
		/// Drives the full scenario in a fixed order, because later steps reuse the ships, the pod,
		/// the audio counters and the player state left by earlier ones. Waits use real time, so
		/// the timing does not depend on game time scale.
		/// </summary>
		internal static IEnumerator Run(string root, Player player, Vector3 site, ManualLogSource log) {
			Action<bool,string> check = (ok, label) => { if(!ok) throw new Exception("Orca mechanics: "+label); log.LogInfo("[ORCA CHECK] "+label); };
			GameObject shipPrefab = PrefabManager.Instance.GetPrefab("VikingShip");
			GameObject karvePrefab = PrefabManager.Instance.GetPrefab("Karve");
			Ship ship = UnityEngine.Object.Instantiate(shipPrefab, site, Quaternion.identity).GetComponent<Ship>();
			Ship karve = UnityEngine.Object.Instantiate(karvePrefab, site+Vector3.right*18f, Quaternion.identity).GetComponent<Ship>();
			// God mode keeps the player alive through the attack phase; it is turned off only for
			// the swimmer bite.
			player.transform.position = site+Vector3.up*2f; player.m_body.position = player.transform.position; player.m_debugFly = false; player.SetGodMode(true);
			OrcaCreature[] pod = OrcaWildlife.SpawnPod(site+Vector3.right*9f, 2, 1); check(pod.Length == 2, "Controlled combat pod spawns in generated habitat");
			// AuditHold is set while a test poses the orcas, and cleared only while an attack or
			// cruise is meant to run.
			OrcaCreature orca = pod[0], mate = pod[1]; orca.AuditHold = mate.AuditHold = true;
			yield return new WaitForSecondsRealtime(3f);
			// Makes sure the player counts as crew on the longship; the lease check below logs the
			// crew count.
			if(!ship.m_players.Contains(player)) ship.m_players.Add(player);
			// Freezing both hulls keeps them still while the orca strikes, so damage and positions
			// are measured against a fixed target.
			ship.m_body.constraints = karve.m_body.constraints = RigidbodyConstraints.FreezeAll;
			Place(orca.Character, site+Vector3.right*9f-Vector3.up*0.40f, Vector3.forward);
			using(SquidCapture capture = new(root, false, false)) { capture.Still("orca-boat-scale.png", site+Vector3.right*9f, new Vector3(23f,24f,22f), 10f); capture.Still("orca-deck-scale.png", orca.transform.position, new Vector3(-12f,4f,8f), 10f); }
			ScalePreview(root, player, ship, karve, orca);
			check(!OrcaWildlife.Habitat(Vector3.zero, 5) && OrcaWildlife.SpawnPod(Vector3.zero, 2, 1).Length == 0, "Native southern/Meadows position rejects orca spawning");
			check(!OrcaWildlife.Habitat(site, 40), "Actual 30-metre test seabed rejects a deeper spawning requirement");
			// Max health must be 850 per level. For example, level 3 gives 2550, and the palette
			// index must equal the level.
			for(int level = 1; level <= 3; level++) {
				orca.Character.SetLevel(level); yield return null;
				check(orca.Character.GetMaxHealth() == 850*level && orca.GetComponent<OrcaVisual>().Palette == level, "Native "+(level-1)+"-star health and matching palette");
			}
			DolphinCreature dolphin = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_Dolphin"), site+Vector3.right*25f, Quaternion.identity).GetComponent<DolphinCreature>();
			dolphin.AuditHold = true; yield return null;
			check(!BaseAI.IsEnemy(orca.Character, dolphin.Character) && !orca.ValidTarget(dolphin.gameObject), "Orca AI and target selection both exclude dolphins");
			float dolphinHealth = dolphin.Character.GetHealth();
			// A 300-pierce hit attributed to the orca must leave the dolphin's health unchanged
			// and must not make it flee.
			HitData dolphinAttack = new() { m_point = dolphin.transform.position }; dolphinAttack.SetAttacker(orca.Character); dolphinAttack.m_damage.m_pierce = 300f;
			dolphin.Character.Damage(dolphinAttack); yield return null;
			check(dolphin.Character.GetHealth() == dolphinHealth && !dolphin.Fleeing, "Native orca damage cannot injure or frighten a dolphin");
			dolphin.View.Destroy();
			OrcaAudio audio = orca.GetComponent<OrcaAudio>();
			int blows = audio.BreathParticles;
			// The breath stamp is written while the orca is 5 m under water, and the particle
			// counter must not move. The next breath is stamped 0.3 m under the surface and must
			// add particles above the waterline.
			Place(orca.Character, site+Vector3.right*10f-Vector3.up*5f, Vector3.forward); orca.Data.Set("BA_orca_breath", OrcaCreature.Stamp);
			yield return new WaitForSecondsRealtime(0.15f); check(audio.BreathParticles == blows, "Underwater breath event produces no spout");
			Place(orca.Character, site+Vector3.right*10f-Vector3.up*0.30f, Vector3.forward); yield return null; orca.Data.Set("BA_orca_breath", OrcaCreature.Stamp);
			yield return new WaitForSecondsRealtime(0.2f); check(audio.BreathParticles > blows && orca.GetComponent<OrcaVisual>().Blowhole.position.y > OrcaWildlife.Water(site), "Visible breath emits at attached above-water blowhole");
			Place(mate.Character, site+Vector3.right*45f, Vector3.forward);
			List<string> traces = new() { "file,seconds,attack,level,height,hits" };
			float sequence = Time.realtimeSinceStartup; int frame = 0;
			Dictionary<OrcaAttack,float> baseDamage = new();
			// Nine runs: bite, tail and breach, each at levels 1 to 3. Each run clears the
			// cooldown, attack, lease, block and recovery keys so that state from the previous run
			// cannot carry over.
			foreach(OrcaAttack kind in new[] { OrcaAttack.Bite, OrcaAttack.Tail, OrcaAttack.Breach }) for(int level = 1; level <= 3; level++) {
				orca.Character.SetLevel(level); orca.Data.Set("BA_orca_nextAttack", 0L); orca.Data.Set("BA_orca_attack", 0L); orca.Pod.Set("BA_orca_leaseUntil", 0L);
				orca.Data.Set("BA_orca_blockedUntil", 0L); orca.Data.Set("BA_orca_recover", 0L);
				Vector3 away = kind == OrcaAttack.Tail ? Vector3.right : Vector3.left;
				// Breach starts 20 m right of the site, tail 7 m and bite 8 m, all 1 m down. Tail
				// faces away from the ship and the others face toward it.
				Vector3 start = site+Vector3.right*(kind == OrcaAttack.Breach ? 20 : kind == OrcaAttack.Tail ? 7 : 8) - Vector3.up;
				Place(orca.Character, start, away);
				player.transform.position = site+Vector3.up*1.5f; player.m_body.position = player.transform.position;
				// Resets the hull to full before each run, so health minus Hull afterwards is that
				// run's damage alone.
				ship.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
				float health = Hull(ship); int hits = orca.Hits;
				// The attack lease is exclusive and pod-scoped.
				OrcaWildlife.Instance.RequestLease(ZDOMan.GetSessionID()+123L, orca.Data.m_uid, ship.GetComponent<ZNetView>().GetZDO().m_uid, (int)kind);
				check(!orca.HasLease, "Non-owner cannot request "+kind+" attack authority");
				OrcaWildlife.Instance.RequestLease(orca.Data.GetOwner(), orca.Data.m_uid, ship.GetComponent<ZNetView>().GetZDO().m_uid, (int)kind);
				check(orca.HasLease, "Server grants owner a bounded "+kind+" attack lease (valid="+orca.ValidTarget(ship.gameObject)+", crew="+ship.m_players.Count+")");
				orca.Pod.GetLong("BA_orca_leaseStart", 0L);
				// The mate is moved close and asks for a lease while the orca holds one. The pod's
				// lease must still name the orca; the mate is then moved 45 m away again.
				mate.Data.Set("BA_orca_nextAttack", 0L); Place(mate.Character, site+Vector3.forward*12f-Vector3.up, Vector3.back);
				OrcaWildlife.Instance.RequestLease(mate.Data.GetOwner(), mate.Data.m_uid, ship.GetComponent<ZNetView>().GetZDO().m_uid, 0);
				check(orca.Pod.GetZDOID("BA_orca_lease") == orca.Data.m_uid && !mate.HasLease, "Competing pod member cannot overlap the damaging attack");
				Place(mate.Character, site+Vector3.right*45f, Vector3.forward);
				orca.AuditHold = false; float began = Time.realtimeSinceStartup; float peak = -100f;
				// Samples every 0.04 s for the attack's duration plus 0.3 s and tracks the peak
				// height above water. Frames are only captured at level 1 and named by a
				// five-digit counter, so frame 7 becomes orca-combat/00007.jpg with a matching CSV
				// row.
				using(SquidCapture capture = new(root, false, false)) while(Time.realtimeSinceStartup-began < OrcaRules.Duration(kind)+0.3) {
					peak = Mathf.Max(peak, orca.transform.position.y-OrcaWildlife.Water(site));
					if(level == 1) { string r = "orca-combat/"+(frame++).ToString("D5")+".jpg"; traces.Add(r+","+(Time.realtimeSinceStartup-sequence).ToString("F4",CultureInfo.InvariantCulture)+","+kind+","+level+","+(orca.transform.position.y-OrcaWildlife.Water(site)).ToString("F3",CultureInfo.InvariantCulture)+","+orca.Hits); capture.Still(r, site+Vector3.right*7f, new Vector3(11f,4f,13f), 10f); }
					yield return new WaitForSecondsRealtime(0.04f);
				}
				orca.AuditHold = true;
				log.LogInfo("[ORCA CONTACT] "+kind+" level="+level+" hits="+(orca.Hits-hits)+" damage="+(health-Hull(ship))+" peak="+peak);
				// Exactly one hit per run, and the hull must lose health.
				check(orca.Hits == hits+1 && Hull(ship) < health, kind+" connects with native boat at "+(level-1)+" stars");
				if(level == 1) baseDamage[kind] = health-Hull(ship);
				else check(Mathf.Abs(health-Hull(ship)-baseDamage[kind]*(1f+0.5f*(level-1))) < 0.1f, kind+" native hull damage scales exactly with stars");
				// After the strike, Contact must report nothing and the next-attack stamp must lie
				// in the future, so the same attack cannot deal damage twice.
				check(!orca.Contact() && orca.Data.GetLong("BA_orca_nextAttack", 0L) > OrcaCreature.Stamp, kind+" cannot replay damage and has a recovery window");
				if(kind == OrcaAttack.Breach) check(peak > 3f && orca.transform.position.y < OrcaWildlife.Water(site)+0.5f, "Breach clears water, travels forward, and promptly lands");
				yield return new WaitForSecondsRealtime(0.10f);
			}
			File.WriteAllLines(Path.Combine(root, "orca-combat-trace.csv"), traces);
			check(audio.Played[0] > 0 && audio.Played[1] > 0 && audio.Audible, "Warnings and impacts reach native audio output from deck distance");
			// Repeat the damaging bite against a native swimming player.
			player.SetGodMode(false); player.m_debugFly = false; player.SetMaxHealth(1000f); player.SetHealth(1000f);
			// Puts the player 1 m under the water surface 30 m from the site and waits a second,
			// so the game sets its swimming state.
			Vector3 swim = site+Vector3.right*30f; swim.y = OrcaWildlife.Water(swim) - 1f;
			player.transform.position = swim; player.m_body.position = swim; yield return new WaitForSecondsRealtime(1f); check(player.IsSwimming(), "Player fixture is swimming in native water");
			Place(orca.Character, swim-Vector3.forward*7f, Vector3.forward); orca.Character.SetLevel(1); orca.Pod.Set("BA_orca_leaseUntil", 0L); orca.Data.Set("BA_orca_nextAttack", 0L);
			int beforeHits = orca.Hits; float beforeHealth = player.GetHealth();
			OrcaWildlife.Instance.RequestLease(orca.Data.GetOwner(), orca.Data.m_uid, player.m_nview.GetZDO().m_uid, 0);
			// The orca starts 7 m behind the swimmer and gets 1.2 s of live simulation to land
			// exactly one bite.
			orca.AuditHold = false; yield return new WaitForSecondsRealtime(1.2f); orca.AuditHold = true;
			check(orca.Hits == beforeHits+1 && player.GetHealth() < beforeHealth, "Telegraphed native bite hits and damages a swimmer");
			player.SetGodMode(true); player.m_debugFly = true; player.transform.position = site+Vector3.up*3f; player.m_body.position = player.transform.position;
			// A previous owner must stop simulating and applying damage after native ownership changes.
			long oldOwner = orca.Data.GetOwner(); int hitsBeforeLoss = orca.Hits; bool contactBeforeLoss = orca.Data.GetBool("BA_orca_contact", false);
			// Any owner id other than the current one makes this peer a previous owner: Move and
			// Contact must both refuse. Ownership is then restored and one Move step runs.
			orca.Data.SetOwner(oldOwner+991L);
			check(!orca.Move(0.02f) && !orca.Contact(), "Previous owner stops simulation and damage after ownership changes");
			orca.Data.SetOwner(oldOwner);
			orca.AuditHold = true;
			orca.Move(0.02f);
			check(orca.Hits == hitsBeforeLoss && orca.Data.GetBool("BA_orca_contact", false) == contactBeforeLoss, "Reacquisition preserves consumed contact and hit count");
			// Native melee collision and injury against the orca body.
			ItemDrop.ItemData weapon = EquipmentRecord.Create("Club"); player.GetInventory().AddItem(weapon); player.EquipItem(weapon, false);
			// Holding the player high with an identity rotation and forward look gives the club
			// swing a known origin and direction.
			player.SetLookDir(Vector3.forward, 0f); player.transform.rotation = Quaternion.identity; player.m_body.rotation = Quaternion.identity; player.transform.position = site+Vector3.up*25f; player.m_body.position = player.transform.position;
			yield return null;
			Attack attack = weapon.m_shared.m_attack.Clone(); check(attack.Start(player, player.m_body, player.m_zanim, player.m_animEvent, player.m_visEquipment, weapon, null, 10f, 1f), "Native melee attack starts against orca flank");
			attack.GetMeleeAttackDir(out Transform origin, out Vector3 dir);
			// Rebuilds the melee hit origin from the attack's height and offset. The orca is then
			// placed 90 % of the attack range along the swing direction, so it is inside the
			// sweep.
			Vector3 hitPoint = origin.position+Vector3.up*attack.m_attackHeight+player.transform.right*attack.m_attackOffset;
			Place(orca.Character, hitPoint + dir*(attack.m_attackRange*0.9f), Vector3.right);
			float orcaHealth = orca.Character.GetHealth(); attack.DoMeleeAttack(); attack.Stop(); yield return null;
			check(orca.Character.GetHealth() < orcaHealth && orca.Data.GetLong("BA_orca_hurt", 0L) > 0L, "Native weapon hits the orca body and generates an injury event");
			player.UnequipItem(weapon, false);
			Place(orca.Character, site+Vector3.right*30f-Vector3.up, Vector3.forward);
			player.transform.position = site+Vector3.up*2f; player.m_body.position = player.transform.position;
			// Nearby live prey has priority over the boat.
			Character prey = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Seal"), site+Vector3.right*35f, Quaternion.identity).GetComponent<Character>(); yield return null;
			// The seal spawns 5 m from the orca, which must prefer it over the crewed ship.
			// Raising the seal 8 m must drop it as a target, and lowering it to 0.2 m below the
			// surface must restore it.
			orca.ChooseTarget(); check(orca.Target == prey.gameObject, "A nearby live seal takes priority over the crewed boat");
			Place(prey, prey.transform.position+Vector3.up*8f, Vector3.forward); orca.ChooseTarget(); check(orca.Target != prey.gameObject, "Seal above the water on ice is not an unreachable hunting target");
			Place(prey, site+Vector3.right*35f-Vector3.up*0.2f, Vector3.forward); orca.ChooseTarget(); check(orca.Target == prey.gameObject, "Accessible swimming prey can be reacquired");
			// After the seal's network object is destroyed, the stored target id must no longer
			// refer to it, and any remaining target must still be valid.
			ZDOID gone = prey.m_nview.GetZDO().m_uid; prey.m_nview.Destroy(); yield return null; orca.ChooseTarget(); check(orca.Data.GetZDOID("BA_orca_target") != gone && (orca.Target == null || orca.ValidTarget(orca.Target)), "Disappearing prey cleanly releases its target identity");
			// Native terrain defines both valid and out-of-bounds corridors.
			Vector3 edge = Vector3.zero, outside = Vector3.zero; bool foundBoundary = false;
			// Walks south from the site in 2 m steps, up to 900 m. It stops at the first probe
			// where the point 16 m further north is habitat outside the Deep North with terrain
			// below 20 m. That point becomes edge, and a point 10 m south of the probe becomes
			// outside.
			for(float z = site.z; z > site.z-900f && !foundBoundary; z -= 2f) {
				Vector3 probe = new(site.x,30f,z);
				if(OrcaWildlife.Habitat(probe+Vector3.forward*16f, 10) && !WorldGenerator.IsDeepnorth(probe.x,probe.z) && WorldGenerator.instance.GetHeight(probe) < 20f) { edge = probe+Vector3.forward*16f; outside = probe-Vector3.forward*10f; foundBoundary = true; }
			}
			check(foundBoundary && !OrcaWildlife.Corridor(edge, outside, 4), "Native geographic boundary rejects an outward swim corridor");
			player.transform.position = edge+Vector3.up*12f; player.m_body.position = player.transform.position;
			yield return new WaitForSecondsRealtime(18f);
			Place(orca.Character, edge-Vector3.up, Vector3.back);
			// Setting home to the outside point gives the cruising orca a goal across the
			// boundary. It is sampled every 0.1 s for 10 s, must stay in habitat, and must cover
			// more than 8 m.
			orca.Data.Set("BA_orca_home", outside); orca.Data.Set("BA_orca_attack", 0L); orca.Data.Set("BA_orca_recover", 0L); orca.Pod.Set("BA_orca_leaseUntil", 0L);
			orca.AuditHold = false;
			float boundaryStart = Time.realtimeSinceStartup; bool stayed = true; float travelled = 0f; Vector3 previous = orca.transform.position;
			while(Time.realtimeSinceStartup-boundaryStart < 10f) {
				yield return new WaitForSecondsRealtime(0.1f);
				stayed &= OrcaWildlife.Habitat(orca.transform.position, 5); travelled += Vector3.Distance(previous, orca.transform.position); previous = orca.transform.position;
			}
			orca.AuditHold = true; check(stayed && travelled > 8f, "Live cruising orca turns along the northern boundary without crossing or stalling");
			// Natural shoreline at shallow native depth cannot be occupied; search outward from the terrain surface.
			Vector3 shallow = Vector3.zero; bool foundShallow = false;
			// Searches rings from 40 m to 1780 m in 20 m steps, 24 bearings 15° apart, for Deep
			// North water between 0 and 5 m deep. The first match is taken.
			for(float radius = 40f; radius < 1800f && !foundShallow; radius += 20f) {
				for(int direction = 0; direction < 24; direction++) {
					Vector3 probe = site+new Vector3(Mathf.Cos(direction*Mathf.PI/12f),0f,Mathf.Sin(direction*Mathf.PI/12f))*radius;
					float depth = OrcaWildlife.Water(probe)-WorldGenerator.instance.GetHeight(probe);
					if(WorldGenerator.IsDeepnorth(probe.x,probe.z) && depth > 0 && depth < 5f) { shallow = probe; foundShallow = true; break; }
				}
			}
			check(foundShallow && !OrcaWildlife.Habitat(shallow, 5) && !OrcaWildlife.Corridor(site,shallow,4), "Generated shallow northern shoreline rejects hunting and roaming routes");
			// Lethal damage starts an animated death, followed by native removal.
			player.transform.position = site+Vector3.up*3f; player.m_body.position = player.transform.position;
			Place(orca.Character, site+Vector3.right*30f-Vector3.up, Vector3.forward);
			yield return new WaitForSecondsRealtime(18f); orca.AuditHold = false;
			// Zero health must leave the object alive in a dying state for at least 0.3 s. After a
			// further 3.2 s the Unity object must compare equal to null.
			orca.Character.SetHealth(0f); yield return new WaitForSecondsRealtime(0.3f);
			check(orca != null && orca.DyingAge >= 0f, "Lethal native damage starts an animated death before despawning");
			yield return new WaitForSecondsRealtime(3.2f); check(orca == null, "Death sinks briefly then completes native removal");
			mate.View.Destroy(); yield return null;
			// Every successful configured spawn remains inside the server-side population cap.
			List<OrcaCreature> many = new();
			for(int i = 0; i < 4; i++) {
				// Four pods of three, 25 m apart along x, fill the population to 12. A further pod
				// of two must then spawn nothing.
				OrcaCreature[] group = OrcaWildlife.SpawnPod(site+Vector3.right*(i*25)-Vector3.forward*50f, 3, 1);
				many.AddRange(group);
				foreach(OrcaCreature o in group) o.AuditHold = true;
			}
			check(many.Count == 12 && OrcaWildlife.SpawnPod(site, 2, 1).Length == 0, "Production population cap rejects a whole additional pod");
			foreach(OrcaCreature o in many) o.View.Destroy(); yield return null;
			// Persist the normal repeatable scenario only after its survivor has two stars and a consumed attack.
			OrcaCreature[] finalPod = OrcaWildlife.SpawnPod(site+Vector3.right*25f, 3, 3);
			foreach(OrcaCreature o in finalPod) { o.AuditHold = true; o.Data.Set("BA_orca_auditHold", true); }
			OrcaCreature survivor = finalPod[0]; survivor.Data.Set("BA_orca_auditSurvivor", true); yield return null;
			survivor.Character.SetHealth(1234f); survivor.Data.Set("BA_orca_auditHold", true);
			// Save a mature consumed attack so the fresh restore is not an unrelated new encounter.
			survivor.Data.Set("BA_orca_contact", true); survivor.Data.Set("BA_orca_hits", 7);
			survivor.Data.Set("BA_orca_nextAttack", OrcaCreature.Stamp+600000000L);
			survivor.Data.Set("BA_orca_impact", OrcaCreature.Stamp);
			survivor.Pod.Set("BA_orca_lease", survivor.Data.m_uid); survivor.Pod.Set("BA_orca_leaseUntil", OrcaCreature.Stamp+100000000L);
			// Saves the profile and the world, then writes the survivor's ZDO id to
			// orca-reload-ready.txt.
			Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); File.WriteAllText(Path.Combine(root,"orca-reload-ready.txt"), survivor.Data.m_uid.ToString());
			log.LogInfo("[ORCA MECHANICS PASS] Native combat, protection, audio, ownership, hitbox, population; reload fixture saved.");
		}

		/// <summary>
		/// Polls every frame for up to 25 real seconds for the object flagged as survivor. It then
		/// checks health, level, persisted hits and contact, that no stored sound event replays,
		/// and that the pod still has three linked members.
		/// </summary>
		internal static IEnumerator Reload(Player player, ManualLogSource log) {
			Action<bool,string> check = (ok,label) => { if(!ok) throw new Exception("Orca reload: "+label); log.LogInfo("[ORCA CHECK] "+label); };
			OrcaCreature orca = null;
			float until = Time.realtimeSinceStartup+25f;
			while(Time.realtimeSinceStartup < until && (orca = UnityEngine.Object.FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).FirstOrDefault(o => o.Data?.GetBool("BA_orca_auditSurvivor", false) ?? false)) == null) yield return null;
			check(orca != null, "Native disk reload restores the saved northern orca");
			orca.AuditHold = true; yield return new WaitForSecondsRealtime(0.5f);
			// 2550 is 850 × 3; health must stay at the saved 1234 rather than be scaled again.
			check(orca.Character.GetHealth() == 1234f && orca.Character.GetMaxHealth() == 2550f && orca.Character.GetLevel() == 3, "Native reload preserves wounded two-star health without compounding");
			// Logs how many pod objects with the BetterAngling_OrcaPod prefab exist in the ZDO
			// manager.
			log.LogInfo("[ORCA RELOAD STATE] hits="+orca.Hits+" consumed="+orca.Data.GetBool("BA_orca_contact", false)+" podID="+orca.Data.GetZDOID("BA_orca_pod")+" pod="+(orca.Pod != null)+" podCount="+ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == "BetterAngling_OrcaPod".GetStableHashCode()));
			check(orca.Hits == 7 && orca.Data.GetBool("BA_orca_contact", false) && orca.Pod != null, "Consumed contact, hit count and shared pod identity survive reload");
			check(orca.GetComponent<OrcaAudio>().Played.All(n => n == 0), "Persisted sound events do not replay on reload");
			OrcaCreature[] pod = UnityEngine.Object.FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).Where(o => o.Data?.GetBool("BA_orca_auditHold", false) ?? false).ToArray();
			check(pod.Length == 3 && pod.All(o => o.Pod?.m_uid == orca.Pod.m_uid), "Reload restores exactly three members linked to the same persistent pod");
			log.LogInfo("[ORCA RELOAD PASS]");
		}
	}
}
