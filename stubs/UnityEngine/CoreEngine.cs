// Stand-in for Unity's player loop: object registry, messages, activation, destruction, Instantiate, coroutines, Invoke and the frame runner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    float m_WaitUntilTime = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get
        {
            if (m_WaitUntilTime < 0) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
            bool wait = Time.realtimeSinceStartup < m_WaitUntilTime; if (!wait) m_WaitUntilTime = -1; return wait;
        }
    }
    public override void Reset() { m_WaitUntilTime = -1; }
}
public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_Predicate; public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; } public override bool keepWaiting => !m_Predicate(); }
public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_Predicate; public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; } public override bool keepWaiting => m_Predicate(); }
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour m_Owner; internal IEnumerator m_Routine; internal string m_MethodName;
    internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
    internal int m_Wait; internal long m_Mark; internal double m_Until; internal Coroutine m_WaitingOn; internal bool m_Done;
    internal Coroutine() { }
}

public static class Engine
{
    // ---- registry ----
    static readonly Dictionary<int, Object> s_Objects = new Dictionary<int, Object>();
    static int s_NextId = 1;
    internal static void Register(Object o) { o.m_InstanceID = s_NextId++; s_Objects[o.m_InstanceID] = o; }
    internal static Object[] AllObjects() => s_Objects.Values.ToArray();
    internal static IEnumerable<Object> Find(Type type, bool includeInactive, FindObjectsSortMode sort)
    {
        var r = s_Objects.Values.Where(o => type.IsInstanceOfType(o) && (includeInactive || Active(o)));
        return (sort == FindObjectsSortMode.InstanceID ? r.OrderBy(o => o.m_InstanceID) : r).ToArray();
    }
    static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c ? c.m_GameObject is not null && c.m_GameObject.activeInHierarchy : true;

