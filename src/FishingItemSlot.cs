/*
 * Makes a single stand-alone inventory cell for fishing gear by cloning the game's player-grid
 * element prefab. A left click calls the callback with false and a right press calls it with true.
 * The constructor clears the press and release handlers and turns off dragging, so the cell cannot
 * start a drag. Show repaints the icon, the badges and the tooltip for an item or for an empty
 * cell, and the constructor starts the cell empty.
 */
using System;
using TMPro;
using UnityEngine;

namespace BetterAngling;

internal sealed class FishingItemSlot
{
    internal readonly InventoryElement Element;
    private readonly Action<bool> _click;

    internal FishingItemSlot(Transform parent, Vector2 position, Action<bool> click)
    {
        _click = click;
        var root = UnityEngine.Object.Instantiate(InventoryGui.instance.m_playerGrid.m_elementPrefab, parent);
        root.name = "Fishing item slot";
        var rect = (RectTransform)root.transform;
        // The anchors and pivot are centred so that position is an offset from the parent's
        // centre.
        rect.pivot = rect.anchorMin = rect.anchorMax = new(.5f, .5f);
        rect.anchoredPosition = position;
        rect.localScale = Vector3.one;
        Element = root.GetComponent<InventoryElement>();
        var binding = root.transform.Find("binding")?.GetComponent<TMP_Text>();
        // The cloned cell's key-binding text is hidden.
        if (binding) binding.enabled = false;
        var input = root.GetComponentInChildren<UIInputHandler>();
        input.m_onLeftClick = _ => _click(false);
        input.m_onRightDown = _ => _click(true);
        input.m_onLeftDown = input.m_onLeftUp = null;
        var drag = root.GetComponentInChildren<UIDragHandler>();
        if (drag) drag.enabled = false;
        Show(null, false, "");
    }

    internal void Show(ItemDrop.ItemData? item, bool selected, string hint)
    {
        Element.m_icon.enabled = item != null;
        Element.m_icon.sprite = item?.GetIcon();
        Element.m_icon.color = Color.white;
        // The amount shows only for stackable items, and the quality badge only above level 1. The
        // equipped marker doubles as the selection mark.
        Element.m_amount.enabled = item is { m_shared.m_maxStackSize: > 1 };
        Element.m_amount.text = item == null ? "" : item.m_stack.ToString();
        Element.m_quality.enabled = item is { m_quality: > 1 };
        Element.m_quality.text = item?.m_quality.ToString() ?? "";
        Element.m_equiped.enabled = selected;
        Element.m_queued.enabled = false;
        Element.m_food.enabled = false;
        Element.m_noteleport.enabled = item is { m_shared.m_teleportable: false };
        Element.m_durability.gameObject.SetActive(false);
        Element.m_selected.SetActive(false);
        Element.m_tooltip.m_topic = item == null ? "Empty slot" : Localization.instance.Localize(item.m_shared.m_name);
        // The tooltip gives the localized name, then the caller's hint and the weight to one
        // decimal.
        Element.m_tooltip.m_text = item == null ? "" : hint + "\nWeight: " + item.GetWeight(-1).ToString("0.0");
    }
}
