// Stand-in for UnityEngine's runtime services: Debug, Random, Time, Application, Screen, LayerMask, Resources and SceneManagement.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
public enum LogType { Error, Assert, Warning, Log, Exception }
public enum Space { World, Self }
public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public static class Debug
{
    static void Write(LogType type, string msg, string trace)
    {
        string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
        Console.Out.WriteLine(prefix + msg);
        Application.RaiseLog(msg, trace ?? "", type);
    }
    static string Str(object message) => message == null ? "Null" : message.ToString();
    public static void Log(object message) => Write(LogType.Log, Str(message), null);
    public static void Log(object message, Object context) => Write(LogType.Log, Str(message), null);
    public static void LogWarning(object message) => Write(LogType.Warning, Str(message), null);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, Str(message), null);
    public static void LogError(object message) => Write(LogType.Error, Str(message), null);
    public static void LogError(object message, Object context) => Write(LogType.Error, Str(message), null);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    public static void LogException(Exception exception, Object context) => LogException(exception);
}

public static class Random
{
    /// <summary>
    /// The generator starts from a fixed seed of 0, so every run draws the same sequence until
    /// InitState is called. Unity seeds its generator differently at each start.
    /// </summary>
    static System.Random s_Rng = new System.Random(0);
    public static void InitState(int seed) { s_Rng = new System.Random(seed); }
    /// <summary>
    /// This value is taken from NextDouble, so it never reaches 1. Unity's Random.value can return
    /// both 0 and 1.
    /// </summary>
    public static float value => (float)s_Rng.NextDouble();
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive < maxExclusive) return (int)s_Rng.NextInt64(minInclusive, maxExclusive);
        if (minInclusive > maxExclusive) return (int)(minInclusive - s_Rng.NextInt64(0, (long)minInclusive - maxExclusive));
        return minInclusive;
    }
    public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
    public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
    public static Quaternion rotation
    {
        get
        {
            double u1 = s_Rng.NextDouble(), u2 = s_Rng.NextDouble() * 2 * Math.PI, u3 = s_Rng.NextDouble() * 2 * Math.PI, a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
            return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
        }
    }
}

public static class Time
{
    internal static double s_Time, s_Unscaled, s_Realtime, s_FixedTime;
    internal static float s_Delta, s_UnscaledDelta;
    internal static int s_Frame;
    internal static bool s_InFixed;
    public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
    public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
    public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
    public static float unscaledTime => (float)s_Unscaled;
    public static float unscaledDeltaTime => s_UnscaledDelta;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float maximumDeltaTime { get; set; } = 1f / 3f;
    public static float timeScale { get; set; } = 1f;
    public static float realtimeSinceStartup => (float)s_Realtime;
    public static int frameCount => s_Frame;
    internal static void Reset() { s_Time = s_Unscaled = s_Realtime = s_FixedTime = 0; s_Delta = s_UnscaledDelta = 0; s_Frame = 0; s_InFixed = false; fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f; timeScale = 1f; }
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static event Action quitting;
    internal static void RaiseLog(string c, string s, LogType t) { var h = logMessageReceived; if (h != null) h(c, s, t); }
    /// <summary>
    /// This is always true in this stub. In Unity it is false in the editor outside Play mode.
    /// </summary>
    public static bool isPlaying => true;
    public static bool isBatchMode { get; set; }
    public static bool isFocused { get; set; } = true;
    public static bool runInBackground { get; set; } = true;
    public static int targetFrameRate { get; set; } = -1;
    public static string dataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "valheim_Data");
    public static string persistentDataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
    public static string version { get; set; } = "0.0.0";
    public static bool isQuitting { get; private set; }
    public static void Quit() => Quit(0);
    /// <summary>
    /// Here Quit ends nothing. It raises OnApplicationQuit and the quitting event once, and it
    /// ignores exitCode. Unity closes the player.
    /// </summary>
    public static void Quit(int exitCode) { if (isQuitting) return; isQuitting = true; Engine.SendToAll("OnApplicationQuit"); quitting?.Invoke(); }
    internal static void Reset() { isQuitting = false; }
}

