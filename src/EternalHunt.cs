/*
 * Coordinates a multiplayer passage between the Ocean and a remote arena. The server keeps a hunt
 * ledger, and each client keeps a recovery receipt saved in its player profile. Update runs every
 * frame: it re-registers the two routed RPCs whenever the RPC instance or world changes, lets the
 * server load the ledger and tick once a second, and lets the client restore its receipt and poll
 * the server every two seconds. OnRequest checks each client request against the sender's identity
 * before it changes the ledger, and the server answers through ReplyState and Reply. OnReply moves
 * the receipt through prepared, entering, arena, returning and returned, or through wreck;
 * UpdateTravel and UpdateWreckDeath then finish each move frame by frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// One object serves both roles, so on a host the server and client paths both run in the same
    /// Update. The constructor sets the static Instance, and Dispose clears it only if it still
    /// points here.
    /// </summary>
    internal sealed class EternalHunt : IDisposable
    {
        /// <summary>
        /// Key in the player's custom data under which the JSON receipt is stored; while any value
        /// is stored there, a new prepare reply is declined.
        /// </summary>
        internal const string RecoveryKey = "BA_eternal_recovery_v1";
        /// <summary>
        /// Both RPC names are registered by name and removed by their stable hash in Unregister, so
        /// client and server must use identical strings.
        /// </summary>
        private const string RequestRpc = "BA_EternalRequest_v1";
        private const string ReplyRpc = "BA_EternalReply_v1";
        internal static EternalHunt Instance;
        /// <summary>
        /// Bound in the constructor as an admin-only setting under the "Eternal Hunt" section.
        /// </summary>
        internal readonly ConfigEntry<bool> AdditionalScars;
        private readonly ManualLogSource log;
        private readonly Harmony harmony;
        private ZRoutedRpc rpc;
        private long world;
        private Player local;
        /// <summary>
        /// nextPoll and nextServer are unscaled-time deadlines for the 2-second client poll and the
        /// 1-second server tick; operationAt marks when the current teleport or wreck step began
        /// and drives its timeouts.
        /// </summary>
        private float nextPoll, nextServer, operationAt;
        /// <summary>
        /// loaded means LoadServer has run once for this world, even if it failed. moving means a
        /// teleport leg is in progress, and returning selects the home leg over the arrival leg.
        /// bedAttempt records whether the current home teleport aims at the custom spawn point.
        /// </summary>
        private bool loaded, moving, returning, bedAttempt;
        private string loadError;
        /// <summary>
        /// Hunt ids whose combat and ship objects have already been cleaned up, so a closed or
        /// returning hunt is reconciled once per world session.
        /// </summary>
        private readonly HashSet<string> reconciled = new();
        private readonly EternalHuntArena arena = new();
        private readonly HuntRescueGreeting rescueGreeting = new();
        internal EternalHuntState State { get; private set; }
        internal HuntRecovery Recovery { get; private set; }
        /// <summary>
        /// True for a receipt in any stage except returned, wreck included; while it holds, Update
        /// forces god mode every frame unless the player is dead.
        /// </summary>
        internal bool Protected => Recovery != null && Recovery.Stage != "returned";
        internal void ShowArrival(bool visible) => arena.ShowArrival(visible);
        /// <summary>
        /// Last unscaled time each crew key was heard from. Clients poll every 2 seconds, and
        /// ServerTick returns an arena hunt when any active sailor has been silent for more than 45
        /// seconds.
        /// </summary>
        private readonly Dictionary<string, float> seen = new Dictionary<string, float>();

        /// <summary>
        /// Applies the Harmony patch classes one by one, binds the scar setting and registers two
        /// console commands that are aliases for RequestReturn.
        /// </summary>
        internal EternalHunt(ConfigFile config, ManualLogSource logger)
        {
            Instance = this;
            log = logger;
            harmony = new Harmony("modmaker.valheim.betterangling.eternal");
            harmony.CreateClassProcessor(typeof(HuntProfileSavePatch)).Patch();
            harmony.CreateClassProcessor(typeof(HuntTrialHullPatch)).Patch();
            foreach (var patch in new[] { typeof(HuntActorOwnerPatch), typeof(HuntActorInterestPatch), typeof(HuntHealthPatch), typeof(HuntNoDeathPatch), typeof(HuntHullHealthPatch), typeof(HuntEndingCameraPatch), typeof(HuntEndingControlsPatch), typeof(HuntEndingMusicPatch), typeof(HuntPassageEquipmentPatch) })
                harmony.CreateClassProcessor(patch).Patch();
            AdditionalScars = config.Bind("Eternal Hunt", "AdditionalScars", true, new ConfigDescription(
                "Each completed hunt leaves a healed wound on future Eternal Hunt whales, up to six.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            new Terminal.ConsoleCommand("ba_hunt_leave", "Return the hunt crew safely to their own beds or spawn.", _ => RequestReturn());
            new Terminal.ConsoleCommand("ba_hunt_return", "Return the hunt crew safely to their own beds or spawn.", _ => RequestReturn());
        }

        internal void Update()
        {
            // Until all four network singletons exist, no hunt logic runs, and any pending
            // greeting state is dropped.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                rescueGreeting.Clear();
                return;
            }
            long id = ZNet.instance.GetWorldUID();
            // A new RPC instance or world id means a new session, so every per-world field is
            // reset before handlers are registered on the new instance; otherwise a receipt or
            // ledger could leak between worlds.
            if (rpc != ZRoutedRpc.instance || world != id)
            {
                // Handlers come off the old RPC object before the reference is replaced.
                Unregister();
                rescueGreeting.Clear();
                rpc = ZRoutedRpc.instance; world = id; local = null; loaded = false; loadError = null;
                State = null; Recovery = null; moving = returning = false; seen.Clear(); reconciled.Clear();
                arena.Cleanup();
                rpc.Register<ZPackage>(RequestRpc, OnRequest);
                rpc.Register<ZPackage>(ReplyRpc, OnReply);
            }
            if (ZNet.instance.IsServer())
            {
                // LoadServer sets loaded before it tries, so a failed load is attempted once per
                // world session and leaves State null.
                if (!loaded) LoadServer();
                if (State != null && Time.unscaledTime >= nextServer) { nextServer = Time.unscaledTime + 1f; ServerTick(); }
            }
            Player player = Player.m_localPlayer;
            if (player == null) { rescueGreeting.Clear(); local = null; return; }
            // Rebinding clears the in-memory receipt and then reloads it from the new Player's
            // custom data, so a respawned or swapped character continues from its own saved stage.
            if (local != player)
            {
                rescueGreeting.Clear();
                // Rebind only on an actual Player instance change, never per frame.
                local = player;
                Recovery = null; moving = returning = false;
                if (player.m_customData.TryGetValue(RecoveryKey, out string json))
                {
                    try
                    {
                        HuntRecovery restored = JsonConvert.DeserializeObject<HuntRecovery>(json);
                        // A receipt is accepted only with schema 1, a 32-hex-digit id in Guid "N"
                        // format and a known stage. A rejected receipt is logged and left in
                        // custom data, and Recovery stays null.
                        if (restored == null || restored.Schema != 1 ||
                            !Guid.TryParseExact(restored.Id, "N", out _) ||
                            !new[] { "prepared", "entering", "arena", "returning", "returned", "wreck" }.Contains(restored.Stage))
                            throw new Exception("Invalid passage receipt.");
                        Recovery = restored;
                        // A wreck receipt from this world resumes the drowning. Any other
                        // unfinished stage, including a wreck saved in a different world, starts a
                        // safe return instead.
                        if (restored.Stage == "wreck" && restored.World == world) BeginWreckDeath();
                        else if (restored.Stage != "returned") BeginReturn();
                    }
                    catch (Exception e)
                    {
                        log.LogError("Eternal Hunt recovery receipt needs repair; retained unchanged: " + e.Message);
                    }
                }
                // A zero deadline makes the first poll for the new player happen on this same
                // frame.
                nextPoll = 0f;
            }
            if (Protected && !player.IsDead()) player.SetGodMode(true);
            if (Recovery?.Stage == "wreck") UpdateWreckDeath();
            else if (moving) UpdateTravel();
            // A sailor in the arena who falls more than 20 below its centre, or strays more than
            // 210 from it, is sent home. Example: with the centre at height h, standing at h - 25
            // triggers the return.
            if (Recovery?.Stage == "arena" && !moving && (player.transform.position.y < EternalHuntArena.Center.y - 20f || Vector3.Distance(player.transform.position, EternalHuntArena.Center) > 210f))
                RequestReturn();
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + 2f;
                // Only a sailor without a receipt updates the rescue greeting and asks whether a
                // tooth reward is waiting.
                if (Recovery == null)
                {
                    rescueGreeting.Update(player, world);
                    Send("tooth", "");
                }
                else
                {
                    rescueGreeting.Clear();
                }
                // With no receipt, "status" goes out with an empty id, and the server resolves it
                // through Pending(key).
                if (Recovery?.Stage == "returned") Send("returned", Recovery.Id);
                else Send("status", Recovery?.Id ?? "");
            }
        }

        private void LoadServer()
        {
            loaded = true;
            try
            {
                // The ledger is kept in one JSON file per world uid under local save data, so each
                // world has its own hunt history.
                string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "BetterAngling", "EternalHunt", world + ".json");
                var opened = new EternalHuntState(new EternalHuntStore(path), world);
                opened.RecoverInterrupted();
                // Voyage recovery finds a saved Pequod by scanning every loaded object for the
                // BA_Pequod prefab whose eh_voyage string matches the voyage id; if none is found,
                // the callback returns null.
                opened.RecoverVoyages(v =>
                {
                    ZDO boat = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == "BA_Pequod".GetStableHashCode() && z.GetString("eh_voyage", "") == v.Id);
                    return boat == null ? ((long, uint)?)null : (boat.m_uid.UserID, boat.m_uid.ID);
                });
                // State is assigned only after both recovery steps succeed; any exception leaves
                // State null, and requests then receive the ledger-less reply path.
                State = opened;
                log.LogInfo("[ETERNAL HUNT] Loaded world ledger " + world + "; interrupted passages use safe return.");
            }
            catch (Exception e)
            {
                loadError = e.Message;
                log.LogError("Eternal Hunt admission blocked; ledger preserved: " + e);
            }
        }

        internal void RequestReturn()
        {
            // "leave" is sent even while a return is already running, but BeginReturn starts only
            // once; a wreck receipt cannot be cancelled this way.
            if (Recovery == null || Recovery.Stage == "wreck") return; // the drowning is unstoppable
            Send("leave", Recovery.Id);
            if (Recovery != null && Recovery.Stage != "returned" && !returning) BeginReturn();
        }

        internal void RequestRepair(bool atBench = false)
        {
            // Only the arena stage sends a request; the server checks hammer, distance, hull and
            // cooldown itself.
            if (Recovery?.Stage == "arena")
                Send(atBench ? "bench-repair" : "repair", Recovery.Id);
        }

        internal bool IsCrew(string id, ZDOID player)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(player);
            // True only when the character's owner passes Identity and that key belongs to a crew
            // member of hunt id who has arrived and is neither taken nor returned; a missing
            // ledger or hunt yields false through the == true comparison.
            return zdo != null && Identity(zdo.GetOwner(), player, out string key) && State?.Find(id)?.Crew.Any(c => c.Key == key && c.Arrived && !c.Taken && !c.Returned) == true;
        }

        /// <summary>
        /// Packet layout is world, action, id, character ZDOID, boat ZDOID. OnRequest reads the
        /// same order and rejects trailing bytes, so both methods must change together. Nothing is
        /// sent without a local player.
        /// </summary>
        private void Send(string action, string id, ZDOID boat = default)
        {
            Player player = Player.m_localPlayer;
            if (rpc == null || player == null) return;
            ZPackage p = new();
            p.Write(world); p.Write(action); p.Write(id); p.Write(player.GetZDOID()); p.Write(boat);
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), RequestRpc, p);
        }

        /// <summary>
        /// Builds the key "authority/playerID" only for a Player-prefab object owned by sender. A
        /// remote peer must also have that exact character, while the host's own character skips
        /// the peer check and can use "local-host" when no platform id is valid. Example: authority
        /// A with player id 42 gives "A/42".
        /// </summary>
        internal bool Identity(long sender, ZDOID character, out string key)
        {
            key = null;
            ZDO zdo = ZDOMan.instance.GetZDO(character);
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetPrefab() != "Player".GetStableHashCode()) return false;
            bool local = sender == ZDOMan.GetSessionID() && ZNet.instance.IsServer() && Player.m_localPlayer?.GetZDOID() == character;
            if (!local)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_characterID != character) return false;
            }
            ZNet.PlayerInfo info = ZNet.instance.GetPlayerList().FirstOrDefault(i => i.m_characterID == character);
            string authority = info.m_userInfo.m_id.IsValid ? info.m_userInfo.m_id.ToString() : (local ? "local-host" : null);
            long character0 = zdo.GetLong(ZDOVars.s_playerID, 0L);
            // A missing authority or a zero player id gives no key, so such a character can never
            // join or act in a hunt.
            if (authority == null || character0 == 0L) return false;
            key = authority + "/" + character0;
            return true;
        }

        private void OnRequest(long sender, ZPackage packet)
        {
            // Only the server handles requests, and packets over 2048 bytes are dropped before
            // parsing.
            if (!ZNet.instance.IsServer() || packet.Size() > 2048) return;
            try
            {
                if (packet.ReadLong() != world) return;
                string action = packet.ReadString();
                string id = packet.ReadString();
                ZDOID character = packet.ReadZDOID();
                // The boat ZDOID is read only to consume it, so the exact-length check below
                // passes.
                packet.ReadZDOID();
                // Drops the packet on trailing bytes, on a non-empty id that is not a Guid in "N"
                // format, or on a failed identity check.
                if (packet.GetPos() != packet.Size() || (id.Length != 0 && !Guid.TryParseExact(id, "N", out _)) || !Identity(sender, character, out string key)) return;
                if (State == null)
                {
                    // Without a loaded ledger, any sailor who names an id is told to return, or
                    // that the passage is closed if they already returned, so receipts still
                    // resolve.
                    if (id.Length == 32) Reply(sender, id, action == "returned" ? "closed" : "return", "Recovery passage.");
                    return;
                }
                if (action == "tooth" || action == "tooth-received")
                {
                    // The client confirms a received receipt (~2s retry until
                    // then) so a lost one-way reply cannot orphan the tooth.
                    if (action == "tooth-received") State.ReceiveTooth(id, key);
                    // The pending tooth is resent on every poll until the client confirms it, and
                    // a confirmation also retries the next pending one.
                    string pending = State.PendingTooth(key);
                    if (pending != null) Reply(sender, pending, "tooth", "The sea remembers.");
                    return;
                }
                // An empty id resolves to the pending hunt for this sailor's key; otherwise the id
                // is looked up directly.
                HuntRecord h = id.Length == 0 ? State.Pending(key) : State.Find(id);
                HuntCrew c = h?.Crew.FirstOrDefault(x => x.Key == key);
                // A sailor not on that hunt's crew gets the same return-or-closed answer, so a
                // stale receipt is still brought home.
                if (c == null)
                {
                    if (id.Length == 32) Reply(sender, id, action == "returned" ? "closed" : "return", "Recovery passage.");
                    return;
                }
                // Only recognised crew members refresh their heartbeat.
                seen[key] = Time.unscaledTime;
                if (action == "repair" || action == "bench-repair")
                {
                    Ship boatShip = EternalHuntCombat.Ship(h.Id);
                    ZDO player = ZDOMan.instance.GetZDO(character);
                    bool bench = action == "bench-repair";
                    // A patch requires a Pequod hunt in the arena that is not wrecked and has no
                    // finale, an arrived sailor who has not been taken, a hammer, and standing
                    // within 5 of the chart centre or within 3.5 of the workbench mount; the bench
                    // variant also needs the ship's workbench flag. Failures are silent.
                    if (!h.Pequod || h.Phase != HuntPhase.Arena || h.Wrecked || h.Finale != null ||
                        !c.Arrived || c.Taken || boatShip == null || player == null ||
                        (bench && !boatShip.GetComponent<ZNetView>().GetZDO().GetBool("BA_pequod_workbench", false)) ||
                        !HuntStory.Equipped(player, "Hammer") ||
                        Vector3.Distance(player.GetPosition(), boatShip.transform.TransformPoint(bench ? PequodWorkbench.Mount : PequodShipArt.ChartCenter)) > (bench ? 3.5f : 5f)) return;
                    WearNTear wear = boatShip.GetComponent<WearNTear>();
                    ZDO zdo = wear.m_nview.GetZDO();
                    // Current health comes from the object data, with the prefab maximum as the
                    // default; a destroyed or full hull is refused.
                    float current = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
                    if (current <= 0f || current >= wear.m_health)
                    {
                        Reply(sender, id, "error", "The hull needs no patch.");
                        return;
                    }
                    // Patches must be at least 12 apart on the MobySession.Now clock, and the -100
                    // default lets the first patch through.
                    if (MobySession.Now - MobyStoredTime.ReadMobyTime(zdo, "eh_lastRepair", -100d) < 12d)
                    {
                        Reply(sender, id, "error", "The last patch is still setting.");
                        return;
                    }
                    // Heals 20% of maximum, capped at maximum. Example: with a maximum of 1000,
                    // current 500 becomes 700, while current 900 becomes 1000 instead of 1100.
                    float next = Mathf.Min(wear.m_health, current + wear.m_health * 0.2f);
                    MobyStoredTime.WriteMobyTime(zdo, "eh_lastRepair", MobySession.Now);
                    zdo.Set(ZDOVars.s_health, next);
                    wear.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", next);
                    // The "error" action serves as a plain message channel, since OnReply shows it
                    // without checking the id, so success uses it too.
                    Reply(sender, id, "error", "You patched the Pequod's hull.");
                    return;
                }
                // ready and arrived only acknowledge the phase and send nothing back. returned,
                // leave, decline and status fall through to a state reply, and any other action is
                // ignored.
                if (action == "ready") { State.Acknowledge(h.Id, key, HuntPhase.Preparing); return; }
                else if (action == "arrived") { State.Acknowledge(h.Id, key, HuntPhase.Arena); return; }
                else if (action == "returned") { if (!c.Taken) State.Return(h.Id, "A recovered sailor has returned home."); State.Acknowledge(h.Id, key, HuntPhase.Returning); }
                else if (action == "leave" || action == "decline") { if (!c.Taken) State.Return(h.Id, "The crew takes the safe return passage."); }
                else if (action != "status") return;
                // The record is looked up again because Return or Acknowledge may have replaced
                // it.
                ReplyState(sender, State.Find(h.Id), key);
            }
            catch (Exception e) { log.LogWarning("[ETERNAL HUNT] Request rejected without transfer: " + e.Message); }
        }

        /// <summary>
        /// Returns identity keys of players inside the boat's local box (|x| ≤ 5, |z| ≤ 18, y from
        /// -2 to 8) or in its lookout. Example: a player at local (3, 1, -10) counts, while one at
        /// (6, 1, 0) counts only if in the lookout.
        /// </summary>
        internal List<string> CrewAt(ZDOID boatId)
        {
            List<string> crew = new();
            ZDO boat = ZDOMan.instance.GetZDO(boatId);
            if (boat == null) return crew;
            List<ZDOID> ids = ZNet.instance.GetPlayerList().Select(i => i.m_characterID).ToList();
            // The local player is added in case the host's own character is missing from the
            // player list, and Distinct removes the duplicate when it is present.
            if (Player.m_localPlayer != null) ids.Add(Player.m_localPlayer.GetZDOID());
            foreach (ZDOID id in ids.Distinct())
            {
                ZDO player = ZDOMan.instance.GetZDO(id);
                if (player == null) continue;
                // Rotating the offset by the inverse boat rotation makes the box follow the hull's
                // heading.
                Vector3 rel = Quaternion.Inverse(boat.GetRotation()) * (player.GetPosition() - boat.GetPosition());
                bool inside = Mathf.Abs(rel.x) <= 5f && Mathf.Abs(rel.z) <= 18f && rel.y >= -2f && rel.y <= 8f;
                if (!inside && !PequodShipArt.InLookout(boat, rel)) continue;
                // A player who fails Identity is left out, which makes the crew-set comparisons in
                // BeginPequod and ServerTick fail.
                if (Identity(player.GetOwner(), id, out string key)) crew.Add(key);
            }
            return crew;
        }

        internal string BeginPequod(IEnumerable<string> sailors, ZDO boat, string voyageId = null)
        {
            // Refuses, returning null, unless the ledger is loaded, the object is a Pequod, the
            // arena volume is clear and no hunt is preparing or in the arena.
            if (State == null || boat == null || boat.GetPrefab() != "BA_Pequod".GetStableHashCode() || !EternalHuntArena.ClearVolume() ||
                State.Ledger.Hunts.Any(h => h.Phase == HuntPhase.Preparing || h.Phase == HuntPhase.Arena)) return null;
            List<string> crew = sailors.ToList();
            // The requested crew must equal the set currently aboard, ignoring order.
            if (!new HashSet<string>(crew).SetEquals(CrewAt(boat.m_uid))) return null;
            Vector3 pos = boat.GetPosition();
            string id = State.Begin(crew, boat.m_uid.UserID, boat.m_uid.ID, DateTime.UtcNow.Ticks, true, pos.x, pos.y, pos.z, boat.GetRotation().eulerAngles.y, voyageId);
            // The server takes ownership of the boat object and tags it with the hunt id, and
            // seeding seen starts each sailor's 45-second silence timer now.
            boat.SetOwner(ZDOMan.GetSessionID());
            boat.Set("BA_eternal_pequod_origin", id);
            foreach (string survivor in crew) seen[survivor] = Time.unscaledTime;
            return id;
        }

        private void ServerTick()
        {
            // Iterates over a snapshot because Return, Enter and AdvanceCombat change the ledger
            // during the loop.
            foreach (HuntRecord h in State.Ledger.Hunts.ToArray())
            {
                if (h.Phase is HuntPhase.Closed or HuntPhase.Returning)
                {
                    if (!reconciled.Contains(h.Id)) Reconcile(h.Id);
                    continue;
                }
                // Ticks are 10^7 per second, so this closes a preparation older than 45 seconds.
                // Example: 460,000,000 elapsed ticks give 46, which is over 45.
                if (h.Phase == HuntPhase.Preparing && (DateTime.UtcNow.Ticks - h.BeganUtc) / 10000000L > 45)
                {
                    State.Return(h.Id, "The crew was not ready; the passage closes safely.");
                }
                else if (h.Phase == HuntPhase.Preparing && h.Crew.All(c => c.Prepared))
                {
                    // For a Pequod, the sailors aboard the source ship must still match the
                    // recorded crew when everyone is ready; any change cancels the passage instead
                    // of entering.
                    if (h.Pequod && !new HashSet<string>(h.Crew.Select(c => c.Key)).SetEquals(CrewAt(new ZDOID(h.SourceUser, h.SourceId))))
                        State.Return(h.Id, "The crew aboard changed before passage; the Pequod stays in the Ocean.");
                    else if (State.Enter(h.Id)) EternalHuntArena.EnsureShip(h.Id);
                }
                else if (h.Phase == HuntPhase.Arena)
                {
                    // Once a finale exists, the hunt returns its crew as soon as the finale actor
                    // is gone.
                    if (h.Finale != null) { if (EternalHuntCombat.Actor(h.Id, false) == null) State.Return(h.Id, "The sea returns its crew safely."); }
                    else if (h.Crew.Any(c => !c.Taken && !c.Returned && (!seen.TryGetValue(c.Key, out float at) || Time.unscaledTime - at > 45f)))
                        State.Return(h.Id, "A sailor disconnected; this development trial returns its crew.");
                    else
                    {
                        if (!h.Wrecked) EternalHuntArena.EnsureShip(h.Id);
                        // Combat begins once all crew have arrived, and only if AdvanceCombat
                        // accepts the change from Waiting, so the spawn happens once.
                        if (h.Pequod && h.Combat == HuntCombat.Waiting && h.Crew.All(c => c.Arrived) && State.AdvanceCombat(h.Id, HuntCombat.Leviathan))
                            EternalHuntCombat.Spawn(h.Id);
                    }
                }
                // Re-reading the record lets a hunt that closed during this tick be cleaned up on
                // the same tick.
                HuntRecord fresh = State.Find(h.Id);
                if (fresh.Phase == HuntPhase.Returning || fresh.Phase == HuntPhase.Closed) Reconcile(h.Id);
            }
        }

        /// <summary>
        /// Removes the hunt's combat and ship objects and records the id; the set is cleared on a
        /// world change, so cleanup repeats in a new session.
        /// </summary>
        private void Reconcile(string id)
        {
            EternalHuntCombat.Cleanup(id);
            EternalHuntArena.CleanupShip(id);
            reconciled.Add(id);
        }

        private void ReplyState(long peer, HuntRecord h, string key)
        {
            HuntCrew crew = h.Crew.First(c => c.Key == key);
            // Maps phase to client action: returned or Closed gives closed, Preparing gives
            // prepare, Arena gives enter, anything else gives return; a taken sailor who has not
            // returned gets taken instead.
            string action = crew.Returned || h.Phase is HuntPhase.Closed ? "closed" : h.Phase == HuntPhase.Preparing ? "prepare" : h.Phase == HuntPhase.Arena ? "enter" : "return";
            if (crew.Taken && !crew.Returned) action = "taken";
            // A returned, untaken survivor who is eligible for a completed finale first gets
            // "rescued", so OnReply can record the greeting before "closed" removes the receipt.
            if (action == "closed" && crew.Returned && !crew.Taken &&
                (h.Finale?.Completed ?? false) && h.Finale.Eligible.Contains(key))
                Reply(peer, h.Id, "rescued", "");
            Reply(peer, h.Id, action, crew.Taken ? "Moby took you beneath the waves." : h.Reason,
                h.Crew.IndexOf(crew), new ZDOID(h.SourceUser, h.SourceId));
        }

        /// <summary>
        /// Packet layout is world, ledger revision, id, action, message, seat, source ZDOID and
        /// Pequod flag, plus ship X and Z only for "taken". OnReply reads the same order.
        /// </summary>
        private void Reply(long peer, string id, string action, string message, int seat = 0, ZDOID source = default)
        {
            ZPackage p = new();
            p.Write(world); p.Write(State?.Ledger.Revision ?? 0L); p.Write(id); p.Write(action); p.Write(message); p.Write(seat); p.Write(source);
            p.Write(State?.Find(id)?.Pequod ?? false);
            if (action == "taken") { HuntRecord h = State.Find(id); p.Write(h.ShipX); p.Write(h.ShipZ); }
            rpc.InvokeRoutedRPC(peer, ReplyRpc, p);
        }

        private void OnReply(long sender, ZPackage packet)
        {
            // Accepts replies only from the server peer, only with a local player and only up to
            // 4096 bytes.
            if (rpc == null || sender != rpc.GetServerPeerID() || Player.m_localPlayer == null || packet.Size() > 4096) return;
            try
            {
                if (packet.ReadLong() != world) return;
                long revision = packet.ReadLong();
                string id = packet.ReadString(), action = packet.ReadString(), message = packet.ReadString();
                int seat = packet.ReadInt(); ZDOID source = packet.ReadZDOID(); bool pequod = packet.ReadBool();
                float shipX = 0f, shipZ = 0f;
                if (action == "taken") { shipX = packet.ReadSingle(); shipZ = packet.ReadSingle(); }
                // Exact length and a seat from 0 to 31 are required before acting.
                if (packet.GetPos() != packet.Size() || seat is < 0 or >= 32) return;
                // Messages are shown before the id check, since the repair replies use this
                // channel.
                if (action == "error") { Say(message); return; }
                if (!Guid.TryParseExact(id, "N", out _)) return;
                if (action == "tooth")
                {
                    // A tooth is taken only without a receipt, and it is confirmed only when
                    // Receive reports success; otherwise the server keeps resending.
                    if (Recovery == null && HuntToothReward.Receive(world, id)) Send("tooth-received", id);
                    return;
                }
                Player player = Player.m_localPlayer;
                if (action == "rescued")
                {
                    // The greeting is queued only for the matching receipt in this world that has
                    // already returned.
                    if (Recovery?.Id == id && Recovery.World == world && Recovery.Stage == "returned")
                        player.m_customData[HuntRescueGreeting.PendingKey(world)] = id;
                    return;
                }
                // While a receipt exists, replies for other hunts are ignored, and older revisions
                // are ignored too unless they say return or closed, so a way out is never blocked.
                // Example: receipt revision 7 drops a revision-5 enter but still obeys a
                // revision-5 return.
                if (Recovery != null && (Recovery.Id != id || (revision < Recovery.Revision && action != "return" && action != "closed"))) return;
                if (action == "taken")
                {
                    // A receipt that already returned only re-confirms; otherwise the receipt
                    // becomes a wreck at the ship's X and Z, is saved, and then the drowning
                    // begins.
                    if (Recovery?.Stage == "returned") { Send("returned", id); return; }
                    if (Recovery?.Stage == "wreck" || player.IsDead()) return;
                    if (Recovery == null) Recovery = new HuntRecovery { Id = id, World = world, WasGod = player.InGodMode(), Pequod = true };
                    Recovery.WreckX = shipX; Recovery.WreckZ = shipZ;
                    Recovery.Stage = "wreck"; Recovery.Revision = revision;
                    SaveReceipt(); Say(message); BeginWreckDeath();
                }
                else if (action == "prepare")
                {
                    if (Recovery == null)
                    {
                        Ship ship = Ship.GetLocalShip();
                        // Declines if a receipt is already stored, the sailor is not standing in
                        // the named source ship, or is dead or teleporting.
                        if (player.m_customData.ContainsKey(RecoveryKey) || ship == null || ship.GetComponent<ZNetView>().GetZDO().m_uid != source || !ship.IsPlayerInBoat(player) ||
                            player.IsDead() || player.IsTeleporting()) { Send("decline", id); return; }
                        arena.Build(pequod);
                        Recovery = new HuntRecovery { Id = id, World = world, Seat = seat, Revision = revision, WasGod = player.InGodMode(), Pequod = pequod };
                        SaveReceipt();
                        Say("The test passage is gathering the crew.");
                    }
                    // The ready acknowledgement goes out only in the prepared stage, so repeated
                    // prepare replies resend it until the server enters the hunt.
                    if (Recovery!.Stage == "prepared") Send("ready", id);
                }
                else if (action == "enter" && Recovery == null)
                {
                    Send("decline", id);
                }
                else if (action == "enter" && Recovery != null)
                {
                    // A non-Pequod sailor must still be aboard the source ship. The receipt is
                    // saved as entering before the teleport, so an interruption restores as a safe
                    // return.
                    if (Recovery.Stage == "prepared")
                    {
                        if (!Recovery.Pequod)
                        {
                            Ship ship = Ship.GetLocalShip();
                            if (ship == null || ship.GetComponent<ZNetView>().GetZDO().m_uid != source || !ship.IsPlayerInBoat(player)) { Send("decline", id); return; }
                        }
                        arena.Build(Recovery.Pequod);
                        Recovery.Stage = "entering"; Recovery.Revision = revision; SaveReceipt();
                        player.AttachStop(); player.SetGodMode(true); player.m_teleportCooldown = 3f;
                        // A failed teleport start throws into the catch below, which begins a
                        // return.
                        if (!player.TeleportTo(EternalHuntArena.Arrival(Recovery.Seat), Quaternion.identity, true)) throw new Exception("Native arrival teleport could not start.");
                        moving = true; returning = false; operationAt = Time.unscaledTime;
                    }
                    else if (Recovery.Stage == "arena") Send("arrived", id);
                    else if (Recovery.Stage == "returned") Send("returned", id);
                }
                else if (action == "return" && Recovery == null)
                {
                    // Without a receipt, a player below height 1000 who is not teleporting is
                    // taken as already home and only confirms; otherwise a receipt is created to
                    // bring them back.
                    if (player.transform.position.y < 1000f && !player.IsTeleporting()) { Send("returned", id); return; }
                    Recovery = new HuntRecovery { Id = id, World = world, Revision = revision, WasGod = player.InGodMode() };
                    BeginReturn();
                }
                else if (action == "return" && Recovery != null && Recovery.Stage != "returned" && !returning)
                {
                    if (message != "") Say(message);
                    BeginReturn();
                }
                else if (action == "closed" && Recovery != null && Recovery.Stage == "returned")
                {
                    // The receipt is removed and the profile saved only once the server confirms
                    // closure after the returned stage.
                    player.m_customData.Remove(RecoveryKey);
                    HuntProfileSavePatch.Save();
                    Recovery = null;
                    arena.Cleanup();
                }
            }
            catch (Exception e)
            {
                log.LogWarning("[ETERNAL HUNT] Client transition deferred: " + e.Message);
                // Any failure while handling a reply falls back to a safe return unless the
                // receipt has already returned.
                if (Recovery != null && Recovery.Stage != "returned") BeginReturn();
            }
        }

        private void SaveReceipt()
        {
            // The receipt is written to custom data before the profile save, so it persists
            // together with the character.
            Player.m_localPlayer.m_customData[RecoveryKey] = JsonConvert.SerializeObject(Recovery);
            HuntProfileSavePatch.Save();
        }

        /// <summary>
        /// Height 31 is only the teleport target; UpdateWreckDeath sets the real height from the
        /// water level after arrival.
        /// </summary>
        private Vector3 WreckSite => new Vector3(Recovery.WreckX, 31f, Recovery.WreckZ);

        private void BeginWreckDeath()
        {
            Player player = Player.m_localPlayer;
            moving = returning = false;
            operationAt = Time.unscaledTime;
            player.AttachStop();
            player.SetGodMode(true);
            // The teleporting flag is cleared so TeleportTo can start again, and operationAt
            // starts the 4-second retry window.
            player.m_teleporting = false;
            player.m_teleportCooldown = 3f;
            player.TeleportTo(WreckSite, Quaternion.identity, true);
        }

        private void UpdateWreckDeath()
        {
            Player player = Player.m_localPlayer;
            if (player.IsDead() || player.IsTeleporting()) return;
            Vector3 site = WreckSite;
            // Arrival means within 6 horizontally (36 is 6 squared) and not above height 1000;
            // otherwise the teleport is restarted after 4 seconds.
            bool arrived = Vector3.ProjectOnPlane(player.transform.position - site, Vector3.up).sqrMagnitude <= 36f && player.transform.position.y <= 1000f;
            if (!arrived)
            {
                if (Time.unscaledTime - operationAt > 4f) BeginWreckDeath();
                return;
            }
            if (!ZNetScene.instance.IsAreaReady(site)) return;
            WaterVolume water = null;
            // The sailor is placed 0.5 above the higher of 30 and the local water level, and the
            // fall-height reference is reset to that point.
            site.y = Mathf.Max(30f, Floating.GetWaterLevel(site, ref water)) + 0.5f;
            MobySession.MovePlayer(player, site, Quaternion.identity);
            player.m_maxAirAltitude = site.y;
            player.SetGodMode(false);
            // The returned stage is stored before the death, so a reload after dying does not
            // repeat the wreck; the hit is recorded as an enemy hit at the site before health
            // drops to zero.
            Recovery.Stage = "returned";
            player.m_customData[RecoveryKey] = JsonConvert.SerializeObject(Recovery);
            player.m_lastHit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = site };
            player.SetHealth(0f); player.OnDeath(); HuntProfileSavePatch.Save();
            arena.Cleanup();
            Send("returned", Recovery.Id);
        }

        private void BeginReturn()
        {
            // A wreck in this world keeps its drowning path, so it never turns into a return.
            if (Recovery == null || Player.m_localPlayer == null || (Recovery.Stage == "wreck" && Recovery.World == world)) return;
            Recovery.Stage = "returning"; moving = returning = true; bedAttempt = false; operationAt = Time.unscaledTime;
            // A failed checkpoint save is only logged, and the sailor still travels home.
            try { SaveReceipt(); } catch (Exception e) { log.LogWarning("Return checkpoint delayed; still taking the sailor to safety: " + e.Message); }
            Player player = Player.m_localPlayer;
            player.m_teleporting = false; player.AttachStop(); player.SetGodMode(true);
            StartHomeTeleport(false);
        }

        private bool StartHomeTeleport(bool fallback)
        {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The first attempt aims 1 above the custom spawn point when one exists; the fallback,
            // or a profile without one, aims 2 above the start location icon. This returns false
            // when that icon is not found, and otherwise the result of TeleportTo.
            bedAttempt = !fallback && profile.HaveCustomSpawnPoint();
            Vector3 target;
            if (bedAttempt) target = profile.GetCustomSpawnPoint() + Vector3.up;
            else if (!ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out target)) return false;
            else target += Vector3.up * 2f;
            player.m_teleporting = false; player.m_teleportCooldown = 3f; operationAt = Time.unscaledTime;
            return player.TeleportTo(target, Quaternion.identity, true);
        }

        private void UpdateTravel()
        {
            Player p = Player.m_localPlayer;
            if (Recovery == null || p == null) return;
            if (!returning)
            {
                // The arrival leg gives up after 35 seconds, starts a return and tells the server
                // to leave.
                if (Time.unscaledTime - operationAt > 35f) { BeginReturn(); Send("leave", Recovery.Id); return; }
                if (p.IsTeleporting()) return;
                // Ending more than 8 from this seat's arrival point counts as a failed arrival; a
                // Pequod sailor must also embark before the arena stage is saved.
                if (Vector3.Distance(p.transform.position, EternalHuntArena.Arrival(Recovery.Seat)) > 8f) { BeginReturn(); return; }
                if (Recovery.Pequod && !arena.Embark(p, Recovery.Id, Recovery.Seat)) return;
                Recovery.Stage = "arena"; moving = false; SaveReceipt(); Send("arrived", Recovery.Id);
                return;
            }
            if (p.IsTeleporting()) return;
            // The home leg waits for the teleport to finish, 2 settling seconds and a ready area
            // before checking where the sailor landed.
            if (Time.unscaledTime - operationAt < 2f) return;
            if (!ZNetScene.instance.IsAreaReady(p.transform.position)) return;
            if (bedAttempt)
            {
                // Only the current bed within 12 of the landing point counts; without one, the
                // start location fallback is tried.
                Bed bed = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)
                    .FirstOrDefault(b => b.IsCurrent() && Vector3.Distance(b.transform.position, p.transform.position) < 12f);
                if (bed == null) { StartHomeTeleport(true); return; }
                MobySession.MovePlayer(p, bed.GetSpawnPoint(), p.transform.rotation);
            }
            else if (p.transform.position.y > 1000f || !ZoneSystem.instance.FindFloor(p.transform.position, out _))
            {
                StartHomeTeleport(true); return;
            }
            // Velocity is zeroed and god mode restored to what it was before the passage.
            p.m_maxAirAltitude = p.transform.position.y; p.m_body.linearVelocity = Vector3.zero; p.SetGodMode(Recovery.WasGod);
            Recovery.Stage = "returned";
            try { SaveReceipt(); }
            catch { Recovery.Stage = "returning"; p.SetGodMode(true); throw; }
            moving = returning = false; arena.Cleanup(); Send("returned", Recovery.Id);
            Say("The sea returns you safely. Your belongings remain with you.");
        }

        private static void Say(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

        private void Unregister()
        {
            EternalFinaleView.Clear();
            // The handlers are removed by stable hash from the RPC table, and the finale view is
            // cleared with them.
            if (rpc != null) { rpc.m_functions.Remove(RequestRpc.GetStableHashCode()); rpc.m_functions.Remove(ReplyRpc.GetStableHashCode()); }
        }

        public void Dispose()
        {
            Unregister(); rescueGreeting.Clear();
            // Cleans up arena objects and removes every Harmony patch this instance applied.
            arena.Cleanup(); harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }
    }
}
