/*
 * Builds and runs a 640 by 520 wooden panel that pages through a boat's fish hold 24 cells at a
 * time and lets the local player take stacks, store carried fish, or empty the hold. Initialize
 * must run first: it stores the hold, creates every widget and does the first Refresh. After that,
 * button clicks and a quarter-second timer in Update call Refresh, which reads the hold again and
 * repaints the page. Take and Refresh both map a visible button to a hold cell with x + y * 6 ==
 * slot + page * 24, so the page grid and the hold grid share the same six-column layout.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling;

public sealed class FishHoldPanel : MonoBehaviour
{
    private static readonly Vector2 Center = new(0.5f, 0.5f);
    private BoatFishHold? _hold;
    /// <summary>
    /// The icon, count and button arrays are parallel: index i of each belongs to the same one of
    /// the 24 visible cells.
    /// </summary>
    private readonly Image[] _icons = new Image[24];
    private readonly Text[] _counts = new Text[24];
    private readonly Button[] _buttons = new Button[24];
    private Text? _summary;
    private Text? _pages;
    /// <summary>
    /// The unscaled time after which Update may refresh again.
    /// </summary>
    private float _next;
    private int _page;
    private Button? _previousPage;
    private Button? _nextPage;

    /// <summary>
    /// Sizes of 26 and up get the bold display font, and smaller sizes get the serif body font.
    /// With no colour given, the text is a warm amber.
    /// </summary>
    internal static Text Label(Transform parent, string text, int size, Vector2 position, float width, float height,
        Color? color = null)
    {
        var ui = (Text)GUIManager.Instance.CreateText(text, parent, Center, Center, position,
            size >= 26 ? GUIManager.Instance.NorseBold : GUIManager.Instance.AveriaSerif, size,
            color ?? new Color(1f, .83f, .52f), true, Color.black, width, height, false).GetComponent<Text>();
        ui.alignment = TextAnchor.MiddleCenter;
        // Labels ignore raycasts so clicks on a count label still reach the button beneath it.
        ui.raycastTarget = false;
        return ui;
    }

    internal void Initialize(BoatFishHold hold, Action close)
    {
        _hold = hold;
        // Reuses a scaler already on the object instead of adding a second one. A match of 0.5
        // weighs width and height equally against the 1920 by 1080 reference.
        var scaler = gameObject.GetComponent<CanvasScaler>() ?? gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new(1920f, 1080f);
        scaler.matchWidthOrHeight = .5f;
        var panel = GUIManager.Instance.CreateWoodpanel(transform, Center, Center, Vector2.zero, 640f, 520f, false).transform;
        Label(panel, "FISH HOLD", 34, new(0f, 215f), 400f, 48f);
        _summary = Label(panel, "", 18, new(0f, 174f), 550f, 38f);
        GUIManager.Instance.CreateButton("Close", panel, Center, Center, new(242f, 216f), 100f, 36f).GetComponent<Button>().onClick
            .AddListener(() => close());
        for (var i = 0; i < 24; ++i)
        {
            // The for variable is shared across iterations, so each click handler needs this copy.
            // Without it, every button would take slot 24.
            var slot = i;
            // Lays the cells out as 6 columns by 4 rows, 82 units apart. Take i = 0: x = (0 - 2.5)
            // * 82 = -205, y = 112. Take i = 23: x = 205, y = 112 - 3 * 82 = -134.
            var button = GUIManager.Instance.CreateButton("", panel, Center, Center, new((i % 6 - 2.5f) * 82f, 112f - i / 6 * 82f), 76f, 76f)
                .GetComponent<Button>();
            _buttons[i] = button;
            button.onClick.AddListener(() => Take(slot));
            var icon = new GameObject("Fish icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(button.transform, false);
            var transform = (RectTransform)icon.transform;
            transform.sizeDelta = new(58f, 58f);
            transform.anchoredPosition = new(0f, 4f);
            _icons[i] = icon.GetComponent<Image>();
            _icons[i].preserveAspect = true;
            _icons[i].raycastTarget = false;
            _counts[i] = Label(button.transform, "", 15, new(0f, -25f), 68f, 22f, Color.white);
            button.gameObject.AddComponent<UITooltip>().m_topic = "Fish hold";
        }
        GUIManager.Instance.CreateButton("Store carried fish", panel, Center, Center, new(-82f, -197f), 170f, 42f).GetComponent<Button>()
            .onClick
            .AddListener(() =>
            {
                var inventory = Player.m_localPlayer.GetInventory();
                // ToArray takes a copy first, so the enumeration does not run over the list that
                // the deposits work on.
                foreach (var fish in inventory.GetAllItems().Where(TackleStorage.IsFish).ToArray())
                    _hold!.Deposit(Player.m_localPlayer, fish);
                Refresh();
            });
        GUIManager.Instance.CreateButton("Take all", panel, Center, Center, new(96f, -197f), 140f, 42f).GetComponent<Button>().onClick
            .AddListener(() =>
            {
                _hold!.TakeAll(Player.m_localPlayer);
                Refresh();
            });
        _previousPage = GUIManager.Instance.CreateButton("<", panel, Center, Center, new(-205f, -197f), 70f, 42f).GetComponent<Button>();
        _previousPage.onClick.AddListener(() =>
        {
            // The page buttons move _page without bounds. Refresh clamps it into range straight
            // away.
            --_page;
            Refresh();
        });
        _nextPage = GUIManager.Instance.CreateButton(">", panel, Center, Center, new(205f, -197f), 70f, 42f).GetComponent<Button>();
        _nextPage.onClick.AddListener(() =>
        {
            ++_page;
            Refresh();
        });
        _pages = Label(panel, "", 16, new(0f, -238f), 580f, 25f);
        Refresh();
    }

    private void Take(int slot)
    {
        var state = _hold!.Read();
        if (!state.Readable) return;
        // For example, on page 1 button 3 maps to cell 27, which is x 3, y 4.
        var item = state.Inventory.GetAllItems()
            .FirstOrDefault(i => i.m_gridPos.x + i.m_gridPos.y * 6 ==
                                 slot + _page * 24);
        if (item != null) _hold.Withdraw(Player.m_localPlayer, item);
        Refresh();
    }

    private void Update()
    {
        if (_hold != null && Time.unscaledTime >= _next)
        {
            // Unscaled time keeps the refresh ticking while the game's time scale is zero.
            _next = Time.unscaledTime + .25f;
            Refresh();
        }
    }

    private void Refresh()
    {
        var state = _hold!.Read();
        // The number of pages is the cell count divided by 24, rounded up. A 60-cell hold gives
        // (60 + 23) / 24 = 3 pages.
        var container = state.Inventory.GetHeight() * 6;
        var pages = (container + 23) / 24;
        _page = Mathf.Clamp(_page, 0, pages - 1);
        _previousPage!.interactable = _page > 0;
        _nextPage!.interactable = _page + 1 < pages;
        // When the grid read back holds more cells than Capacity, the footer tells the player to
        // withdraw catch. In the normal case it explains clicking.
        _pages!.text = $"Page {_page + 1} / {pages}   •   " + (container > _hold!.Capacity
            ? "Withdraw excess catch to resume storing fish."
            : "Click a catch to take its stack.");
        _summary!.text = state.Readable
            ? $"{_hold.Definition.Metal}   •   {state.Inventory.NrOfItems()} / {_hold.Capacity} slots   •   {_hold.Weight:F1} weight"
            : state.Error;
        for (var slot = 0; slot < 24; ++slot)
        {
            var item = state.Readable
                ? state.Inventory.GetAllItems().FirstOrDefault(i =>
                    i.m_gridPos.x + i.m_gridPos.y * 6 ==
                    slot + _page * 24)
                : null;
            // Buttons past the end of the grid are hidden. On page 2 of a 60-cell hold, 48 + slot
            // < 60 leaves only slots 0 to 11 visible.
            _buttons[slot].gameObject.SetActive(slot + _page * 24 < container);
            _icons[slot].enabled = item != null;
            _icons[slot].sprite = item?.GetIcon();
            // Shows the stack size, then a star and the quality level.
            _counts[slot].text = item == null ? "" : item.m_stack + "  ★" + item.m_quality;
            _buttons[slot].interactable = item != null;
            _buttons[slot].GetComponent<UITooltip>().m_text = item == null
                ? ""
                : Localization.instance.Localize(item.m_shared.m_name) + "\nClick to take stack";
        }
    }
}
