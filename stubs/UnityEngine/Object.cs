// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, RectTransform, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
public class Object
{
    internal int m_InstanceID;
    internal bool m_Destroyed;
    internal string m_Name = "";
    public Object() { Engine.Register(this); }
    public string name
    {
        get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
        set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value; else m_Name = value; }
    }
    public override int GetHashCode() => m_InstanceID;
    public override bool Equals(object other) { if (other != null && !(other is Object)) return false; return CompareBaseObjects(this, other as Object); }
    public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
    static bool CompareBaseObjects(Object l, Object r)
    {
        bool ln = l is null || l.m_Destroyed, rn = r is null || r.m_Destroyed;
        if (ln && rn) return true; if (ln || rn) return false; return ReferenceEquals(l, r);
    }
    public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);
    public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
    public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
    public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    /// <summary>
    /// The allowDestroyingAssets argument is ignored in this stub and both overloads destroy the
    /// same way, unlike Unity, where destroying an asset without passing true for it is refused
    /// with an error.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
        if (go is not null) go.m_Transform.root.m_GameObject.m_Scene = SceneManager.DontDestroyHandle;
    }
    public static Object Instantiate(Object original) => Engine.Clone(original, null, true, null, null);
    public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, true, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, true, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, true, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find(typeof(T), false, sortMode).Cast<T>().ToArray();
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Engine.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode).Cast<T>().ToArray();
    public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Engine.Find(type, false, sortMode).ToArray();
    public static T FindFirstObjectByType<T>() where T : Object => (T)Engine.Find(typeof(T), false, FindObjectsSortMode.InstanceID).FirstOrDefault();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new List<Component>();
    internal Transform m_Transform;
    internal bool m_ActiveSelf = true;
    internal int m_Scene = SceneManager.ActiveHandle;
    internal GameObject(bool bare) { }
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { m_Name = name ?? ""; Engine.AttachTransform(this, new Transform()); }
    public GameObject(string name, params Type[] components)
    {
        m_Name = name ?? ""; bool rect = components != null && components.Contains(typeof(RectTransform));
        Engine.AttachTransform(this, rect ? new RectTransform() : new Transform());
        if (components != null) foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
    }
    public Transform transform => m_Transform;
    public GameObject gameObject => this;
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy { get { if (m_Destroyed) return false; for (var t = m_Transform; t is not null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false; return true; } }
    public void SetActive(bool value) => Engine.SetActive(this, value);
    /// <summary>
    /// Any integer is stored in this stub, unlike Unity, which accepts only layers 0 to 31 and logs
    /// an error for other values.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string can be set as the tag in this stub, unlike Unity, which throws a UnityException
    /// when the tag is not defined in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool isStatic { get; set; }
    /// <summary>
    /// This stub only compares strings, so a tag that is not defined gives false here, unlike
    /// Unity, which also logs an error for an undefined tag.
    /// </summary>
    public bool CompareTag(string tag) => this.tag == tag;
    public Scene scene => new Scene { m_Handle = m_Transform.root.m_GameObject.m_Scene };
    public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);
    public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));
    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }
    public Component GetComponent(string type) { foreach (var c in m_Components) if (c.GetType().Name == type) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component is not null; }
    public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => m_Components.Where(type.IsInstanceOfType).ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_Components.OfType<T>()); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { foreach (var c in Engine.InChildren(this, includeInactive)) if (c is T t) return t; return default; }
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => Engine.InChildren(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Engine.InChildren(this, includeInactive).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(Engine.InChildren(this, includeInactive).OfType<T>()); }
    public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Engine.InChildren(this, includeInactive).Where(type.IsInstanceOfType).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) { foreach (var c in Engine.InParent(this, includeInactive)) if (c is T t) return t; return default; }
    public Component GetComponentInParent(Type type, bool includeInactive = false) => Engine.InParent(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Engine.InParent(this, includeInactive).OfType<T>().ToArray();
    public static GameObject Find(string name)
    {
        var gos = Engine.AllObjects().OfType<GameObject>().Where(g => g.activeInHierarchy);
        if (name.IndexOf('/') < 0) return gos.FirstOrDefault(g => g.m_Name == name);
        var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
        foreach (var r in gos.Where(g => g.m_Transform.m_Parent is null && g.m_Name == parts[0])) { var t = parts.Length > 1 ? r.m_Transform.Find(parts[1]) : r.m_Transform; if (t is not null && t.m_GameObject.activeInHierarchy) return t.m_GameObject; }
        return null;
    }
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
        go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Cube ? typeof(BoxCollider) : type <= PrimitiveType.Cylinder ? typeof(CapsuleCollider) : typeof(MeshCollider));
        return go;
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    internal bool m_Awake, m_OnEnableSent, m_Started;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.m_Transform;
    public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
    public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
    public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
    public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
    public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentInParent(type, includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set => Engine.SetEnabled(this, value); }
    public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);
    public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
    public Coroutine StartCoroutine(string methodName, object value)
    {
        var m = GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == (value == null ? 0 : 1));
        if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
        return Engine.StartCoroutine(this, (IEnumerator)m.Invoke(this, value == null ? null : new[] { value }), methodName);
    }
    public void StopAllCoroutines() => Engine.StopCoroutines(this, c => true);
    public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
    public void CancelInvoke() => Engine.CancelInvoke(this, null);
    public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
    public bool IsInvoking() => Engine.IsInvoking(this, null);
    public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
    public static void print(object message) => Debug.Log(message);
}

