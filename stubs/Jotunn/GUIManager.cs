// Stand-in for Jotunn's GUIManager: builds plain uGUI panels, texts and buttons (no game art; the components keep their values).
using UnityEngine;
using UnityEngine.UI;
namespace Jotunn.Managers
{
public class GUIManager
{
    public static GUIManager Instance { get; } = new GUIManager();
    Font _norseBold, _averiaSerif;
    public Font NorseBold => _norseBold != null ? _norseBold : _norseBold = LoadFont("Norsebold");
    public Font AveriaSerif => _averiaSerif != null ? _averiaSerif : _averiaSerif = LoadFont("AveriaSerifLibre-Regular");
    static Font LoadFont(string name) => PrefabManager.Cache.GetPrefab<Font>(name) ?? new Font(name);
    /// <summary>
    /// Ignores draggable, which in Jotunn makes the panel movable by mouse, and colours a plain
    /// Image brown where Jotunn uses the game's wood panel art.
    /// </summary>
    public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
    {
        GameObject panel = Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);
        panel.GetComponent<Image>().color = new Color(0.55f, 0.4f, 0.25f, 1f);
        return panel;
    }
    /// <summary>
    /// Ignores outline, outlineColor and addContentSizeFitter; Jotunn adds an Outline and a
    /// ContentSizeFitter component when these are set.
    /// </summary>
    public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter = false)
    {
        GameObject go = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
        Text label = go.GetComponent<Text>();
        label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
        return go;
    }
    public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
    {
        GameObject go = Place(new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
        GameObject caption = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
        Text label = caption.GetComponent<Text>();
        label.text = text; label.font = AveriaSerif; label.fontSize = 16; label.color = new Color(1f, 0.631f, 0.235f, 1f); label.alignment = TextAnchor.MiddleCenter;
        return go;
    }
    static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
    {
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
        return go;
    }
}
}