    // ---- messages ----
    sealed class Msgs { public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy; public int Order; public bool Frame; }
    static readonly Dictionary<Type, Msgs> s_Msgs = new Dictionary<Type, Msgs>();
    static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
    internal static MethodInfo FindMethod(Type type, string name)
    {
        if (s_Methods.TryGetValue((type, name), out var found)) return found;
        MethodInfo m = null;
        for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return s_Methods[(type, name)] = m;
    }
    static Msgs Info(Type t)
    {
        if (s_Msgs.TryGetValue(t, out var i)) return i;
        i = new Msgs { Awake = FindMethod(t, "Awake"), OnEnable = FindMethod(t, "OnEnable"), Start = FindMethod(t, "Start"), FixedUpdate = FindMethod(t, "FixedUpdate"), Update = FindMethod(t, "Update"),
            LateUpdate = FindMethod(t, "LateUpdate"), OnGUI = FindMethod(t, "OnGUI"), OnDisable = FindMethod(t, "OnDisable"), OnDestroy = FindMethod(t, "OnDestroy"),
            Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 };
        i.Frame = i.Start != null || i.FixedUpdate != null || i.Update != null || i.LateUpdate != null || i.OnGUI != null;
        return s_Msgs[t] = i;
    }
    static void Send(Object target, MethodInfo m)
    {
        if (m == null) return;
        // Any method sent here that returns an IEnumerator is started as a coroutine, Awake and
        // Update included; Unity runs Start this way but logs an error for an Update that is a
        // coroutine.
        try { var r = m.Invoke(target, null); if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e, m.Name); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
    internal static void SendToAll(string message)
    {
        foreach (var c in s_Objects.Values.OfType<MonoBehaviour>().ToArray()) if (!c.m_Destroyed) Send(c, FindMethod(c.GetType(), message));
    }

    // ---- components and activation ----
    static readonly List<Component> s_Updatables = new List<Component>();
    static Component[] s_Sorted; static bool s_Dirty;
    static void Track(Component c) { if (Info(c.GetType()).Frame) { s_Updatables.Add(c); s_Dirty = true; } }
    internal static void AttachTransform(GameObject go, Transform t) { t.m_GameObject = go; go.m_Transform = t; go.m_Components.Insert(0, t); }
    static object Create(Type t)
    {
        try { return Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { var o = RuntimeHelpers.GetUninitializedObject(t); if (o is Object u) { Register(u); u.m_Name = ""; } return o; }
    }
    internal static Component AddComponent(GameObject go, Type t)
    {
        if (go is null || go.m_Destroyed) throw new NullReferenceException("AddComponent on a destroyed GameObject");
        if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract) { Debug.LogError("AddComponent: invalid component type " + t); return null; }
        if (t == typeof(Transform)) return go.m_Transform;
        if (t == typeof(RectTransform)) return go.m_Transform as RectTransform ?? ReplaceTransform(go);
        foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (req != null && !req.IsAbstract && go.GetComponent(req) is null) AddComponent(go, req);
        Component c;
        try { c = (Component)Create(t); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        c.m_GameObject = go; go.m_Components.Add(c); Track(c);
        if (go.activeInHierarchy) Awaken(c);
        return c;
    }
    static RectTransform ReplaceTransform(GameObject go)
    {
        var old = go.m_Transform; var rt = new RectTransform { m_LocalPosition = old.m_LocalPosition, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale, m_Parent = old.m_Parent };
        rt.m_Children.AddRange(old.m_Children); foreach (var ch in rt.m_Children) ch.m_Parent = rt;
        if (old.m_Parent is not null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
        rt.m_GameObject = go; go.m_Transform = rt; go.m_Components[go.m_Components.IndexOf(old)] = rt; Mark(old);
        return rt;
    }
    static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;
    static void Awaken(Component c)
    {
        if (c.m_Destroyed) return;
        var i = Info(c.GetType());
        if (!c.m_Awake) { c.m_Awake = true; Send(c, i.Awake); }
        if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
        if (!c.m_OnEnableSent && IsEnabled(c)) { c.m_OnEnableSent = true; Send(c, i.OnEnable); }
    }
    static void Disable(Component c)
    {
        if (c.m_OnEnableSent) { c.m_OnEnableSent = false; Send(c, Info(c.GetType()).OnDisable); }
        if (c is MonoBehaviour mb) StopCoroutines(mb, x => true);
    }
    static void ActivateTree(GameObject go)
    {
        foreach (var c in go.m_Components.ToArray()) { if (!go.activeInHierarchy) return; Awaken(c); }
        foreach (var ch in go.m_Transform.m_Children.ToArray()) if (ch.m_GameObject.m_ActiveSelf && go.activeInHierarchy) ActivateTree(ch.m_GameObject);
    }
    static void DeactivateTree(GameObject go)
    {
        foreach (var c in go.m_Components.ToArray()) Disable(c);
        foreach (var ch in go.m_Transform.m_Children.ToArray()) if (ch.m_GameObject.m_ActiveSelf) DeactivateTree(ch.m_GameObject);
    }
    internal static void SetActive(GameObject go, bool value)
    {
        if (go.m_ActiveSelf == value || go.m_Destroyed) return;
        bool was = go.activeInHierarchy; go.m_ActiveSelf = value; HierarchyChanged(go, was);
    }
    internal static void HierarchyChanged(GameObject go, bool wasActive)
    {
        bool now = go.activeInHierarchy;
        if (!wasActive && now) ActivateTree(go); else if (wasActive && !now) DeactivateTree(go);
    }
    internal static void SetEnabled(Behaviour b, bool value)
    {
        if (b.m_Enabled == value) return; b.m_Enabled = value;
        if (b.m_Destroyed || b.m_GameObject is null || !b.m_Awake || !b.m_GameObject.activeInHierarchy) return;
        var i = Info(b.GetType());
        if (value && !b.m_OnEnableSent) { b.m_OnEnableSent = true; Send(b, i.OnEnable); }
        else if (!value && b.m_OnEnableSent) { b.m_OnEnableSent = false; Send(b, i.OnDisable); }
    }
    internal static IEnumerable<Component> InChildren(GameObject go, bool includeInactive)
    {
        if (!includeInactive && !go.activeInHierarchy) yield break;
        var stack = new Stack<Transform>(); stack.Push(go.m_Transform);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            foreach (var c in t.m_GameObject.m_Components.ToArray()) yield return c;
            for (int i = t.m_Children.Count - 1; i >= 0; i--) if (includeInactive || t.m_Children[i].m_GameObject.m_ActiveSelf) stack.Push(t.m_Children[i]);
        }
    }
    internal static IEnumerable<Component> InParent(GameObject go, bool includeInactive)
    {
        for (var t = go.m_Transform; t is not null; t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy) foreach (var c in t.m_GameObject.m_Components.ToArray()) yield return c;
    }
    internal static ScriptableObject CreateScriptable(Type type)
    {
        if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("Instance of " + type + " couldn't be created."); return null; }
        var so = (ScriptableObject)Create(type); AwakenAsset(so); return so;
    }
    static void AwakenAsset(ScriptableObject so)
    {
        var i = Info(so.GetType()); Send(so, i.Awake); if (!so.m_Destroyed) Send(so, i.OnEnable);
    }

    // ---- destruction ----
    static readonly List<(Object obj, double time)> s_PendingDestroy = new List<(Object, double)>();
    internal static void Destroy(Object o, float t) { if (o is null || o.m_Destroyed) return; s_PendingDestroy.Add((o, Time.s_Time + Math.Max(0f, t))); }
    static void ProcessDestroys()
    {
        for (int guard = 0; guard < 100; guard++)
        {
            var due = s_PendingDestroy.Where(p => p.time <= Time.s_Time + 1e-9).ToArray();
            if (due.Length == 0) return;
            s_PendingDestroy.RemoveAll(p => p.time <= Time.s_Time + 1e-9);
            foreach (var p in due) DestroyNow(p.obj);
        }
    }
    internal static void DestroyNow(Object o)
    {
        if (o is null || o.m_Destroyed) return;
        switch (o)
        {
            case GameObject go:
                if (go.activeInHierarchy) DeactivateTree(go);
                SendDestroy(go);
                go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                MarkTree(go);
                break;
            case Transform t: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead (" + t.name + ")."); break;
            case Component c:
                Disable(c);
                if (c.m_Awake && !c.m_Destroyed) Send(c, Info(c.GetType()).OnDestroy);
                c.m_GameObject?.m_Components.Remove(c); Mark(c);
                break;
            case ScriptableObject so:
                var i = Info(so.GetType()); Send(so, i.OnDisable); Send(so, i.OnDestroy); Mark(so); break;
            default: Mark(o); break;
        }
    }
    static void SendDestroy(GameObject go)
    {
        foreach (var c in go.m_Components.ToArray()) if (c.m_Awake && !c.m_Destroyed) Send(c, Info(c.GetType()).OnDestroy);
        foreach (var ch in go.m_Transform.m_Children.ToArray()) SendDestroy(ch.m_GameObject);
    }
    static void MarkTree(GameObject go)
    {
        foreach (var ch in go.m_Transform.m_Children.ToArray()) MarkTree(ch.m_GameObject);
        foreach (var c in go.m_Components) Mark(c);
        Mark(go);
    }
    static void Mark(Object o)
    {
        o.m_Destroyed = true; s_Objects.Remove(o.m_InstanceID);
        if (o is MonoBehaviour mb) { StopCoroutines(mb, x => true); CancelInvoke(mb, null); }
        if (o is Component c && Info(c.GetType()).Frame) s_Dirty = true;
    }

    // ---- Instantiate ----
    internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
    {
        if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
        if (src is null)
        {
            var copy = (Object)Create(original.GetType()); map[original] = copy;
            Cloner.CopyFields(original, copy, map); copy.m_Name = original.m_Name + "(Clone)";
            if (copy is ScriptableObject so) AwakenAsset(so);
            return copy;
        }
        var pairs = new List<(Component, Component)>();
        GameObject root = CloneTree(src, map, pairs);
        foreach (var (a, b) in pairs) Cloner.CopyFields(a, b, map);
        root.m_Name = src.m_Name + "(Clone)";
        Transform t = root.m_Transform, st = src.m_Transform;
        if (parent is not null && parent.m_Destroyed) parent = null;
        if (parent is not null) { t.m_Parent = parent; parent.m_Children.Add(t); }
        if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        else if (parent is null || worldStays)
        {
            Vector3 wp = st.position, ws = st.lossyScale; Quaternion wr = st.rotation;
            t.position = wp; t.rotation = wr; t.m_LocalScale = parent is null ? ws : Transform.Div(ws, parent.lossyScale);
        }
        foreach (var (_, b) in pairs) Track(b);
        if (root.activeInHierarchy) ActivateTree(root);
        return (Object)map[original];
    }
    static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(true) { m_Name = src.m_Name, m_ActiveSelf = src.m_ActiveSelf, layer = src.layer, tag = src.tag, isStatic = src.isStatic };
        map[src] = go;
        foreach (var c in src.m_Components)
        {
            var d = (Component)Create(c.GetType()); d.m_GameObject = go; go.m_Components.Add(d); map[c] = d; pairs.Add((c, d));
            if (d is Transform dt) { var ct = (Transform)c; go.m_Transform = dt; dt.m_LocalPosition = ct.m_LocalPosition; dt.m_LocalRotation = ct.m_LocalRotation; dt.m_LocalScale = ct.m_LocalScale; }
            if (d is Behaviour db) db.m_Enabled = ((Behaviour)c).m_Enabled;
        }
        foreach (var ch in src.m_Transform.m_Children)
        {
            var cg = CloneTree(ch.m_GameObject, map, pairs); cg.m_Transform.m_Parent = go.m_Transform; go.m_Transform.m_Children.Add(cg.m_Transform);
        }
        return go;
    }

