/*
 * Records scripted gameplay takes to disk. Run checks two command-line switches and fills the
 * shared fields: player, ship, rig, log, camera, output folder and encoder path. It then forces a
 * fixed 1/30 s simulation step and runs either one scene coroutine chosen by a flag or the full
 * sequence. Each scene stages objects, drives the game's own systems, usually waits in QuietSet
 * until unlock popups clear, then calls Film directly or through Shot. Film moves the camera every
 * frame, saves each frame as a numbered JPEG, then runs ffmpeg to build an MP4 and appends a row
 * to takes.csv. Any failed check throws, which ends the whole coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
namespace BetterAngling;
/// <summary>
/// Holds one session's state in instance fields. Run must be the first coroutine started, because
/// every other member reads the fields it assigns.
/// </summary>
internal sealed class TrailerCapture
{
    /// <summary>
    /// Re-reads the process arguments on every access and matches the switch exactly, so a
    /// different case or a value glued onto the switch does not count.
    /// </summary>
    internal static bool Requested
    {
        get
        {
            return Environment.GetCommandLineArgs().Contains("-betterangling-trailer-capture");
        }
    }
    private Player player;
    private Ship ship;
    private ShipFishingRig rig;
    /// <summary>
    /// Output folder for frames, videos and CSV logs. Run sets it to a footage folder inside the
    /// parent directory of the saves path.
    /// </summary>
    private string root;
    /// <summary>
    /// Encoder executable taken from the argument that follows -trailer-ffmpeg. Run refuses to
    /// continue unless that file exists.
    /// </summary>
    private string ffmpeg;
    private ManualLogSource log;
    /// <summary>
    /// The game camera that Film and the scenes position directly once Run has disabled GameCamera.
    /// </summary>
    private Camera camera;
    /// <summary>
    /// Chooses the field of view Film applies every frame: 63 when true, 52 otherwise. It keeps its
    /// last value across takes, so each scene sets it before the takes that depend on it.
    /// </summary>
    private bool wide;
    /// <summary>
    /// Adds count of the named item through TackleStorage's insert plan and throws when no plan
    /// comes back. The return value is looked up again by drop prefab name and is the last matching
    /// entry in the inventory list, so it can be a stack that was already there rather than the
    /// item just created. If nothing matches, LINQ's Last throws.
    /// </summary>
    private ItemDrop.ItemData Give(string name, int count = 1)
    {
        ItemDrop.ItemData itemData = EquipmentRecord.Create(name);
        itemData.m_stack = count;
        TackleStorage.InsertPlan insertPlan = TackleStorage.PlanInsert(player.GetInventory(), itemData, count);
        if (insertPlan == null)
        {
            throw new Exception("Trailer supply failed: " + name);
        }
        insertPlan.Apply(player.GetInventory());
        player.GetInventory().Changed(fromDB: false, fromP2P: false);
        return player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == name);
    }
    /// <summary>
    /// Places the player at a ship-local point converted through the ship's current transform, so
    /// the seat follows wherever the ship now is. It turns off debug flight and replaces any
    /// FreezeAll with rotation-only freezing, so callers that need the player pinned must set
    /// constraints again afterwards, as NetRefreshShots does.
    /// </summary>
    private void Seat(Vector3 local, Vector3 facing)
    {
        player.m_debugFly = false;
        player.m_body.constraints = RigidbodyConstraints.FreezeRotation;
        MobySession.MovePlayer(player, ship.transform.TransformPoint(local), Quaternion.LookRotation(facing));
        player.SetLookDir(facing);
    }
    /// <summary>
    /// Counts frames, not real seconds. With Time.captureDeltaTime at 1/30, each frame advances the
    /// simulation by 1/30 s, so Wait(2f) yields 60 frames and Wait(0.3f) rounds up to 9.
    /// </summary>
    private IEnumerator Wait(float seconds)
    {
        for (int i = 0; i < Mathf.CeilToInt(seconds * 30f); i++)
        {
            yield return null;
        }
    }
    /// <summary>
    /// True while any unlock message is queued or any unlock message object still exists. False
    /// when there is no MessageHud at all.
    /// </summary>
    private static bool UnlockPopupVisible
    {
        get
        {
            if (MessageHud.instance != null)
            {
                if (MessageHud.instance.m_unlockMsgQueue.Count <= 0)
                {
                    return Enumerable.Any<GameObject>((IEnumerable<GameObject>)MessageHud.instance.m_unlockMessages, message => message != null);
                }
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Lets unlock popups finish before a take: 30 frames of settling, then up to 5400 frames while
    /// a popup is visible, then 180 frames more. If a popup still shows after that, it throws
    /// rather than record it.
    /// </summary>
    private IEnumerator QuietSet()
    {
        yield return Wait(1f);
        int frames = 0;
        // The post-increment makes the loop stop after 5400 polls even if popups keep showing. The
        // final check below then decides whether to throw.
        while (UnlockPopupVisible && frames++ < 5400)
        {
            yield return null;
        }
        yield return Wait(6f);
        if (UnlockPopupVisible)
        {
            throw new Exception("Unlock notifications are still on screen; refusing a dirty take.");
        }
        log.LogInfo("[TRAILER QUIET SET] Native unlock notifications finished.");
    }
    /// <summary>
    /// Captures one take of seconds*30 frames, rounded, so 3.7 s gives 111. Each frame it runs
    /// action, counts popup frames, places the camera from position and then look, waits for end of
    /// frame and writes the screenshot. Because position runs before look, a look callback that
    /// updates shared state moves the camera only on the next frame. Callbacks receive take time
    /// frame/30, not wall time. After the last frame, ffmpeg encodes the images and the take is
    /// listed in takes.csv.
    /// </summary>
    private IEnumerator Film(string name, float seconds, Func<float, Vector3> position, Func<float, Vector3> look, Action<float> action = null)
    {
        string destination = Path.Combine(root, name + ".mp4");
        // Resolution is fixed when the take starts. Every later capture must match it, or the take
        // throws.
        int width = Screen.width;
        int height = Screen.height;
        string framesPath = Path.Combine(root, name + "-frames");
        Directory.CreateDirectory(framesPath);
        // Built now but started only after every frame is on disk. The arguments read the
        // zero-padded JPEG sequence at 30 fps, drop audio, flip each frame vertically, encode
        // H.264 in yuv420p and overwrite any existing output (-y). Only standard error is
        // redirected, and it supplies the failure message.
        Process ffmpegProcess = new Process
        {
            StartInfo = new ProcessStartInfo(ffmpeg, "-hide_banner -loglevel error -y -framerate 30 -i \"" + Path.Combine(framesPath, "%05d.jpg") + "\" -an -vf vflip -c:v libx264 -preset veryfast -crf 17 -threads 2 -pix_fmt yuv420p -movflags +faststart \"" + destination + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            }
        };
        log.LogInfo("[TRAILER RECORD] " + name);
        // Game audio is recorded alongside the frames. The finally block finishes it to a
        // name-audio path even if a frame throws, but in that case no video is encoded.
        GameMixCapture sound = GameMixCapture.Begin();
        int frames = Mathf.RoundToInt(seconds * 30f);
        int popupFrames = 0;
        try
        {
            for (int frame = 0; frame < frames; frame++)
            {
                float time = frame / 30f;
                // Action runs first, so any scripted event it triggers is already applied when the
                // camera is placed and the frame is rendered.
                action?.Invoke(time);
                if (UnlockPopupVisible)
                {
                    // Popup frames are only counted and logged at the end. They never fail the
                    // take.
                    popupFrames++;
                }
                camera.transform.position = position(time);
                camera.transform.LookAt(look(time));
                // Field of view is reapplied every frame, so a change to wide made inside a
                // callback takes effect right away.
                camera.fieldOfView = wide ? 63 : 52;
                // Waiting for end of frame makes the screenshot contain the frame rendered with
                // the camera pose just set.
                yield return new WaitForEndOfFrame();
                Texture2D capture = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    if (capture.width != width || capture.height != height)
                    {
                        throw new Exception("Capture resolution changed.");
                    }
                    // A capture that is not RGB24 is copied into a temporary RGB24 texture through
                    // a Color32 array before JPEG encoding. The inner finally destroys the
                    // temporary texture and the outer one destroys the capture, so both are
                    // released even when a write throws.
                    Texture2D image = ((capture.format == TextureFormat.RGB24) ? capture : new Texture2D(width, height, TextureFormat.RGB24, mipChain: false));
                    if (image != capture)
                    {
                        image.SetPixels32(capture.GetPixels32());
                        image.Apply();
                    }
                    try
                    {
                        // D5 padding matches the %05d input pattern, so frame 7 becomes 00007.jpg.
                        // JPEG quality is 92.
                        File.WriteAllBytes(Path.Combine(framesPath, frame.ToString("D5") + ".jpg"), ImageConversion.EncodeToJPG(image, 92));
                    }
                    finally
                    {
                        if (image != capture)
                        {
                            Object.Destroy(image);
                        }
                    }
                }
                finally
                {
                    Object.Destroy(capture);
                }
                // Stamina is refilled every frame, so actions that consume it never run dry during
                // a take.
                player.m_stamina = 1000f;
            }
        }
        finally
        {
            if (sound != null)
            {
                sound.Finish(Path.Combine(root, name + "-audio"));
            }
        }
        ffmpegProcess.Start();
        // Standard error is read asynchronously before waiting, so the encoder cannot block on a
        // full pipe. If it does not exit within 30000 ms or exits non-zero, the take throws with
        // that output. When the wait times out, the exit code is not read because of the
        // short-circuit.
        Task<string> error = ffmpegProcess.StandardError.ReadToEndAsync();
        if (!ffmpegProcess.WaitForExit(30000) || ffmpegProcess.ExitCode != 0)
        {
            throw new Exception("Capture encode failed: " + error.Result);
        }
        ffmpegProcess.Dispose();
        // Appends one row per finished take: a five-second take named 01-scales-sinking gives
        // 01-scales-sinking,150,30.
        File.AppendAllText(Path.Combine(root, "takes.csv"), name + "," + frames + ",30\n");
        log.LogInfo("[TRAILER TAKE READY] " + name + " " + frames + " frames");
        log.LogInfo("[TRAILER POPUP CHECK] " + name + " popup frames=" + popupFrames);
    }
    /// <summary>
    /// Fixed-target take. The camera starts at target+offset and drifts along world +x by 0.05
    /// units per second, 0.25 after five seconds, while looking at target. Offset is in world axes,
    /// so callers that want a ship-relative angle rotate it themselves, as the net takes do.
    /// </summary>
    private IEnumerator Shot(string name, float seconds, Vector3 target, Vector3 offset, Action<float> action = null)
    {
        return Film(name, seconds, t => target + offset + Vector3.right * t * 0.05f, t => target, action);
    }
    /// <summary>
    /// Instantiates a fish prefab through Jotunn's PrefabManager and zeroes its avoid range and
    /// jump chance. Callers usually also zero m_speed so the fish stays where it was spawned.
    /// </summary>
    private Fish SpawnFish(Vector3 point, string prefab = "Fish1")
    {
        Fish component = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab(prefab), point, Quaternion.identity).GetComponent<Fish>();
        component.m_avoidRange = 0f;
        component.m_jumpChance = 0f;
        return component;
    }
    /// <summary>
    /// Entry coroutine. It requires both this class's switch and WorldAudit.Requested, then sets up
    /// the fields and world and checks scene flags in a fixed order. The first flag present runs
    /// its scenes and ends the run, so combining two such flags runs only the earlier one. With
    /// none of them it runs the long sequence of salvage, bag, rod, net, hold, pot, journal and
    /// cooking takes. Within that sequence, -trailer-gear-only, -trailer-pot-only and
    /// -trailer-salvage-only trim parts.
    /// </summary>
    internal IEnumerator Run(string saves, Player sailor, Ship vessel, ManualLogSource logger)
    {
        if (!Requested || !WorldAudit.Requested)
        {
            throw new Exception("Explicit isolated film session required.");
        }
        player = sailor;
        ship = vessel;
        rig = ship.GetComponent<ShipFishingRig>();
        log = logger;
        root = Path.Combine(Path.GetDirectoryName(saves), "footage");
        Directory.CreateDirectory(root);
        string[] args = Environment.GetCommandLineArgs();
        int encoderFlag = Array.IndexOf(args, "-trailer-ffmpeg");
        // A missing flag yields an empty path, which fails the File.Exists check below.
        ffmpeg = (encoderFlag < 0) ? "" : args[encoderFlag + 1];
        if (!File.Exists(ffmpeg))
        {
            throw new Exception("Capture encoder missing.");
        }
        // These settings lock the loop to 30 steps per second. captureDeltaTime makes each frame
        // advance time by exactly 1/30 s however long capture takes, which is what lets Wait and
        // Film treat frame counts as seconds. Only the end of the full sequence sets it back to 0;
        // the early-exit branches leave it set.
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 30;
        Time.captureDeltaTime = 1f / 30f;
        // Debug time of day and environment give every take the same conditions unless a scene
        // overrides them.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.m_debugEnv = "Clear";
        camera = GameCamera.instance.GetComponent<Camera>();
        // GameCamera is disabled so its own update no longer moves the camera that Film positions.
        GameCamera.instance.enabled = false;
        CameraEffects.m_instance?.SetDof(enabled: false);
        CameraEffects.m_instance?.SetMotionBlur(enabled: false);
        // The ship is fully frozen for staging. NetRefreshShots loosens this only while the net is
        // towed under sail.
        ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
        // Starts from an empty inventory and god mode, so earlier contents and damage cannot
        // change the scenes.
        player.GetInventory().RemoveAll();
        player.SetGodMode(true);
        // Adds every item's shared name to the known materials and every recipe's item name to the
        // known recipes, skipping prefabs without an ItemDrop and recipes without an item.
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop component = item.GetComponent<ItemDrop>();
            if (component != null)
            {
                player.m_knownMaterial.Add(component.m_itemData.m_shared.m_name);
            }
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_item != null)
            {
                player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
        Give("ArmorLeatherChest");
        Give("ArmorLeatherLegs");
        // The starting items are copied to an array first, so EquipItem never runs while the live
        // inventory list is being enumerated.
        ItemDrop.ItemData[] starting = player.GetInventory().GetAllItems().ToArray();
        foreach (ItemDrop.ItemData item in starting)
        {
            player.EquipItem(item, false);
        }
        // The seat is ship-local: on the centerline, 1.7 up, 2 units behind center along the
        // ship's forward axis, facing forward.
        Seat(new Vector3(0f, 1.7f, -2f), ship.transform.forward);
        // 60 frames let the placement settle before any scene starts.
        yield return Wait(2f);
        if (args.Contains("-trailer-new-holds-only"))
        {
            yield return NewHoldModels();
            yield break;
        }
        if (args.Contains("-trailer-hold-and-lox-outfit"))
        {
            yield return NewHoldModels();
            yield return ShoreFishing();
            yield break;
        }
        if (args.Contains("-trailer-lox-fishing-only"))
        {
            yield return ShoreFishing();
            yield break;
        }
        if (args.Contains("-trailer-wreck-discovery-only"))
        {
            yield return WreckDiscoveryShot();
            yield break;
        }
        if (args.Contains("-trailer-final-pickups"))
        {
            yield return NetRefreshShots();
            yield return WreckDiscoveryShot();
            yield break;
        }
        if (args.Contains("-trailer-winch-only"))
        {
            yield return NetRefreshShots();
            yield break;
        }
        if (args.Contains("-trailer-refresh-pass"))
        {
            yield return StormSquidShots();
            yield return NetRefreshShots();
            yield return DolphinRefreshShot();
            yield return Cooking();
            yield break;
        }
        if (args.Contains("-trailer-storm-squid-only"))
        {
            yield return StormSquidShots();
            yield break;
        }
        if (args.Contains("-trailer-duel-only"))
        {
            yield return DuelShot();
            yield break;
        }
        if (args.Contains("-trailer-serpent-opening-only"))
        {
            yield return SerpentOpening();
            yield break;
        }
        if (args.Contains("-trailer-centered-buoy-only"))
        {
            yield return BuoyShots();
            yield break;
        }
        if (args.Contains("-trailer-buoy-and-shore"))
        {
            yield return BuoyShots();
            yield return ShoreFishing();
            yield break;
        }
        if (args.Contains("-trailer-shore-fishing-only"))
        {
            // The scene is stepped by hand, and each value it yields, including nested Wait
            // enumerators, is passed on to Unity from inside Run.
            IEnumerator scene = ShoreFishing();
            while (scene.MoveNext())
            {
                yield return scene.Current;
            }
            yield break;
        }
        if (args.Contains("-trailer-outro-only"))
        {
            IEnumerator scene = Outro();
            while (scene.MoveNext())
            {
                yield return scene.Current;
            }
            yield break;
        }
        if (args.Contains("-trailer-whale-only"))
        {
            yield return QuietSet();
            Vector3 center = ship.transform.position;
            // The whale spawns 22 units behind the ship and 1 below its origin, aligned with the
            // ship. After 9 frames it is given the ship as its target and told to breach.
            MarineCreature whale = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(MarineKind.Whale)), center - ship.transform.forward * 22f - Vector3.up, ship.transform.rotation).GetComponent<MarineCreature>();
            yield return Wait(0.3f);
            whale.CommitWhaleTarget(ship.gameObject);
            whale.BeginWhaleAttack(WhaleAttack.Breach, ship.gameObject);
            wide = true;
            // The camera stays at a fixed offset to starboard, ahead and above, aimed just aft of
            // center. Both callbacks read ship.transform every frame.
            yield return Film("14-whale-breach", 9f, t => center + ship.transform.right * 32f + ship.transform.forward * 10f + Vector3.up * 10f, t => center - ship.transform.forward * 5f + Vector3.up * 3f);
            yield break;
        }
        if (args.Contains("-trailer-squid-only"))
        {
            yield return QuietSet();
            Vector3 center = ship.transform.position;
            // Spawns the squid 24 units to starboard and 1 below the ship's origin, facing the
            // hull, with BA_squid_visit stored as 4.
            MarineCreature squid = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), center + ship.transform.right * 24f - Vector3.up, Quaternion.LookRotation(-ship.transform.right)).GetComponent<MarineCreature>();
            squid.Data.Set("BA_squid_visit", 4);
            wide = true;
            int guard = 0;
            // While up to 3000 frames pass for the Surface stage, the camera is held at the take's
            // opening pose. If the stage is never reached, the check below throws.
            while (squid.SquidStageValue != SquidStage.Surface && guard++ < 3000)
            {
                camera.transform.position = center - ship.transform.right * 15f - ship.transform.forward * 18f + Vector3.up * 9f;
                camera.transform.LookAt(center + Vector3.up * 2f);
                yield return null;
            }
            if (squid.SquidStageValue != SquidStage.Surface)
            {
                throw new Exception("Squid did not reach its native strike.");
            }
            List<string> trace = new List<string> { "frame,stage,age,attackAge,x,y,z,yaw,gripCue" };
            // Each frame logs stage, ages, pose and grip data. The attack age divides a tick
            // difference by 10^7 because .NET ticks are 100 ns, so it is in seconds. With no
            // BA_squid_attack stored, it is measured from tick zero.
            yield return Film("16-squid-strike-grip", 10f, t => center - ship.transform.right * 15f - ship.transform.forward * 18f + Vector3.up * 9f, t => (center + squid.transform.position) * 0.5f + Vector3.up * 2f, delegate(float t)
            {
                trace.Add(Mathf.RoundToInt(t * 30f) + "," + squid.SquidStageValue + "," + squid.SquidStageAge + "," + ((ZNet.instance.GetTime().Ticks - squid.Data.GetLong("BA_squid_attack", 0L)) / 1E+07) + "," + squid.transform.position.x + "," + squid.transform.position.y + "," + squid.transform.position.z + "," + squid.transform.eulerAngles.y + "," + squid.Data.GetLong("BA_squid_gripCall", 0L));
            });
            File.WriteAllLines(Path.Combine(root, "squid-motion.csv"), trace);
            File.WriteAllLines(Path.Combine(root, "squid-audio-events.csv"), squid.GetComponent<SquidAudio>().AuditEvents);
            yield break;
        }
        if (args.Contains("-trailer-cooking-only"))
        {
            IEnumerator scene = Cooking();
            while (scene.MoveNext())
            {
                yield return scene.Current;
            }
            yield break;
        }
        // Salvage, tackle bag and rod takes. Skipped by -trailer-gear-only and -trailer-pot-only.
        if (!args.Contains("-trailer-gear-only") && !args.Contains("-trailer-pot-only"))
        {
            ItemDrop.ItemData trawl = Give("BA_SalvageTrawl");
            // Working spot: the net anchor's ship-local height and length, moved onto the
            // centerline and raised 0.4, with the player facing aft.
            Vector3 working = ship.transform.InverseTransformPoint(rig.NetAnchor);
            working.x = 0f;
            working.y += 0.4f;
            Seat(working, -ship.transform.forward);
            yield return Wait(1f);
            if (!rig.MountNet(player, trawl, false))
            {
                throw new Exception("Cannot mount salvage fixture.");
            }
            // QuietSet runs after the mount, so any popup raised during setup has cleared before
            // recording.
            yield return QuietSet();
            Vector3 fall = rig.NetAnchor - ship.transform.forward * 4f;
            ItemDrop.ItemData scale = EquipmentRecord.Create("SerpentScale");
            scale.m_stack = 4;
            // Four scales dropped 4 units aft of the anchor and 1 below it are the subject of the
            // sinking take.
            ItemDrop drop = ItemDrop.DropItem(scale, 4, fall - Vector3.up, Quaternion.identity);
            // Both callbacks follow the drop. Once Unity reports it destroyed, which compares as
            // null, they fall back to a point 3 below the drop spot.
            yield return Film("01-scales-sinking", 5f, t => ((drop != null) ? drop.transform.position : (fall - Vector3.up * 3f)) + new Vector3(1f, 0.1f, 2f), t => (drop != null) ? drop.transform.position : (fall - Vector3.up * 3f));
            // One InteractAtStation call with false, then 720 frames of waiting, then calls with
            // true every frame for up to 1500 frames while SalvageDepth stays above 7.
            rig.InteractAtStation(player, false, false, RigStation.Net);
            yield return Wait(24f);
            for (int frame = 0; frame < 1500 && rig.SalvageDepth > 7f; frame++)
            {
                rig.InteractAtStation(player, true, false, RigStation.Net);
                yield return null;
            }
            // The opening recovery only continues when the rig is in salvage mode with net tier 3.
            if (!rig.IsSalvage || rig.NetTier != 3)
            {
                throw new Exception("Opening recovery must use the item salvage trawl.");
            }
            log.LogInfo("[TRAILER SALVAGE] Item salvage trawl mounted; weighted iron basket and native cargo recovery.");
            // Between 2 and 4.5 s the camera cuts close to NetCenter; outside that window it
            // frames the anchor and the player. The action keeps interacting every frame so the
            // haul goes on while filming.
            yield return Film("02-salvage-recovery", 8f, t => (t >= 2f && t < 4.5f) ? (rig.NetCenter - ship.transform.right * 4f - ship.transform.forward * 2f + Vector3.up * 1.2f) : (rig.NetAnchor - ship.transform.right * 4f + ship.transform.forward * 1.5f + Vector3.up * 2.2f), t => (t >= 2f && t < 4.5f) ? (rig.NetCenter - ship.transform.forward) : Vector3.Lerp(player.transform.position + Vector3.up, rig.NetAnchor, 0.5f), delegate(float t)
            {
                rig.InteractAtStation(player, true, false, RigStation.Net);
            });
            yield return Wait(2f);
            log.LogInfo("[TRAILER SALVAGE] native scales recovered=" + player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "SerpentScale"));
            if (args.Contains("-trailer-salvage-only"))
            {
                if (args.Contains("-trailer-shore-after-salvage"))
                {
                    IEnumerator scene = ShoreFishing();
                    while (scene.MoveNext())
                    {
                        yield return scene.Current;
                    }
                }
                yield break;
            }
            ItemDrop.ItemData bag = Give("BA_TackleBag");
            Give("FishingBait", 30);
            Give("Fish1", 2);
            Give("Fish2", 2);
            // Snapshot of every item TackleStorage accepts, taken before depositing so the
            // inventory is not changed while it is enumerated.
            ItemDrop.ItemData[] storable = player.GetInventory().GetAllItems().Where(TackleStorage.Accepts).ToArray();
            foreach (ItemDrop.ItemData item in storable)
            {
                TackleStorage.Deposit(player.GetInventory(), bag, item, item.m_stack);
            }
            yield return QuietSet();
            TackleBag.Instance.Open(bag);
            yield return Wait(0.5f);
            TackleBagPanel panel = Object.FindFirstObjectByType<TackleBagPanel>();
            ItemDrop.ItemData baitItem = TackleStorage.Read(bag).Inventory.GetAllItems().First(TackleStorage.IsBait);
            // The slot index is row-major with 6 columns, so grid position (2,1) gives 1*6+2 = 8.
            int slot = baitItem.m_gridPos.y * 6 + baitItem.m_gridPos.x;
            yield return Shot("03-bag-bait-selection", 5f, player.transform.position + Vector3.up, new Vector3(2f, 2f, 3f), delegate(float t)
            {
                // The 1.00–1.04 s window covers frames 30 and 31, at 1.00 s and 1.033 s.
                if (t >= 1f && t < 1.04f)
                {
                    panel.StoredClick(slot, true);
                }
            });
            TackleBag.Instance.Close();
            InventoryGui.instance.Hide();
            // The rod is equipped for the rod takes and unequipped at the end of this block.
            ItemDrop.ItemData rod = Give("FishingRod");
            player.EquipItem(rod, false);
            Seat(new Vector3(0f, 1.7f, 2f), ship.transform.forward);
            yield return QuietSet();
            // Uses the first prefab in the scene's prefab list that carries a FishingFloat.
            GameObject floatPrefab = ZNetScene.instance.m_prefabs.First(prefab => prefab != null && prefab.GetComponent<FishingFloat>() != null);
            log.LogInfo("[TRAILER ROD] Native float prefab " + floatPrefab.name);
            // The float is placed 8 units ahead of the player and 1 below, then set up with zero
            // velocity and fresh bait. A motionless fish is spawned 1 below it.
            FishingFloat bobber = Object.Instantiate<GameObject>(floatPrefab, player.transform.position + ship.transform.forward * 8f - Vector3.up, Quaternion.identity).GetComponent<FishingFloat>();
            bobber.Setup(player, Vector3.zero, 0f, null, rod, EquipmentRecord.Create("FishingBait"));
            Fish hooked = SpawnFish(bobber.transform.position - Vector3.up);
            hooked.m_speed = 0f;
            // Nibble fires at frames 39 and 40 (1.30 s and 1.33 s). TryToHook fires only at frame
            // 49 (1.63 s), the single frame in 1.62–1.66 s.
            yield return Shot("04-rod-bite", 4f, player.transform.position + ship.transform.forward * 4f + Vector3.up, new Vector3(4f, 2f, -5f), delegate(float t)
            {
                if (t >= 1.3f && t < 1.34f)
                {
                    bobber.Nibble(hooked, true);
                }
                if (t >= 1.62f && t < 1.66f)
                {
                    bobber.TryToHook();
                }
            });
            // Before 2 s the fish's escape is forced on, both locally and in its ZDO. After that
            // it is forced off, with the next escape 30 s away. From 3 to 5.5 s the line shortens
            // from 8 to 0.7, so t = 4.25 gives 4.35. At 5.5 s the fish is caught and the float
            // destroyed, and hooked becomes null so later frames do nothing.
            yield return Shot("05-rod-struggle-and-land", 7f, player.transform.position + ship.transform.forward * 3f + Vector3.up, new Vector3(4f, 2f, -5f), delegate(float t)
            {
                if (!(hooked == null))
                {
                    if (t < 2f)
                    {
                        hooked.m_escapeTime = 1f;
                        hooked.m_nview.GetZDO().Set(ZDOVars.s_escape, 1f);
                    }
                    else
                    {
                        hooked.m_escapeTime = 0f;
                        hooked.m_nextEscape = Time.time + 30f;
                        hooked.m_nview.GetZDO().Set(ZDOVars.s_escape, 0f);
                    }
                    if (t > 3f && t < 5.5f)
                    {
                        bobber.m_lineLength = Mathf.Lerp(8f, 0.7f, (t - 3f) / 2.5f);
                    }
                    if (t >= 5.5f)
                    {
                        FishingFloat.Catch(hooked, player);
                        bobber.m_nview.Destroy();
                        hooked = null;
                    }
                }
            });
            player.UnequipItem(rod, false);
        }
        // Net takes, skipped only by -trailer-pot-only. The rig's state and cargo data are cleared
        // first, as they are before every PackNet in this block.
        if (!args.Contains("-trailer-pot-only"))
        {
            rig.Data.Set("BA_rig_state", 0);
            rig.Data.Set("BA_rig_cargo_v1", "");
            Vector3 working = ship.transform.InverseTransformPoint(rig.NetAnchor);
            working.x = 0f;
            working.y += 0.4f;
            Seat(working, -ship.transform.forward);
            yield return Wait(1f);
            // PackNet is only attempted when a net is mounted, that is, when the tier is not 0.
            if (rig.NetTier != 0 && !rig.PackNet(player))
            {
                throw new Exception("Cannot pack emptied salvage fitting.");
            }
            // Tiers 1 and 6 each get one take. The camera offset is rotated by the ship's
            // rotation, which makes it ship-relative. Rig data is cleared again before each net is
            // packed.
            int[] tiers = new[] { 1, 6 };
            for (int i = 0; i < tiers.Length; i++)
            {
                int tier = tiers[i];
                ItemDrop.ItemData mountPart = Give(NetCatalog.Prefab(tier));
                if (!rig.MountNet(player, mountPart, false))
                {
                    throw new Exception($"Cannot mount net tier {tier}");
                }
                rig.InteractAtStation(player, false, false, RigStation.Net);
                yield return QuietSet();
                wide = true;
                yield return Shot((tier == 1) ? "06-copper-net" : "07-bloodgold-net", 5f, ship.transform.position - ship.transform.forward * 4f, ship.transform.rotation * new Vector3(15f, 13f, -21f));
                wide = false;
                rig.Data.Set("BA_rig_state", 0);
                rig.Data.Set("BA_rig_cargo_v1", "");
                if (!rig.PackNet(player))
                {
                    throw new Exception("Cannot swap filmed net.");
                }
            }
            BoatFishHold hold = ship.GetComponent<BoatFishHold>();
            hold.Install(player, Give("BA_FishHoldKit"));
            rig.MountNet(player, Give(NetCatalog.Prefab(6)), false);
            rig.InteractAtStation(player, false, false, RigStation.Net);
            // Six motionless fish are spread across the net at offsets −1 to 0.75 in steps of
            // 0.35. After 12 frames, CaptureFish is called once for each.
            for (int i = 0; i < 6; i++)
            {
                SpawnFish(rig.NetCenter + ship.transform.right * (i * 0.35f - 1f)).m_speed = 0f;
                yield return Wait(0.4f);
                rig.CaptureFish();
            }
            yield return QuietSet();
            yield return Shot("08-haul-fish", 7f, rig.NetAnchor + Vector3.up * 0.5f, new Vector3(3f, 2f, -3f), delegate(float t)
            {
                rig.InteractAtStation(player, true, false, RigStation.Net);
            });
            // The hold UI is opened for its take, then closed with the inventory hidden before the
            // pot takes.
            ExpeditionGear.Instance.OpenHold(player, hold);
            yield return Wait(0.5f);
            yield return Shot("09-fish-hold", 4f, ship.transform.position + Vector3.up, new Vector3(4f, 5f, -4f));
            ExpeditionGear.Instance.Close();
            InventoryGui.instance.Hide();
        }
        Vector3 buoySeat = ship.transform.InverseTransformPoint(rig.NetAnchor);
        buoySeat.x = 0f;
        buoySeat.y += 0.4f;
        // The pot takes always run. In pot-only runs the hold is installed here because the block
        // that normally installs it was skipped.
        if (args.Contains("-trailer-pot-only"))
        {
            ship.GetComponent<BoatFishHold>().Install(player, Give("BA_FishHoldKit"));
        }
        Give("FishRaw", 2);
        Give("BA_BuoyWhale");
        Give("BA_BoatHook");
        // The camera is turned to port here and again inside the action just before Deploy. Film's
        // LookAt re-aims it on every earlier frame, so the second turn makes the camera face port
        // at the moment Deploy runs.
        camera.transform.rotation = Quaternion.LookRotation(-ship.transform.right);
        Seat(buoySeat, -ship.transform.right);
        LobsterPot pot = null;
        ItemDrop.ItemData potItem = Give("BA_DeepOceanPot");
        yield return QuietSet();
        // Deploy runs once, on the first frame at or after 1 s while no pot exists. The newest
        // entry in LobsterPot.All is taken as the deployed pot.
        yield return Shot("10-pot-deployment", 5f, rig.NetAnchor, new Vector3(4f, 5f, -3f), delegate(float t)
        {
            if (pot == null && t >= 1f && t < 1.04f)
            {
                camera.transform.rotation = Quaternion.LookRotation(-ship.transform.right);
                if (!LobsterFishing.Instance.Deploy(player, potItem))
                {
                    throw new Exception("Pot deployment failed.");
                }
                pot = LobsterPot.All.Last();
            }
        });
        if (pot == null)
        {
            throw new Exception("No deployed pot.");
        }
        // Stores a ready time one second before now, in ticks, so the pot counts as ready
        // immediately. complete.txt notes that the soak was advanced between cuts.
        pot.Data.Set("BA_pot_ready", ZNet.instance.GetTime().AddSeconds(-1.0).Ticks);
        EnvMan.instance.m_debugTime = 0.26f;
        if (!pot.TryHook(player))
        {
            throw new Exception("Boat hook did not reach buoy.");
        }
        camera.transform.LookAt(pot.transform.position);
        ExpeditionGear.Instance.UseHook(player);
        // Hauls off camera for up to 3000 frames, until progress reaches 0.87 or the pot is gone,
        // so the filmed haul starts near its end.
        for (int poll = 0; poll < 3000 && pot != null && pot.Data.GetFloat("BA_pot_progress", 0f) < 0.87f; poll++)
        {
            pot.RefreshHook(player);
            pot.InteractAtBuoy(player, true, false);
            player.m_stamina = 1000f;
            yield return null;
        }
        yield return Film("11-pot-hook-and-haul", 7f, t => (pot != null) ? (pot.transform.position + new Vector3(3f, 2f, 4f)) : (rig.NetAnchor + new Vector3(3f, 2f, 4f)), t => (pot != null) ? pot.transform.position : rig.NetAnchor, delegate(float t)
        {
            if (pot != null)
            {
                pot.RefreshHook(player);
                pot.InteractAtBuoy(player, true, false);
            }
        });
        // Journal take: SetFilter(1) fires at frames 60 and 61 (2.00 s and 2.03 s).
        Give("BA_CatchJournal");
        ExpeditionGear.Instance.OpenJournal(player);
        yield return Wait(0.5f);
        CatchJournalPanel book = Object.FindFirstObjectByType<CatchJournalPanel>();
        yield return Shot("13-journal-reading", 5f, player.transform.position + Vector3.up, new Vector3(4f, 3f, 4f), delegate(float t)
        {
            if (t >= 2f && t < 2.04f)
            {
                book.SetFilter(1);
            }
        });
        ExpeditionGear.Instance.Close();
        InventoryGui.instance.Hide();
        IEnumerator cooking = Cooking();
        while (cooking.MoveNext())
        {
            yield return cooking.Current;
        }
        // Only this path writes complete.txt and resets captureDeltaTime to 0, which returns time
        // to normal frame deltas.
        File.WriteAllText(Path.Combine(root, "complete.txt"), "Native gameplay film session complete. Camera/HUD screenshots, 30 simulation frames per second. Pot soak was advanced between cuts in the disposable capture world.");
        log.LogInfo("[TRAILER CAPTURE COMPLETE] " + root);
        Time.captureDeltaTime = 0f;
    }
    /// <summary>
    /// Storm defense. It re-kits the player with an eight-item hotbar and padded armor, eats the
    /// three foods, spawns the squid and waits for its Surface stage. It then seats the player
    /// facing the squid and films 11 s of scripted aiming and pike swings, tracing each frame to
    /// CSV.
    /// </summary>
    private IEnumerator StormSquidShots()
    {
        ItemDrop.ItemData[] inventory = player.GetInventory().GetAllItems().ToArray();
        foreach (ItemDrop.ItemData item in inventory)
        {
            player.UnequipItem(item, false);
        }
        player.GetInventory().RemoveAll();
        string[] supplies = new[] { "BA_BoardingPike", "ShieldBlackmetal", "Hammer", "SwordBlackmetal", "BowDraugrFang", "FishWraps", "BloodPudding", "LoxPie" };
        ItemDrop.ItemData[] slots = new ItemDrop.ItemData[8];
        for (int i = 0; i < supplies.Length; i++)
        {
            // Supplies from index 5 on, the three foods, get stacks of 10; the rest get 1.
            slots[i] = Give(supplies[i], (i >= 5) ? 10 : 1);
        }
        string[] armor = new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" };
        foreach (string name in armor)
        {
            player.EquipItem(Give(name), false);
        }
        int column = 0;
        // Items outside the hotbar go to row 1, with columns cycling 0–7. The hotbar items then
        // take row 0, columns 0–7, in supply order.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(item => !slots.Contains(item)))
        {
            item.m_gridPos = new Vector2i(column++ % 8, 1);
        }
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i].m_gridPos = new Vector2i(i, 0);
        }
        player.GetInventory().Changed(fromDB: false, fromP2P: false);
        player.EquipItem(slots[0], false);
        // Spear and polearm skills are set to 15 with empty accumulators, and the trace logs both
        // levels every frame.
        Skills.SkillType[] relevant = new[] { Skills.SkillType.Spears, Skills.SkillType.Polearms };
        foreach (Skills.SkillType type in relevant)
        {
            Skills.Skill skill = player.GetSkills().GetSkill(type);
            skill.m_level = 15f;
            skill.m_accumulator = 0f;
        }
        foreach (ItemDrop.ItemData item in slots.Skip(5))
        {
            player.EatFood(item);
        }
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.m_debugEnv = "ThunderStorm";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return QuietSet();
        PlayerController controller = player.GetComponent<PlayerController>();
        // The player controller is disabled for the scene so input does not move the scripted
        // player. It is re-enabled after the take.
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = false;
        }
        Vector3 center = ship.transform.position;
        MarineCreature squid = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), center + ship.transform.right * 24f - Vector3.up, Quaternion.LookRotation(-ship.transform.right)).GetComponent<MarineCreature>();
        squid.Data.Set("BA_squid_visit", 4);
        int waiting = 0;
        while (squid.SquidStageValue != SquidStage.Surface && waiting++ < 3000)
        {
            yield return null;
        }
        if (squid.SquidStageValue != SquidStage.Surface)
        {
            throw new Exception("Squid did not reach its native storm strike.");
        }
        // Horizontal unit direction from the ship's center to the surfaced squid. The player is
        // seated 1.8 units along it from center, 1.7 up in ship space, facing it.
        Vector3 portFacing = squid.transform.position - center;
        portFacing.y = 0f;
        portFacing.Normalize();
        Vector3 working = ship.transform.InverseTransformDirection(portFacing) * 1.8f;
        working.y = 1.7f;
        Seat(working, portFacing);
        yield return Wait(0.5f);
        player.EquipItem(slots[0], false);
        List<string> trace = new List<string> { "frame,stage,age,gripHits,spears,polearms,swings,weapon,swimming" };
        int swings = 0;
        float nextSwing = 5.6f;
        wide = true;
        // Until 5.1 s the camera holds the wide view also used by the squid-only take. After that
        // it cuts behind the player, 3.9 back, 0.55 to the side and 2.3 up, looking 7 units past
        // the player toward the squid.
        yield return Film("16-17-storm-squid-defense", 11f, delegate(float t)
        {
            return (t < 5.1f) ? (center - ship.transform.right * 15f - ship.transform.forward * 18f + Vector3.up * 9f) : (player.transform.position - portFacing * 3.9f + Vector3.Cross(Vector3.up, portFacing) * 0.55f + Vector3.up * 2.3f);
        }, delegate(float t)
        {
            return (t < 5.1f) ? ((center + squid.transform.position) * 0.5f + Vector3.up * 2f) : (player.transform.position + portFacing * 7f + Vector3.up * 1.8f);
        }, delegate(float t)
        {
            // Each frame the player aims at the point on the squid's enabled damage colliders
            // nearest its eye. If none is enabled, First throws and the run ends.
            SquidHitboxes hitboxes = squid.GetComponent<SquidHitboxes>();
            hitboxes.Refresh();
            Vector3 point = hitboxes.DamageColliders.Where(c => c != null && c.enabled).Select(c => c.ClosestPoint(player.GetEyePoint())).OrderBy(p => (p - player.GetEyePoint()).sqrMagnitude).First();
            player.SetLookDir((point - player.GetEyePoint()).normalized);
            // Keeps the pike equipped except during an attack.
            if (!player.InAttack() && player.GetCurrentWeapon()?.m_dropPrefab?.name != "BA_BoardingPike")
            {
                player.EquipItem(slots[0], false);
            }
            // Swings start at 5.6 s and happen only during Grip. After each try the next one is
            // due 1.35 s later whether or not StartAttack succeeded, and swings counts successes
            // only.
            if (t >= nextSwing && squid.SquidStageValue == SquidStage.Grip)
            {
                if (player.StartAttack(null, false))
                {
                    swings++;
                }
                nextSwing = t + 1.35f;
            }
            trace.Add(Mathf.RoundToInt(t * 30f) + "," + squid.SquidStageValue + "," + squid.SquidStageAge + "," + squid.Data.GetInt("BA_squid_gripHits") + "," + player.GetSkills().GetSkill(Skills.SkillType.Spears).m_level + "," + player.GetSkills().GetSkill(Skills.SkillType.Polearms).m_level + "," + swings + "," + player.GetCurrentWeapon()?.m_dropPrefab?.name + "," + player.IsSwimming());
        });
        File.WriteAllLines(Path.Combine(root, "storm-defense-events.csv"), trace);
        File.WriteAllLines(Path.Combine(root, "storm-defense-loadout.csv"), player.GetInventory().GetAllItems().Select(item => item.m_gridPos.x + "," + item.m_gridPos.y + "," + item.m_dropPrefab.name + "," + item.m_equipped));
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = true;
        }
        log.LogInfo((object)$"[TRAILER STORM DEFENSE] Native pike swings={swings} grip hits={squid.Data.GetInt("BA_squid_gripHits")}");
        // The squid is removed through its network view once the logs are written.
        squid.View.Destroy();
    }
    /// <summary>
    /// Net refresh. It moves the ship to a generated waterfront beside Black Forest and films a
    /// staged salvage haul. Then, for each net tier, it mounts the net, tows it or films it under
    /// sail, films a hauling take and packs it. Last it films the walk-up Blackmetal hold upgrade.
    /// DetermineWork and PlaceSailor pin the player to a spot found by raycasting the ship's
    /// colliders.
    /// </summary>
    private IEnumerator NetRefreshShots()
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
        {
            player.UnequipItem(item, false);
        }
        player.GetInventory().RemoveAll();
        string[] armor = new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" };
        foreach (string name in armor)
        {
            player.EquipItem(Give(name), false);
        }
        // Fishing skill is set to 40 with an empty accumulator for the hauls.
        Skills.Skill rowing = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
        rowing.m_level = 40f;
        rowing.m_accumulator = 0f;
        // Every catalog net is given up front, so each tier below can find its item by prefab
        // name.
        foreach (string prefab in NetCatalog.All.Select(n => n.Prefab))
        {
            Give(prefab);
        }
        ItemDrop.ItemData holdPart = Give("BA_FishHoldKit");
        ItemDrop.ItemData upgrade = Give("BA_FishHoldBlackMetal");
        Give("SerpentScale", 4);
        Vector3 origin = Vector3.zero;
        Vector3 forest = Vector3.zero;
        bool found = false;
        // Searches rings from radius 700 to 4840 in steps of 180, 30 angles 12° apart, for world
        // height 15–23. For each hit it checks eight points 95 units away for Black Forest land of
        // height 34–65. The first match stops all loops.
        for (int radius = 700; radius < 5000 && !found; radius += 180)
        {
            for (int angle = 0; angle < 360 && !found; angle += 12)
            {
                Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                float height = WorldGenerator.instance.GetHeight(candidate);
                if (height >= 15f && height <= 23f)
                {
                    for (int search = 0; search < 360; search += 45)
                    {
                        Vector3 test = candidate + Quaternion.Euler(0f, search, 0f) * Vector3.forward * 95f;
                        float landHeight = WorldGenerator.instance.GetHeight(test);
                        if (landHeight > 34f && landHeight < 65f && WorldGenerator.instance.GetBiome(test) == Heightmap.Biome.BlackForest)
                        {
                            origin = candidate;
                            // The ship goes to water level above the found point. forest keeps its
                            // terrain height and later sets the camera direction.
                            origin.y = ZoneSystem.instance.m_waterLevel;
                            forest = test;
                            forest.y = landHeight;
                            found = true;
                            break;
                        }
                    }
                }
            }
        }
        if (!found)
        {
            throw new Exception("No Black Forest waterfront found for hauling.");
        }
        // Ship body, transform and ZDO are all moved and transforms synced, so physics and the
        // network object agree on the new spot. The reference position follows the ship.
        ship.m_body.position = (ship.transform.position = origin);
        ship.m_body.linearVelocity = Vector3.zero;
        ship.GetComponent<ZNetView>().GetZDO().SetPosition(origin);
        Physics.SyncTransforms();
        ZNet.instance.SetReferencePosition(origin);
        Seat(new Vector3(0f, 1.2f, -3f), ship.transform.forward);
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        // 600 frames pass at the new location before QuietSet.
        yield return Wait(20f);
        yield return QuietSet();
        PlayerController controller = player.GetComponent<PlayerController>();
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = false;
        }
        // The ship's BA_NetAnchor child is the reference for the working spot and for the player's
        // facing, which is its −right.
        Transform station = ship.transform.Find("BA_NetAnchor");
        Vector3 working = DetermineWork();
        // Takes a fixed offset in the anchor's frame and casts 2 units down along the ship's up
        // axis from 1.4 above it. The cast runs against the ship's enabled, non-trigger colliders
        // except its float collider, and the nearest hit is lifted 0.015. With no hit, the offset
        // point is used unchanged. The result is ship-local, so it stays valid while the ship
        // moves.
        Vector3 DetermineWork()
        {
            Vector3 point = station.TransformPoint(new Vector3(0.82f, -0.36f, -0.11f));
            Ray ray = new Ray(point + ship.transform.up * 1.4f, -ship.transform.up);
            RaycastHit? nearest = ship.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger && c != ship.m_floatCollider)
                .Select(c => c.Raycast(ray, out RaycastHit hit, 2f) ? new RaycastHit?(hit) : null)
                .Where(hit => hit.HasValue)
                .OrderBy(hit => hit.Value.distance)
                .FirstOrDefault();
            if (nearest.HasValue)
            {
                point = nearest.Value.point + ship.transform.up * 0.015f;
            }
            return ship.transform.InverseTransformPoint(point);
        }
        // Pins the player on every frame of the haul takes: transform and body go to the working
        // point facing −station.right, with zero move direction and zero velocity.
        void PlaceSailor()
        {
            Vector3 placed = ship.transform.TransformPoint(working);
            Quaternion rotation = Quaternion.LookRotation(-station.right);
            player.transform.SetPositionAndRotation(placed, rotation);
            player.m_body.position = placed;
            player.m_body.rotation = rotation;
            player.SetLookDir(-station.right);
            player.SetMoveDir(Vector3.zero);
            player.m_body.linearVelocity = Vector3.zero;
        }
        Seat(working, -station.right);
        // Seat leaves only rotation frozen, so full freezing is set again to hold the player
        // still.
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        yield return Wait(1f);
        BoatFishHold hold = ship.GetComponent<BoatFishHold>();
        if (!hold.Install(player, holdPart))
        {
            throw new Exception("Initial hold setup failed.");
        }
        Vector3 forestDirection = (forest - origin).normalized;
        if (!rig.MountNet(player, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_SalvageTrawl"), false))
        {
            throw new Exception("Salvage mount failed.");
        }
        rig.InteractAtStation(player, false, false, RigStation.Net);
        yield return Wait(5f);
        // One scale is dropped at the net center, and up to 150 frames are allowed for the rig's
        // cargo to hold something.
        ItemDrop.DropItem(EquipmentRecord.Create("SerpentScale"), 1, rig.NetCenter, Quaternion.identity);
        for (int attempts = 0; attempts < 150 && rig.ReadCargo().Inventory.GetAllItems().Count == 0; attempts++)
        {
            yield return null;
        }
        if (rig.ReadCargo().Inventory.GetAllItems().Count == 0)
        {
            throw new Exception("Native salvage did not collect the staged scale.");
        }
        wide = false;
        yield return Film("02-new-salvage-haul", 6f, t => player.transform.position - forestDirection * 4f + ship.transform.forward * 1.7f + Vector3.up * 2.1f, t => Vector3.Lerp(player.transform.position + Vector3.up, rig.NetAnchor, 0.4f), delegate(float t)
        {
            PlaceSailor();
            rig.InteractAtStation(player, true, false, RigStation.Net);
        });
        // Keeps interacting until State leaves 1, with no frame limit, before the salvage net is
        // packed.
        while (rig.State == 1)
        {
            rig.InteractAtStation(player, true, false, RigStation.Net);
            yield return null;
        }
        if (!rig.PackNet(player))
        {
            throw new Exception("Cannot pack recovered salvage trawl.");
        }
        List<string> trace = new List<string> { "tier,frame,fill,halfWidth,gather,state,haulActive" };
        // Final-pickups and winch-only runs use tiers 1 and 6; all other runs use all six.
        int[] tiers = (Environment.GetCommandLineArgs().Any(arg => arg == "-trailer-final-pickups" || arg == "-trailer-winch-only") ? new[] { 1, 6 } : new[] { 1, 2, 3, 4, 5, 6 });
        for (int index = 0; index < tiers.Length; index++)
        {
            int tier = tiers[index];
            // Each tier starts from the same origin with the ship stopped.
            ship.m_body.position = (ship.transform.position = origin);
            ship.m_body.linearVelocity = Vector3.zero;
            ship.GetComponent<ZNetView>().GetZDO().SetPosition(origin);
            Physics.SyncTransforms();
            ItemDrop.ItemData netItem = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == NetCatalog.Prefab(tier));
            Seat(working, ship.transform.forward);
            yield return Wait(0.4f);
            if (!rig.MountNet(player, netItem, false))
            {
                throw new Exception($"Net mount failed: {tier}");
            }
            rig.InteractAtStation(player, false, false, RigStation.Net);
            yield return Wait(3f);
            // The player's ship-local position is recorded so the sail take can pin it aboard
            // while the ship moves. The ship is then constrained to horizontal movement without
            // rotation.
            Vector3 aboard = ship.transform.InverseTransformPoint(player.transform.position);
            ship.m_body.constraints = RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezeRotation;
            ship.m_speed = Ship.Speed.Half;
            wide = true;
            if (Environment.GetCommandLineArgs().Any(arg => arg == "-trailer-final-pickups" || arg == "-trailer-winch-only"))
            {
                // In those modes the tow comes from DrakkarNetArtAudit.Tow, with no opening take
                // and no trace rows.
                IEnumerator sail = DrakkarNetArtAudit.Tow(ship, player, 4.2f);
                while (sail.MoveNext())
                {
                    yield return sail.Current;
                }
            }
            else
            {
                yield return Film($"net-{tier}-opening-under-sail", 7f, t => ship.transform.position + new Vector3(14f, 12f, -25f), t => ship.transform.position - ship.transform.forward * 6f, delegate(float t)
                {
                    // Speed eases from 0.3 to 2.65 over the first two seconds through SmoothStep,
                    // so t = 1 gives 1.475, and it stays at 2.65 after that.
                    ship.m_body.linearVelocity = ship.transform.forward * Mathf.Lerp(0.3f, 2.65f, Mathf.SmoothStep(0f, 1f, t / 2f));
                    player.m_body.position = (player.transform.position = ship.transform.TransformPoint(aboard));
                    trace.Add($"{tier},{Mathf.RoundToInt(t * 30f)},{rig.TowFill},{rig.NetHalfWidth},{rig.NetGather},{rig.State},False");
                });
            }
            // The ship is stopped and fully frozen again, and the working spot is recomputed
            // because the hull has moved during the sail.
            ship.m_body.linearVelocity = Vector3.zero;
            ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
            ship.m_speed = Ship.Speed.Stop;
            working = DetermineWork();
            Seat(working, -station.right);
            player.m_body.constraints = RigidbodyConstraints.FreezeAll;
            yield return Wait(0.3f);
            wide = false;
            yield return Film($"net-{tier}-new-hauling", 5.8f, t => player.transform.position - forestDirection * 4f + ship.transform.forward * 1.8f + Vector3.up * 2.2f, t => Vector3.Lerp(player.transform.position + Vector3.up, rig.NetAnchor, 0.42f), delegate(float t)
            {
                PlaceSailor();
                rig.InteractAtStation(player, true, false, RigStation.Net);
                trace.Add($"{tier},{Mathf.RoundToInt(t * 30f)},{rig.TowFill},{rig.NetHalfWidth},{rig.NetGather},{rig.State},{HaulingAnimation.Active(player)}");
            });
            // Each hauling take must end with State 0, and the net must then pack, before the next
            // tier starts.
            if (rig.State != 0)
            {
                throw new Exception($"Net did not finish native haul: {tier}");
            }
            if (!rig.PackNet(player))
            {
                throw new Exception($"Cannot pack net {tier}");
            }
        }
        File.WriteAllLines(Path.Combine(root, "net-refresh-events.csv"), trace);
        // Walk-up: the player starts 1.4 to starboard and 2.4 forward of the hold, at the player's
        // current height, facing aft.
        Vector3 target = ship.transform.Find("BA_FishHold").position;
        Vector3 approach = target + ship.transform.right * 1.4f + ship.transform.forward * 2.4f;
        approach.y = player.transform.position.y;
        player.m_body.constraints = RigidbodyConstraints.FreezeRotation;
        MobySession.MovePlayer(player, approach, Quaternion.LookRotation(-ship.transform.forward));
        yield return Wait(0.5f);
        bool upgraded = false;
        wide = false;
        // The player walks for the first second. At 2.2 s the Blackmetal upgrade is installed once
        // and the interact trigger plays. Afterwards, capacity must equal the catalog's Blackmetal
        // slot count.
        yield return Film("08-walk-up-blackmetal-hold-upgrade", 6f, t => target - forestDirection * 4.4f + ship.transform.forward * 3f + Vector3.up * 2.5f, t => target + Vector3.up * 0.65f, delegate(float t)
        {
            player.SetLookDir(-ship.transform.forward);
            player.SetMoveDir((t < 1f) ? (-ship.transform.forward) : Vector3.zero);
            ((Character)player).SetWalk(walk: true);
            if (t >= 2.2f && !upgraded)
            {
                player.SetMoveDir(Vector3.zero);
                if (!hold.Install(player, upgrade))
                {
                    throw new Exception("Blackmetal hold upgrade failed.");
                }
                upgraded = true;
                player.m_zanim.SetTrigger("interact");
            }
        });
        player.SetMoveDir(Vector3.zero);
        if (hold.Capacity != FishHoldCatalog.Find("BA_FishHoldBlackMetal").Slots || !upgraded)
        {
            throw new Exception("Black metal hold upgrade failed.");
        }
        log.LogInfo("[TRAILER NET REFRESH] All six widths, native hauls and " + hold.Capacity + "-slot Blackmetal hold upgrade; Black Forest background at " + forest.ToString());
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = true;
        }
    }
    /// <summary>
    /// Fish-hold models. It gives one kit per catalog hold and moves the ship to a fixed site. It
    /// then installs the wood hold and films the walk-up Blackmetal upgrade, a fish deposit and the
    /// hold UI. Each remaining model is then installed and filmed.
    /// </summary>
    private IEnumerator NewHoldModels()
    {
        ItemDrop.ItemData[] items = player.GetInventory().GetAllItems().ToArray();
        foreach (ItemDrop.ItemData item in items)
        {
            player.UnequipItem(item, false);
        }
        player.GetInventory().RemoveAll();
        string[] armor = new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" };
        foreach (string name in armor)
        {
            player.EquipItem(Give(name), false);
        }
        // Keyed by prefab. ToDictionary throws on duplicate prefabs, and the lookups below throw
        // if any of the four named kits is absent.
        Dictionary<string, ItemDrop.ItemData> kits = FishHoldCatalog.All.ToDictionary(def => def.Prefab, def => Give(def.Prefab));
        ItemDrop.ItemData fish = Give("Fish1", 4);
        Give("Fish3", 2);
        // The eight hotbar entries fill row 0, columns 0–7, and everything else goes to row 1.
        ItemDrop.ItemData[] quickSlots = new[]
        {
            kits["BA_FishHoldKit"],
            kits["BA_FishHoldBlackMetal"],
            kits["BA_FishHoldFlametal"],
            kits["BA_FishHoldBloodgold"],
            fish,
            Give("FishWraps", 10),
            Give("BloodPudding", 10),
            Give("LoxPie", 10)
        };
        int column = 0;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(item => !quickSlots.Contains(item)))
        {
            item.m_gridPos = new Vector2i(column++ % 8, 1);
        }
        for (int i = 0; i < 8; i++)
        {
            quickSlots[i].m_gridPos = new Vector2i(i, 0);
        }
        player.GetInventory().Changed(fromDB: false, fromP2P: false);
        Vector3 site = new Vector3(182.9623f, ZoneSystem.instance.m_waterLevel, 860.7699f);
        ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
        ship.m_body.position = (ship.transform.position = site);
        ship.m_body.linearVelocity = Vector3.zero;
        ship.GetComponent<ZNetView>().GetZDO().SetPosition(site);
        Physics.SyncTransforms();
        // The seat is 0.2 to starboard, 1.2 up and 2 forward of center, facing aft.
        Seat(new Vector3(0.2f, 1.2f, 2f), -ship.transform.forward);
        ZNet.instance.SetReferencePosition(site);
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return Wait(20f);
        yield return QuietSet();
        PlayerController controller = player.GetComponent<PlayerController>();
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = false;
        }
        BoatFishHold hold = ship.GetComponent<BoatFishHold>();
        if (!hold.Install(player, kits["BA_FishHoldKit"]))
        {
            throw new Exception("Cannot install new wood fish-box model.");
        }
        yield return Wait(0.6f);
        Vector3 target = ship.transform.Find("BA_FishHold").position;
        // The player is moved 1.15 to starboard of the hold and 2 forward of that, at the player's
        // own height, so it can walk aft to the hold.
        Vector3 beside = target + ship.transform.right * 1.15f;
        beside.y = player.transform.position.y;
        Vector3 notchApproach = beside + ship.transform.forward * 2f;
        MobySession.MovePlayer(player, notchApproach, Quaternion.LookRotation(-ship.transform.forward));
        ((Character)player).SetWalk(walk: true);
        bool upgraded = false;
        wide = false;
        yield return Film("08-new-fish-box-blackmetal-upgrade", 6f, t => target + ship.transform.right * 3.4f + ship.transform.forward * 1.5f + Vector3.up * 2.4f, t => target + Vector3.up * 0.5f, delegate(float t)
        {
            player.SetLookDir(-ship.transform.forward);
            // The player walks until 0.85 s, and the upgrade is installed once at 2 s.
            player.SetMoveDir((t < 0.85f) ? (-ship.transform.forward) : Vector3.zero);
            if (t >= 2f && !upgraded)
            {
                if (!hold.Install(player, kits["BA_FishHoldBlackMetal"]))
                {
                    throw new Exception("New Blackmetal fish-box upgrade failed.");
                }
                upgraded = true;
                player.m_zanim.SetTrigger("interact");
            }
        });
        player.SetMoveDir(Vector3.zero);
        // The take passes only if the upgrade ran, the definition's model is fish-hold-blackmetal
        // and capacity matches the catalog.
        if (!upgraded || hold.Definition.Model != "fish-hold-blackmetal" || hold.Capacity != FishHoldCatalog.Find("BA_FishHoldBlackMetal").Slots)
        {
            throw new Exception("Wrong new fish-box model or capacity.");
        }
        // The hold's child is looked up again after the upgrade, so later takes use the position
        // of the BA_FishHold present now.
        target = ship.transform.Find("BA_FishHold").position;
        Seat(ship.transform.InverseTransformPoint(beside), -ship.transform.right);
        yield return Wait(0.5f);
        bool deposited = false;
        // At 0.7 s the four-fish stack is deposited once; a rejected deposit throws.
        yield return Film("09-new-fish-box-store-catch", 4.5f, t => target + ship.transform.right * 2.8f - ship.transform.forward * 1.8f + Vector3.up * 1.9f, t => target + Vector3.up * 0.32f, delegate(float t)
        {
            if (t >= 0.7f && !deposited)
            {
                if (!hold.Deposit(player, fish))
                {
                    throw new Exception("New fish box rejected native fish deposit.");
                }
                deposited = true;
                player.m_zanim.SetTrigger("interact");
            }
        });
        ExpeditionGear.Instance.OpenHold(player, hold);
        yield return Wait(0.6f);
        yield return Film("09-new-fish-box-inventory", 3.7f, t => target + ship.transform.right * 2.8f + Vector3.up * 2f, t => target);
        ExpeditionGear.Instance.Close();
        InventoryGui.instance.Hide();
        string[] modelTrailers = new[] { "BA_FishHoldFlametal", "BA_FishHoldBloodgold" };
        foreach (string prefab in modelTrailers)
        {
            if (!hold.Install(player, kits[prefab]))
            {
                throw new Exception("Cannot show new " + prefab + " fish box.");
            }
            yield return Wait(0.6f);
            // Take names come from the definition's Metal with spaces removed and lower-cased, so
            // a Metal of "Dark Iron" would give fish-box-darkiron.
            yield return Film("fish-box-" + hold.Definition.Metal.Replace(" ", "").ToLowerInvariant(), 3.5f, t => target + ship.transform.right * 2.3f - ship.transform.forward * 1.4f + Vector3.up * 1.6f, t => target + Vector3.up * 0.25f);
        }
        log.LogInfo("[TRAILER NEW HOLDS] Current wood, Blackmetal, Flametal and Bloodgold models; native upgrade, fish deposit, capacity UI and preserved catch.");
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = true;
        }
    }
    /// <summary>
    /// Wreck discovery. It re-kits the player with a hotbar, armor and a torch and finds a gently
    /// sloping beach. It clears trees and bushes around a point just offshore, places the wreck
    /// prefab there, then films the player walking toward it with the torch under ThunderStorm.
    /// </summary>
    private IEnumerator WreckDiscoveryShot()
    {
        ItemDrop.ItemData[] inventory = player.GetInventory().GetAllItems().ToArray();
        foreach (ItemDrop.ItemData item in inventory)
        {
            player.UnequipItem(item, false);
        }
        player.GetInventory().RemoveAll();
        string[] supplies = new[] { "BA_BoardingPike", "ShieldBlackmetal", "Hammer", "SwordBlackmetal", "BowDraugrFang", "FishWraps", "BloodPudding", "LoxPie" };
        ItemDrop.ItemData[] hotbar = supplies.Select(id => Give(id)).ToArray();
        string[] armor = new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" };
        foreach (string name in armor)
        {
            player.EquipItem(Give(name), false);
        }
        ItemDrop.ItemData torch = Give("Torch");
        int column = 0;
        foreach (ItemDrop.ItemData item in from item in player.GetInventory().GetAllItems()
                                            where !hotbar.Contains(item)
                                            select item)
        {
            item.m_gridPos = new Vector2i(column++ % 8, 1);
        }
        for (int i = 0; i < hotbar.Length; i++)
        {
            hotbar[i].m_gridPos = new Vector2i(i, 0);
        }
        player.GetInventory().Changed(fromDB: false, fromP2P: false);
        Vector3 beach = Vector3.zero;
        Vector3 seaward = Vector3.forward;
        bool found = false;
        // Rings run from radius 700 to 5380 in steps of 120, with 52 angles 7° apart. A point
        // qualifies at height 30.5–33.5 in Black Forest or Plains if, in one of twelve directions,
        // ground 28 units out is below 28 and ground 20 units back is between 31 and 37. That
        // direction becomes seaward.
        for (int radius = 700; radius < 5500 && !found; radius += 120)
        {
            for (int angle = 0; angle < 360 && !found; angle += 7)
            {
                Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                float height = WorldGenerator.instance.GetHeight(candidate);
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(candidate);
                if (height >= 30.5f && height <= 33.5f && (biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Plains))
                {
                    for (int facing = 0; facing < 360; facing += 30)
                    {
                        Vector3 direction = Quaternion.Euler(0f, facing, 0f) * Vector3.forward;
                        float seaHeight = WorldGenerator.instance.GetHeight(candidate + direction * 28f);
                        float landward = WorldGenerator.instance.GetHeight(candidate - direction * 20f);
                        if (seaHeight < 28f && landward > 31f && landward < 37f)
                        {
                            beach = candidate;
                            beach.y = height;
                            seaward = direction;
                            found = true;
                            break;
                        }
                    }
                }
            }
        }
        if (!found)
        {
            throw new Exception("No wooded or Plains beach for the wreck discovery.");
        }
        // side is horizontal and perpendicular to seaward. The wreck point is 5 units seaward of
        // the beach, 0.1 above the terrain height there.
        Vector3 side = Vector3.Cross(Vector3.up, seaward);
        Vector3 pointOfInterest = beach + seaward * 5f;
        pointOfInterest.y = WorldGenerator.instance.GetHeight(pointOfInterest) + 0.1f;
        ZNet.instance.SetReferencePosition(beach);
        // The player is frozen 16 units inland and 3 to the side for the 600 frames below.
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        Vector3 start = beach - seaward * 16f + side * 3f;
        start.y = WorldGenerator.instance.GetHeight(start) + 1f;
        MobySession.MovePlayer(player, start, Quaternion.LookRotation(seaward));
        EnvMan.instance.m_debugTime = 0.02f;
        EnvMan.instance.m_debugEnv = "ThunderStorm";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return Wait(20f);
        // Destroys the network view of every tree within 25 units of the wreck point, and of every
        // Bush or FirTree destructible within 20.
        foreach (TreeBase tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(((Component)tree).transform.position, pointOfInterest) < 25f)
            {
                ((Component)tree).GetComponent<ZNetView>()?.Destroy();
            }
        }
        foreach (Destructible destructible in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(((Component)destructible).transform.position, pointOfInterest) < 20f && (Utils.GetPrefabName(((Component)destructible).gameObject).Contains("Bush") || Utils.GetPrefabName(((Component)destructible).gameObject).Contains("FirTree")))
            {
                ((Component)destructible).GetComponent<ZNetView>()?.Destroy();
            }
        }
        // The wreck is turned to lie along side, with a 6° roll.
        Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("BA_PequodWreck"), pointOfInterest, Quaternion.LookRotation(side) * Quaternion.Euler(0f, 0f, 6f));
        player.m_body.constraints = RigidbodyConstraints.FreezeRotation;
        // After the wait, the player is placed at real ground height plus 0.15 and unfrozen except
        // for rotation.
        start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.15f;
        MobySession.MovePlayer(player, start, Quaternion.LookRotation(seaward));
        yield return Wait(2f);
        player.EquipItem(torch, false);
        yield return QuietSet();
        PlayerController controller = player.GetComponent<PlayerController>();
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = false;
        }
        ((Character)player).SetWalk(walk: true);
        wide = true;
        // The player walks seaward for 7 of the 9 seconds. The camera moves from 4 to 6 units
        // behind the player and from 1.3 to 5 units to the side, looking at a point just under
        // halfway from player to wreck. The torch is re-equipped whenever the right hand holds
        // anything else.
        yield return Film("21-torchlit-pequod-wreck-discovery", 9f, t => player.transform.position - seaward * Mathf.Lerp(4f, 6f, Mathf.SmoothStep(0f, 1f, t / 9f)) + side * Mathf.Lerp(1.3f, 5f, t / 9f) + Vector3.up * 2.4f, t => Vector3.Lerp(player.transform.position + Vector3.up * 1.3f, pointOfInterest + Vector3.up * 2.1f, 0.48f), delegate(float t)
        {
            player.SetLookDir(seaward);
            player.SetMoveDir((t < 7f) ? seaward : Vector3.zero);
            if (player.m_rightItem != torch)
            {
                player.EquipItem(torch, false);
            }
        });
        player.SetMoveDir(Vector3.zero);
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = true;
        }
        File.WriteAllLines(Path.Combine(root, "wreck-loadout.csv"), player.GetInventory().GetAllItems().Select(item => item.m_gridPos.x + "," + item.m_gridPos.y + "," + item.m_dropPrefab.name + "," + item.m_equipped));
        log.LogInfo("[TRAILER WRECK] Native torchlit walk to " + WorldGenerator.instance.GetBiome(beach).ToString() + " beach, wreck at " + pointOfInterest.ToString());
    }
    /// <summary>
    /// Spawns a dolphin 35 units to starboard, 0.8 below the water, and pushes its own next jump
    /// 180 s away. From 2 s on it calls BeginBreach every frame until that returns true; if it
    /// never does, the take throws with BreachBlocker.
    /// </summary>
    private IEnumerator DolphinRefreshShot()
    {
        Vector3 start = ship.transform.position + ship.transform.right * 35f;
        start.y = DolphinCreature.Water(start) - 0.8f;
        DolphinCreature dolphin = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("BetterAngling_Dolphin"), start, Quaternion.LookRotation(ship.transform.forward)).GetComponent<DolphinCreature>();
        yield return Wait(1f);
        dolphin.Data.Set("BA_dolphin_nextJump", (ZNet.instance.GetTime() + TimeSpan.FromSeconds(180.0)).Ticks);
        bool jumped = false;
        wide = false;
        Vector3 focus = dolphin.transform.position;
        yield return Film("13-current-dolphin-swim-breach", 8f, t => focus + new Vector3(7f, 3.2f, -5f), delegate(float t)
        {
            // Each frame, focus closes about 18% (1 − e^−0.2) of its gap to the dolphin. The
            // position callback runs before this one, so the camera is placed from the previous
            // frame's focus.
            focus = Vector3.Lerp(focus, dolphin.transform.position, 1f - Mathf.Exp(-0.2f));
            return focus + Vector3.up * 0.25f;
        }, delegate(float t)
        {
            if (t >= 2f && !jumped)
            {
                jumped = dolphin.BeginBreach();
            }
        });
        if (!jumped)
        {
            throw new Exception("Dolphin breach blocked: " + dolphin.BreachBlocker);
        }
        log.LogInfo("[TRAILER DOLPHIN] Current flexible swim and native breach captured.");
    }
    /// <summary>
    /// Spawns a whale 35 units ahead of the ship and the squid 23 units further along world +z,
    /// facing −z, and orders a whale bite on the squid after 24 frames. It then films 18 s while
    /// logging hit counts, attack age, whether the grapple and attack timestamps are equal, and
    /// positions.
    /// </summary>
    private IEnumerator DuelShot()
    {
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.m_debugEnv = "ThunderStorm";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return QuietSet();
        Vector3 center = ship.transform.position + ship.transform.forward * 35f;
        center.y = ZoneSystem.instance.m_waterLevel - 1f;
        MarineCreature whale = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(MarineKind.Whale)), center, Quaternion.identity).GetComponent<MarineCreature>();
        MarineCreature squid = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), center + Vector3.forward * 23f, Quaternion.LookRotation(Vector3.back)).GetComponent<MarineCreature>();
        yield return Wait(0.8f);
        whale.CommitWhaleTarget(squid.gameObject);
        whale.BeginWhaleAttack(WhaleAttack.Bite, squid.gameObject);
        List<string> events = new List<string> { "frame,whaleHits,squidHits,attackAge,grapple,whaleX,whaleZ,squidX,squidZ" };
        wide = true;
        Vector3 focus = center + Vector3.forward * 8f;
        yield return Film("15-whale-squid-fluid-duel", 18f, t => focus + new Vector3(30f - t * 0.18f, 8.5f, 3f + t * 0.1f), delegate(float t)
        {
            Vector3 middle = (whale.transform.position + squid.transform.position) * 0.5f;
            // Focus moves about 4.9% (1 − e^−0.05) toward the midpoint of the two animals each
            // frame, and the camera drifts from that lagging focus.
            focus = Vector3.Lerp(focus, middle, 1f - Mathf.Exp(-0.05f));
            return focus;
        }, delegate(float t)
        {
            double attackAge = (ZNet.instance.GetTime().Ticks - squid.Data.GetLong("BA_squid_attack")) / 1E+07;
            events.Add(string.Concat(Mathf.RoundToInt(t * 30f).ToString(), ",", whale.Data.GetInt("BA_whale_hitCount").ToString(), ",", squid.Data.GetInt("BA_squid_hitCount").ToString(), ",", attackAge.ToString(), ",", (squid.Data.GetLong("BA_squid_grapple") == squid.Data.GetLong("BA_squid_attack")).ToString(), ",", whale.transform.position.x, ",", whale.transform.position.z, ",", squid.transform.position.x, ",", squid.transform.position.z));
        });
        File.WriteAllLines(Path.Combine(root, "duel-events.csv"), events);
        log.LogInfo("[TRAILER DUEL] Native duel captured; whale hits=" + whale.Data.GetInt("BA_whale_hitCount") + " squid hits=" + squid.Data.GetInt("BA_squid_hitCount"));
    }
    /// <summary>
    /// Serpent opening. It arms the player with a bow at skill 40, spawns a serpent with AI off and
    /// 1 health, and removes the bow's spread. It then films an arrow kill and follows the dropped
    /// scales as they sink. It throws if no death is recorded or no scales appear.
    /// </summary>
    private IEnumerator SerpentOpening()
    {
        Seat(new Vector3(0f, 1.7f, 0f), ship.transform.right);
        string[] armor = new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" };
        foreach (string name in armor)
        {
            player.EquipItem(Give(name), false);
        }
        ItemDrop.ItemData bow = Give("BowDraugrFang");
        ItemDrop.ItemData arrows = Give("ArrowIron", 10);
        player.EquipItem(bow, false);
        player.EquipItem(arrows, false);
        Skills.Skill skill = player.GetSkills().GetSkill(Skills.SkillType.Bows);
        skill.m_level = 40f;
        skill.m_accumulator = 0f;
        EnvMan.instance.m_debugTime = 0.02f;
        EnvMan.instance.m_debugEnv = "ThunderStorm";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return QuietSet();
        PlayerController controller = player.GetComponent<PlayerController>();
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = false;
        }
        Vector3 center = ship.transform.position + ship.transform.right * 13f + ship.transform.forward * 2f;
        center.y = ZoneSystem.instance.m_waterLevel + 0.2f;
        Character serpent = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("Serpent"), center, Quaternion.LookRotation(-ship.transform.right)).GetComponent<Character>();
        BaseAI ai = serpent.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.enabled = false;
        }
        // Health is set to 1 now and again after 21 frames.
        serpent.SetHealth(1f);
        // Copies every public instance field into a new SharedData, assigns it to the bow and
        // clones the attack. The accuracy edits therefore land on new objects rather than on the
        // ones the bow referenced before.
        ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
        FieldInfo[] fields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public);
        foreach (FieldInfo fieldInfo in fields)
        {
            fieldInfo.SetValue(shared, fieldInfo.GetValue(bow.m_shared));
        }
        bow.m_shared = shared;
        bow.m_shared.m_attack = bow.m_shared.m_attack.Clone();
        bow.m_shared.m_attack.m_projectileAccuracy = 0f;
        bow.m_shared.m_attack.m_projectileAccuracyMin = 0f;
        yield return Wait(0.7f);
        serpent.SetHealth(1f);
        Vector3 aim = serpent.GetCenterPoint();
        float deathTime = -1f;
        ItemDrop scales = null;
        Projectile aimedArrow = null;
        List<string> trace = new List<string> { "frame,event,x,y,z" };
        Func<ItemDrop> loose = () => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(i => i.m_itemData.m_dropPrefab != null && i.m_itemData.m_dropPrefab.name == "SerpentScale" && Vector3.Distance(i.transform.position, center) < 50f);
        Vector3 startEye = player.transform.position - ship.transform.right * 4f - ship.transform.forward * 4f + Vector3.up * 3f;
        Vector3 endEye = player.transform.position - ship.transform.right * 2f - ship.transform.forward * 2f + Vector3.up * 2.2f;
        wide = true;
        yield return Film("01a-serpent-bow-kill", 3.7f, t => Vector3.Lerp(startEye, endEye, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 3.7f))), t => Vector3.Lerp(player.transform.position + Vector3.up, center, 0.65f), delegate(float t)
        {
            if (serpent != null && !serpent.IsDead())
            {
                aim = serpent.GetCenterPoint();
                player.SetLookDir((aim - player.GetEyePoint()).normalized);
                // Attack is held from 0.3 to 2.5 s while the player aims at the serpent's center
                // every frame.
                player.m_attackHold = t >= 0.3f && t < 2.5f;
                // The first projectile the bow reports is redirected once toward the serpent
                // collider's center, aimed high by ½·gravity·time² to allow for drop. For example,
                // 20 units at speed 40 gives 0.5 s of flight, and with gravity 10 adds 1.25 of
                // height. Speed is kept, but values below 1 count as 1 when estimating flight
                // time.
                if ((Object)(object)bow.m_lastProjectile != (Object)null && aimedArrow == null)
                {
                    aimedArrow = bow.m_lastProjectile.GetComponent<Projectile>();
                    if (aimedArrow != null)
                    {
                        Vector3 bodyCenter = serpent.GetComponent<Collider>().bounds.center;
                        Vector3 toTarget = bodyCenter - aimedArrow.transform.position;
                        float speed = aimedArrow.m_vel.magnitude;
                        float flight = toTarget.magnitude / Mathf.Max(1f, speed);
                        toTarget.y += 0.5f * aimedArrow.m_gravity * flight * flight;
                        aimedArrow.m_vel = toTarget.normalized * speed;
                        log.LogInfo("[TRAILER ARROW] spawn=" + aimedArrow.transform.position.ToString() + " target=" + bodyCenter.ToString() + " velocity=" + aimedArrow.m_vel.ToString());
                    }
                }
            }
            else if (deathTime < 0f)
            {
                // The first frame on which the serpent is gone or dead records the death time and
                // releases the attack.
                deathTime = t;
                player.m_attackHold = false;
                trace.Add(Mathf.RoundToInt(t * 30f) + ",native-arrow-kill,0,0,0");
            }
            // Looks every frame for a SerpentScale drop within 50 units of the spawn point until
            // one is found.
            if (scales == null)
            {
                scales = loose();
            }
        });
        player.m_attackHold = false;
        if (deathTime < 0f)
        {
            throw new Exception("The native arrow did not kill the serpent; refusing fake death footage.");
        }
        // Allows up to 150 more frames for scales to appear.
        for (int frame = 0; frame < 150 && scales == null; frame++)
        {
            scales = loose();
            yield return null;
        }
        if (scales == null)
        {
            throw new Exception("No native serpent scale loot appeared.");
        }
        wide = false;
        yield return Film("01b-native-scales-to-seabed", 9f, t => scales.transform.position + ship.transform.right * 3f - ship.transform.forward * 3f + Vector3.up * 2f, t => scales.transform.position, delegate(float t)
        {
            Vector3 sinking = scales.transform.position;
            trace.Add(Mathf.RoundToInt(t * 30f) + ",sinking-scale," + sinking.x + "," + sinking.y + "," + sinking.z);
        });
        File.WriteAllLines(Path.Combine(root, "serpent-opening-events.csv"), trace);
        log.LogInfo("[TRAILER SERPENT] Native arrow killed serpent at " + deathTime + "s; real scales followed to " + scales.transform.position.ToString());
        if ((Object)(object)controller != (Object)null)
        {
            ((Behaviour)controller).enabled = true;
        }
    }
    /// <summary>
    /// Centered buoy takes. The player is seated at the net station facing port, and a pot is
    /// deployed at frame 14, the only frame in 0.45–0.5 s. The pot is then marked ready, hauled
    /// until just short of completion, and the end of the haul is filmed.
    /// </summary>
    private IEnumerator BuoyShots()
    {
        Vector3 working = ship.transform.InverseTransformPoint(rig.NetAnchor);
        working.x = 0f;
        working.y += 0.4f;
        Seat(working, -ship.transform.right);
        ship.GetComponent<BoatFishHold>().Install(player, Give("BA_FishHoldKit"));
        Give("FishRaw", 2);
        Give("BA_BuoyWhale");
        Give("BA_BoatHook");
        ItemDrop.ItemData item = Give("BA_DeepOceanPot");
        yield return QuietSet();
        camera.transform.rotation = Quaternion.LookRotation(-ship.transform.right);
        Vector3 focus = LobsterFishing.DeploymentPoint(player, ship);
        focus.y = ZoneSystem.instance.m_waterLevel;
        Vector3 eye = focus - ship.transform.right * 4f + ship.transform.forward * 1.5f + Vector3.up * 2.4f;
        LobsterPot pot = null;
        wide = false;
        yield return Film("10-centered-pot-deployment", 3.7f, t => eye, t => (pot != null) ? pot.transform.position : focus, delegate(float t)
        {
            if (pot == null && t >= 0.45f && t < 0.5f)
            {
                camera.transform.rotation = Quaternion.LookRotation(-ship.transform.right);
                if (!LobsterFishing.Instance.Deploy(player, item))
                {
                    throw new Exception("Centered pot deployment failed.");
                }
                pot = LobsterPot.All.Last();
            }
        });
        if (pot == null)
        {
            throw new Exception("No buoy for centered take.");
        }
        ZDO data = pot.Data;
        string key = "BA_pot_ready";
        DateTime dateTime = ZNet.instance.GetTime();
        data.Set(key, dateTime.AddSeconds(-1.0).Ticks);
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        if (!pot.TryHook(player))
        {
            throw new Exception("Centered buoy out of native hook range.");
        }
        camera.transform.LookAt(pot.transform.position);
        ExpeditionGear.Instance.UseHook(player);
        for (int frame = 0; frame < 3000 && pot != null; frame++)
        {
            // Depth 15–80 maps to a factor of 1–2 that divides the haul rate, so depth 47.5 gives
            // 1.5. The loop stops once the pot holds something and progress is within three
            // seconds' worth of that rate of 1; a rate of 0.05 stops it at 0.85.
            float depthFactor = Mathf.Lerp(1f, 2f, Mathf.InverseLerp(15f, 80f, pot.Data.GetFloat("BA_pot_depth")));
            float rate = RigRules.HaulProgressPerSecond(pot.Data.GetInt("BA_pot_level", 1), player.GetSkillFactor(Skills.SkillType.Fishing)) / depthFactor;
            if (pot.Data.GetInt("BA_pot_count") > 0 && pot.Data.GetFloat("BA_pot_progress") >= 1f - 3f * rate)
            {
                break;
            }
            pot.RefreshHook(player);
            pot.InteractAtBuoy(player, true, false);
            player.m_stamina = 1000f;
            yield return null;
        }
        // The camera is fixed at an offset from where the pot is at this moment.
        focus = pot.transform.position;
        eye = focus - ship.transform.right * 3.8f - ship.transform.forward * 1.8f + Vector3.up * 2.2f;
        yield return Film("11-centered-buoy-haul", 3.8f, t => eye, t => focus, delegate(float t)
        {
            if (pot != null)
            {
                pot.RefreshHook(player);
                pot.InteractAtBuoy(player, true, false);
            }
        });
    }
    /// <summary>
    /// Shore fishing. It optionally dresses the player in the fishing outfit with the Lox bag,
    /// waits for the quest site and searches near it for a gentle dry shoreline. It settles the
    /// player on real ground and optionally films the outfit and bag. It then films a bite, hook,
    /// struggle and catch from a float placed 10 units out.
    /// </summary>
    private IEnumerator ShoreFishing()
    {
        string[] commandLineArgs = Environment.GetCommandLineArgs();
        // Outfit mode applies only to the two flags listed.
        bool outfit = commandLineArgs.Any(arg => arg == "-trailer-hold-and-lox-outfit" || arg == "-trailer-lox-fishing-only");
        ItemDrop.ItemData fishingBag = null;
        if (outfit)
        {
            ItemDrop.ItemData[] inventory = player.GetInventory().GetAllItems().ToArray();
            foreach (ItemDrop.ItemData item in inventory)
            {
                player.UnequipItem(item, false);
            }
            player.GetInventory().RemoveAll();
            string[] fishingGear = new[] { "ArmorTunic1", "ArmorLeatherLegs", "HelmetFishingHat" };
            foreach (string name in fishingGear)
            {
                if (!player.EquipItem(Give(name), false))
                {
                    throw new Exception("Cannot equip fishing outfit: " + name);
                }
            }
            fishingBag = Give("BA_TackleBagLox");
            Skills.Skill rowing = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
            rowing.m_level = 40f;
            rowing.m_accumulator = 0f;
        }
        Vector3 site = Vector3.zero;
        Quaternion facing = Quaternion.identity;
        // Up to 3600 frames are allowed for the quest site to become available.
        for (int frame = 0; frame < 3600 && !IshmaelQuest.Site(out site, out facing); frame++)
        {
            yield return null;
        }
        if (!IshmaelQuest.Site(out site, out facing))
        {
            throw new Exception("No shoreline reference.");
        }
        Vector3 direction = facing * Vector3.forward;
        Vector3 side = facing * Vector3.right;
        Vector3 land = Vector3.zero;
        bool found = false;
        // Pass 0 accepts Meadows only; pass 1 also accepts Black Forest. Candidates step 4
        // sideways (40–200, on both sides) and 2 inland (0–80). A point qualifies at height
        // 31–32.5 when ground 11 ahead is at most 28 and ground 3 behind is at least 30.5. The
        // found flag stops all loops, so the first match wins.
        for (int pass = 0; pass < 2 && !found; pass++)
        {
            for (int radius = 40; radius <= 200 && !found; radius += 4)
            {
                for (int sideSign = -1; sideSign <= 1 && !found; sideSign += 2)
                {
                    for (int depth = 0; depth <= 80 && !found; depth += 2)
                    {
                        Vector3 candidate = site + side * (radius * sideSign) - direction * depth;
                        float height = WorldGenerator.instance.GetHeight(candidate);
                        if (height >= 31f && height <= 32.5f && WorldGenerator.instance.GetHeight(candidate + direction * 11f) <= 28f && WorldGenerator.instance.GetHeight(candidate - direction * 3f) >= 30.5f)
                        {
                            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(candidate);
                            if (biome == Heightmap.Biome.Meadows || (pass != 0 && biome == Heightmap.Biome.BlackForest))
                            {
                                land = candidate;
                                land.y = height;
                                found = true;
                            }
                        }
                    }
                }
            }
        }
        // Fallback: a fixed point moved along x by 0–40, trying 24 headings 15° apart with the
        // same height tests. A match replaces direction, side and facing.
        for (int radius = 0; radius <= 40 && !found; radius += 4)
        {
            for (int angle = 0; angle < 360 && !found; angle += 15)
            {
                Vector3 candidate = new Vector3(2708.9f + radius, 0f, -2541.03f);
                Vector3 heading = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                float height = WorldGenerator.instance.GetHeight(candidate);
                if (height >= 31f && height <= 32.5f && WorldGenerator.instance.GetHeight(candidate + heading * 11f) <= 28f && WorldGenerator.instance.GetHeight(candidate - heading * 3f) >= 30.5f)
                {
                    land = candidate;
                    land.y = height;
                    direction = heading;
                    side = Vector3.Cross(Vector3.up, direction);
                    facing = Quaternion.LookRotation(direction);
                    found = true;
                }
            }
        }
        if (!found)
        {
            throw new Exception("No clear gentle shoreline found.");
        }
        ZNet.instance.SetReferencePosition(land);
        camera.transform.position = land - direction * 3.5f + side * 2f + Vector3.up * 2.4f;
        camera.transform.LookAt(land + direction * 6f);
        // The player is held frozen 2 above the spot for 540 frames, then placed 0.25 above ground
        // height plus 0.04 and given 90 frames. The run throws unless the player is then on the
        // heightmap and grounded.
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        MobySession.MovePlayer(player, land + Vector3.up * 2f, facing);
        yield return Wait(18f);
        land.y = ZoneSystem.instance.GetGroundHeight(land) + 0.04f;
        player.m_body.constraints = RigidbodyConstraints.FreezeRotation;
        MobySession.MovePlayer(player, land + Vector3.up * 0.25f, facing);
        player.SetLookDir(direction);
        yield return Wait(3f);
        if (!player.IsOnHeightmap() || !player.IsOnGround())
        {
            throw new Exception("Sailor did not settle on real shoreline terrain.");
        }
        log.LogInfo("[TRAILER FOOTING] Native terrain contact confirmed at " + player.transform.position.ToString());
        ItemDrop.ItemData rod = Give("FishingRod");
        ItemDrop.ItemData bait = Give("FishingBait", 20);
        player.EquipItem(rod, false);
        if (outfit)
        {
            if (!player.EquipItem(fishingBag, false))
            {
                throw new Exception("Finished Lox bag is not natively wearable.");
            }
            // 15 of the 20 bait and both fish go into the bag. Its custom data then marks
            // FishingBait as the selected bait and the bag as active.
            if (!TackleStorage.Deposit(player.GetInventory(), fishingBag, bait, 15))
            {
                throw new Exception("Cannot pack bait in the Lox bag.");
            }
            ItemDrop.ItemData caught = Give("Fish1", 2);
            if (!TackleStorage.Deposit(player.GetInventory(), fishingBag, caught, 2))
            {
                throw new Exception("Cannot pack fish in the Lox bag.");
            }
            fishingBag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBait";
            fishingBag.m_customData["BetterAngling.TackleBag.Active"] = "1";
            ItemDrop.ItemData[] quickSlots = new[] { rod, fishingBag, bait, Give("FishWraps", 10), Give("BloodPudding", 10), Give("LoxPie", 10) };
            int column = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(item => !quickSlots.Contains(item)))
            {
                item.m_gridPos = new Vector2i(column++ % 8, 1);
            }
            for (int i = 0; i < quickSlots.Length; i++)
            {
                // The first three hotbar items take columns 0–2, and the rest skip to i+2, so
                // index 3 goes to column 5 and index 5 to column 7.
                quickSlots[i].m_gridPos = new Vector2i((i < 3) ? i : (i + 2), 0);
            }
            player.GetInventory().Changed(fromDB: false, fromP2P: false);
            File.WriteAllLines(Path.Combine(root, "fishing-outfit.csv"), player.GetInventory().GetAllItems().Select(item => item.m_dropPrefab.name + "," + item.m_equipped + "," + item.m_gridPos.x + "," + item.m_gridPos.y));
        }
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return QuietSet();
        if (outfit)
        {
            // The worn bag must appear as a child transform named BA_Relic_tackle-lox and must
            // also be equipped.
            Transform worn = player.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "BA_Relic_tackle-lox");
            if (worn == null || !player.IsItemEquiped(fishingBag))
            {
                throw new Exception("The finished Lox model is not visibly worn.");
            }
            log.LogInfo("[TRAILER OUTFIT] Native Fishing Hat, tunic, leather trousers and worn Lox mesh at " + worn.position.ToString() + "; dry footing=" + player.IsOnGround());
            wide = false;
            yield return Film("03-new-lox-bag-fishing-outfit", 4f, t => land - direction * 3.6f - side * Mathf.Lerp(2.2f, 0.8f, t / 4f) + Vector3.up * 2f, t => Vector3.Lerp(player.transform.position + Vector3.up * 1.1f, land + direction * 5f, 0.2f));
            TackleBag.Instance.Open(fishingBag);
            yield return Wait(0.4f);
            yield return Film("03-new-lox-bag-storage", 2.5f, t => land - direction * 3.5f - side * 2f + Vector3.up * 2.1f, t => player.transform.position + Vector3.up);
            TackleBag.Instance.Close();
            InventoryGui.instance.Hide();
            yield return Wait(0.5f);
        }
        GameObject floatPrefab = ZNetScene.instance.m_prefabs.First(prefab => prefab != null && prefab.GetComponent<FishingFloat>() != null);
        Vector3 lakePoint = land + direction * 10f;
        // The float's height is the water level at that point plus 0.1. A result below zero is
        // treated as no loaded water.
        lakePoint.y = ZoneSystem.instance.m_waterLevel - 1f;
        WaterVolume water = null;
        lakePoint.y = Floating.GetWaterLevel(lakePoint, ref water) + 0.1f;
        if (lakePoint.y < 0f)
        {
            throw new Exception("Shoreline float has no loaded water volume.");
        }
        FishingFloat bobber = Object.Instantiate<GameObject>(floatPrefab, lakePoint, Quaternion.identity).GetComponent<FishingFloat>();
        bobber.Setup(player, Vector3.zero, 0f, null, rod, EquipmentRecord.Create("FishingBait"));
        Fish fish = SpawnFish(lakePoint - Vector3.up);
        fish.m_speed = 0f;
        wide = false;
        // The camera's side offset depends on outfit: +2 along side without it, −2 with it.
        Func<float, Vector3> position = t => land - direction * 3.5f + side * ((!outfit) ? 2 : (-2)) + Vector3.up * 2.4f;
        Func<float, Vector3> look = t => land + direction * 6f + Vector3.up * 0.1f;
        // Nibble fires only at frame 36 (1.20 s) and TryToHook only at frame 47 (1.57 s). The take
        // throws unless the float then holds this fish.
        yield return Film("04-shore-fishing-bite", 3.2f, position, look, delegate(float t)
        {
            if (t >= 1.2f && t < 1.23f)
            {
                bobber.Nibble(fish, true);
            }
            if (t >= 1.55f && t < 1.6f)
            {
                bobber.TryToHook();
            }
        });
        if (bobber.GetCatch() != fish)
        {
            throw new Exception("Shoreline fish was not hooked; refusing an empty UI take.");
        }
        // Escape is forced on until 1.7 s, then off, with the next escape 30 s away. The line
        // shortens from 10 to 0.7 between 2.2 and 4.5 s. At 4.5 s the fish is caught, the float
        // destroyed and fish set to null.
        yield return Film("05-shore-fishing-struggle", 5.1f, position, look, delegate(float t)
        {
            if (!(fish == null))
            {
                bool flag = t < 1.7f;
                fish.m_escapeTime = (flag ? 1 : 0);
                fish.m_nview.GetZDO().Set(ZDOVars.s_escape, flag ? 1f : 0f);
                if (!flag)
                {
                    fish.m_nextEscape = Time.time + 30f;
                }
                if (t > 2.2f && t < 4.5f)
                {
                    bobber.m_lineLength = Mathf.Lerp(10f, 0.7f, (t - 2.2f) / 2.3f);
                }
                if (t >= 4.5f)
                {
                    FishingFloat.Catch(fish, player);
                    bobber.m_nview.Destroy();
                    fish = null;
                }
            }
        });
        log.LogInfo("[TRAILER SHORE] Real dry ground=" + land.ToString() + "; native nibble, hook, struggle, calm and landing captured.");
    }
    /// <summary>
    /// Outro. It films a spawned ship at half speed, then the cabin interior and charts once a
    /// shack with a resident has streamed in, then an orca pod and a seal at a northern site. Each
    /// stage throws if its subject is missing.
    /// </summary>
    private IEnumerator Outro()
    {
        yield return QuietSet();
        Vector3 approach = ship.transform.position + ship.transform.forward * 24f;
        // HuntStoryAssets.ShipPrefab is spawned 24 units ahead with the ship's rotation and runs
        // at half speed for 120 frames before filming.
        Ship pequod = Object.Instantiate<GameObject>(HuntStoryAssets.ShipPrefab, approach, ship.transform.rotation).GetComponent<Ship>();
        pequod.m_speed = Ship.Speed.Half;
        yield return Wait(4f);
        wide = true;
        yield return Film("21-pequod-under-sail", 6f, t => pequod.transform.position + pequod.transform.rotation * new Vector3(15f - t * 0.35f, 7f, 19f), t => pequod.transform.position + Vector3.up * 3f);
        Vector3 site = Vector3.zero;
        Quaternion facing = Quaternion.identity;
        for (int frame = 0; frame < 3600 && !IshmaelQuest.Site(out site, out facing); frame++)
        {
            yield return null;
        }
        if (!IshmaelQuest.Site(out site, out facing))
        {
            throw new Exception("No Ishmael shore for outro.");
        }
        ZNet.instance.SetReferencePosition(site);
        // facing rotates these offsets, so camera and player are placed relative to the site's
        // orientation.
        camera.transform.position = site + facing * new Vector3(1.2f, 3f, 5f);
        camera.transform.LookAt(site + Vector3.up * 2f);
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        MobySession.MovePlayer(player, site + facing * new Vector3(1.2f, 1.4f, 5.5f), facing);
        IshmaelShack cabin = null;
        // Waits up to 1950 frames for any IshmaelShack whose Resident is not null.
        for (int frame = 0; frame < 1950 && cabin == null; frame++)
        {
            cabin = Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).FirstOrDefault(c => c.Resident != null);
            yield return null;
        }
        if (cabin == null)
        {
            throw new Exception("Ishmael workroom did not stream.");
        }
        EnvMan.instance.m_debugTime = 0.63f;
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return QuietSet();
        wide = false;
        Transform home = cabin.transform;
        // Both cabin takes use points in the shack's local space that drift slowly with t.
        yield return Film("19-ishmael-workroom", 6f, t => home.TransformPoint(new Vector3(1.1f - t * 0.035f, 2.3f, 1.65f - t * 0.08f)), t => home.TransformPoint(new Vector3(0.15f, 2.1f, -1.2f)));
        yield return Film("20-ishmael-charts", 6f, t => home.TransformPoint(new Vector3(-1.1f - t * 0.04f, 3.08f, -0.32f - t * 0.06f)), t => home.TransformPoint(new Vector3(-1.65f, 1.93f, -1.83f)));
        Vector3 north = OrcaAudit.FindSite();
        ZNet.instance.SetReferencePosition(north);
        MobySession.MovePlayer(player, north + Vector3.up * 12f, Quaternion.identity);
        camera.transform.position = north + new Vector3(18f, 7f, 20f);
        camera.transform.LookAt(north);
        EnvMan.instance.m_debugTime = 0.48f;
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return Wait(20f);
        // Requests a pod 24 units along world +x from the site and requires exactly three orcas
        // back.
        OrcaCreature[] pod = OrcaWildlife.SpawnPod(north + Vector3.right * 24f, 3, 1);
        if (pod.Length != 3)
        {
            throw new Exception("Northern pod capture failed.");
        }
        // Uses the seal name "Seal" when it is listed, otherwise the first entry.
        Character seal = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab(OrcaWildlife.SealNames.FirstOrDefault(n => n == "Seal") ?? OrcaWildlife.SealNames[0]), north + Vector3.right * 24f + Vector3.forward * 35f, Quaternion.identity).GetComponent<Character>();
        yield return Wait(1f);
        wide = true;
        Vector3 focus = seal.transform.position;
        Vector3 anchor = camera.transform.position;
        yield return Film("18-northern-orca-hunt", 12f, delegate(float t)
        {
            // The camera chases a 17/6/20 offset from the seal, or from the first orca once the
            // seal is gone or dead, closing about 6.5% (1 − e^−1/15) of the gap per frame. Focus
            // closes about 9.5% (1 − e^−0.1) per frame.
            Vector3 goal = ((seal != null && !seal.IsDead()) ? seal.transform.position : pod[0].transform.position) + new Vector3(17f, 6f, 20f);
            anchor = Vector3.Lerp(anchor, goal, 1f - Mathf.Exp(-0.06666667f));
            return anchor;
        }, delegate(float t)
        {
            Vector3 subject = ((seal != null && !seal.IsDead()) ? seal.transform.position : pod[0].transform.position);
            focus = Vector3.Lerp(focus, subject, 1f - Mathf.Exp(-0.1f));
            return focus;
        });
        log.LogInfo("[TRAILER OUTRO] Live workroom, charts, Pequod and Deep North orca footage complete.");
    }
    /// <summary>
    /// Cooking. It finds dry ground along z = 120, places a fire pit and cauldron, and gives the
    /// ingredients. It then opens crafting at the cauldron with the lobster broth recipe selected
    /// and presses craft during the take.
    /// </summary>
    private IEnumerator Cooking()
    {
        EnvMan.instance.m_debugTime = 0.42f;
        Vector3 land = new Vector3(120f, 0f, 120f);
        // Checks x = 60, 90 … 570 at z = 120 for terrain height 34–60. With no match, the default
        // (120, 0, 120) is used with its own terrain height.
        for (int i = 60; i < 600; i += 30)
        {
            Vector3 candidate = new Vector3(i, 0f, 120f);
            candidate.y = WorldGenerator.instance.GetHeight(candidate);
            if (candidate.y > 34f && candidate.y < 60f)
            {
                land = candidate;
                break;
            }
        }
        land.y = WorldGenerator.instance.GetHeight(land);
        ZNet.instance.SetReferencePosition(land);
        camera.transform.position = land + new Vector3(3f, 3f, -3f);
        camera.transform.LookAt(land);
        MobySession.MovePlayer(player, land + Vector3.up * 2f, Quaternion.identity);
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        yield return Wait(12f);
        player.m_body.constraints = RigidbodyConstraints.FreezeRotation;
        MobySession.MovePlayer(player, land + Vector3.up * 0.2f, Quaternion.identity);
        // The fire pit and cauldron go 1.5 units along world +z from where the player stands.
        land += Vector3.forward * 1.5f;
        yield return Wait(2f);
        Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("fire_pit"), land, Quaternion.identity);
        GameObject cauldron = Object.Instantiate<GameObject>(PrefabManager.Instance.GetPrefab("piece_cauldron"), land + Vector3.up * 0.7f, Quaternion.identity);
        CraftingStation station = cauldron.GetComponent<CraftingStation>();
        Give("BA_Lobster", 3);
        Give("Carrot", 8);
        Give("MushroomYellow", 5);
        yield return Wait(4f);
        player.SetCraftingStation(station);
        player.UpdateKnownRecipesList();
        InventoryGui.instance.Show(null, 1);
        yield return QuietSet();
        yield return Wait(0.5f);
        // First throws if no recipe produces BA_LobsterBroth. A recipe that is missing from the
        // available list hits the exception below instead.
        Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "BA_LobsterBroth");
        int index = InventoryGui.instance.m_availableRecipes.FindIndex((InventoryGui.RecipeDataPair r) => (Object)(object)r.Recipe == (Object)(object)recipe);
        if (index < 0)
        {
            throw new Exception("Lobster broth is not available at the cauldron.");
        }
        InventoryGui.instance.SetRecipe(index, true);
        yield return Wait(0.5f);
        // Craft is pressed only at frame 45, exactly 1.50 s, the single frame in 1.50–1.52 s.
        yield return Shot("12-cauldron-cooking", 5f, cauldron.transform.position + Vector3.up * 0.5f, new Vector3(2f, 2f, -3f), delegate(float t)
        {
            if (t >= 1.5f && t < 1.52f)
            {
                InventoryGui.instance.OnCraftPressed();
            }
        });
        InventoryGui.instance.Hide();
        log.LogInfo("[TRAILER COOKING] dish present=" + player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_LobsterBroth"));
    }
}
