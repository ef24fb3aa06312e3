/*
 * Shows the state of the hunted ship's hull during a sailing hunt voyage, or during an arena
 * recovery that involves the Pequod. Update runs Read at most once every 0.2 seconds, then
 * refreshes the hit-progress panel. Read stores health, band, reminder, hit counts and the
 * visibility flags in fields. Draw paints the hull bar from those fields with immediate-mode GUI
 * calls, so it must run inside an OnGUI pass and always shows the values from the last read.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    internal sealed class PequodHullHud
    {
        /// <summary>
        /// Key of the voyage or recovery currently tracked; when it changes, the band, the reminder
        /// and the storm receipt reset.
        /// </summary>
        private string encounter;
        private string reminder;
        private float health;
        private float nextRead;
        private float until;
        /// <summary>
        /// Threshold band: 0 above two thirds of the hull, 1 at or below two thirds, 2 at or below
        /// one third. Only a rise in band issues a reminder.
        /// </summary>
        private int band;
        private bool visible;
        private GUIStyle label;
        private RectTransform hitPanel;
        private RectTransform hitFill;
        private Text hitTitle;
        private Text hitCount;
        private int landed;
        private int required;
        /// <summary>
        /// Unscaled time until which the hit panel stays up after the stage leaves Repel for Storm.
        /// </summary>
        private float stormReceiptUntil;
        private bool showHits;
        private bool waitingForPassage;

        internal void Update()
        {
            // Unscaled time keeps the throttle and timers running even when the time scale is
            // zero.
            if (Application.isBatchMode || Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + .2f;
            Read();
            UpdateHitDisplay();
        }

        private void Read()
        {
            var player = Player.m_localPlayer;
            var voyage = HuntStory.Instance?.Local.Voyage;
            var recovery = EternalHunt.Instance?.Recovery;
            bool arenaRecovery = recovery?.Stage == "arena" && recovery.Pequod;
            visible = false;
            // Remembers whether the previous read showed the Repel panel, so that the first read
            // in Storm can show the result.
            bool hadHits = showHits;
            showHits = false;
            waitingForPassage = false;
            // Hides the HUD when there is no live local player or scene, when the finale view is
            // open, or when there is neither a Pequod arena recovery nor a sailing voyage without
            // a recovery. It also clears the reminder state, so the next encounter starts fresh.
            if (player == null || player.IsDead() || ZNetScene.instance == null || EternalFinaleView.Live != null || (!arenaRecovery && (recovery != null || voyage?.Status != VoyageStatus.Sailing)))
            {
                encounter = null;
                reminder = null;
                band = 0;
                return;
            }

            // In an arena recovery the ship comes from the combat lookup; otherwise the network
            // instance is found by the voyage's stored ship id.
            var ship = arenaRecovery
                ? EternalHuntCombat.Ship(recovery.Id)
                : ZNetScene.instance.FindInstance(new ZDOID(voyage.ShipUser, voyage.ShipId))
                    ?.GetComponent<Ship>();
            var wearNTear = ship ? ship.GetComponent<WearNTear>() : null;
            // The return leaves visible false but keeps the band and reminder, unlike the reset
            // above.
            if (wearNTear == null || wearNTear.m_nview?.IsValid() != true) return;

            visible = true;
            health = wearNTear.GetHealthPercentage();
            string key = arenaRecovery ? recovery.Id : voyage.Id;
            // Clearing hadHits stops a Repel panel left over from an earlier voyage from starting
            // a storm receipt.
            if (encounter != key)
            {
                encounter = key;
                band = 0;
                reminder = null;
                hadHits = false;
                stormReceiptUntil = 0;
            }

            waitingForPassage = !arenaRecovery && voyage.Stage == Pursuit.FinalTow &&
                                HuntStory.Instance.Local.Pass is { WaitingForPassage: true };
            if (!arenaRecovery && voyage.Stage == Pursuit.Repel)
            {
                showHits = true;
                landed = voyage.RepelHits;
                required = voyage.HitsToStorm;
            }
            else if (!arenaRecovery && voyage.Stage == Pursuit.Storm && hadHits)
            {
                // In Storm, showHits is never set, so hadHits is true only on the first read after
                // Repel. The 3-second receipt therefore starts once and is not extended.
                landed = voyage.RepelHits;
                required = voyage.HitsToStorm;
                stormReceiptUntil = Time.unscaledTime + 3;
            }
            else if (arenaRecovery || voyage.Stage != Pursuit.Storm)
                stormReceiptUntil = 0;

            var actor = arenaRecovery ? EternalHuntCombat.Actor(key, false) : null;
            // An arena fight uses the combat phase, or 1 when no actor is found. A voyage uses its
            // day. Below 2, the band is not updated, so a hull that is already low triggers its
            // reminder on the first read at phase 2.
            int phase = arenaRecovery ? actor == null ? 1 : EternalHuntCombat.Phase(actor) : voyage.Day;
            if (phase < 2) return;
            // For example, health 0.7 gives band 0, 0.5 gives 1, and 0.3 gives 2.
            int next = health <= 1f / 3f ? 2 : health <= 2f / 3f ? 1 : 0;
            // A drop from 0.8 to 0.3 goes straight to band 2 and shows only the one-third reminder
            // for 7 seconds.
            if (next > band)
            {
                // A flag on the ship's ZDO chooses between the repair hint and the supply hint.
                bool prepared = wearNTear.m_nview.GetZDO().GetBool("BA_pequod_workbench");
                reminder = next == 2
                    ? "One third of the hull left!" +
                      (prepared ? " Take a hammer to the aft workbench." : " Fit the aft workbench with 10 wood.")
                    : "Hull down to two thirds." +
                      (prepared ? " Take a hammer to the aft workbench." : " Fit the aft workbench with 10 wood.");
                until = Time.unscaledTime + 7;
            }

            // After a repair back above a threshold, the reminder is cleared so that a later drop
            // issues it again.
            if (next < band)
                reminder = null;
            band = next;
        }

        /// <summary>
        /// Draw skips drawing whenever the game HUD is hidden or the inventory, menu or text viewer
        /// is open.
        /// </summary>
        internal void Draw()
        {
            // Draw tints the white texture with GUI.color to draw a solid rectangle.
            void Box(Rect rect, Color color)
            {
                GUI.color = color;
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
            }

            if (!visible || Hud.instance == null || !Hud.instance.IsVisible() || Hud.IsUserHidden() || InventoryGui.IsVisible() ||
                Menu.IsVisible() || TextViewer.instance?.IsVisible() == true)
                return;
            // The style is created on first draw because GUI.skin can only be read during OnGUI.
            label ??= new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                padding = new RectOffset(0, 0, 0, 0)
            };
            // Scale is 1 at 900 pixels tall and 1.2 at 1080, clamped to between 0.72 and 1.65.
            float scale = Mathf.Clamp(Screen.height / 900f, .72f, 1.65f);
            // Words draws the text twice: first in black, offset by one scale unit, as a shadow,
            // then in white on top.
            void Words(Rect rect, string words)
            {
                GUI.color = Color.black;
                GUI.Label(new Rect(rect.x + scale, rect.y + scale, rect.width, rect.height), words, label);
                GUI.color = Color.white;
                GUI.Label(rect, words, label);
            }

            float margin = 24 * scale, y = Screen.height * .56f, width = 210 * scale;
            label.fontSize = Mathf.RoundToInt(17 * scale);
            // The colour is saved so the end of Draw can restore it after Box and Words change
            // GUI.color.
            var color = GUI.color;
            if (waitingForPassage)
                Words(new Rect(Screen.width / 2 - 180 * scale, Screen.height * .13f, 360 * scale, 60 * scale),
                    "At the maelstrom. Stay aboard while the passage clears.");
            // Rounding up means 0.331 shows as 34%, and any hull above zero shows at least 1%.
            Words(new Rect(margin, y, width, 22 * scale),
                "Pequod hull   " + Mathf.CeilToInt(100 * health) + "%");
            var track = new Rect(margin, y + 24 * scale, width, 9 * scale);
            Box(track, new Color(.09f, .07f, .05f, .92f));
            // The fill sits inside a one-scale-unit border. Its colour follows the same thresholds
            // as the band.
            Box(new Rect(track.x + scale, track.y + scale, (width - 2 * scale) * health,
                    track.height - 2 * scale),
                health <= 1f / 3f
                    ? new Color(.91f, .34f, .24f)
                    : health <= 2f / 3f
                        ? new Color(.96f, .69f, .27f)
                        : new Color(.77f, .81f, .56f));
            // The ticks mark the two-thirds and one-third points on the track.
            for (int mark = 1; mark <= 2; mark++)
                Box(new Rect(track.x + width * mark / 3, track.y, scale, track.height), Color.black);
            // Once the timer passes, the reminder text is kept but no longer drawn.
            if (reminder != null && Time.unscaledTime < until)
            {
                label.fontSize = Mathf.RoundToInt(14 * scale);
                Words(new Rect(margin, track.yMax + 4 * scale, 250 * scale, 58 * scale), reminder);
            }

            GUI.color = color;
        }

        /// <summary>
        /// The uGUI panel is built once under the stamina bar's parent, and afterwards is only
        /// shown or hidden.
        /// </summary>
        private void UpdateHitDisplay()
        {
            var hud = Hud.instance;
            bool show = visible && (showHits || Time.unscaledTime < stormReceiptUntil) && hud != null &&
                        hud.IsVisible() && !Hud.IsUserHidden() && !InventoryGui.IsVisible() && !Menu.IsVisible() &&
                        TextViewer.instance?.IsVisible() != true;
            if (!show)
            {
                if (hitPanel) hitPanel.gameObject.SetActive(false);
                return;
            }

            if (hitPanel == null)
            {
                // The fill stretches inside the track, and the x value of its anchorMax sets the
                // fraction of the track that is filled.
                hitPanel = ShipFishingRig.Bar(hud.m_staminaBar2Root.parent, "BA_DayTwoHits",
                        new Color(.055f, .073f, .080f, .91f))
                    .rectTransform;
                hitPanel.anchorMin = hitPanel.anchorMax = new Vector2(.5f, .875f);
                hitPanel.anchoredPosition = Vector2.zero;
                hitPanel.sizeDelta = new Vector2(472, 86);
                hitTitle = FishHoldPanel.Label(hitPanel, "", 19, new Vector2(0, 22), 462, 27);
                hitCount = FishHoldPanel.Label(hitPanel, "", 25, new Vector2(0, -8), 462, 39, Color.white);
                hitCount.fontSize = 32;
                var track = ShipFishingRig
                    .Bar(hitPanel, "Progress", new Color(.31f, .32f, .31f)).rectTransform;
                track.anchoredPosition = new Vector2(0, -35);
                track.sizeDelta = new Vector2(440, 6);
                hitFill = ShipFishingRig.Bar(track, "Landed", new Color(.93f, .71f, .35f)).rectTransform;
                hitFill.anchorMin = Vector2.zero;
                hitFill.offsetMin = Vector2.zero;
            }

            hitPanel.gameObject.SetActive(true);
            hitTitle.text = showHits ? "DAY TWO  ·  DRIVE HIM OFF" : "THE STORM BREAKS";
            // Max keeps "to go" from going negative when more hits land than required.
            hitCount.text = $"{landed} / {required} hits    ·    {Mathf.Max(0, required - landed)} to go";
            // For example, 3 of 8 hits anchors the fill edge at 0.375 of the track.
            hitFill.anchorMax = new Vector2(Mathf.Clamp01((float)landed / required), 1);
            // Offsets are zeroed after moving the anchor so the fill edge sits exactly on the
            // anchor.
            hitFill.offsetMax = Vector2.zero;
        }
    }
}