    // ---- coroutines ----
    const int WaitFrame = 0, WaitSeconds = 1, WaitEndOfFrame = 2, WaitFixed = 3, WaitRoutine = 4;
    static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
    static long s_FixedSteps, s_EndOfFrames;
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
    {
        if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
        if (owner.m_Destroyed || owner.m_GameObject is null || !owner.m_GameObject.activeInHierarchy)
        { Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!"); return null; }
        var co = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
        co.m_Stack.Push(routine); s_Coroutines.Add(co); Step(co); return co;
    }
    static void Step(Coroutine co)
    {
        while (!co.m_Done)
        {
            var top = co.m_Stack.Peek(); bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(co); return; }
            if (co.m_Done) return;
            if (!more) { co.m_Stack.Pop(); if (co.m_Stack.Count == 0) { Finish(co); return; } continue; }
            switch (top.Current)
            {
                case IEnumerator nested: co.m_Stack.Push(nested); continue;
                case Coroutine other: if (other.m_Done) continue; co.m_Wait = WaitRoutine; co.m_WaitingOn = other; return;
                case WaitForSeconds w: co.m_Wait = WaitSeconds; co.m_Until = Time.s_Time + w.m_Seconds; co.m_Mark = Time.s_Frame; return;
                case WaitForEndOfFrame _: co.m_Wait = WaitEndOfFrame; co.m_Mark = s_EndOfFrames; return;
                case WaitForFixedUpdate _: co.m_Wait = WaitFixed; co.m_Mark = s_FixedSteps; return;
                default: co.m_Wait = WaitFrame; co.m_Mark = Time.s_Frame; return;
            }
        }
    }
    static void Finish(Coroutine co)
    {
        if (co.m_Done) return; co.m_Done = true; s_Coroutines.Remove(co);
        foreach (var w in s_Coroutines.Where(x => x.m_WaitingOn == co).ToArray()) { w.m_WaitingOn = null; if (!w.m_Done) Step(w); }
    }
    static void Resume(Func<Coroutine, bool> ready) { foreach (var co in s_Coroutines.ToArray()) if (!co.m_Done && ready(co)) Step(co); }
    internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
    {
        foreach (var co in s_Coroutines.Where(c => c.m_Owner == (object)owner && which(c)).ToArray()) Finish(co);
    }