public class ScriptableObject : Object
{
    public static ScriptableObject CreateInstance(Type type) => Engine.CreateScriptable(type);
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Engine.CreateScriptable(typeof(T));
}

public class Transform : Component, IEnumerable
{
    internal Vector3 m_LocalPosition;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new List<Transform>();
    internal Transform() { }
    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }
    public Vector3 position { get => m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); set => m_LocalPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value); }
    public Quaternion rotation
    {
        get { var q = m_LocalRotation; for (var p = m_Parent; p is not null; p = p.m_Parent) q = p.m_LocalRotation * q; return q; }
        set => m_LocalRotation = Quaternion.Normalize(m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value);
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale { get { var s = m_LocalScale; for (var p = m_Parent; p is not null; p = p.m_Parent) s = Vector3.Scale(p.m_LocalScale, s); return s; } }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    internal static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
    public Vector3 TransformPoint(Vector3 position) { for (var t = this; t is not null; t = t.m_Parent) position = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, position) + t.m_LocalPosition; return position; }
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 InverseTransformPoint(Vector3 position) { if (m_Parent is not null) position = m_Parent.InverseTransformPoint(position); return Div(Quaternion.Inverse(m_LocalRotation) * (position - m_LocalPosition), m_LocalScale); }
    public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
    public Vector3 TransformVector(Vector3 vector) { for (var t = this; t is not null; t = t.m_Parent) vector = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, vector); return vector; }
    public Vector3 InverseTransformVector(Vector3 vector) { if (m_Parent is not null) vector = m_Parent.InverseTransformVector(vector); return Div(Quaternion.Inverse(m_LocalRotation) * vector, m_LocalScale); }
    public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent is null ? m : m_Parent.localToWorldMatrix * m; } }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent.m_Destroyed) parent = null;
        if (ReferenceEquals(parent, m_Parent)) return;
        if (parent is not null && parent.IsChildOf(this)) { Debug.LogError("Cannot set the parent of " + name + " to one of its own children."); return; }
        bool wasActive = m_GameObject.activeInHierarchy;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        if (m_Parent is not null) { m_GameObject.m_Scene = root.m_GameObject.m_Scene; m_Parent.m_Children.Remove(this); }
        m_Parent = parent; parent?.m_Children.Add(this);
        if (worldPositionStays)
        {
            m_LocalPosition = parent is null ? wp : parent.InverseTransformPoint(wp);
            m_LocalRotation = Quaternion.Normalize(parent is null ? wr : Quaternion.Inverse(parent.rotation) * wr);
            m_LocalScale = parent is null ? ws : Div(ws, parent.lossyScale);
        }
        Engine.HierarchyChanged(m_GameObject, wasActive);
    }
    public Transform GetChild(int index) { if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds"); return m_Children[index]; }
    public Transform Find(string n)
    {
        if (n == null) throw new ArgumentNullException(nameof(n));
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null; foreach (var c in t.m_Children) if (c.m_GameObject.m_Name == part) { next = c; break; }
            if (next is null) return null; t = next;
        }
        return t;
    }
    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true; return false; }
    public IEnumerator GetEnumerator() { for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i]; }
    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) { var q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = m_LocalRotation * q; else rotation = q * rotation; }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) { var worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis; rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation; }
    public void Translate(Vector3 translation, Space relativeTo = Space.Self) { position += relativeTo == Space.World ? translation : TransformDirection(translation); }
    public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
    public void Translate(Vector3 translation, Transform relativeTo) { position += relativeTo is not null ? relativeTo.TransformDirection(translation) : translation; }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { m_LocalPosition = localPosition; this.localRotation = localRotation; }
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }
    public enum Edge { Left, Right, Top, Bottom }
    internal RectTransform() { }
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// anchoredPosition is stored apart from the Transform's local position in this stub, so
    /// setting it moves nothing, unlike Unity, where changing it also changes localPosition.
    /// </summary>
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { Vector2 offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot)); sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { Vector2 offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot)); sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
    }
    Vector2 ParentSize() => m_Parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
    public Rect rect { get { Vector2 size = sizeDelta + Vector2.Scale(ParentSize(), anchorMax - anchorMin); return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); } }
}

public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
}
}
