/*
 * Draws and voices the hunt on the local client from a HuntStory's local reply. UpdateLocal
 * decides between a night bearing spout, shown before the voyage sails, and the sailing pursuit,
 * where Swim keeps a whale shadow on the server's pass, floating on the swell, with hitboxes and a
 * towline, plus a maelstrom in the final tow and a rig on the captain's ship. All state is static:
 * EnsureSpout and EnsureShadow build objects lazily, Clear tears everything down, and remembered
 * stage, hits and strain turn server changes into one-shot messages and sounds. Sky is published
 * for HuntVoyageSky to read.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

internal static class HuntStoryEffects
{
    private static GameObject spout;
    private static GameObject shadow;
    private static WhaleSpout breath;
    private static SpermWhaleVisual whale;
    private static MaelstromVisual whirl;
    internal static HuntVoyageRig Rig;
    private static AudioSource spoutVoice;
    private static HuntClue lastSpoutStage;
    private static Pursuit lastStage;
    private static bool lineWasStraining;
    private static float lastBlowAge;
    private static float nextPrompt;
    private static bool following;
    private static LineRenderer towline;
    private static Material hemp;
    private static bool pendingCatch;
    private static WaterVolume headWater;
    private static WaterVolume tailWater;
    /// <summary>
    /// Points in the whale's local body space: indices 0–2 lie on the body and 3–4 on the fluke
    /// tips, which WaterAt bends with the flukes region instead of the body.
    /// </summary>
    private static readonly Vector3[] SurfaceProbes =
    {
        WhaleShape.BodySurface(-3.1f, Mathf.PI / 2f), // Head
        WhaleShape.BodySurface(2f, Mathf.PI / 2f), // Mid-length belly
        WhaleShape.BodySurface(8.7f, Mathf.PI / 2f), // Tail crown
        new Vector3(-5f, 0f, -10.8f), // Left fluke tip
        new Vector3(5f, 0f, -10.8f) // Right fluke tip
    };
    /// <summary>
    /// One cached water volume per probe, kept the same length as SurfaceProbes and emptied by
    /// Clear.
    /// </summary>
    private static readonly WaterVolume[] probeWater = new WaterVolume[SurfaceProbes.Length];
    private static CapsuleCollider[] targets;
    private static AudioSource whaleVoice;
    private static AudioSource bowVoice;
    private static PursuitVoice calls;
    /// <summary>
    /// RepelHits already answered with a hurt call; reseeded on each new voyage so earlier hits
    /// stay silent.
    /// </summary>
    private static int heardHits;
    /// <summary>
    /// catchTime starts 10 s in the past so the towline whip is already spent; coastCheck is when
    /// the deep-water test next runs.
    /// </summary>
    private static float catchTime = -10f, coastCheck;
    /// <summary>
    /// Negative until the first bearing frame, which forces the spout to be placed at once.
    /// </summary>
    private static float previousPulse = -1f;
    private static bool atSea;
    private static int day;
    /// <summary>
    /// Captain's sky, or null.
    /// </summary>
    internal static string Sky { get; private set; }
    internal static bool SpoutVisible => spout != null && spout.activeSelf;
    private static string voyage;
    private static float nextAsk;

    /// <summary>
    /// Samples from one metre under sea level with the caller's cached volume, and falls back to
    /// flat sea level when the lookup answers -9999 or lower.
    /// </summary>
    internal static float PursuitWaterHeight(Vector3 point, ref WaterVolume water)
    {
        point.y = ZoneSystem.instance.m_waterLevel - 1f;
        float height = Floating.GetWaterLevel(point, ref water);
        return height > -9999f ? height : ZoneSystem.instance.m_waterLevel;
    }

    /// <summary>
    /// Each call decides what may show, resets per-voyage tracking, publishes Sky, then updates the
    /// rig, the bearing spout, the whale and the maelstrom in that order.
    /// </summary>
    internal static void UpdateLocal(HuntStory story)
    {
        Player player = Player.m_localPlayer;
        if (Application.isBatchMode)
        {
            return;
        }
        if (player == null || (EternalHunt.Instance?.Protected ?? false))
        {
            Clear();
            return;
        }
        HuntStoryReply reply = story.Local;
        Ship ship = Ship.GetLocalShip();
        bool aboard = ship != null && ship.IsPlayerInBoat(player);
        // Only the Wreck and SpiritSpout clues have a bearing, toward the site of kind "spout" or
        // "coffin" respectively; any other clue leaves site null.
        string bearing = reply.Clue == HuntClue.Wreck ? "spout" : reply.Clue == HuntClue.SpiritSpout ? "coffin" : null;
        HuntSite site = bearing == null ? null : reply.Sites.FirstOrDefault(s => s.Kind == bearing);
        bool after = site != null && EnvMan.IsNight();
        HuntVoyage voyageState = reply.Voyage;
        // Sailing needs the voyage under way, the player aboard, and the local ship's ZDO id equal
        // to the voyage's ship user and id; aboard another ship counts as not sailing.
        bool sailing = voyageState != null &&
            voyageState.Status == VoyageStatus.Sailing &&
            aboard &&
            ship.GetComponent<ZNetView>().GetZDO().m_uid ==
                new ZDOID(voyageState.ShipUser, voyageState.ShipId);
        if (!after && !sailing)
        {
            Clear();
            return;
        }
        // A changed voyage id, including a change to or from no voyage, resets day, stage and
        // follow tracking, so the first frame of the new voyage counts as a stage change.
        if (voyageState?.Id != voyage)
        {
            day = 0;
            lastStage = Pursuit.Legacy;
            voyage = voyageState?.Id;
            following = false;
            // A new round starts here; its proofs are counted as they arrive.
            heardHits = voyageState?.RepelHits ?? 0;
        }
        if (sailing && voyageState is not null)
        {
            day = voyageState.Day;
        }
        // The deep-water test runs at most four times a second; between checks atSea keeps its
        // last answer.
        if (Time.unscaledTime >= coastCheck)
        {
            atSea = aboard && HuntWhalePass.Deep(ship.transform.position);
            coastCheck = Time.unscaledTime + 0.25f;
        }
        // Day 1 gives Clear, 2 Misty, anything else ThunderStorm; Sky stays null unless sailing
        // over deep water, which HuntVoyageSky treats as no override.
        Sky = sailing && atSea
            ? day == 1
                ? "Clear"
                : day == 2
                    ? "Misty"
                    : "ThunderStorm"
            : null;
        // The rig belongs to one hull: leaving the voyage or standing on a different ship destroys
        // it, so it is rebuilt on the right one.
        if (Rig != null && (!sailing || Rig.transform.parent != ship.transform))
        {
            UnityEngine.Object.Destroy(Rig.gameObject);
            Rig = null;
        }
        // One wrapped clock drives the rig, the bearing spout's pulse and the whale animation.
        float clock = (float)(MobySession.Now % 4356.0);

        // The captain's own deck: one marker per ship while the voyage is sailing.
        if (sailing)
        {
            if (Rig == null)
            {
                // Each new rig gets an amidships child at the line station with a 3D bow voice
                // heard from 10 to 85 m, no doppler, routed to the SFX mixer group when the audio
                // manager exists.
                Rig = HuntVoyageRig.Create(ship);
                // The taut line's end at the holder by the mainmast.
                GameObject amidships = new GameObject("Taut line at amidships holder");
                amidships.transform.SetParent(Rig.transform, false);
                amidships.transform.position = ship.transform.TransformPoint(PequodLineStation.Lead);
                bowVoice = amidships.AddComponent<AudioSource>();
                bowVoice.playOnAwake = false;
                bowVoice.spatialBlend = 1f;
                bowVoice.minDistance = 10f;
                bowVoice.maxDistance = 85f;
                bowVoice.dopplerLevel = 0f;
                if (AudioMan.instance != null)
                {
                    bowVoice.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
                }
            }
            Rig.Show(day, clock);
        }
        // The bearing spout shows only at night and only before the voyage sails.
        if (after && !sailing)
        {
            ShowBearing(story, site, player.transform.position, aboard, clock);
        }
        else if (spout != null)
        {
            // Outside the night bearing the spout is only hidden, so it is reused without
            // rebuilding.
            spout.SetActive(false);
        }

        HuntWhalePass pass = reply.Pass;
        // The whale is drawn only when the pass describes the voyage's current stage; a pass for
        // another stage hides it.
        if (sailing && atSea &&
            pass != null && pass.Stage == voyageState.Stage)
        {
            EnsureShadow();
            shadow.SetActive(true);
            // On a stage change a catch is armed for the taut-line call if the new stage tows and
            // it came straight from a cast, or the pass began under 1.5 s ago.
            if (lastStage != voyageState.Stage)
            {
                pendingCatch = voyageState.Towing && (lastStage == Pursuit.FirstCast || lastStage == Pursuit.LastCast || MobySession.Now - pass.Start < 1.5);
                catchTime = -10f;
            }
            // Swim runs before lastStage moves, so the hurt and warn checks below still see the
            // previous stage.
            Swim(ship, voyageState, pass, clock);
            // A hurt call plays only for new hits while the previous frame was in Repel; hits seen
            // in other stages are absorbed by the update below.
            if (voyageState.RepelHits > heardHits && lastStage == Pursuit.Repel)
            {
                calls.Hurt();
            }

            heardHits = voyageState.RepelHits;
            if (voyageState.Stage == Pursuit.Ram && lastStage == Pursuit.Mist)
            {
                calls.Warn();
            }

            // snap is the rising edge of LineStraining, true for one frame when the holder starts
            // waiting.
            bool snap = voyageState.LineStraining && !lineWasStraining;
            lineWasStraining = voyageState.LineStraining;
            // A stage change or a new strain shows centred orders; otherwise casting and straining
            // repeat them top-left every 16 s. lastStage is updated only here, which is enough
            // because any stage change enters this block.
            if (snap || lastStage != voyageState.Stage || ((voyageState.Casting || voyageState.LineStraining) && Time.unscaledTime >= nextPrompt))
            {
                player.Message(
                    lastStage == voyageState.Stage && !snap ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                    Orders(voyageState));
                // Leaving the first tow for the mist plays a timber crack once, on the transition
                // frame.
                if (voyageState.Stage == Pursuit.Mist && lastStage == Pursuit.FirstTow)
                {
                    whaleVoice.PlayOneShot(HuntImpactAudio.Timber, 0.65f);
                }

                lastStage = voyageState.Stage;
                nextPrompt = Time.unscaledTime + 16f;
            }
        }
        else if (shadow != null)
        {
            // Hiding the whale drops following, so on reappearing it jumps to the pass point
            // instead of gliding there.
            shadow.SetActive(false);
            following = false;
        }

        // In the final tow a maelstrom sits at the pass gate on the sea surface, strengthening
        // from 0.3 to 0.88 over the pass's first 7 s, 0.59 at 3.5 s; in any other case it is
        // destroyed.
        if (sailing && atSea &&
            pass is { Stage: Pursuit.FinalTow })
        {
            Vector3 gate = pass.Gate;
            gate.y = ZoneSystem.instance.m_waterLevel;
            if (whirl == null)
            {
                whirl = MaelstromVisual.Create(gate, 20f, false);
            }
            whirl.transform.position = gate;
            whirl.SetIntensity(Mathf.Lerp(0.3f, 0.88f, Mathf.Clamp01((float)(MobySession.Now - pass.Start) / 7f)));
        }
        else if (whirl != null)
        {
            UnityEngine.Object.Destroy(whirl.gameObject);
            whirl = null;
        }
    }

    /// <summary>
    /// The first tow has two texts chosen by LineStraining; stages with no case, such as Legacy,
    /// give an empty message.
    /// </summary>
    internal static string Orders(HuntVoyage voyageState) => voyageState.Stage switch
    {
        Pursuit.Sighting => "Day one — a white back off the beam. Ready Ahab’s harpoon.",
        Pursuit.FirstCast => "He’s in range! Cast Ahab’s harpoon into his back.",
        Pursuit.FirstTow when !voyageState.LineStraining => "The iron holds! The line is fast amidships. Stand by the holder!",
        Pursuit.FirstTow => "The line sings! Pay out line at the holder by the mainmast!",
        Pursuit.Mist => "Day two — the line has parted. We’re adrift in the mist.",
        Pursuit.Ram => "There! Off the beam! Brace for his charge!",
        Pursuit.Repel => "Drive him off! Strike his back as he turns.",
        Pursuit.Storm => "Day three — rain on the deck. Ready the iron for one last cast.",
        Pursuit.LastCast => "One last cast! Put Ahab’s iron in his back!",
        Pursuit.FinalTow => "Fast amidships! Stay aboard. He’s towing us into the maelstrom!",
        _ => ""
    };

    /// <summary>
    /// Needs EnsureShadow to have built shadow, whale, targets, towline and calls. Poses the whale
    /// on the pass, keeps it floating on the local swell, then refits hitboxes and draws the
    /// towline.
    /// </summary>
    private static void Swim(
        Ship boat,
        HuntVoyage voyageState,
        HuntWhalePass pass,
        float clock)
    {
        double now = MobySession.Now;
        Vector3 position = pass.Point(now);
        // Once following, the whale moves at most 13 m/s and turns at most 55°/s, so changes in
        // the pass do not make it jump.
        if (following)
        {
            Vector3 previousGround = shadow.transform.position;
            previousGround.y = 0f;
            position = Vector3.MoveTowards(previousGround, position, Time.deltaTime * 13f);
        }

        Quaternion rotation = Quaternion.LookRotation(pass.Forward(now));
        if (following)
        {
            rotation = Quaternion.RotateTowards(shadow.transform.rotation, rotation, Time.deltaTime * 55f);
        }

        Vector3 fore = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up).normalized;
        float level = ZoneSystem.instance.m_waterLevel;
        position.y = level;
        float head = PursuitWaterHeight(position + fore * 15f, ref headWater);
        float tail = PursuitWaterHeight(position - fore * 15f, ref tailWater);
        // Pitch follows the swell over 30 m: water 0.5 m higher ahead gives about 0.95°, and the
        // pose clamps it to 12° either way.
        float pitch = Mathf.Atan2(head - tail, 30f) * Mathf.Rad2Deg;
        // A 10 s breathing cycle: depth below the mean of the two samples goes from 3.2 m at the
        // cycle's start to 3.76 m at its middle and back.
        float orbit = Mathf.Repeat((float)(now % 20.0), 10f);
        float surfacing = 1f - Mathf.Cos(orbit * Mathf.PI / 5f);
        float submerge = 3.2f + 0.28f * surfacing;
        position.y = (head + tail) * 0.5f - submerge;
        shadow.transform.SetPositionAndRotation(
            position,
            Quaternion.LookRotation(fore) * Quaternion.Euler(-Mathf.Clamp(pitch, -12f, 12f), 0f, 0f));
        following = true;

        // Ramming or towing animates faster, 2.1 against 1.25, and only outside Ram does the pass
        // side add a 0.18-scaled offset.
        float animationRate = pass.Stage == Pursuit.Ram || voyageState.Towing ? 2.1f : 1.25f;
        whale.Animate(clock, Time.deltaTime, WhaleAttack.Ram, -10.0, animationRate, pass.Stage == Pursuit.Ram ? 0f : pass.Side * 0.18f, 0f,
            -10f, -10f, -10f);

        // Height of a world-space surface probe above the local water surface.
        float WaterAt(int i, out Vector3 skin)
        {
            // Each call also returns the probe's world point and refreshes that probe's cached
            // water volume.
            MobySkeleton.Region region = i >= 3 ? MobySkeleton.Region.Flukes : MobySkeleton.Region.Body;
            skin = whale.Root.TransformPoint(whale.Skeleton.Point(SurfaceProbes[i], region));
            return skin.y - PursuitWaterHeight(skin, ref probeWater[i]);
        }

        // The belly is lifted clear of the surface; submerging then pivots around it.
        float belly = WaterAt(1, out Vector3 bellySkin);
        // Example: a belly 0.3 m above water lifts the whole body 0.55 m.
        float lift = Mathf.Max(0f, 0.85f - belly);
        shadow.transform.position += Vector3.up * lift;
        Vector3 pivot = bellySkin + Vector3.up * lift;
        // Angle that drops a point by excess when turning about the belly pivot, with the forward
        // lever held to at least 1 m: 1 m over a 10 m lever is about 5.7°.
        float PitchToSubmerge(float excess, Vector3 aft)
        {
            float lever = Mathf.Max(1f, Vector3.Dot(pivot - aft, fore));
            return Mathf.Atan2(Mathf.Max(0f, excess), lever) * Mathf.Rad2Deg;
        }

        float leftFluke = WaterAt(3, out Vector3 leftTip);
        float rightFluke = WaterAt(4, out Vector3 rightTip);
        Vector3 aftSkin = leftFluke > rightFluke ? leftTip : rightTip;
        float deepestFluke = Mathf.Max(leftFluke, rightFluke);
        float waterline = WaterAt(0, out Vector3 crown);
        // The correction takes the larger need, the higher fluke tip over 0.17 m or the head crown
        // over 1.6 m, and never exceeds 20°.
        float pitchCorrection = Mathf.Min(20f, Mathf.Max(
            PitchToSubmerge(deepestFluke - 0.17f, aftSkin),
            PitchToSubmerge(waterline - 1.6f, crown)));
        if (pitchCorrection > 0f)
        {
            // Rotating about the local right axis shifts the pivot; restoring its height
            // afterwards keeps the turn anchored at the belly.
            Vector3 pivotLocal = shadow.transform.InverseTransformPoint(pivot);
            shadow.transform.Rotate(Vector3.right, -pitchCorrection, Space.Self);
            shadow.transform.position += Vector3.up * (pivot.y - shadow.transform.TransformPoint(pivotLocal).y);
        }
        // Anything still too high after pitching is sunk straight down: body probes may stand 1.65
        // m clear and fluke tips 0.22 m, so flukes at 0.5 m sink the whale 0.28 m.
        float chin = Mathf.Max(WaterAt(0, out _), Mathf.Max(WaterAt(1, out _), WaterAt(2, out _)));
        float flukes = Mathf.Max(WaterAt(3, out _), WaterAt(4, out _));
        shadow.transform.position -= Vector3.up * Mathf.Max(0f, Mathf.Max(chin - 1.65f, flukes - 0.22f));
        whale.AnimateBreath(orbit, true);
        // Voice at its true blowhole.
        whaleVoice.transform.position = whale.BlowholeWorld;
        // A breath sounds at most once per cycle, when orbit wraps back, and only if the blowhole
        // is no more than 0.12 m below the water sampled ahead.
        if (orbit < lastBlowAge && whale.BlowholeWorld.y >= head - 0.12f)
        {
            whaleVoice.PlayOneShot(WhaleAudio.Clip(WhaleSound.Breath), 0.8f);
        }

        lastBlowAge = orbit;

        // Strikeable only while casting or repelling.
        calls.Turn(pass.Stage == Pursuit.Mist || pass.Stage == Pursuit.Repel, shadow.transform.eulerAngles.y);
        bool vulnerable = voyageState.Casting || pass.Stage == Pursuit.Repel;
        foreach (CapsuleCollider target in targets)
        {
            target.enabled = vulnerable;
            if (!vulnerable)
            {
                continue;
            }

            // Each hitbox is refitted to the animated skin: its end-cap centres, half the height
            // less the radius from centre (2.56 m for the front capsule), pass through SkinPoint,
            // and the capsule is turned along that segment and centred on its midpoint.
            float along = target.height * 0.5f - target.radius;
            Vector3 a = whale.SkinPoint(target.center - Vector3.forward * along);
            Vector3 b = whale.SkinPoint(target.center + Vector3.forward * along);
            Quaternion turn = Quaternion.FromToRotation(Vector3.forward, b - a);
            target.transform.SetLocalPositionAndRotation((a + b) * 0.5f - turn * target.center, turn);
        }

        towline.enabled = voyageState.Towing;
        if (towline.enabled)
        {
            Vector3 boatEnd = boat.transform.TransformPoint(PequodLineStation.Lead);
            Vector3 whaleEnd = whale.Root.TransformPoint(whale.SkinPoint(WhaleShape.BodySurface(-3.1f, 1.8f)));
            // fore now holds the flat distance from the line station to the whale's pass point,
            // which together with paid slack decides how taut the line is.
            fore = Vector3.ProjectOnPlane((pass.Point(now) - boatEnd), Vector3.up);
            float attitudeDistance = fore.magnitude;
            float paidSlack = pass.PaidSlack(now);
            float stretchProof = PursuitHull.Stretch(attitudeDistance) - paidSlack;
            // The armed catch fires once, when the line comes within 0.65 of taut, stamping
            // catchTime and playing the taut-line call at the bow.
            if (pendingCatch && stretchProof >= -0.65f)
            {
                pendingCatch = false;
                catchTime = Time.time;
                bowVoice.PlayOneShot(PursuitVoice.Clip("BowLineTaut"), 0.92f);
            }

            float since = Time.time - catchTime;
            // After a catch the line whips sideways for 1.4 s as a 0.23 m sine that starts
            // decaying 0.24 s in; with catchTime at -10 it stays zero.
            float whip = since < 1.4f ? 0.23f * Mathf.Sin((since - 0.24f) * 36f) *
                Mathf.Exp(-Mathf.Max(0f, since - 0.24f) * 5f) : 0f;
            // Sag grows with slack from 0.07 m to at most 1.77 m.
            float saddle = 0.07f + Mathf.Clamp(-stretchProof * 0.26f + paidSlack * 0.15f, 0f, 1.7f);
            for (int i = 0; i < towline.positionCount; i++)
            {
                // dip is a parabola, zero at both ends and 1 at t = 0.5, so the middle of the nine
                // points carries the full sag and whip.
                float t = i / (float)(towline.positionCount - 1);
                float dip = 4f * t * (1f - t);
                towline.SetPosition(i, Vector3.Lerp(boatEnd, whaleEnd, t) -
                    Vector3.up * (dip * saddle) + boat.transform.right * (dip * whip));
            }
        }

    }

    /// <summary>
    /// site is non-null here because UpdateLocal calls this only when after holds.
    /// </summary>
    private static void ShowBearing(
        HuntStory story,
        HuntSite site,
        Vector3 observer,
        bool aboard,
        float clock)
    {
        EnsureSpout();
        bool coffin = site.Kind == "coffin";
        Vector3 source = HuntStory.Point(site);
        if (coffin)
        {
            // The coffin bearing aims 8 m to the right of the site along its yaw.
            source += Quaternion.Euler(0f, site.Yaw, 0f) * Vector3.right * 8f;
        }

        observer.y = source.y;
        // Distance is not a reveal condition.
        float target = Vector3.Distance(observer, source);
        // A 6 s pulse; the spout is re-placed on each wrap, on the first call, and whenever the
        // clue changes.
        float pulse = clock % 6f;
        bool repositioned = pulse < previousPulse || previousPulse < 0f || lastSpoutStage != story.Local.Clue;
        if (repositioned)
        {
            // Place the spout far along the bearing, on the first point over open water.
            float distance = coffin ? 140f : 320f;
            Vector3 direction = (source - observer).normalized;
            Vector3 point = source;
            // Probing starts 140 m out for the coffin and 320 m for the spout, every 32 m,
            // stopping short of the site; the first spot with terrain more than 1 m below the site
            // wins, else the spout stays at the site. A site 400 m off probes 320, 352 and 384 m.
            for (float step = distance; step < target; step += 32f)
            {
                Vector3 probe = observer + direction * step;
                if (WorldGenerator.instance.GetHeight(probe) < source.y - 1f)
                {
                    point = probe;
                    break;
                }
            }

            spout.transform.position = point;
        }

        // The coffin's spout hides within 12 m of the site; the other spout hides only when aboard
        // within 65 m.
        bool visible = coffin ? (observer - HuntStory.Point(site)).sqrMagnitude > 12f * 12f : target > 65f || !aboard;
        spout.SetActive(visible);
        if (visible)
        {
            breath.Animate(pulse, true, Vector3.zero);
            // The breath sound plays only on a repositioning frame early in the pulse and within
            // 240 m of the spout.
            if (repositioned && pulse < 1.4f &&
                Vector3.Distance(observer, spout.transform.position) < 240f)
            {
                spoutVoice.PlayOneShot(WhaleAudio.Clip(WhaleSound.Breath), 0.65f);
            }
        }

        previousPulse = pulse;
        lastSpoutStage = story.Local.Clue;
        // Close aboard: one plain answer arrives as the spout fills the sight.
        if (!coffin && aboard && target < 95f && Time.unscaledTime > nextAsk)
        {
            // While close aboard, the answer is sent at most once every 3 s.
            nextAsk = Time.unscaledTime + 3f;
            story.Send("spout");
        }
    }

    /// <summary>
    /// Builds the bearing spout once, with a lowered-pitch voice heard from 85 to 450 m and a pale
    /// blue light; Clear destroys it.
    /// </summary>
    private static void EnsureSpout()
    {
        if (spout != null)
        {
            return;
        }

        spout = new GameObject("Quest Spirit-Spout");
        breath = new WhaleSpout(spout.transform, true);
        spoutVoice = spout.AddComponent<AudioSource>();
        spoutVoice.playOnAwake = false;
        spoutVoice.spatialBlend = 0.7f;
        spoutVoice.minDistance = 85f;
        spoutVoice.maxDistance = 450f;
        spoutVoice.pitch = 0.69f;
        if (AudioMan.instance != null)
        {
            spoutVoice.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
        }

        Light sheen = spout.AddComponent<Light>();
        sheen.color = new Color(0.65f, 0.86f, 1f);
        sheen.range = 25f;
        sheen.intensity = 1.6f;
    }

    /// <summary>
    /// Builds the whale once: two disabled flank capsules on the whale root, a nine-point
    /// world-space towline in a hemp material, and a blowhole voice that PursuitVoice speaks
    /// through.
    /// </summary>
    private static void EnsureShadow()
    {
        if (shadow != null)
        {
            return;
        }

        shadow = new GameObject("Distant White Whale");
        whale = SpermWhaleVisual.CreateSighting(shadow.transform);
        targets = new CapsuleCollider[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject target = new("Pursuit whale flank", typeof(CapsuleCollider), typeof(PursuitShot));
            target.transform.SetParent(whale.Root, false);
            target.layer = LayerMask.NameToLayer("hitbox");
            targets[i] = target.GetComponent<CapsuleCollider>();
            // Axis 2 is Z, the whale's length; excluding every layer keeps the capsules out of
            // contact with other colliders.
            targets[i].direction = 2;
            targets[i].excludeLayers = ~0;
            targets[i].center = new Vector3(0f, 0f, i == 0 ? 4.5f : -2.3f);
            targets[i].radius = i == 0 ? 2.44f : 2.05f;
            targets[i].height = i == 0 ? 10f : 8f;
            targets[i].enabled = false;
        }

        towline = shadow.AddComponent<LineRenderer>();
        towline.useWorldSpace = true;
        towline.positionCount = 9;
        hemp = MobyArenaVisual.Surface(new Color(0.58f, 0.43f, 0.25f));
        towline.sharedMaterial = hemp;
        towline.widthMultiplier = 0.095f;
        towline.enabled = false;

        GameObject breathing = new("Breath at the blowhole");
        breathing.transform.SetParent(shadow.transform, false);
        whaleVoice = breathing.AddComponent<AudioSource>();
        whaleVoice.playOnAwake = false;
        whaleVoice.spatialBlend = 0.85f;
        whaleVoice.minDistance = 45f;
        whaleVoice.maxDistance = 260f;
        if (AudioMan.instance != null)
        {
            whaleVoice.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
        }
        calls = new PursuitVoice(whaleVoice);
    }

    /// <summary>
    /// Returns every tracker to its start state and releases what was built; each destroy is
    /// guarded, so repeated calls with nothing built only reset fields.
    /// </summary>
    internal static void Clear()
    {
        Sky = null;
        voyage = null;
        day = 0;
        lastStage = Pursuit.Legacy;
        lineWasStraining = false;
        following = false;
        coastCheck = 0f;
        atSea = false;
        tailWater = null;
        headWater = null;
        Array.Clear(probeWater, 0, probeWater.Length);
        if (hemp != null)
        {
            UnityEngine.Object.Destroy(hemp);
        }

        hemp = null;
        targets = null;
        towline = null;
        if (Rig != null)
        {
            UnityEngine.Object.Destroy(Rig.gameObject);
        }

        Rig = null;
        // towline and whaleVoice live on the shadow object and its child, spoutVoice on the spout
        // and bowVoice on the rig, so dropping the references suffices once those objects go.
        calls = null;
        pendingCatch = false;
        whaleVoice = null;
        spoutVoice = null;
        bowVoice = null;
        heardHits = 0;
        previousPulse = -1f;
        nextAsk = 0f;
        breath?.Dispose();
        whale?.Dispose();
        breath = null;
        whale = null;
        if (spout != null)
        {
            UnityEngine.Object.Destroy(spout);
        }

        if (shadow != null)
        {
            UnityEngine.Object.Destroy(shadow);
        }

        if (whirl != null)
        {
            UnityEngine.Object.Destroy(whirl.gameObject);
        }

        shadow = null;
        spout = null;
        whirl = null;
    }
}