    // ---- Invoke ----
    sealed class Invocation { public MonoBehaviour Owner; public string Name; public double Time; public float Repeat; }
    static readonly List<Invocation> s_Invokes = new List<Invocation>();
    internal static void AddInvoke(MonoBehaviour owner, string name, float time, float repeat) => s_Invokes.Add(new Invocation { Owner = owner, Name = name, Time = Time.s_Time + time, Repeat = repeat });
    internal static void CancelInvoke(MonoBehaviour owner, string name) => s_Invokes.RemoveAll(i => i.Owner == (object)owner && (name == null || i.Name == name));
    internal static bool IsInvoking(MonoBehaviour owner, string name) => s_Invokes.Any(i => i.Owner == (object)owner && (name == null || i.Name == name));
    static void RunInvokes()
    {
        foreach (var inv in s_Invokes.Where(i => i.Time <= Time.s_Time + 1e-6).OrderBy(i => i.Time).ToArray())
        {
            if (!s_Invokes.Contains(inv)) continue;
            if (inv.Repeat > 0) inv.Time += inv.Repeat; else s_Invokes.Remove(inv);
            if (inv.Owner.m_Destroyed) { s_Invokes.Remove(inv); continue; }
            var m = FindMethod(inv.Owner.GetType(), inv.Name);
            if (m == null) Debug.LogError("Trying to Invoke method: " + inv.Owner.GetType().Name + "." + inv.Name + " couldn't be called."); else Send(inv.Owner, m);
        }
    }

