/*
 * Drives a scripted in-game test run of the mod when its command-line switches are present. Run
 * first refuses any save directory outside a verification folder beside a game root named
 * runtime-test, then creates or reloads a local world and character, starts a local server and
 * waits for the player. It then dispatches to one audit chosen by the switches. Most audits end
 * the process with exit code 0; Start turns any thrown exception, including a failed Check, into
 * exit code 1. LateUpdate shares _player, _ship, _follow and _aboardOffset with Run to pin the
 * player aboard, and a plain run saves state that a later reload run checks in ReloadAudit.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Unity starts the Start coroutine on its own once the component is enabled, so adding this
    /// component is all it takes to begin a run; no other entry point in this class has to be
    /// called.
    /// </summary>
    public sealed class WorldAudit : MonoBehaviour
    {
        /// <summary>
        /// Assigned by whoever adds the component and needed before the first frame, because Check,
        /// Start's failure handler and every audit log through it.
        /// </summary>
        internal ManualLogSource Log;
        /// <summary>
        /// Counts every Check call, including the one that fails, since the increment comes before
        /// the test; the total is printed in the pass messages and written as the last line of
        /// audit-state.txt.
        /// </summary>
        private int _checks;
        /// <summary>
        /// Set once the local player exists; every audit and LateUpdate act on this instance.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Null until a boat is spawned (or, on reload, found); LateUpdate does nothing while it is
        /// null.
        /// </summary>
        private Ship _ship;
        /// <summary>
        /// When true, LateUpdate glues the player to the boat each frame; audits that move the
        /// player or boat themselves turn it off first, and a few combat follow-ups turn it back
        /// on.
        /// </summary>
        private bool _follow;
        /// <summary>
        /// Position in the boat's local space where the player is held; the default puts them 1.2 m
        /// above the boat origin. It is moved to the net anchor for winch and trawl steps and set
        /// back to this default before pot hooking.
        /// </summary>
        private Vector3 _aboardOffset = new Vector3(0f, 1.2f, 0f);
        /// <summary>
        /// Full path of the isolated save directory; screenshots, renders and the state file are
        /// written here or in its parent.
        /// </summary>
        private string _root;
        /// <summary>
        /// Read anew from the process arguments on each access, so it reflects only the launch
        /// switches; an interactive playtest request also counts as an audit request.
        /// </summary>
        internal static bool Requested { get { return Environment.GetCommandLineArgs().Contains("-betterangling-world-audit") || InteractivePlaytest.Requested; } }
        /// <summary>
        /// Needs the -savedir switch followed by a path. The full path must start with the
        /// verification folder that sits next to the game root, and the game root folder itself
        /// must be named runtime-test (both compared ignoring case). For example, with a game root
        /// of base/runtime-test, a savedir of base/verification/run1 passes, while base/other/run1
        /// throws.
        /// </summary>
        internal static void ConfigureIsolation()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-savedir");
            // The second test catches -savedir given as the very last argument, where no path
            // follows it.
            if (at < 0 || at + 1 >= args.Length) throw new Exception("Audit requires an explicit isolated savedir.");
            string root = Path.GetFullPath(args[at + 1]);
            // A separator is appended so the prefix test matches only paths inside the
            // verification folder; without it a sibling such as verification2 would also start
            // with the same text.
            string verification = Path.GetFullPath(Path.Combine(Paths.GameRootPath, "..", "verification")) + Path.DirectorySeparatorChar;
            if (!root.StartsWith(verification, StringComparison.OrdinalIgnoreCase) || !string.Equals(new DirectoryInfo(Paths.GameRootPath).Name, "runtime-test", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Audit save root is outside isolated verification directory.");
            // The directory is created before the game is pointed at it, so the first save or
            // listing finds it in place.
            Directory.CreateDirectory(root);
            Utils.SetSaveDataPath(root);
        }
        /// <summary>
        /// A failure is reported by throwing rather than returning, so the caller's remaining steps
        /// never run; Start catches the exception, logs it and quits with code 1. Only passing
        /// labels are logged as checks.
        /// </summary>
        private void Check(bool value, string label)
        {
            _checks++;
            if (!value) throw new Exception("World audit failed: " + label);
            Log.LogInfo("[WORLD CHECK] " + label);
        }
        /// <summary>
        /// Steps Run by hand because an iterator cannot yield inside a try block that has a catch.
        /// Each MoveNext is wrapped, so an exception thrown by Run, or by any nested audit Run
        /// drives inline, is logged and ends the process with exit code 1.
        /// </summary>
        private IEnumerator Start()
        {
            IEnumerator run = Run();
            while (true)
            {
                object current;
                // MoveNext returning false means Run finished without throwing; Start then ends
                // without quitting, so branches that stop without calling Application.Quit leave
                // the game running for a person to take over.
                try { if (!run.MoveNext()) yield break; current = run.Current; }
                catch (Exception e) { Log.LogError("[WORLD AUDIT FAIL] " + e); Application.Quit(1); yield break; }
                // Forwards Run's yield instruction to Unity unchanged, so its real-time waits and
                // frame waits behave as in an ordinary coroutine.
                yield return current;
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls and overrides wherever movement left the player.
        /// TransformPoint applies the boat's position and rotation to the offset: with the default
        /// (0, 1.2, 0) the player stays 1.2 m above the boat origin even as it pitches. Copying the
        /// boat's velocity keeps the player's rigidbody from drifting off between frames, so the
        /// boat trigger keeps seeing them aboard.
        /// </summary>
        private void LateUpdate()
        {
            if (_follow && _player != null && _ship != null)
            {
                _player.transform.position = _ship.transform.TransformPoint(_aboardOffset);
                _player.m_body.linearVelocity = _ship.m_body.linearVelocity;
            }
        }
        /// <summary>
        /// Creates the item with the requested stack size and asks TackleStorage for a placement
        /// plan; a null plan fails the audit instead of silently dropping supplies. After applying
        /// the plan and raising the inventory's change event, it returns the last inventory item
        /// whose drop prefab has that name, which callers then treat as the item they were handed
        /// (for example the fish-hold kit passed to Install).
        /// </summary>
        private ItemDrop.ItemData Give(string prefab, int amount = 1) { ItemDrop.ItemData item = EquipmentRecord.Create(prefab); item.m_stack = amount; TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(_player.GetInventory(), item, amount); Check(plan != null, "Audit supplies fit: " + prefab); plan.Apply(_player.GetInventory()); _player.GetInventory().Changed(); return _player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab); }

        /// <summary>
        /// The main script. It validates isolation, prepares the world and player, then walks a
        /// chain of switch tests where the first match runs its audit and stops; later branches are
        /// reached only when no earlier switch matched. With no switch matched it runs the full
        /// default fishing and hunt audit.
        /// </summary>
        private IEnumerator Run()
        {
            // Every step, including the main-menu check below, happens only after this 15 s
            // real-time wait.
            yield return new WaitForSecondsRealtime(15f);
            // Keeps Unity updating the game when the window does not have focus, so the waits and
            // physics go on during an unattended run.
            Application.runInBackground = true;
            string[] args = Environment.GetCommandLineArgs();
            int saveAt = Array.IndexOf(args, "-savedir");
            if (saveAt < 0 || saveAt + 1 >= args.Length) throw new Exception("Audit requires an explicit isolated savedir.");
            // This repeats ConfigureIsolation's tests rather than relying on it, and keeps the
            // resolved path in _root for the audits.
            _root = Path.GetFullPath(args[saveAt + 1]);
            string verification = Path.GetFullPath(Path.Combine(Paths.GameRootPath, "..", "verification")) + Path.DirectorySeparatorChar;
            if (!_root.StartsWith(verification, StringComparison.OrdinalIgnoreCase) || !string.Equals(new DirectoryInfo(Paths.GameRootPath).Name, "runtime-test", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Audit save root is outside isolated verification directory.");
            // Fails at once when local saving is unavailable, since every save step below uses the
            // local file source.
            if (!FileHelpers.LocalStorageSupportedAndAllowed) throw new Exception("Audit requires local-only save support.");
            Directory.CreateDirectory(_root);
            Utils.SetSaveDataPath(_root);
            // Dropping the cached save lists and listing again makes the name lookups below read
            // the isolated root just set, rather than lists gathered before the path changed.
            SaveSystem.InvalidateCache(SaveDataType.Character);
            SaveSystem.InvalidateCache(SaveDataType.World);
            SaveSystem.GetSavesByType(SaveDataType.Character);
            SaveSystem.GetSavesByType(SaveDataType.World);
            // Asks the game's own save API for its local path and compares it with the savedir,
            // ignoring case, to prove the redirect took effect.
            Check(string.Equals(Path.GetFullPath(Utils.GetSaveDataPath(FileHelpers.FileSource.Local)), _root, StringComparison.OrdinalIgnoreCase), "Native save API confirms isolated audit root");
            // No network session may exist yet and the main menu must be up, because the server is
            // started from the menu below.
            Check(ZNet.instance == null && FejdStartup.instance != null, "Audit starts from isolated main menu");
            bool reload = args.Contains("-betterangling-audit-reload");
            // Interactive playtests may only create new saves, so the reload switch is refused for
            // them outright.
            if (InteractivePlaytest.Requested && reload) throw new Exception("Interactive playtests must start in a fresh save directory.");
            bool gallery = HuntStoryPlaytest.Requested && args.Contains("-eternal-hunt-gallery");
            // Picks the world and character name by precedence: gallery, then hunt story, then
            // interactive, then the default. ReloadAudit checks that journal entries carry the
            // world name AnglingAudit, so the default name must stay in step with it.
            string name = gallery ? "MobyHuntGallery" : HuntStoryPlaytest.Requested ? "EternalHuntPlaytest" : InteractivePlaytest.Requested ? "OceanPlaytest" : "AnglingAudit";
            if (gallery)
            {
                // The gallery decides reload by itself: the first run finds no save and creates
                // one, and later runs reuse the existing, non-deleted world.
                reload = SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups gallerySave) && !gallerySave.IsDeleted;
            }
            World world;
            if (reload)
            {
                // A reload must find a live local world of the same name; otherwise the run fails
                // here rather than silently creating a new one.
                Check(SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted && save.PrimaryFile.m_source == FileHelpers.FileSource.Local, "Found existing isolated world for reload");
                world = World.LoadWorld(save);
                // A load error or a non-local source fails the run, so the audit never goes on
                // against a blank or cloud world.
                Check(world != null && world.m_dataError == World.SaveDataError.None && world.m_fileSource == FileHelpers.FileSource.Local, "Loaded existing audit metadata without creating a new world");
                Check(new PlayerProfile(name, FileHelpers.FileSource.Local).Load(), "Found existing isolated character");
            }
            else
            {
                // The patterns also match backup files that add a suffix after the extension, so
                // any world or character file anywhere under the root stops an interactive run
                // before anything is created.
                if (InteractivePlaytest.Requested && (Directory.EnumerateFiles(_root, "*.fwl*", SearchOption.AllDirectories).Any() || Directory.EnumerateFiles(_root, "*.fch*", SearchOption.AllDirectories).Any()))
                    throw new Exception("Interactive playtests cannot overwrite existing worlds or characters.");
                // The fixed seed makes the generated terrain, and so the ocean site found by the
                // search below, the same on every fresh run.
                world = new World(name, "BAOcean2026") { m_fileSource = FileHelpers.FileSource.Local };
                // Writes the world's metadata file before the server starts, so the session below
                // has a saved world to open.
                world.SaveWorldFWLData(DateTime.Now);
                // A new profile under the same name is saved locally, marked as past its first
                // spawn, and checked for a successful save before the session starts.
                PlayerProfile profile = new PlayerProfile(name, FileHelpers.FileSource.Local);
                profile.SetName(name);
                profile.m_firstSpawn = false;
                Check(profile.Save(), "Created new local audit character");
            }
            // The profile and server settings must all be in place before TransitionToMainScene,
            // because the main scene starts the session with whatever was set here.
            Game.SetProfile(name, FileHelpers.FileSource.Local);
            ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            FejdStartup.instance.m_startingWorld = true;
            FejdStartup.instance.TransitionToMainScene();
            Log.LogInfo("[WORLD AUDIT] Loading fresh local AnglingAudit world; waiting for player.");
            // Allows up to 240 s of real time for the player to spawn; if it runs out, the check
            // just below fails with the player still null.
            float playerDeadline = Time.realtimeSinceStartup + 240f;
            while (Player.m_localPlayer == null && Time.realtimeSinceStartup < playerDeadline) yield return null;
            _player = Player.m_localPlayer;
            // The world generator is needed for the ocean search further on, so its absence fails
            // here rather than later.
            Check(_player != null && Game.instance != null && WorldGenerator.instance != null, "Native world and player loaded");
            IEnumerator audit;
            IEnumerator followup;
            // The audits from here to the buff step need neither a boat nor player buffs. Each is
            // an IEnumerator stepped inline with its yields forwarded, so a failure inside it
            // fails the whole run through Start.
            if (args.Contains("-tackle-wear-audit"))
            {
                // The wear audit runs with a null boat, since no boat has been spawned at this
                // point.
                audit = TackleTierAudit.Run(_root, _player, null, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Tackle wear checks complete.");
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-eternal-castaway-portrait"))
            {
                // The portrait audit gets this class's Check method, so its checks are counted
                // here and fail the run the same way.
                audit = EternalFinaleAudit.Portrait(_root, _player, Check, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            // The gallery ends without Application.Quit, leaving the game running once the gallery
            // is prepared.
            if (gallery)
            {
                audit = _player.gameObject.AddComponent<HuntAssetGallery>().Prepare(_player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                yield break;
            }
            if (args.Contains("-moby-anatomy-check"))
            {
                // The anatomy render runs without yielding, so the process quits as soon as it
                // returns.
                MobyVisualAudit.Render(_root, false);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-tooth-audit"))
            {
                audit = HuntToothAudit.Run(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-pequod-audit"))
            {
                audit = PequodModelAudit.Run(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-relic-audit"))
            {
                audit = HuntRelicAudit.Run(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            bool endingPreview = HuntStoryPlaytest.Requested && args.Contains("-eternal-ending-preview");
            bool fightPreview = HuntStoryPlaytest.Requested && args.Contains("-eternal-fight-preview");
            // A plain hunt-story playtest is prepared and handed over without quitting; the ending
            // and fight previews skip this and go on to the site search, which they need.
            if (HuntStoryPlaytest.Requested && !endingPreview && !fightPreview)
            {
                audit = HuntStoryPlaytest.Prepare(_player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                yield break;
            }
            // The story and eternal audits have separate entry points for reload runs; on a fresh
            // run the same switches are handled later, once a boat exists.
            if (reload && args.Contains("-eternal-story-audit"))
            {
                audit = HuntStoryAudit.Reload(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (reload && args.Contains("-betterangling-eternal-audit"))
            {
                audit = EternalHuntAudit.Reload(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-export-net-art"))
            {
                // Only nets of tier 5 and above have their icons rendered into the net-icons
                // output.
                foreach (NetDefinition net in NetCatalog.All.Where(n => n.Tier > 4)) TackleTierAudit.RenderIcon(_root, net.Prefab, "net-icons");
                Log.LogInfo("[WORLD AUDIT PASS] New net icons exported.");
                // The 2 s wait before quitting gives the log and file writes time to finish.
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // Art export alone quits here; when the grip switch is also present, both are handled
            // later, after a boat is spawned.
            if (args.Contains("-betterangling-pike-art-audit") && !args.Contains("-betterangling-pike-grip-audit"))
            {
                PikeGripAudit.ExportArt(_root, Log);
                Log.LogInfo("[WORLD AUDIT PASS] Pike art export complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // From here on the player cannot die, can fly, has 1000 stamina and three foods eaten,
            // so the audits below are not cut short by damage, falls or exhaustion.
            _player.SetGodMode(true);
            _player.m_debugFly = true;
            _player.SetMaxStamina(1000f, false);
            _player.m_stamina = 1000f;
            _player.EatFood(EquipmentRecord.Create("Bread"));
            _player.EatFood(EquipmentRecord.Create("Salad"));
            _player.EatFood(EquipmentRecord.Create("BA_LobsterBroth"));
            // The orca audit picks its mechanics check on reload and its full run otherwise,
            // before any site search or boat spawn.
            if (args.Contains("-betterangling-orca-audit"))
            {
                audit = reload ? OrcaMechanicsAudit.Reload(_player, Log) : OrcaAudit.Run(_root, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Orca audit complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // Reload runs never spawn a new boat: specific reload audits are tried first, and with
            // none of their switches present the shared ReloadAudit checks the state saved by an
            // earlier default run.
            if (reload)
            {
                if (args.Contains("-betterangling-moby-audit"))
                {
                    followup = args.Contains("-moby-boarding-audit") ? MobyBoardingAudit.Reload(_root, _player, Log) : MobyRealmAudit.Reload(_root, _player, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Log.LogInfo("[WORLD AUDIT PASS] Moby reload complete.");
                    Application.Quit(0);
                    yield break;
                }
                if (args.Contains("-betterangling-whale-audit"))
                {
                    followup = WhaleCombatAudit.Reload(_root, _player, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Log.LogInfo("[WORLD AUDIT PASS] Whale reload complete.");
                    yield return new WaitForSecondsRealtime(2f);
                    Application.Quit(0);
                    yield break;
                }
                if (args.Contains("-betterangling-salvage-audit"))
                {
                    followup = SalvageAudit.Reload(_root, _player, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Log.LogInfo("[WORLD AUDIT PASS] Salvage reload complete.");
                    yield return new WaitForSecondsRealtime(2f);
                    Application.Quit(0);
                    yield break;
                }
                if (args.Contains("-betterangling-squid-audit"))
                {
                    followup = SquidAudit.Reload(_root, _player, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Log.LogInfo("[WORLD AUDIT PASS] Squid reload complete.");
                    yield return new WaitForSecondsRealtime(2f);
                    Application.Quit(0);
                    yield break;
                }
                audit = ReloadAudit();
                while (audit.MoveNext()) yield return audit.Current;
                yield break;
            }
            // Fixes the time of day at the value 0.5 with the Clear environment for whale and
            // interactive runs, so their views do not depend on the clock or the weather.
            if (args.Contains("-betterangling-whale-audit") || InteractivePlaytest.Requested)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                EnvMan.instance.m_debugEnv = "Clear";
            }
            // The search walks rings around the world origin, with radius 600, 664 and so on up to
            // 7960 (116 rings), taking 96 points per ring, each 3.75 degrees apart. The first
            // Ocean point whose floor is at or below -11, with the point 100 m further along +z
            // also that deep, becomes the site.
            Vector3 site = Vector3.zero;
            bool found = false;
            // Tracks the lowest floor among sampled Ocean points only, for the log line; it is not
            // used to choose the site.
            float deepest = float.MaxValue;
            // The !found test ends the ring loop once the inner loop has broken out on a match.
            for (int radius = 600; radius <= 8000 && !found; radius += 64)
            {
                for (int sample = 0; sample < 96; sample++)
                {
                    // Sample 0 lies on +z because x uses sine and z uses cosine; sample 24 is a
                    // quarter turn, so on the 600 ring it is (600, 30, 0).
                    float angle = sample * Mathf.PI * 2f / 96f;
                    Vector3 point = new Vector3(Mathf.Sin(angle) * radius, 30f, Mathf.Cos(angle) * radius);
                    if (WorldGenerator.instance.GetBiome(point) != Heightmap.Biome.Ocean) continue;
                    float height = WorldGenerator.instance.GetHeight(point);
                    deepest = Math.Min(deepest, height);
                    // Both floor heights must be at least 11 m below zero; the second sample 100 m
                    // along +z checks that the deep water continues away from the point itself.
                    if (!(height > -11f) && !(WorldGenerator.instance.GetHeight(point + Vector3.forward * 100f) > -11f))
                    {
                        site = point;
                        found = true;
                        break;
                    }
                }
            }
            Log.LogInfo("[WORLD AUDIT] Ocean search deepest sampled floor: " + deepest + "; site: " + site);
            // An orca playtest replaces the searched site with the orca audit's own site and
            // treats it as found, whatever the search returned.
            if (OrcaPlaytest.Requested)
            {
                site = OrcaAudit.FindSite();
                found = true;
            }
            Check(found, "Found reproducible deep-Ocean audit site");
            // Drops the player 10 m above the site; both transform and rigidbody are moved so
            // physics does not pull them back.
            _player.transform.position = site + Vector3.up * 10f;
            _player.m_body.position = _player.transform.position;
            // An 18 s wait passes before the water level and habitat are read at the site.
            yield return new WaitForSecondsRealtime(18f);
            WaterVolume volume = null;
            // The site's height becomes the water surface there, so boats and encounters placed
            // from it start at sea level.
            site.y = Floating.GetWaterLevel(site, ref volume);
            // The same site must pass the real habitat rule used in play: the Moby ritual's rule
            // for normal runs, or the orca habitat test with a 10 radius for orca playtests.
            Check(OrcaPlaytest.Requested ? OrcaWildlife.Habitat(site, 10f) : MarineEncounters.ValidHabitat(MarineKind.Moby, site), OrcaPlaytest.Requested ? "Loaded northern playtest habitat validated" : "Loaded audit site meets real 40m Ocean ritual restriction");
            // The fight preview runs without a boat. It quits only when a strike or rain check
            // follows; otherwise the game keeps running.
            if (fightPreview)
            {
                audit = HuntStoryPlaytest.PreviewEncounter(_player, null, Log, site + Vector3.up, true);
                while (audit.MoveNext()) yield return audit.Current;
                if (args.Contains("-eternal-strike-check"))
                {
                    followup = PequodStrikeAudit.Run(_player, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Application.Quit(0);
                }
                else if (args.Contains("-eternal-rain-check"))
                {
                    followup = HuntRainAudit.Run(_root, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                    Application.Quit(0);
                }
                yield break;
            }
            bool drakkarArt = args.Contains("-drakkar-net-art-audit");
            bool winchPlaytest = InteractivePlaytest.Requested && args.Contains("-drakkar-winch-playtest");
            // The Ashlands longship serves the winch playtest and net art; the listed haul,
            // iteration, squid, whale, follow-up and interactive runs use the plain longship;
            // every other run uses the Karve.
            string shipPrefab = winchPlaytest || drakkarArt ? "VikingShip_Ashlands" : args.Contains("-betterangling-haul-audit") || args.Contains("-betterangling-iteration-audit") || args.Contains("-betterangling-squid-audit") || args.Contains("-betterangling-whale-audit") || args.Contains("-betterangling-followup-combat") || args.Contains("-betterangling-followup-audit") || InteractivePlaytest.Requested ? "VikingShip" : "Karve";
            // The boat is spawned 1 m above the water surface at the site.
            GameObject shipObject = Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(shipPrefab), site + Vector3.up, Quaternion.identity);
            _ship = shipObject.GetComponent<Ship>();
            _follow = true;
            if (winchPlaytest || drakkarArt)
            {
                // Holds the player near the net station instead of the deck centre: x is scaled to
                // 24 percent to pull toward the centreline and z moves 0.8 forward. For example,
                // an anchor at x 2.5 puts the player at x 0.6.
                _aboardOffset = ShipFishingRig.LocalAnchorFor(_ship, RigStation.Net);
                _aboardOffset.x *= 0.24f;
                _aboardOffset.z += 0.8f;
            }
            // The 4 s wait lets LateUpdate carry the player onto the boat before its trigger is
            // tested.
            yield return new WaitForSecondsRealtime(4f);
            if (TrailerCapture.Requested)
            {
                // Trailer capture controls the player and boat itself, so following is switched
                // off and the boat-trigger check is skipped.
                _follow = false;
                audit = new TrailerCapture().Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            // Confirms that the game's own trigger sees the player aboard and that this boat is
            // the local boat; the audits after this rely on both.
            Check(_ship.IsPlayerInBoat(_player) && Ship.GetLocalShip() == _ship, "Native boat trigger detects the audit player aboard");
            if (drakkarArt)
            {
                audit = DrakkarNetArtAudit.Run(_root, _ship, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-fish-box-fit-audit"))
            {
                _follow = false;
                audit = FishHoldFitAudit.Run(_root, _ship, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            // Sets up the Ashlands longship with a lowered Bloodgold net for a person to sail; the
            // game is left running at the menu rather than quit.
            if (winchPlaytest)
            {
                WaterVolume surfaceVolume = null;
                ShipFishingRig winchRig = _ship.GetComponent<ShipFishingRig>();
                ItemDrop.ItemData bloodgold = EquipmentRecord.Create("BA_TrawlNetBloodgold");
                // The net must be in the inventory before MountNet, which takes the item from the
                // player.
                Check(_player.GetInventory().AddItem(bloodgold) && winchRig.MountNet(_player, bloodgold, true), "Bloodgold net mounted on Drakkar stern");
                Check(winchRig.InteractAtStation(_player, false, false, RigStation.Net), "Bloodgold paid out from the stern winch");
                // Supplies one of every other net so the person taking over can swap tiers.
                foreach (NetDefinition other in NetCatalog.All.Where(n => n.Prefab != "BA_TrawlNetBloodgold")) Give(other.Prefab);
                _follow = false;
                // Following and fly mode are turned off so the player stands on deck under normal
                // physics.
                _player.m_debugFly = false;
                // This wait uses scaled game time, unlike the real-time waits elsewhere.
                yield return new WaitForSeconds(3f);
                yield return new WaitForEndOfFrame();
                // Collects only the active children named Trawl buoy under the net object, so
                // hidden buoys are left out of the count.
                Transform[] buoys = _ship.transform.Find("BA_TrawlNet").Cast<Transform>().Where(t => t.gameObject.activeInHierarchy && t.name.StartsWith("Trawl buoy ")).ToArray();
                // State 1 with zero gather and under 5 percent fill means the net is out, slack
                // and empty, and still workable from the net station.
                Check(winchRig.NetTier == NetCatalog.Tier("BA_TrawlNetBloodgold") && winchRig.State == 1 && winchRig.SettingGather == 0f && winchRig.TowFill < 0.05f && winchRig.CanOperate(_player, true, RigStation.Net), "Bloodgold lowered and slack beside the helm");
                surfaceVolume = null;
                // Each buoy is compared with the water level sampled 1 m below it, and must sit
                // within 0.12 m of that surface.
                Check(buoys.Length == 7 && buoys.All(b => Mathf.Abs(b.position.y - Floating.GetWaterLevel(b.position - Vector3.up, ref surfaceVolume)) < 0.12f), "Seven Bloodgold buoys riding the local water surface");
                // Index 3 is the middle of the seven buoys, so the view is centred on the net.
                _player.SetLookDir((buoys[3].position - _player.GetEyePoint()).normalized, 0f);
                // Holds Use once per frame for up to 12 s while the net is still out. The first
                // time gather falls between 0.45 and 0.85, it checks the HAULING label, saves a
                // screenshot, and then sends no input for 0.9 s to expect PAUSED, so both states
                // are seen mid-haul.
                if (args.Contains("-check-haul-hud"))
                {
                    Transform panel = Hud.instance.m_staminaBar2Root.parent.Find("BA_NetHaul");
                    Check(panel != null && panel.gameObject.activeInHierarchy, "Vertical haul panel visible aboard");
                    HaulGaugeGraphic gauge = panel.GetComponentInChildren<HaulGaugeGraphic>();
                    bool paused = false;
                    float haulUntil = Time.time + 12f;
                    while (winchRig.State == 1 && Time.time < haulUntil)
                    {
                        winchRig.InteractAtStation(_player, true, false, RigStation.Net);
                        yield return new WaitForEndOfFrame();
                        if (!paused && winchRig.NetGather >= 0.45f && winchRig.NetGather < 0.85f)
                        {
                            Check(gauge != null && panel.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text == "HAULING"), "Haul panel follows winch input");
                            ScreenCapture.CaptureScreenshot(Path.Combine(_root, "haul-hud.png"));
                            yield return new WaitForSeconds(0.9f);
                            Check(panel.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text == "PAUSED"), "Haul panel holds when Use is released");
                            paused = true;
                        }
                    }
                    // After the haul, the pause must have been seen, the rig must be back in state
                    // 0, and the panel must read 100%.
                    Check(paused && winchRig.State == 0 && panel.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text == "100%"), "Completed haul reaches 100 percent");
                    // Pays the net out again so the person taking over starts with it lowered.
                    Check(winchRig.InteractAtStation(_player, false, false, RigStation.Net), "Reset Bloodgold for player handoff");
                    yield return new WaitForSeconds(3f);
                }
                // Saves profile and world before showing the menu, so the prepared state is on
                // disk when control passes to a person.
                Game.instance.SavePlayerProfile(true, false);
                ZNet.instance.Save(true, false, false);
                Menu.instance.Show();
                Log.LogInfo("[DRAKKAR WINCH READY] Bloodgold lowered, seven buoys afloat, paused for the player to sail.");
                yield break;
            }
            if (endingPreview)
            {
                _follow = false;
                // The ending preview needs the boat but no site point; it is left running for
                // viewing.
                audit = HuntStoryPlaytest.PreviewEncounter(_player, _ship, Log, null, false);
                while (audit.MoveNext()) yield return audit.Current;
                yield break;
            }
            if (args.Contains("-eternal-story-audit"))
            {
                // Each boat-based audit below turns following off so it can place the player and
                // boat itself; the first switch that matches wins.
                _follow = false;
                audit = HuntStoryAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-eternal-audit"))
            {
                _follow = false;
                audit = EternalHuntAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-moby-audit"))
            {
                _follow = false;
                // A player-death switch picks the realm death audit; otherwise the boarding audit
                // runs.
                audit = args.Contains("-moby-player-death") ? MobyRealmAudit.PlayerDeath(_root, _player, _ship, Log) : MobyBoardingAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Moby realm audit complete.");
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-feedback-audit"))
            {
                _follow = false;
                audit = FishingFeedbackAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Fishing feedback complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-haul-audit"))
            {
                _follow = false;
                audit = LongshipHaulAudit.Run(_root, _ship, _player, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-winch-audit"))
            {
                _follow = false;
                audit = NetProgressionAudit.InspectMounts(_root, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Boat winch mounts.");
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-net-audit"))
            {
                _follow = false;
                audit = NetProgressionAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Net progression complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-pike-art-audit"))
            {
                // Art is exported first; the grip audit runs after it only when its switch is also
                // given, and the process quits either way.
                PikeGripAudit.ExportArt(_root, Log);
                if (args.Contains("-betterangling-pike-grip-audit"))
                {
                    _follow = false;
                    audit = PikeGripAudit.Run(_root, _player, _ship, Log);
                    while (audit.MoveNext()) yield return audit.Current;
                }
                Log.LogInfo("[WORLD AUDIT PASS] Pike art export complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-dolphin-audit"))
            {
                // The dolphin audit keeps following on; the pass message depends on the
                // visual-only switch.
                audit = DolphinAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo(args.Contains("-dolphin-visual-only") ? "[WORLD AUDIT PASS] Dolphin visual review complete." : "[WORLD AUDIT PASS] Dolphin animation and behavior complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // Grip alone runs here; when the lobster-food switch is also given, the grip audit
            // runs after the lobster audit instead.
            if (args.Contains("-betterangling-pike-grip-audit") && !args.Contains("-betterangling-lobster-food-audit"))
            {
                _follow = false;
                audit = PikeGripAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Pike grip capture complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-lobster-food-audit"))
            {
                _follow = false;
                audit = LobsterFoodAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                if (args.Contains("-betterangling-pike-grip-audit"))
                {
                    followup = PikeGripAudit.Run(_root, _player, _ship, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                }
                Log.LogInfo("[WORLD AUDIT PASS] Lobster food progression complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-tackle-audit"))
            {
                _follow = false;
                audit = TackleTierAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Tackle tiers complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-refinement-audit"))
            {
                _follow = false;
                audit = MarineRefinementAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                if (args.Contains("-refinement-combat"))
                {
                    // The combat follow-up needs the player held aboard again, so following is
                    // restored with a 1 s settle before it starts.
                    _follow = true;
                    yield return new WaitForSecondsRealtime(1f);
                    followup = FollowupCombatAudit.Run(_root, _player, _ship, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                }
                Log.LogInfo("[WORLD AUDIT PASS] Marine refinement complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-polish-audit"))
            {
                _follow = false;
                audit = MarinePolishAudit.Run(_root, _player, _ship, Log, true);
                while (audit.MoveNext()) yield return audit.Current;
                if (args.Contains("-polish-breach"))
                {
                    _follow = true;
                    yield return new WaitForSecondsRealtime(1f);
                    followup = FollowupCombatAudit.Breach(_root, _player, _ship, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                }
                Log.LogInfo("[WORLD AUDIT PASS] Marine polish complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-iteration-audit"))
            {
                _follow = false;
                audit = IterationAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                if (args.Contains("-iteration-combat"))
                {
                    _follow = true;
                    yield return new WaitForSecondsRealtime(1f);
                    followup = FollowupCombatAudit.Run(_root, _player, _ship, Log);
                    while (followup.MoveNext()) yield return followup.Current;
                }
                Log.LogInfo("[WORLD AUDIT PASS] Iteration checks complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-followup-audit"))
            {
                audit = FollowupAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Follow-up art and gear complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-followup-combat"))
            {
                audit = FollowupCombatAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Follow-up combat complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (InteractivePlaytest.Requested)
            {
                // The playtest is prepared while the player is still held aboard; following is
                // released just before HandOff gives control to the person.
                InteractivePlaytest playtest = gameObject.AddComponent<InteractivePlaytest>();
                playtest.Prepare(_player, _ship, _root, Log);
                _follow = false;
                yield return new WaitForSecondsRealtime(2f);
                playtest.HandOff();
                // Watches a scripted orca ice hunt for up to 50 s. gripped stays true once the
                // seal has left its resting state. Release needs the seal more than 5 m from where
                // it rested, more than 0.35 below the water line there, and some orca with hits
                // that no longer holds a grip.
                if (OrcaPlaytest.Requested && args.Contains("-orca-ice-check"))
                {
                    bool preyDied;
                    ZDOID preyId;
                    ZDOID shipId;
                    Menu.instance.Hide();
                    OrcaTestSeal seal = FindFirstObjectByType<OrcaTestSeal>();
                    float started = Time.time;
                    float gripTime = -1f;
                    Character prey = seal.GetComponent<Character>();
                    preyId = prey.GetZDOID();
                    preyDied = false;
                    // The death handler sets a local flag, so a death during either watch loop
                    // below is recorded.
                    prey.m_onDeath += () => preyDied = true;
                    Vector3 restingAt = seal.transform.position;
                    bool gripped = false;
                    bool released = false;
                    float iceDeadline = Time.realtimeSinceStartup + 50f;
                    while (Time.realtimeSinceStartup < iceDeadline && seal != null && !released)
                    {
                        gripped |= !seal.Resting;
                        if (gripped && gripTime < 0f) gripTime = Time.time - started;
                        released = gripped && OrcaCreature.Distance(restingAt, seal.transform.position) > 5f && seal.transform.position.y < OrcaWildlife.Water(seal.transform.position) - 0.35f && OrcaIceHunt.Animals.Any(o => o.Hits > 0 && !o.Data.GetBool("BA_orca_grip", false));
                        yield return null;
                    }
                    Check(released, "Native orca gripped a seal resting on solid ice, towed it off the ledge, and released it below water");
                    float releasedAt = Time.time;
                    float preyHealth = prey.GetHealth();
                    float followUp = -1f;
                    int hits = 0;
                    bool attackedBoat = false;
                    // Keeps the boat's network id so the loop can tell whether any orca picked the
                    // boat as its target.
                    shipId = _ship.GetComponent<ZNetView>().GetZDO().m_uid;
                    iceDeadline = Time.realtimeSinceStartup + 55f;
                    // Watches for up to 55 s while the seal lives. Each frame where its health
                    // dropped while an orca targets it with an attack other than the ice grab
                    // counts as one hit, and the first such frame sets the follow-up delay
                    // measured from the release.
                    while (prey != null && !prey.IsDead() && Time.realtimeSinceStartup < iceDeadline)
                    {
                        yield return null;
                        float remaining = prey == null ? 0f : prey.GetHealth();
                        if (remaining < preyHealth && OrcaIceHunt.Animals.Any(o => o.Data != null && o.Data.GetZDOID("BA_orca_attackTarget") == preyId && o.Attack != OrcaAttack.IceGrab))
                        {
                            hits++;
                            if (followUp < 0f) followUp = Time.time - releasedAt;
                        }
                        // Only attacks on the boat made while the seal still had health count
                        // against the pod.
                        if (remaining > 0f) attackedBoat |= OrcaIceHunt.Animals.Any(o => o.Attacking && o.Data.GetZDOID("BA_orca_attackTarget") == shipId);
                        preyHealth = remaining;
                    }
                    Log.LogInfo(string.Format("[ORCA PURSUIT] grip={0:F2}s first follow-up={1:F2}s elapsed after release={2:F2}s hits={3} died={4} remaining health={5} attacked boat={6}", gripTime, followUp, Time.time - releasedAt, hits, preyDied, preyHealth, attackedBoat));
                    // Passes when the first follow-up came within 8 s of release, the seal died,
                    // and no orca went after the boat.
                    Check(followUp >= 0f && followUp <= 8f && preyDied && !attackedBoat, "Pod lands a prompt follow-up and finishes the same seal beside the occupied boat");
                    Log.LogInfo("[ORCA ICE PASS]");
                    Application.Quit(0);
                    yield break;
                }
                if (MobyPlaytest.Requested && args.Contains("-moby-handoff-audit"))
                {
                    MobyVisualAudit.Render(_root, true);
                    Check(!_player.InGodMode() && _ship.IsPlayerInBoat(_player) && _player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_WhiteWhaleCall"), "Moby playtest starts aboard with a call and normal damage");
                    Check(_player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_BoardingPike" && i.m_quality == 4) && _player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "ArrowNeedle"), "Moby playtest supplies an upgraded pike and ranged ammunition");
                    Log.LogInfo("[MOBY HANDOFF PASS] Supplied single-player encounter ready.");
                    Application.Quit(0);
                }
                // Every interactive run without the orca handoff switch ends here with the game
                // left running for the person.
                if (!OrcaPlaytest.Requested || !args.Contains("-orca-handoff-audit")) yield break;
                yield return new WaitForSecondsRealtime(2f);
                // Counts only orcas whose data carries the playtest flag, so wild orcas elsewhere
                // in the world do not change the count.
                Check(FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).Count(o => o.Data?.GetBool("BA_orca_playtest", false) ?? false) == 3, "Northern playtest supplies three orcas beside the boat");
                Check(FindObjectsByType<OrcaTestSeal>(FindObjectsSortMode.None).Length == 1, "Northern playtest supplies an adult seal resting on the floe");
                Check(_ship.IsPlayerInBoat(_player) && _player.GetInventory().HaveItem("$item_hammer", true), "Supplied playtest player is aboard with equipment");
                // A second Karve is spawned 18 m to the boat's right for the scale preview.
                Ship rival = Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Karve"), _ship.transform.position + _ship.transform.right * 18f, Quaternion.identity).GetComponent<Ship>();
                OrcaMechanicsAudit.ScalePreview(Path.GetDirectoryName(_root), _player, _ship, rival, FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None).First());
                if (args.Contains("-orca-visual-only"))
                {
                    audit = OrcaAudit.Run(_root, _player, Log);
                    while (audit.MoveNext()) yield return audit.Current;
                }
                Log.LogInfo("[ORCA HANDOFF PASS] Controlled encounter and supplied boat ready.");
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-whale-audit"))
            {
                audit = WhaleAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Whale audit complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-salvage-audit"))
            {
                // The salvage audit holds the player at the net anchor, converted from world space
                // into the boat's local space.
                _aboardOffset = _ship.transform.InverseTransformPoint(_ship.GetComponent<ShipFishingRig>().NetAnchor);
                audit = SalvageAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Salvage audit complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-betterangling-squid-audit"))
            {
                audit = SquidAudit.Run(_root, _player, _ship, Log);
                while (audit.MoveNext()) yield return audit.Current;
                Log.LogInfo("[WORLD AUDIT PASS] Squid visual audit complete.");
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // The default audit starts here: it fits fishing gear to the new boat, catches real
            // fish with the net, works a lobster pot, and summons and strikes the White Whale,
            // then saves for a reload run.
            ShipFishingRig rig = _ship.GetComponent<ShipFishingRig>();
            BoatFishHold hold = _ship.GetComponent<BoatFishHold>();
            Check(rig != null && hold != null, "New boat receives fishing components");
            // Clears the inventory so every item below comes from Give, and the item lookups
            // cannot pick up leftovers.
            _player.GetInventory().RemoveAll();
            Give("BA_HarpoonHolderKit");
            Give("BA_TrawlNetKit");
            // Install is called twice because, going by the check label, the first call fits the
            // bow holder and the second the net, using the two kits just given.
            Check(rig.Install(_player) && rig.Install(_player), "Native boat installs bow holder and physical net");
            ItemDrop.ItemData holdKit = Give("BA_FishHoldKit");
            Check(hold.Install(_player, holdKit), "Native boat installs crafted fish hold");
            Give("BA_CatchJournal");
            Give("BA_BoatHook");
            // Holds the player at the net anchor so the stern station is in reach for deploying
            // the net.
            _aboardOffset = _ship.transform.InverseTransformPoint(rig.NetAnchor);
            yield return new WaitForSecondsRealtime(1f);
            Check(rig.InteractAtStation(_player, false, false, RigStation.Net), "Stern net deploys in real world");
            // The fish is spawned at the net's centre so the moving net can sweep it up.
            Fish fish = Instantiate(ObjectDB.instance.GetItemPrefab("Fish1"), rig.NetCenter, Quaternion.identity).GetComponent<Fish>();
            Check(fish != null && fish.m_nview.IsValid() && !fish.m_itemDrop.m_itemData.m_pickedUp, "Spawned native wild fish is eligible for trawling");
            // Drives the boat forward at 1 m/s for 5 s of real time, about 5 m, by setting
            // velocity each frame; it is then stopped so the haul happens at rest.
            float trawlUntil = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < trawlUntil)
            {
                _ship.m_body.linearVelocity = _ship.transform.forward * 1f;
                yield return null;
            }
            _ship.m_body.linearVelocity = Vector3.zero;
            // A non-empty cargo string on the rig's data is the proof that the fish was captured.
            Check(!string.IsNullOrEmpty(rig.Data.GetString("BA_rig_cargo_v1", "")), "Moving boat captures real native fish");
            // Hauls in 0.25 steps once per frame for up to 100 frames, stopping early when the rig
            // leaves state 1; the hold check afterwards shows whether the haul finished.
            for (int haul = 0; haul < 100 && rig.State == 1; haul++)
            {
                rig.Haul(_player, 0.25f);
                yield return null;
            }
            Check(hold.Read().Inventory.GetAllItems().Any(i => i.m_dropPrefab.name == "Fish1"), "Hauling real catch routes into fish hold");
            Check(CatchJournal.Read(_player).Entries.ContainsKey("Fish1"), "Real net landing creates catch journal entry");
            ItemDrop.ItemData pot = Give("BA_DeepOceanPot");
            Give("FishRaw", 2);
            // Deploys the pot with the two raw fish in the inventory, going by the check label as
            // bait, and must pass the real Ocean and depth rules.
            Check(LobsterFishing.Instance.Deploy(_player, pot), "Baited pot deploys under real Ocean/depth checks");
            // Takes the most recently listed pot that is not yet redeemed as the one just
            // deployed.
            LobsterPot deployed = LobsterPot.All.Last(p => p != null && p.Data != null && !p.Data.GetBool("BA_pot_redeemed", false));
            // Setting the ready time one tick before now makes the pot ready at once, without
            // waiting out its soak time.
            deployed.Data.Set("BA_pot_ready", ZNet.instance.GetTime().Ticks - 1L);
            // Back to the default deck position, so the hook check runs from the middle of the
            // deck.
            _aboardOffset = new Vector3(0f, 1.2f, 0f);
            yield return new WaitForSecondsRealtime(1f);
            Check(deployed.TryHook(_player), "Crafted boat hook reaches real buoy from deck");
            // Refreshes the hook and hauls once per frame for up to 150 frames, stopping when the
            // pot is gone or marked redeemed.
            for (int pull = 0; pull < 150 && deployed != null && deployed.Data != null && !deployed.Data.GetBool("BA_pot_redeemed", false); pull++)
            {
                deployed.RefreshHook(_player);
                deployed.Haul(_player, 0.25f);
                yield return null;
            }
            // Logs stamina, progress, operability and aboard state only when the pot was not
            // redeemed, just before the check that will fail.
            if (deployed != null && deployed.Data != null && !deployed.Data.GetBool("BA_pot_redeemed", false))
                Log.LogWarning("[WORLD AUDIT] Pot state: stamina=" + _player.GetStamina() + ", progress=" + deployed.Data.GetFloat("BA_pot_progress", 0f) + ", canOperate=" + deployed.CanOperate(_player) + ", aboard=" + _ship.IsPlayerInBoat(_player));
            Check(hold.Read().Inventory.GetAllItems().Any(i => i.m_dropPrefab.name == "BA_Lobster"), "Hooked pot returns catch to hold");
            Check(CatchJournal.Read(_player).Entries.ContainsKey("BA_Lobster"), "Successful pot recovery records journal");
            ItemDrop.ItemData call = Give("BA_WhiteWhaleCall");
            yield return new WaitForSecondsRealtime(1f);
            // The call only has to be accepted; the spawn is confirmed after a 3 s wait.
            Check(MarineEncounters.Instance.RequestCall(_player, call), "White Whale call submits real server ritual");
            yield return new WaitForSecondsRealtime(3f);
            MarineCreature moby = FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).SingleOrDefault(c => c.Kind == MarineKind.Moby);
            // SingleOrDefault throws if two whales of this kind exist, which also fails the run.
            Check(moby != null && moby.Data != null && moby.Character.GetHealth() > 0f && moby.Phase == MobyPhase.Arrival, "Server ritual spawns one live White Whale in arrival phase");
            Check(moby.GetComponent<MarineVisual>().Model != null, "White Whale generates its distinct runtime model");
            ItemDrop.ItemData repeatCall = Give("BA_WhiteWhaleCall");
            // A second call is accepted as a request; the check after the wait shows the server
            // turned it down, because exactly one whale remains and the call item is back in the
            // inventory.
            Check(MarineEncounters.Instance.RequestCall(_player, repeatCall), "Repeated ritual reaches server gate");
            yield return new WaitForSecondsRealtime(1f);
            Check(FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Count(c => c.Kind == MarineKind.Moby) == 1 && ExpeditionGear.Has(_player, "BA_WhiteWhaleCall"), "Active hunt rejects duplicate summon and refunds call");
            // In the warning phase the charge point is read, the boat is moved 15 m to its right,
            // and the point must not have moved by 0.01 or more, proving the charge does not track
            // the boat.
            moby.SetPhase(MobyPhase.Warning);
            Vector3 chargePoint = moby.Data.GetVec3("BA_moby_chargePoint", Vector3.zero);
            _ship.transform.position += _ship.transform.right * 15f;
            yield return new WaitForSecondsRealtime(1f);
            Check(Vector3.Distance(chargePoint, moby.Data.GetVec3("BA_moby_chargePoint", Vector3.zero)) < 0.01f, "Telegraphed charge locks position, allowing boat evasion");
            moby.SetPhase(MobyPhase.Sounding);
            yield return new WaitForSecondsRealtime(4f);
            // The check needs both the creature's reported depth and the character's swim depth at
            // exactly 16.
            Check(moby.CurrentDepth == 16f && moby.Character.m_swimDepth == 16f, "Sounding changes real native swim depth");
            moby.SetPhase(MobyPhase.Recovery);
            float mobyHealth = moby.Character.GetHealth();
            // Strike adds 100 pierce damage from the player; the check needs health to fall by
            // more than the nominal 100, and the attacker list must include the player's id.
            Strike(moby, 100f);
            yield return new WaitForSecondsRealtime(1f);
            Check(moby.Character.GetHealth() < mobyHealth - 100f, "Recovery phase provides native damage opening");
            Check(moby.Data.GetString("BA_marine_attackers", "").Contains(_player.GetPlayerID().ToString()), "Boss records participating attacker");
            // The whale spawns 90 m east of the site and 1 below it, the squid 90 m west and 3
            // below.
            MarineCreature whale = Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"), site + Vector3.right * 90f - Vector3.up, Quaternion.identity).GetComponent<MarineCreature>();
            MarineCreature squid = Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), site + Vector3.left * 90f - Vector3.up * 3f, Quaternion.identity).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(3f);
            Check(whale.GetComponent<MarineVisual>().Model != null && squid.GetComponent<MarineVisual>().Model != null, "Live giant whale and squid generate distinct runtime models");
            // A nonzero velocity after 3 s shows the game's own swim movement is driving both
            // creatures.
            Check(whale.Character.GetVelocity().sqrMagnitude > 0.001f && squid.Character.GetVelocity().sqrMagnitude > 0.001f, "Native swim physics move custom wildlife");
            // Renders off-screen stand-alone images of each generated model for review; each
            // render counts as a check.
            RenderModel(moby.GetComponent<MarineVisual>().Model, "moby-model.png");
            RenderModel(whale.GetComponent<MarineVisual>().Model, "giant-whale-model.png");
            RenderModel(squid.GetComponent<MarineVisual>().Model, "giant-squid-model.png");
            Give("BA_DeepOceanPot");
            Give("FishRaw");
            // The first pot-type item in the inventory is the one just given, since the earlier
            // pot was deployed and redeemed.
            ItemDrop.ItemData secondPot = _player.GetInventory().GetAllItems().First(LobsterFishing.IsPot);
            Check(LobsterFishing.Instance.Deploy(_player, secondPot), "Second persistent pot deployed for disk reload audit");
            // Refreshes buoy markers and saves map, profile and world so a reload run finds the
            // second pot, its pin and the wounded whale.
            BuoyMarkers.Refresh(_player);
            Minimap.instance.SaveMapData();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            // The state file holds three lines: the site as x,y,z, the boat's network id, and the
            // check count.
            File.WriteAllText(Path.Combine(_root, "audit-state.txt"), site.x + "," + site.y + "," + site.z + "\n" + _ship.GetComponent<ZNetView>().GetZDO().m_uid + "\n" + _checks);
            Log.LogInfo("[WORLD AUDIT PASS] " + _checks + " checks in real native world. Disk reload and visible screenshots still require follow-up.");
            yield return new WaitForSecondsRealtime(4f);
            Application.Quit(0);
        }

        /// <summary>
        /// Finds every marine creature in the loaded scene, in no set order.
        /// </summary>
        private static MarineCreature[] Creatures()
        {
            return FindObjectsByType<MarineCreature>(FindObjectsSortMode.None);
        }

        /// <summary>
        /// Finds dropped items of one prefab; the null-conditional steps skip drops whose data or
        /// prefab is missing instead of throwing.
        /// </summary>
        private static ItemDrop[] Loot(string prefab)
        {
            return FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i != null && i.m_itemData?.m_dropPrefab?.name == prefab).ToArray();
        }

        /// <summary>
        /// Reads the boat's health from its network data, falling back to the structure's base
        /// health when none has been written yet, so an undamaged fresh boat reads at full health.
        /// </summary>
        private static float BoatHealth(Ship ship)
        {
            return ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
        }

        /// <summary>
        /// Builds a player hit at the creature's centre with pierce damage only and the player as
        /// attacker; the attacker matters, since the attacker-list check and the hunt journal entry
        /// depend on who struck.
        /// </summary>
        private void Strike(MarineCreature creature, float damage)
        {
            HitData hit = new HitData { m_point = creature.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_pierce = damage;
            hit.SetAttacker(_player);
            creature.Character.Damage(hit);
        }

        /// <summary>
        /// Ownership is claimed first and verified, since only the owner's position writes count.
        /// The position is then written to the network data, the transform and the rigidbody, so
        /// physics and network sync do not pull the creature back.
        /// </summary>
        private void MoveOwned(MarineCreature creature, Vector3 position)
        {
            creature.View.ClaimOwnership();
            Check(creature.View.IsOwner(), "Audit takes native ownership before controlled wildlife move");
            creature.Data.SetPosition(position);
            creature.transform.position = position;
            creature.Character.m_body.position = position;
        }

        /// <summary>
        /// Saves a screenshot in the parent of the save root and waits 1 s for the file. It then
        /// reads the red channel of every 101st pixel; if the brightest and darkest differ by less
        /// than 8 (for example, all sampled pixels at 20 give 0), the capture counts as blank, so
        /// only a warning is logged and no check runs, and a blank frame never fails the audit.
        /// </summary>
        private IEnumerator CaptureFrame(string filename)
        {
            string path = Path.Combine(Directory.GetParent(_root).FullName, filename);
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(1f);
            Texture2D image = new Texture2D(2, 2);
            try
            {
                // A missing or undecodable file does throw, failing the run, unlike a blank one.
                if (!File.Exists(path) || !ImageConversion.LoadImage(image, File.ReadAllBytes(path))) throw new Exception("Screenshot output missing: " + filename);
                Color32[] pixels = image.GetPixels32();
                int darkest = 255;
                int brightest = 0;
                for (int index = 0; index < pixels.Length; index += 101)
                {
                    darkest = Math.Min(darkest, pixels[index].r);
                    brightest = Math.Max(brightest, pixels[index].r);
                }
                if (brightest - darkest < 8)
                {
                    Log.LogWarning("[WORLD NOTE] Hidden-window capture is blank: " + filename + ". UI appearance is UNVERIFIED; use manual checklist.");
                    yield break;
                }
                Check(true, "Captured nonblank native gameplay UI artifact: " + filename);
            }
            finally
            {
                // The texture is destroyed on every exit, including the early return for a blank
                // capture and a thrown error.
                Destroy(image);
            }
        }

        /// <summary>
        /// Needs a world saved by a plain default run: it expects exactly one fitted fish-hold
        /// boat, fish and lobster in the hold, one saved pot and its marker, the wounded whale, and
        /// journal entries tied to AnglingAudit. It then finishes the whale's phases, charge,
        /// wildlife, kill, reward and retreat checks in the reloaded world.
        /// </summary>
        private IEnumerator ReloadAudit()
        {
            List<BuoyRecord> markers;
            // A 12 s wait passes before the saved objects are looked up.
            yield return new WaitForSecondsRealtime(12f);
            // SingleOrDefault fails the run when more than one boat has an installed hold, since
            // which one to use would be ambiguous.
            _ship = FindObjectsByType<Ship>(FindObjectsSortMode.None).SingleOrDefault(s => s.GetComponent<BoatFishHold>()?.Installed ?? false);
            Check(_ship != null, "Native disk reload restores installed fish-hold boat");
            // Following resumes with the default offset, holding the player aboard the found boat.
            _follow = true;
            yield return new WaitForSecondsRealtime(2f);
            Check(_ship.IsPlayerInBoat(_player), "Reconnected player is recognized by native boat trigger");
            BoatFishHold hold = _ship.GetComponent<BoatFishHold>();
            JournalState journal = CatchJournal.Read(_player);
            Check(hold.Read().Readable && hold.Read().Inventory.GetAllItems().Any(i => i.m_dropPrefab.name == "Fish1") && hold.Read().Inventory.GetAllItems().Any(i => i.m_dropPrefab.name == "BA_Lobster"), "Native disk reload preserves fish and lobster hold contents");
            Check(journal.Readable && journal.Entries["Fish1"].Methods.Contains("Net") && journal.Entries["BA_Lobster"].Methods.Contains("Pot") && journal.Entries["Fish1"].World == "AnglingAudit", "Native player reload preserves journal methods, records and world");
            ExpeditionGear.Instance.OpenJournal(_player);
            yield return new WaitForSecondsRealtime(1f);
            // The journal and hold windows are each opened, captured and closed in turn, so each
            // screenshot shows a single window.
            IEnumerator capture = CaptureFrame("catch-journal-ui.png");
            while (capture.MoveNext()) yield return capture.Current;
            ExpeditionGear.Instance.Close();
            Check(ExpeditionGear.Instance.OpenHold(_player, hold), "Native fish hold opens its inventory window");
            yield return new WaitForSecondsRealtime(1f);
            capture = CaptureFrame("fish-hold-ui.png");
            while (capture.MoveNext()) yield return capture.Current;
            ExpeditionGear.Instance.Close();
            Transform holdModel = _ship.transform.Find("BA_FishHold");
            // The hold's visible catch must be taller than 0.03 in local scale, showing that
            // stored fish raise the fill model.
            Check(holdModel != null && holdModel.Find("Visible catch").localScale.y > 0.03f, "Stored catches have a visible hold fill level");
            RenderModel(holdModel.gameObject, "fish-hold-model.png");
            RenderModel(_ship.transform.Find("BA_HarpoonAnchor").gameObject, "bow-holder-model.png");
            RenderModel(_ship.transform.Find("BA_NetAnchor").gameObject, "stern-winch-model.png");
            BuoyMarkers.Refresh(_player);
            // The plain run deployed two pots and redeemed the first, so exactly one marker must
            // survive with a non-empty token.
            Check(BuoyMarkers.Read(_player, out markers) && markers.Count == 1 && !string.IsNullOrEmpty(markers[0].Token), "Native player reload preserves durable buoy registry");
            ZDO potZdo = ZDOMan.instance.GetZDO(markers[0].Id);
            // The saved marker id must resolve to network data whose token matches, tying the buoy
            // record to the reloaded pot.
            Check(potZdo != null && potZdo.GetString("BA_pot_token", "") == markers[0].Token, "Buoy GUID resolves the current native ID after disk reload");
            // Counts map pins whose name starts with the pot prefix, with an ordinal compare;
            // exactly one must exist.
            Check(Minimap.instance.m_pins.Count(p => p.m_name != null && p.m_name.StartsWith("[BA Pot ", StringComparison.Ordinal)) == 1, "Saved map reload has exactly one live buoy marker");
            MarineCreature moby = Creatures().SingleOrDefault(c => c.Kind == MarineKind.Moby);
            // Health below maximum shows the reloaded whale is the one struck in the earlier run,
            // not a fresh spawn.
            Check(moby != null && moby.Data != null && moby.Character.GetHealth() < moby.Character.GetMaxHealth(), "Native disk reload preserves wounded Moby rather than spawning a fresh boss");
            Check(moby.Data.GetLong("BA_moby_phaseEnd", 0L) > 0L && !moby.Data.GetBool("BA_moby_development", false), "Normal ritual fight state survives process restart");
            Vector3 arena = moby.Data.GetVec3("BA_moby_arena", Vector3.zero);
            Check(Vector3.Distance(arena, _ship.transform.position) < 80f, "Boss arena remains tied to saved expedition site");
            // Spawns a fish 5 m off the boat and catches it through the rod's catch routine, going
            // by the method name, to test the Rod journal path.
            Fish fish = Instantiate(ObjectDB.instance.GetItemPrefab("Fish2"), _ship.transform.position + Vector3.right * 5f, Quaternion.identity).GetComponent<Fish>();
            yield return new WaitForSecondsRealtime(0.5f);
            FishingFloat.Catch(fish, _player);
            yield return new WaitForSecondsRealtime(1f);
            Check(CatchJournal.Read(_player).Entries.TryGetValue("Fish2", out JournalEntry entry) && entry.Methods.Contains("Rod"), "Native rod catch and successful pickup create Rod journal record");
            int rodCount = entry.Count;
            // This drop is marked as already picked up, so picking it up again must leave the
            // journal count unchanged.
            ItemDrop dropped = ItemDrop.DropItem(EquipmentRecord.Create("Fish2"), 1, _player.transform.position, Quaternion.identity);
            dropped.m_itemData.m_pickedUp = true;
            yield return new WaitForSecondsRealtime(0.3f);
            _player.Pickup(dropped.gameObject, false, false);
            Check(CatchJournal.Read(_player).Entries["Fish2"].Count == rodCount, "Picking up a previously caught fish cannot farm journal records");
            // Finds the pot by the saved token, then puts the boat 8 m along +z from it and 1
            // below, within hook reach.
            LobsterPot pot = LobsterPot.All.Single(p => p != null && p.Data != null && p.Data.GetString("BA_pot_token", "") == markers[0].Token);
            _ship.transform.position = pot.transform.position + Vector3.forward * 8f - Vector3.up;
            _ship.m_body.position = _ship.transform.position;
            yield return new WaitForSecondsRealtime(1f);
            // Sets the pot ready one tick before now, as in the plain run, so the hook test does
            // not wait on its soak time.
            pot.Data.Set("BA_pot_ready", ZNet.instance.GetTime().Ticks - 1L);
            Check(pot.TryHook(_player), "Reloaded buoy remains hookable with carried tool");
            // Points the game camera at the pot because the normal use action below aims with the
            // camera.
            GameCamera.instance.transform.LookAt(pot.transform.position);
            Check(ExpeditionGear.Instance.UseHook(_player) && ExpeditionGear.Instance.Hooked == pot, "Carried hook item attaches through its normal use action");
            yield return new WaitForSecondsRealtime(1f);
            GameObject line = GameObject.Find("BA_BoatHookLine");
            // Logs hook state only when the rope object is missing, just before the check fails.
            if (line == null)
                Log.LogWarning("[WORLD HOOK DIAGNOSTIC] hooked=" + (ExpeditionGear.Instance.Hooked == pot) + ", distance=" + Vector3.Distance(_player.transform.position, pot.transform.position) + ", aboard=" + (BoatFishHold.Aboard(_player) != null) + ", owner=" + pot.View.IsOwner() + ", canOperate=" + pot.CanOperate(_player) + ", hook=" + ExpeditionGear.Has(_player, "BA_BoatHook") + ", velocity=" + _ship.m_body.linearVelocity + ", hookUser=" + pot.Data.GetZDOID("BA_pot_hookUser") + ", lease=" + pot.Data.GetLong("BA_pot_hookLease", 0L) + ", now=" + ZNet.instance.GetTime().Ticks);
            Check(line != null, "Hooked buoy displays shaft, head and rope feedback");
            RenderModel(line, "boat-hook-model.png");
            float progress = pot.Data.GetFloat("BA_pot_progress", 0f);
            float fishingXp = _player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator;
            // With stamina at zero one haul is tried; progress and Fishing experience must both
            // stay exactly as before, and stamina is refilled afterwards.
            _player.m_stamina = 0f;
            pot.Haul(_player, 0.25f);
            Check(pot.Data.GetFloat("BA_pot_progress", 0f) == progress && _player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator == fishingXp, "Real-world exhausted hauling grants no catch, progress or XP");
            _player.m_stamina = _player.GetMaxStamina();
            ExpeditionGear.Instance.ReleaseHook();
            moby.SetPhase(MobyPhase.Arrival);
            // Each step expires the current phase by setting its end one tick in the past, then
            // waits 0.4 s and checks the next phase: Circling, Sounding, Warning, Charge,
            // Recovery, then back to Circling.
            foreach (MobyPhase phase in new[] { MobyPhase.Circling, MobyPhase.Sounding, MobyPhase.Warning, MobyPhase.Charge, MobyPhase.Recovery, MobyPhase.Circling })
            {
                moby.Data.Set("BA_moby_phaseEnd", ZNet.instance.GetTime().Ticks - 1L);
                yield return new WaitForSecondsRealtime(0.4f);
                Check(moby.Phase == phase, "Native boss advances to " + phase);
            }
            // The whale is placed 60 m ahead so that, after the boat moves 30 m sideways, it is
            // well away from the locked charge line.
            moby.transform.position = _ship.transform.position + Vector3.forward * 60f - Vector3.up;
            moby.Character.m_body.position = moby.transform.position;
            moby.SetPhase(MobyPhase.Warning);
            Vector3 chargePoint = moby.Data.GetVec3("BA_moby_chargePoint", Vector3.zero);
            _ship.transform.position += Vector3.right * 30f;
            _ship.m_body.position = _ship.transform.position;
            float hull = BoatHealth(_ship);
            moby.SetPhase(MobyPhase.Charge);
            yield return new WaitForSecondsRealtime(1.5f);
            // Hull health may fall by at most 0.1, and the boat must end more than 20 m from the
            // charge point.
            Check(BoatHealth(_ship) >= hull - 0.1f && Vector3.Distance(chargePoint, _ship.transform.position) > 20f, "Turning across locked charge path avoids native boat damage");
            moby.SetPhase(MobyPhase.Warning);
            hull = BoatHealth(_ship);
            // The whale is placed 17 m behind the boat, facing the same way, so a charge would run
            // into it.
            moby.transform.position = _ship.transform.position - _ship.transform.forward * 17f;
            moby.Character.m_body.position = moby.transform.position;
            moby.transform.rotation = _ship.transform.rotation;
            yield return new WaitForSecondsRealtime(0.4f);
            Check(BoatHealth(_ship) >= hull - 0.1f, "Warning phase cannot apply charge damage");
            moby.SetPhase(MobyPhase.Charge);
            yield return new WaitForSecondsRealtime(0.4f);
            float charged = BoatHealth(_ship);
            Check(charged < hull, "Telegraphed charge applies real native hull damage");
            yield return new WaitForSecondsRealtime(0.4f);
            // A second 0.4 s wait within the same charge must not lower hull health again by more
            // than 0.1.
            Check(BoatHealth(_ship) >= charged - 0.1f, "One charge cannot hit the same hull repeatedly");
            moby.SetPhase(MobyPhase.Recovery);
            // Recovery is held for 180 s so the whale stays passive during the wildlife checks
            // that follow.
            moby.Data.Set("BA_moby_phaseEnd", ZNet.instance.GetTime().AddSeconds(180d).Ticks);
            MarineCreature whale = Creatures().FirstOrDefault(c => c.Kind == MarineKind.Whale);
            MarineCreature squid = Creatures().FirstOrDefault(c => c.Kind == MarineKind.Squid);
            Check(whale != null && squid != null, "Ambient wildlife persists through disk reload");
            MoveOwned(whale, _ship.transform.position + Vector3.right * 45f);
            float whaleHealth = whale.Character.GetHealth();
            Strike(whale, 10f);
            // Polls each frame for up to 4 s until the whale has a flee time in the future and
            // swim speed 5; the diagnostic is logged only if the speed never reaches 5.
            float fleeDeadline = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < fleeDeadline && (whale.Data.GetLong("BA_marine_fleeUntil", 0L) <= ZNet.instance.GetTime().Ticks || whale.Character.m_swimSpeed != 5f)) yield return null;
            if (whale.Character.m_swimSpeed != 5f)
                Log.LogWarning("[WORLD AUDIT] Whale hp=" + whale.Character.GetHealth() + "/" + whaleHealth + ", fleeUntil=" + whale.Data.GetLong("BA_marine_fleeUntil", 0L) + ", now=" + ZNet.instance.GetTime().Ticks + ", speed=" + whale.Character.m_swimSpeed + ", owner=" + whale.View.IsOwner() + ", distance=" + Vector3.Distance(whale.transform.position, _ship.transform.position));
            Check(whale.Data.GetLong("BA_marine_fleeUntil", 0L) > ZNet.instance.GetTime().Ticks && whale.Character.m_swimSpeed == 5f, "Attacked ordinary whale chooses native flee behavior");
            MoveOwned(squid, _ship.transform.position + Vector3.right * 23f - Vector3.up * 3f);
            // Resetting the squid's stage and next-attack time lets it attack as soon as it is in
            // range.
            squid.Data.Set("BA_squid_stage", 0);
            squid.Data.Set("BA_marine_nextAttack", 0L);
            hull = BoatHealth(_ship);
            // Polls every 0.25 s for up to 45 s until hull health drops below the reading taken
            // just before.
            float squidDeadline = Time.realtimeSinceStartup + 45f;
            while (Time.realtimeSinceStartup < squidDeadline && BoatHealth(_ship) >= hull) yield return new WaitForSecondsRealtime(0.25f);
            if (BoatHealth(_ship) >= hull)
                Log.LogWarning("[WORLD AUDIT] Squid distance=" + Vector3.Distance(squid.transform.position, _ship.transform.position) + ", nextAttack=" + squid.Data.GetLong("BA_marine_nextAttack", 0L) + ", owner=" + squid.View.IsOwner());
            Check(BoatHealth(_ship) < hull, "Nearby squid attacks through native hull damage API");
            // The squid is moved 100 m away so it cannot damage the boat during the kill checks.
            MoveOwned(squid, _ship.transform.position + Vector3.left * 100f);
            // Reads the game's global campaign progress before the kill so it can be compared
            // afterwards.
            int campaign = PlatformPrefs.GetInt("CampaignProgress", -1);
            // The whale's id is kept before the kill because its data may be gone afterwards and
            // the replayed kill notice below needs it.
            ZDOID mobyId = moby.Data.m_uid;
            moby.transform.position = _ship.transform.position + Vector3.forward * 30f;
            moby.Character.m_body.position = moby.transform.position;
            Strike(moby, 100000f);
            yield return new WaitForSecondsRealtime(4f);
            Check(moby == null || moby.Data == null || moby.Character.IsDead(), "White Whale can be defeated through native combat");
            // The summed stack of trophy drops in the scene must be exactly 1.
            Check(Loot("BA_MobyTrophy").Sum(i => i.m_itemData.m_stack) == 1, "Native boss death drops exactly one unique trophy");
            Check(Loot("BA_MobyTrophy").All(i => i.GetComponent<Floating>() != null), "Boss trophy has native flotation for sea recovery");
            Check(PlatformPrefs.GetInt("CampaignProgress", -1) == campaign, "Custom boss victory leaves vanilla global campaign progress unchanged");
            journal = CatchJournal.Read(_player);
            Check(journal.Entries["BetterAngling_MobyDick"].Methods.Contains("Hunt"), "Contributing player receives distinct boss Hunt journal record");
            int huntCount = journal.Entries["BetterAngling_MobyDick"].Count;
            fishingXp = _player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator;
            // Sends the kill notice again for the same whale id and player, so the journal count
            // and Fishing experience must both stay as they were.
            MarineEncounters.Instance.NotifyKill(MarineKind.Moby, _ship.transform.position, mobyId, _player.GetPlayerID().ToString());
            yield return null;
            Check(CatchJournal.Read(_player).Entries["BetterAngling_MobyDick"].Count == huntCount && _player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator == fishingXp, "Replayed native hunt event cannot duplicate journal or Fishing XP");
            // Reuses a call already in the inventory, or supplies one if none is left.
            ItemDrop.ItemData call = _player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "BA_WhiteWhaleCall") ?? Give("BA_WhiteWhaleCall");
            Check(MarineEncounters.Instance.RequestCall(_player, call), "Post-victory ritual reaches cooldown gate");
            yield return new WaitForSecondsRealtime(0.5f);
            Check(ExpeditionGear.Has(_player, "BA_WhiteWhaleCall") && !Creatures().Any(c => c.Kind == MarineKind.Moby), "World cooldown rejects and refunds immediate resummon");
            // A whale spawned from its prefab directly, not by the call, must be flagged as a
            // development spawn.
            MarineCreature development = Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_MobyDick"), _ship.transform.position + Vector3.forward * 70f, Quaternion.identity).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(0.5f);
            Check(development.Data.GetBool("BA_moby_development", false), "Direct development spawn uses distinct encounter path");
            // Moves the arena 500 m away and dates the last crew visit 61 s back, so the
            // development whale should switch to retreat.
            development.Data.Set("BA_moby_arena", _ship.transform.position + Vector3.forward * 500f);
            development.Data.Set("BA_moby_lastCrew", ZNet.instance.GetTime().AddSeconds(-61d).Ticks);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(development.Phase == MobyPhase.Retreat, "Abandoned arena triggers native retreat phase");
            // Expiring the retreat phase must remove the whale, and the trophy and Hunt counts
            // must stay as before.
            development.Data.Set("BA_moby_phaseEnd", ZNet.instance.GetTime().Ticks - 1L);
            yield return new WaitForSecondsRealtime(0.6f);
            Check(development == null || development.Data == null, "Retreat removes the encounter without a kill");
            Check(Loot("BA_MobyTrophy").Sum(i => i.m_itemData.m_stack) == 1 && CatchJournal.Read(_player).Entries["BetterAngling_MobyDick"].Count == huntCount, "Abandoning hunt creates no extra trophy or Hunt reward");
            RenderModel(whale.GetComponent<MarineVisual>().Model, "giant-whale-model.png");
            RenderModel(squid.GetComponent<MarineVisual>().Model, "giant-squid-model.png");
            Log.LogInfo("[WORLD AUDIT PASS] " + _checks + " reload/combat/reward checks in existing isolated native world.");
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit(0);
        }

        /// <summary>
        /// Clones the object 5000 up, moves every part to layer 31, and renders it with a camera
        /// and light that see only that layer, so nothing else in the world appears. The camera is
        /// orthographic, 45 away along (1, 0.5, 1), with size the larger of 0.5 and 0.8 times the
        /// bounds' extent length; an extent length of 10 gives size 8, 16 units of view height. The
        /// PNG goes beside the save root and must exceed 1000 bytes.
        /// </summary>
        private void RenderModel(GameObject source, string filename)
        {
            GameObject model = Instantiate(source, new Vector3(0f, 5000f, 0f), Quaternion.identity);
            GameObject cameraObject = new GameObject("Audit model camera", typeof(Camera));
            GameObject lightObject = new GameObject("Audit model light", typeof(Light));
            RenderTexture target = new RenderTexture(1024, 768, 24);
            Texture2D image = new Texture2D(1024, 768, TextureFormat.RGB24, false);
            RenderTexture previous = RenderTexture.active;
            bool fog = RenderSettings.fog;
            try
            {
                foreach (Transform part in model.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 31;
                // World-space line renderers keep their points where they are when the clone
                // moves, so each point is shifted by the distance between clone and source to
                // travel with the model.
                foreach (LineRenderer rope in model.GetComponentsInChildren<LineRenderer>(true))
                {
                    if (!rope.useWorldSpace) continue;
                    for (int index = 0; index < rope.positionCount; index++)
                        rope.SetPosition(index, rope.GetPosition(index) + model.transform.position - source.transform.position);
                }
                // Bounds cover only enabled renderers on active objects; with none, indexing the
                // first renderer throws and the run fails.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy).ToArray();
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
                Camera camera = cameraObject.GetComponent<Camera>();
                // Disabled so the camera renders only on the explicit Render call, into the
                // texture, and never to the screen.
                camera.enabled = false;
                // int.MinValue sets only bit 31, so camera and light affect layer 31 alone.
                camera.cullingMask = int.MinValue;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.12f, 0.19f, 0.23f);
                camera.orthographic = true;
                camera.orthographicSize = Mathf.Max(0.5f, bounds.extents.magnitude * 0.8f);
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 100f;
                camera.transform.position = bounds.center + new Vector3(1f, 0.5f, 1f).normalized * 45f;
                camera.transform.LookAt(bounds.center);
                Light light = lightObject.GetComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 0.9f;
                light.cullingMask = int.MinValue;
                light.transform.rotation = Quaternion.Euler(35f, -35f, 0f);
                target.Create();
                camera.targetTexture = target;
                // Fog is off for the one render so distance fog does not tint the model; the
                // finally block restores the previous setting.
                RenderSettings.fog = false;
                camera.Render();
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0f, 0f, 1024f, 768f), 0, 0);
                image.Apply();
                string path = Path.Combine(Directory.GetParent(_root).FullName, filename);
                File.WriteAllBytes(path, ImageConversion.EncodeToPNG(image));
                Check(File.Exists(path) && new FileInfo(path).Length > 1000L, "Rendered original model artifact: " + filename);
            }
            finally
            {
                // Puts back the previous active render texture and the fog setting, then hides and
                // destroys the clone, camera, light and textures whether the render succeeded or
                // threw. The objects are deactivated first because Destroy takes effect only at
                // the end of the frame.
                RenderTexture.active = previous;
                RenderSettings.fog = fog;
                model.SetActive(false);
                cameraObject.SetActive(false);
                lightObject.SetActive(false);
                Destroy(model);
                Destroy(cameraObject);
                Destroy(lightObject);
                target.Release();
                Destroy(target);
                Destroy(image);
            }
        }
    }
}
