/*
 * Plays a looping battle track through the game's music mixer while the local, living player
 * belongs to the boss encounter, fading it in and out and ducking it once the finale starts. Only
 * the instance held in the static live field plays and sets the volume, and NativeGain reports the
 * complement of that instance's fade. Release stops the track, clears live and, if no finale view
 * is up, restores the ending music.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace BetterAngling
{
    public sealed class HuntBattleMusic : MonoBehaviour
    {
        private WhiteWhaleBoss boss;
        private AudioSource source;
        internal bool Playing => source != null && source.isPlaying;
        private static HuntBattleMusic live;
        private float blend;
        /// <summary>
        /// With no live instance this is 1; at a blend of 0.3 it is 0.7.
        /// </summary>
        internal static float NativeGain => live == null ? 1f : 1f - live.blend;
        private void Awake() { boss = GetComponent<WhiteWhaleBoss>(); }

        private void Update()
        {
            var z = boss.Data;
            bool active = z != null && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && EternalHuntCombat.LocalMember(z);
            bool ending = active && EternalFinale.Started(z);
            float elapsed = ending ? (float)(MobySession.Now - MobyStoredTime.ReadMobyTime(z, "eh_endTime", 0)) : 0f;
            if (active && !ending && source == null && MusicMan.instance != null)
            {
                source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.loop = true;
                source.volume = 0f;
                source.bypassReverbZones = true;
                source.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
                source.clip = HuntImpactAudio.Battle;
            }
            if (source == null)
                return;
            // The track is released 3.6 s into the finale, which is the end of the second duck
            // ramp below.
            if (ending && elapsed >= 3.6f)
            {
                Release();
                return;
            }
            // Only the first active instance claims live, while any other keeps a silent source
            // and returns at the next check.
            if (active && !ending && live == null)
            {
                live = this;
                source.Play();
            }
            if (live != this)
                return;
            // A full fade-in takes 1.1 s and a full fade-out 0.55 s, both in unscaled time.
            blend = Mathf.MoveTowards(blend, active ? 1f : 0f, Time.unscaledDeltaTime / (active ? 1.1f : 0.55f));
            if (!active && blend <= 0f)
            {
                Release();
                return;
            }
            float duck = ending ? (1f - 0.76f * EternalFinale.Smooth(elapsed, 0f, 0.65f)) *
                                  (1f - EternalFinale.Smooth(elapsed, 0.85f, 3.6f)) : 1f;
            source.volume = 0.55f * MusicMan.m_masterMusicVolume * blend * duck;
        }

        private void Release()
        {
            if (source != null && Playing)
                source.Stop();
            blend = 0f;
            if (live == this)
            {
                live = null;
                if (EternalFinaleView.Live == null)
                    HuntEndingMusicPatch.Restore();
            }
        }

        private void OnDisable() { Release(); }
    }
}
