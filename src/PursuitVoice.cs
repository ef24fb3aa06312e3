/*
 * Plays positional voice calls for a pursued creature through two extra AudioSources added next to
 * a reference source. Each Play switches the active voice, and the previous voice is faded out
 * over 0.16 s by Turn, so Turn must be called every frame. Hurt and Warn push back the next idle
 * call. Turn adds up yaw change while circling and plays a lament, or every fourth time a warning,
 * once enough turning and time have passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace BetterAngling {
    internal sealed class PursuitVoice {
        static readonly Dictionary<string, AudioClip> Clips=new Dictionary<string, AudioClip>();
        static readonly string[] HurtCalls={"SoundingHurt","HollowHurt","SpentHurt"};
        static readonly string[] Warnings={"FathomWarning","RivenWarning"};
        static readonly string[] Laments={"OldSounding","Unanswered","MercyInMist","FarCalfEcho"};
        readonly AudioSource[] voices=new AudioSource[2];
        int active,callCount;
        float oldVolume,nextTurn,turned,heading,crossfadeStarted=-10;
        bool tracking;
        readonly int[] previous={-1,-1,-1};
        float lastHurt=-10;
        internal PursuitVoice(AudioSource reference){
            for(int i=0;i<voices.Length;i++){voices[i]=reference.gameObject.AddComponent<AudioSource>();voices[i].playOnAwake=false;voices[i].spatialBlend=0.96f;voices[i].minDistance=reference.minDistance*0.8f;voices[i].maxDistance=reference.maxDistance;voices[i].dopplerLevel=0.12f;voices[i].outputAudioMixerGroup=reference.outputAudioMixerGroup;}
        }
        /// <summary>
        /// A clip is loaded again on a miss, or when the cached clip has been destroyed and
        /// compares equal to null.
        /// </summary>
        internal static AudioClip Clip(string name){AudioClip clip;if(!Clips.TryGetValue(name,out clip)||clip==null)Clips[name]=clip=HuntImpactAudio.Load(name,name,1,32000);return clip;}
        AudioSource source{get{return voices[active];}}
        void Play(string[] bank,int group,float level){
            if(WhaleAudio.EffectVolume<=0)return;
            int start=previous[group];
            // Random.Range with ints excludes its upper bound, so the offset is 1 to length−1 and
            // the same clip never plays twice in a row. For Laments with previous 2 and offset 3,
            // the result is 5%4=1. The two-clip Warnings bank always alternates.
            int index=start<0?UnityEngine.Random.Range(0,bank.Length):(start+UnityEngine.Random.Range(1,bank.Length))%bank.Length;
            previous[group]=index;
            // The volume is captured before switching, so Turn fades the outgoing voice from its
            // real level.
            oldVolume=source.volume;
            crossfadeStarted=Time.unscaledTime;
            active=1-active;
            source.clip=Clip(bank[index]);
            source.pitch=UnityEngine.Random.Range(0.96f,1.035f);
            source.volume=WhaleAudio.EffectVolume*level;
            source.Play();
        }
        internal void Hurt(){
            // Hurt calls closer than 0.85 s apart are dropped. lastHurt starts at −10, so the
            // first hurt call always plays.
            if(Time.unscaledTime-lastHurt<0.85f)return;
            lastHurt=Time.unscaledTime;
            nextTurn=lastHurt+4;
            Play(HurtCalls,0,0.96f);
        }
        internal void Warn(){
            nextTurn=Time.unscaledTime+6;
            Play(Warnings,1,0.83f);
        }
        internal void Turn(bool circling,float yaw){
            AudioSource outgoing=voices[1-active];
            if(outgoing.isPlaying){
                float fade=1-(Time.unscaledTime-crossfadeStarted)/0.16f;
                if(fade<=0)outgoing.Stop();
                else outgoing.volume=oldVolume*fade;
            }
            if(!circling){
                tracking=false;
                return;
            }
            // When circling starts, the heading is reset, and the first call is held off for at
            // least 1.4 s.
            if(!tracking){heading=yaw;turned=0;nextTurn=Mathf.Max(nextTurn,Time.unscaledTime+1.4f);tracking=true;}
            turned+=Mathf.Abs(Mathf.DeltaAngle(heading,yaw));
            heading=yaw;
            // A call needs at least 20 degrees of accumulated turning, an expired delay and a
            // silent active voice.
            if(turned<20||Time.unscaledTime<nextTurn||source.isPlaying)return;
            turned=0;
            if(++callCount%4==0)Warn();
            else Play(Laments,2,0.8f);
            nextTurn=Time.unscaledTime+UnityEngine.Random.Range(7.5f,12);
        }
    }
}
