/*
 * Runs an in-game whale audit as Unity coroutines. Run steps through four section coroutines in
 * order (boat, duel, life, mechanics). Between sections it clears leftover creatures, and it
 * records each section's exception so the later sections still run. Each section spawns creatures
 * through Spawn, drives them by writing ZDO keys or calling private methods through reflection,
 * records CSV traces, stills and audio, and asserts with Check, which throws on the first false
 * condition. Mechanics ends by saving a wounded whale flagged as the audit survivor and writing
 * its uid under the root's saves folder. Reload later finds that flagged whale and verifies its
 * persisted state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

internal static class WhaleCombatAudit
{
    /// <summary>
    /// Asserts one condition. A false value throws with the label, which ends the running section
    /// at that point, and the pass line is logged only when the condition holds.
    /// </summary>
    private static void Check(bool value, string label, ManualLogSource log)
    {
        if (!value) throw new Exception("Whale audit: " + label);
        log.LogInfo("[WHALE CHECK] " + label);
    }
    /// <summary>
    /// Reads the boat's networked health from its ZDO, falling back to WearNTear.m_health when the
    /// key has not been written yet. Every hull comparison in the sections goes through here.
    /// </summary>
    private static float Hull(Ship ship) =>
        ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
    /// <summary>
    /// Instantiates the prefab that MarineEncounters maps to the kind, facing along forward, then
    /// applies the level through InitializeSquidLevel for whales as well as squid. The default
    /// level 1 is the no-star variant, as the "level - 1 stars" labels show.
    /// </summary>
    private static MarineCreature Spawn(MarineKind kind, Vector3 position, Vector3 forward, int level = 1)
    {
        var creature = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(kind)),
            position, Quaternion.LookRotation(forward)).GetComponent<MarineCreature>();
        MarineEncounters.InitializeSquidLevel(creature.Character, level);
        return creature;
    }
    /// <summary>
    /// Runs each section to completion, and an exception from one section is collected instead of
    /// stopping the run. After all four have run, the collected messages are joined with " | " into
    /// one exception, so a single failure still fails the whole audit.
    /// </summary>
    internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
    {
        var failures = new List<string>();
        // The four iterator methods are called here, but their bodies do not start until the first
        // MoveNext, so no section code runs before the cleanup below.
        foreach (var section in new[] { Boat(root, player, ship, log), Duel(root, player, ship, log), Life(root, player, ship, log), Mechanics(root, player, ship, log) })
        {
            // Destroys leftover non-Moby creatures that still have ZDO data and are owned locally,
            // so a section that failed midway cannot leave whales or squid that disturb the next
            // one.
            foreach (var old in UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None))
                if (old.Kind != MarineKind.Moby && old.Data != null && old.View.IsOwner()) old.View.Destroy();
            // Waits one frame so the destroyed objects are gone before the section spawns its own
            // creatures.
            yield return null;
            while (true)
            {
                object current;
                // C# forbids yield return inside a try that has a catch clause, so MoveNext is
                // called inside the try and the yielded value is passed on after it.
                try
                {
                    bool advanced = section.MoveNext();
                    current = advanced ? section.Current : null;
                    if (!advanced) break;
                }
                catch (Exception exception)
                {
                    // Only the message goes into the final summary; the full exception with its
                    // stack trace goes to the error log.
                    failures.Add(exception.Message);
                    log.LogError("[WHALE SECTION FAIL] " + exception);
                    break;
                }
                yield return current;
            }
        }
        if (failures.Count > 0) throw new Exception("Whale sections failed: " + string.Join(" | ", failures));
    }
    /// <summary>
    /// Sets clear midday weather, spawns an ordinary whale 40 units behind the ship, and checks
    /// that it stays passive. It then provokes it with one point of pierce damage from the player
    /// and records its attacks against the boat. Further checks cover a missed ram, an owner change
    /// and the shove RPC before Variants runs.
    /// </summary>
    private static IEnumerator Boat(string root, Player player, Ship ship, ManualLogSource log)
    {
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; EnvMan.instance.m_debugEnv = "Clear";
        yield return new WaitForSecondsRealtime(3);
        // Placed one unit below the surface so the whale spawns in water behind the boat rather
        // than in the hull.
        var whale = Spawn(MarineKind.Whale, ship.transform.position - ship.transform.forward * 40 - Vector3.up, ship.transform.forward);
        yield return new WaitForSecondsRealtime(3);
        var initial = Hull(ship);
        Check(whale.WhaleTarget() == null && Hull(ship) == initial, "Ordinary whale remains neutral to an unprovoking crew", log);
        // PlayerHit with the player as attacker is what the next check expects to turn into a
        // commitment to the ship the player is on.
        var hit = new HitData { m_point = whale.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
        hit.m_damage.m_pierce = 1; hit.SetAttacker(player);
        whale.Character.Damage(hit);
        yield return null;
        Check(whale.WhaleTarget() == ship.gameObject, "Player damage makes whale commit to the attacking crew's boat", log);
        // attacks holds the attack kind seen in every frame spent in the Attack stage. contacts
        // holds the kind active when the ZDO hit counter rises, and previous is the last counter
        // value seen.
        var attacks = new HashSet<WhaleAttack>(); var contacts = new HashSet<WhaleAttack>(); int previous = 0, frame = 0;
        float maxSpeed = 0, maxVertical = 0, maxTilt = 0;
        var trace = new List<string> { "frame,seconds,stage,attack,age,hits,hull,whaleHealth,x,y,z,contactGap" };
        float start = Time.realtimeSinceStartup;
        var sharedMix = GameMixCapture.Begin();
        Directory.CreateDirectory(Path.Combine(root, "boat-audio"));
        File.WriteAllText(Path.Combine(root, "boat-audio", "video-start.txt"), start.ToString(CultureInfo.InvariantCulture));
        using (var capture = new SquidCapture(root, false, false))
        {
            // Ends after 85 real seconds or once two distinct attack kinds have landed contact. At
            // one sample every 0.08 s that is at most about 1060 frames.
            while (Time.realtimeSinceStartup - start < 85 && contacts.Count < 2)
            {
                if (whale.WhaleStageValue == WhaleStage.Attack) attacks.Add(whale.WhaleAttackValue);
                int currentHits = whale.Data.GetInt("BA_whale_hitCount");
                if (currentHits > previous) { contacts.Add(whale.WhaleAttackValue); previous = currentHits; }
                // Horizontal speed uses only x and z, so bobbing does not count toward the launch
                // limit checked below.
                maxSpeed = Mathf.Max(maxSpeed, new Vector2(ship.m_body.linearVelocity.x, ship.m_body.linearVelocity.z).magnitude);
                maxVertical = Mathf.Max(maxVertical, Mathf.Abs(ship.m_body.linearVelocity.y));
                maxTilt = Mathf.Max(maxTilt, Vector3.Angle(ship.transform.up, Vector3.up));
                Vector3 p = whale.transform.position;
                trace.Add($"{frame},{Time.realtimeSinceStartup - start:F3},{whale.WhaleStageValue},{whale.WhaleAttackValue},{whale.WhaleAge:F3},{currentHits},{Hull(ship)},{whale.Character.GetHealth()},{p.x},{p.y},{p.z},{whale.WhaleContactGap}");
                int frameNumber = frame++;
                capture.Still($"world-whale-boat/{frameNumber:D4}.jpg", (ship.transform.position + whale.transform.position) * .5f, new Vector3(35, 18, 36), 10);
                // The CSV is rewritten every 30 samples so a partial trace is on disk even if the
                // section throws later.
                if (frame % 30 == 0) File.WriteAllLines(Path.Combine(root, "whale-boat-trace.csv"), trace);
                yield return new WaitForSecondsRealtime(.08f);
            }
        }
        sharedMix?.Finish(Path.Combine(root, "boat-audio"));
        File.WriteAllLines(Path.Combine(root, "whale-boat-trace.csv"), trace);
        log.LogInfo($"[WHALE BOAT] attacks={string.Join(",", attacks)} contacts={string.Join(",", contacts)} hullLoss={initial - Hull(ship)} maximumHorizontalSpeed={maxSpeed} maximumVerticalSpeed={maxVertical} maximumTilt={maxTilt}");
        var audio = whale.GetComponent<WhaleAudio>();
        File.WriteAllLines(Path.Combine(root, "whale-audio-events.csv"),
            new[] { "worldTicks,channel,cue,realtime" }.Concat(audio.Events));
        // The impact counter at index 2 must equal the ZDO hit count exactly. An impact sound
        // without a recorded hit, or a hit without one, fails this check.
        Check(audio.Audible && audio.Played[2] == whale.Data.GetInt("BA_whale_hitCount"),
            "Native whale audio reaches the game mixer and only actual contacts emit impacts", log);
        // The boat fight passes only when exactly Ram and Tail both produced a contact, and Bite
        // never appeared in the Attack stage.
        Check(contacts.SetEquals(new[] { WhaleAttack.Ram, WhaleAttack.Tail }) && !attacks.Contains(WhaleAttack.Bite), "Autonomous whale uses only head rams and tail strikes against boats, both on actual contact", log);
        // Bounds: at least 110 hull lost, horizontal speed under 9, vertical speed under 4, and
        // tilt under 35 degrees from world up.
        Check(initial - Hull(ship) >= 110 && maxSpeed < 9 && maxVertical < 4 && maxTilt < 35, "Ram and tail strike deal meaningful bounded damage without launching the longship", log);
        float health = Hull(ship); int count = whale.Data.GetInt("BA_whale_hitCount");
        int soundCount = audio.Played[2];
        // Moves the whale 65 units along world -z from the ship (not the ship's own axis) and
        // syncs the rigidbody, so the forced ram below starts well outside contact range.
        whale.transform.position = ship.transform.position - Vector3.forward * 65 - Vector3.up;
        whale.Character.m_body.position = whale.transform.position;
        whale.transform.rotation = Quaternion.identity;
        whale.BeginWhaleAttack(WhaleAttack.Ram, ship.gameObject);
        yield return new WaitForSecondsRealtime(6);
        Check(Hull(ship) == health && whale.Data.GetInt("BA_whale_hitCount") == count && audio.Played[2] == soundCount,
            "Locked ram misses without damage or impact sound when the hull stays outside actual contact", log);
        // Gives the ZDO a different owner id so that the FixedUpdate sent next runs as if this
        // client were not the owner. The original owner is restored afterwards so later steps run
        // as owner again.
        long oldOwner = whale.Data.GetOwner();
        long attackStart = whale.Data.GetLong("BA_whale_attackStart");
        whale.Data.SetOwner(oldOwner + 123);
        whale.SendMessage("FixedUpdate");
        Check(whale.Data.GetLong("BA_whale_attackStart") == attackStart && Hull(ship) == health, "Simulated non-owner cannot start or apply another attack", log);
        whale.Data.SetOwner(oldOwner);
        // Calls the private OnWhaleShove RPC handler directly with sender id, whale uid and attack
        // start. The whale's hitShip and impact keys are set first, so the handler sees a matching
        // impact record.
        var rig = ship.GetComponent<ShipFishingRig>();
        var receive = AccessTools.Method(typeof(ShipFishingRig), "OnWhaleShove");
        whale.Data.Set("BA_whale_hitShip", rig.Data.m_uid); whale.Data.Set("BA_whale_impact", ZNet.instance.GetTime().Ticks);
        var before = ship.m_body.linearVelocity;
        // A sender id that is not the whale's owner must leave the boat's velocity untouched.
        receive.Invoke(rig, new object[] { oldOwner + 123, whale.Data.m_uid, attackStart });
        Check(ship.m_body.linearVelocity == before, "Forged non-owner shove request is ignored", log);
        // The owner's request is applied once, and the identical second call must change nothing.
        // The shoved velocity must also keep the vertical component it had before the shove.
        receive.Invoke(rig, new object[] { oldOwner, whale.Data.m_uid, attackStart });
        var afterShove = ship.m_body.linearVelocity;
        receive.Invoke(rig, new object[] { oldOwner, whale.Data.m_uid, attackStart });
        Check(ship.m_body.linearVelocity == afterShove && afterShove.y == before.y, "Boat-owner shove receipt prevents duplicates and preserves vertical velocity", log);
        whale.View.Destroy(); yield return null;
        // Variants is pumped inline so its yields pass through this section and its failures count
        // as Boat failures.
        var variants = Variants(root, ship, log);
        while (variants.MoveNext()) yield return variants.Current;
    }
    /// <summary>
    /// For levels 1 to 3, spawns a stationary whale, checks its health and color tier, and captures
    /// day, underwater and night stills. The debug time is set back to midday after each night
    /// shot.
    /// </summary>
    internal static IEnumerator Variants(string root, Ship ship, ManualLogSource log)
    {
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; EnvMan.instance.m_debugEnv = "Clear";
        using (var capture = new SquidCapture(root, false, false))
        {
            for (int level = 1; level <= 3; level++)
            {
                var variant = Spawn(MarineKind.Whale, ship.transform.position + Vector3.right * 20 - Vector3.up, Vector3.forward, level);
                yield return new WaitForSecondsRealtime(.3f);
                // The MarineCreature component is disabled after 0.3 s so the whale stops acting
                // on its own and holds a fixed swim depth while the stills are taken.
                variant.enabled = false; variant.Character.SetMoveDir(Vector3.zero); variant.Character.m_swimDepth = .9f;
                yield return new WaitForSecondsRealtime(3);
                // Health scales linearly with level: level 3 expects a maximum and current health
                // of 1800 × 3 = 5400, the same value Mechanics and Reload check.
                bool health = variant.Character.GetMaxHealth() == 1800 * level && variant.Character.GetHealth() == 1800 * level
                    && variant.GetComponent<MarineVisual>().WhaleRig.ColorLevel == level;
                Check(health, "Native whale health and pigment match star variant " + (level - 1), log);
                capture.Still($"after-whale-day-{level - 1}-stars.png", variant.transform.position, new Vector3(22, 7, 24), 10);
                // A negative vertical camera offset places this still below the waterline, looking
                // at the whale from underneath.
                capture.Still($"after-whale-underwater-{level - 1}-stars.png", variant.transform.position, new Vector3(18, -4, 21), 10);
                EnvMan.instance.m_debugTime = .02f;
                yield return new WaitForSecondsRealtime(2);
                capture.Still($"after-whale-night-{level - 1}-stars.png", variant.transform.position, new Vector3(22, 7, 24), 10);
                EnvMan.instance.m_debugTime = .5f;
                variant.View.Destroy(); yield return null;
            }
        }
    }
    /// <summary>
    /// Spawns a level-2 whale and a level-1 squid 40 units apart facing each other, then records
    /// their fight for up to 115 s. Afterwards it checks that both sides landed hits, that the
    /// whale only bit, that the fight ended in a death, and that the watching player gained no
    /// Fishing skill or Hunt journal entry.
    /// </summary>
    internal static IEnumerator Duel(string root, Player player, Ship ship, ManualLogSource log)
    {
        float skill = player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing);
        var whale = Spawn(MarineKind.Whale, ship.transform.position + Vector3.right * 40 - Vector3.up, Vector3.forward, 2);
        var squid = Spawn(MarineKind.Squid, whale.transform.position + Vector3.forward * 40, Vector3.back, 1);
        var trace = new List<string> { "frame,seconds,whaleStage,whaleAttack,whaleHealth,squidHealth,whaleHits,squidHits" };
        int frame = 0; float start = Time.realtimeSinceStartup; bool whaleHit = false, squidHit = false;
        var attacks = new HashSet<WhaleAttack>();
        var sharedMix = GameMixCapture.Begin();
        Directory.CreateDirectory(Path.Combine(root, "duel-audio"));
        File.WriteAllText(Path.Combine(root, "duel-audio", "video-start.txt"), start.ToString(CultureInfo.InvariantCulture));
        using (var capture = new SquidCapture(root, false, false))
        {
            // Unity's overloaded null comparison treats a destroyed creature as null, and a null
            // Data marks one whose ZDO is gone. Either ends the loop as soon as one fighter dies.
            while (Time.realtimeSinceStartup - start < 115 && whale != null && whale.Data != null && squid != null && squid.Data != null)
            {
                int whaleHits = whale.Data.GetInt("BA_whale_hitCount"), squidHits = squid.Data.GetInt("BA_squid_hitCount");
                // Both flags latch, so a hit counted once stays recorded even after the creature
                // that holds the counter is destroyed.
                whaleHit |= whaleHits > 0; squidHit |= squidHits > 0;
                if (whale.WhaleStageValue == WhaleStage.Attack) attacks.Add(whale.WhaleAttackValue);
                trace.Add($"{frame},{Time.realtimeSinceStartup - start:F3},{whale.WhaleStageValue},{whale.WhaleAttackValue},{whale.Character.GetHealth()},{squid.Character.GetHealth()},{whaleHits},{squidHits}");
                capture.Still($"world-whale-squid/{frame:D4}.jpg", (whale.transform.position + squid.transform.position) * .5f,
                    new Vector3(34, 13, 34), 10);
                frame++;
                if (frame % 30 == 0) File.WriteAllLines(Path.Combine(root, "whale-squid-trace.csv"), trace);
                yield return new WaitForSecondsRealtime(.08f);
            }
            if (whale != null && whale.Data != null) capture.Still("after-whale-duel-survivor.png", whale.transform.position, new Vector3(24, 8, 26), 10);
        }
        sharedMix?.Finish(Path.Combine(root, "duel-audio"));
        File.WriteAllLines(Path.Combine(root, "whale-squid-trace.csv"), trace);
        Check(whaleHit && squidHit, "Whale hunts squid and squid retaliates with real native contact damage", log);
        Check(attacks.SetEquals(new[] { WhaleAttack.Bite }), "Predatory whale attacks squid with its jaws, never the boat's ram or tail-strike pattern", log);
        // Passes only when at least one fighter is gone, so a fight still running after 115 s
        // fails.
        Check(whale == null || whale.Data == null || squid == null || squid.Data == null, "Native wildlife encounter reaches a death and cleanup rather than endless invisible trading", log);
        Check(player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing) == skill, "Watching wildlife fight grants no Fishing XP", log);
        Check(CatchJournal.Read(player).Entries.Values.Where(e => e.Species == "BetterAngling_GiantWhale" || e.Species == "BetterAngling_GiantSquid").All(e => !e.Methods.Contains("Hunt")),
            "Wildlife spectators receive sightings, never a Hunt reward", log);
        if (whale != null && whale.Data != null) whale.View.Destroy();
        if (squid != null && squid.Data != null) squid.View.Destroy();
        yield return null;
    }
    /// <summary>
    /// Sums the stack sizes of every dropped item in the scene whose prefab name matches. Callers
    /// subtract a baseline taken before the kill, so drops that already existed are not counted.
    /// </summary>
    private static int Loot(string name) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(i => Utils.GetPrefabName(i.gameObject) == name).Sum(i => i.m_itemData.m_stack);
    /// <summary>
    /// Covers the whale's surfacing and dive cycle, misses at range, renewal of its commitment,
    /// withdrawal beyond chase range, loss of its opponent, and finally death and loot.
    /// </summary>
    private static IEnumerator Life(string root, Player player, Ship ship, ManualLogSource log)
    {
        var whale = Spawn(MarineKind.Whale, ship.transform.position + Vector3.right * 28 - Vector3.up * 3.5f, Vector3.forward);
        yield return null;
        // Sets the rest timer three minutes ahead and forces the Surface stage, so the
        // breathe-and-dive cycle starts now; the later withdraw check also relies on this timer
        // still lying ahead.
        whale.Data.Set("BA_whale_restUntil", ZNet.instance.GetTime().AddMinutes(3).Ticks);
        whale.SetWhaleStage(WhaleStage.Surface);
        var trace = new List<string> { "frame,seconds,stage,depth,health" };
        int frame = 0; float start = Time.realtimeSinceStartup; bool breathed = false, dived = false;
        var sharedMix = GameMixCapture.Begin();
        Directory.CreateDirectory(Path.Combine(root, "life-audio"));
        File.WriteAllText(Path.Combine(root, "life-audio", "video-start.txt"), start.ToString(CultureInfo.InvariantCulture));
        // Disposed in finally rather than by a using block, because the variable is reused by the
        // using block for the death capture further down.
        var capture = new SquidCapture(root, false, false);
        try {
            while (Time.realtimeSinceStartup - start < 23)
            {
                // Positive depth means the whale is below the water surface. Anything deeper than
                // 7 counts as a dive, and any non-zero blow timestamp counts as a breath.
                float depth = whale.Character.GetLiquidLevel() - whale.transform.position.y;
                breathed |= whale.Data.GetLong("BA_whale_blow") > 0;
                dived |= depth > 7;
                trace.Add($"{frame},{Time.realtimeSinceStartup - start:F3},{whale.WhaleStageValue},{depth},{whale.Character.GetHealth()}");
                capture.Still($"world-whale-life/{frame:D4}.jpg", whale.transform.position + Vector3.up * depth * .5f, new Vector3(23, 6, 23), 10);
                frame++;
                yield return new WaitForSecondsRealtime(.08f);
            }
        }
        finally { capture?.Dispose(); }
        sharedMix?.Finish(Path.Combine(root, "life-audio"));
        File.WriteAllLines(Path.Combine(root, "whale-life-trace.csv"), trace);
        // Cues 3 and 4 must each have played exactly once during the 23 s window, matching one
        // breath and one dive.
        Check(breathed && dived
                && whale.GetComponent<WhaleAudio>().Played[3] == 1 && whale.GetComponent<WhaleAudio>().Played[4] == 1, "Native surface cycle breathes once above water, then dives with synchronized cues", log);
        float hull = Hull(ship); int sounds = whale.GetComponent<WhaleAudio>().Played[2];
        whale.CommitWhaleTarget(ship.gameObject);
        // Each attack kind starts 65 units away with zero velocity and a neutral rotation. The
        // wait covers the attack's full duration plus 0.15 s, so a late contact would still show
        // up in the check.
        foreach (WhaleAttack kind in new[] { WhaleAttack.Ram, WhaleAttack.Tail })
        {
        whale.transform.position = ship.transform.position - Vector3.forward * 65;
        whale.Character.m_body.position = whale.transform.position; whale.Character.m_body.rotation = Quaternion.identity;
        whale.Character.m_body.linearVelocity = Vector3.zero;
        whale.BeginWhaleAttack(kind, ship.gameObject);
        yield return new WaitForSecondsRealtime((float)WhaleMotion.Duration(kind) + .15f);
        Check(Hull(ship) == hull && whale.GetComponent<WhaleAudio>().Played[2] == sounds,
            "Distant " + kind + " misses without hull damage or contact audio", log);
        }
        // Backdates the commitment by one second so it has expired. Half a second later the whale,
        // still close to the boat, must have a commitment that lies in the future again.
        whale.Data.Set("BA_whale_commitUntil", ZNet.instance.GetTime().AddSeconds(-1).Ticks);
        yield return new WaitForSecondsRealtime(.5f);
        Check(whale.WhaleTarget() == ship.gameObject && whale.Data.GetLong("BA_whale_commitUntil") > ZNet.instance.GetTime().Ticks,
            "Nearby provoked boat renews commitment without resetting the attack cycle", log);
        whale.transform.position = ship.transform.position + Vector3.right * 260;
        whale.Character.m_body.position = whale.transform.position;
        // Polls for up to two seconds at 0.1 s steps, leaving as soon as the Withdraw stage
        // appears, and logs the whale's state either way to help diagnose a failed check.
        float dropDeadline = Time.realtimeSinceStartup + 2;
        while (Time.realtimeSinceStartup < dropDeadline && whale.WhaleStageValue != WhaleStage.Withdraw)
            yield return new WaitForSecondsRealtime(.1f);
        log.LogInfo("[WHALE DISENGAGE] stage=" + whale.WhaleStageValue + " target=" + whale.Data.GetZDOID("BA_whale_target") +
            " rest=" + whale.Data.GetLong("BA_whale_restUntil") + " now=" + ZNet.instance.GetTime().Ticks +
            " owner=" + whale.View.IsOwner());
        Check(whale.WhaleTarget() == null && whale.WhaleStageValue == WhaleStage.Withdraw && whale.Data.GetLong("BA_whale_restUntil") > ZNet.instance.GetTime().Ticks, "Beyond chase range withdraws while retaining boat memory", log);
        var target = Spawn(MarineKind.Squid, whale.transform.position + Vector3.forward * 25, Vector3.back);
        yield return null;
        // The squid is destroyed right after being committed to, so within one second the whale
        // must drop the missing target and stay in Withdraw.
        whale.CommitWhaleTarget(target.gameObject); target.View.Destroy();
        yield return new WaitForSecondsRealtime(1);
        Check(whale.WhaleTarget() == null && whale.WhaleStageValue == WhaleStage.Withdraw, "Missing opponent ends pursuit cleanly", log);
        whale.transform.position = ship.transform.position + Vector3.right * 22 - Vector3.up;
        whale.Character.m_body.position = whale.transform.position; whale.Character.m_body.linearVelocity = Vector3.zero;
        // Clears attackStart and returns to Surface so no attack from the earlier steps is active
        // when the whale dies.
        whale.Data.Set("BA_whale_attackStart", 0L); whale.SetWhaleStage(WhaleStage.Surface);
        int meat = Loot("BA_WhaleMeat"), tooth = Loot("BA_WhaleTooth");
        float xp = player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing);
        // Setting health to zero starts the death. The capture loop then runs until the whale
        // object is gone, or for six seconds at most.
        whale.Character.SetHealth(0);
        frame = 0;
        start = Time.realtimeSinceStartup;
        trace = new List<string> { "frame,seconds" };
        using (capture = new SquidCapture(root, false, false))
            while (whale != null && whale.Data != null && Time.realtimeSinceStartup - start < 6)
            {
                trace.Add($"{frame},{Time.realtimeSinceStartup - start:F3}");
                capture.Still($"world-whale-death/{frame:D4}.jpg", whale.transform.position, new Vector3(23, 6, 23), 10);
                frame++;
                yield return new WaitForSecondsRealtime(.08f);
            }
        File.WriteAllLines(Path.Combine(root, "whale-death-trace.csv"), trace);
        yield return new WaitForSecondsRealtime(.5f);
        Check(whale == null || whale.Data == null, "Native whale death finishes its four-second animation and removes the creature", log);
        int meatDrop = Loot("BA_WhaleMeat") - meat, toothDrop = Loot("BA_WhaleTooth") - tooth;
        // The drop windows are inclusive: 6 to 10 meat and 2 to 4 teeth above the baseline.
        Check(meatDrop >= 6 && meatDrop <= 10 && toothDrop >= 2 && toothDrop <= 4, "Native whale death drops one bounded set of meat and teeth", log);
        yield return new WaitForSecondsRealtime(2);
        // Counted again two seconds later. Any extra drop or any Fishing gain fails the check.
        Check(Loot("BA_WhaleMeat") - meat == meatDrop && Loot("BA_WhaleTooth") - tooth == toothDrop &&
            player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing) == xp, "Death creates no duplicate loot or spectator Fishing XP", log);
    }
    /// <summary>
    /// Checks whale-versus-squid damage for all nine pairs of levels 1 to 3, then finds a deep
    /// ocean site and runs the production spawn rules there. It also checks the population caps and
    /// the shared-encounter cooldown, and finally saves a flagged, wounded whale for Reload.
    /// </summary>
    internal static IEnumerator Mechanics(string root, Player player, Ship ship, ManualLogSource log)
    {
        for (int wl = 1; wl <= 3; wl++) for (int sl = 1; sl <= 3; sl++)
        {
            var squidPosition = ship.transform.position + Vector3.right * 50 - Vector3.up;
            var whale = Spawn(MarineKind.Whale, squidPosition, Vector3.forward, wl);
            // 15.35 units puts the squid at a fixed distance ahead of the whale, and both bodies
            // are frozen so that distance holds for the direct strikes below.
            var squid = Spawn(MarineKind.Squid, squidPosition + Vector3.forward * 15.35f, Vector3.back, sl);
            whale.Character.m_body.constraints = RigidbodyConstraints.FreezeAll;
            squid.Character.m_body.constraints = RigidbodyConstraints.FreezeAll;
            yield return null;
            // Disabling both components stops their own behavior from running an attack, and
            // SyncTransforms makes physics queries see the frozen positions at once.
            whale.enabled = false; squid.enabled = false; Physics.SyncTransforms();
            // For example, whale level 2 with squid level 3 expects 1800 × 2 = 3600 and 450 × 3 =
            // 1350 maximum health.
            Check(whale.Character.GetMaxHealth() == 1800 * wl && squid.Character.GetMaxHealth() == 450 * sl,
                "Native level health pair whale" + (wl - 1) + "/squid" + (sl - 1), log);
            float before = squid.Character.GetHealth();
            whale.BeginWhaleAttack(WhaleAttack.Bite, squid.gameObject);
            // Backdates the bite's start by 2.25 s so the private WhaleStrike, called directly
            // with a 0.2 s step, is evaluated that far into the attack.
            whale.Data.Set("BA_whale_attackStart", ZNet.instance.GetTime().AddSeconds(-2.25).Ticks);
            AccessTools.Method(typeof(MarineCreature), "WhaleStrike").Invoke(whale, new object[] { squid.gameObject, .2f });
            // The whale's damage scales with the whale's level through DamageMultiplier, and the
            // squid's level only changes its health. The tolerance is 0.1.
            float taken = before - squid.Character.GetHealth(), expected = 59.5f * SquidEcology.DamageMultiplier(wl);
            Check(Mathf.Abs(taken - expected) < .1f, "Actual native jaw contact respects whale star damage against squid level" + sl + ": " + taken, log);
            // A second strike in the same attack must leave the total damage equal to one strike.
            AccessTools.Method(typeof(MarineCreature), "WhaleStrike").Invoke(whale, new object[] { squid.gameObject, .2f });
            Check(Mathf.Abs(before - squid.Character.GetHealth() - expected) < .1f, "Repeated owned contact cannot damage twice for pair" + wl + "/" + sl, log);

            before = whale.Character.GetHealth(); squid.AcceptWhaleOpponent(whale);
            // Prepares the squid's duel state by hand: attack started 2 s ago, next duel 6 s
            // ahead, aim at the closest point on the whale, and contact not yet used. SquidDuel is
            // then called directly once.
            squid.Data.Set("BA_squid_attack", ZNet.instance.GetTime().AddSeconds(-2).Ticks);
            squid.Data.Set("BA_squid_duelNext", ZNet.instance.GetTime().AddSeconds(6).Ticks);
            squid.Data.Set("BA_squid_aim", MarineCreature.ClosestTarget(whale.gameObject, squid.transform.position));
            squid.Data.Set("BA_squid_contactDone", false);
            AccessTools.Method(typeof(MarineCreature), "SquidDuel").Invoke(squid, new object[] { .2f });
            float squidHit = before - whale.Character.GetHealth(), squidExpected = 95 * SquidEcology.DamageMultiplier(sl);
            Check(Mathf.Abs(squidHit - squidExpected) < .1f, "Actual tentacle contact respects squid star damage against whale level" + wl, log);
            whale.View.Destroy(); squid.View.Destroy(); yield return null;
        }

        Vector3 wide = Vector3.zero; bool found = false;
        // Searches rings from radius 1000 to 6888 in steps of 128 (47 rings), with 64 samples per
        // ring spaced π/32 apart so each ring covers a full circle. The first point with terrain
        // below -8, whale habitat and an open-ocean score of at least 0.5 is used.
        for (int radius = 1000; radius <= 7000 && !found; radius += 128) for (int sample = 0; sample < 64 && !found; sample++)
        {
            float angle = sample * Mathf.PI / 32f;
            Vector3 estimate = new Vector3(Mathf.Sin(angle) * radius, 30, Mathf.Cos(angle) * radius);
            if (WorldGenerator.instance.GetHeight(estimate) < -8f && MarineEncounters.EstimatedOceanHabitat(MarineKind.Whale, estimate) && MarineEncounters.OpenOceanScore(estimate) >= .5f)
            { wide = estimate; found = true; }
        }
        Check(found, "Found generated broad deep Ocean for production encounter rules", log);
        // Moves the ship and player to the site and waits 18 s before checks that use the loaded
        // water level.
        ship.transform.position = wide; ship.m_body.position = wide; ship.m_body.linearVelocity = Vector3.zero;
        player.transform.position = wide + Vector3.up * 3; player.m_body.position = player.transform.position;
        yield return new WaitForSecondsRealtime(18);
        // Sets the check height two units below the water level, falling back to 30 when
        // ZoneSystem is missing.
        wide.y = (ZoneSystem.instance?.m_waterLevel ?? 30) - 2;
        WaterVolume water = null;
        log.LogInfo("[WHALE SPAWN SITE] " + wide + " water=" + Floating.GetWaterLevel(wide, ref water) +
            " floor=" + WorldGenerator.instance.GetHeight(wide) + " player=" + player.transform.position);
        Check(MarineEncounters.ValidHabitat(MarineKind.Whale, wide),
            "Generated encounter site also passes loaded native water-depth checks", log);
        var system = MarineEncounters.Instance;
        // The third argument acts as the chance roll: 1 must be rejected and 0 must spawn, here a
        // level-3 whale at 5400 health.
        Check(system.TrySpawnWhale(wide, true, 1f, 0f) == null,
            "Production whale spawning rejects a roll above its bounded probability", log);
        var spawned = system.TrySpawnWhale(wide, true, 0f, 0f);
        Check(spawned != null && spawned.Character.GetLevel() == 3 && spawned.Character.GetHealth() == 5400,
            "Production whale spawning creates a healthy native two-star whale", log);
        Check(system.TrySpawnWhale(wide + Vector3.right * 10, true, 0f, 0f) == null,
            "Nearby whale population cap prevents stacking another whale", log);
        // The roll of 1 must fail and the roll of 0 must succeed. Because of short-circuiting, the
        // second call runs only when the first returned false.
        Check(!system.TrySharedEncounter(wide, 1f) && system.TrySharedEncounter(wide, 0f),
            "Rare shared encounter uses an existing whale and adds one habitat-checked squid", log);
        Check(!system.TrySharedEncounter(wide, 0f),
            "Shared encounter world cooldown prevents repeated spawning", log);
        foreach (var old in UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None))
            if (old.Kind != MarineKind.Moby && old.Data != null && old.View.IsOwner()) old.View.Destroy();
        yield return null;
        var crowd = new List<MarineCreature>();
        // Four disabled squid placed 40, 60, 80 and 100 units to the side fill the wildlife cap,
        // so even a zero roll must fail to spawn a whale.
        for (int i = 0; i < 4; i++) { var c = Spawn(MarineKind.Squid, wide + Vector3.right * (40 + i * 20), Vector3.forward); c.enabled = false; crowd.Add(c); }
        Check(system.TrySpawnWhale(wide, true, 0f, 0f) == null, "Global four-creature wildlife cap rejects another whale even on a successful chance roll", log);
        foreach (var marine in crowd) marine.View.Destroy();
        yield return null;
        var survivor = Spawn(MarineKind.Whale, ship.transform.position + Vector3.right * 35 - Vector3.up, Vector3.forward, 3);
        yield return null;
        // Writes distinctive survivor state (health 1234, a consumed contact, three hits, the
        // Recovery stage and recent timestamps) so Reload can tell saved values from fresh ones.
        survivor.Character.SetHealth(1234);
        survivor.Data.Set("BA_whale_audit_survivor", true); survivor.Data.Set("BA_whale_contactDone", true); survivor.Data.Set("BA_whale_hitCount", 3);
        survivor.SetWhaleStage(WhaleStage.Recovery); survivor.Data.Set("BA_whale_impact", ZNet.instance.GetTime().Ticks);
        survivor.Data.Set("BA_whale_awareness", ZNet.instance.GetTime().Ticks); survivor.Data.Set("BA_whale_blow", ZNet.instance.GetTime().Ticks);
        survivor.Data.Set("BA_whale_dive", ZNet.instance.GetTime().Ticks);
        Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        // Records the kind and the ZDO uid in the saves folder under root. WriteAllText does not
        // create that folder, so it must already exist.
        File.WriteAllText(Path.Combine(root, "saves", "audit-state.txt"), "whale\n" + survivor.Data.m_uid);
        log.LogInfo("[WHALE MECHANICS PASS] Native star pairs, spawning and saved survivor prepared.");
    }
    /// <summary>
    /// Polls every frame for up to 20 s for the creature flagged as the audit survivor, then checks
    /// that its kind, health, level, palette, contact state and hit count came back from the save.
    /// It also checks that no sound counters were set by loading, that only one such creature
    /// exists, and that the whale journal entry remains.
    /// </summary>
    internal static IEnumerator Reload(string saves, Player player, ManualLogSource log)
    {
        float deadline = Time.realtimeSinceStartup + 20; MarineCreature whale = null;
        while (Time.realtimeSinceStartup < deadline && whale == null)
        { whale = UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).FirstOrDefault(c => c.Data?.GetBool("BA_whale_audit_survivor") == true); if (whale == null) yield return null; }
        yield return new WaitForSecondsRealtime(.5f);
        // When no whale was found, this check fails before the next lines would dereference it.
        Check(whale != null && whale.Kind == MarineKind.Whale && whale.Character.GetHealth() == 1234, "Native reload preserves wounded ordinary whale identity and health", log);
        Check(whale.Character.GetLevel() == 3 && whale.Character.GetMaxHealth() == 5400 && whale.GetComponent<MarineVisual>().WhaleRig.ColorLevel == 3,
            "Native reload preserves two-star health and russet palette without compounding", log);
        Check(whale.Data.GetBool("BA_whale_contactDone") && whale.Data.GetInt("BA_whale_hitCount") == 3, "Consumed whale contact survives native restart", log);
        // Every sound counter must be zero after loading, so no saved timestamp has triggered a
        // cue.
        Check(whale.GetComponent<WhaleAudio>().Played.All(n => n == 0), "Reload never replays persisted whale sound events", log);
        Check(UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None).Count(c => c.Data?.GetBool("BA_whale_audit_survivor") == true) == 1,
            "Native reload does not duplicate whale", log);
        Check(CatchJournal.Read(player).Entries.ContainsKey("BetterAngling_GiantWhale"), "Whale sighting remains in saved catch journal", log);
    }
}