    // ---- the frame ----
    public static event Action BeforeGUI;
    static Component[] Sorted()
    {
        if (s_Dirty || s_Sorted == null) { s_Updatables.RemoveAll(c => c.m_Destroyed); s_Sorted = s_Updatables.OrderBy(c => Info(c.GetType()).Order).ThenBy(c => c.m_InstanceID).ToArray(); s_Dirty = false; }
        return s_Sorted;
    }
    static bool Running(Component c) => !c.m_Destroyed && c.m_GameObject is not null && IsEnabled(c) && c.m_GameObject.activeInHierarchy;
    static void RunStarts()
    {
        for (int pass = 0; pass < 8; pass++)
        {
            bool any = false;
            foreach (var c in Sorted()) if (!c.m_Started && c.m_Awake && Running(c)) { c.m_Started = true; any = true; Send(c, Info(c.GetType()).Start); }
            if (!any) return;
        }
    }
    static void Phase(Func<Msgs, MethodInfo> pick)
    {
        foreach (var c in Sorted()) { var m = pick(Info(c.GetType())); if (m != null && c.m_Started && Running(c)) Send(c, m); }
    }
    public static void RunFrame(float deltaTime)
    {
        SceneManager.ProcessPendingLoad();
        ProcessDestroys();
        float unscaled = Math.Max(0f, deltaTime), dt = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
        Time.s_Frame++; Time.s_UnscaledDelta = unscaled; Time.s_Unscaled += unscaled; Time.s_Realtime += unscaled; Time.s_Delta = dt; Time.s_Time += dt;
        float fixedDt = Time.fixedDeltaTime;
        if (fixedDt > 0f)
            while (Time.s_FixedTime + fixedDt <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += fixedDt; Time.s_InFixed = true;
                try { RunStarts(); Phase(i => i.FixedUpdate); Physics.Step(fixedDt); s_FixedSteps++; Resume(co => co.m_Wait == WaitFixed && s_FixedSteps > co.m_Mark); }
                finally { Time.s_InFixed = false; }
            }
        RunStarts();
        Phase(i => i.Update);
        Resume(co => co.m_Wait == WaitFrame && Time.s_Frame > co.m_Mark || co.m_Wait == WaitSeconds && Time.s_Frame > co.m_Mark && Time.s_Time + 1e-5 >= co.m_Until);
        RunInvokes();
        Phase(i => i.LateUpdate);
        // Not part of Unity: handlers run once per frame, after LateUpdate and just before the
        // OnGUI pass.
        BeforeGUI?.Invoke();
        // OnGUI gets one call per frame here, while Unity calls it several times per frame, once
        // for each event, with at least a Layout and a Repaint call.
        Phase(i => i.OnGUI);
        ProcessDestroys();
        s_EndOfFrames++;
        Resume(co => co.m_Wait == WaitEndOfFrame && s_EndOfFrames > co.m_Mark);
    }
    // Destroys every GameObject (those kept with DontDestroyOnLoad too) as quitting to the menu and unloading all scenes would; the
    // assets made at run time (meshes, materials, textures, shaders, clips, ScriptableObjects) stay loaded, as in the same process.
    public static void UnloadAllScenes()
    {
        foreach (var go in s_Objects.Values.OfType<GameObject>().Where(g => g.m_Transform.m_Parent is null).ToArray()) DestroyNow(go);
        s_PendingDestroy.RemoveAll(p => p.obj.m_Destroyed);
    }
    public static void Reset()
    {
        foreach (var go in s_Objects.Values.OfType<GameObject>().Where(g => g.m_Transform.m_Parent is null).ToArray()) DestroyNow(go);
        foreach (var so in s_Objects.Values.OfType<ScriptableObject>().ToArray()) DestroyNow(so);
        foreach (var o in s_Objects.Values.ToArray()) o.m_Destroyed = true;
        s_Objects.Clear(); s_Updatables.Clear(); s_Sorted = null; s_Coroutines.Clear(); s_Invokes.Clear(); s_PendingDestroy.Clear();
        s_FixedSteps = s_EndOfFrames = 0;
        Time.Reset(); Random.InitState(0); SceneManager.Reset(); Application.Reset();
    }
}

