/*
 * Builds and drives a book-style Unity panel that lists the local player's journal discoveries, or
 * their tale pages, eight rows per page under four filter tabs. Initialize creates every widget
 * once and wires the tabs, rows and page arrows to SetFilter, SelectRow and page stepping, each of
 * which ends in Refresh; Update also calls Refresh every half second. Refresh reads the journal,
 * filters and sorts the entries, paginates them, keeps a selection and fills the record page, but
 * hands off to ShowTales when the Tales tab is active. The fields _page, _filter and _selected
 * carry state from one refresh to the next. Refresh uses widgets that only Initialize creates, so
 * Initialize has to run first.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    public sealed class CatchJournalPanel : MonoBehaviour
    {
        private static readonly Vector2 Center = new Vector2(.5f, .5f);
        private static readonly Color Ink = new Color(.17f, .115f, .070f), Muted = new Color(.34f, .25f, .15f);
        /// <summary>
        /// Eight rows make one page; the 8 here must match the 8 used by Skip/Take, the row loops
        /// and Paginate.
        /// </summary>
        private readonly Button[] _rows = new Button[8];
        /// <summary>
        /// Tab index order is All, Catches, Wildlife, Tales (0 to 3), and _filter holds the same
        /// index.
        /// </summary>
        private readonly Button[] _filters = new Button[4];
        private readonly Text[] _rowNames = new Text[8];
        private readonly Image[] _rowIcons = new Image[8];
        private Text _summary, _pageLabel, _title, _kind, _count, _best, _weight, _methods, _locationHeading, _location, _notes;
        private Image _portrait;
        private JournalEntry[] _visible = Array.Empty<JournalEntry>();
        private Button _previous, _next;
        private GameObject _recordFields;
        private Text _memory, _raven;
        private Sprite _bookIcon;
        private HuntJournalNote[] _tales = Array.Empty<HuntJournalNote>();
        /// <summary>
        /// _filter 0 shows everything, 1 only non-wildlife, 2 only wildlife, and 3 switches to tale
        /// pages.
        /// </summary>
        private int _page, _filter;
        /// <summary>
        /// Holds a species id, or a tale title while the Tales tab is active; null means nothing is
        /// chosen yet.
        /// </summary>
        private string _selected;
        private float _refreshAt;
        internal string SelectedSpecies => _selected;
        /// <summary>
        /// Counts only the rows on the current page, so SelectRow rejects indexes beyond what is
        /// shown.
        /// </summary>
        internal int VisibleCount => _filter == 3 ? _tales.Length : _visible.Length;
        internal string WeightText => _weight.text;
        internal string LocationText => _location.text;

        /// <summary>
        /// An entry counts as wildlife if it is one of three named sea creatures or if any of its
        /// methods is "Sighting".
        /// </summary>
        internal static bool Wildlife(JournalEntry entry) => entry.Species == "BetterAngling_GiantWhale" ||
                                                           entry.Species == "BetterAngling_GiantSquid" ||
                                                           entry.Species == "BetterAngling_MobyDick" ||
                                                           entry.Methods.Contains("Sighting");

        internal void Initialize(Action close)
        {
            // Scales against 1920x1080 and weighs width and height equally, so the fixed pixel
            // layout below keeps its proportions.
            var scaler = gameObject.GetComponent<CanvasScaler>() ?? gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = .5f;
            // Every position below is an offset from the center of this 1120x760 wood panel.
            var root = GUIManager.Instance.CreateWoodpanel(transform, Center, Center, Vector2.zero, 1120f, 760f, false).transform;
            FishHoldPanel.Label(root, "CATCH JOURNAL", 40, new Vector2(0f, 325f), 650f, 55f);
            var emblem = Box(root, "Journal emblem", new Vector2(-475f, 325f), 64f, 64f, Color.white);
            emblem.sprite = FittingItemArt.LoadIcon("BA_CatchJournal");
            emblem.preserveAspect = true;
            Button(root, "Close", new Vector2(465f, 325f), 130f, 40f, close);
            _summary = FishHoldPanel.Label(root, "", 19, new Vector2(0f, 278f), 920f, 32f);
            Box(root, "Species page", new Vector2(-326f, -14f), 380f, 554f, new Color(.52f, .41f, .27f));
            Box(root, "Record page", new Vector2(198f, -14f), 630f, 554f, new Color(.80f, .70f, .52f));
            Box(root, "Book seam", new Vector2(-126f, -14f), 7f, 554f, new Color(.25f, .16f, .08f));
            string[] filters = {"All", "Catches", "Wildlife", "Tales"};
            // Each iteration copies i into its own local so that every lambda captures a different
            // tab index and not the final loop value.
            for (int i = 0; i < 4; ++i) { int filter = i; _filters[i] = Button(root, filters[i], new Vector2(-464f + i * 92f, 231f), 88f, 36f, () => SetFilter(filter)); var t = _filters[i].GetComponentInChildren<Text>(); if (t != null) t.fontSize = 18; }
            // Rows step 56 units down from y 177, so row 7 sits at 177 - 7*56 = -215; rich text is
            // off so names show literally.
            for (int i = 0; i < 8; ++i) { int row = i; float y = 177f - i * 56f; _rows[i] = Button(root, "", new Vector2(-326f, y), 352f, 50f, () => SelectRow(row)); _rowIcons[i] = Box(_rows[i].transform, "Species icon", new Vector2(-147f, 0f), 38f, 38f, Color.white); _rowIcons[i].preserveAspect = true; _rowNames[i] = FishHoldPanel.Label(_rows[i].transform, "", 19, new Vector2(20f, 0f), 280f, 44f, null); _rowNames[i].alignment = TextAnchor.MiddleLeft; _rowNames[i].supportRichText = false; }
            // The arrows change the page without checking bounds; Paginate inside Refresh clamps
            // _page back into range.
            _previous = Button(root, "<", new Vector2(-465f, -265f), 60f, 34f, () => { _page--; _selected = null; Refresh(); });
            _next = Button(root, ">", new Vector2(-187f, -265f), 60f, 34f, () => { _page++; _selected = null; Refresh(); });
            _pageLabel = Text(root, "", 18, new Vector2(-326f, -265f), 190f, 30f, Ink, TextAnchor.MiddleCenter);
            _title = Text(root, "", 32, new Vector2(145f, 208f), 460f, 76f, Ink); _kind = Text(root, "", 18, new Vector2(145f, 157f), 460f, 30f, Muted);
            _portrait = Box(root, "Record illustration", new Vector2(442f, 205f), 90f, 90f, Color.white);
            _portrait.preserveAspect = true;
            Box(root, "Heading rule", new Vector2(198f, 134f), 566f, 2f, new Color(.46f, .33f, .18f));
            _memory = Text(root, "", 25, new Vector2(198f, 31f), 550f, 172f, Ink, TextAnchor.UpperLeft);
            _raven = Text(root, "", 21, new Vector2(198f, -149f), 550f, 147f, Muted, TextAnchor.UpperLeft);
            // The emblem sprite is kept for reuse as the icon of every tale row and the tale
            // portrait.
            _bookIcon = emblem.sprite;
            FishHoldPanel.Label(root, "Only your discoveries appear here. Read this book from your inventory.", 18, new Vector2(0f, -326f), 1020f, 38f);
            // Catch-only fields live under this container so Refresh can hide or show them all
            // with one SetActive call when switching to tales.
            _recordFields = new GameObject("Catch record details", typeof(RectTransform));
            _recordFields.transform.SetParent(root, false);
            root = _recordFields.transform;
            _count = Text(root, "", 23, new Vector2(58f, 88f), 280f, 62f, Ink);
            _best = Text(root, "", 23, new Vector2(346f, 88f), 270f, 62f, Ink);
            _weight = Text(root, "", 19, new Vector2(198f, 29f), 566f, 36f, Muted);
            Text(root, "METHODS", 21, new Vector2(198f, -14f), 566f, 32f, Muted);
            _methods = Text(root, "", 21, new Vector2(198f, -49f), 566f, 42f, Ink);
            _locationHeading = Text(root, "", 21, new Vector2(198f, -91f), 566f, 30f, Muted);
            _location = Text(root, "", 20, new Vector2(198f, -133f), 566f, 60f, Ink);
            Box(root, "Notes rule", new Vector2(198f, -176f), 566f, 2f, new Color(.46f, .33f, .18f));
            _notes = Text(root, "", 19, new Vector2(198f, -230f), 566f, 95f, Ink);
            Refresh();
        }
        /// <summary>
        /// Creates a centered, non-clickable image, so these decorative boxes never catch clicks
        /// meant for the buttons.
        /// </summary>
        private static Image Box(Transform parent, string name, Vector2 position, float width, float height, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform; rect.anchorMin = rect.anchorMax = Center; rect.sizeDelta = new Vector2(width, height); rect.anchoredPosition = position;
            var image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
        }
        private static Text Text(Transform parent, string value, int size, Vector2 position, float width, float height, Color color,
            TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // Text of size 28 or more uses the bold Norse font, so the 32-point title gets it
            // while the smaller text uses the serif font.
            var text = GUIManager.Instance.CreateText(value, parent, Center, Center, position,
                size >= 28 ? GUIManager.Instance.NorseBold : GUIManager.Instance.AveriaSerif, size, color, false, Color.clear, width, height)
                .GetComponent<Text>();
            text.alignment = alignment; text.supportRichText = false; text.raycastTarget = false;
            return text;
        }
        private static Button Button(Transform parent, string label, Vector2 position, float width, float height, Action action)
        {
            var button = GUIManager.Instance.CreateButton(label, parent, Center, Center, position, width, height).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }
        private static Sprite Icon(JournalEntry entry)
        {
            // The three named creatures map to trophy items; every other entry uses its species id
            // as the item prefab name.
            string itemName = entry.Species == "BetterAngling_GiantWhale" ? "BA_WhaleTooth" : entry.Species == "BetterAngling_GiantSquid" ? "BA_SquidBeak" : entry.Species == "BetterAngling_MobyDick" ? "BA_MobyTrophy" : entry.Species;
            // Falls back to the journal item's icon when the prefab or its ItemDrop is not found.
            return ObjectDB.instance.GetItemPrefab(itemName)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() ??
                   ObjectDB.instance.GetItemPrefab("BA_CatchJournal").GetComponent<ItemDrop>().m_itemData.GetIcon();
        }

        internal void SetFilter(int filter)
        {
            // Out-of-range filters are clamped to 0 to 3, and the page and selection reset so the
            // new list starts on its first entry.
            _filter = Mathf.Clamp(filter, 0, _filters.Length - 1); _page = 0; _selected = null; Refresh();
        }

        internal void SelectRow(int row)
        {
            // The row index refers to the current page only; for tales the title is stored as the
            // selection key.
            if (row >= 0 && row < VisibleCount) { _selected = _filter == 3 ? _tales[row].Title : _visible[row].Species; Refresh(); }
        }

        private void Update()
        {
            // Unscaled time keeps the half-second refresh running even when the game's time scale
            // is zero.
            if (Time.unscaledTime >= _refreshAt) { _refreshAt = Time.unscaledTime + .5f; Refresh(); }
        }

        internal void Refresh()
        {
            var player = Player.m_localPlayer; if (player == null) return;
            bool notes = _filter == 3; _recordFields.SetActive(!notes); _memory.gameObject.SetActive(notes); _raven.gameObject.SetActive(notes);
            // The active tab is made non-interactable, which marks it as the current one.
            for (int i = 0; i < _filters.Length; ++i) _filters[i].interactable = i != _filter;
            if (notes) { ShowTales(player); return; }
            var state = CatchJournal.Read(player);
            // The test (_filter == 2) == Wildlife(e) keeps non-wildlife entries for filter 1 and
            // wildlife for filter 2; an unreadable journal gives an empty list.
            var entries = state.Readable ? state.Entries.Values.Where(e =>
                (_filter == 0 || (_filter == 2) == Wildlife(e)))
                .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray() : Array.Empty<JournalEntry>();
            // Clamps _page before slicing: with 17 entries there are 3 pages, so a page of 5 drops
            // to 2 and the slice is the one entry left after 16.
            Paginate(entries.Length);
            _visible = entries.Skip(_page * 8).Take(8).ToArray();
            // If the selection is not on this page it moves to the page's first entry, or to null
            // if the page is empty.
            if (!_visible.Any(e => e.Species == _selected)) _selected = _visible.FirstOrDefault()?.Species;
            // The summary counts every entry in the journal, whatever filter is active.
            _summary.text = state.Readable
                ? state.Entries.Count + (state.Entries.Count == 1 ? " discovery" : " discoveries") + "   •   " +
                  state.Entries.Values.Count(e => !Wildlife(e)) + " catch species   •   " +
                  state.Entries.Values.Count(Wildlife) + " wildlife species"
                : "Saved records unavailable";
            for (int i = 0; i < 8; ++i)
            {
                bool has = i < _visible.Length; _rows[i].gameObject.SetActive(has);
                if (has)
                {
                    var entry = _visible[i]; _rowNames[i].text = entry.Name;
                    _rowIcons[i].sprite = Icon(entry);
                    // The selected row is disabled so it stands out from the clickable ones.
                    _rows[i].interactable = entry.Species != _selected;
                }
            }
            var selected = _visible.FirstOrDefault(e => e.Species == _selected); _portrait.enabled = selected != null;
            if (selected == null)
            {
                _title.text = state.Readable ? "An unwritten voyage" : "Records could not be read";
                _kind.text = state.Readable ? "Your next discovery belongs here" : "Your original records are preserved";
                _count.text = _best.text = _weight.text = _methods.text = _locationHeading.text = _location.text = "";
                // Shows a starter hint under All, a section-empty note under other filters, and
                // the read error when the journal is unreadable.
                _notes.text = state.Readable ? _filter == 0 ? "Land a fish, haul a lobster pot, or discover an ocean creature to begin." : "No discoveries in this section yet." : state.Error;
                return;
            }
            bool wildlife = Wildlife(selected); _portrait.sprite = Icon(selected);
            _title.text = selected.Name;
            _kind.text = wildlife ? "OCEAN WILDLIFE  /  FIELD NOTES" : "LANDED CATCH  /  PERSONAL RECORD";
            _count.text = (wildlife ? "Encounters recorded" : "Total landed") + "\n" + selected.Count;
            _best.text = (wildlife ? "Highest stars seen" : "Best catch level") + "\n" +
                         (wildlife ? Math.Max(0, selected.BestLevel - 1) : selected.BestLevel);
            _weight.text = wildlife ? "" : "Heaviest landed: " + selected.BestWeight.ToString("0.0") + " weight";
            _methods.text = string.Join("  •  ", selected.Methods.OrderBy(m => m));
            _locationHeading.text = wildlife ? "LAST SIGHTING" : "LAST CATCH";
            _location.text = JournalBearings.Describe(selected);
            _notes.text = CatchJournal.Hint(selected.Species);
        }

        /// <summary>
        /// Rounds the count up to whole pages of eight and never returns fewer than one page: 0 or
        /// 8 items give 1 page, 9 give 2.
        /// </summary>
        private void Paginate(int count)
        {
            int pages = Math.Max(1, (count + 7) / 8); _page = Mathf.Clamp(_page, 0, pages - 1);
            _pageLabel.text = "Page " + (_page + 1) + " / " + pages;
            _previous.interactable = _page > 0; _next.interactable = _page + 1 < pages;
        }

        private void ShowTales(Player player)
        {
            var pages = HuntJournalBook.Pages(player);
            Paginate(pages.Length);
            _tales = pages.Skip(_page * 8).Take(8).ToArray();
            // Keeps the previous selection when its title is on this page, otherwise falls back to
            // the first tale; with equal titles the first match wins.
            var selected = _tales.FirstOrDefault(note => note.Title == _selected) ?? _tales.FirstOrDefault();
            _selected = selected?.Title;
            _summary.text = pages.Length == 1 ? "1 recollection" : pages.Length + " recollections";
            for (int i = 0; i < _rows.Length; ++i)
            {
                bool has = i < _tales.Length; _rows[i].gameObject.SetActive(has);
                if (!has) continue;
                _rowNames[i].text = _tales[i].Title; _rowIcons[i].sprite = _bookIcon;
                // Compares by reference so that only the chosen note's row is disabled, even if
                // another note shares its title.
                _rows[i].interactable = !ReferenceEquals(_tales[i], selected);
            }
            _portrait.enabled = selected != null; _portrait.sprite = _bookIcon;
            _title.text = selected?.Title ?? "An unwritten page";
            _kind.text = selected == null ? "TALES AT SEA" : "THE ETERNAL HUNT";
            _memory.text = selected?.Text ?? "There will be room here for the things I hear at sea.";
            // The raven section appears only for a selected tale that HuntJournalBook.Heard
            // reports as heard.
            _raven.text = selected != null && HuntJournalBook.Heard(player, selected) ? "HUGIN'S WORDS\n" + selected.Raven : "";
        }
    }
}
