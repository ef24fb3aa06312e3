// Stand-in for the game's HUD, menus, console, map, camera and its post effects, audio managers, localization and input (plain: values kept, messages printed to stdout).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
public class Localization
{
    static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";
    static readonly Regex s_token = new Regex(@"\$(\w+)");
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) { if (!string.IsNullOrEmpty(key)) m_translations[key.TrimStart('$')] = value; }
    public bool TryTranslate(string word, out string translated)
    {
        word = word.TrimStart('$');
        if (m_translations.TryGetValue(word, out translated)) return true;
        if (word.StartsWith("KEY_", StringComparison.Ordinal)) { translated = ZInput.instance.GetBoundKeyString(word.Substring(4)); return true; }
        translated = null; return false;
    }
    public string Translate(string word) => TryTranslate(word, out string t) ? t : "[" + word.TrimStart('$') + "]";
    // Each $word with a translation is replaced (translations may hold further tokens); unknown words stay as written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        for (int depth = 0; depth < 8 && text.IndexOf('$') >= 0; depth++)
        {
            bool changed = false;
            text = s_token.Replace(text, m => { if (TryTranslate(m.Groups[1].Value, out string t)) { changed = true; return t; } return m.Value; });
            if (!changed) break;
        }
        return text;
    }
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}
public class ZInput
{
    public static readonly ZInput instance = new ZInput();
    // Button name -> key shown for it ($KEY_<button>); the host presses buttons with PressButton/ReleaseButton.
    public static Dictionary<string, string> s_bindings = new Dictionary<string, string>
    {
        { "Use", "E" }, { "AltPlace", "Left Shift" }, { "JoyUse", "A" }, { "Attack", "Mouse 1" }, { "SecondaryAttack", "Mouse 3" }, { "Block", "Mouse 2" },
        { "Jump", "Space" }, { "Crouch", "Left Ctrl" }, { "Run", "Left Shift" }, { "Inventory", "Tab" }, { "Map", "M" }, { "Hide", "R" }, { "Sit", "X" }, { "AutoRun", "Q" }, { "Remove", "Mouse 3" }, { "Forward", "W" }, { "Backward", "S" }, { "Left", "A" }, { "Right", "D" }
    };
    static readonly HashSet<string> s_held = new HashSet<string>();
    static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    /// <summary>
    /// A press at frame 10 stores 11, so GetButtonDown is true only during frame 11, and pressing
    /// again while held changes nothing until ReleaseButton. The game's ZInput reads the keyboard,
    /// mouse and gamepad instead, but here the only buttons down are the ones the host has pressed.
    /// </summary>
    public static void PressButton(string name) { if (s_held.Add(name)) s_downFrame[name] = Time.frameCount + 1; }
    public static void ReleaseButton(string name) => s_held.Remove(name);
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_downFrame.TryGetValue(name, out int f) && f == Time.frameCount;
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    /// <summary>
    /// Keys come from the fixed table above, not from the player's rebinding as in the game. An
    /// unknown name comes back as itself, or as an empty string when emptyStringOnMissing is set.
    /// </summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false) => s_bindings.TryGetValue(name, out string k) ? k : emptyStringOnMissing ? "" : name;
}
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public bool m_checked;
        public PinNameData m_NamePinData;
    }
    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
        public PinData ParentPin;
        public PinNameData(PinData pin) { ParentPin = pin; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetTextAndGameObject(GameObject text)
        {
            PinNameGameObject = text;
            PinNameRectTransform = text.GetComponent<RectTransform>();
            PinNameText = text.GetComponentInChildren<TMP_Text>();
            if (PinNameText != null) PinNameText.text = Localization.instance.Localize(ParentPin.m_name);
        }
        public void DestroyMapMarker() { if (PinNameGameObject != null) UnityEngine.Object.Destroy(PinNameGameObject); PinNameGameObject = null; PinNameText = null; PinNameRectTransform = null; }
    }
    public class SpriteData { public PinType m_name; public Sprite m_icon; }
    public static Minimap s_instance;
    public static Minimap instance => s_instance;
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes = Array.ConvertAll(new bool[Enum.GetValues(typeof(PinType)).Length], _ => true);
    public List<SpriteData> m_icons = new List<SpriteData>();
    public bool m_pinUpdateRequired;
    public RectTransform m_pinNameRootLarge;
    public void Awake()
    {
        s_instance = this;
        var root = new GameObject("pin_names", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_pinNameRootLarge = root.GetComponent<RectTransform>();
    }
    public void OnDestroy() { if (s_instance == this) s_instance = null; }
    public void Update() { UpdatePins(); }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_type = type, m_icon = m_icons.Find(s => s.m_name == type)?.m_icon, m_name = name ?? "", m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin); m_pinUpdateRequired = true;
        return pin;
    }
    public void RemovePin(PinData pin) { if (pin == null) return; pin.m_NamePinData?.DestroyMapMarker(); pin.m_NamePinData = null; m_pins.Remove(pin); m_pinUpdateRequired = true; }
    public bool RemovePin(Vector3 pos, float radius) { PinData p = GetClosestPin(pos, radius); if (p == null) return false; RemovePin(p); return true; }
    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null; float bestDist = float.MaxValue;
        foreach (PinData p in m_pins) { float d = Utils.DistanceXZ(pos, p.m_pos); if (d < radius && d < bestDist) { best = p; bestDist = d; } }
        return best;
    }
    // Each named pin gets a label object whose text is set through PinNameData.SetTextAndGameObject.
    public void UpdatePins()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        foreach (PinData pin in m_pins)
        {
            if (string.IsNullOrEmpty(pin.m_name)) { pin.m_NamePinData?.DestroyMapMarker(); continue; }
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null) continue;
            pin.m_NamePinData ??= new PinNameData(pin);
            var label = new GameObject("PinName", typeof(RectTransform));
            label.transform.SetParent(m_pinNameRootLarge, false);
            label.AddComponent<TextMeshProUGUI>();
            pin.m_NamePinData.SetTextAndGameObject(label);
        }
    }
}
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root;
    public bool m_userHidden;
    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        var stamina = new GameObject("staminapanel", typeof(RectTransform));
        stamina.transform.SetParent(m_rootObject.transform, false);
        m_staminaBar2Root = stamina.GetComponent<RectTransform>();
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // Every message this game's HUD has shown, as printed (also written to standard output); a new game's HUD starts it afresh.
    public static List<string> s_log = new List<string>();
    public void Awake() { instance = this; s_log.Clear(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    static void Print(string line) { s_log.Add(line); System.Console.WriteLine(line); }
    /// <summary>
    /// Nothing is drawn: the message is only localized, logged and printed, where the game shows it
    /// on screen. The type, icon and forceShow are ignored, and the count is appended only when it
    /// is above one.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool forceShow = false)
    {
        text = Localization.instance.Localize(text);
        Print("[message] " + text + (amount > 1 ? " x" + amount : ""));
    }
}
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() { m_visible = true; }
    public void Hide() { m_visible = false; }
}
public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;
    public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
    public int Length => Args.Length;
    public string this[int i] => Args[i];
}
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, RemoteCommand, OnlyAdmin;
        public ConsoleEvent action;
        public ConsoleEventFailable actionFailable;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { this.action = action; Init(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin); }
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { actionFailable = action; Init(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin); }
        void Init(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher, bool remoteCommand, bool onlyAdmin)
        {
            Command = command.ToLowerInvariant(); Description = description; IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild; m_tabOptionsFetcher = optionsFetcher; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }
        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return true; }
            return actionFailable != null ? actionFailable(args) : false;
        }
    }
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();
    public bool m_focused;
    public void AddString(string text) { m_chatBuffer.Add(text); System.Console.WriteLine(text); }
    // Runs the console command named by the line's first word with the rest as its arguments; false when no such command.
    public static bool TryRun(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        line = line.Trim();
        int space = line.IndexOf(' ');
        string name = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        Terminal context = global::Console.instance != null ? global::Console.instance : Chat.instance;
        if (context == null) context = new GameObject("Console").AddComponent<global::Console>();
        if (!commands.TryGetValue(name, out ConsoleCommand cmd)) { context.AddString("Unknown command: " + name); return false; }
        object result = cmd.RunAction(new ConsoleEventArgs(line, context));
        if (result is string error) context.AddString(error);
        return true;
    }
}
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Print(string text) { AddString(text); }
}
public class Chat : Terminal
{
    public static Chat instance;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}