public static class Screen
{
    /// <summary>
    /// These are fixed, settable numbers in this stub. Unity's Screen.width and height are
    /// read-only and report the real window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public struct LayerMask
{
    // The game's layer table (index = layer number).
    static readonly string[] s_Names = {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
        "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
        "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    /// <summary>
    /// Names are looked up in the fixed table above. Unity reads them from the project's tag and
    /// layer settings. An unknown name gives -1 in both.
    /// </summary>
    public static int NameToLayer(string layerName) { if (string.IsNullOrEmpty(layerName)) return -1; return Array.IndexOf(s_Names, layerName); }
    public static int GetMask(params string[] layerNames) { int mask = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l != -1) mask |= 1 << l; } return mask; }
}

public static class Resources
{
    public static Object[] FindObjectsOfTypeAll(Type type) => Engine.AllObjects().Where(o => type.IsInstanceOfType(o)).ToArray();
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
    public static Object Load(string path) => Load(path, typeof(Object));
    public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    /// <summary>
    /// Only the part after the last '/' is used, matched by name against objects that already
    /// exist. Nothing is read from a Resources folder, and no match gives null.
    /// </summary>
    public static Object Load(string path, Type systemTypeInstance) { string n = path.Substring(path.LastIndexOf('/') + 1); return Engine.AllObjects().FirstOrDefault(o => systemTypeInstance.IsInstanceOfType(o) && o.name == n); }
}
}

namespace UnityEngine.SceneManagement
{
public enum LoadSceneMode { Single, Additive }
public struct Scene : IEquatable<Scene>
{
    internal int m_Handle;
    public int handle => m_Handle;
    public string name => SceneManager.NameOf(m_Handle);
    public bool isLoaded => m_Handle != 0 && SceneManager.NameOf(m_Handle) != null;
    public bool IsValid() => isLoaded;
    public GameObject[] GetRootGameObjects() { int h = m_Handle; return Engine.AllObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.m_Scene == h).ToArray(); }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public override bool Equals(object other) => other is Scene s && Equals(s);
    public bool Equals(Scene other) => m_Handle == other.m_Handle;
    public override int GetHashCode() => m_Handle;
}
public static class SceneManager
{
    internal const int DontDestroyHandle = -1;
    static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 1, "main" }, { DontDestroyHandle, "DontDestroyOnLoad" } };
    static int s_Active = 1, s_Next = 2;
    static string s_Pending;
    internal static string NameOf(int handle) => s_Names.TryGetValue(handle, out var n) ? n : null;
    internal static int ActiveHandle => s_Active;
    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;
    public static event Action<Scene, Scene> activeSceneChanged;
    public static Scene CreateScene(string sceneName) { int h = s_Next++; s_Names[h] = sceneName; return new Scene { m_Handle = h }; }
    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
        if (go == null || go.transform.parent != null || !scene.isLoaded) throw new ArgumentException("Only a root GameObject can be moved to a loaded scene.");
        go.m_Scene = scene.m_Handle;
    }
    public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; var old = GetActiveScene(); s_Active = scene.m_Handle; activeSceneChanged?.Invoke(old, scene); return true; }
    public static Scene GetActiveScene() => new Scene { m_Handle = s_Active };
    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
    /// <summary>
    /// The mode is ignored: ProcessPendingLoad always unloads the active scene, as a Single load
    /// does. In Unity an Additive load keeps the current scenes.
    /// </summary>
    public static void LoadScene(string sceneName, LoadSceneMode mode) { s_Pending = sceneName; }
    internal static void ProcessPendingLoad()
    {
        if (s_Pending == null) return;
        string name = s_Pending; s_Pending = null;
        var old = GetActiveScene();
        foreach (var go in old.GetRootGameObjects()) Object.DestroyImmediate(go);
        s_Names.Remove(old.m_Handle); sceneUnloaded?.Invoke(old);
        int h = s_Next++; s_Names[h] = name; s_Active = h;
        var scene = GetActiveScene(); activeSceneChanged?.Invoke(old, scene); sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
    internal static void Reset() { s_Names.Clear(); s_Names[1] = "main"; s_Names[DontDestroyHandle] = "DontDestroyOnLoad"; s_Active = 1; s_Next = 2; s_Pending = null; }
}
}
