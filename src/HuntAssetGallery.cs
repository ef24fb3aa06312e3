/*
 * Builds an inspection gallery around a shore site. Prepare runs as a coroutine: it fixes the sky,
 * waits for the site and shack to load, spawns or reuses tagged persistent exhibits, and builds a
 * relic shelf and water effects. It then branches on command-line switches into checks, still
 * captures, a frame-time benchmark or a swim recording. Once ready is set, Update animates the
 * effects each frame and maps F6 to F10 to station changes and per-station actions, and OnGUI
 * draws the matching help box. Visit moves the flying player to each station's camera point, the
 * check methods throw on the first mismatch, and OnDestroy releases what Prepare built.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using Jotunn.Managers;

namespace BetterAngling;

/// <summary>In-world, frame-by-frame inspection bay for the waterfront shack and the finale.</summary>
public sealed class HuntAssetGallery : MonoBehaviour
{
    /// <summary>
    /// Station titles. Each title's index is the station number tested in Visit, Update and OnGUI,
    /// so reordering this list means reordering those branches too. Index 8, the relic shelf, is
    /// served by Visit's default case.
    /// </summary>
    private static readonly string[] Stations = new[]
    {
        "Ishmael’s shack and workroom", "The Pequod and her mast relics", "The wreck of the Pequod",
        "Queequeg’s carved coffin", "Spirit-Spout and maelstrom", "Moby Dick · profile and flukes",
        "Boarding ropes and the three wounds", "Hunt sounds", "The relic shelf",
        "Moby · turning and breaching from the Pequod",
    };
    /// <summary>
    /// Prefab names that Prepare gives to the player and that the relic shelf cycles through.
    /// relicIndex indexes this array and wraps at its length.
    /// </summary>
    private static readonly string[] Items = new[]
    {"BA_AhabsHarpoon", "BA_PequodDoubloon", "BA_MobyTrophy", "BA_CatchJournal",
        "BA_WhiteWhaleScrimshaw", "BA_WhiteWhaleCall", "BA_WhaleTooth", "BA_SquidInk",
        "BA_BoardingPike"};
    /// <summary>
    /// Offsets in the shore's own frame. Sea turns them into world points, so each exhibit keeps
    /// its place relative to the shore whichever way the shore faces.
    /// </summary>
    private static readonly Vector3 ShipPlace = new(10f, 0f, 12f), WhalePlace = new(-24f, 0f, 38f), WreckPlace = new(23f, 0f, 35f), CoffinPlace = new(22f, 0f, 12f);
    /// <summary>
    /// ZDO string key whose value names an exhibit. ExhibitAt and LocateReview scan every ZDO for
    /// it, so a relaunch in the same world reuses the exhibit instead of spawning a second one.
    /// </summary>
    private const string Exhibit = "BA_hunt_gallery_exhibit";
    private Player sailor;
    private ManualLogSource log;
    private Vector3 shore;
    private Quaternion facing;
    private ZDOID shipId, whaleId, wreckId, coffinId;
    /// <summary>
    /// day is the watch shown on the ship and cycles 1 to 3. station is the current index into
    /// Stations, soundIndex is the next clip PlaySound will use, and scarStep is the wound progress
    /// from 0 to 9 posed on the whale.
    /// </summary>
    private int day = 3, station, soundIndex, scarStep;
    /// <summary>
    /// ready stays false until Prepare has built everything; Update and OnGUI do nothing before
    /// then, and Visit shows no title message. reviewingEnding is true while the finale coroutine
    /// runs. showPequod holds the -pequod-view switch.
    /// </summary>
    private bool ready, reviewingEnding, showPequod;
    /// <summary>
    /// Created on the first visit to station 9 and reused afterwards.
    /// </summary>
    private MobySwimReview swimReview;
    /// <summary>
    /// reverseSwim is flipped by F8 on station 9. recordingSwim stops Update from advancing the
    /// swim, so the recorder can drive the clock itself.
    /// </summary>
    private bool reverseSwim, recordingSwim;
    /// <summary>
    /// Filled by LocateReview and kept, so every later visit to station 9 reuses the same
    /// open-water hull and anchorage.
    /// </summary>
    private Vector3 reviewAnchorage;
    private Quaternion reviewFacing;
    private ZDOID reviewHull;
    private bool reviewLocated;
    private string soundName = "";
    /// <summary>
    /// The whale instance last posed. Update compares it with the current instance and poses again
    /// when the scene returns a different object.
    /// </summary>
    private WhiteWhaleBoss posedWhale;
    /// <summary>
    /// Parent of every object the gallery builds: spout point, eddy, sighting, speaker and shelf.
    /// One SetActive hides them all, and one Destroy in OnDestroy removes them.
    /// </summary>
    private GameObject effects;
    private WhaleSpout spout;
    private HuntVoyageRig voyageRig;
    private AudioSource speaker;
    private SpermWhaleVisual passingWhale;
    private Transform pass;
    private Transform shelf;
    private GameObject relic;
    private int relicIndex;
    private string relicName;
    /// <summary>
    /// Maps a shore-frame offset to the world, then replaces the height with 30 plus the offset's
    /// own y. Example: ShipPlace (10, 0, 12) lands 10 m to the shore's right and 12 m ahead, at
    /// height 30, whatever the shore's own height is.
    /// </summary>
    private Vector3 Sea(Vector3 at)
    {
        // The shore's height is discarded on purpose, so exhibits stand at one fixed height even
        // when the site is on a slope.
        var p = shore + facing * at; p.y = 30f + at.y; return p;
    }
    /// <summary>
    /// Returns the first ZDO already tagged with this exhibit name. Only when none exists does it
    /// instantiate the prefab, mark the new ZDO persistent and tag it. On reuse, the given point
    /// and rotation are ignored.
    /// </summary>
    private ZDO ExhibitAt(string name, string prefab, Vector3 point, Quaternion rotation)
    {
        // This is a linear scan over every object the ZDO manager knows, run once per exhibit.
        var existing = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(o => o.GetString(Exhibit) == name);
        if (existing != null) return existing;
        var zdo = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefab), point, rotation)
            .GetComponent<ZNetView>().GetZDO();
        zdo.Persistent = true; zdo.Set(Exhibit, name); return zdo;
    }
    /// <summary>
    /// Looks the instance up on each read, and returns null while the exhibit's zone is not loaded
    /// or the object lacks the component. Callers must therefore test for null on every use.
    /// </summary>
    private Ship Ship => ZNetScene.instance.FindInstance(shipId)?.GetComponent<Ship>();
    private WhiteWhaleBoss Whale => ZNetScene.instance.FindInstance(whaleId)?.GetComponent<WhiteWhaleBoss>();
    internal IEnumerator Prepare(Player player, ManualLogSource logger)
    {
        sailor = player; log = logger;
        // God mode keeps the staged player from harm, and debug fly lets Visit place the camera
        // point in mid-air.
        sailor.SetGodMode(true); sailor.m_debugFly = true;
        // A fixed noon keeps every gallery capture clear and legible.
        var environment = EnvMan.instance;
        environment.m_debugTimeOfDay = true; environment.m_debugTime = 0.45f;
        environment.m_debugEnv = "Clear"; environment.ForceInstantEnvironmentSwitch();

        // Each wait below has its own real-time deadline and throws TimeoutException when it runs
        // out, so a load that never finishes ends the coroutine instead of hanging it.
        var deadline = Time.realtimeSinceStartup + 130f;
        // Needs both the site's position and rotation and the quest record, since Sea depends on
        // shore and facing and the shelf later uses the record's instance.
        while (!IshmaelQuest.Site(out shore, out facing) || IshmaelQuest.Record == null)
        { if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Locating Ishmael’s gallery shore"); yield return null; }
        // A check without the ship stops at the dockside; every other check waits for its own exhibit.
        Visit(0);
        deadline = Time.realtimeSinceStartup + 70f;
        // Waits until the shore's zone is loaded and some shack reports a resident, before any
        // exhibit is spawned next to it.
        while (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(shore)) ||
               !UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Any(s => s.Resident != null))
        { if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Loading Ishmael’s workroom"); yield return null; }
        var shipZdo = ExhibitAt("Pequod", "BA_Pequod", Sea(ShipPlace), facing);
        // A flag written onto the ship's ZDO before its ID is kept; the same flag is set on the
        // open-water review hull in LocateReview.
        shipZdo.Set("eh_courseBound", true);
        shipId = shipZdo.m_uid;
        var wrecked = ExhibitAt("Wreck", "BA_PequodWreck", Sea(WreckPlace), facing);
        wreckId = wrecked.m_uid;
        // Command-line switches pick which exhibits the later wait requires and which captures
        // run: -wreck-view, -pequod-view and -eternal-gallery-check, the last one running every
        // check.
        var wreckWatch = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-wreck-view");
        showPequod = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-pequod-view");
        var idle = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-eternal-gallery-check");
        // Moving the player to the wreck or the ship here keeps them beside it during the wait
        // below, which needs that instance to appear.
        if (wreckWatch) Visit(2);
        else if (showPequod) Visit(1);
        var coffinZdo = ExhibitAt("Coffin", "BA_QueequegCoffin", Sea(CoffinPlace), facing);
        coffinId = coffinZdo.m_uid;
        // Placed 1 m lower than WhalePlace (height 29) and turned 90 degrees about the vertical
        // from the shore's facing.
        var whaleZdo = ExhibitAt("Moby", "BetterAngling_MobyDick", Sea(WhalePlace + Vector3.down), facing
            * Quaternion.Euler(0f, 90f, 0f));
        whaleZdo.Set("ww_auditHold", true);
        whaleId = whaleZdo.m_uid;
        deadline = Time.realtimeSinceStartup + 45f;
        // && binds tighter than ||, so this waits while any selected requirement is unmet. Wreck
        // view or the full check needs the wreck's relic child; Pequod view or the full check
        // needs the ship instance; the full check also needs the whale's boarding part and a mesh
        // on the coffin.
        while ((wreckWatch || idle) && ZNetScene.instance.FindInstance(wreckId)?.transform.Find("BA_Relic_pequod-wreck") == null ||
               (showPequod || idle) && Ship == null || idle && (Whale?.Boarding == null ||
               ZNetScene.instance.FindInstance(coffinId)?.GetComponentInChildren<MeshFilter>() == null))
        { if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Loading the selected waterfront exhibit"); yield return null; }
        // Does nothing if the whale's boarding part has not loaded yet; Update retries every
        // frame.
        PoseWhale();
        var coffinForge = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-coffin-forge");
        // The coffin-forge run hands out only the catch journal, and every other run hands out all
        // nine relics. Items already held are skipped so repeated runs don't stack duplicates, and
        // a full inventory throws.
        foreach (var item in coffinForge ? new[] { "BA_CatchJournal" } : Items)
            if (!sailor.GetInventory().GetAllItems().Any(i => i.m_dropPrefab?.name == item) &&
                !sailor.GetInventory().AddItem(EquipmentRecord.Create(item)))
                throw new InvalidOperationException($"No exhibit inventory slot for {item}");
        // These are authored copies of earned objects for confirmation only; ordinary play cannot unlock them early.
        if (!coffinForge) HuntJournalBook.Remember(sailor, new()
        {
            World = ZNet.instance.GetWorldUID(), Clue = HuntClue.Harpoon, BoundCourse = true,
            FurthestWatch = 3, FinishedHunt = true,
        });

        // Everything from here to the shelf is parented under effects, so Update can hide it
        // during the finale and OnDestroy can remove it in one call.
        effects = new GameObject("Hunt gallery water effects");
        var spoutPoint = new GameObject("Spirit-Spout"); spoutPoint.transform.SetParent(effects.transform);
        spoutPoint.transform.position = Sea(new(7f, 0f, 47f));
        spout = new WhaleSpout(spoutPoint.transform, true);
        // A maelstrom of size 12 about 65 m out, held at full intensity for the whole session.
        var eddy = MaelstromVisual.Create(Sea(new(25f, 0.5f, 65f)), 12f, false);
        eddy.transform.SetParent(effects.transform); eddy.SetIntensity(1f);
        pass = new GameObject("Voyage sighting").transform;
        pass.SetParent(effects.transform, false);
        passingWhale = SpermWhaleVisual.CreateSighting(pass);
        // Runs before ready is set, because Update moves the sighting around this centre. It
        // throws if no clear water is found, and that aborts Prepare.
        sightingCenter = FindSightingCenter();
        speaker = effects.AddComponent<AudioSource>();
        speaker.playOnAwake = false;
        // A spatial blend of 0 plays clips as flat 2D sound, so each sound is heard at the same
        // volume wherever the camera stands.
        speaker.spatialBlend = 0f;
        // Routes the speaker through the SFX mixer group when the audio manager exists. If no
        // group matches, FirstOrDefault leaves the output unassigned.
        if (AudioMan.instance != null) speaker.outputAudioMixerGroup =
            AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();

        // The captures need a relic in one repeatable pose.
        var pier = ZNetScene.instance.FindInstance(IshmaelQuest.Record.m_uid).transform;
        // The shelf sits at a fixed point in the pier's local frame and turns with the pier. Wood,
        // the lamp and ShowRelic all place their parts in the shelf's local coordinates.
        shelf = new GameObject("Hunt relic shelf").transform;
        shelf.SetParent(effects.transform);
        shelf.SetPositionAndRotation(pier.TransformPoint(5.57f, 1.57f, -5.65f), pier.rotation);
        // The shelf borrows the gangway plank's shared material, so the stage matches the pier's
        // wood without creating a new material.
        var shelfWood = pier.Find("Shore gangway plank").GetComponent<Renderer>().sharedMaterial;
        // A dockside exhibit needs a clean stage: a broad top and two standing pier piles.
        Wood("Dockside exhibit table", Vector3.down * 0.065f, new(1.02f, 0.13f, 2.16f));
        // Two 6 m piles centred 3.1 m below the shelf, 0.82 m either side of centre along the
        // table's long axis.
        foreach (var step in new[] { -0.82f, 0.82f })
            Wood("Exhibit piling", new Vector3(0f, -3.1f, step), new(0.2f, 6f, 0.2f));
        Wood("Lamp post", new Vector3(0.56f, 0.25f, 0f), new(0.12f, 0.84f, 0.12f));
        Wood("Lamp bracket", new Vector3(0.56f, 0.7f, 0f), new(0.37f, 0.07f, 0.37f));
        // Copies only the lamp prefab's BA_ItemArt child, not the whole item. Single throws unless
        // exactly one such child exists.
        var lamp = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BA_BlubberLamp")
            .GetComponentsInChildren<Transform>(true).Single(t => t.name == "BA_ItemArt").gameObject, shelf);
        lamp.transform.localScale = Vector3.one * 0.7f; lamp.transform.localPosition = new(0.56f, 0.82f, 0f);
        var lampLight = new GameObject("Exhibit lamplight").AddComponent<Light>();
        lampLight.transform.SetParent(lamp.transform, false); lampLight.transform.localPosition = Vector3.up * 0.24f;
        lampLight.color = new(1f, 0.84f, 0.66f); lampLight.intensity = 2.1f; lampLight.range = 3.4f;
        // Shows Items[0] first, since relicIndex starts at zero.
        ShowRelic();

        // Set only after the shelf, effects and speaker exist, because Update and OnGUI use them
        // without null checks.
        ready = true;
        // Runs the full check pass synchronously here. A failure throws out of Prepare before the
        // later captures or the save.
        if (idle) CheckExhibits();
        // The Pequod direct-inspection passes use the normal day loop; do not also stage the finale sighting.
        if (showPequod)
        {
            // Starts the watch cycle at 1 for the ship views; F8 then steps it 1, 2, 3, 1.
            day = 1;
            // Keep this audit seed outside daily respawning: the real station contributes only the customized hull.
            if (!shipZdo.GetBool("BA_pequod_workbench"))
            {
                var bag = sailor.GetInventory();
                if (!bag.GetAllItems().Any(i => i.m_dropPrefab?.name == "Hammer"))
                    bag.AddItem(EquipmentRecord.Create("Hammer"));
                var lumber = EquipmentRecord.Create("Wood");
                // Tops the wood up to ten. Example: with 4 already carried, a stack of 6 is added;
                // with 10 or more the stack is zero or negative, and the next line skips it.
                lumber.m_stack = 10 - bag.CountItems(lumber.m_shared.m_name);
                if (lumber.m_stack > 0) bag.AddItem(lumber);
            }
        }
        // Picks the starting station by priority: coffin forge gives 3, -moby-swim-view gives 9,
        // wreck view gives 2, Pequod view gives 1, and otherwise 0.
        Visit(coffinForge ? 3 : System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-moby-swim-view") ? 9 : wreckWatch ? 2 : showPequod ? 1 : 0);
        // This authored iteration exists only when its command-line check is present, so normal play still
        // receives a legitimate harpoon through the fishing interaction and may reforge it.
        if (coffinForge)
        {
            // Steps the sub-coroutine by hand and passes along each yielded value, so its waits
            // run inside this coroutine.
            var forge = CoffinForgeGallery.Prepare(sailor, coffinId, shelfWood, log);
            while (forge.MoveNext()) yield return forge.Current;
        }
        // This is an authored review space: providing its payment and wood cannot ever spend a starter's.
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-ishmael-build"))
        {
            // PrepareShackBuilder throws if the hammer cannot be equipped or free building does
            // not start.
            var builder = PrepareShackBuilder();
            while (builder.MoveNext()) yield return builder.Current;
        }
        // Saves the player profile and the world, so the tagged exhibits and granted items persist
        // for the next launch.
        HuntProfileSavePatch.Save(); ZNet.instance.Save(true, false, false);
        log.LogInfo($"[HUNT GALLERY READY] Waterfront exhibits and sound station. World {ZNet.instance.GetWorldUID()}");
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-moby-swim-benchmark"))
        {
            Visit(9);
            // Output files go to the parent folder of the legacy save-data path; the wound and
            // porch captures use the same folder.
            var folder = Directory.GetParent(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)).FullName;
            // BenchmarkReview ends in Application.Quit, so no further switches are handled on this
            // run.
            var benchmark = BenchmarkReview(folder);
            while (benchmark.MoveNext()) yield return benchmark.Current;
            Application.Quit();
            yield break;
        }
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-moby-swim-capture"))
        {
            // Setting recordingSwim first stops Update from advancing the swim clock while the
            // recorder owns it.
            Visit(9); recordingSwim = true;
            yield return new WaitForSecondsRealtime(2f);
            var folder = Directory.GetParent(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)).FullName;
            var hull = ZNetScene.instance.FindInstance(reviewHull);
            deadline = Time.realtimeSinceStartup + 60f;
            // Polls each frame for up to 60 seconds of real time for the review hull's instance;
            // the recorder needs its transform.
            while (hull == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                hull = ZNetScene.instance.FindInstance(reviewHull);
            }
            if (hull == null) throw new TimeoutException("Review Pequod failed to load");
            var recording = swimReview.Record(folder, hull.transform);
            while (recording.MoveNext()) yield return recording.Current;
            Application.Quit();
            yield break;
        }
        // For the ship and wreck views, waits two real seconds and then for the end of a frame, so
        // the view has settled and rendered before capturing.
        if (showPequod || wreckWatch) { yield return new WaitForSecondsRealtime(2f); yield return new WaitForEndOfFrame(); var folder = Directory.GetParent(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)).FullName;
            // Hides only the player renderers that are enabled now, and the finally block turns
            // back on exactly those, even when the capture throws.
            if (wreckWatch) { var wreckTransform = ZNetScene.instance.FindInstance(wreckId).transform; var renderers =
                sailor.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
                try { foreach (var visual in renderers) visual.enabled = false; using var capture = new SquidCapture(folder);
                    // The camera point is fixed in the wreck's own frame, and the view vector is
                    // rotated with it, so the framing follows the wreck's placement.
                    capture.Still("Pequod-wreck-in-world.png", wreckTransform.TransformPoint(0f, 2.7f, 0.6f),
                        wreckTransform.rotation * new Vector3(-18.5f, 4.6f, -4.5f));
                } finally { foreach (var visual in renderers) visual.enabled = true; } }
            else
            {
                // The first shot is a plain screenshot from the current station; the next two
                // stills are framed from points in the hull's frame at bow and transom.
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "Pequod-in-world.png")); // hull, mast relics and the shack
                var hullRoot = Ship.transform;
                using var capture = new SquidCapture(folder);
                capture.Still("Pequod-bow-in-world.png", hullRoot.TransformPoint(0f, 1.9f, 9.75f),
                    hullRoot.TransformDirection(-7.6f, 3.5f, 3.4f));
                capture.Still("Pequod-transom-in-world.png", hullRoot.TransformPoint(0f, 0.95f, -8.38f),
                    hullRoot.TransformDirection(0.85f, 3.4f, -4.5f));
            }
        }

        // Adds a textured cube to the shelf in local coordinates. Its collider is destroyed, so
        // the stage is visual only and never blocks the player.
        void Wood(string name, Vector3 center, Vector3 size)
        {
            var brace = GameObject.CreatePrimitive(PrimitiveType.Cube);
            brace.name = name; brace.transform.SetParent(shelf, false);
            brace.transform.localPosition = center; brace.transform.localScale = size;
            UnityEngine.Object.Destroy(brace.GetComponent<Collider>());
            brace.GetComponent<Renderer>().sharedMaterial = shelfWood;
        }
    }
    /// <summary>
    /// Makes sure a hammer exists, repairs it to full durability and turns on free placement. It
    /// then walks the player again, retrying the equip every frame for up to 12 seconds, and
    /// finally checks that no-cost mode and place mode are both active.
    /// </summary>
    private IEnumerator PrepareShackBuilder()
    {
        var bag = sailor.GetInventory();
        var tool = bag.GetAllItems().FirstOrDefault(item => item.m_dropPrefab?.name == "Hammer");
        if (tool == null)
        {
            var created = EquipmentRecord.Create("Hammer");
            if (!bag.AddItem(created)) throw new InvalidOperationException("No free inventory slot for the builder's hammer.");
            // Picks up the hammer by its shared name after AddItem.
            tool = bag.GetItem(created.m_shared.m_name);
        }
        tool.m_durability = tool.GetMaxDurability();
        sailor.SetNoPlacementCost(true);
        // Turns fly off so the player is on foot while building.
        sailor.m_debugFly = false;
        var deadline = Time.realtimeSinceStartup + 12f;
        while (!sailor.IsItemEquiped(tool))
        {
            if (Time.realtimeSinceStartup >= deadline) throw new TimeoutException("Equipping the gallery hammer.");
            sailor.EquipItem(tool, false);
            yield return null;
        }
        // Throws when either condition fails, rather than logging the ready line, so the builder
        // setup does not continue without free building.
        if (!sailor.NoCostCheat() || !sailor.InPlaceMode())
            throw new InvalidOperationException("The gallery hammer did not enter free building mode.");
        log.LogInfo($"[ISHMAEL BUILDER READY] Hammer equipped and free building active. Player {sailor.transform.position}, porch {shore + facing * new Vector3(0, 1.2f, 5.2f)}");
    }
    /// <summary>
    /// Poses the whale only when its boarding part is loaded. It holds the whale kinematic in the
    /// boarding move and writes the current wound step onto all three scars. The boarding round
    /// follows scarStep / 3, capped at 2: steps 0–2 give 0, steps 3–5 give 1, and steps 6–9 give 2.
    /// </summary>
    private void PoseWhale()
    {
        var whale = Whale;
        if (whale?.Boarding == null) return;
        posedWhale = whale;
        whale.AuditHold = true;
        whale.Character.m_body.isKinematic = true;
        whale.SetMove(WhiteWhaleMove.Boarding);
        whale.Data.Set("ww_boardRound", Mathf.Min(2, scarStep / 3));
        for (var scar = 0; scar < 3; scar++) whale.Data.Set("ww_scar" + scar, scarStep);
        whale.Boarding.ShowDisplayMarks();
        // Shows full hunt scars on the whale rig; the null-conditional calls skip this when the
        // visual or its rig is absent.
        whale.GetComponent<MarineVisual>()?.WhaleRig?.ShowHuntScars(4);
    }
    /// <summary>
    /// Samples frame times in two passes, at targets of 60 and then 10 frames per second. Each pass
    /// revisits station 9, settles for two seconds, then logs one CSV row per frame for eight
    /// seconds. vSync is forced off, since Unity ignores targetFrameRate while vSyncCount is above
    /// zero. The finally block puts back both settings even if the coroutine is stopped or throws.
    /// </summary>
    private IEnumerator BenchmarkReview(string folder)
    {
        // Restarting with a fresh log would erase the exact full-load state this review is judging.
        var readings = new StringBuilder("target_hz,frame_ms\n");
        var originalTarget = Application.targetFrameRate;
        var originalSync = QualitySettings.vSyncCount;
        try
        {
            QualitySettings.vSyncCount = 0;
            foreach (var target in new[] { 60, 10 })
            {
                Application.targetFrameRate = target;
                Visit(9);
                yield return new WaitForSecondsRealtime(2f);
                var end = Time.realtimeSinceStartup + 8f;
                var watch = Stopwatch.StartNew();
                while (Time.realtimeSinceStartup < end)
                {
                    // Keeps the view locked on the moving whale, so every sampled frame renders
                    // the same subject.
                    sailor.SetLookDir((swimReview.Focus - sailor.GetEyePoint()).normalized);
                    yield return null;
                    // Timing brackets one whole game loop, from one resume of the coroutine to the
                    // next; it is restarted straight after each reading.
                    var frame = watch.Elapsed.TotalMilliseconds; watch.Restart();
                    readings.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0},{1:F3}\n", target, frame);
                }
            }
            File.WriteAllText(Path.Combine(folder, "game-frame-times.csv"), readings.ToString());
            log.LogInfo("[MOBY FRAME TIME PASS] Sampled the full game loop on the Pequod at both target rates.");
        }
        finally { Application.targetFrameRate = originalTarget; QualitySettings.vSyncCount = originalSync; }
    }
    /// <summary>
    /// Reuses a hull already tagged "Open water Pequod" when one exists. Otherwise it faces from
    /// the shore toward the sighting centre, flattened onto the ground plane, and searches rings
    /// 140 to 1600 m out in 80 m steps with five sideways offsets each. It spawns the hull at the
    /// first point the swim review reports as clear water.
    /// </summary>
    private void LocateReview()
    {
        var existing = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetString(Exhibit) == "Open water Pequod");
        if (existing != null) { reviewAnchorage = existing.GetPosition(); reviewFacing = existing.GetRotation(); reviewHull = existing.m_uid; reviewLocated = true; return; }
        // Vector3.ProjectOnPlane drops the height difference, so the review hull stays level.
        reviewFacing = Quaternion.LookRotation(Vector3.ProjectOnPlane(sightingCenter - shore, Vector3.up));
        for (var distance = 140; distance <= 1600; distance += 80)
            foreach (var sideways in new[] { 0, -90, 90, -180, 180 })
            {
                var point = sightingCenter + reviewFacing * new Vector3(sideways, 0f, distance);
                // Height is fixed at 30, the same height Sea gives the shore exhibits.
                point.y = 30f;
                if (!swimReview.ClearWater(point, reviewFacing)) continue;
                var zdo = ExhibitAt("Open water Pequod", "BA_Pequod", point, reviewFacing);
                zdo.Set("eh_courseBound", true);
                reviewHull = zdo.m_uid;
                reviewAnchorage = point;
                reviewLocated = true;
                return;
            }
        throw new InvalidOperationException("No open water for the complete swimming review");
    }
    private void Update()
    {
        // Runs only after Prepare is done and while this gallery's player is the local player and
        // a scene exists.
        if (!ready || sailor == null || Player.m_localPlayer != sailor || ZNetScene.instance == null) return;
        // The finale is shown unless the gallery's own ending preview is running or the hunt
        // reports itself protected. Everything below that depends on it stops while the finale is
        // hidden.
        var finale = !reviewingEnding && !EternalHunt.Instance.Protected;
        effects.SetActive(finale);
        // The gallery canvas appears only on station 1 while the ship is fully stopped.
        if (showPequod && Ship != null) Ship.GetComponent<PequodVisual>().ShowGalleryCanvas =
            finale && station == 1 && Ship.m_speed == Ship.Speed.Stop;
        if (!finale) return;
        var ship = this.Ship;
        if (ship != null)
        {
            // The voyage rig is created once, the first time a ship is present, and then shown for
            // the current watch on each frame.
            if (voyageRig == null) voyageRig = HuntVoyageRig.Create(ship);
            voyageRig.Show(day, Time.time);
        }
        // The ship-owned reconcile deliberately restores only its idle body. Re-own the authored boarding
        // pose after every such reconcile instead of fighting it in a second Update.
        if (Whale?.Boarding != null && Whale != posedWhale) PoseWhale();

        var t = Time.time;
        // The spout repeats on an eight-second loop of game time.
        spout.Animate(t % 8f, true, Vector3.zero);
        // The passing whale is hidden on the swim station, so the two whales never share a frame
        // there.
        pass.gameObject.SetActive(station != 9);
        if (station == 9)
        {
            // Recording owns a fixed clock. The viewer’s clock resumes automatically after it finishes.
            if (!recordingSwim) swimReview?.Advance(Time.deltaTime);
        }
        else MoveSighting(t, Time.deltaTime);
        // Keys are ignored while a menu, the console, a text prompt or chat has focus, so typing
        // never changes station.
        if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance?.HasFocus() ?? false)) return;

        // Visit wraps the index, so F6 from station 0 goes to 9 and F7 from 9 goes back to 0.
        if (Input.GetKeyDown(KeyCode.F6)) Visit(station - 1);
        if (Input.GetKeyDown(KeyCode.F7)) Visit(station + 1);
        if (Input.GetKeyDown(KeyCode.F8))
        {
            if (station == 1) day = day % 3 + 1;
            // Each press adds one wound step, wrapping from 9 back to 0, and poses the whale again
            // straight away.
            if (station == 6) { scarStep = (scarStep + 1) % 10; PoseWhale(); }
            if (station == 7) PlaySound();
            // Flipping the direction and revisiting restarts the swim from the anchorage with the
            // new turn.
            if (station == 9) { reverseSwim = !reverseSwim; Visit(9); }
            if (station == 8) { relicIndex = (relicIndex + 1) % Items.Length; ShowRelic(); }
        }
        if (Input.GetKeyDown(KeyCode.F9)) sailor.m_debugFly = !sailor.m_debugFly;
        // StartCoroutine does not check whether a preview is already running.
        if (Input.GetKeyDown(KeyCode.F10) && ship != null) StartCoroutine(Ending(ship));
    }
    /// <summary>
    /// Holds reviewingEnding true while the encounter preview runs, which hides the effects in
    /// Update and the help box in OnGUI. It then waits until the hunt has no pending recovery. The
    /// flag is cleared in finally even when the preview throws, but the return to station 0 happens
    /// only after a normal finish.
    /// </summary>
    private IEnumerator Ending(Ship ship)
    {
        reviewingEnding = true;
        try
        {
            var preview = HuntStoryPlaytest.PreviewEncounter(sailor, ship, log,
                Sea(new Vector3(0f, 0f, 70f)), false);
            while (preview.MoveNext()) yield return preview.Current;
            // Let Preview’s ordinary expedition overlay settle before the gallery selects its stand alone.
            while (EternalHunt.Instance.Recovery != null) yield return null;
        }
        finally { reviewingEnding = false; }
        Visit(0);
    }
    /// <summary>
    /// Wraps the index into range, tells the swim review whether station 9 is active, works out a
    /// camera point and a focus point for the station, then moves the player to the camera point.
    /// The body is turned by the flattened view direction, while the look direction keeps the full
    /// pitch.
    /// </summary>
    private void Visit(int index)
    {
        // Adding the length first keeps the index positive: -1 becomes 9, and 10 becomes 0.
        station = (index + Stations.Length) % Stations.Length;
        swimReview?.Show(station == 9);
        Vector3 camera, focus;
        switch (station)
        {
            case 0: camera = shore + facing * new Vector3(0f, 1.2f, 5.2f); focus = shore + Vector3.up * 1.8f; break;
            case 1:
            {
                var hull = Ship;
                var shipZdo = ZDOMan.instance.GetZDO(shipId);
                // Falls back to the ZDO's stored pose, and then to the configured place, so the
                // station still has a camera point while the hull is not loaded.
                var place = shipZdo?.GetPosition() ?? Sea(ShipPlace);
                var orientation = shipZdo?.GetRotation() ?? facing;
                camera = hull != null ? hull.transform.TransformPoint(new Vector3(0f, 2.4f, -4f)) :
                    place + orientation * new Vector3(0f, 2.4f, -4f);
                focus = hull != null ? hull.transform.TransformPoint(PequodShipArt.CoinPoint) : place;
                if (showPequod && hull != null)
                {
                    // Stand off the Pequod, facing with the authored sun down her length.
                    var sun = hull.transform.InverseTransformDirection(-EnvMan.instance.m_dirLight.transform.forward);
                    camera = hull.transform.TransformPoint(
                        17f * Mathf.Sign(sun.x), 6f, 12f * Mathf.Sign(sun.z));
                    focus = hull.transform.TransformPoint(0f, 4f, 0f);
                }
                break;
            }
            case 2: var wreckZdo = ZDOMan.instance.GetZDO(wreckId);
                focus = (wreckZdo?.GetPosition() ?? Sea(WreckPlace)) + Vector3.up * 2f;
                camera = focus + (wreckZdo?.GetRotation() ?? facing) * new Vector3(-18.0f, 3.2f, -5.5f); break;
            case 3: focus = ZDOMan.instance.GetZDO(coffinId)?.GetPosition() ?? Sea(CoffinPlace);
                camera = focus + facing * new Vector3(2f, 2f, -3f); break;
            case 4: focus = Sea(new Vector3(11f, 2f, 52f)); camera = Sea(new Vector3(8f, 5f, 33f)); break;
            case 5:
            {
                focus = ZDOMan.instance.GetZDO(whaleId)?.GetPosition() ?? Sea(WhalePlace);
                camera = focus + facing * new Vector3(6f, 9f, -30f); break;
            }
            case 6:
            {
                // Posing first makes the wound points valid. The camera stands just off the first
                // wound, 0.4 m along the whale's up, looking at the second; without a boarding
                // part it looks down on the whale from 10 m.
                PoseWhale();
                if (Whale?.Boarding != null)
                {
                    focus = Whale.Boarding.WoundWorld(1);
                    var side = Whale.Boarding.WoundWorld(0);
                    camera = side + Whale.transform.up * 0.4f;
                }
                else { focus = ZDOMan.instance.GetZDO(whaleId)?.GetPosition() ?? Sea(WhalePlace); camera = focus + Vector3.up * 10f; }
                break;
            }
            case 7: camera = shore + facing * new Vector3(3.8f, 1.2f, 3.2f); focus = Sea(ShipPlace); break;
            case 9:
                // Built on the first visit and parented under effects. LocateReview runs once, and
                // later visits reuse the hull and anchorage it found.
                if (swimReview == null) swimReview = new MobySwimReview(effects.transform);
                if (!reviewLocated) LocateReview();
                var anchorHull = ZNetScene.instance.FindInstance(reviewHull);
                camera = anchorHull != null ? anchorHull.transform.TransformPoint(0f, 2.2f, 5.2f) :
                    reviewAnchorage + reviewFacing * new Vector3(0f, 2.2f, 5.2f);
                // Each visit restarts the swim 5.2 m ahead of the anchorage, turning in the
                // current reverseSwim direction.
                swimReview.Start(reviewAnchorage + reviewFacing * Vector3.forward * 5.2f, reviewFacing, reverseSwim);
                focus = swimReview.Focus; break;
            default:
                focus = shelf.TransformPoint(0f, 0.18f, 0f);
                camera = shelf.TransformPoint(-1.65f, 0.72f, 0.55f); break;
        }
        // Fly is turned on on every visit, so the camera point is held even over water or in the
        // air.
        sailor.m_debugFly = true;
        MobySession.MovePlayer(sailor, camera, Quaternion.LookRotation(Vector3.ProjectOnPlane(focus - camera, Vector3.up)));
        sailor.SetLookDir((focus - camera).normalized);
        if (ready) sailor.Message(MessageHud.MessageType.Center, Stations[station]);
    }
    /// <summary>Local staging only: the authored sighting keeps Moby’s native swim cycle at its own pace.</summary>
    private void SightingPose(float time, out Vector3 offset, out Quaternion rotation)
    {
        // Moves the whale around an ellipse 20 m across and 9 m deep, bobbing 1.5 m about a point
        // 2 m below the centre. At 0.12 radians per second one lap takes about 52.4 seconds. The
        // rotation faces along the path's tangent, the derivative of the offset.
        var angle = time * 0.12f;
        offset = facing * new Vector3(20f * Mathf.Sin(angle), -2f + 1.5f * Mathf.Cos(angle), 9f * Mathf.Cos(angle));
        // Construct rather than round-trip: LookRotation’s forward magnitude normalizes to ~0.9999998.
        rotation = facing * Quaternion.LookRotation(new(20f * Mathf.Cos(angle), 0f, -9f * Mathf.Sin(angle)));
    }
    /// <summary>
    /// Set once in Prepare and never changed.
    /// </summary>
    private Vector3 sightingCenter;
    /// <summary>
    /// First tries points 80 to 560 m ahead in 24 m steps, with six sideways offsets biased toward
    /// the near channel. It then tries rings 100 to 1350 m out in 50 m steps every 30 degrees, and
    /// throws if none is clear. The ring directions go through Sea, so they too are turned by the
    /// shore's facing.
    /// </summary>
    private Vector3 FindSightingCenter()
    {
        // Prefer the shore-side channel because it is open, but search the whole viewer’s horizon for a courseable circuit.
        for (var distance = 80; distance <= 560; distance += 24)
            foreach (var sideways in new[] { 18, -20, 55, -55, 90, -90 })
            {
                var center = Sea(new Vector3(sideways, 0f, distance));
                if (SightingClear(center)) return center;
            }
        for (var distance = 100; distance <= 1350; distance += 50)
            for (var angle = 0; angle < 360; angle += 30)
            {
                var center = Sea(Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance);
                if (SightingClear(center)) return center;
            }
        throw new InvalidOperationException("No clear water for the gallery whale’s circuit");
    }
    /// <summary>
    /// The time step 2π / 3.84 gives an angle step of 2π / 32, since 3.84 / 0.12 = 32, so the 32
    /// frames cover one full lap evenly. At each frame it tests a grid 44 m long by 12 m wide
    /// around the whale's pose, 36 points, 1152 per centre in all. Any point with terrain at height
    /// 18 or more rejects the centre.
    /// </summary>
    private bool SightingClear(Vector3 center)
    {
        for (var frame = 0; frame < 32; frame++)
        {
            SightingPose(frame * 2f * Mathf.PI / 3.84f, out var offset, out var rotation);
            for (var along = -24; along <= 20; along += 4)
                for (var across = -6; across <= 6; across += 6)
                    if (WorldGenerator.instance.GetHeight(center + offset + rotation * new Vector3(across, 0f, along)) >= 18f) return false;
        }
        return true;
    }
    private void MoveSighting(float time, float dt)
    {
        SightingPose(time, out var offset, out var rotation);
        pass.SetPositionAndRotation(sightingCenter + offset, rotation);
        // The swim animation is driven from the same time as the pose, so its cycle stays in step
        // with the route.
        passingWhale.Animate(time, dt, WhaleAttack.Ram, -10, 4f, .3f, 0, -10, -10, time % 8f);
    }
    /// <summary>
    /// Runs the shore and porch checks, and the wound checks only when -wound-gallery-check is
    /// given. It then checks the sighting route, cycles every relic, and visits every station in
    /// turn, so any failure throws out of Prepare.
    /// </summary>
    private void CheckExhibits()
    {
        CheckShore();
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-wound-gallery-check"))
            CheckWoundArt();
        // A course-length swim crosses the 100 ms/frame test boundary. The placed proxy keeps its native swim pose.
        var path = new[] { 1 / 120f, 1 / 60f, 1 / 30f, .1f }; var traveled = 0f;
        while (traveled < 54f) foreach (var step in path)
        {
            traveled += step; SightingPose(traveled, out var offset, out var rotation);
            MoveSighting(traveled, step);
            if (Vector3.Distance(passingWhale.Root.position, sightingCenter + offset) > .02f ||
                Vector3.Angle(passingWhale.Root.forward, rotation * Vector3.forward) > 1f)
                throw new InvalidOperationException("Sighting animation displaced Moby from the authored route");
        }
        // Showing each relic in turn runs the bounds fit on every mesh; the shelf is then left on
        // the first relic.
        for (relicIndex = 0; relicIndex < Items.Length; relicIndex++) ShowRelic();
        relicIndex = 0; ShowRelic();
        // The loop ends on station 9, which also creates the swim review and places its hull.
        for (var index = 0; index < Stations.Length; index++) Visit(index);
        log.LogInfo("[HUNT GALLERY CHECK] Full offshore circuit at 8–100 ms per frame, all relic meshes and all stations verified.");
    }

    /// <summary>This development-only check inspects each flowing fracture independently, at every progress state.</summary>
    private void CheckWoundArt()
    {
        // Expects exactly three scars, ordered by their Index.
        var moby = Whale; var scars = moby.GetComponentsInChildren<MobyWound>().OrderBy(mark => mark.Index).ToArray();
        if (scars.Length != 3) throw new InvalidOperationException("Expected three physical scars.");
        var folder = Path.GetDirectoryName(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)); const int Steps = 9;
        var light = new GameObject("Gallery scar inspection light");
        var raking = light.AddComponent<Light>(); raking.type = LightType.Directional; raking.intensity = 1.2f;
        light.transform.rotation = Quaternion.LookRotation(moby.transform.rotation * new Vector3(.38f, -1f, .45f));
        try
        {
            using var capture = new SquidCapture(folder);
            // For each step 0 to 9, sets one scar at a time. Scars already set this round must
            // show the new step, and the later ones must still show the previous step. Example: at
            // step 2 with scar 0 just set, scar 0 shows 2 and scars 1 and 2 show 1.
            for (var step = 0; step <= Steps; step++) for (var changed = 0; changed < 3; changed++)
            {
                moby.Data.Set($"ww_scar{changed}", step); moby.Boarding.ShowDisplayMarks();
                for (var check = 0; check < 3; check++)
                    if (scars[check].Shown != (check <= changed ? step : Mathf.Max(0, step - 1)))
                        throw new InvalidOperationException("Wound progress leaked between scars.");
                // Fragments visible: one base, one more from step 6 and another at step 9, so step
                // 5 gives 1, step 6 gives 2 and step 9 gives 3.
                var mark = scars[changed]; var expected = 1 + (step >= 6 ? 1 : 0) + (step == Steps ? 1 : 0);
                if (mark.VisibleFragments != expected) throw new InvalidOperationException("Incorrect fragment count at " + step);
                // A new local fracture owns its emitter; unchanged or refreshed scars are silent and non-duplicating.
                var effect = mark.GetComponentInChildren<ParticleSystem>();
                if (step > 0 && effect.particleCount == 0) throw new InvalidOperationException("Accepted strike produced no local impact.");
                var count = effect.particleCount;
                // A second refresh must not add particles, then the emitter is cleared, so the
                // still and the next step start with no leftover particles.
                moby.Boarding.ShowDisplayMarks();
                if (count != effect.particleCount) throw new InvalidOperationException("A refresh replayed an impact.");
                effect.Clear();
                // Names run scar-A-0 to scar-C-9, one still per scar per step, 30 in all.
                capture.Still($"scar-{(char)('A' + changed)}-{step}.png", mark.Artwork.position + moby.transform.up * .18f,
                    moby.transform.rotation * new Vector3(.15f, 3.05f, -1.7f), 10f);
            }
        }
        finally { UnityEngine.Object.Destroy(light); scarStep = 0; PoseWhale(); }
        log.LogInfo("[WOUND ART PASS] Three independent scars, all 30 states, native impact emission and fragments at 6 and 9.");
    }

    /// <summary>Exercise native placement, damage transition, journal bearing and every player-visible composition.</summary>
    private void CheckShore()
    {
        var shelter = ZNetScene.instance.FindInstance(IshmaelQuest.Record.m_uid);
        var cabin = shelter.transform;
        CheckPorch(cabin);
        var refuge = shelter.GetComponentsInChildren<IshmaelRefuge>().Single();
        // The dome's trigger sphere must have an 18 m extent. A point 17.5 m out must fall inside
        // the no-monster area and a point 18.5 m out must not, so the visible dome and the
        // boundary agree to within half a metre.
        var area = refuge.GetComponentsInChildren<EffectArea>().Single(); var sphere = area.GetComponent<SphereCollider>();
        var dome = refuge.transform.position; var inside = dome + Vector3.right * 17.5f; var outside = dome + Vector3.right * 18.5f;
        if (!sphere.isTrigger || Mathf.Abs(sphere.bounds.extents.x - 18f) > .05f ||
            !refuge.GetComponentInChildren<MeshRenderer>().enabled || EffectArea.IsPointInsideNoMonsterArea(inside) != area ||
            EffectArea.IsPointInsideNoMonsterArea(outside) == area)
            throw new InvalidOperationException("Trader dome and monster exclusion boundary disagree.");

        // The player's position, rotation, god mode, fly and health are saved, so the finally
        // block can restore them whether the damage checks pass or throw.
        var place = sailor.transform.position; var pose = sailor.transform.rotation; var god = sailor.InGodMode(); var fly = sailor.m_debugFly; var health = sailor.GetHealth();
        try
        {
            sailor.SetGodMode(false);
            sailor.m_debugFly = false;
            var hit = new HitData(); hit.m_damage.m_damage = 2;
            // Inside the dome, both the hit path and direct damage must leave health unchanged;
            // outside, one hit of 2 damage must lower it.
            MobySession.MovePlayer(sailor, inside, pose); sailor.Damage(hit); sailor.ApplyDamage(hit, false, false, default);
            if (sailor.GetHealth() != health) throw new InvalidOperationException("Damage reached the player inside the dome.");
            MobySession.MovePlayer(sailor, outside, pose); sailor.Damage(hit);
            if (sailor.GetHealth() >= health) throw new InvalidOperationException("Damage stayed blocked outside the dome.");
        }
        finally { MobySession.MovePlayer(sailor, place, pose); sailor.SetHealth(health); sailor.SetGodMode(god); sailor.m_debugFly = fly; }

        // A representative coastal sighting names its nearest landmark and then hands the heading forward.
        var entry = new JournalEntry { World = ZNet.m_world.m_name, Biome = "Meadows", Position = shore };
        var description = JournalBearings.Describe(entry);
        if (!description.Contains("Ishmael"))
            throw new InvalidOperationException("Missing coastal landmark in the journal.");
        if (!ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out var stones))
            throw new InvalidOperationException("Missing Sacrificial Stones in test world.");
        // A point 3200 m west and 3200 m north of the start stones, in open ocean, must be
        // described relative to those stones.
        entry.Position = stones + new Vector3(-3200f, 0f, 3200f); entry.Biome = "Ocean";
        var open = JournalBearings.Describe(entry);
        if (!open.Contains("far northwest of the Sacrificial Stones"))
            throw new InvalidOperationException(open);
        // An entry from another world must not name the local landmark and must name that world
        // instead.
        entry.World = "Another chart"; entry.Position = shore;
        var otherWorldBearing = JournalBearings.Describe(entry);
        if (otherWorldBearing.Contains("Ishmael") || !otherWorldBearing.Contains(entry.World))
            throw new InvalidOperationException(otherWorldBearing);
        // Setting the species to this whale makes the description a fixed epithet, checked
        // exactly.
        entry.Species = "BetterAngling_MobyDick"; var whiteEpithet = JournalBearings.Describe(entry);
        if (whiteEpithet != "In the Heart of the Sea") throw new InvalidOperationException("Lost Moby’s journal epithet.");

        var book = CatchJournal.Read(sailor);
        // The journal panel is checked only when the saved book holds a wildlife entry, since the
        // panel's visible page must match one. It is closed in finally.
        if (book.Entries.Values.Any(CatchJournalPanel.Wildlife))
        {
            ExpeditionGear.Instance.OpenJournal(sailor);
            try
            {
                var panel = UnityEngine.Object.FindFirstObjectByType<CatchJournalPanel>();
                panel.SetFilter(2);
                if (panel.LocationText != JournalBearings.Describe(book.Entries[panel.SelectedSpecies]))
                    throw new InvalidOperationException("Saved sighting did not match the visible page.");
                var folder = Path.GetDirectoryName(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy));
                IterationAudit.CaptureCanvas(panel.GetComponent<Canvas>(), Path.Combine(folder, "journal-bearing.png"));
            }
            finally { ExpeditionGear.Instance.Close(); InventoryGui.instance.Hide(); }
        }
        log.LogInfo("[CABIN CHECK] Native trader dome, monster boundary, player hits, direct damage and exit verified. Journal: " + description + " / " + open);
    }

    /// <summary>Walk the authored doors, gangway, catwalks and steps with the player’s capsule.</summary>
    private void CheckPorch(Transform cabin)
    {
        // Checks each route with the player's own collider. A capsule sized from its radius and
        // height sits 0.09 m above the sampled feet point and must touch nothing on the piece,
        // static_solid or Default layers. A small sphere cast from 0.27 m above the feet, reaching
        // 0.48 m down, must find support.
        var controller = sailor.GetCollider(); var radius = controller.radius; var height = controller.height;
        var mask = LayerMask.GetMask("piece", "static_solid", "Default");
        void Segment(Vector3 start, Vector3 end)
        {
            // Samples at least every 0.15 m. Example: the 5.69 m deck run from z 6.74 to 1.05
            // gives 38 steps, 39 samples counting both ends.
            var steps = Mathf.CeilToInt(Vector3.Distance(start, end) / .15f);
            for (var step = 0; step <= steps; step++)
            {
                var feet = cabin.TransformPoint(Vector3.Lerp(start, end, step / (float)steps));
                var bottom = feet + Vector3.up * (radius + .09f); var top = bottom + Vector3.up * (height - 2f * radius);
                if (Physics.CheckCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore) ||
                    !Physics.SphereCast(feet + Vector3.up * .27f, .07f, Vector3.down, out _, .48f, mask, QueryTriggerInteraction.Ignore))
                    throw new InvalidOperationException("Obstructed or unsupported porch route at " + cabin.InverseTransformPoint(feet));
            }
        }
        foreach (var side in new[] { -.65f, .65f })
        {
            Segment(new(side, -3.09f, 14.66f), new(side, .76f, 6.74f));
            Segment(new(side, .76f, 6.74f), new(side, .76f, 1.05f));
        }
        Segment(new(4.15f, .76f, -6.8f), new(4.15f, .76f, 5.35f));
        // A pile's top is its local centre height plus half its height. Any pier support reaching
        // above 0.551 in the cabin's frame fails, since it would show through the gangway.
        foreach (Transform child in cabin) if (child.name == "Pier support" && child.localPosition.y + child.localScale.y * .5f > .551f)
            throw new InvalidOperationException("Pier pile extends through the underside of the gangway.");
        Segment(new(4.15f, .76f, 5.35f), new(0f, .76f, 5.35f));
        foreach (var width in new[] { 1.75f, 2.4f }) Segment(new(4.15f, .76f, width), new(1f, .76f, width));

        var snapped = new List<Transform>(); var pieces = new List<Piece>();
        static bool OuterCorner(Transform snap, Transform cabin, Vector3 edge) =>
            snap.IsChildOf(cabin) && Vector3.Distance(snap.position, edge) < .015f;
        // At each outer porch corner, the placement snap search within 2.5 m must find a snap
        // point on the cabin within 0.015 m of the corner.
        foreach (var x in new[] { -4f, 5f })
        {
            var edge = cabin.TransformPoint(x, .76f, 6.5f);
            snapped.Clear(); pieces.Clear();
            Piece.GetSnapPoints(edge, 2.5f, snapped, pieces);
            if (!snapped.Any(snap => OuterCorner(snap, cabin, edge)))
                throw new InvalidOperationException("The native hammer cannot find the outer porch corner.");
        }
        // The stills are framed from fixed points in the cabin's frame and one on the shelf, so
        // each capture keeps its framing however the cabin is placed.
        using var capture = new SquidCapture(Path.GetDirectoryName(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy)));
        capture.Still("ishmael-porch.png", cabin.TransformPoint(.4f, 1.65f, 2.5f), cabin.rotation * new Vector3(9f, 5.0f, 14.6f));
        capture.Still("ishmael-rails.png", cabin.TransformPoint(0f, 1.48f, 4.9f), cabin.rotation * new Vector3(-3f, 2.2f, 8.5f));
        capture.Still("ishmael-folios.png", cabin.TransformPoint(-1.84f, 2.19f, -2.78f), cabin.rotation * new Vector3(-.12f, .31f, 1.84f));
        capture.Still("ishmael-bunk.png", cabin.TransformPoint(2.0f, 1.31f, -1.61f), cabin.rotation * new Vector3(-1.72f, 1.45f, 2.05f));
        capture.Still("ishmael-rack.png", cabin.TransformPoint(-2.11f, 1.91f, 2.42f), cabin.rotation * new Vector3(.42f, .18f, -1.97f));
        capture.Still("ishmael-heads.png", cabin.TransformPoint(-2.18f, 2.77f, 2.46f), cabin.rotation * new Vector3(.12f, .02f, -1.23f));
        capture.Still("ishmael-foot.png", cabin.TransformPoint(2.0f, 1.2f, -.44f), cabin.rotation * new Vector3(-.65f, .86f, .88f));
        capture.Still("ishmael-bottles.png", cabin.TransformPoint(-2.93f, 2.09f, .55f), cabin.rotation * new Vector3(1.53f, .10f, .06f));
        capture.Still("ishmael-elbow.png", cabin.TransformPoint(2.5f, 3.42f, .49f), cabin.rotation * new Vector3(-.78f, -.24f, -.57f));
        capture.Still("ishmael-gangway.png", cabin.TransformPoint(4.73f, 1.10f, -4.9f), cabin.rotation * new Vector3(-.15f, 1.45f, 3.1f));
        capture.Still("ahabs-harpoon-on-stand.png", shelf.TransformPoint(0f, .035f, 0f), shelf.TransformDirection(-.52f, 1.65f, .46f));
        log.LogInfo("[PORCH CHECK] Native player capsule clears both doors, deck, pier and water stairs with support underfoot.");
    }
    /// <summary>
    /// Plays the five impact clips first, then every whale sound in enum order, then wraps.
    /// Example: with n whale sounds, index 5 plays the first whale clip, and index 5 + n - 1
    /// returns to 0 afterwards.
    /// </summary>
    private void PlaySound()
    {
        var whales = (WhaleSound[])Enum.GetValues(typeof(WhaleSound));
        var clips = new[] { HuntImpactAudio.Plunge, HuntImpactAudio.Pressure,
            HuntImpactAudio.Timber, HuntImpactAudio.Collapse, HuntImpactAudio.Horn };
        var clip = soundIndex < clips.Length ? clips[soundIndex] : WhaleAudio.Clip(whales[soundIndex - clips.Length]);
        soundIndex = (soundIndex + 1) % (clips.Length + whales.Length);
        speaker.clip = clip; speaker.Play(); soundName = clip.name;
    }
    /// <summary>
    /// Replaces the shelf's relic with a copy of the item's BA_ItemArt. The harpoon stands
    /// unrotated; every other relic is tilted to one shared display angle.
    /// </summary>
    private void ShowRelic()
    {
        if (relic != null) UnityEngine.Object.Destroy(relic);
        var prefab = PrefabManager.Instance.GetPrefab(Items[relicIndex]);
        var art = prefab.GetComponentsInChildren<Transform>(true).First(t => t.name == "BA_ItemArt");
        relic = UnityEngine.Object.Instantiate(art.gameObject, shelf, false);
        relic.transform.localPosition = Vector3.zero;
        relic.transform.localRotation = Items[relicIndex] == "BA_AhabsHarpoon" ? Quaternion.identity : Quaternion.Euler(12f, 62f, -8f);
        // This is a whole display, not world pickup art. Fit its authored bounds, press its parts together and stand
        // that authored base on the stage; never let a slanted oar, long harpoon or flat plaque extend past the stand.
        var renderers = relic.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
        // Builds the bounds in shelf space from all eight corners of each enabled renderer's local
        // bounds, so rotation and child offsets are included.
        var bounds = new Bounds(); var first = true;
        foreach (var visual in renderers)
        {
            var local = visual.localBounds;
            var ownerToShelf = shelf.worldToLocalMatrix * visual.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                var authored = new Vector3(
                    (corner & 1) == 0 ? local.min.x : local.max.x,
                    (corner & 2) == 0 ? local.min.y : local.max.y,
                    (corner & 4) == 0 ? local.min.z : local.max.z);
                var point = ownerToShelf.MultiplyPoint3x4(authored);
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
        }
        // Uses the smallest of three scales, so the relic fits within 0.92 × 1.05 × 1.96 on the
        // shelf. Example: bounds of (0.46, 2.1, 0.5) give candidates 2.0, 0.5 and 3.92, so the
        // scale is 0.5. The 0.001 floor avoids dividing by zero on a flat axis.
        var fit = Mathf.Min(.92f / Mathf.Max(bounds.size.x, .001f),
            Mathf.Min(1.05f / Mathf.Max(bounds.size.y, .001f), 1.96f / Mathf.Max(bounds.size.z, .001f)));
        relic.transform.localScale *= fit;
        // The relic's pivot is at the shelf origin, so scaling also scales the bounds about that
        // origin. Shifting by minus the scaled centre and minimum height centres the relic on the
        // stage and stands its lowest point on the shelf top.
        relic.transform.localPosition = -fit * new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        relicName = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }
    private void OnGUI()
    {
        // Hidden before ready, during the finale preview, while the hunt is protected, and behind
        // the menu or inventory.
        if (!ready || reviewingEnding || (EternalHunt.Instance?.Protected ?? false) || Menu.IsVisible() || InventoryGui.IsVisible()) return;
        // Adds a hint for the stations with an F8 action (1, 6, 7, 8 and 9); the other stations
        // show only the shared key line.
        var extra = station == 1 ? "  ·  F8 watch " + day : station == 6 ? $"  ·  Wounds {scarStep} / 9  ·  F8 next hit" :
            station == 7 ? "  ·  F8 play next sound  " + soundName : station == 8 ? "  ·  " + relicName + "  ·  F8 next relic" :
            station == 9 ? "  ·  F8 replay the opposite turn" : "";
        GUI.Box(new Rect((Screen.width - 650) / 2f, 6, 650, 53), Stations[station] + extra + "\nF6 / F7  previous / next     F9  fly / walk     F10  play the finale");
    }
    private void OnDestroy()
    {
        // The spout, sighting and swim review are disposed first. Destroying effects then removes
        // every object parented under it, and the voyage rig is destroyed separately because it is
        // not parented there.
        spout?.Dispose(); passingWhale?.Dispose(); swimReview?.Dispose();
        if (effects != null) UnityEngine.Object.Destroy(effects);
        if (voyageRig != null) UnityEngine.Object.Destroy(voyageRig.gameObject);
    }
}
