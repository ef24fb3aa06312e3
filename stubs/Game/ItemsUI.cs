// Stand-in for the game's inventory window, inventory grid and its cells, tooltips and UI input handlers (plain UI).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic ?? ""; m_text = text ?? ""; }
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick, m_onLeftDown, m_onLeftUp, m_onRightClick, m_onRightDown;
}

public class UIDragHandler : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_food;
    public Image m_noteleport;
    public Image m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }
    public static GameObject CreatePrefab(Transform parent)
    {
        var go = new GameObject("InventoryElement", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>();
        var e = go.AddComponent<InventoryElement>();
        e.m_icon = Child<Image>(go, "icon");
        e.m_amount = Child<TextMeshProUGUI>(go, "amount");
        e.m_quality = Child<TextMeshProUGUI>(go, "quality");
        e.m_equiped = Child<Image>(go, "equiped");
        e.m_queued = Child<Image>(go, "queued");
        e.m_food = Child<Image>(go, "foodicon");
        e.m_noteleport = Child<Image>(go, "noteleport");
        e.m_durability = Child<Image>(go, "durability");
        e.m_selected = new GameObject("selected", typeof(RectTransform));
        e.m_selected.transform.SetParent(go.transform, false);
        Child<TextMeshProUGUI>(go, "binding");
        e.m_tooltip = go.AddComponent<UITooltip>();
        go.AddComponent<UIInputHandler>();
        go.AddComponent<UIDragHandler>();
        return go;
    }
    public void Show(ItemDrop.ItemData item, ItemDrop.ItemData dragItem)
    {
        m_used = item != null;
        m_icon.enabled = item != null; m_icon.sprite = item?.GetIcon(); m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
        m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1; m_amount.text = item != null ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1; m_quality.text = item != null ? item.m_quality.ToString() : "";
        m_equiped.enabled = item != null && item.m_equipped;
        // The queued marker is always hidden in this stub, whereas the game shows it for items
        // whose equip action is waiting in the player's queue.
        m_queued.enabled = false;
        m_food.enabled = item != null && item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr > 0f;
        m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
        m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
        if (m_durability.gameObject.activeSelf) m_durability.fillAmount = item.GetDurabilityPercentage();
        m_selected.SetActive(false);
        m_tooltip.Set(item != null ? item.m_shared.m_name : "", item != null ? item.GetTooltip() : "");
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) { m_inventory = inventory; UpdateGui(player, dragItem); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height) Rebuild(width, height);
        foreach (var element in m_elements) element.Show(null, dragItem);
        foreach (var item in m_inventory.GetAllItems()) GetElement(item.m_gridPos.x, item.m_gridPos.y, width)?.Show(item, dragItem);
    }
    public void Rebuild(int width, int height)
    {
        foreach (var element in m_elements) if (element) Destroy(element.gameObject);
        m_elements.Clear(); m_width = width; m_height = height;
        if (m_elementPrefab == null) return;
        Transform root = m_gridRoot != null ? m_gridRoot : transform;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, root);
                go.SetActive(true);
                if (go.transform is RectTransform rect) rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var element = go.GetComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                var input = go.GetComponent<UIInputHandler>();
                // Only the left and right presses are wired, and the left one always passes
                // Select. So in this stub a click never yields Split or Move, unlike the game,
                // which picks the modifier from the keys held during the click.
                if (input != null) { input.m_onLeftDown = _ => OnLeftClick(element); input.m_onRightDown = _ => OnRightClick(element); }
                m_elements.Add(element);
            }
    }
    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && y >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }
    public void OnLeftClick(InventoryElement element, Modifier mod = Modifier.Select) { m_onSelected?.Invoke(this, m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, mod); }
    public void OnRightClick(InventoryElement element) { m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;
    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public CraftingStation m_craftingStation;
    public Recipe m_selectedRecipe;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public int m_activeGroup = 1;
    public bool m_visible;
    public void Awake()
    {
        m_instance = this;
        if (m_inventoryRoot == null)
        {
            m_inventoryRoot = new GameObject("root", typeof(RectTransform));
            m_inventoryRoot.transform.SetParent(transform, false);
        }
        var prefabs = new GameObject("prefabs", typeof(RectTransform));
        prefabs.transform.SetParent(transform, false);
        prefabs.SetActive(false);
        GameObject element = null;
        if (m_playerGrid == null) m_playerGrid = CreateGrid("PlayerGrid", ref element, prefabs.transform);
        if (m_containerGrid == null) m_containerGrid = CreateGrid("ContainerGrid", ref element, prefabs.transform);
        m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem; m_containerGrid.m_onRightClick = OnRightClickItem;
        m_inventoryRoot.SetActive(m_visible);
    }
    InventoryGrid CreateGrid(string name, ref GameObject element, Transform prefabs)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_inventoryRoot.transform, false);
        var grid = go.AddComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)go.transform;
        if (element == null) element = InventoryElement.CreatePrefab(prefabs);
        grid.m_elementPrefab = element;
        return grid;
    }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true; m_currentContainer = container; m_activeGroup = activeGroup;
        if (m_inventoryRoot != null) m_inventoryRoot.SetActive(true);
        UpdateGrids();
    }
    public void Hide()
    {
        if (!m_visible) return;
        m_currentContainer?.Save();
        m_visible = false; m_currentContainer = null; m_craftingStation = null;
        SetupDragItem(null, null, 1);
        if (m_inventoryRoot != null) m_inventoryRoot.SetActive(false);
    }
    public void Update() { if (m_visible) UpdateGrids(); }
    public void UpdateGrids()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Hide(); return; }
        if (!m_currentContainer) m_currentContainer = null;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || grid == null || grid.GetInventory() == null) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem)) grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
        }
        else if (item != null)
        {
            if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
            {
                Inventory target = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
                target.MoveItemToThis(grid.GetInventory(), item);
            }
            else SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
        }
        UpdateGrids();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || grid == null) return;
        if (grid == m_containerGrid && m_currentContainer != null) player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
        else player.UseItem(grid.GetInventory(), item, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe;
        if (player == null || recipe == null || recipe.m_item == null || !recipe.m_enabled) return;
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position);
            if (station == null || station.GetLevel() < recipe.m_minStationLevel) return;
        }
        Inventory inventory = player.GetInventory();
        if (!player.HaveRequirements(recipe.m_resources)) return;
        var item = recipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = recipe.m_item.gameObject; item.m_stack = recipe.m_amount; item.m_quality = 1; item.m_durability = item.GetMaxDurability(1); item.m_crafterID = player.GetPlayerID();
        if (!inventory.CanAddItem(item)) return;
        player.ConsumeResources(recipe.m_resources);
        inventory.AddItem(item);
    }
}