// Field copying for Instantiate. Stand-in types (assemblies UnityEngine, assembly_valheim, Jotunn, BepInEx) copy every
// instance field; other types (the plug-in) follow Unity's serializer: public or [SerializeField], not readonly.
// [Serializable] plain classes, arrays and lists are deep-copied; UnityEngine.Object references inside the copied
// hierarchy point at the copies, others are shared; delegates and [NonSerialized] fields keep the clone's own value.
static class Cloner
{
    static readonly HashSet<string> s_StandIns = new HashSet<string> { "UnityEngine", "assembly_valheim", "Jotunn", "BepInEx" };
    static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
    static readonly Dictionary<Type, bool> s_Deep = new Dictionary<Type, bool>();
    static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);
    static bool StandIn(Type t) => s_StandIns.Contains(t.Assembly.GetName().Name);
    static bool SerializableClass(Type t) => !t.IsValueType && (t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System");
    static bool UnitySerializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || SerializableClass(t)) return true;
        Type e = t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        return e != null && !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && UnitySerializable(e);
    }
    static FieldInfo[] Fields(Type t)
    {
        if (s_Fields.TryGetValue(t, out var fs)) return fs;
        bool all = StandIn(t);
        fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                && (all || ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && UnitySerializable(f.FieldType)))).ToArray();
        return s_Fields[t] = fs;
    }
    internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        for (var t = src.GetType(); t != null && !IsCore(t); t = t.BaseType)
            foreach (var f in Fields(t))
            {
                object v = f.GetValue(src);
                if (f.IsInitOnly && Shared(v) && f.GetValue(dst) != null) continue;
                f.SetValue(dst, Copy(v, map));
            }
    }
    static bool Shared(object v) => v != null && !(v is Object) && !(v is string) && !v.GetType().IsValueType && !v.GetType().IsArray && !SerializableClass(v.GetType()) && !IsCollection(v.GetType());
    static bool IsCollection(Type t) => t.IsGenericType && t.Namespace == "System.Collections.Generic" && (typeof(IList).IsAssignableFrom(t) || typeof(IDictionary).IsAssignableFrom(t) || t.GetGenericTypeDefinition() == typeof(HashSet<>));
    static bool NeedsDeep(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
        if (!t.IsValueType) return true;
        if (s_Deep.TryGetValue(t, out var d)) return d;
        s_Deep[t] = false;
        d = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => NeedsDeep(f.FieldType));
        return s_Deep[t] = d;
    }
    static object Copy(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        Type t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate) return v;
        if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
        if (t.IsValueType)
        {
            if (!NeedsDeep(t)) return v;
            object box = v;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(box, Copy(f.GetValue(box), map));
            return box;
        }
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Array a)
        {
            var r = (Array)a.Clone(); map[v] = r;
            if (a.Rank == 1 && NeedsDeep(t.GetElementType())) for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map), i);
            return r;
        }
        if (IsCollection(t))
        {
            try
            {
                var cmp = t.GetProperty("Comparer")?.GetValue(v);
                object r = cmp != null ? Activator.CreateInstance(t, cmp) : Activator.CreateInstance(t); map[v] = r;
                if (v is IDictionary d) { var rd = (IDictionary)r; foreach (DictionaryEntry e in d) rd[Copy(e.Key, map)] = Copy(e.Value, map); }
                else if (v is IList l) { var rl = (IList)r; foreach (var e in l) rl.Add(Copy(e, map)); }
                else { var add = t.GetMethod("Add"); foreach (var e in (IEnumerable)v) add.Invoke(r, new[] { Copy(e, map) }); }
                return r;
            }
            catch (MissingMethodException) { return v; }
        }
        if (SerializableClass(t))
        {
            object r;
            try { r = Activator.CreateInstance(t, true); } catch (MissingMethodException) { r = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = r; CopyFields(v, r, map); return r;
        }
        return v;
    }
}
}
