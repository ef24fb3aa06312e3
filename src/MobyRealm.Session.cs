/*
 * Runs one whale encounter as a networked object whose ZDO holds the state, id, return pose, boat
 * id and the player's offset aboard. Begin records these and enters Opening. The owner's Update
 * then sinks the boat into the maelstrom, and after EntrySeconds calls Enter, which moves boat and
 * player to the arena at sea level 6000 and spawns the boss. After that, Update polices the arena
 * until Win, Abort or death lead to Returning or Failed. ReturnBoat and Finish then put everything
 * back at the recorded spot, restore the environment and destroy the session. Age counts from the
 * last SetState, so every timer restarts on each state change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    public sealed class MobySession : MonoBehaviour
    {
        internal ZNetView View;
        internal Ship Boat;
        internal WhiteWhaleBoss Boss;
        internal MobyArenaVisual Arena;
        MaelstromVisual entrance;
        /// <summary>
        /// built makes Build run once; returning makes ReturnBoat run once per instance.
        /// </summary>
        bool built, returning;
        /// <summary>
        /// search is the next unscaled time at which ResolveActors may look again; saveAt is the
        /// time of the last periodic save.
        /// </summary>
        float search, saveAt;
        GUIStyle title, detail;
        /// <summary>
        /// The player's position in the boat's local space at Begin, also stored in the ZDO as
        /// aboard.
        /// </summary>
        Vector3 carriedOffset;
        /// <summary>
        /// Seconds in a row during Battle without a resolved boat; past 4 the run ends.
        /// </summary>
        float missingBoat;
        internal ZDO Data => View && View.IsValid() ? View.GetZDO() : null;
        internal MobyRealmState State => (MobyRealmState)(Data?.GetInt("state") ?? 0);
        internal string Id => Data?.GetString("id") ?? "";
        internal Vector3 Center => new Vector3(0, MobyRealmRules.SeaLevel, 0);
        internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
        /// <summary>
        /// Time since the last SetState wrote began; with no ZDO it falls back to Now and reads 0.
        /// </summary>
        internal double Age => Now - (Data?.ReadMobyTime("began", 0d) ?? Now);
        void Awake() => View = GetComponent<ZNetView>();
        /// <summary>
        /// Tags both the boat's ZDO and the player with a fresh id, so ResolveActors can find the
        /// boat again after a reload, and saves profile and world at once.
        /// </summary>
        internal void Begin(Player player, Ship boat)
        {
            Boat = boat;
            string id = Guid.NewGuid().ToString("N");
            Data.Set("id", id);
            Data.Set("return", boat.transform.position);
            Data.Set("returnRot", boat.transform.rotation);
            Data.Set("boat", boat.GetComponent<ZNetView>().GetZDO().m_uid);
            carriedOffset = boat.transform.InverseTransformPoint(player.transform.position);
            Data.Set("aboard", carriedOffset);
            Data.Set("player", player.GetPlayerID());
            boat.GetComponent<ZNetView>().GetZDO().Set("BA_whiteRealm", id);
            player.m_customData["BA_whiteRealm"] = id;
            SetState(MobyRealmState.Opening);
            // The previous environment overrides are kept so that Finish can restore them.
            Data.Set("oldEnv", EnvMan.instance.m_forceEnv);
            Data.Set("oldDebug", EnvMan.instance.m_debugEnv);
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
        }
        /// <summary>
        /// Also restamps began, which resets Age.
        /// </summary>
        internal void SetState(MobyRealmState state) { Data.Set("state", (int)state); Data.WriteMobyTime("began", Now); }
        /// <summary>
        /// A session loaded past Opening rebuilds its arena at once; during Opening, Enter builds
        /// it.
        /// </summary>
        void Start() { if (Data != null && State != MobyRealmState.Opening) Build(); }
        internal void Build()
        {
            if (built) return; built = true;
            Arena = gameObject.AddComponent<MobyArenaVisual>(); Arena.Build(this);
        }
        void ResolveActors()
        {
            // Scene searches run at most once per second of unscaled time.
            if (Time.unscaledTime < search) return; search = Time.unscaledTime + 1f;
            if (!Boat) Boat = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).FirstOrDefault(s => s.GetComponent<ZNetView>()?.GetZDO()?.GetString("BA_whiteRealm", "") == Id);
            if (!Boss) Boss = UnityEngine.Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).FirstOrDefault(s => s.Data?.GetString("BA_whiteRealm", "") == Id);
        }
        void Update()
        {
            // Only the owner drives the session.
            if (Data == null || !ZNet.instance || !View.IsOwner()) return;
            ResolveActors();
            Player p = Player.m_localPlayer; if (!p) return;
            if (State == MobyRealmState.Opening)
            {
                // If no boat is found within 20 s of Opening, the run is aborted.
                if (!Boat) { if (Age > 20) Abort(); return; }
                if (!entrance) entrance = MaelstromVisual.Create(Data.GetVec3("return", Vector3.zero), 28f, false);
                entrance.SetIntensity(Mathf.Clamp01((float)Age / 4f));
                // From 5 to 8 s the boat sinks up to 7 units and turns up to 32 degrees on a
                // squared ease. At 6.5 s, k is 0.5 and e is 0.25, so the boat is 1.75 down and
                // turned 8 degrees.
                if (Age > 5d)
                {
                    float k = Mathf.Clamp01(((float)Age - 5f) / 3f), e = k * k; Quaternion r = Data.GetQuaternion("returnRot", Quaternion.identity) * Quaternion.Euler(0f, e * 32f, 0f);
                    MoveBoat(Data.GetVec3("return", Vector3.zero) - Vector3.up * e * 7f, r);
                    MovePlayer(p, Boat.transform.TransformPoint(Data.GetVec3("aboard", new Vector3(0f, 2f, 0f))), r);
                }
                if (Age >= MobyRealmRules.EntrySeconds) Enter(p);
                return;
            }
            Build();
            // Above SeaLevel − 100, that is 5900, the player counts as being in the arena.
            if (p.transform.position.y > MobyRealmRules.SeaLevel - 100f)
            {
                EnvMan.instance.m_debugEnv = ""; EnvMan.instance.SetForceEnvironment(State == MobyRealmState.Victory ? "Clear" : "BA_DrownedStorm");
                // Death marks playerDied and Failed; Finish then waits for the check near the end
                // of Update, which needs a living player.
                if (p.IsDead()) { Data.Set("playerDied", true); if (State != MobyRealmState.Failed) SetState(MobyRealmState.Failed); return; }
                if (State == MobyRealmState.Battle)
                {
                    // Once the boat has been missing for more than 4 s in a row, the run is
                    // aborted; the timer resets whenever the boat is found.
                    if (!Boat) { missingBoat += Time.deltaTime; if (missingBoat > 4f) { MobyRealm.Say("Your ship is lost. The return current catches you."); Abort(); } return; }
                    missingBoat = 0f; Contain(Boat.gameObject, Boat.m_body);
                    // A player more than 220 units from the center, measured in 3D, or more than
                    // 30 below sea level, is put back on the boat.
                    if (Vector3.Distance(p.transform.position, Center) > MobyRealmRules.Radius + 35f || p.transform.position.y < Center.y - 30f)
                    { MovePlayer(p, Boat.transform.TransformPoint(0, 2f, 0), Boat.transform.rotation); MobyRealm.Say("The storm casts you back into the eye."); }
                    // The bossSpawned flag keeps a boss that is gone from being spawned a second
                    // time.
                    if (!Boss && !(Data.GetBool("bossSpawned", false))) SpawnBoss();
                }
                if (Vector3.Distance(p.transform.position, Arena.ExitPoint) < 9f && ZInput.GetButtonDown("Use") && !InventoryGui.IsVisible() && !Console.IsVisible()) Abort();
            }
            else
            {
                // A living player outside the arena during Battle who has not died there is pulled
                // back onto the boat.
                if (!p.IsDead() && State == MobyRealmState.Battle && !Data.GetBool("playerDied", false) && Boat)
                { MovePlayer(p, Boat.transform.TransformPoint(Data.GetVec3("aboard", new Vector3(0f, 2f, 0f))), Boat.transform.rotation); return; }
                // Otherwise, once 12 s have passed in the current state, the run ends without the
                // Returning delay.
                if (State != MobyRealmState.Returning && Age > 12d && !p.IsDead()) { ReturnBoat(); Finish(p); return; }
            }
            if (State == MobyRealmState.Returning && Age >= MobyRealmRules.ReturnSeconds) { ReturnBoat(); Finish(p); }
            if (State == MobyRealmState.Failed && !p.IsDead()) { ReturnBoat(); Finish(p); }
            // Profile and world are saved every 60 s of unscaled time.
            if (Time.unscaledTime > saveAt + 60f) { saveAt = Time.unscaledTime; Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); }
        }
        /// <summary>
        /// Soft wall on horizontal distance. Past 173 units it applies an inward acceleration of
        /// 0.55 per unit beyond that, capped at 12, so at 193 it is 11. Past 210 units the body is
        /// snapped to 170 with an inward speed of 3.
        /// </summary>
        void Contain(GameObject o, Rigidbody body)
        {
            Vector3 radial = Vector3.ProjectOnPlane(o.transform.position - Center, Vector3.up); float distance = radial.magnitude;
            if (distance > MobyRealmRules.Radius - 12f) body.AddForce(-radial.normalized * Mathf.Min(12f, (distance - MobyRealmRules.Radius + 12f) * .55f), ForceMode.Acceleration);
            if (distance > MobyRealmRules.Radius + 25f) { body.position = Center + radial.normalized * (MobyRealmRules.Radius - 15f); body.linearVelocity = -radial.normalized * 3f; }
        }
        internal void Enter(Player p)
        {
            // The session and its ZDO are moved to the center before the arena is built.
            transform.position = Center; View.GetZDO().SetPosition(Center); Build();
            // The boat starts 105 units out on the −z side, facing +z toward the center.
            Vector3 ship = Center + new Vector3(0, 0, -105f); MoveBoat(ship, Quaternion.identity);
            MovePlayer(p, Boat.transform.TransformPoint(Data.GetVec3("aboard", new Vector3(0f, 2f, 0f))), Boat.transform.rotation);
            if (entrance) UnityEngine.Object.Destroy(entrance.gameObject);
            SetState(MobyRealmState.Battle); SpawnBoss(); MobyRealm.Say("THE DROWNED COURT\nThe White Whale remembers every harpoon.");
            Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        }
        void SpawnBoss()
        {
            GameObject o = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_MobyDick"), Center + new Vector3(65f, -3f, 20f), Quaternion.Euler(0f, 220f, 0f));
            // The tag lets ResolveActors find this boss again after a reload.
            Boss = o.GetComponent<WhiteWhaleBoss>(); Boss.Data.Set("BA_whiteRealm", Id); Boss.Data.Set("BA_moby_development", false); Boss.Session = this; Data.Set("bossSpawned", true);
        }
        /// <summary>
        /// Acts only in Battle; the reward flag in the ZDO limits the trophy to one per session.
        /// </summary>
        internal void Win()
        {
            if (State != MobyRealmState.Battle) return;
            SetState(MobyRealmState.Victory);
            if (!Data.GetBool("reward"))
            {
                Data.Set("reward", true); Player p = Player.m_localPlayer; ItemDrop.ItemData trophy = EquipmentRecord.Create("BA_MobyTrophy");
                Container chest = Boat?.GetComponentInChildren<Container>(); Inventory bag = chest?.GetInventory() ?? p.GetInventory();
                // The trophy goes to the boat's first container, or to the player's inventory if
                // there is none. If it does not fit, it is dropped beside the boat or the player.
                if (!bag.AddItem(trophy)) ItemDrop.DropItem(trophy, 1, Boat ? Boat.transform.TransformPoint(0, 2f, 0) : p.transform.position + Vector3.up, Quaternion.identity);
                chest?.Save(); ZoneSystem.instance.SetGlobalKey("defeated_ba_moby");
                IshmaelQuest.MarkVictory(Player.m_localPlayer);
            }
            MobyRealm.Say("THE WHITE WHALE ESCAPES\nYou survived. His tooth is aboard. Sail to the golden return current."); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        }
        internal void Abort() { if (State == MobyRealmState.Returning) return; SetState(MobyRealmState.Returning); MobyRealm.Say("The return current is opening. Hold fast."); }
        internal void ReturnBoat()
        {
            if (returning) return; returning = true; Vector3 p = Data.GetVec3("return", Vector3.zero); Quaternion q = Data.GetQuaternion("returnRot", Quaternion.identity);
            // With no boat, a Raft is spawned at the return point and the aboard offset is reset
            // for it.
            if (!Boat) { Boat = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Raft"), p, q).GetComponent<Ship>(); Data.Set("aboard", new Vector3(0, 1.5f, 0)); MobyRealm.Say("A wreck raft carries you back to the ordinary sea."); }
            // Clearing the tag stops later searches from matching this boat to a session.
            if (Boat) { MoveBoat(p, q); Boat.GetComponent<ZNetView>().GetZDO().Set("BA_whiteRealm", ""); }
        }
        void Finish(Player p)
        {
            if (!p.IsDead()) MovePlayer(p, Boat ? Boat.transform.TransformPoint(Data.GetVec3("aboard", new Vector3(0f, 2f, 0f))) : Data.GetVec3("return", Vector3.zero) + Vector3.up * 2f, Data.GetQuaternion("returnRot", Quaternion.identity));
            // Tombstones and drops within 350 units of the center are moved to 2 units above the
            // return point, with drops spread inside a 2-unit sphere.
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)) if (Vector3.Distance(ts.transform.position, Center) < MobyRealmRules.Radius + 165f) { ts.transform.position = Data.GetVec3("return", Vector3.zero) + Vector3.up * 2f; ts.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(ts.transform.position); }
            foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (Vector3.Distance(item.transform.position, Center) < MobyRealmRules.Radius + 165f) { Vector3 place = Data.GetVec3("return", Vector3.zero) + Vector3.up * 2f + UnityEngine.Random.insideUnitSphere * 2f; Rigidbody physics = item.GetComponent<Rigidbody>(); if (physics) { physics.position = place; physics.linearVelocity = Vector3.zero; } item.transform.position = place; item.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(place); }
            // Only the boss's owner destroys it; the stored environment settings are restored and
            // switched in instantly.
            if (Boss && Boss.View.IsOwner()) Boss.View.Destroy(); p.m_customData.Remove("BA_whiteRealm"); EnvMan.instance.m_debugEnv = Data.GetString("oldDebug"); EnvMan.instance.SetForceEnvironment(Data.GetString("oldEnv")); EnvMan.instance.ForceInstantEnvironmentSwitch();
            Game.instance.SavePlayerProfile(true, false); View.Destroy(); ZNet.instance.Save(true, false, false);
        }
        internal void MoveBoat(Vector3 p, Quaternion q)
        {
            // Claims ownership, then writes the pose to body, transform and ZDO, clears both
            // velocities, and syncs physics so the new pose applies in the same frame.
            if (!Boat) return; Boat.GetComponent<ZNetView>().ClaimOwnership(); Boat.m_body.position = p; Boat.m_body.rotation = q; Boat.transform.SetPositionAndRotation(p, q); Boat.m_body.linearVelocity = Vector3.zero; Boat.m_body.angularVelocity = Vector3.zero; Boat.GetComponent<ZNetView>().GetZDO().SetPosition(p); Boat.GetComponent<ZNetView>().GetZDO().SetRotation(q); Physics.SyncTransforms();
        }
        /// <summary>
        /// Ends any attachment, clears velocity and resets the peak air altitude to the new height
        /// so the move is not measured as a fall. It then turns the view to face along rot.
        /// </summary>
        internal static void MovePlayer(Player p, Vector3 pos, Quaternion rot)
        { p.AttachStop(); p.m_body.position = pos; p.m_body.rotation = rot; p.transform.SetPositionAndRotation(pos, rot); p.m_body.linearVelocity = Vector3.zero; p.m_maxAirAltitude = pos.y; p.InvalidateCachedLiquidDepth(); p.m_nview.GetZDO().SetPosition(pos); p.SetLookDir(rot * Vector3.forward, 0f); Physics.SyncTransforms(); }
        void OnGUI()
        {
            if (Data == null || !Player.m_localPlayer) return;
            if (title == null) { title = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, .83f, .48f) } }; detail = new GUIStyle(title) { fontSize = 16 }; }
            if (State == MobyRealmState.Opening || State == MobyRealmState.Returning)
            {
                // The screen fades to dark from 5 to 7 s in Opening and from 2 to 4 s in
                // Returning.
                float a = State == MobyRealmState.Opening ? Mathf.Clamp01(((float)Age - 5f) / 2f) : Mathf.Clamp01(((float)Age - 2f) / 2f);
                Color c = GUI.color; GUI.color = new Color(.01f, .04f, .07f, a); GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = c;
                GUI.Label(new Rect(0f, Screen.height * .25f, Screen.width, 42f), State == MobyRealmState.Opening ? "THE MAELSTROM" : "THE RETURN CURRENT", title);
                return;
            }
            if (Player.m_localPlayer.transform.position.y > Center.y - 100f)
            {
                GUI.Label(new Rect(0f, 70f, Screen.width, 32f), State == MobyRealmState.Victory ? "THE STORM IS BROKEN" : "THE DROWNED COURT", title);
                // The hint shows within 45 units of the exit, while Update accepts Use only within
                // 9.
                if (Arena && Vector3.Distance(Player.m_localPlayer.transform.position, Arena.ExitPoint) < 45f) GUI.Label(new Rect(0f, 112f, Screen.width, 52f), Localization.instance.Localize("Golden current — approach within 9m. [<color=yellow><b>$KEY_Use</b></color>] Return" + "" + "\nShipwright's refuge to the left — repair your hull with a hammer."), detail);
            }
        }
        void OnDestroy() { if (entrance) UnityEngine.Object.Destroy(entrance.gameObject); if (Arena) Arena.Cleanup(); }
    }
}
