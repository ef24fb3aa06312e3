/*
 * Runs a local-only finale cutscene for one boss. Begin creates a single view held in Live, and
 * Build sets up its shadow, spray, sounds and score before the first frame. Update drives timed
 * sound and effects from Age. LateUpdate poses the local player, and Camera, reached through a
 * camera patch, frames the shot. OnGUI draws the letterbox and fades. Further patches block input,
 * scale down the game's music and gate hiding of hand items while the view runs. Clear and
 * OnDestroy tear everything down and reset Live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace BetterAngling
{
    public sealed class EternalFinaleView : MonoBehaviour
    {
        /// <summary>
        /// Holds the one running view. Begin will not start a second while this is set, and both
        /// Clear and OnDestroy null it.
        /// </summary>
        internal static EternalFinaleView Live;
        internal HuntAdriftScene Adrift { get; private set; }
        /// <summary>
        /// Thrown is set once, at the launch in LateUpdate. ImpactSeen is set once, by Impact, and
        /// gates the adrift scene. HornsPlayed is at most three, because nextHorn stops at 3.
        /// </summary>
        internal bool Thrown, ImpactSeen; internal int HornsPlayed { get; private set; }
        /// <summary>
        /// Both frame markers stay at -1 until the first horn sounds or the score is cut.
        /// </summary>
        internal int FirstHornFrame { get; private set; } = -1;
        internal int ScoreCutFrame { get; private set; } = -1;
        internal bool ScoreStarted { get { return scoreStarted; } }
        /// <summary>
        /// True only after StopScore has run and both sources have actually stopped playing.
        /// </summary>
        internal bool ScoreCut { get { return scoreFinished && !orchestra.isPlaying && !orchestraHold.isPlaying; } }
        internal bool ScoreRunningAtCut { get; private set; }
        /// <summary>
        /// began is the session time that Age counts from. created is the unscaled time used for
        /// the 90 second timeout. waking stays -1 until the recovery has returned, then marks the
        /// start of the fade-in.
        /// </summary>
        double began; float created, waking = -1f; WhiteWhaleBoss boss; string id; bool riding, missedImpact, cried;
        Vector3 localSeat, throwFrom, launch, focus, hullPoint; float nextWake; Material shadowMaterial,
                foamMaterial, woodMaterial; Texture2D foamTexture; GameObject shadow; ParticleSystem spray;
        MaelstromVisual wave; int nextHorn; AudioSource voice, hornVoice, plungeVoice, orchestra, orchestraHold;
        bool scoreStarted, scoreFinished; SpermWhaleVisual whaleRig; bool noseWasAbove, playedPlunge;
        AudioClip pressure, collapse; bool pressurePlayed; AudioClip horn;
        /// <summary>
        /// A fixed point on the whale's lower forehead, used to detect when the nose crosses the
        /// water line.
        /// </summary>
        static readonly Vector3 LowerForehead = WhaleShape.Forehead(.9f, -Mathf.PI / 2f);
        readonly List<GameObject> debris = new List<GameObject> { };
        /// <summary>
        /// Gates camera control, input blocking and player posing: the view must exist, be under
        /// 36.4 seconds old, and the recovery stage must be "arena".
        /// </summary>
        internal static bool Directing { get { return Live != null && Live.Age < 36.4f && (EternalHunt.Instance?.Recovery?.Stage == "arena"); } }
        /// <summary>
        /// With no view this is 1. While the view runs it is 0 until waking, then it ramps to 1
        /// over 3 seconds; 1.5 seconds after waking it gives 0.5.
        /// </summary>
        internal static float Music { get { return Live == null ? 1f : Live.waking < 0f ? 0f : Mathf.Clamp01((Time.unscaledTime - Live.waking) / 3f); } }
        /// <summary>
        /// Measured from session time, so Age can already be large when a player joins late.
        /// </summary>
        internal float Age { get { return (float)(MobySession.Now - began); } }
        internal static void Begin(WhiteWhaleBoss boss, double time)
        {
            // Only one view can run, and none is made without a local player or in batch mode.
            if (Live != null || Player.m_localPlayer == null || Application.isBatchMode) return;
            var go = new GameObject("The sea remembers — local ending");
            var view = go.AddComponent<EternalFinaleView>(); EternalHunt.Instance.ShowArrival(false);
            Live = view; view.boss = boss; view.began = time; view.created = Time.unscaledTime;
            view.id = EternalHuntCombat.Id(boss.Data); var player = Player.m_localPlayer;
            // A view created after the impact moment still marks ImpactSeen later, but skips the
            // collapse sounds and effects.
            view.missedImpact = view.Age > 18.75f;
            view.riding = boss.Boarding.WithinBack(player);
            // The seat is stored in boss space so LateUpdate can keep a rider on the moving boss
            // until the throw.
            view.localSeat = boss.transform.InverseTransformPoint(player.transform.position);
            // hullPoint falls back to the arena ship point when the boss data lacks the key. It
            // anchors the shadow, the throw target, the impact and the camera.
            view.hullPoint = boss.Data.GetVec3("eh_endHull", EternalHuntArena.ShipPoint);
            view.focus = boss.transform.position; view.Build();
        }
        void Build()
        {
            shadowMaterial = MobyArenaVisual.Surface(new Color(.015f, .035f, .04f));
            shadow = GameObject.CreatePrimitive(PrimitiveType.Sphere); shadow.name = "Moby's passing shadow";
            Destroy(shadow.GetComponent<Collider>()); shadow.GetComponent<Renderer>().sharedMaterial = shadowMaterial;
            shadow.transform.position = hullPoint - Vector3.up * 1.2f;
            shadow.transform.SetParent(transform); shadow.SetActive(false);
            // If the first shader is not found, the second is used.
            foamMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
            foamTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var colors = new Color[64 * 64];
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                // Alpha fades radially and is modulated by Perlin noise: a corner pixel has radius
                // about 1.39 and gets alpha 0, while pixels near the centre keep almost the full
                // noise value.
                var radius = new Vector2((x - 31.5f) / 32f, (y - 31.5f) / 32f).magnitude;
                colors[(y * 64) + x] = new Color(1, 1, 1, Mathf.Clamp01(1f - radius) * Mathf.PerlinNoise(x * .15f, y * .15f));
            }
            foamTexture.SetPixels(colors); foamTexture.Apply();
            foamMaterial.mainTexture = foamTexture; foamMaterial.SetColor("_TintColor", new Color(.65f, .83f, .85f, .8f));
            // Emission and shape are disabled below, so particles appear only through explicit
            // Emit calls in Update and Impact. World space leaves them where they were emitted.
            var particles = new GameObject("Wall of water"); particles.transform.SetParent(transform); spray = particles.AddComponent<ParticleSystem>(); spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = spray.main; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 700;
            main.gravityModifier = 1f; main.startLifetime = 4f; main.startSize = 3f;
            var emission = spray.emission; emission.enabled = false; var shape = spray.shape; shape.enabled = false;
            var fade = spray.colorOverLifetime; fade.enabled = true; var gradient = new Gradient(); gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(0, 1) }); fade.color = gradient;
            var renderer = spray.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = foamMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            spray.Play();
            horn = HuntImpactAudio.Horn;
            voice = gameObject.AddComponent<AudioSource>(); voice.playOnAwake = false; voice.spatialBlend = 0; voice.volume = 1;
            // The horn, plunge and voice sources all share this SFX group when it exists.
            if (AudioMan.instance != null) voice.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
            hornVoice = gameObject.AddComponent<AudioSource>(); hornVoice.playOnAwake = false; hornVoice.spatialBlend = 0;
            hornVoice.outputAudioMixerGroup = voice.outputAudioMixerGroup;
            // May be null, and the plunge sound is then skipped.
            whaleRig = boss.GetComponent<MarineVisual>()?.WhaleRig;
            plungeVoice = gameObject.AddComponent<AudioSource>(); plungeVoice.playOnAwake = false; plungeVoice.spatialBlend = 0;
            plungeVoice.volume = 0.84f; plungeVoice.outputAudioMixerGroup = voice.outputAudioMixerGroup;
            plungeVoice.clip = HuntImpactAudio.Plunge;
            orchestra = gameObject.AddComponent<AudioSource>(); orchestra.playOnAwake = false; orchestra.spatialBlend = 0;
            orchestra.loop = false; orchestra.bypassReverbZones = true; if (MusicMan.instance != null) orchestra.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
            orchestra.clip = HuntImpactAudio.Score;
            // The hold clip loops and is scheduled by UpdateScore to begin where the one-shot
            // score ends.
            orchestraHold = gameObject.AddComponent<AudioSource>(); orchestraHold.playOnAwake = false; orchestraHold.loop = true; orchestraHold.spatialBlend = 0; orchestraHold.bypassReverbZones = true; orchestraHold.outputAudioMixerGroup = orchestra.outputAudioMixerGroup;
            orchestraHold.clip = HuntImpactAudio.ScoreHold;
            pressure = HuntImpactAudio.Pressure; collapse = HuntImpactAudio.Collapse;
        }
        void Update()
        {
            var player = Player.m_localPlayer; var recovery = EternalHunt.Instance?.Recovery;
            // This is a hard 90 second limit on unscaled time. A return is requested only if the
            // recovery still belongs to this hunt and sits in the arena.
            if (Time.unscaledTime - created > 90f) { Clear(); if (recovery?.Id == id && recovery.Stage == "arena") EternalHunt.Instance.RequestReturn(); return; }
            // The view also ends if the player or network disappears, or if the recovery now
            // belongs to a different hunt.
            if (player == null || ZNet.instance == null || (recovery != null && recovery.Id != id)) { Clear(); return; }
            var t = Age;
            if (Adrift != null && recovery?.Stage != "arena") Adrift.Release();
            if (recovery?.Stage == "arena" && boss != null) UpdateScore(t);
            else if (scoreStarted) StopScore();
            if (boss != null) focus = boss.transform.position;
            if (shadow != null && boss != null)
            {
                var water = EternalHuntArena.Center.y; var forward = Vector3.ProjectOnPlane(boss.transform.forward, Vector3.up).normalized;
                shadow.SetActive(t >= 4.3f && t < 18f);
                var position = new Vector3(focus.x, water, focus.z); shadow.transform.position = position - Vector3.up * 1.2f;
                if (forward.sqrMagnitude > .01f) shadow.transform.rotation = Quaternion.LookRotation(forward);
                // The shadow scales from 0.55 when the boss is 26 below the water up to 1 at the
                // water line. At 13 below it scales by 0.775, giving about 8.5 by 27.1 units.
                shadow.transform.localScale = new Vector3(11, .25f, 35) * Mathf.Lerp(.55f, 1f, Mathf.InverseLerp(water - 26f, water, focus.y));
                // Between 4.3 and 11.65 seconds, a pair of wake particles is emitted every 0.075
                // seconds, one on each side (n is -1 then 1), 4 units behind the boss.
                if (t >= 4.3f && t < 11.65f && t >= nextWake)
                {
                    nextWake = t + .075f; var side = Vector3.Cross(Vector3.up, forward);
                    for (var n = -1; n <= 1; n += 2) { var e = new ParticleSystem.EmitParams { position = position - forward * 4f + side * n * 2 + Vector3.up * .65f, velocity = side * n * 3.5f - forward * 2 + Vector3.up * 2, startSize = 2.8f, startLifetime = 1.15f }; spray.Emit(e, 1); }
                }
            }
            if (recovery?.Stage == "arena" && boss != null)
            {
                if (!playedPlunge && whaleRig != null && t < 6f)
                {
                    // The nose height is measured relative to the water. noseWasAbove starts
                    // false, so the first sampled frame cannot trigger the sound.
                    var nose = whaleRig.Root.TransformPoint(whaleRig.SkinPoint(LowerForehead)).y - EternalHuntArena.Center.y;
                    if (noseWasAbove && nose <= 0f && t >= 2.7f)
                    {
                        playedPlunge = true;
                        // The pitch is stretched so that everything before the clip's last 2.58
                        // seconds ends at t = 18. For example, a 12.58 second clip started at t =
                        // 3 gives pitch 10/15, about 0.667.
                        plungeVoice.pitch = (plungeVoice.clip.length - 2.58f) / (18f - t);
                        plungeVoice.Play();
                    }
                    noseWasAbove = nose > 0f;
                }
                if (!cried && t >= 1.15f)
                {
                    cried = true;
                    // The cry is consumed after 1.15 seconds but only heard if t is still under 2,
                    // so a late joiner gets no stale cry.
                    if (t < 2f) { voice.PlayOneShot(WhaleAudio.Clip(WhaleSound.WoundCry), 0.95f); voice.PlayOneShot(WhaleAudio.Clip(WhaleSound.HullGroan), .65f); }
                }
                // The pressure clip is timed to finish at 18 seconds and is skipped when it would
                // start more than 0.5 seconds late.
                var alone = 18f - pressure.length;
                if (!pressurePlayed && t >= alone) { pressurePlayed = true; if (t - alone < .5f) voice.PlayOneShot(pressure, .67f); }
                hornVoice.volume = Mathf.Lerp(1f, .53f, EternalFinale.Smooth(t, 18f, 18.14f));
                // The loop can pass several horn times in one frame. Each passed horn advances the
                // counter, but only horns within 0.75 seconds of their time sound. The first horn
                // cuts the score.
                while (nextHorn < 3)
                {
                    var at = nextHorn == 0 ? HuntFinaleTiming.FirstHorn : nextHorn == 1 ? HuntFinaleTiming.SecondHorn : HuntFinaleTiming.ThirdHorn;
                    if (t < at) break;
                    nextHorn++; if (nextHorn == 1) StopScore(); if (t - at < .75f) SoundHorn(nextHorn);
                }
                // The impact happens once, at 18 seconds or later, and only when the boss data
                // marks the ship as doomed.
                if (t >= 18f && !ImpactSeen && (boss.Data?.GetBool("eh_shipDoomed", false) ?? false)) Impact();
            }
            if (wave != null) wave.SetIntensity(1f - EternalFinale.Smooth(t, 18.7f, 20f));
            if (recovery == null || recovery.Stage == "returned")
            {
                // The fade-in starts the first frame the recovery is missing or "returned", and
                // the view clears 3 seconds later.
                if (waking < 0f) waking = Time.unscaledTime;
                if (Time.unscaledTime - waking > 3f) { Clear(); return; }
            }
        }
        void UpdateScore(float t)
        {
            // The score plays only between 3.6 seconds and the first horn. Volume is refreshed
            // every frame from the music setting before the start check.
            if (scoreFinished || t < 3.6f || t >= HuntFinaleTiming.FirstHorn) return;
            orchestra.volume = orchestraHold.volume = .76f * MusicMan.m_masterMusicVolume;
            if (scoreStarted) return;
            scoreStarted = true;
            // A late start seeks ahead: at t = 5.6 with a 48000 Hz clip, the offset is 96000
            // samples.
            var offset = Mathf.RoundToInt((t - 3.6f) * orchestra.clip.frequency);
            var time = AudioSettings.dspTime + .04;
            // Both sources are scheduled 0.04 seconds ahead on the DSP clock, and the hold starts
            // exactly where the remaining score ends. If the offset is past the score, only the
            // hold plays, from a wrapped position.
            if (offset < orchestra.clip.samples) { orchestra.timeSamples = offset; orchestra.PlayScheduled(time); time += (orchestra.clip.samples - offset) / (double)orchestra.clip.frequency; }
            else orchestraHold.timeSamples = (offset - orchestra.clip.samples) % orchestraHold.clip.samples;
            orchestraHold.PlayScheduled(time);
        }
        void StopScore()
        {
            // Runs once. It records whether either source had actually advanced before the cut.
            if (scoreFinished) return; ScoreRunningAtCut = (orchestra.isPlaying && orchestra.timeSamples > 0) || (orchestraHold.isPlaying && orchestraHold.timeSamples > 0);
            ScoreCutFrame = Time.frameCount; scoreFinished = true; orchestra.Stop(); orchestraHold.Stop();
        }
        void LateUpdate()
        {
            if (!Directing) return;
            var player = Player.m_localPlayer; if (player == null) return;
            // The peak air altitude is pinned to the current height every frame, so the scripted
            // throw and fall build up no tracked height.
            player.SetMoveDir(Vector3.zero); player.m_maxAirAltitude = player.transform.position.y;
            var t = Age;
            if (t >= 20f && ImpactSeen)
            {
                // After 20 seconds with the impact seen, the adrift scene is created once and
                // takes over all posing.
                if (Adrift == null) Adrift = HuntAdriftScene.Create(transform, player, hullPoint, EternalHunt.Instance.Recovery.Seat);
                Adrift.Pose(t); return;
            }
            if (t < 3.6f && riding && boss != null)
                MobySession.MovePlayer(player, boss.transform.TransformPoint(localSeat), Quaternion.Euler(0, boss.transform.eulerAngles.y, 0));
            else if (t >= 3.6f && !Thrown)
            {
                Thrown = true; player.AttachStop(); throwFrom = player.transform.position;
                // The target is 10 units from the hull, on the side away from the player;
                // Vector3.left is used when the player is nearly above the hull. With the player
                // at (20,0,0) and the hull at the origin, the target is (10,0,0).
                var away = Vector3.ProjectOnPlane(throwFrom - hullPoint, Vector3.up); var target = hullPoint + (away.sqrMagnitude < .1f ? Vector3.left : away.normalized) * 10f;
                // The horizontal speed covers the gap in 2 seconds, with 4 units per second of
                // upward speed added.
                launch = Vector3.ProjectOnPlane(target - throwFrom, Vector3.up) / 2f + Vector3.up * 4f; player.m_body.linearVelocity = launch;
            }
            if (Thrown && t < 19f)
            {
                var f = t - 3.6f;
                // The horizontal motion stops after 2 seconds, and the height follows a 9.8
                // gravity arc. One second into the throw, the height is 4 − 4.9 = −0.9 relative to
                // the start.
                var pos = throwFrom + Vector3.ProjectOnPlane(launch, Vector3.up) * Mathf.Min(2f, f) + Vector3.up * (launch.y * f - 4.9f * f * f);
                // The player is never placed more than 0.5 below the water line.
                pos.y = Mathf.Max(EternalHuntArena.Center.y - .5f, pos.y);
                MobySession.MovePlayer(player, pos, player.transform.rotation);
            }
        }
        void SoundHorn(int number)
        {
            if (number == 1) FirstHornFrame = Time.frameCount;
            hornVoice.PlayOneShot(horn, number == 1 ? .74f : number == 2 ? .83f : .92f); HornsPlayed++;
        }
        void Impact()
        {
            // The plunge sound is cut even for a missed impact, which then shows nothing further.
            ImpactSeen = true; plungeVoice.Stop(); if (missedImpact) return;
            voice.PlayOneShot(collapse, .91f); voice.PlayOneShot(WhaleAudio.Clip(WhaleSound.BreachImpact), .36f); voice.PlayOneShot(HuntImpactAudio.Timber, .47f);
            wave = MaelstromVisual.Create(hullPoint, 70f, false); wave.SetIntensity(1f);
            // A fixed seed makes the burst and the debris identical on every run.
            var random = new System.Random(1851);
            // 500 particles spawn within 8 units of the hull, moving outward at 8 to 26 and upward
            // at 15 to 35.
            for (var n = 0; n < 500; n++) { var phase = (float)random.NextDouble() * Mathf.PI * 2; var d = new Vector3(Mathf.Sin(phase), 0, Mathf.Cos(phase)); var e = new ParticleSystem.EmitParams { position = hullPoint + d * (float)random.NextDouble() * 8f, velocity = d * (8f + (float)random.NextDouble() * 18f) + Vector3.up * (15f + (float)random.NextDouble() * 20f), startSize = 1.2f + (float)random.NextDouble() * 3f, startLifetime = 3f + (float)random.NextDouble() * 3f }; spray.Emit(e, 1); }
            woodMaterial = MobyArenaVisual.Surface(new Color(.24f, .13f, .07f));
            for (var n = 0; n < 30; n++)
            {
                // Boards are children of the view, so destroying the view removes them.
                var board = GameObject.CreatePrimitive(PrimitiveType.Cube); board.name = "Splintered Pequod timber"; board.transform.SetParent(transform);
                board.transform.position = hullPoint + Vector3.up * 2f; board.transform.localScale = new Vector3(.18f, .25f, 1.5f + (float)random.NextDouble() * 3f);
                board.GetComponent<Renderer>().sharedMaterial = woodMaterial; Destroy(board.GetComponent<Collider>()); var r = board.AddComponent<Rigidbody>();
                r.linearVelocity = new Vector3((float)random.NextDouble() - .5f, 1f, (float)random.NextDouble() - .5f) * 18f; r.angularVelocity = new Vector3(2, 1, 3); debris.Add(board);
            }
            Debug.Log("[ETERNAL ENDING] Pequod shattered; Moby remains alive and escapes.");
        }
        internal void Camera(GameCamera camera)
        {
            if (!Directing) return; var t = Age;
            if (Adrift != null) { Adrift.Frame(camera.m_camera.transform, t); return; }
            // Aiming is kept at or above the water line.
            var aim = focus; aim.y = Mathf.Max(EternalHuntArena.Center.y, aim.y);
            // The framing point moves from 22% of the way toward the hull at 14 seconds to fully
            // on the hull at 18 seconds.
            var ship = Vector3.Lerp(aim, hullPoint + Vector3.up * 4f, .22f + .78f * EternalFinale.Smooth(t, 14f, 18f));
            var offset = Vector3.Lerp(new Vector3(-32f, 17f, -32f), new Vector3(-48f, 24f, -46f), EternalFinale.Smooth(t, 8f, 16f));
            var t1 = camera.m_camera.transform; t1.position = ship + offset; t1.rotation = Quaternion.LookRotation(ship - t1.position);
            // Shake runs from 18 to 20 seconds, with amplitude falling from 0.48 to 0.
            if (t >= 18f && t < 20f) t1.position += new Vector3(Mathf.Sin(t * 93f), Mathf.Cos(t * 71f), 0) * (20f - t) * .24f;
        }
        void OnGUI()
        {
            var t = Age;
            // Priority goes to the waking fade-in, then the crash fade before the coffin reveal,
            // then the reveal clearing, then the final fade.
            var black = waking >= 0f ? 1f - Mathf.Clamp01((Time.unscaledTime - waking) / 3f) :
                t < HuntFinaleTiming.CoffinReveal ? EternalFinale.Smooth(t, HuntFinaleTiming.CrashFade, HuntFinaleTiming.CrashBlack) :
                t < HuntFinaleTiming.CoffinClear ? 1f - EternalFinale.Smooth(t, HuntFinaleTiming.CoffinReveal, HuntFinaleTiming.CoffinClear) : EternalFinale.Smooth(t, HuntFinaleTiming.Fade, HuntFinaleTiming.Black);
            var color = GUI.color; var depth = GUI.depth;
            GUI.depth = -1000;
            // Letterbox bars cover the top and bottom 10% of the screen at no less than 0.95
            // opacity.
            GUI.color = new Color(0, 0, 0, Mathf.Max(black, .95f)); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height * .1f), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(0, Screen.height * .9f, Screen.width, Screen.height * .1f), Texture2D.whiteTexture);
            GUI.color = new Color(0, 0, 0, black); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = color; GUI.depth = depth;
        }
        internal static void Clear()
        {
            HuntEndingMusicPatch.Restore();
            // Live is cleared before Destroy so that Directing and Music switch off at once.
            if (Live != null) { var view = Live; Live = null; Destroy(view.gameObject); }
        }
        void OnDestroy()
        {
            if (Adrift != null) Adrift.Release();
            EternalHunt.Instance?.ShowArrival(true);
            if (wave != null) Destroy(wave.gameObject);
            // Materials and the texture were created at runtime and are not children of the view,
            // so they are destroyed explicitly.
            if (shadowMaterial != null) Destroy(shadowMaterial); if (foamMaterial != null) Destroy(foamMaterial);
            if (woodMaterial != null) Destroy(woodMaterial); if (foamTexture != null) Destroy(foamTexture); if (Live == this) Live = null;
        }
    }
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")] internal static class HuntEndingCameraPatch
    {
        /// <summary>
        /// As a postfix, this runs after the game's camera update, so the finale framing overrides
        /// it.
        /// </summary>
        static void Postfix(GameCamera __instance) { EternalFinaleView.Live?.Camera(__instance); }
    }
    [HarmonyPatch(typeof(Player), "SetControls")] internal static class HuntEndingControlsPatch
    {
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
                           ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
                           ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
                           ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer || !EternalFinaleView.Directing) return;
            // Every input is cleared for the local player while the finale is directing.
            movedir = Vector3.zero; attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }
    /// <summary>
    /// The prefix restores the real volume before the game updates it, and the postfix scales it
    /// again. Without the restore, the scaling would compound every frame.
    /// </summary>
    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")] internal static class HuntEndingMusicPatch
    {
        static AudioSource attenuated; static float nativeVolume;
        internal static void Restore()
        {
            if (attenuated != null) attenuated.volume = nativeVolume; attenuated = null;
        }
        static void Prefix() { Restore(); }
        static void Postfix(MusicMan __instance)
        {
            var gain = Mathf.Min(HuntBattleMusic.NativeGain, EternalFinaleView.Music);
            // Nothing is scaled once the gain reaches 1.
            if (__instance.m_musicSource == null || gain >= 1f) return;
            attenuated = __instance.m_musicSource; nativeVolume = attenuated.volume; attenuated.volume = nativeVolume * gain;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "HideHandItems")] internal static class HuntPassageEquipmentPatch
    {
        static bool Prefix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            var recovery = EternalHunt.Instance?.Recovery;
            // Returning false skips hiding items for the local player while a recovery is in
            // progress. The exception is the arena stage with no view running.
            return recovery == null || recovery.Stage == "returned" || (recovery.Stage == "arena" && EternalFinaleView.Live == null);
        }
    }
}
