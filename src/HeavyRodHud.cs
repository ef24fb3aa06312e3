/*
 * Shows a vertical line-tension gauge for the heavy rod beside the stamina bar. Update builds the
 * UI on first need, places it, fills it to the clamped rod tension and refreshes a percent label.
 * Hide only deactivates the gauge. After Dispose destroys it, the next visible Update rebuilds it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    // The reel's vertical tension gauge, visible only while reeling or while the fish struggles.
    internal sealed class HeavyRodHud
    {
        /// <summary>
        /// Unity's destroyed-object check on track decides when Create runs again.
        /// </summary>
        private RectTransform track, fill;
        private Image fillImage;
        private Text percent;
        private int lastPercent = -1;

        internal void Update(HeavySeaFishing rod, bool visible)
        {
            // A missing rod or a hidden gauge is treated as None, so rod is non-null past this
            // check.
            HeavyRodCue cue = visible && rod != null ? rod.Cue : HeavyRodCue.None;
            if (cue != HeavyRodCue.Reel && cue != HeavyRodCue.Struggling)
            {
                Hide();
                return;
            }
            // The gauge's parent is the stamina bar root's parent, so Hud.instance must exist by
            // this point.
            if (!track) Create(Hud.instance.m_staminaBar2Root.parent);
            track.gameObject.SetActive(true);
            // Moves aside when the net haul gauge is shown.
            track.anchoredPosition = new Vector2(rod.NetHaulHudVisible ? -194 : -74, 0);

            // Tension is clamped to 0–1, and the fill turns to the second colour at .6, where the
            // warning mark sits. For example, .634 fills 63.4% and shows 63%.
            float fraction = Mathf.Clamp01(rod.Tension);
            fill.anchorMax = new Vector2(1, fraction);
            fillImage.color = fraction < .6f ? new(.93f, .74f, .37f) : new(.96f, .34f, .18f);
            int rounded = Mathf.RoundToInt(100 * fraction);
            // The text changes only when the rounded percent changes. Create resets lastPercent so
            // a new label is filled at once.
            if (rounded != lastPercent) { percent.text = rounded + "%"; lastPercent = rounded; }
        }

        private void Create(Transform parent)
        {
            track = ShipFishingRig.Bar(parent, "BA_HeavyRodTension", new(.12f, .10f, .08f, .9f)).rectTransform;
            track.anchorMax = track.anchorMin = new(1, .48f);
            track.sizeDelta = new(15, 122);
            RectTransform inner = ShipFishingRig.Bar(track, "Track", new(.28f, .25f, .21f)).rectTransform;
            inner.anchorMin = Vector2.zero; inner.anchorMax = Vector2.one;
            // Insets the inner track by 2 on each side, leaving a border.
            inner.offsetMin = Vector2.one * 2; inner.offsetMax = -inner.offsetMin;
            fillImage = ShipFishingRig.Bar(inner, "Tension", Color.white);
            fill = fillImage.rectTransform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.right; fill.offsetMin = fill.offsetMax = Vector2.zero;
            RectTransform mark = ShipFishingRig.Bar(inner, "Warning mark", new(.94f, .86f, .67f)).rectTransform;
            mark.anchorMax = mark.anchorMin = new(.5f, .60f);
            mark.sizeDelta = new(17, 2);
            FishHoldPanel.Label(track, "Line tension", 16, new(0, 75), 116, 24);
            percent = FishHoldPanel.Label(track, "", 15, new(0, -76), 72, 24, Color.white);
            lastPercent = -1;
        }

        internal void Hide()
        {
            if (track && track.gameObject.activeSelf) track.gameObject.SetActive(false);
        }

        internal void Dispose()
        {
            if (track) UnityEngine.Object.Destroy(track.gameObject);
        }
    }
}