public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    public bool m_visible;
    public Style m_style;
    public string m_topic = "", m_text = "";
    public bool m_autoHide;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The localized topic and text are kept and printed, not shown in a panel as in the game. The
    /// autoHide value only sets a flag, and only Hide clears m_visible.
    /// </summary>
    public void ShowText(Style style, string topic, string text, bool autoHide = false)
    {
        m_style = style; m_topic = Localization.instance.Localize(topic); m_text = Localization.instance.Localize(text); m_autoHide = autoHide; m_visible = true;
        System.Console.WriteLine("[text] " + m_topic + ": " + m_text);
    }
    public void Hide() { m_visible = false; }
    public bool IsVisible() => m_visible;
}
public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab;
    public List<string> m_spawnedKeys = new List<string>();
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// No raven is spawned and m_ravenPrefab is not used. The key is recorded and the localized
    /// text printed, whereas the game places a raven that gives this text to the player.
    /// </summary>
    public void SpawnRaven(string key, string topic, string text, string label, bool isMunin)
    {
        m_spawnedKeys.Add(key);
        System.Console.WriteLine("[raven] " + Localization.instance.Localize(label) + " - " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
    }
}
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_guiMixer;
    public AudioMixerGroup m_sfxMixer;
    public void Awake()
    {
        instance = this;
        if (m_masterMixer == null) { m_masterMixer = new AudioMixer("Master"); foreach (string g in new[] { "SFX", "GUI", "Ambient", "Music" }) m_masterMixer.AddGroup(g, null); }
        m_sfxMixer ??= First("SFX"); m_guiMixer ??= First("GUI"); m_ambientMixer ??= First("Ambient");
    }
    AudioMixerGroup First(string name) { var groups = m_masterMixer.FindMatchingGroups(name); return groups != null && groups.Length > 0 ? groups[0] : null; }
    public void OnDestroy() { if (instance == this) instance = null; }
}
public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public AudioMixerGroup m_musicMixer;
    public AudioSource m_musicSource;
    public float m_musicVolume = 1f;
    public void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        if (m_musicMixer == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null) { var g = AudioMan.instance.m_masterMixer.FindMatchingGroups("Music"); if (g != null && g.Length > 0) m_musicMixer = g[0]; }
        m_musicSource.outputAudioMixerGroup = m_musicMixer;
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() { UpdateMusic(Time.deltaTime); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateMusic(float dt) { if (m_musicSource != null) m_musicSource.volume = m_musicVolume * m_masterMusicVolume; }
}
// Post effects on the game camera (plain: the switches are kept); ApplySettings puts back the player's settings (both on).
public class CameraEffects : MonoBehaviour
{
    public static CameraEffects m_instance;
    public bool m_dof = true, m_motionBlur = true;
    public void Awake() => m_instance = this;
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    public void SetDof(bool enabled) => m_dof = enabled;
    public void SetMotionBlur(bool enabled) => m_motionBlur = enabled;
    public void ApplySettings() { SetDof(true); SetMotionBlur(true); }
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f, m_height = 1.8f;
    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
        if (GetComponent<CameraEffects>() == null) gameObject.AddComponent<CameraEffects>();
        gameObject.tag = "MainCamera";
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }
    // Plain follow camera: m_distance behind the local player at head height, looking along the player's facing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Transform t = player.transform;
        Vector3 eye = t.position + Vector3.up * m_height;
        transform.position = eye - t.forward * m_distance;
        transform.rotation = Quaternion.LookRotation(t.forward, Vector3.up);
    }
}
public class FollowPlayer : MonoBehaviour
{
    public enum Type { Player, Camera, Average }
    public Type m_follow = Type.Camera;
    public bool m_lockYPos;
    public float m_maxYPos = 1000000f;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Camera cam = Utils.GetMainCamera();
        Player player = Player.m_localPlayer;
        Vector3 pos;
        if (m_follow == Type.Player && player != null) pos = player.transform.position;
        else if (m_follow == Type.Average && player != null && cam != null) pos = (player.transform.position + cam.transform.position) * 0.5f;
        else if (cam != null) pos = cam.transform.position;
        else if (player != null) pos = player.transform.position;
        else return;
        if (m_lockYPos) pos.y = transform.position.y;
        if (pos.y > m_maxYPos) pos.y = m_maxYPos;
        transform.position = pos;
    }
}
