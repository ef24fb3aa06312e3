/*
 * Plugin entry point: binds the alert and audio settings, constructs every feature object, applies
 * Harmony patches and drives the features from Unity's frame callbacks. Update ticks each feature,
 * then derives a fishing cue from the local player's own float and lets an active heavy rod
 * override it. OnBite opens a short bite window. LateUpdate turns heavy-rod cue changes into
 * player messages, OnGUI draws the bag, status overlays or the cue label, and UpdateAudio loops
 * the struggle sound. OnDestroy disposes the features and unpatches.
 */
#nullable disable
namespace BetterAngling;

using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

[BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.ModVersion)]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[BepInIncompatibility("modauthor.mods.BaitMeBruh")]
[BepInIncompatibility("online.buddycloud.fishcues")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "lorlatia.valheim.betterangling";
    public const string Name = "Better Angling";
    public const string ModVersion = "0.20.0";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points to this instance;
    /// BaitRecipes uses it for the cross-feature validation.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>Outcome of the last runtime smoke check (RuntimeSmoke); null until one has been recorded.</summary>
    internal static bool? SmokeResult { get; private set; }
    internal static void RecordSmokeResult(bool passed) => SmokeResult = passed;
    private ConfigEntry<bool> _biteEnabled;
    private ConfigEntry<bool> _struggleEnabled;
    private ConfigEntry<bool> _visualEnabled;
    private ConfigEntry<bool> _audioEnabled;
    private ConfigEntry<bool> _muteUnfocused;
    private ConfigEntry<float> _biteVolume;
    private ConfigEntry<float> _struggleVolume;
    private ConfigEntry<float> _pitch;
    private ConfigEntry<float> _hudY;
    private ConfigEntry<string> _biteSound;
    private ConfigEntry<string> _struggleSound;
    private BaitRecipes _recipes;
    private FishFoods _foods;
    private PelagicFishing _pelagic;
    private TackleBag _bags;
    private BoatFishing _boatFishing;
    private LobsterFishing _lobsterFishing;
    private ExpeditionGear _expeditions;
    private MarineEncounters _marine;
    private DolphinWildlife _dolphins;
    private OrcaWildlife _orcas;
    private MobyRealm _mobyRealm;
    private EternalHunt _eternalHunt;
    private HuntStory _huntStory;
    private IshmaelQuest _ishmael;
    private SoundBank _sounds;
    private Harmony _harmony;
    private AudioSource _biteSource;
    private AudioSource _struggleSource;
    private FishingFloat _biteFloat;
    /// <summary>
    /// Together with _biteFloat, defines the bite window: a bite shows only for that float and
    /// until Time.time reaches this value.
    /// </summary>
    private float _biteUntil;
    /// <summary>
    /// Real-time point after which the struggle clip is looked up again.
    /// </summary>
    private float _nextClipRefresh;
    private FishingCue _cue;
    /// <summary>
    /// _heavyRod and _heavyCue hold the rod state sampled in Update; _visibleRod and _visibleRodCue
    /// hold what LateUpdate last announced, so messages fire only on change.
    /// </summary>
    private HeavySeaFishing _heavyRod;
    private HeavyRodCue _heavyCue;
    private HeavyRodCue _visibleRodCue;
    private HeavySeaFishing _visibleRod;
    /// <summary>
    /// True while the strained condition held on the previous LateUpdate, so the near-breaking
    /// warning fires once per episode.
    /// </summary>
    private bool _tensionWarning;
    private GUIStyle _label;
    /// <summary>
    /// Contexts already logged, so each failing context warns only once per plugin instance.
    /// </summary>
    private readonly HashSet<string> _warnings = new HashSet<string>();
    private readonly PequodHullHud _pequodHull = new PequodHullHud();
    private readonly HeavyRodHud _heavyRodHud = new HeavyRodHud();

    internal bool HeavyRodVisualAlerts => _struggleEnabled.Value && _visualEnabled.Value;

    /// <summary>
    /// Settings are bound before any feature is constructed. Every patch class is applied under the
    /// plugin Guid, so UnpatchSelf in OnDestroy removes them all.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _biteEnabled = Config.Bind("Alerts", "Bite", true, "Alert when your float receives a hookable bite.");
        _struggleEnabled = Config.Bind("Alerts", "Struggle", true, "Indicate when your hooked fish struggles or rests.");
        _visualEnabled = Config.Bind("Alerts", "Visual", true, "Show bite, struggle and calm text below the crosshair.");
        _audioEnabled = Config.Bind("Audio", "Enabled", true, "Play bite and struggle sounds.");
        _muteUnfocused = Config.Bind("Audio", "MuteWhenUnfocused", true, "Silence sounds while the game is in the background.");
        _biteSound = Config.Bind("Audio", "BiteSound", "Splash_Water_Small2", "Name of a sound from your installed game.");
        _struggleSound = Config.Bind("Audio", "StruggleSound", "Items_Bathtub_Bubbles_Loop", "Loop while your fish struggles; silence means calm.");
        _biteVolume = Config.Bind("Audio", "BiteVolume", 0.3f,
            new ConfigDescription("Bite sound volume (0 mutes it).", new AcceptableValueRange<float>(0f, 1f)));
        _struggleVolume = Config.Bind("Audio", "StruggleVolume", 0.2f,
            new ConfigDescription("Struggle sound volume (0 mutes it).", new AcceptableValueRange<float>(0f, 1f)));
        _pitch = Config.Bind("Audio", "StrugglePitch", 1f,
            new ConfigDescription("Struggle sound pitch.", new AcceptableValueRange<float>(0.5f, 2f)));
        _hudY = Config.Bind("Alerts", "VerticalPosition", 0.6f,
            new ConfigDescription("Vertical position as a fraction of screen height.", new AcceptableValueRange<float>(0.15f, 0.9f)));
        _sounds = new SoundBank(Logger);
        _recipes = new BaitRecipes(Config, Logger);
        _pelagic = new PelagicFishing();
        _foods = new FishFoods(Config, Logger);
        _boatFishing = new BoatFishing(Config, Logger);
        _lobsterFishing = new LobsterFishing(Config, Logger);
        _expeditions = new ExpeditionGear(Config, Logger);
        _marine = new MarineEncounters(Config, Logger);
        _dolphins = new DolphinWildlife();
        _orcas = new OrcaWildlife(Config, Logger);
        _mobyRealm = new MobyRealm(Config, Logger);
        _eternalHunt = new EternalHunt(Config, Logger);
        _ishmael = new IshmaelQuest(Logger);
        _huntStory = new HuntStory(Config, Logger);
        _bags = new TackleBag(Config, Logger);
        _harmony = Harmony.CreateAndPatchAll(typeof(NibblePatch), Guid);
        _harmony.CreateClassProcessor(typeof(IshmaelRefugeDamage)).Patch();
        _harmony.CreateClassProcessor(typeof(PequodBattleHammer)).Patch();
        _harmony.CreateClassProcessor(typeof(PequodFittingHover)).Patch();
        Logger.LogInfo("Better Angling 0.20.0 loaded for Valheim " + global::Version.GetVersionString(false) + ".");
    }

    private void Update()
    {
        // All per-frame work is wrapped, so an exception resets the alerts and logs once per
        // context instead of on every frame.
        try
        {
            _recipes?.Update();
            _foods?.Update();
            _bags?.Update();
            _boatFishing?.Update();
            _expeditions?.Update();
            _marine?.Update();
            _dolphins?.Update();
            _orcas?.Update();
            _mobyRealm?.Update();
            _eternalHunt?.Update();
            _ishmael?.Update();
            _huntStory?.Update();
            _pequodHull.Update();
            Player player = Player.m_localPlayer;
            // Nothing is tracked in batch mode or while the local player is missing, dead or
            // teleporting.
            bool playing = !Application.isBatchMode && player != null && !player.IsDead() && !player.IsTeleporting();
            FishingFloat fishingFloat = playing ? FindOwnFloat(player) : null;
            Fish fish = fishingFloat != null ? fishingFloat.GetCatch() : null;
            bool bite = _biteEnabled.Value && _biteFloat != null && fishingFloat == _biteFloat && Time.time < _biteUntil;
            _cue = CueRules.Resolve(playing, fish != null, fish != null && fish.IsEscaping(), bite);
            // With struggle alerts off, Calm and Struggling fall back to None; a Bite cue is kept.
            if (!_struggleEnabled.Value && (_cue == FishingCue.Calm || _cue == FishingCue.Struggling))
                _cue = FishingCue.None;
            if (_cue == FishingCue.None) _biteFloat = null;
            // A heavy rod is sampled only when struggle alerts are on; a null rod leaves the float
            // cue in place.
            UpdateHeavyRodAlerts(playing && _struggleEnabled.Value ? HeavySeaFishing.ForLocalPlayer(player) : null);
            UpdateAudio();
        }
        catch (System.Exception exception)
        {
            ResetAlerts();
            WarnOnce("update", exception);
        }
    }

    /// <summary>
    /// Sets the Bite cue even when audio is off or the bite volume is 0. The sound is the
    /// configured name, or the first fallback SoundBank finds.
    /// </summary>
    internal void OnBite(FishingFloat fishingFloat)
    {
        if (!isActiveAndEnabled || !_biteEnabled.Value || Application.isBatchMode) return;
        _biteFloat = fishingFloat;
        _biteUntil = fishingFloat.m_nibbleTime + 0.5f;
        _cue = FishingCue.Bite;
        if (!AudioAllowed || _biteVolume.Value <= 0f) return;
        EnsureSources();
        AudioClip clip = _sounds.Find(_biteSound.Value, new[] { "Splash_Water_Small3", "Splash_Water_Small1", "UI_Craft_Finish_01" });
        if (clip != null) _biteSource.PlayOneShot(clip, _biteVolume.Value);
    }

    private bool AudioAllowed =>
        _audioEnabled.Value && (!_muteUnfocused.Value || Application.isFocused) && !Application.isBatchMode;

    /// <summary>
    /// While a heavy rod exists, its cue replaces the float cue: Struggling stays Struggling, Reel
    /// becomes Calm, anything else becomes None. A sound plays only when the rod or cue changed and
    /// never for None or Waiting; Reel and Land use the craft-finish clip, at the bite volume.
    /// </summary>
    private void UpdateHeavyRodAlerts(HeavySeaFishing rod)
    {
        HeavyRodCue cue = rod != null ? rod.Cue : HeavyRodCue.None;
        bool changed = rod != _heavyRod || cue != _heavyCue;
        _heavyRod = rod;
        _heavyCue = cue;
        if (rod == null) return;
        _cue = cue == HeavyRodCue.Struggling ? FishingCue.Struggling : cue == HeavyRodCue.Reel ? FishingCue.Calm : FishingCue.None;
        if (!changed || !AudioAllowed || _biteVolume.Value <= 0f || cue == HeavyRodCue.None || cue == HeavyRodCue.Waiting) return;
        EnsureSources();
        AudioClip clip = cue == HeavyRodCue.Reel || cue == HeavyRodCue.Land
            ? _sounds.Find("UI_Craft_Finish_01", new[] { "Splash_Water_Small1" })
            : _sounds.Find(_biteSound.Value, new[] { "Splash_Water_Small3", "UI_Craft_Finish_01" });
        if (clip != null) _biteSource.PlayOneShot(clip, _biteVolume.Value);
    }

    /// <summary>
    /// Sources are created on first use; both route through AudioMan's GUI mixer group when
    /// AudioMan exists.
    /// </summary>
    private void EnsureSources()
    {
        if (_biteSource == null) _biteSource = MakeSource(false);
        if (_struggleSource == null) _struggleSource = MakeSource(true);
        if (AudioMan.instance != null)
        {
            _biteSource.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            _struggleSource.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
        }
    }

    private void LateUpdate()
    {
        // The rod HUD and messages are shown only with visual alerts on and the game HUD visible,
        // with no inventory, menu, tackle bag or expedition window open.
        bool visible = _heavyRod != null && _visualEnabled.Value && Hud.instance != null && Hud.instance.IsVisible() &&
            !Hud.IsUserHidden() && !InventoryGui.IsVisible() && !Menu.IsVisible() &&
            _bags?.IsOpen != true && (_expeditions == null || !_expeditions.IsOpen);
        _heavyRodHud.Update(_heavyRod, visible);
        HeavySeaFishing rod = visible ? _heavyRod : null;
        HeavyRodCue cue = visible ? _heavyCue : HeavyRodCue.None;
        // Strain means struggling with tension at or above 0.6. The warning fires on the first
        // strained frame or when the rod changes, not on every strained frame.
        bool strained = cue == HeavyRodCue.Struggling && rod.Tension >= 0.6f;
        bool warn = strained && (!_tensionWarning || rod != _visibleRod);
        _tensionWarning = strained;
        // Nothing new is announced when there is no warning and the rod and cue match the last
        // announcement.
        if (!warn && rod == _visibleRod && cue == _visibleRodCue) return;
        _visibleRod = rod;
        _visibleRodCue = cue;
        string message = null;
        switch (cue)
        {
            case HeavyRodCue.Reel:
                message = "Reel now";
                break;
            case HeavyRodCue.Struggling:
                message = "Stop reeling — let it run!";
                break;
            case HeavyRodCue.Land:
                message = "Bring the catch aboard";
                break;
            case HeavyRodCue.Snapped:
                message = "The line snapped! Fish and bait lost.";
                break;
            case HeavyRodCue.Escaped:
                message = "The fish got away with the bait!";
                break;
        }
        // The near-breaking warning replaces any cue message on that frame.
        if (warn) message = "Ease off! The line is near breaking.";
        if (message != null) HeavySeaFishing.Tell(Player.m_localPlayer, message);
    }

    /// <summary>
    /// A 2D source on the plugin's object, so volume does not depend on the listener's position.
    /// </summary>
    private AudioSource MakeSource(bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 0f;
        return source;
    }

    private void UpdateAudio()
    {
        // Everything stops when audio is not allowed, or when there is neither a cue nor a heavy
        // rod.
        if (!AudioAllowed || (_cue == FishingCue.None && _heavyRod == null))
        {
            StopSources();
            return;
        }
        // Only the Struggling cue with a volume above 0 plays the loop; other cues stop only the
        // loop, so a bite one-shot can finish.
        if (_cue != FishingCue.Struggling || _struggleVolume.Value <= 0f)
        {
            if (_struggleSource != null) _struggleSource.Stop();
            return;
        }
        EnsureSources();
        // The clip is looked up at most every 5 seconds of real time, so a changed StruggleSound
        // setting is picked up within that delay.
        if (_struggleSource.clip == null || Time.realtimeSinceStartup >= _nextClipRefresh)
        {
            _nextClipRefresh = Time.realtimeSinceStartup + 5f;
            AudioClip clip = _sounds.Find(_struggleSound.Value, new[] { "Tar_Bubble_Loop", "Boil_CauldronBubble_Loop", "Amb_Caves_WaterDrop_01" });
            if (_struggleSource.clip != clip)
            {
                _struggleSource.Stop();
                _struggleSource.clip = clip;
            }
        }
        _struggleSource.volume = _struggleVolume.Value;
        _struggleSource.pitch = _pitch.Value;
        if (_struggleSource.clip != null && !_struggleSource.isPlaying) _struggleSource.Play();
    }

    /// <summary>
    /// Compares the rod owner stored in the float's ZDO with the player's UserID; an invalid
    /// network view counts as not owned.
    /// </summary>
    internal static bool IsOwnFloat(FishingFloat fishingFloat, Player player)
    {
        if (player == null || fishingFloat == null || fishingFloat.m_nview == null || !fishingFloat.m_nview.IsValid()) return false;
        return fishingFloat.m_nview.GetZDO().GetLong(ZDOVars.s_rodOwner, 0L) == player.GetZDOID().UserID;
    }

    /// <summary>
    /// Returns the first owned float that has a catch; otherwise the last owned float seen, or
    /// null.
    /// </summary>
    private static FishingFloat FindOwnFloat(Player player)
    {
        FishingFloat found = null;
        foreach (FishingFloat fishingFloat in FishingFloat.GetAllInstances())
        {
            if (!IsOwnFloat(fishingFloat, player)) continue;
            if (fishingFloat.GetCatch() != null) return fishingFloat;
            found = fishingFloat;
        }
        return found;
    }

    /// <summary>
    /// An open expedition window hides everything here, and an open bag draws only the bag.
    /// Otherwise the status overlays draw, then the cue label unless a heavy rod's HUD is active or
    /// the game UI is hidden.
    /// </summary>
    private void OnGUI()
    {
        if (_expeditions?.IsOpen ?? false) return;
        if (_bags?.IsOpen ?? false)
        {
            _bags.Draw();
            return;
        }
        _bags?.DrawBaitStatus();
        _expeditions?.DrawStatus();
        _pequodHull.Draw();
        if (!_visualEnabled.Value || _heavyRod != null || _cue == FishingCue.None || Player.m_localPlayer == null ||
            Player.m_localPlayer.IsDead() || Hud.instance == null || !Hud.instance.IsVisible() || Hud.IsUserHidden() ||
            InventoryGui.IsVisible() || Menu.IsVisible()) return;
        if (_label == null)
            _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        // Scales by screen height within 0.8 to 1.6. For example, 720 rows give 0.8 and a 16-point
        // font; 1440 rows give about 1.33 and 27 points.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
        _label.fontSize = Mathf.RoundToInt(20f * scale);
        string text;
        Color color;
        if (_cue == FishingCue.Bite)
        {
            text = "BITE!\nHook now";
            color = new Color(1f, 0.9f, 0.45f);
        }
        else if (_cue == FishingCue.Struggling)
        {
            text = "STRUGGLING\nEase off the reel";
            color = new Color(1f, 0.65f, 0.3f);
        }
        else
        {
            text = "CALM\nReel in";
            color = new Color(0.65f, 0.95f, 1f);
        }
        Rect area = new Rect((Screen.width - 340f * scale) / 2f, Screen.height * _hudY.Value, 340f * scale, 65f * scale);
        _label.normal.textColor = Color.black;
        // A black copy offset by 2 pixels is drawn first as a shadow behind the coloured text.
        GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), text, _label);
        _label.normal.textColor = color;
        GUI.Label(area, text, _label);
    }

    private void StopSources()
    {
        if (_biteSource != null) _biteSource.Stop();
        if (_struggleSource != null) _struggleSource.Stop();
    }

    /// <summary>
    /// Clears the cue, the sampled rod state and the bite window, and stops both sources.
    /// </summary>
    private void ResetAlerts()
    {
        _cue = FishingCue.None;
        _heavyRod = null;
        _heavyCue = HeavyRodCue.None;
        _biteFloat = null;
        _biteUntil = 0f;
        StopSources();
    }

    /// <summary>
    /// Also forgets the announced rod state, so enabling the plugin again announces the current cue
    /// afresh.
    /// </summary>
    private void OnDisable()
    {
        ResetAlerts();
        _visibleRod = null;
        _visibleRodCue = HeavyRodCue.None;
        _heavyRodHud.Hide();
        _bags?.Close();
    }

    /// <summary>
    /// Disposes every feature that has Dispose, then removes all patches made under the plugin
    /// Guid.
    /// </summary>
    private void OnDestroy()
    {
        ResetAlerts();
        _heavyRodHud.Dispose();
        _recipes?.Dispose();
        _foods?.Dispose();
        _pelagic?.Dispose();
        _bags?.Dispose();
        _boatFishing?.Dispose();
        _lobsterFishing?.Dispose();
        _expeditions?.Dispose();
        _marine?.Dispose();
        _dolphins?.Dispose();
        _orcas?.Dispose();
        _mobyRealm?.Dispose();
        _eternalHunt?.Dispose();
        _huntStory?.Dispose();
        _ishmael?.Dispose();
        _harmony?.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// The first failure per context is logged with the full exception; later failures for that
    /// context are silent.
    /// </summary>
    internal void WarnOnce(string context, System.Exception exception)
    {
        if (_warnings.Add(context))
            Logger.LogWarning(context + " failed; alerts will retry safely: " + exception?.ToString());
    }

    internal bool ValidateFoodRegistration()
    {
        // Uses the non-short-circuit & so every feature's check runs and logs even after one
        // fails; a missing feature counts as a failure.
        return (_foods != null && _foods.ValidateRegistered()) &
            (_bags != null && _bags.ValidateRegistered()) &
            (_boatFishing != null && _boatFishing.ValidateRegistered()) &
            (_lobsterFishing != null && _lobsterFishing.ValidateRegistered()) &
            (_expeditions != null && _expeditions.ValidateRegistered()) &
            (_marine != null && _marine.ValidateRegistered());
    }
}
