/*
 * Runs a scripted in-game walkthrough of a hunt quest and fails loudly: `Check`, `ReadRaven` and
 * the helpers throw on the first unmet expectation, and passes are written to the log. `Run` walks
 * the quest in order: shack and clue sites, raven hints, the wreck and coffin scenes, the night
 * spout from a boat, the prophecy, restoring the harpoon at a forge, the journal, and then a
 * crafted ship's three-day voyage into the arena and back. Waits and player placement are nested
 * enumerators that the coroutine runner finishes before the next step. `Run` writes the ship's
 * serialized cargo to story-cargo.txt in the saves folder, and `VerifyBoat` compares against it.
 * `Reload` is meant for a fresh process after `Run` has saved aboard the encounter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

// Restart-safe evidence for the local Ishmael/raven hunt writing pass.
internal static class HuntStoryAudit {
    /// <summary>
    /// Polls `ready` once per frame against real time, so a slowed or paused timeScale does not
    /// stretch the timeout. The final re-check lets a condition that turns true on the last frame
    /// still pass. Callers also put side effects such as moving the player inside `ready`, and
    /// these run on every poll.
    /// </summary>
    private static IEnumerator Wait(Func<bool> ready, float seconds, string label) {
        float end = Time.realtimeSinceStartup + seconds;
        while (!ready() && Time.realtimeSinceStartup < end) yield return null;
        if (!ready()) throw new Exception("Hunt story timed out: " + label);
    }

    /// <summary>
    /// Re-applies the position on every frame for the whole span rather than once. Gravity, physics
    /// or zone streaming therefore cannot carry the player away before the next step looks at the
    /// world.
    /// </summary>
    private static IEnumerator Place(Player p, Vector3 point, float seconds = 2f) {
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end) { MobySession.MovePlayer(p, point, Quaternion.identity); yield return null; }
    }

    /// <summary>
    /// Serializes the inventory through the game's own `Save` format and Base64-encodes it. Two
    /// inventories are treated as identical exactly when these strings match, which lets cargo be
    /// stored in a text file and compared later.
    /// </summary>
    private static string Items(Inventory i) {
        var package = new ZPackage(); i.Save(package); return Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Waits for the raven perch whose text key is built from the world and the clue, so world W
    /// and clue Warning look for BA_EternalHunt_W_Warning. It then talks to the raven and checks
    /// lore, tutorial and progression. An optional `deck` keeps the player aboard a moving ship,
    /// and an optional `preview` folder triggers shack screenshots.
    /// </summary>
    private static IEnumerator ReadRaven(Player player, HuntClue expected, ManualLogSource log, Ship deck = null, string preview = null) {
        var story = HuntStory.Instance;
        string key = "BA_EternalHunt_" + story.Local.World + "_" + expected;
        Raven bird = null;
        yield return Wait(() => {
            // The ship moves, so the player is re-pinned 1.2 units above the deck origin on every
            // poll to stay aboard while the raven lands.
            if (deck != null) MobySession.MovePlayer(player, deck.transform.TransformPoint(0f, 1.2f, 0f), deck.transform.rotation);
            var perch = story.RavenHints.Perch;
            if (perch == null || perch.m_text.m_key != key) return false;
            // Only a spawned non-Munin raven whose current text is this exact perch text instance
            // counts, so a raven showing another clue never matches.
            bird = UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => !r.m_isMunin && r.IsSpawned() && r.m_currentText == perch.m_text);
            return bird != null;
        }, 40f, "Hugin landing for " + expected);
        GuidePoint guide = story.RavenHints.Perch;
        if (preview != null) {
            // The preview needs the shack that has a resident. The camera points are in the
            // shack's local frame and the view directions are rotated by it, so the shots follow
            // the shack wherever it stands.
            var cabin = UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).First(s => s.Resident != null).transform;
            // Only renderers that are enabled right now are collected, so the `finally` block
            // re-enables exactly these and leaves already hidden parts hidden.
            var avatar = player.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            var env = EnvMan.instance;
            string weather = env.m_debugEnv;
            float clock = env.m_debugTime;
            // The weather is forced to Misty at clock 0.68, and the two-second real-time wait lets
            // the instant switch settle before the first still is taken.
            env.m_debugEnv = "Misty"; env.m_debugTime = 0.68f; env.ForceInstantEnvironmentSwitch();
            yield return new WaitForSecondsRealtime(2f);
            try {
                foreach (var renderer in avatar) renderer.enabled = false;
                using var capture = new SquidCapture(preview, false, false);
                capture.Still("ishmael-shore.png", cabin.TransformPoint(0.75f, 2.38f, 0.5f), cabin.rotation * new Vector3(8.2f, 2.2f, 11.9f), 10f);
                capture.Still("ishmael-workroom.png", cabin.TransformPoint(-0.41f, 2.17f, -1.72f), cabin.rotation * new Vector3(1.11f, 0.28f, 4.63f), 10f);
                capture.Still("hugin-chart.png", cabin.TransformPoint(-1.58f, 2.48f, -1.66f), cabin.rotation * new Vector3(0.84f, 0.53f, 2.67f), 10f);
            } finally {
                foreach (var renderer in avatar) renderer.enabled = true;
                // Restoring the saved debug weather and clock inside `finally` means a failed
                // capture still leaves the later steps with the environment they set up.
                env.m_debugEnv = weather; env.m_debugTime = clock; env.ForceInstantEnvironmentSwitch();
            }
        }
        if (deck != null) {
            // The perch must be parented to the ship transform, which shows that the raven landed
            // on the vessel and not at a fixed world point.
            if (guide.transform.parent != deck.transform) throw new Exception("Hugin missed the ship");
            // Moves the ship two units forward through its network record, then holds the player
            // on deck for half a second so the raven has to ride the moving hull.
            Vector3 course = deck.transform.position + deck.transform.forward * 2f;
            var ship = deck.GetComponent<ZNetView>().GetZDO();
            EternalHuntArena.MoveShip(ship, course, deck.transform.rotation);
            float settle = Time.realtimeSinceStartup + 0.5f;
            while (Time.realtimeSinceStartup < settle) {
                MobySession.MovePlayer(player, deck.transform.TransformPoint(0f, 1.2f, 0f), deck.transform.rotation);
                yield return null;
            }
            // If the perch or raven reference was lost, it waits again. The lambda reassigns the
            // captured `guide` and `bird`, so the distance check below uses the refreshed objects.
            if (guide == null || bird == null) yield return Wait(() => {
                MobySession.MovePlayer(player, deck.transform.TransformPoint(0f, 1.2f, 0f), deck.transform.rotation);
                guide = story.RavenHints.Perch;
                if (guide == null || guide.m_text.m_key != key) return false;
                bird = UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => !r.m_isMunin && r.IsSpawned() && r.m_currentText == guide.m_text);
                return bird != null;
            }, 40f, "Hugin regaining deck after a wave");
            // After the ship moved, a raven more than 0.3 units from its perch is taken as not
            // having followed the deck.
            if (Vector3.Distance(bird.transform.position, guide.transform.position) > .3f) throw new Exception("Hugin slipped off moving deck");
        }
        bird.Interact(player, false, false);
        // The first interaction must mark the tutorial key as seen, store the perch label's text
        // as known lore with the same wording, show the raven's chat dialog and leave the clue
        // unchanged.
        if (!player.HaveSeenTutorial(key) || !player.m_knownTexts.TryGetValue(guide.m_text.m_label, out string reward) || reward != guide.m_text.m_text || story.Local.Clue != expected || !Chat.instance.IsDialogVisible(bird.gameObject)) throw new Exception("Hugin dialogue, lore or progression failed for " + expected);
        bird.Interact(player, false, false);
        log.LogInfo("[HUGIN CHECK] " + expected + " spoke through the native raven, recorded lore and left the clue unchanged.");
    }

    private static void VerifyBoat(string saves, ManualLogSource log) {
        // Takes the most recent ledger hunt flagged as `Pequod` and finds that ship's record
        // through the arena helper.
        var hunt = EternalHunt.Instance.State.Ledger.Hunts.Last(r => r.Pequod);
        var boat = EternalHuntArena.Pequod(hunt);
        var position = new Vector3(hunt.ShipX, hunt.ShipY, hunt.ShipZ);
        // The returned boat must no longer carry an arena tag in BA_eternal_ship and must sit
        // within 20 units of the ocean position stored on the hunt record.
        if (boat == null || !string.IsNullOrEmpty(boat.GetString("BA_eternal_ship", "")) || Vector3.Distance(boat.GetPosition(), position) > 20f) throw new Exception("Original Pequod did not return to its ocean position.");
        // The stored item bytes are loaded into an 8 by 4 inventory and re-serialized with
        // `Items`, so both sides of the comparison use the same format.
        var inventory = new Inventory("Saved Pequod cargo", null, 8, 4);
        inventory.Load(new ZPackage(boat.GetByteArray(ZDOVars.s_items, null)));
        if (Items(inventory) != File.ReadAllText(Path.Combine(saves, "story-cargo.txt"))) throw new Exception("Pequod cargo changed across travel.");
        log.LogInfo("[STORY CHECK] Same Pequod identity, original Ocean position and serialized cargo survived recovery.");
    }

    /// <summary>
    /// Drains the shared restart routine by hand and forwards each yielded value, so its waits
    /// still run inside this coroutine before the story checks.
    /// </summary>
    internal static IEnumerator Reload(string saves, Player p, ManualLogSource log) {
        var test = EternalHuntAudit.Reload(saves, p, log);
        while (test.MoveNext()) yield return test.Current;
        VerifyBoat(saves, log);
        var ledger = HuntStory.Instance.State.Ledger;
        // After a restart the ledger must still hold a sailor at the Harpoon clue, and no voyage
        // may be left Active or in Admission.
        if (!ledger.Sailors.Any(s => s.Clue == HuntClue.Harpoon) || ledger.Voyages.Any(v => v.Status == VoyageStatus.Active || v.Status == VoyageStatus.Admission))
            throw new Exception("Quest or voyage restart recovery failed.");
        // Builds whale and spout visuals under a probe object and destroys the probe first. Unity
        // destroys objects at the end of the frame, so the one-frame yield makes sure `Dispose`
        // runs against objects that are already gone. Any exception from `Dispose` fails the pass.
        var probe = new GameObject("Story scene-unload probe");
        var breath = new WhaleSpout(probe.transform, false);
        var visual = new SpermWhaleVisual(probe.transform, true, false);
        UnityEngine.Object.Destroy(probe);
        yield return null;
        breath.Dispose();
        visual.Dispose();
        log.LogInfo("[STORY CHECK] Whale and spout cleanup survives native scene objects being destroyed first.");
        log.LogInfo("[STORY RELOAD PASS] Actual process restart preserves the living sailor, quest, original Pequod and cargo; interrupted voyage can be retried.");
    }

    internal static IEnumerator Run(string saves, Player p, Ship ordinary, ManualLogSource log) {
        // Throws with the label on failure and logs the same label on success, so the log reads as
        // the list of passed expectations.
        void Check(bool ok, string label) {
            if (!ok) throw new Exception("Hunt story: " + label);
            log.LogInfo("[STORY CHECK] " + label);
        }
        p.SetGodMode(true); p.m_debugFly = true;
        // The ordinary ship's id and position are kept for the final check that it never left the
        // main ocean.
        ZDOID ordinaryShip = ordinary.GetComponent<ZNetView>().GetZDO().m_uid;
        Vector3 ordinaryPos = ordinary.transform.position;
        // Pins the environment to clear weather at clock 0.5 so that daytime-only behaviour, such
        // as the spout staying hidden, can be checked first.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.m_debugEnv = "Clear"; EnvMan.instance.ForceInstantEnvironmentSwitch();
        var story = HuntStory.Instance; var hunt = EternalHunt.Instance;
        // Requires the quest record and exactly three clue sites in the ledger before going on.
        yield return Wait(() => IshmaelQuest.Record != null && story.State.Ledger.Sites.Count == 3, 45f, "shack and three clue sites");
        var ishmaelRecord = IshmaelQuest.Record;
        yield return Place(p, ishmaelRecord.GetPosition() + Vector3.up, 3f);
        yield return Wait(() => UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Any(s => s.Resident != null), 35f, "Ishmael native actor");
        var shack = UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).First(s => s.Resident != null);
        yield return Place(p, shack.transform.TransformPoint(0f, 1f, 1f), 2f);
        // Saves the global raven tutorial flag and turns it off to check that the quest perch
        // disappears. The flag is restored only near the end of the journal section.
        bool saveTutorials = Raven.m_tutorialsEnabled; Raven.m_tutorialsEnabled = false;
        yield return new WaitForSecondsRealtime(1f);
        Check(story.RavenHints.Perch == null, "Disabling native raven hints removes the quest perch");
        Raven.m_tutorialsEnabled = true;
        // Screenshots go to the folder that contains the saves path.
        yield return ReadRaven(p, HuntClue.Unmet, log, preview: Path.GetDirectoryName(saves));
        shack.Resident.Interact(p, false, false);
        yield return Wait(() => story.Local.Clue == HuntClue.Warning, 8f, "Ishmael routed warning");
        TextViewer.instance.Hide();
        // Talking to the resident must advance to Warning without setting the player's legacy
        // quest key.
        Check(!p.m_customData.ContainsKey(IshmaelQuest.QuestKey), "New quest talks to the real invulnerable NPC without activating the legacy solo call");
        yield return ReadRaven(p, HuntClue.Warning, log);
        var center = shack.transform;
        // Sweeps a capsule of radius 0.32, spanning heights 1.27 to 2.32 at 4.8 units in front of
        // the shack, 3.6 units inward against the piece layer. No hit means the doorway is open
        // for a player-sized body.
        Check(!Physics.CapsuleCast(center.TransformPoint(0f, 1.27f, 4.8f), center.TransformPoint(0f, 2.32f, 4.8f), .32f, -center.forward, 3.6f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore), "A sailor fits through the rib-framed doorway to the chart desk");
        using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) {
            capture.Still("story-ishmael.png", center.TransformPoint(.6f, 2.49f, .45f), center.rotation * new Vector3(8.2f, 3.2f, 11.6f), 10f);
            capture.Still("ishmael-doorway.png", center.TransformPoint(.1f, 2f, 2.4f), center.rotation * new Vector3(2.1f, 1f, 7.6f), 10f);
        }
        // Sites are visited in the order coffin, wreck, coffin. The first coffin visit shows that
        // the prophecy is blocked before the spout, and `Single` requires exactly one site of each
        // kind.
        foreach (string kind in new[] { "coffin", "wreck", "coffin" }) {
            var site = story.State.Ledger.Sites.Single(s => s.Kind == kind);
            yield return Place(p, HuntStory.Point(site) + Vector3.up * 2f, 3f);
            string prefab = kind == "wreck" ? "BA_PequodWreck" : "BA_QueequegCoffin";
            // Scenes are matched by the prefab hash stored on their network record, because
            // several clue scenes can be loaded at once.
            yield return Wait(() => UnityEngine.Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).Any(s => s.GetComponent<ZNetView>().GetZDO().GetPrefab() == prefab.GetStableHashCode()), 30f, "loaded " + kind);
            var scene = UnityEngine.Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).First(s => s.GetComponent<ZNetView>().GetZDO().GetPrefab() == prefab.GetStableHashCode());
            if (kind == "wreck") {
                var painted = scene.GetComponentsInChildren<MeshFilter>();
                // The wreck must use a mesh whose name starts with the painted hull prefix and
                // must contain no `TextMesh` signs.
                Check(painted.Any(m => m.sharedMesh?.name.StartsWith("BA_Relic_pequod-wreck_") == true) && scene.GetComponentsInChildren<TextMesh>().Length == 0, "Current painted hull replaces the generic wreck and sign");
                var parchment = painted.Single(m => m.name == "Illustrated voyage parchment");
                var ladders = scene.GetComponentsInChildren<Ladder>();
                var up = ladders.Single(l => l.m_name == "Climb to the wreck lookout");
                var down = ladders.Single(l => l.m_name == "Return to the wreck deck");
                // The player starts at the lower ladder's landing. `SyncTransforms` makes the
                // raycasts below see the new position in the same frame.
                yield return Place(p, down.m_targetPos.position, 2f);
                Physics.SyncTransforms();
                // The up ladder is climbed from the deck and the down ladder then returns the
                // player. Each one must be hit by a ray within 2.5 units from chest height, land
                // within 0.06 units of its target, and stand on the named oak collider within 0.3
                // units below.
                foreach (var ladder in new[] { up, down }) {
                    var origin = ladder.transform.position; var from = p.transform.position + Vector3.up * 1.35f;
                    Check(Physics.Raycast(from, origin - from, out var ladderHit, 2.5f, p.m_interactMask, QueryTriggerInteraction.Ignore) && ladderHit.collider.GetComponent<Ladder>() == ladder, "Reachable handhold: " + ladder.m_name);
                    ladder.Interact(p, false, false);
                    Check(Vector3.Distance(p.transform.position, ladder.m_targetPos.position) < .06f && Physics.Raycast(p.transform.position + Vector3.up * .08f, Vector3.down, out var support, .3f, LayerMask.GetMask("piece")) && support.collider.name == "Sun bleached oak", "Supported landing: " + ladder.m_name);
                }
                // The parchment centre comes from its mesh bounds in local space. The player
                // stands 1.35 units to the scene's left and 0.55 units up, and a ray cast 0.85
                // units down from 0.55 above the paper must hit the parchment inside this scene.
                var paper = parchment.transform.TransformPoint(parchment.sharedMesh.bounds.center);
                yield return Place(p, paper + scene.transform.right * -1.35f + Vector3.up * .55f, 2f);
                Physics.SyncTransforms();
                bool aimed = Physics.Raycast(paper + Vector3.up * .55f, Vector3.down, out var paperHit, .85f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
                var openedScene = aimed ? paperHit.collider.GetComponentInParent<HuntClueScene>() : null;
                Check(openedScene == scene && paperHit.collider.name == "Illustrated voyage parchment", "The torn chart is targetable inside the open flank (hit " + (aimed ? paperHit.collider.name : "nothing") + ")");
                openedScene.Interact(p, false, false);
            } else {
                // Samples 60 physics steps of coffin height. The coffin must move by more than
                // 0.001 units overall and never be more than 0.35 units from the local water
                // level, so it has to bob rather than sit still or drift off the surface.
                yield return Place(p, scene.transform.TransformPoint(1.55f, 1f, 0f), 2f);
                var flotationT = scene.GetComponentInChildren<CoffinFlotation>();
                Transform hinge = null;
                float low = float.PositiveInfinity, high = float.NegativeInfinity, cradle = 0f;
                WaterVolume water = null;
                for (int i = 0; i < 60; ++i) {
                    yield return new WaitForFixedUpdate();
                    var body = flotationT.transform.position; low = Mathf.Min(low, body.y); high = Mathf.Max(high, body.y); cradle = Mathf.Max(cradle, Mathf.Abs(body.y - Floating.GetWaterLevel(body, ref water)));
                }
                Check(high - low > .001f && cradle < .35f, "Sealed coffin rises and falls with native waves");
                Transform inlay = flotationT.transform.Find("Lid hinge/Scrimshaw lid");
                var inlayMat = flotationT.transform.Find("Lid hinge/Amber fluke").GetComponent<Renderer>().sharedMaterial;
                bool shadedInlay = inlayMat.HasProperty("_EmissionMap") && inlayMat.IsKeywordEnabled("_EMISSION") && inlayMat.GetTexture("_EmissionMap") == inlayMat.mainTexture && inlayMat.GetColor("_EmissionColor").r > 0f;
                // `&&` binds tighter than `||`, so the inlay passes either with an emission map
                // that equals the main texture and has a positive red emission, or with a
                // Sprites/Default shader whose colour red channel is above 1. In both cases the
                // texture must be 1024 wide.
                Check((shadedInlay || inlayMat.shader.name == "Sprites/Default" && inlayMat.color.r > 1f) && inlayMat.mainTexture.width == 1024, "Carved coffin uses the 1024 atlas and a self-lit amber insert (" + inlayMat.shader.name + ")");
                var face = flotationT.transform.TransformPoint(0f, .265f, 0f);
                // A ray cast down onto the closed lid, 0.265 units up the coffin, must hit the
                // scrimshaw lid transform of this scene.
                Check(Physics.Raycast(face + flotationT.transform.up * .5f, -flotationT.transform.up, out var closedHit, .7f, p.m_interactMask, QueryTriggerInteraction.Ignore) && closedHit.transform.GetComponentInParent<HuntClueScene>() == scene && closedHit.collider.transform == inlay, "Floating lid supports and targets the quest encounter");
                using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) capture.Still("story-coffin.png", face, scene.transform.TransformDirection(-1.7f, 2.3f, 1.35f), 10f);
                scene.Interact(p, false, false);
                hinge = inlay.parent;
                // The hinge is the lid's parent, and opening counts once it has turned more than
                // 83 degrees from rest.
                yield return Wait(() => Quaternion.Angle(hinge.localRotation, Quaternion.identity) > 83f, 6f, "lid opens on examine");
                // The hinge sits on the left (local x below -0.43). After opening, its local right
                // axis points mostly up and its forward axis stays near level, which means the lid
                // turned about its long edge.
                Check(hinge.localPosition.x < -.43f && (hinge.localRotation * Vector3.right).y > .94f && Mathf.Abs((hinge.localRotation * Vector3.forward).y) < .16f, "Right edge lifts around the long left-side hinge pins");
                Check(!TextViewer.instance.IsVisible(), "Examine leaves the open locker in view");
                var journal = flotationT.transform.Find("Fedallah's note");
                var ahabSplinter = flotationT.transform.Find("Ahab's broken iron");
                var interiorFace = flotationT.transform.TransformPoint(-.11f, .11f, .02f);
                // The open coffin must hold both the note and the broken iron, and a ray cast into
                // the interior must hit the note first.
                Check(journal != null && ahabSplinter != null && Physics.Raycast(interiorFace + flotationT.transform.up * .55f, -flotationT.transform.up, out var interiorHit, .65f, p.m_interactMask, QueryTriggerInteraction.Ignore) && interiorHit.collider.transform == journal, "Open lid exposes the signed letter and fixed broken harpoon");
                var avatar = p.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
                var env = EnvMan.instance;
                string weather = env.m_debugEnv;
                float clock = env.m_debugTime;
                try {
                    // Dims the scene to Misty at clock 0.48 for the open-lid still. The player's
                    // enabled renderers are hidden and then restored in `finally`, as in the raven
                    // preview.
                    env.m_debugEnv = "Misty"; env.m_debugTime = 0.48f; env.ForceInstantEnvironmentSwitch();
                    yield return new WaitForSecondsRealtime(1f);
                    foreach (var renderer in avatar) renderer.enabled = false;
                    using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) {
                        capture.Still("story-coffin-open.png", flotationT.transform.TransformPoint(-.1f, .35f, .05f), flotationT.transform.TransformDirection(1.55f, 2.4f, -1.25f), 10f);
                    }
                } finally {
                    foreach (var renderer in avatar) renderer.enabled = true;
                    env.m_debugEnv = weather; env.m_debugTime = clock; env.ForceInstantEnvironmentSwitch();
                }
                scene.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(.65f);
                // A second ordinary interaction before the spout clue must not open the text
                // viewer.
                Check(!TextViewer.instance.IsVisible(), "Reading early does not reveal Fedallah's prophecy");
                // After the call with its third argument set to true, the lid must come back
                // within one degree of rest.
                scene.Interact(p, false, true);
                yield return Wait(() => Quaternion.Angle(hinge.localRotation, Quaternion.identity) < 1f, 6f, "lid closes");
                // Closing must not have moved the note or the broken iron out of the floating
                // body.
                Check(journal.parent == flotationT.transform && ahabSplinter.parent == flotationT.transform, "Stowed contents remain in the floating body");
            }
            yield return new WaitForSecondsRealtime(1f);
            TextViewer.instance.Hide();
            if (kind == "wreck") {
                Check(story.Local.Clue == HuntClue.Wreck, "Real wreck interaction reveals the doubloon and night bearing");
                using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) {
                    capture.Still("story-pequod-wreck.png", scene.transform.position + Vector3.up, new Vector3(8f, 6f, 9f), 10f);
                }
            } else Check(story.Local.Clue != HuntClue.Prophecy, "Coffin cannot bypass the nighttime Spirit-Spout");
            if (kind == "wreck") yield return ReadRaven(p, HuntClue.Wreck, log);
        }
        var spoutSite = story.State.Ledger.Sites.Single(s => s.Kind == "spout");
        // A Karve is spawned 85 units toward negative z from the spout site, so the spout report
        // is sent from aboard a real boat.
        var boat = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Karve"), HuntStory.Point(spoutSite) + Vector3.back * 85f, Quaternion.identity).GetComponent<Ship>();
        yield return Place(p, boat.transform.position + Vector3.up * 2f, 3f);
        story.Send("spout", default(ZDOID), false);
        yield return new WaitForSecondsRealtime(1f);
        // The first report happens at noon, so the clue must stay at Wreck.
        Check(story.Local.Clue == HuntClue.Wreck, "Daytime boat approach does not reveal the Spirit-Spout");
        // Setting the clock to 0 and waiting for the game's own night check makes the second
        // report count.
        EnvMan.instance.m_debugTime = 0f; EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return Wait(() => EnvMan.IsNight(), 10f, "native night");
        yield return Place(p, boat.transform.position + Vector3.up * 2f, 2f);
        story.Send("spout", default(ZDOID), false);
        yield return Wait(() => story.Local.Clue == HuntClue.SpiritSpout, 10f, "nighttime boat discovery");
        TextViewer.instance.Hide();
        Check(story.Local.Clue == HuntClue.SpiritSpout, "Night approach aboard a native boat reveals the reusable coffin bearing");
        // The raven for this clue is read while standing on the boat, which exercises the
        // moving-deck branch of `ReadRaven`.
        yield return ReadRaven(p, HuntClue.SpiritSpout, log, boat);
        var coffin = HuntStory.Point(story.State.Ledger.Sites.Single(s => s.Kind == "coffin"));
        yield return Place(p, coffin + Vector3.up * 2f, 3f);
        yield return Wait(() => UnityEngine.Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).Any(s => s.GetComponent<ZNetView>().GetZDO().GetPrefab() == "BA_QueequegCoffin".GetStableHashCode()), 30f, "coffin reload");
        var c = UnityEngine.Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).First(s => s.GetComponent<ZNetView>().GetZDO().GetPrefab() == "BA_QueequegCoffin".GetStableHashCode());
        c.Interact(p, false, false);
        // After the spout, the coffin must advance to Prophecy, and a second interaction then
        // opens the note in the text viewer.
        yield return Wait(() => story.Local.Clue == HuntClue.Prophecy, 8f, "Fedallah prophecy");
        yield return new WaitForSecondsRealtime(1f);
        c.Interact(p, false, false);
        yield return Wait(() => TextViewer.instance.IsVisible(), 6f, "read Fedallah's note");
        Check(story.Local.Text.Contains("Two hearses") && story.Local.Text.Contains("level-3 forge"), "Reading the exposed note reveals the warning and restoration clue");
        TextViewer.instance.Hide();
        yield return ReadRaven(p, HuntClue.Prophecy, log);

        var harpoonPiece = EquipmentRecord.Create("BA_AhabsHarpoon");
        var harpoonRecipe = ObjectDB.instance.GetRecipe(harpoonPiece);
        ItemArtAudit.Validate(log, saves);
        ItemArtAudit.Render(Path.GetDirectoryName(saves), new[] { Jotunn.Managers.PrefabManager.Instance.GetPrefab("BA_AhabsHarpoon") });
        // The harpoon recipe must need a level 3 station and exactly 12 Iron.
        Check(harpoonRecipe != null && harpoonRecipe.m_minStationLevel == 3 && harpoonRecipe.m_resources.Single(r => r.m_resItem.name == "Iron").m_amount == 12, "Ahab's harpoon registers with twelve iron rods and level-3 forge gating");
        // The recipe must also include exactly one of the broken harpoon.
        Check(harpoonRecipe.m_resources.Single(r => r.m_resItem.name == "BA_AhabsBrokenHarpoon").m_amount == 1, "Restoration requires the original broken harpoon");
        // Gives the player every other ingredient through the tackle insert plan and marks each
        // material as known. Without the broken harpoon the recipe must still be refused.
        foreach (var resource in harpoonRecipe.m_resources.Where(r => r.m_resItem.name != "BA_AhabsBrokenHarpoon")) {
            var material = EquipmentRecord.Create(resource.m_resItem.name); material.m_stack = resource.m_amount;
            var add = TackleStorage.PlanInsert(p.GetInventory(), material, material.m_stack);
            Check(add != null, "Native inventory accepts recipe material " + material.m_dropPrefab.name);
            add.Apply(p.GetInventory());
            p.m_knownMaterial.Add(material.m_shared.m_name);
        }
        p.GetInventory().Changed(false, false);
        Check(!p.HaveRequirementItems(harpoonRecipe, false, 1, 1), "Forge rejects restoration with only raw ingredients");

        var pickup = c.GetComponentInChildren<CoffinHarpoon>();
        var pack = p.GetInventory();
        int BrokenCount() => pack.CountItems(harpoonRecipe.m_resources.Single(r => r.m_resItem.name == "BA_AhabsBrokenHarpoon").m_resItem.m_itemData.m_shared.m_name, -1, true);
        var flotation = c.GetComponentInChildren<CoffinFlotation>().transform;
        var inside = flotation.TransformPoint(.26f, .12f, .38f);
        // A ray cast down into the coffin at the harpoon's spot must hit the harpoon pickup rather
        // than the note.
        Check(Physics.Raycast(inside + flotation.up * .5f, -flotation.up, out var aimedHarpoon, .6f, p.m_interactMask, QueryTriggerInteraction.Ignore) && aimedHarpoon.collider.GetComponent<CoffinHarpoon>() == pickup, "Aiming at the exposed harpoon selects Take instead of the note");
        // The receipt key depends on the world, and its presence in custom data marks the relic as
        // claimed.
        string receipt = CoffinHarpoon.Receipt(story.State.Ledger.World);
        var busy = new List<ItemDrop.ItemData>();
        // Fills every empty slot with hammers and keeps each one so it can be removed. The
        // exception stops the pass if the pack cannot be filled.
        while (pack.HaveEmptySlot()) { var i = EquipmentRecord.Create("Hammer"); if (!pack.AddItem(i)) throw new Exception("Cannot fill test pack"); busy.Add(i); }
        pickup.Interact(p, false, false); yield return new WaitForSecondsRealtime(.8f);
        // With a full pack, taking must not write the receipt and must leave the pickup active.
        Check(!p.m_customData.ContainsKey(receipt) && pickup.isActiveAndEnabled, "Full inventory leaves both fragments available in the coffin");
        foreach (var i in busy) pack.RemoveItem(i);
        pickup.Interact(p, false, false);
        yield return Wait(() => p.m_customData.ContainsKey(receipt) && !pickup.gameObject.activeSelf, 8f, "broken harpoon in inventory");
        // One take must yield exactly one broken harpoon item, hide both the iron and the ash
        // fragments, and leave the note visible.
        Check(BrokenCount() == 1 && !flotation.Find("Ahab's broken iron").gameObject.activeSelf && !flotation.Find("Splintered ash").gameObject.activeSelf && flotation.Find("Fedallah's note").gameObject.activeSelf, "Taking the relic stows both fragments as one inventory item and leaves the note");
        yield return new WaitForSecondsRealtime(.65f);
        // Sends a second take request for the same coffin record. The count must stay at one,
        // which also completes the recipe's ingredients.
        story.Send("coffin_take", c.GetComponent<ZNetView>().GetZDO().m_uid, false);
        yield return new WaitForSecondsRealtime(.65f);
        Check(BrokenCount() == 1 && p.HaveRequirementItems(harpoonRecipe, false, 1, 1), "A second claim cannot duplicate the relic; restoration materials are complete");
        // Writing the known station level directly checks discovery at levels 2 and 3 without
        // building anything.
        p.m_knownStations[harpoonRecipe.m_craftingStation.m_name] = 2;
        Check(!p.HaveRequirements(harpoonRecipe, true, 1, 1), "Level-2 forge cannot discover Ahab's harpoon");
        p.m_knownStations[harpoonRecipe.m_craftingStation.m_name] = 3;
        Check(p.HaveRequirements(harpoonRecipe, true, 1, 1), "Level-3 forge discovers the restored harpoon");
        var worksite = p.transform.position + Vector3.right * 2f;
        var forge = UnityEngine.Object.Instantiate(harpoonRecipe.m_craftingStation.gameObject, worksite, Quaternion.identity).GetComponent<CraftingStation>();
        // The two forge extensions are spawned 1 and 2 units forward of the forge so it can report
        // level 3.
        var extra = new[] { "forge_ext1", "forge_ext2" }.Select((name, i) => UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), worksite + Vector3.forward * (i + 1), Quaternion.identity)).ToArray();
        yield return Wait(() => forge.GetLevel(true) >= 3, 8f, "forge recognizes both extensions");
        Check(forge.GetLevel(true) >= 3, "Native forge and two extensions supply station level 3");
        p.SetCraftingStation(forge);
        ItemDrop.ItemData harpoon;
        try {
            InventoryGui.instance.m_craftRecipe = harpoonRecipe;
            InventoryGui.instance.m_craftUpgradeItem = null;
            // Crafting runs through the inventory screen's own routine. The harpoon must then be
            // the only item of its prefab, and the broken relic must be used up.
            InventoryGui.instance.DoCrafting(p);
            harpoon = pack.GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_AhabsHarpoon");
            Check(BrokenCount() == 0 && !p.HaveRequirementItems(harpoonRecipe, false, 1, 1), "Native forge consumes the recovered relic and returns the restored harpoon");
        } finally {
            p.SetCraftingStation(null);
            foreach (var extension in extra) ZNetScene.instance.Destroy(extension);
            ZNetScene.instance.Destroy(forge.gameObject);
        }
        p.EquipItem(harpoon, true);
        yield return Place(p, ishmaelRecord.GetPosition() + Vector3.up * 2f, 3f);
        yield return Wait(() => UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Any(s => s.Resident != null), 30f, "return to Ishmael");
        // Ishmael must move to the Harpoon clue when he sees the restored harpoon equipped.
        IshmaelQuest.Talk(p, true);
        yield return Wait(() => story.Local.Clue == HuntClue.Harpoon, 10f, "Ishmael sees equipped restored harpoon");
        TextViewer.instance.Hide();
        // Reuses a carried catch journal or creates one, adding it only if it is not already in
        // the pack.
        var qBook = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "BA_CatchJournal") ?? EquipmentRecord.Create("BA_CatchJournal");
        if (!p.GetInventory().GetAllItems().Contains(qBook)) Check(p.GetInventory().AddItem(qBook), "Sailor can carry the catch journal");

        InventoryGui.instance.Show((Container)null, 1);
        yield return null;
        // Calls the inventory screen's private right-click handler by reflection, with the player
        // grid, the journal item and a zero grid position, the same way a right-click opens the
        // book.
        AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, qBook, default(Vector2i) });
        yield return null;
        var qJournal = UnityEngine.Object.FindFirstObjectByType<CatchJournalPanel>();
        qJournal.SetFilter(3);
        // Filter 3 must show six entries with the latest clue selected first.
        Check(qJournal.VisibleCount == 6 && qJournal.SelectedSpecies == "The iron remembers", "Right-clicked book recalls discovered clues in reverse order with no future watches");
        // The first page must stay unheard until its raven has been spoken to, and count as heard
        // when the journal is reopened afterwards.
        var unmetNote = HuntJournalBook.Pages(p).First();
        Check(!HuntJournalBook.Heard(p, unmetNote), "Unread Hugin advice stays off the page");
        ExpeditionGear.Instance.Close(); InventoryGui.instance.Hide();
        yield return null;
        yield return ReadRaven(p, HuntClue.Harpoon, log);
        ExpeditionGear.Instance.OpenJournal(p);
        yield return null;
        qJournal = UnityEngine.Object.FindFirstObjectByType<CatchJournalPanel>();
        qJournal.SetFilter(3);
        Check(HuntJournalBook.Heard(p, unmetNote), "Actual Hugin conversation appears on reopening");
        IterationAudit.CaptureCanvas(qJournal.GetComponent<Canvas>(), Path.Combine(Path.GetDirectoryName(saves), "hunt-journal.png"));
        ExpeditionGear.Instance.Close();
        yield return null;
        // Restores the raven tutorial flag saved before the hint checks.
        Raven.m_tutorialsEnabled = saveTutorials;

        var hull = HuntStoryAssets.ShipPrefab.GetComponent<Piece>();
        // The crafted ship piece must be enabled and have five resource entries, each with a
        // resolved item.
        Check(hull.m_enabled && hull.m_resources.Length == 5 && hull.m_resources.All(r => r.m_resItem != null), "Unlocked Pequod is a real hammer piece with resolved material costs");
        EnvMan.instance.m_debugTime = .5f; EnvMan.instance.ForceInstantEnvironmentSwitch();
        // Tries 16 points 65 units from the ordinary ship at 22.5 degree steps. It takes the first
        // point whose 32-point ring at 20 units, at 11.25 degree steps, is all deep water and for
        // which a whale pass can be planned. `First` throws if none qualifies.
        var dock = Enumerable.Range(0, 16).Select(i => ordinaryPos + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * 65f).First(candidate => Enumerable.Range(0, 32).All(j => HuntWhalePass.Deep(candidate + Quaternion.Euler(0f, j * 11.25f, 0f) * Vector3.forward * 20f)) && HuntWhalePass.Plan(candidate, Quaternion.identity, 3, MobySession.Now) != null);
        dock.y = 30f;
        var pequod = UnityEngine.Object.Instantiate(HuntStoryAssets.ShipPrefab, dock, Quaternion.identity).GetComponent<Ship>();
        var pequodZdo = pequod.GetComponent<ZNetView>().GetZDO();
        // The original network id is kept to check that the arena vessel is this same ship and not
        // a copy.
        var sourceKey = pequodZdo.m_uid;
        p.m_debugFly = false;
        // Flying is turned off so the boat trigger can count the player as aboard while the player
        // is held on deck.
        yield return Wait(() => { MobySession.MovePlayer(p, pequod.transform.TransformPoint(0f, 1.2f, 0f), pequod.transform.rotation); return pequod.IsPlayerInBoat(p) && Ship.GetLocalShip() == pequod; }, 15f, "boarding the moving Pequod");
        Check(pequod.IsPlayerInBoat(p) && Ship.GetLocalShip() == pequod, "Native boat trigger recognizes the crafted Pequod");
        var cargo = EquipmentRecord.Create("Fish1"); cargo.m_stack = 3;
        var chest = pequod.GetComponentInChildren<Container>();
        chest.GetInventory().AddItem(cargo);
        chest.Save();
        // The chest is saved before its cargo is written to story-cargo.txt, which is the baseline
        // for the arena and return comparisons.
        File.WriteAllText(Path.Combine(saves, "story-cargo.txt"), Items(chest.GetInventory()));
        var chart = pequod.GetComponentInChildren<PequodChart>();
        Check(chart != null, "Pequod has a usable mast voyage chart");
        chart.Interact(p, false, false);
        // Using the chart must set eh_courseBound on the ship's record.
        yield return Wait(() => pequodZdo.GetBool("eh_courseBound", false), 8f, "harpoon binds vessel");
        TextViewer.instance.Hide();
        using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) capture.Still("story-pequod.png", dock + Vector3.up * 2f, new Vector3(11f, 7f, 14f), 10f);
        // A Leviathan is spawned 85 units along positive x. Its id is used to check that it is
        // deferred during the voyage and streams back in afterwards.
        var leviathanSpot = pequod.transform.position + Vector3.right * 85f;
        var leviathan = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Leviathan"), leviathanSpot, Quaternion.identity);
        var leviathanId = leviathan.GetComponent<ZNetView>().GetZDO().m_uid;
        // Setting 30 seconds per day lets three voyage days pass within the 210-second loop below.
        story.DaySeconds.Value = 30f;
        float nextChart = Time.realtimeSinceStartup + 1f;
        // Reuses the chart every 1.5 seconds while the player is aboard, until a local voyage
        // exists.
        yield return Wait(() => {
            MobySession.MovePlayer(p, pequod.transform.TransformPoint(0f, 1.3f, 0f), pequod.transform.rotation);
            if (story.Local.Voyage != null) return true;
            if (pequod.IsPlayerInBoat(p) && Time.realtimeSinceStartup >= nextChart) {
                nextChart = Time.realtimeSinceStartup + 1.5f;
                chart.Interact(p, false, false);
            }
            return false;
        }, 20f, "starting the voyage from the rolling deck");
        TextViewer.instance.Hide();
        bool day1Calm = false, day2Calm = false, day3Storm = false, fireSeen = false, needleReversed = false, deepPass = false, nativeEncounterDeferred = false;
        float maxTilt = 0f;
        var breaker = pequod.GetComponent<PequodBreaker>();
        string voyageId = story.Local.Voyage.Id;
        float end = Time.realtimeSinceStartup + 210f;
        int day = 0;
        // Runs until recovery reaches the arena stage or 210 seconds pass.
        while (Time.realtimeSinceStartup < end && hunt.Recovery?.Stage != "arena") {
            if (hunt.Recovery == null) {
                // With no recovery under way, the ship is steered around a 20-unit circle about
                // the dock at 0.15 radians per second.
                Vector3 course = dock + new Vector3(Mathf.Sin(Time.realtimeSinceStartup * .15f) * 20f, 0f, Mathf.Cos(Time.realtimeSinceStartup * .15f) * 20f);
                // While the breaker is between 0 and 4 seconds old, steering stops so the wave can
                // roll the hull, and the largest tilt from vertical is kept.
                if (breaker.Age >= 0f && breaker.Age < 4f) maxTilt = Mathf.Max(maxTilt, Vector3.Angle(pequod.transform.up, Vector3.up));
                else EternalHuntArena.MoveShip(pequodZdo, course, Quaternion.identity);
                MobySession.MovePlayer(p, pequod.transform.TransformPoint(0f, 1.8f, 0f), pequod.transform.rotation);
            }
            // Each flag latches with `|=`, so one frame with the right condition is enough.
            day1Calm |= story.Local.Voyage?.Day == 1 && HuntVoyageSky.Applied == "Clear";
            day2Calm |= story.Local.Voyage?.Day == 2 && HuntVoyageSky.Applied == "Clear";
            day3Storm |= HuntVoyageSky.Applied == "ThunderStorm";
            if (!deepPass && story.Local.Pass != null) deepPass = story.Local.Pass.Safe(HuntWhalePass.Deep);
            // During day one, the Leviathan counts as deferred when its scene instance is absent
            // while its world record still exists.
            if (story.Local.Voyage?.Day == 1 && hunt.Recovery == null) nativeEncounterDeferred |= ZNetScene.instance.FindInstance(leviathanId) == null && (object)ZDOMan.instance.GetZDO(leviathanId) != null;
            // While the rig burns, the compass needle must at some point face more than 0.9 along
            // negative z.
            if (HuntStoryEffects.Rig?.Burning ?? false) { fireSeen = true; needleReversed |= Vector3.Dot(HuntStoryEffects.Rig.Needle.forward, Vector3.back) > .9f; }
            var voyage = story.State.Voyage(voyageId);
            // A day is logged only once both the local and stored voyage reach it and the sky
            // matches: a thunderstorm on day 3, clear weather otherwise. Days 2 and 3 also take a
            // wide still.
            if (story.Local.Voyage?.Day == voyage.Day && voyage.Day != day) {
                if (HuntVoyageSky.Applied == (voyage.Day == 3 ? "ThunderStorm" : "Clear")) {
                    day = voyage.Day;
                    log.LogInfo("[STORY DAY] " + day + " elapsed=" + voyage.Elapsed);
                    if (day > 1) { using (var capture = new SquidCapture(Path.GetDirectoryName(saves), false, false)) capture.Still("story-day-" + day + ".png", pequod.transform.position + Vector3.up * 2f, new Vector3(45f, 22f, 65f), 10f); }
                }
            }
            yield return null;
        }
        // Arena admission must come on day 3 exactly.
        Check(hunt.Recovery?.Stage == "arena" && day == 3, "Three actual accelerated sailing days pass through the real ready/entry barrier");
        Check(day1Calm && day2Calm && day3Storm && fireSeen && needleReversed && deepPass, "Two clear watches, deep Ocean pass, blue rigging, storm and reversed compass");
        Check(maxTilt > 25f, "Breaker rolls the real hull " + maxTilt.ToString("F1") + " degrees before arena admission");
        Check(nativeEncounterDeferred, "Nearby native Leviathan is deferred while its world record survives the first watch");
        Check(HuntStoryEffects.Rig == null && HuntStoryEffects.Sky == null, "Arrival releases the ship's local weather and rig effects");
        string id = hunt.Recovery.Id;
        var record = hunt.State.Find(id);
        // The admission record must rebuild to the source ship's original network id.
        Check(record.Pequod && new ZDOID(record.SourceUser, record.SourceId) == sourceKey, "Admission retains original Pequod network identity");
        Check(ZDOMan.instance.GetZDO(sourceKey).GetString("BA_eternal_ship", "") == id, "The original Pequod is the tagged arena vessel");
        yield return Wait(() => hunt.State.Find(id).Combat == HuntCombat.Leviathan, 15f, "automatic encounter start");
        var ship = EternalHuntCombat.Ship(id);
        // Cargo aboard the arena ship must serialize to the same string as the saved baseline.
        Check(ship != null && Items(ship.GetComponentInChildren<Container>().GetInventory()) == File.ReadAllText(Path.Combine(saves, "story-cargo.txt")), "Same ship and cargo arrive without cloning inventory");
        // The player's inventory is written out here as a baseline for the restart path.
        File.WriteAllText(Path.Combine(saves, "eternal-inventory.txt"), Items(p.GetInventory()));
        Check(Vector3.Distance(ZDOMan.instance.GetZDO(ordinaryShip).GetPosition(), ordinaryPos) < 20f, "Ordinary source longship stays in the main ocean");
        // With this command-line flag, the profile and world are saved aboard the encounter and
        // the pass ends here, so a new process can resume through `Reload`.
        if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-eternal-save-inside")) { HuntProfileSavePatch.Save(); ZNet.instance.Save(true, false, false); yield return new WaitForSecondsRealtime(5f); log.LogInfo("[STORY SAVE PASS] Saved aboard shared encounter for a real process restart."); yield break; }
        // The mooring release counter must rise during the return.
        int releaseBefore = HuntMooring.Released;
        // Waits up to 80 seconds for recovery to clear, then reuses the same boat and cargo checks
        // as the restart path.
        hunt.RequestReturn();
        yield return Wait(() => hunt.Recovery == null, 80f, "safe return");
        VerifyBoat(saves, log);
        // Staying below height 1000 means the player is no longer at the arena position.
        Check(!p.IsDead() && p.transform.position.y < 1000f, "Crew returns alive with unfinished quest retained");
        Check(HuntMooring.Released > releaseBefore, "Live Pequod release restores native gravity, dynamic hull and normal movement synchronization");
        Check(story.State.Ledger.Sailors.Any(s => s.Clue == HuntClue.Harpoon), "Safe return retains progression for another voyage");
        var houseWorld = p.transform.position;
        p.m_debugFly = true;

        // Flies back to the Leviathan spot to check that the same record streams in as a Leviathan
        // again.
        yield return Place(p, leviathanSpot + Vector3.up * 10f, 2f);
        yield return Wait(() => ZNetScene.instance.FindInstance(leviathanId) != null, 30f, "same Leviathan restreams after voyage");
        Check(ZNetScene.instance.FindInstance(leviathanId).GetComponent<Leviathan>() != null, "Returning to the ocean restores the same native Leviathan");
        yield return Place(p, houseWorld, 2f);
        p.m_debugFly = false;
        // Saves the profile and world after the player is placed back where the return landed,
        // then waits five seconds before the final log line.
        HuntProfileSavePatch.Save();
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSecondsRealtime(5f);
        log.LogInfo("[STORY PASS] Native local quest, recipes, three-day voyage, same-boat/cargo transport and safe return. Two-client validation remains deferred.");
    }
}
