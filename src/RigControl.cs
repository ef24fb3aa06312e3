/*
 * Implements several parts of a boat fishing and colossal-squid feature set on top of BepInEx,
 * Harmony and Unity. RigControl forwards hover and interaction calls to a ship fishing rig.
 * SalvageStorage packs a 4×2 salvage inventory into a versioned Base64 string and rebuilds it
 * strictly. SquidAudio turns timestamps in a squid's synced ZDO into local positional sounds, with
 * clips cached by cue. SquidDeathPatch delays the squid's real death until its death animation has
 * run. SquidEcology, SquidHitboxes and SquidMotion supply the spawn and level math, the per-frame
 * hit capsules, and the timing curves for the squid's poses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace BetterAngling
{
    /// <summary>
    /// Each call returns false, or empty hover text, when the user is not a Player or no Rig is
    /// assigned, so an unbound component does nothing.
    /// </summary>
    public sealed class RigControl : MonoBehaviour, Hoverable, Interactable
    {
        internal ShipFishingRig Rig; internal RigStation Station;
        public string GetHoverName() => Station == RigStation.Harpoon ? "Bow harpoon holder" : "Stern trawling winch";
        /// <summary>
        /// The rig's text for this station goes through FishingPrompts.Format before localization.
        /// </summary>
        public string GetHoverText() => Rig == null ? "" : Localization.instance.Localize(FishingPrompts.Format(Rig.HoverText(Station)));
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt)
        { return user is Player p && Rig != null && Rig.Interact(p, hold, alt, Station); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        { return user is Player p && Rig != null && Rig.UseItem(p, item, Station); }
    }

    /// <summary>
    /// Salvage cargo is stored as one string, so a whole trawl can be kept and restored as a single
    /// value.
    /// </summary>
    internal static class SalvageStorage
    {
        internal const string Prefab = "BA_SalvageTrawl", MountedKey = "BA_rig_salvage", DepthKey = "BA_salvage_depth", ReelingKey = "BA_salvage_reeling";
        internal const float MaxDepth = 120f, MaxWeight = 200f; const int Magic = 0x42415331;
        /// <summary>
        /// A null item fails here, as does an item with no drop prefab or shared data, or a quest
        /// item.
        /// </summary>
        internal static bool Accepts(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_shared != null && !item.m_shared.m_questItem;

        /// <summary>
        /// The layout is the magic number, format version 1 and the item count, then per item its
        /// equipment record, stack size and grid x and y. Read expects exactly this layout.
        /// </summary>
        internal static string Encode(Inventory cargo)
        {
            ZPackage p = new ZPackage(); p.Write(Magic); p.Write(1); p.Write(cargo.GetAllItems().Count);
            foreach (ItemDrop.ItemData x in cargo.GetAllItems())
            {
                // Throwing on the first bad item means no partial string is ever returned.
                if (!Accepts(x)) throw new InvalidOperationException("Invalid salvage cargo");
                p.Write(EquipmentRecord.Encode(x)); p.Write(x.m_stack); p.Write(x.m_gridPos.x); p.Write(x.m_gridPos.y);
            }
            string raw = Convert.ToBase64String(p.GetArray());
            if (raw.Length > 4194304) throw new InvalidOperationException("Salvage metadata exceeds capacity");
            return raw;
        }

        /// <summary>
        /// An empty or null string gives an empty 4×2 inventory with no error. On any failure the
        /// inventory becomes an empty locked one, Error is set and Raw still holds the input
        /// string.
        /// </summary>
        internal static TackleStorage.State Read(string raw)
        {
            var state = new TackleStorage.State { Raw = raw, Inventory = new Inventory("Salvage trawl", null, 4, 2) };
            if (string.IsNullOrEmpty(raw)) return state;
            try
            {
                if (raw.Length > 4194304) throw new Exception("Oversized salvage cargo");
                ZPackage p = new ZPackage(Convert.FromBase64String(raw));
                if (p.ReadInt() != Magic || p.ReadInt() != 1) throw new Exception("Unknown salvage format");
                // Eight is the slot count of the 4×2 grid. A negative or larger count marks
                // corrupt data.
                int count = p.ReadInt(); if (count < 0 || count > 8) throw new Exception("Invalid salvage count");
                for (int i = 0; i < count; i++)
                {
                    ItemDrop.ItemData item; string err;
                    if (!EquipmentRecord.TryDecode(p.ReadString(), Accepts, out item, out err)) throw new Exception(err);
                    item.m_stack = p.ReadInt(); int x = p.ReadInt(), y = p.ReadInt();
                    // The stack must be between 1 and the item's max stack, the slot must lie
                    // inside the grid, and no two items may share a slot. For example, a second
                    // item at (1,0) aborts the whole read.
                    if (item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize || x < 0 || x >= 4 || y < 0 || y >= 2 ||
                        state.Inventory.GetAllItems().Any(a => a.m_gridPos.x == x && a.m_gridPos.y == y)) throw new Exception("Invalid salvage stack/slot");
                    // Items go straight into the list, not through normal placement, so the weight
                    // is recomputed after the loop.
                    item.m_gridPos = new Vector2i(x, y); state.Inventory.GetAllItems().Add(item);
                }
                // The payload must be consumed exactly. Extra bytes are treated as corruption.
                if (p.GetPos() != p.Size()) throw new Exception("Trailing salvage data");
                state.Inventory.UpdateTotalWeight();
            }
            catch (Exception e)
            {
                state.Error = e.Message + ". Original salvage preserved; recovery locked.";
                state.Inventory = new Inventory("Locked salvage", null, 4, 2);
            }
            return state;
        }
    }

    /// <summary>
    /// Looks up loaded AudioClips by name, ignoring case. A miss triggers a rescan of all loaded
    /// clips, at most once every five seconds.
    /// </summary>
    internal sealed class SoundBank
    {
        readonly BepInEx.Logging.ManualLogSource _log;
        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        float _nextScan;
        internal SoundBank(BepInEx.Logging.ManualLogSource log) { _log = log; }

        internal AudioClip Find(string name, params string[] fallbacks)
        {
            // A null name is treated as the empty string. Surrounding spaces are trimmed from the
            // primary name only.
            name = (name ?? "").Trim(); AudioClip c;
            if (_clips.TryGetValue(name, out c) && c != null) return c;
            if (Time.realtimeSinceStartup >= _nextScan)
            {
                // A rescan clears and rebuilds the cache. Where several clips share a name, the
                // first one found wins.
                _nextScan = Time.realtimeSinceStartup + 5f; _clips.Clear();
                foreach (AudioClip x in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (x != null && !string.IsNullOrEmpty(x.name) && !_clips.ContainsKey(x.name)) _clips.Add(x.name, x);
                }
            }
            if (_clips.TryGetValue(name, out c) && c != null) return c;
            // Fallback names are tried in order, and only after the primary name misses.
            foreach (var f in fallbacks) if (_clips.TryGetValue(f, out c) && c != null) return c;
            // The warning is logged once per name for the life of this bank, however often lookups
            // fail.
            if (_warned.Add(name)) _log.LogWarning("Sound '" + name + "' is not loaded; will retry. Visual alerts remain available.");
            return null;
        }
    }

    /// <summary>
    /// Each key in Keys is a channel whose ZDO timestamp is compared against a per-channel cursor.
    /// When the cursor reports a new stamp, the matching cue plays from a small pool of sources.
    /// </summary>
    internal sealed class SquidAudio : MonoBehaviour
    {
        internal const string EngageKey = "BA_squid_click", ImpactKey = "BA_squid_impact", RetreatKey = "BA_squid_jet", ImpactPointKey = "BA_squid_impactPoint", GripKey = "BA_squid_gripCall", GripWarningKey = "BA_squid_gripWarning";
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _volume;
        /// <summary>
        /// Six sources are reused in turn. Played counts plays per channel and has one slot for
        /// each of the seven keys.
        /// </summary>
        readonly AudioSource[] _sources = new AudioSource[6];
        internal readonly int[] Played = new int[7];
        int _voice;
        MarineCreature _creature;
        SquidSoundCursor[] _cursors;
        static AudioMixerGroup _mixer;

        internal bool MixerReady => _sources.Any(s => s != null && s.outputAudioMixerGroup != null);
        internal bool SourceStarted;

        /// <summary>
        /// The index of a key here is its channel number, which Update and Play use to choose the
        /// cue, the source settings and the Played slot. Reordering this array changes which sound
        /// each key triggers.
        /// </summary>
        static readonly string[] Keys = { EngageKey, "BA_squid_attack", ImpactKey, RetreatKey, "BA_marine_struggle", GripKey, GripWarningKey };
        static readonly Dictionary<SquidSound, AudioClip> Clips = new Dictionary<SquidSound, AudioClip>();

        /// <summary>
        /// This must run before squid audio is expected. Until it does, _enabled is null and Update
        /// drops every cue.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            _enabled = config.Bind("Squid audio", "Enabled", true, "Local colossal-squid beak clicks, arm sweeps, hull impacts and retreat jets.");
            _volume = config.Bind("Squid audio", "Volume", 0.8f, new ConfigDescription("Squid effects volume; also respects the game's master and sound-effects sliders.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// The mixer group is taken from the first AudioSource found in the AI's idle, alert and
        /// wakeup effects. Those lists are then emptied, every AudioSource on the prefab is
        /// disabled, hit effects lose their sound-bearing entries, and clips are built ahead of
        /// time unless running headless.
        /// </summary>
        internal static void PreparePrefab(GameObject prefab)
        {
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            // This must run before the three effect lists are replaced below, or the mixer group
            // would be lost.
            _mixer = new EffectList[] { ai.m_idleSound, ai.m_alertedEffects, ai.m_wakeupEffects }
                .Where(e => e?.m_effectPrefabs != null).SelectMany(e => e.m_effectPrefabs)
                .Where(e => e.m_prefab != null).SelectMany(e => e.m_prefab.GetComponentsInChildren<AudioSource>(true))
                .Select(s => s.outputAudioMixerGroup).FirstOrDefault(m => m != null);
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                source.playOnAwake = false; source.enabled = false;
            }
            Character character = prefab.GetComponent<Character>();
            character.m_hitEffects = WithoutVoice(character.m_hitEffects);
            character.m_critHitEffects = WithoutVoice(character.m_critHitEffects);
            character.m_backstabHitEffects = WithoutVoice(character.m_backstabHitEffects);
            if (!Application.isBatchMode) foreach (SquidSound cue in Enum.GetValues(typeof(SquidSound))) Clip(cue);
        }
        /// <summary>
        /// An entry is kept only if it has no prefab or its prefab has no AudioSource in any child.
        /// A null list yields an empty one, and a new EffectList is always returned.
        /// </summary>
        static EffectList WithoutVoice(EffectList effects)
        {
            EffectList filtered = new EffectList();
            filtered.m_effectPrefabs = (effects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                .Where(e => e.m_prefab == null || e.m_prefab.GetComponentsInChildren<AudioSource>(true).Length == 0).ToArray();
            return filtered;
        }

        /// <summary>
        /// Each cue is built once and cached. CrushingGrip is decoded from an embedded raw PCM
        /// resource, and every other cue is rendered in code. All clips are mono at 44100 Hz.
        /// </summary>
        internal static AudioClip Clip(SquidSound cue)
        {
            AudioClip c;
            if (Clips.TryGetValue(cue, out c) && c != null) return c;
            float[] samples;
            if (cue == SquidSound.CrushingGrip)
            {
                using (Stream resource = typeof(SquidAudio).Assembly.GetManifestResourceStream("BetterAngling.SquidGripRoar.pcm"))
                using (BinaryReader reader = new BinaryReader(resource ?? throw new InvalidOperationException("Supplied squid grip roar is missing")))
                {
                    // The resource is 16-bit samples, so its byte length halves, and an odd
                    // trailing byte is ignored. Dividing by 32768 maps -32768 to -1.0 and 16384 to
                    // 0.5.
                    samples = new float[resource.Length / 2];
                    for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                }
            }
            else samples = SquidSoundDesign.Render(cue);
            c = AudioClip.Create("BA_Squid_" + cue, samples.Length, 1, 44100, false);
            c.SetData(samples, 0); Clips[cue] = c; return c;
        }

        void Awake() { _creature = GetComponent<MarineCreature>(); Prime(); }
        /// <summary>
        /// The cursors are seeded from the stamps already stored in the ZDO. Nothing happens while
        /// the creature has no data yet.
        /// </summary>
        void Prime()
        {
            ZDO zdo = _creature?.Data;
            if (zdo == null) return;
            _cursors = Keys.Select(k => new SquidSoundCursor(zdo.GetLong(k, 0L))).ToArray();
        }
        /// <summary>
        /// If the cursors are missing, this frame only seeds them and returns.
        /// </summary>
        void Update()
        {
            if (Application.isBatchMode || _creature?.Data == null || ZNet.instance == null) return;
            if (_cursors == null) { Prime(); return; }
            ZDO zdo = _creature.Data;
            long now = ZNet.instance.GetTime().Ticks;
            for (int i = 0; i < Keys.Length; i++)
            {
                long stamp = zdo.GetLong(Keys[i], 0L);
                // Consume runs before the mute, death and range checks, which then decide only
                // whether this client plays the cue.
                if (!_cursors[i].Consume(stamp, now)) continue;
                if (_enabled?.Value != true || _volume.Value <= 0f || _creature.Character.IsDead()) continue;
                Player p = Player.m_localPlayer;
                // 140 m matches the maxDistance of the normal channels, so cues beyond it would be
                // inaudible anyway.
                if (p == null || Vector3.Distance(p.transform.position, transform.position) > 140f) continue;
                // Channel 6, the grip warning, plays through EncounterBells instead of the pooled
                // sources. It resolves the SFX mixer group itself if none is known yet.
                if (i == 6) {
                    if (_mixer == null && AudioMan.instance != null) _mixer = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
                    EncounterBells.Play(gameObject, _creature.SquidModelPoint(new Vector3(0f, 0.1f, 2.6f)), _mixer, _volume.Value, stamp);
                    Played[i]++;
                    continue;
                }
                // Channel 4 (the struggle key) plays the Struggle cue. Channel 2 (the impact key)
                // switches between ImpactA and ImpactB on the parity of the synced hit count, so
                // every client picks the same variant for a given hit.
                SquidSound cue = i == 5 ? SquidSound.CrushingGrip : i == 4 ? SquidSound.Struggle : i == 3 ? SquidSound.Retreat : i == 1 ? SquidSound.ArmSweep : i == 0 ? SquidSound.Engage : zdo.GetInt("BA_squid_hitCount") % 2 == 1 ? SquidSound.ImpactA : SquidSound.ImpactB;
                // Impacts play at the synced impact point, falling back to the creature's
                // position. Every other cue plays from a point on the squid model.
                Vector3 point = i == 2 ? zdo.GetVec3(ImpactPointKey, transform.position) : _creature.SquidModelPoint(new Vector3(0f, .1f, 2.6f));
                Play(i, cue, point, stamp);
            }
        }
        /// <summary>
        /// _voice advances on every play, so the seventh play reuses the first source and restarts
        /// it even if its previous sound is still playing. Sources are created lazily as children
        /// of the creature.
        /// </summary>
        void Play(int channel, SquidSound cue, Vector3 point, long stamp)
        {
            int v = _voice++ % _sources.Length; AudioSource s = _sources[v];
            // Linear rolloff with no doppler keeps a cue's loudness a simple function of distance
            // between minDistance and maxDistance.
            if (s == null) { GameObject o = new GameObject("Squid sound"); o.transform.SetParent(transform, false); s = o.AddComponent<AudioSource>(); s.playOnAwake = false; s.loop = false; s.spatialBlend = 1f; s.dopplerLevel = 0f; s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 20f; s.maxDistance = 140f; s.priority = 90; _sources[v] = s; }
            if (_mixer == null && AudioMan.instance != null) _mixer = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
            s.outputAudioMixerGroup = _mixer;
            // The crushing grip on channel 5 carries further (45–180 m), is slightly less
            // positional and gets a higher Unity priority, since a lower number means higher
            // priority. All other channels are reset to the defaults because sources are shared.
            s.minDistance = channel == 5 ? 45 : 20; s.maxDistance = channel == 5 ? 180 : 140; s.spatialBlend = channel == 5 ? 0.9f : 1f; s.priority = channel == 5 ? 30 : 90;
            s.transform.position = point;
            s.clip = Clip(cue); s.volume = _volume.Value * (channel == 1 ? .9f : 1f); s.pitch = 1f; s.Play();
            // SourceStarted is a latch. Once any play succeeds it stays true.
            if (s.isPlaying) SourceStarted = true;
            Played[channel]++;
        }
        /// <summary>
        /// Destroys every cached clip and forgets the mixer group, so the next Clip call renders or
        /// decodes again.
        /// </summary>
        internal static void DisposeClips() { foreach (AudioClip c in Clips.Values) if (c != null) UnityEngine.Object.Destroy(c); Clips.Clear(); _mixer = null; }
    }

    /// <summary>
    /// The patch applies only to squids owned by this client whose health is at or below zero.
    /// Everything else runs the normal CheckDeath.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    static class SquidDeathPatch
    {
        static bool Prefix(Character __instance)
        {
            MarineCreature m = __instance.GetComponent<MarineCreature>();
            // Returning true here lets the original method run unchanged.
            if (m?.Kind != MarineKind.Squid || m.Data == null || !m.View.IsOwner() || __instance.GetHealth() > 0f) return true;
            ZDO zdo = m.Data; long now = ZNet.instance.GetTime().Ticks;
            long start = zdo.GetLong("BA_squid_death", 0L);
            // The start time is written only once, so later checks measure from the first lethal
            // check. Clearing the attack stamp ends any attack in progress.
            if (start == 0L) { start = now; zdo.Set("BA_squid_death", start); zdo.Set("BA_squid_attack", 0L); }
            __instance.m_isDead = true; __instance.SetMoveDir(Vector3.zero);
            // Ticks are 100 ns units, so 36,000,000 ticks is 3.6 s, the DeathDuration.
            double age = (now - start) / (double)TimeSpan.TicksPerSecond;
            // The deathDone flag makes OnDeath run only once, even though this prefix keeps firing
            // after the threshold.
            if (age >= SquidMotion.DeathDuration && !zdo.GetBool("BA_squid_deathDone", false)) {
                zdo.Set("BA_squid_deathDone", true);
                __instance.OnDeath();
            }
            return false;
        }
    }

    internal static class SquidEcology
    {
        /// <summary>
        /// The level is clamped to 1–3, so the damage multiplier is 1, 1.5 or 2.
        /// </summary>
        internal static int Level(int level) { return Math.Max(1, Math.Min(3, level)); }
        internal static float DamageMultiplier(int level) { return 1f + (Level(level) - 1) * .5f; }
        /// <summary>
        /// Clamps to [0,1] and maps NaN to 0, so bad inputs cannot spread through the products
        /// below.
        /// </summary>
        static float Unit(float x) { return float.IsNaN(x) ? 0f : Math.Max(0f, Math.Min(1f, x)); }
        /// <summary>
        /// farDistance is floored at 1 to avoid dividing by zero. For example, 300 over 600 gives
        /// 0.5.
        /// </summary>
        internal static float DistanceFactor(float distance, float farDistance) { return Unit(distance / Math.Max(1f, farDistance)); }
        /// <summary>
        /// The weights .5, .35 and .15 add up to 1, so full exposure at night on the open sea gives
        /// a risk of 1.
        /// </summary>
        internal static float Risk(float distanceFactor, bool night, float openness) { return Unit(Unit(distanceFactor) * .5f + Unit(openness) * .35f + (night ? .15f : 0f)); }
        /// <summary>
        /// The distance and openness factors each slide from 0.5 at input 0 up to their multiplier
        /// at input 1, with the multipliers floored at 0.5. The night multiplier is floored at 1.
        /// For example, base .1, far multiplier 2 at factor 1, open multiplier 1.5 at .5 and night
        /// 1.5 give .1×2×1×1.5 = .3, which a maximum of .25 caps.
        /// </summary>
        internal static float SpawnChance(float distanceFactor, bool night, float openness, float baseChance, float maximum, float nightMultiplier, float farMultiplier, float openMultiplier)
        {
            float far = .5f + (Math.Max(.5f, farMultiplier) - .5f) * Unit(distanceFactor);
            float exposed = .5f + (Math.Max(.5f, openMultiplier) - .5f) * Unit(openness);
            return Math.Min(Unit(maximum), Unit(baseChance) * far * exposed * (night ? Math.Max(1f, nightMultiplier) : 1f));
        }
        /// <summary>
        /// pull runs from .25 at zero risk to 1 at full risk. A roll under two gives level 3, a
        /// roll at or above two+one gives 1, and anything between gives 2. For example, risk .6
        /// makes pull .7, so maxima .1 and .3 give 0.07 and 0.21, and a roll of .2 gives level 2.
        /// </summary>
        internal static int RollLevel(float roll, float risk, float oneStarMaximum, float twoStarMaximum)
        {
            float pull = .25f + .75f * Unit(risk);
            float two = Unit(twoStarMaximum) * pull, one = Unit(oneStarMaximum) * pull;
            if (roll < two) return 3;
            if (roll >= Math.Min(1f, two + one)) return 1;
            return 2;
        }
    }

    /// <summary>
    /// The late execution order lets the capsules be refitted in LateUpdate after the squid's pose
    /// has been updated for the frame.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    public sealed class SquidHitboxes : MonoBehaviour
    {
        internal IEnumerable<Collider> DamageColliders {
            get { yield return _head; yield return _mouth; foreach (CapsuleCollider c in _arms) yield return c; }
        }
        MarineCreature _creature; MarineVisual _visual;
        CapsuleCollider _head, _mouth;
        readonly List<CapsuleCollider> _arms = new List<CapsuleCollider>();
        void Awake()
        {
            _creature = GetComponent<MarineCreature>(); _visual = GetComponent<MarineVisual>();
            Rigidbody rigidbody = GetComponent<Rigidbody>(); CapsuleCollider body = GetComponent<CapsuleCollider>();
            // The center of mass is set to the body capsule's center so the rigidbody pivots
            // there.
            if (rigidbody != null && body != null) rigidbody.centerOfMass = body.center;
            _head = Make("Squid head hitbox"); _mouth = Make("Squid crown and beak hitbox");
            // This makes 10 limbs of 4 segments, stored limb-major, so segment s of limb l sits at
            // index l*4+s.
            for (int limb = 0; limb < 10; limb++) for (int segment = 0; segment < 4; segment++) _arms.Add(Make("Squid arm " + limb + " segment " + segment));
        }
        CapsuleCollider Make(string name)
        {
            GameObject o = new GameObject(name) { layer = LayerMask.NameToLayer("hitbox") };
            o.transform.SetParent(transform, false);
            // direction 2 is the Z axis, which Fit aligns with the segment. Excluding every layer
            // keeps the capsules out of physical contacts. They start disabled until the first
            // fit.
            CapsuleCollider c = o.AddComponent<CapsuleCollider>(); c.direction = 2; c.isTrigger = false; c.excludeLayers = ~0; c.enabled = false;
            return c;
        }
        /// <summary>
        /// The capsule is centered between a and b and pointed along b-a. Its height includes both
        /// end caps, so a 1 m span with radius .5 gives height 2. The rotation is left unchanged
        /// when the points are under 1 cm apart, where LookRotation has no usable direction.
        /// </summary>
        static void Fit(CapsuleCollider c, Vector3 a, Vector3 b, float radius)
        {
            c.enabled = true;
            Vector3 delta = b - a;
            c.transform.position = (a + b) * .5f;
            if (delta.sqrMagnitude > .0001f) c.transform.rotation = Quaternion.LookRotation(delta);
            c.radius = radius; c.height = delta.magnitude + 2f * radius;
        }
        void LateUpdate() { Refresh(); }
        internal void Refresh()
        {
            // If the creature is missing or dead, all hit capsules are turned off.
            if (_creature == null || _creature.Character == null || _creature.Character.IsDead()) { foreach (Collider c in DamageColliders) if (c != null) c.enabled = false; return; }
            ColossalSquidVisual rig = _visual?.SquidRig;
            Vector3 Point(Vector3 local) { return rig == null ? _creature.SquidModelPoint(local) : rig.Root.TransformPoint(local); }
            Fit(_head, Point(new Vector3(0f, 0f, .8f)), Point(new Vector3(0f, 0f, 1.75f)), 1.9739999f);
            Fit(_mouth, Point(new Vector3(0f, 0f, 1.9f)), Point(new Vector3(0f, 0f, 2.5f)), 1.428f);
            for (int limb = 0; limb < 10; limb++) for (int segment = 0; segment < 4; segment++) {
                CapsuleCollider capsule = _arms[limb * 4 + segment];
                // Arm segments need the animated rig. Without it they stay disabled, while the
                // head and mouth fall back to model points.
                if (rig == null) { capsule.enabled = false; continue; }
                SquidLimb played = rig.Limbs[limb];
                // Each segment covers a quarter of the limb. Segment 2 spans 0.5–0.75, and its
                // radius is sampled at 0.625 and widened 2.1 times.
                float from = segment / 4f, to = (segment + 1) / 4f;
                Fit(capsule, Point(played.Sample(from)), Point(played.Sample(to)), played.HitRadius((from + to) * .5f) * 2.1f);
            }
        }
    }

    /// <summary>
    /// Times are in seconds, distances in metres. The methods are pure functions of stage and
    /// elapsed time.
    /// </summary>
    internal static class SquidMotion
    {
        internal const double Windup = 1.25, Contact = 1.95, StrikeEnd = 2.3, AttackEnd = 4.5, DeathDuration = 3.6, EscapeDuration = 1.4;
        internal const float Scale = 2.1f, SurfaceSeconds = 12f, DiveDepth = 14f;
        internal const float BodyLength = 14.1f, BodyRadius = 3.075f, AdvanceDistance = 3.8f, PeelSeconds = .65f;
        internal const float HullStandOff = 3.6749997f;
        internal const float GripSeconds = 10f;
        /// <summary>
        /// Grip hits are 5 at level 1 or below, 9 at level 2 and 15 above.
        /// </summary>
        internal static int GripHits(int level) { return level <= 1 ? 5 : level == 2 ? 9 : 15; }
        /// <summary>
        /// True on visits 5, 10, 15 and so on, and never on visit 0.
        /// </summary>
        internal static bool CrushingVisit(int visit) { return visit > 0 && visit % 5 == 0; }
        internal const double SwimPeriod = 2.0;
        internal static float SwimDepth(SquidStage stage, double age = 0d) {
            return stage == SquidStage.Retreat ? RetreatDepth(PeelSeconds, age) :
                stage == SquidStage.Dive || stage == SquidStage.Cross || stage == SquidStage.Cooldown ? DiveDepth : stage == SquidStage.Rise || stage == SquidStage.Approach || stage == SquidStage.Turn || stage == SquidStage.Surface || stage == SquidStage.Grip ? PeelSeconds : 3f;
        }
        /// <summary>
        /// The depth holds for 0.15 s, then eases from initial to DiveDepth over 1.5 s. At age 0.9
        /// it is halfway.
        /// </summary>
        internal static float RetreatDepth(float initial, double age) { return initial + (DiveDepth - initial) * Smooth((age - .15) / 1.5); }
        internal static float Lift(SquidStage stage, double age) { return stage == SquidStage.Turn ? Smooth(age/2.5d) : stage == SquidStage.Approach || stage == SquidStage.Surface || stage == SquidStage.Grip ? 1f : stage == SquidStage.Retreat ? 1f - Smooth(age / 1.2d) : 0f; }
        /// <summary>
        /// The double modulo keeps negative times in [0,1). Gather rises over the first 22% of the
        /// 2 s cycle, holds until 58%, then falls over the rest.
        /// </summary>
        internal static float SwimGather(double seconds) { double phase = ((seconds % SwimPeriod) + SwimPeriod) % SwimPeriod / SwimPeriod; return phase < .22 ? Smooth(phase / .22) : phase < .58 ? 1f : 1f - Smooth((phase - .58) / .42); }
        /// <summary>
        /// Thrust swings between 0.72 and 1.2 with the gather cycle.
        /// </summary>
        internal static float SwimThrust(double seconds) { return .72f + .48f * SwimGather(seconds); }
        internal static float SwimBend(float along, double seconds, int limb, bool tentacle) {
            // Points further along the limb lag by up to 0.5 s, or 0.65 s on tentacles, so the
            // curl travels down the limb.
            float gather = SwimGather(seconds - along * (tentacle ? .65 : .5));
            float curlAmplitude = tentacle ? .067f : .13f; return (1f - gather) * (.72f - .35f * along) - gather * curlAmplitude;
        }
        internal static float SwimCrown(double seconds) { return 1f + .45f * (1f - SwimGather(seconds)); }
        internal static float WindupCurl(double age) { return age < 0 || age >= Contact ? 0f : Smooth(age / Windup) * (1f - Extension(age)); }
        internal static float WindupBend(float along) { return .08f + .35f * along + 3.6f * Smooth((along - .28f) / .72f); }
        internal static float HurtPulse(double age) { return age >= 0 && age < .6d ? (float)Math.Sin(age / .6d * Math.PI) : 0f; }
        /// <summary>
        /// Timestamps of zero or less mean no such event. Death outranks the 1.4 s escape after a
        /// hurt, which outranks the attack phases, and speed then chooses swim or hover.
        /// </summary>
        internal static SquidPose Pose(double now, double attack, double hurt, double death, float speed)
        {
            if (death > 0) return SquidPose.Dying; double escape = now - hurt; if (hurt > 0 && escape >= 0 && escape < EscapeDuration) return SquidPose.Escape;
            // An attack runs windup below 1.25 s, strike below 2.3 s and recover below 4.5 s.
            double age = now - attack; if (attack > 0 && age >= 0 && age < AttackEnd) return age < Windup ? SquidPose.Windup : age < StrikeEnd ? SquidPose.Strike : SquidPose.Recover;
            return speed > .35f ? SquidPose.Swim : SquidPose.Hover;
        }
        /// <summary>
        /// Smoothstep on the clamped input, so 0.5 maps to 0.5 and 0.25 to 0.15625.
        /// </summary>
        internal static float Smooth(double value) { float v = (float)Math.Max(0, Math.Min(1, value)); return v*v*(3-2*v); }
        /// <summary>
        /// Extension is 0 through windup, reaches 1 at Contact (1.25 + 0.7), holds at 1 until
        /// StrikeEnd because the negative input clamps to 0, then falls over 2.2 s.
        /// </summary>
        internal static float Extension(double age) { return age < Windup ? 0f : age < Contact ? Smooth((age-Windup)/.7d) : 1f - Smooth((age - StrikeEnd) / 2.2d); }
        internal static float Enclosure(double age) { return Smooth((age - Contact)/.5d)*(1 - Smooth((age-3.2d)/1.3d)); }
        /// <summary>
        /// Contact is due only within [1.95, 2.3) s of the attack and only if not already consumed.
        /// </summary>
        internal static bool ContactDue(double now, double attack, bool consumed) { return !consumed && attack > 0 && now - attack >= Contact && now - attack < StrikeEnd; }
    }
}
