/*
 * Runs a server-authoritative quest and voyage flow. Clients send action requests over a routed
 * RPC. The server checks world, identity, distance, prefab and clue progress against the shared
 * EternalHuntState, advances that state, and answers with a JSON snapshot. The client keeps the
 * latest accepted snapshot as Local and drives map pins, the journal, text popups and asset
 * availability from it. Update runs every frame: it re-registers the RPCs when the RPC instance or
 * world changes, polls status, and on the server ticks ServerUpdate about once a second. That tick
 * places quest sites, spawns their objects and steers each sailing voyage's whale pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Holds per-world caches keyed by site kind, voyage id or peer id. Update clears all of them
    /// whenever the world UID or the routed RPC instance changes, so no id carries over between
    /// worlds.
    /// </summary>
    internal sealed class HuntStory : IDisposable
    {
        /// <summary>
        /// Set by the constructor. Dispose clears it only when this instance is still the
        /// registered one.
        /// </summary>
        internal static HuntStory Instance;
        internal readonly ConfigEntry<bool> EnabledSetting;
        /// <summary>
        /// Limited to 30–1800 seconds. The value is handed to BeginVoyage when a watch starts.
        /// </summary>
        internal readonly ConfigEntry<float> DaySeconds;
        /// <summary>
        /// Set only when a server reply is accepted. Raven hints run only while it is still the
        /// current local player, so a new character gets no hints until a reply arrives.
        /// </summary>
        private Player informedSailor;
        internal bool Enabled => EnabledSetting.Value;
        private float VoyageDaySeconds => DaySeconds.Value;
        /// <summary>
        /// Null whenever EternalHunt has no instance, so server paths check it before touching the
        /// ledger.
        /// </summary>
        internal EternalHuntState State => EternalHunt.Instance?.State;
        private readonly ManualLogSource log;
        private readonly Harmony harmony;
        private ZRoutedRpc rpc;
        /// <summary>
        /// Written first into every request and stored in every reply. Both sides compare it, so
        /// packets meant for another world are dropped.
        /// </summary>
        private long world;
        /// <summary>
        /// The last reply accepted from the server. Its Revision is the floor below which later
        /// replies are rejected.
        /// </summary>
        internal HuntStoryReply Local = new HuntStoryReply();
        internal readonly HuntRavenHints RavenHints = new HuntRavenHints();
        /// <summary>
        /// Unregister removes the handlers by the stable hash of these names.
        /// </summary>
        private const string RequestRpc = "BA_HuntStoryRequest_v1", ReplyRpc = "BA_HuntStoryReply_v1";
        internal const string SightingLabel = "In the Heart of the Sea — Last sighting";
        /// <summary>
        /// Voyage id mapped to the time its crew first stopped matching the ship, used for a
        /// 120-second grace period.
        /// </summary>
        private readonly Dictionary<string, float> absent = new Dictionary<string, float>();
        /// <summary>
        /// Prefab name mapped to the ZDOID of the placed site object, so ServerUpdate can skip
        /// searching while that object is still valid.
        /// </summary>
        private readonly Dictionary<string, ZDOID> siteIds = new Dictionary<string, ZDOID>();
        /// <summary>
        /// Server-side whale pass plan for each voyage id. It is published to the ship's hull and
        /// attached to replies.
        /// </summary>
        private readonly Dictionary<string, HuntWhalePass> passes = new Dictionary<string, HuntWhalePass>();
        /// <summary>
        /// Voyage id mapped to the MobySession time before which a failed replan is not retried.
        /// </summary>
        private readonly Dictionary<string, double> planAfter = new Dictionary<string, double>();
        /// <summary>
        /// Peer id mapped to the time of its last rate-limited request.
        /// </summary>
        private readonly Dictionary<long, float> requests = new Dictionary<long, float>();
        /// <summary>
        /// Map pins keyed by site kind, or by "lastSighting" or "ishmael".
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// poll is the next client status time, serverTick the next server tick, nextSiteSearch the
        /// next allowed site search. siteAttempt varies the site seed on each search.
        /// </summary>
        private float poll, serverTick, nextSiteSearch; private int siteAttempt;

        /// <summary>
        /// Binds the two admin-only settings and applies each listed Harmony patch class. It then
        /// registers asset events and a console command.
        /// </summary>
        internal HuntStory(ConfigFile config, ManualLogSource logger)
        {
            Instance = this; log = logger;
            EnabledSetting = config.Bind("Eternal Hunt development", "NarrativeTrial", false,
                new ConfigDescription("Enable the Ishmael quest, Pequod and three-day voyage.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            DaySeconds = config.Bind("Eternal Hunt voyage", "SecondsPerDay", 1800f,
                new ConfigDescription("Pacing for the first tow and the storm watch. Each watch waits for the crew's shots. Smaller values shorten the timed beats.",
                    new AcceptableValueRange<float>(30f, 1800f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            harmony = new Harmony("lorlatia.valheim.betterangling.huntstory");
            harmony.CreateClassProcessor(typeof(HuntStoryRecipePatch)).Patch();
            harmony.CreateClassProcessor(typeof(HuntVoyageSky)).Patch();
            harmony.CreateClassProcessor(typeof(HuntArenaRain)).Patch();
            harmony.CreateClassProcessor(typeof(PursuitHullDamage)).Patch();
            harmony.CreateClassProcessor(typeof(PursuitLineCast)).Patch();
            harmony.CreateClassProcessor(typeof(PursuitLineProjectile)).Patch();
            harmony.CreateClassProcessor(typeof(HuntMeleeOverlap)).Patch();
            harmony.CreateClassProcessor(typeof(PequodGripPlayerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(HuntLeviathans)).Patch();
            harmony.CreateClassProcessor(typeof(HuginShoreLanding)).Patch();
            harmony.CreateClassProcessor(typeof(HuginLandingSurface)).Patch();
            HuntStoryAssets.RegisterEvents();
            // Sends "status" with show set and no message. Reply then fills the text with voyage
            // orders or Ishmael's dialogue for the current clue.
            new Terminal.ConsoleCommand("ba_hunt_story", "Read your current hunt clue.", _ => Send("status", ZDOID.None, true));
        }

        internal void Update()
        {
            // Without networking or a scene, only the client-side hints and effects are reset. The
            // caches wait for the world check below.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNetScene.instance == null)
            {
                RavenHints.Clear(); informedSailor = null; HuntStoryEffects.Clear();
                return;
            }
            // A new RPC instance or world UID means a new session. Handlers are registered again
            // and all per-world caches are reset.
            if (rpc != ZRoutedRpc.instance || world != ZNet.instance.GetWorldUID())
            {
                Unregister(); RavenHints.Clear(); informedSailor = null; HuntStoryEffects.Clear();
                rpc = ZRoutedRpc.instance; world = ZNet.instance.GetWorldUID();
                // Local starts over at the default revision for this world, so the first reply
                // from the new server is accepted.
                Local = new HuntStoryReply { World = world };
                siteIds.Clear(); absent.Clear(); requests.Clear(); pins.Clear(); passes.Clear(); planAfter.Clear();
                nextSiteSearch = 0; siteAttempt = 0;
                rpc.Register<ZPackage>(RequestRpc, OnRequest);
                rpc.Register<ZPackage>(ReplyRpc, OnReply);
                // Setting serverTick to now makes the first server tick run on this same frame.
                // Resetting poll does the same for the first status poll.
                serverTick = Time.unscaledTime; poll = 0;
            }
            // Runs before the Enabled check, so switching the feature off also withdraws the
            // Harpoon-gated assets.
            HuntStoryAssets.RefreshAvailability(Enabled && Local.Clue >= HuntClue.Harpoon);
            if (!Enabled)
            {
                RavenHints.Clear(); informedSailor = null; HuntStoryEffects.Clear();
                return;
            }
            if (ZNet.instance.IsServer() && State != null && Time.unscaledTime >= serverTick)
            {
                // dt is the time since the scheduled tick plus one second, clamped to 0–5. On
                // schedule it gives 1. Three seconds late gives 4. A ten-second stall is capped at
                // 5, so one long hitch cannot push the voyage far ahead.
                var dt = Mathf.Min(5f, Mathf.Max(0f, Time.unscaledTime - serverTick + 1f)); serverTick = Time.unscaledTime + 1f;
                ServerUpdate(dt);
            }
            if (Player.m_localPlayer != null && Time.unscaledTime >= poll)
            {
                // Polls once a second during a voyage and every four seconds otherwise.
                poll = Time.unscaledTime + (Local.Voyage != null ? 1f : 4f);
                Send("status"); RefreshPins();
            }
            HuntStoryEffects.UpdateLocal(this);
            if (informedSailor != null && informedSailor == Player.m_localPlayer) RavenHints.Update(Local, informedSailor);
            else RavenHints.Clear();
        }

        /// <summary>
        /// Packet layout: world, action, player ZDOID, target, show. A payout then adds the voyage
        /// id and payout count. An impact adds the voyage id, stage as int and the point, and a
        /// shoot also adds the shot id. OnRequest must read the fields in this exact order.
        /// </summary>
        internal void Send(string action, ZDOID target = default, bool show = false, Vector3? impact = null, ZDOID shot = default)
        {
            var player = Player.m_localPlayer;
            if (!Enabled || rpc == null || player == null) return;
            var package = new ZPackage();
            package.Write(world); package.Write(action); package.Write(player.GetZDOID()); package.Write(target); package.Write(show);
            if (action == "payout")
            {
                // A payout with no local voyage is dropped without sending anything.
                var local = Local.Voyage; if (local == null) return;
                package.Write(local.Id); package.Write(local.Payouts);
            }
            if (impact != null)
            {
                package.Write(Local.Voyage.Id); package.Write((int)Local.Voyage.Stage); package.Write(impact.Value); if (action == "shoot") package.Write(shot);
            }
            // Requests always go to the server peer. Only the server handler acts on them.
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), RequestRpc, package);
        }

        /// <summary>
        /// Handles every quest action on the server. Each branch checks the action, distance to the
        /// target and the target's prefab hash, then moves the sailor's clue forward. Every
        /// accepted packet ends in a Reply to the sender, even when the message is empty.
        /// </summary>
        private void OnRequest(long sender, ZPackage packet)
        {
            // Packets over 512 bytes are dropped before parsing.
            if (!Enabled || ZNet.instance?.IsServer() != true || State == null || packet.Size() > 512) return;
            try
            {
                if (packet.ReadLong() != world) return;
                string action = packet.ReadString(); var player = packet.ReadZDOID(); var target = packet.ReadZDOID();
                bool show = packet.ReadBool();
                string voyageId = null; Pursuit pursuit = Pursuit.Legacy; Vector3 point = Vector3.zero;
                int line = -1;
                // The optional fields follow the action, in the same order Send writes them.
                if (action == "payout") { voyageId = packet.ReadString(); line = packet.ReadInt(); }
                if (action == "cast" || action == "shoot") { voyageId = packet.ReadString(); pursuit = (Pursuit)packet.ReadInt(); point = packet.ReadVector3(); }
                var shot = action == "shoot" ? packet.ReadZDOID() : ZDOID.None;
                // Leftover bytes reject the packet. Identity must resolve the sender and player to
                // the sailor key that State uses.
                if (packet.GetPos() != packet.Size() || !EternalHunt.Instance.Identity(sender, player, out string key)) return;
                // Other than status and shoot, a sender may act once per 0.4 s. Two "talk"
                // requests 0.3 s apart mean the second is dropped. The time is stored before any
                // branch runs, so a request that later fails still counts.
                if (action != "status" && action != "shoot" && requests.TryGetValue(sender, out float lastRequest) && Time.unscaledTime - lastRequest < 0.4f) return;
                if (action != "status" && action != "shoot") requests[sender] = Time.unscaledTime;
                var playerZdo = ZDOMan.instance.GetZDO(player);
                var targetZdo = ZDOMan.instance.GetZDO(target);
                // False when the target ZDO is missing, so every Near-gated branch also requires a
                // real target.
                bool Near(float range) => targetZdo != null && Vector3.Distance(playerZdo.GetPosition(), targetZdo.GetPosition()) < range;
                string message = ""; bool crew = false; string coffinBrokeFor = null;
                if (action == "talk" && Near(8f) && targetZdo.GetPrefab() == "BetterAngling_IshmaelsShack".GetStableHashCode())
                {
                    // Talking to the shack records the warning and starts site placement, which is
                    // what puts the wreck on the chart.
                    State.Discover(key, HuntClue.Warning);
                    EnsureSites();
                    message = Dialogue(State.Clue(key), State.Completions(key));
                    show = true;
                }
                else if (action == "wreck" && Near(14f) && targetZdo.GetPrefab() == "BA_PequodWreck".GetStableHashCode())
                {
                    // Discover's result picks the text: the wreck lore or the reminder to hear the
                    // warning first.
                    if (State.Discover(key, HuntClue.Wreck))
                    {
                        message = "PEQUOD\n\nA golden doubloon clings to the broken mast: a whale beneath the sun, ringed by sea-knots and old runes. Beside Ahab's ivory leg lies a torn chart. On its back Starbuck has pencilled a sounding. Stubb has drawn his pipe in the margin. The last watch lists Tashtego and Daggoo. Someone has crossed out Pip's name and written it back in.\n\nIts last bearing marks a white spout seen only at night. Sail to the marked water after sunset.";
                    }
                    else message = "The wreck keeps its secrets. Hear Ishmael's warning first.";
                    show = true;
                }
                else if (action == "spout" && State.Clue(key) == HuntClue.Wreck && AtSpout(playerZdo) && BoatAt(playerZdo) != null && EnvMan.IsNight())
                {
                    State.Discover(key, HuntClue.SpiritSpout);
                    message = "The white breath sinks beneath your bow. A little way off, another plume rises. Then another, along the same bearing. Something wooden rides the swell at the end of its wake.";
                    show = true;
                }
                else if (action == "coffin_take" && Near(6f) && targetZdo.GetPrefab() == "BA_QueequegCoffin".GetStableHashCode() && targetZdo.GetBool("eh_coffinLidOpen"))
                { show = false; coffinBrokeFor = player.ToString(); }
                else if ((action == "coffin" || action == "coffin_note" || action == "coffin_close") && Near(8f) && targetZdo.GetPrefab() == "BA_QueequegCoffin".GetStableHashCode())
                {
                    show = false;
                    // "coffin" opens the lid and "coffin_close" shuts it. "coffin_note" leaves the
                    // lid alone. The server takes ownership before writing the lid flag.
                    if (action != "coffin_note") { targetZdo.SetOwner(ZDOMan.GetSessionID()); targetZdo.Set("eh_coffinLidOpen", action == "coffin"); }
                    if (action != "coffin_close" && targetZdo.GetBool("eh_coffinLidOpen"))
                    {
                        // The || short-circuits, so Discover runs only for a sailor still below
                        // Prophecy.
                        bool prophecy = State.Clue(key) >= HuntClue.Prophecy || State.Discover(key, HuntClue.Prophecy);
                        if (action == "coffin_note" && prophecy)
                        {
                            show = true;
                            message = "FEDALLAH'S NOTE\n\n“Two hearses upon the sea. Dead hands guiding the living. A rope waiting for its master.”\n\n— Fedallah\n\nThe lid bears three wounds and a sailor clinging to a living mountain. Take Ahab's broken harpoon from the coffin. Restore it at a level-3 forge with twelve iron rods, silver, linen and whale teeth.";
                        }
                        else if (action == "coffin_note") message = "Follow the white spout before reading this warning.";
                    }
                }
                else if (action == "harpoon" && Near(8f) && targetZdo.GetPrefab() == "BetterAngling_IshmaelsShack".GetStableHashCode())
                {
                    // The harpoon must be in the right hand before the Harpoon clue can be
                    // recorded.
                    if (Equipped(playerZdo, "BA_AhabsHarpoon") && State.Discover(key, HuntClue.Harpoon))
                        message = "Ahab's iron remembers the course. You may now rebuild the Pequod with your hammer at a workbench. I've marked the last sighting on your chart. Take the Pequod there and bind the iron at her mast to begin the watch. Bring sailors who have heard my warning.";
                    else message = "Restore Ahab's harpoon at the forge, equip it, then speak to me again.";
                    show = true;
                }
                else if (action == "bind" && Near(20f) && targetZdo.GetPrefab() == "BA_Pequod".GetStableHashCode() && State.Clue(key) >= HuntClue.Harpoon && Equipped(playerZdo, "BA_AhabsHarpoon"))
                {
                    // Binding needs the sailor to be in the ship's crew. Success sets
                    // eh_courseBound and marks the reply with BoundCourse.
                    if (!EternalHunt.Instance.CrewAt(target).Contains(key)) message = "Come aboard the Pequod to bind the iron.";
                    else
                    {
                        targetZdo.SetOwner(ZDOMan.GetSessionID()); targetZdo.Set("eh_courseBound", true); crew = true;
                        // When the ship already sits at the last sighting in hunting waters, the
                        // watch starts at once instead of waiting for a "sail" request.
                        if (AtLastSighting(State.Ledger.Sites, targetZdo.GetPosition()) && PequodChart.HuntingWaters(targetZdo.GetPosition()))
                        {
                            message = StartWatch(targetZdo, key); show = true;
                        }
                        else message = "The iron is bound. Make for Ishmael’s last sighting and use the chart to begin the watch.";
                    }
                }
                else if (action == "sail" && Near(20f) && targetZdo.GetPrefab() == "BA_Pequod".GetStableHashCode())
                {
                    // StartWatch makes all the crew, binding and clue checks itself.
                    message = StartWatch(targetZdo, key); show = true;
                }
                else if (action == "payout")
                {
                    // Payout needs all of the following: the matching voyage id, the target being
                    // the voyage's ship, a FirstTow pass, crew membership, the player within 2.6 m
                    // of the line station (its mount rotated by the ship), and PayLine accepting.
                    // The new LastPayout is then copied into the pass and republished.
                    var v = State.Sailing(key);
                    if (v != null && v.Id == voyageId && targetZdo != null && target == new ZDOID(v.ShipUser, v.ShipId) &&
                        passes.TryGetValue(v.Id, out var p) && p.Stage == Pursuit.FirstTow && EternalHunt.Instance.CrewAt(target).Contains(key) &&
                        Vector3.Distance(playerZdo.GetPosition(), targetZdo.GetPosition() + targetZdo.GetRotation() * PequodLineStation.Mount) <= 2.6f &&
                        State.PayLine(v.Id, line, MobySession.Now))
                    { p.LastPayout = State.Voyage(v.Id).LastPayout; PursuitHull.Publish(targetZdo, v.Id, p); message = "Line paid out. The strain eases."; }
                }
                else if (voyageId != null)
                {
                    // Cast and shoot must match the voyage, its stage and ship. The crew must be
                    // aboard, the impact within 85 m of the player, the ship in deep water, and
                    // the point near the whale's skin at this moment.
                    var v = State.Sailing(key);
                    if (v != null && v.Id == voyageId && v.Stage == pursuit && targetZdo != null && target == new ZDOID(v.ShipUser, v.ShipId) && EternalHunt.Instance.CrewAt(target).Contains(key) && passes.TryGetValue(v.Id, out var p) && p.Stage == pursuit && Vector3.Distance(playerZdo.GetPosition(), point) < 85f && HuntWhalePass.Deep(targetZdo.GetPosition()) && p.NearSkin(point, MobySession.Now))
                    {
                        // A cast needs an open casting window and the harpoon equipped. A shoot
                        // needs the Repel stage and a shot id owned by the sender. If the voyage
                        // stage changes as a result, the pass is planned again for the new stage.
                        if (action == "cast" ? v.Casting && Equipped(playerZdo, "BA_AhabsHarpoon") : pursuit == Pursuit.Repel)
                            if ((action == "shoot" ? shot != ZDOID.None && shot.UserID == sender && State.RecordRepelHit(v.Id, shot.ToString()) : State.PursuitContact(v.Id, pursuit)) && State.Voyage(v.Id).Stage != pursuit) UpdatePass(State.Voyage(v.Id), targetZdo, out _);
                    }
                }
                else if (action == "abort")
                {
                    // Aborting stops the sailor's own sailing voyage, if there is one.
                    var v = State.Sailing(key);
                    if (v != null) { StopVoyage(v.Id); message = "The pursuit is abandoned. Keep the Pequod and begin again when your crew is ready."; }
                }
                Reply(sender, key, message, show, crew, coffinBrokeFor);
            }
            catch (Exception e) { log.LogWarning("Hunt story request deferred: " + e.Message); }
        }

        /// <summary>
        /// Compares horizontal distance only, squared, against 95 m, using the first spout site. A
        /// site at (0,0) and a point at (60,y,70) give 3600+4900=8500 ≤ 9025, which is in range.
        /// </summary>
        internal static bool AtLastSighting(IEnumerable<HuntSite> sites, Vector3 point)
        {
            var site = sites.FirstOrDefault(s => s.Kind == "spout");
            return site != null && new Vector2(point.x - site.X, point.z - site.Z).sqrMagnitude <= 95f * 95f;
        }

        /// <summary>
        /// Returns the text to show. A voyage begins only when every check passes and a first pass
        /// can be planned.
        /// </summary>
        private string StartWatch(ZDO ship, string sailor)
        {
            var crew = EternalHunt.Instance.CrewAt(ship.m_uid);
            // Every crew member must have at least the warning, not just the sailor who starts the
            // watch.
            if (!crew.Contains(sailor) || !ship.GetBool("eh_courseBound") || State.Clue(sailor) < HuntClue.Harpoon || crew.Any(k => State.Clue(k) < HuntClue.Warning))
                return "Bind Ahab's restored harpoon at the mast first. Every sailor aboard must hear Ishmael's warning.";
            if (!PequodChart.HuntingWaters(ship.GetPosition())) return PequodChart.Sounding(ship.GetPosition());
            // Plans the opening Sighting pass from the ship's pose with no previous pass and a
            // 48-second length. Null means too little open water.
            var first = HuntWhalePass.Plan(ship.GetPosition(), ship.GetRotation(), Pursuit.Sighting, MobySession.Now, null, 48);
            if (first == null) return "The whale needs sea room. Take her a little farther into open water.";
            string id = State.BeginVoyage(sailor, crew, ship.m_uid.UserID, ship.m_uid.ID, VoyageDaySeconds);
            if (id == null) return "Your crew already has an unfinished voyage.";
            // The ship is tagged with the voyage id. PausePass checks this tag before clearing the
            // hull.
            passes[id] = first; ship.Set("eh_voyage", id);
            return "DAY ONE — THE FIRST SIGHTING\nA back breaks the surface off our beam. Stand by with Ahab’s iron.";
        }

        /// <summary>
        /// Compares the right-hand item hash with the stable hash of the given prefab name.
        /// </summary>
        internal static bool Equipped(ZDO player, string name) => player.GetInt(ZDOVars.s_rightItem) == name.GetStableHashCode();
        /// <summary>
        /// Scans every Ship in the scene for one whose player list holds the given ZDOID.
        /// </summary>
        internal static Ship Aboard(ZDOID player) => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).FirstOrDefault(s => s.m_players.Any(p => p != null && p.GetZDOID() == player));
        /// <summary>
        /// Scans every ZDO for a whitelisted boat prefab. It moves the player's position into the
        /// boat's local frame and tests a box: |x|&lt;5, |z|&lt;18, -2&lt;y&lt;8, or the lookout. A
        /// player at local (3,1,10) counts as aboard.
        /// </summary>
        internal static ZDO BoatAt(ZDO player) => ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z =>
        {
            if (!new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands", "BA_Pequod" }.Any(n => z.GetPrefab() == n.GetStableHashCode())) return false;
            var local = Quaternion.Inverse(z.GetRotation()) * (player.GetPosition() - z.GetPosition());
            return (Mathf.Abs(local.x) < 5f && Mathf.Abs(local.z) < 18f && local.y > -2f && local.y < 8f) || PequodShipArt.InLookout(z, local);
        });
        /// <summary>
        /// Unlike AtLastSighting, this uses full 3D distance to the spout site.
        /// </summary>
        internal bool AtSpout(ZDO player)
        {
            var site = State.Ledger.Sites.FirstOrDefault(s => s.Kind == "spout");
            return site != null && Vector3.Distance(player.GetPosition(), Point(site)) < 95f;
        }
        internal static Vector3 Point(HuntSite s) => new Vector3(s.X, s.Y, s.Z);

        /// <summary>
        /// Builds the JSON snapshot. Shown text goes in Text. Otherwise the message travels
        /// separately and becomes a center-screen message on the client.
        /// </summary>
        private void Reply(long sender, string key, string message, bool show, bool boundCourse, string brokenHarpoonFor = null)
        {
            var voyage = State.Sailing(key);
            // An empty shown message becomes voyage orders while sailing, otherwise Ishmael's
            // dialogue for the clue without the completion lines.
            string visible = show && message == "" && voyage != null && voyage.Status == VoyageStatus.Sailing ? HuntStoryEffects.Orders(voyage) : show && message == "" ? Dialogue(State.Clue(key)) : message;
            var reply = new HuntStoryReply
            {
                World = world,
                Revision = State.Ledger.Revision,
                Clue = State.Clue(key),
                Sites = State.Ledger.Sites,
                Voyage = voyage,
                Text = show ? visible : "",
                BoundCourse = boundCourse,
                BrokenHarpoonFor = brokenHarpoonFor,
                FurthestWatch = State.Ledger.Voyages.Where(v => v.Crew.Contains(key)).Select(v => v.Day).DefaultIfEmpty(0).Max(),
                FinishedHunt = State.Completions(key) > 0
            };
            // Attaches the server's current pass, if any, so the client sees the same whale path.
            if (reply.Voyage != null) passes.TryGetValue(reply.Voyage.Id, out reply.Pass);
            ZPackage package = new ZPackage();
            package.Write(JsonConvert.SerializeObject(reply));
            package.Write(show); package.Write(show ? "" : message);
            rpc.InvokeRoutedRPC(sender, ReplyRpc, package);
        }

        private void OnReply(long sender, ZPackage packet)
        {
            // Replies are accepted only from the server peer and only up to 64 KiB.
            if (sender != rpc.GetServerPeerID() || Player.m_localPlayer == null || packet.Size() > 65536) return;
            try
            {
                var reply = JsonConvert.DeserializeObject<HuntStoryReply>(packet.ReadString());
                bool show = packet.ReadBool();
                string message = packet.ReadString();
                // Replies from another world, with a lower revision or with trailing bytes are
                // ignored. An equal revision is still accepted.
                if (reply == null || reply.World != world || reply.Revision < Local.Revision || packet.GetPos() != packet.Size()) return;
                Local = reply;
                informedSailor = Player.m_localPlayer;
                // The coffin harpoon is handed only to the client whose ZDOID string matches.
                if (reply.BrokenHarpoonFor == informedSailor.GetZDOID().ToString()) CoffinHarpoon.Receive(informedSailor, world);
                HuntJournalBook.Remember(informedSailor, reply);
                // Shows the text in the raven style with a hint for the Use key to close it.
                if (show && TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Raven, reply.Title, reply.Text + "\n\n[<color=yellow><b>$KEY_Use</b></color>] Close", false);
                if (message != "") Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
                HuntStoryAssets.Learn(reply.Clue);
                RefreshPins();
            }
            catch (Exception e) { log.LogWarning("Hunt story reply rejected: " + e.Message); }
        }

        /// <summary>
        /// Places the chain beach wreck → spout → coffin once, and later can move an unbeached
        /// wreck onto a beach. It is throttled to one search every 15 s and needs Ishmael's shack
        /// site.
        /// </summary>
        internal void EnsureSites()
        {
            var existing = State.Ledger.Sites.FirstOrDefault(s => s.Kind == "wreck");
            if ((existing != null && existing.Beached) || Time.unscaledTime < nextSiteSearch || !IshmaelQuest.Site(out var shack, out _)) return;
            nextSiteSearch = Time.unscaledTime + 15f;
            // The seed mixes the world UID with the attempt count. Each retry draws a different
            // but repeatable sequence: attempt 1 adds 7919 to attempt 0's seed.
            var random = new System.Random(((int)world ^ 0x2d36f) + 7919 * siteAttempt++);
            var beach = PequodBeach.Find(shack, random);
            if (beach == null) return;
            // A wreck that exists but is not beached is moved. Dropping its cached id makes
            // ServerUpdate find or spawn it at the new spot.
            if (existing != null)
            {
                if (State.BeachWreck(beach)) siteIds.Remove("BA_PequodWreck");
                return;
            }
            var plan = new List<HuntSite> { beach };
            var previous = Point(beach);
            foreach (var kind in new[] { "spout", "coffin" })
            {
                bool found = false;
                for (int attempt = 0; attempt < 3000; attempt++)
                {
                    float direction = (float)random.NextDouble() * Mathf.PI * 2f;
                    // Each site lies 500–1500 m from the previous one, in a random direction.
                    float distance = 500f + 1000f * (float)random.NextDouble();
                    var point = previous + new Vector3(Mathf.Sin(direction) * distance, 0, Mathf.Cos(direction) * distance);
                    point.y = ZoneSystem.instance.m_waterLevel;
                    // For the first 2000 spout tries, the direction must be within about 63° of
                    // the beach's yaw-rotated right axis. After that, any direction is allowed.
                    if (kind == "spout" && attempt < 2000 && Vector3.Dot((point - previous).normalized, Quaternion.Euler(0, beach.Yaw, 0) * Vector3.right) < 0.45f) continue;
                    // The point must be within 9500 m of the world origin, in Ocean, on terrain no
                    // higher than 15, with no object within 60 m. The coffin also needs an open
                    // passage from the spout, and the spout must allow a Sighting pass.
                    if (new Vector2(point.x, point.z).magnitude <= 9500f && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Ocean && WorldGenerator.instance.GetHeight(point) <= 15f && !ZDOMan.instance.m_objectsByID.Values.Any(z => Vector3.Distance(z.GetPosition(), point) < 60f) && (kind != "coffin" || OpenPassage(previous, point)) && (kind != "spout" || HuntWhalePass.Plan(point, Quaternion.identity, Pursuit.Sighting, 0, null, 48) != null))
                    { plan.Add(new HuntSite { Kind = kind, X = point.x, Y = point.y, Z = point.z, Yaw = direction * Mathf.Rad2Deg }); previous = point; found = true; break; }
                }
                // If either site fails all 3000 tries, nothing is saved. The next call retries 15
                // s later with a new seed.
                if (!found) { log.LogWarning("Waiting for clear Ocean sites for Ishmael's quest."); return; }
            }
            State.Sites(plan);
        }

        /// <summary>
        /// Samples terrain about every 28 m, skipping both ends. Any sample higher than 3 m below
        /// the start point's height fails. A 1000 m run gives 36 steps, so samples 1–35 are
        /// checked.
        /// </summary>
        private static bool OpenPassage(Vector3 from, Vector3 to)
        {
            int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / 28f);
            for (int i = 1; i < steps; i++) if (WorldGenerator.instance.GetHeight(Vector3.Lerp(from, to, i / (float)steps)) > from.y - 3f) return false;
            return true;
        }

        private void ServerUpdate(float dt)
        {
            EnsureSites();
            // Each wreck and coffin site gets one spawned object. Spouts have none.
            foreach (var site in State.Ledger.Sites.Where(s => s.Kind != "spout"))
            {
                string prefab = site.Kind == "wreck" ? "BA_PequodWreck" : "BA_QueequegCoffin";
                int hash = prefab.GetStableHashCode();
                ZDOID id;
                // A cached id that still resolves to the same prefab needs no search.
                if (siteIds.TryGetValue(prefab, out id) && ZDOMan.instance.GetZDO(id)?.GetPrefab() == hash) continue;
                // Objects carrying a gallery exhibit tag are never treated as the site object.
                var matches = ZDOMan.instance.m_objectsByID.Values.Where(candidate => candidate.GetPrefab() == hash && string.IsNullOrEmpty(candidate.GetString("BA_hunt_gallery_exhibit", "")));
                // Reuses an untagged object within 1 m of the site, otherwise instantiates the
                // prefab there with the site's yaw.
                var z = matches.FirstOrDefault(candidate => (candidate.GetPosition() - Point(site)).sqrMagnitude < 1f) ?? UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab), Point(site), Quaternion.Euler(0, site.Yaw, 0)).GetComponent<ZNetView>().GetZDO();
                // When the site records a former offshore spot, untagged copies within 1 m of it
                // at height 30 are destroyed.
                if (site.OffshoreX is float offshoreX && site.OffshoreZ is float offshoreZ)
                {
                    var former = new Vector3(offshoreX, 30f, offshoreZ);
                    foreach (var obsolete in matches.Where(o => o != z && (o.GetPosition() - former).sqrMagnitude < 1f).ToArray())
                    { obsolete.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(obsolete); }
                }
                siteIds[prefab] = z.m_uid;
            }
            // Works on a snapshot of voyages that are sailing or awaiting admission.
            foreach (var v in State.Ledger.Voyages.Where(v => v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission).ToArray())
            {
                var ship = ZDOMan.instance.GetZDO(new ZDOID(v.ShipUser, v.ShipId));
                if (v.Status == VoyageStatus.Admission)
                {
                    var record = State.Find(v.HuntId);
                    // An admission ends once its hunt record is returning or closed. It counts as
                    // finished only if the finale completed.
                    if ((record != null && record.Phase == HuntPhase.Returning) || (record != null && record.Phase == HuntPhase.Closed)) StopVoyage(v.Id, record.Finale?.Completed == true);
                    continue;
                }
                if (ship == null) { StopVoyage(v.Id); continue; }
                var crew = EternalHunt.Instance.CrewAt(ship.m_uid);
                // Any crew change pauses the pass. Left like that for over 120 s, the voyage
                // stops: gone at t=100 and still mismatched at t=221 means it ends.
                if (!new HashSet<string>(v.Crew).SetEquals(crew))
                {
                    PausePass(v.Id, ship);
                    if (!absent.ContainsKey(v.Id)) absent[v.Id] = Time.unscaledTime;
                    if (Time.unscaledTime - absent[v.Id] > 120f) StopVoyage(v.Id);
                    continue;
                }
                absent.Remove(v.Id);
                var point = ship.GetPosition();
                // A ship above 100 m, or out of deep water, pauses the pass without ending the
                // voyage.
                if (point.y > 100f || !HuntWhalePass.Deep(point)) { PausePass(v.Id, ship); continue; }
                if (!UpdatePass(v, ship, out var pass)) continue;
                double now = MobySession.Now;
                // Sail runs only after a valid pass exists for this tick.
                State.Sail(v.Id, dt, true);
                // Ramming counts only 3.2 s after the pass starts, with the ship's horizontal
                // position within 23 m of the whale. The breaker RPC then goes to the ship's
                // owner.
                if (v.Stage == Pursuit.Ram && now >= pass.Start + 3.2 && Vector3.Distance(Vector3.ProjectOnPlane(point, Vector3.up), pass.Point(now)) < 23f && State.PursuitContact(v.Id, Pursuit.Ram))
                    rpc.InvokeRoutedRPC(ship.GetOwner(), ship.m_uid, "BA_PequodBreaker", v.Id);
                var after = State.Voyage(v.Id);
                // A stage change from Sail or contact gets a new pass at once.
                if (after.Stage != v.Stage) UpdatePass(after, ship, out _);
                if (pass.WaitingForPassage || pass.AtMaelstrom(point, now))
                {
                    // A successful Pequod hand-off pauses the pass. Otherwise the pass is flagged
                    // as waiting and the hull cleared once, not every tick.
                    if (EternalHunt.Instance.BeginPequod(v.Crew, ship, v.Id) != null) PausePass(v.Id, ship);
                    else if (!pass.WaitingForPassage)
                    {
                        pass.WaitingForPassage = true;
                        PursuitHull.Publish(ship, v.Id, null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the voyage before stopping it so the ship id is still known for PausePass.
        /// </summary>
        private void StopVoyage(string id, bool finished = false)
        {
            var v = State.Voyage(id);
            State.StopVoyage(id, finished);
            PausePass(id, ZDOMan.instance.GetZDO(new ZDOID(v.ShipUser, v.ShipId)));
            absent.Remove(id);
        }

        private void PausePass(string id, ZDO ship)
        {
            passes.Remove(id); planAfter.Remove(id);
            // The hull is cleared only if the ship still carries this voyage's tag, so a newer
            // voyage's published pass survives.
            if (ship != null && ship.GetString("eh_voyage", "") == id) PursuitHull.Publish(ship, id, null);
        }

        /// <summary>
        /// Keeps the old pass when the stage is the same, the ship has not drifted and the tow is
        /// not spent. Otherwise it plans a new one. Returns false while no pass is available.
        /// </summary>
        private bool UpdatePass(HuntVoyage v, ZDO ship, out HuntWhalePass pass)
        {
            var point = ship.GetPosition();
            double now = MobySession.Now;
            passes.TryGetValue(v.Id, out var old);
            // Drift over 12 m from the pass center, or 5 m while ramming, forces a replan. It is
            // ignored while towing.
            bool moved = old != null && !v.Towing && Vector3.Distance(old.Center, Vector3.ProjectOnPlane(point, Vector3.up)) > (v.Stage == Pursuit.Ram ? 5f : 12f);
            double remaining = v.StageDuration - v.StageAge;
            // A first tow runs out once elapsed time × 3.8 reaches the tow length while over 5 s
            // remain. A TowLength of 76 runs out after 20 s.
            bool exhausted = v.Stage == Pursuit.FirstTow && old != null && old.Stage == Pursuit.FirstTow && remaining > 5 && (now - old.Start) * 3.8f >= old.TowLength;
            if (old != null && old.Stage == v.Stage && !moved && !exhausted) { pass = old; if (!pass.WaitingForPassage) PursuitHull.Publish(ship, v.Id, pass); return true; }
            pass = null;
            // After a failed plan, replanning waits until the stored ready time.
            if (planAfter.TryGetValue(v.Id, out double ready) && now < ready) return false;
            // New passes last at least 5 seconds even if the stage is nearly over.
            var plan = HuntWhalePass.Plan(point, ship.GetRotation(), v.Stage, now, old, Math.Max(5, remaining));
            // A failed plan pauses the pass and blocks retries for 2 seconds.
            if (plan == null) { PausePass(v.Id, ship); planAfter[v.Id] = now + 2; return false; }
            // Carries the voyage's last payout so the new pass keeps the line state.
            plan.LastPayout = v.LastPayout;
            pass = passes[v.Id] = plan; planAfter.Remove(v.Id);
            PursuitHull.Publish(ship, v.Id, plan);
            return true;
        }

        private void RefreshPins()
        {
            if (Minimap.instance == null) return;
            // Only the next site gets a pin: Warning shows the wreck, Wreck the spout, SpiritSpout
            // the coffin. Any other clue shows none.
            string key = Local.Clue == HuntClue.Warning ? "wreck" : Local.Clue == HuntClue.Wreck ? "spout" : Local.Clue == HuntClue.SpiritSpout ? "coffin" : "";
            foreach (var site in Local.Sites)
            {
                if (site.Kind != key && pins.TryGetValue(site.Kind, out var old)) { Minimap.instance.RemovePin(old); pins.Remove(site.Kind); }
                if (site.Kind == key && !pins.ContainsKey(key)) pins[key] = Minimap.instance.AddPin(Point(site), Minimap.PinType.Icon3, key == "wreck" ? "Pequod wreck" : key == "spout" ? "Spirit-Spout — after sunset" : "Queequeg's coffin", false, false);
                // The pin is moved every refresh, so a relocated wreck is followed.
                if (site.Kind == key) pins[key].m_pos = Point(site);
            }
            var lastSighting = Local.Sites.FirstOrDefault(s => s.Kind == "spout");
            // The last-sighting pin exists only at the Harpoon clue with no active voyage.
            // Otherwise it is removed.
            if (Local.Clue == HuntClue.Harpoon && Local.Voyage == null && lastSighting != null && !pins.ContainsKey("lastSighting")) pins["lastSighting"] = Minimap.instance.AddPin(Point(lastSighting), Minimap.PinType.Icon3, SightingLabel, false, false);
            else if ((Local.Clue != HuntClue.Harpoon || Local.Voyage != null || lastSighting == null) && pins.TryGetValue("lastSighting", out var staleSighting)) { Minimap.instance.RemovePin(staleSighting); pins.Remove("lastSighting"); }
            // Ishmael's pin is added within 140 m of the shack and is never removed here.
            if (IshmaelQuest.Site(out var shack, out _) && Vector3.Distance(Player.m_localPlayer.transform.position, shack) < 140f && !pins.ContainsKey("ishmael")) pins["ishmael"] = Minimap.instance.AddPin(shack, Minimap.PinType.Icon3, "Ishmael's sea shack", false, false);
        }

        internal static string Dialogue(HuntClue clue, int completions = 0)
        {
            // Any completion overrides the clue text. One completion gets its own opening line.
            if (completions > 0) return (completions == 1 ? "You have seen him, then. And yet you stand before me." : "How many times must a man chase the same whale before he understands?") + "\n\nThe Pequod is gone. Build her anew, take up Ahab's harpoon, and bind another course at her mast if you must. The white whale still swims. The sea remembers.";
            switch (clue)
            {
                case HuntClue.Unmet: case HuntClue.Warning: return "Call me Ishmael. They say a white leviathan haunts these waters. Few have seen him. Fewer have returned.\n\nThe tide left the Pequod on the beach I've marked on your chart. Ahab nailed a golden doubloon to her mast. Read what the sea left behind.";
                case HuntClue.Wreck: return "Watch the charted Ocean after sunset, from aboard a vessel. The Spirit-Spout shines where no ordinary whale shows itself. Follow its white breath.";
                case HuntClue.SpiritSpout: return "Queequeg made a coffin and lived to see it save a life. Seek its carvings at the new bearing. Listen to the warning bound within.";
                case HuntClue.Prophecy: return "Take Ahab's broken harpoon from Queequeg's coffin. Restore it at a level-3 forge: Iron 12, Silver 4, Linen thread 6, Giant whale tooth 2. Equip the restored iron and speak to me again. Ahab's weapon opens a course; it will not make you master of the sea.";
                // Covers Harpoon and every later clue.
                default: return "Build the Pequod with your hammer at a workbench. She takes 100 fine wood, 40 iron, 40 ancient bark, 20 deer hide and 4 giant whale teeth. Sail to the last sighting I've marked on your chart. Equip Ahab's harpoon and bind it at her mast to begin the watch. Bring sailors who have heard my warning.\n\nWhen his back crosses your beam, cast the iron. The line is fast at the holder just ahead of the mainmast. When it sings, go there and pay out line. Bring a bow, too. If the line parts in the fog, you’ll hear him coming before you see him. Returning to land or leaving the vessel pauses the watch. If the crew disperses, the voyage ends safely and may be begun again.\n\nThe Rachel searched for the lost. The Bachelor sailed home content. The Delight bore witness. Decide what kind of sailor you will be.";
            }
        }
        /// <summary>
        /// Removes the handlers directly from the RPC function table by hashed name.
        /// </summary>
        private void Unregister() { if (rpc != null) { rpc.m_functions.Remove(RequestRpc.GetStableHashCode()); rpc.m_functions.Remove(ReplyRpc.GetStableHashCode()); } }
        public void Dispose() { Unregister(); RavenHints.Clear(); HuntStoryEffects.Clear(); HuntStoryAssets.UnregisterEvents(); harmony.UnpatchSelf(); if (Instance == this) Instance = null; }
    }
}
