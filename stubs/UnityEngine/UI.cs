// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and canvases: components keep their values,
// Button.onClick invokes its listeners, VertexHelper collects vertices and triangles for real. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine.Events
{
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent
{
    readonly List<UnityAction> calls = new List<UnityAction>();
    /// <summary>
    /// Only listeners added in code are kept, and there is no RemoveListener. Unity's UnityEvent
    /// also invokes persistent listeners set in the Inspector.
    /// </summary>
    public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
    public void Invoke() { foreach (var c in calls.ToArray()) c(); }
}
public class UnityEvent<T0>
{
    readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
    public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
}
}
namespace UnityEngine.EventSystems
{
public abstract class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }
}
namespace UnityEngine
{
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
    public float planeDistance { get; set; } = 100f;
}
public sealed class CanvasRenderer : Component
{
    Color color = Color.white;
    public bool cull { get; set; }
    public bool cullTransparentMesh { get; set; }
    public void SetColor(Color value) => color = value;
    public Color GetColor() => color;
}
public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
}
}
namespace UnityEngine.UI
{
using UnityEngine.Events;
using UnityEngine.EventSystems;
public struct UIVertex
{
    public Vector3 position, normal; public Vector4 tangent; public Color32 color; public Vector4 uv0, uv1;
    public static UIVertex simpleVert => new UIVertex { normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
}
[Serializable] public class VertexHelper : IDisposable
{
    public readonly List<UIVertex> vertices = new List<UIVertex>();
    public readonly List<int> indices = new List<int>();
    public int currentVertCount => vertices.Count;
    public void Clear() { vertices.Clear(); indices.Clear(); }
    public void AddVert(UIVertex v) => vertices.Add(v);
    public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; vertices.Add(v); }
    public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) { vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent }); }
    public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    public void Dispose() => Clear();
}
[RequireComponent(typeof(CanvasRenderer))]
public abstract class Graphic : UIBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public virtual Material material { get; set; }
    public virtual bool raycastTarget { get; set; } = true;
    public virtual Texture mainTexture => null;
    public RectTransform rectTransform => transform as RectTransform;
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    public Canvas canvas => GetComponentInParent<Canvas>();
    // The mesh from the last rebuild; SetVerticesDirty marks it stale and Rebuild fills it through OnPopulateMesh.
    public readonly VertexHelper mesh = new VertexHelper();
    public bool verticesDirty { get; private set; } = true;
    public virtual void SetVerticesDirty() => verticesDirty = true;
    public void Rebuild() { mesh.Clear(); OnPopulateMesh(mesh); verticesDirty = false; }
    protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
}
public abstract class MaskableGraphic : Graphic { }
public class Text : MaskableGraphic
{
    public virtual string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool supportRichText { get; set; } = true;
}
public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite sprite { get; set; }
    public Sprite overrideSprite { get => overrideValue ?? sprite; set => overrideValue = value; }
    Sprite overrideValue;
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public float fillAmount { get => fill; set => fill = Math.Clamp(value, 0f, 1f); }
    float fill = 1f;
    /// <summary>
    /// This gives null when there is no sprite. Unity's Image then falls back to its material's
    /// texture or a white texture.
    /// </summary>
    public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
}
public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
    public virtual bool IsInteractable()
    {
        if (!interactable) return false;
        for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; } }
        return true;
    }
}
public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }
    // Listeners added at run time are not copied by Instantiate, as in Unity.
    [NonSerialized] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
    public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    // Host input: a click, as a pointer click does it, which only an active and interactable button takes.
    public void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
}
public sealed class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }
}
/// <summary>
/// This has no raycasting in this stub, so no pointer hits come from it. Clicks come only through
/// Button.Press.
/// </summary>
public class GraphicRaycaster : UIBehaviour { }
/// <summary>
/// This is an empty component in this stub. It has no effect colour or distance, and it adds
/// nothing to any mesh, unlike Unity's Shadow mesh effect.
/// </summary>
public class Shadow : UIBehaviour { }
}
