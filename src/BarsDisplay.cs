using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShowForgiveMeTimer
{
    /// <summary>
    /// Draws three vertical bars going UP from above the "Forgive Me Please"
    /// icon. Each bar is one of the caster's living dolls:
    ///
    ///   - placed and stuck on the ground -> solid, counting down;
    ///   - never stuck (still in the air)  -> full waiting bar with "...";
    ///   - no longer stuck after being stuck -> waiting color, number frozen.
    ///
    /// These are the plugin's own UI elements, not part of the vanilla HUD.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class BarsDisplay : MonoBehaviour
    {
        private const int Slots = 3;

        // Colors. The frame and background are slightly transparent.
        private static readonly Color FrameColor = new Color(0.80f, 0.85f, 0.89f, 0.75f);
        private static readonly Color BackColor = new Color(0.06f, 0.08f, 0.10f, 0.82f);
        private static readonly Color CalmColor = new Color(0.36f, 0.87f, 0.75f, 1.00f);
        private static readonly Color ShortColor = new Color(1.00f, 0.75f, 0.30f, 1.00f);
        private static readonly Color LastColor = new Color(1.00f, 0.39f, 0.39f, 1.00f);
        private static readonly Color WaitingColor = new Color(0.62f, 0.68f, 0.76f, 1.00f);

        private sealed class Column
        {
            public GameObject Root;
            public RectTransform RootRect;
            public RectTransform Bar;
            public RectTransform Inner;
            public RectTransform Fill;
            public Image FillImage;
            public RectTransform Label;
            public TextMeshProUGUI Text;

            public string LastText;
            public float LastFontMax;
            public bool Visible;
        }

        /// <summary>
        /// A doll keeps its column while alive. Freed slots refill in DollTracker.All order, so a
        /// newer doll can take a lower column than an older one.
        /// </summary>
        private readonly TrackedDoll[] assigned = new TrackedDoll[Slots];
        private readonly Vector3[] corners = new Vector3[4];

        private HUD hud;
        private EquipmentIcon icon;
        private Canvas canvas;
        private RectTransform panel;
        private CanvasGroup group;
        private Column[] columns;
        private bool panelVisible;
        /// <summary>
        /// Only the first exception per component is logged. Without this, a failure would log
        /// every frame.
        /// </summary>
        private bool reportedError;

        private void Awake()
        {
            hud = GetComponent<HUD>();
        }

        private void LateUpdate()
        {
            try
            {
                Refresh();
            }
            catch (System.Exception ex)
            {
                // Drawing must never throw out of the game's own Update loops.
                if (!reportedError)
                {
                    reportedError = true;
                    Plugin.Log.LogError("Erro ao desenhar as barras: " + ex);
                }
            }
        }

        private void OnDisable()
        {
            // A disabled HUD does not get LateUpdate(); hide now.
            SetPanelVisible(false);
        }

        private void OnDestroy()
        {
            DestroyPanel();
        }

        private void Refresh()
        {
            Settings s = Plugin.Settings;
            if (!hud || s == null)
            {
                return;
            }

            if (!EnsureBuilt())
            {
                return;
            }

            CharacterMaster master = hud.targetMaster;
            // Slots are updated even when the bars end up hidden, so column order survives hiding.
            UpdateAssignments(master);

            // Whether the preview option is on.
            bool preview = s.Preview.Value;

            // The bars show when preview is on, or when there is a live doll.
            bool hasLive = false;
            for (int i = 0; i < Slots; i++)
            {
                hasLive |= assigned[i] != null;
            }

            // Hiding the equipment icon hides the bars too, even in preview.
            bool show = icon.gameObject.activeInHierarchy && (preview || hasLive);

            if (!show)
            {
                SetPanelVisible(false);
                return;
            }

            SetPanelVisible(true);
            // Opacity is applied every frame, so changes to the setting show at once.
            group.alpha = s.Opacity.Value;
            Layout(s);

            bool tenths = s.ShowTenths.Value;

            // Time between the last FixedUpdate tick and now. Used to smooth the
            // number between physics ticks.
            float sinceFixedStep = Time.time - Time.fixedTime;

            for (int i = 0; i < Slots; i++)
            {
                DrawColumn(i, preview, tenths, sinceFixedStep);
            }
        }

        private void UpdateAssignments(CharacterMaster master)
        {
            // Drop anything that finished, or belongs to someone else.
            for (int i = 0; i < Slots; i++)
            {
                TrackedDoll d = assigned[i];
                // A missing master clears every slot, and a new target master replaces dolls owned
                // by someone else.
                if (d != null && (!d.Alive || !master || d.OwnerMaster != master))
                {
                    assigned[i] = null;
                }
            }

            if (!master)
            {
                return;
            }

            IReadOnlyList<TrackedDoll> all = DollTracker.All;
            for (int i = 0; i < all.Count; i++)
            {
                TrackedDoll d = all[i];
                if (!d.Alive || d.OwnerMaster != master || IsAssigned(d))
                {
                    continue;
                }

                int free = FirstFreeSlot();
                if (free < 0)
                {
                    // At most three dolls are shown. Any others wait until a slot frees.
                    break;
                }
                assigned[free] = d;
            }
        }

        private bool IsAssigned(TrackedDoll d)
        {
            for (int i = 0; i < Slots; i++)
            {
                if (assigned[i] == d)
                {
                    return true;
                }
            }
            return false;
        }

        private int FirstFreeSlot()
        {
            for (int i = 0; i < Slots; i++)
            {
                if (assigned[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        private void DrawColumn(int i, bool preview, bool tenths, float sinceFixedStep)
        {
            Column col = columns[i];

            float remaining;
            float fullLifetime;
            bool waiting;
            string text;

            if (preview)
            {
                // Preview: a sample bar that counts down and restarts.
                float cycle = 9f;
                // Each column is offset by 3 s in a 9 s cycle. At unscaledTime 0 the columns read
                // 9, 6 and 3. Unscaled time keeps the preview moving while the game is paused.
                float t = (Time.unscaledTime + i * 3f) % cycle;
                remaining = cycle - t;
                fullLifetime = cycle;
                waiting = false;
                text = TimerMath.Format(remaining, tenths);
            }
            else
            {
                TrackedDoll d = assigned[i];
                if (d == null)
                {
                    SetColumnVisible(col, false);
                    return;
                }

                if (!d.EverStuck)
                {
                    // Still in the air: nothing to count yet.
                    remaining = 1f;
                    fullLifetime = 1f;
                    waiting = true;
                    text = "...";
                }
                else
                {
                    // When paused, freeze on the value we last computed.
                    remaining = d.Paused
                        ? d.Remaining
                        : TimerMath.Smooth(d.Remaining, sinceFixedStep, Time.fixedDeltaTime);
                    fullLifetime = d.FullLifetime;
                    waiting = d.Paused;
                    text = TimerMath.Format(remaining, tenths);
                }
            }

            SetColumnVisible(col, true);

            // Start full. The bar drains toward the bottom as time runs out.
            float fraction = TimerMath.Fraction(remaining, fullLifetime);
            // Fill is anchored at the bottom, so anchorMax.y is its height share. At 0.25 it
            // covers the bottom quarter.
            col.Fill.anchorMax = new Vector2(1f, fraction);

            Color color;
            // A waiting bar never takes the urgency colors.
            if (waiting)
            {
                color = WaitingColor;
            }
            else
            {
                switch (TimerMath.Urgency(remaining))
                {
                    case 2: color = LastColor; break;
                    case 1: color = ShortColor; break;
                    default: color = CalmColor; break;
                }
            }
            col.FillImage.color = color;

            // Only rewrite the label when the text actually changes.
            if (!string.Equals(col.LastText, text, System.StringComparison.Ordinal))
            {
                col.LastText = text;
                col.Text.text = text;
            }
        }

        private void Layout(Settings s)
        {
            // Overlay canvases need a null camera in RectTransformUtility calls. Other render
            // modes use the canvas camera.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            // Where the icon is, in screen pixels.
            RectTransform iconRect = icon.transform as RectTransform;
            iconRect.GetWorldCorners(corners);
            Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);

            // Min and Max keep left, right and top correct even if the icon is flipped.
            float iconLeft = Mathf.Min(p0.x, p2.x);
            float iconRight = Mathf.Max(p0.x, p2.x);
            float iconTop = Mathf.Max(p0.y, p2.y);

            // The in-game stock number sits above the icon. Keep the bars
            // above it so they never overlap.
            iconTop = Mathf.Max(iconTop, StockTextTop(cam));

            float dpi = Screen.dpi;
            float barHeight = TimerMath.CmToPixels(s.HeightCm.Value, dpi);
            float gap = TimerMath.CmToPixels(s.GapAboveIconCm.Value, dpi);
            float hOffset = TimerMath.CmToPixels(s.HorizontalOffsetCm.Value, dpi);

            // The group is at least 6 px wide. For a 64 px icon with GroupWidth 0.9: width 57.6,
            // slotWidth 19.2, and the base font is Clamp(14.4, 10, 48) = 14.4 before TextSize.
            float width = Mathf.Max(6f, (iconRight - iconLeft) * s.GroupWidth.Value);
            float slotWidth = width / Slots;
            float fontPx = Mathf.Clamp(slotWidth * 0.75f, 10f, 48f) * s.TextSize.Value;

            float centerX = (iconLeft + iconRight) * 0.5f + hOffset;

            Vector2 screenMin = new Vector2(centerX - width * 0.5f, iconTop + gap);
            Vector2 screenMax = new Vector2(centerX + width * 0.5f, iconTop + gap + barHeight + fontPx);

            // Screen pixels -> this canvas' local units.
            RectTransform parentRect = (RectTransform)panel.parent;
            Vector2 localMin;
            Vector2 localMax;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenMin, cam, out localMin);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenMax, cam, out localMax);

            // The pivot is zero and the anchors are centered, so localPosition places the panel's
            // bottom-left corner at localMin. This holds only while the panel is a direct child of
            // parentRect, as BuildPanel makes it.
            panel.localPosition = new Vector3(localMin.x, localMin.y, 0f);
            panel.sizeDelta = new Vector2(Mathf.Max(1f, localMax.x - localMin.x),
                Mathf.Max(1f, localMax.y - localMin.y));
            // Canvas units per screen pixel, used for pad and font sizes. For example, a canvas
            // scaled by 2 maps 100 screen px to 50 local units, so canvasScale is 0.5.
            float canvasScale = (localMax.x - localMin.x) / Mathf.Max(1f, (screenMax.x - screenMin.x));

            // Where the number's band starts, as a fraction of each column.
            float labelStart = barHeight / (barHeight + fontPx);

            float thickness = Mathf.Clamp01(s.BarThickness.Value);
            // The padding is at least one screen pixel, so the frame border never vanishes. For
            // slotWidth 19.2, Round(1.152) = 1.
            float pad = Mathf.Max(1f, Mathf.Round(slotWidth * 0.06f)) * canvasScale;
            float fontMax = fontPx * 0.9f * canvasScale;

            for (int i = 0; i < Slots; i++)
            {
                Column col = columns[i];

                // Column boxes split the width into equal parts.
                col.RootRect.anchorMin = new Vector2(i / (float)Slots, 0f);
                col.RootRect.anchorMax = new Vector2((i + 1) / (float)Slots, 1f);

                // Bar: centered in the column, below the number's band.
                col.Bar.anchorMin = new Vector2((1f - thickness) * 0.5f, 0f);
                // With thickness 0.5 the bar spans 0.25 to 0.75 of the column width, always
                // centered.
                col.Bar.anchorMax = new Vector2((1f + thickness) * 0.5f, labelStart);

                col.Inner.offsetMin = new Vector2(pad, pad);
                col.Inner.offsetMax = new Vector2(-pad, -pad);

                col.Label.anchorMin = new Vector2(0f, labelStart);
                col.Label.anchorMax = new Vector2(1f, 1f);

                // Sizes are pushed only when they change. The minimum is 35% of the maximum, and
                // SetVerticesDirty makes auto-sizing run again.
                if (!Mathf.Approximately(col.LastFontMax, fontMax))
                {
                    col.LastFontMax = fontMax;
                    col.Text.fontSizeMax = fontMax;
                    col.Text.fontSizeMin = fontMax * 0.35f;
                    col.Text.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Screen Y of the top of the in-game stock number drawn above the icon,
        /// or <see cref="float.MinValue"/> when there is no visible number to avoid.
        /// </summary>
        private float StockTextTop(Camera cam)
        {
            TextMeshProUGUI stockText = icon.stockText;
            if (!stockText || !stockText.gameObject.activeInHierarchy || string.IsNullOrEmpty(stockText.text))
            {
                return float.MinValue;
            }

            // textBounds reflect the last text rebuild.
            Bounds b = stockText.textBounds;
            if (b.size.y <= 0f)
            {
                return float.MinValue;
            }

            Vector3 worldTop = stockText.rectTransform.TransformPoint(
                new Vector3(b.center.x, b.max.y, 0f));
            return RectTransformUtility.WorldToScreenPoint(cam, worldTop).y;
        }

        // ----------------------------------------------------------------- UI

        private bool EnsureBuilt()
        {
            EquipmentIcon shown = FindEquipmentIcon();
            // Unity's == also treats destroyed objects as missing. The panel is rebuilt if the HUD
            // switches icons or the panel or canvas is destroyed.
            if (panel && canvas && shown && shown == icon)
            {
                return true;
            }

            // The old panel is removed before icon changes, so the previous canvas does not keep a
            // stale copy.
            DestroyPanel();

            icon = shown;
            if (!icon)
            {
                return false;
            }

            canvas = icon.GetComponentInParent<Canvas>();
            if (!canvas)
            {
                return false;
            }

            BuildPanel();
            return true;
        }

        /// <summary>
        /// Prefers the icon of the primary equipment slot over one that shows
        /// the alternate equipment; falls back to any icon.
        /// </summary>
        private EquipmentIcon FindEquipmentIcon()
        {
            EquipmentIcon[] icons = hud.equipmentIcons;
            if (icons == null)
            {
                return null;
            }

            for (int i = 0; i < icons.Length; i++)
            {
                if (icons[i] && !icons[i].displayAlternateEquipment)
                {
                    return icons[i];
                }
            }

            for (int i = 0; i < icons.Length; i++)
            {
                if (icons[i])
                {
                    return icons[i];
                }
            }
            return null;
        }

        private void BuildPanel()
        {
            int layer = canvas.gameObject.layer;

            panel = CreateRect("ShowForgiveMeTimer", canvas.transform, layer);
            // With centered anchors, sizeDelta is the panel's real size, and Layout sets it every
            // frame.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = Vector2.zero;
            // The panel is drawn after the siblings present when it is built.
            panel.SetAsLastSibling();

            // Keep any layout group from positioning this panel.
            LayoutElement le = panel.gameObject.AddComponent<LayoutElement>();
            // This stops a layout group on the canvas from overriding the position Layout sets.
            le.ignoreLayout = true;

            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            // The bars never take clicks or hover away from the HUD.
            group.blocksRaycasts = false;

            // Use the same font and material as the icon's own numbers.
            TMP_FontAsset font = null;
            Material material = null;
            PickFont(ref font, ref material);

            columns = new Column[Slots];
            for (int i = 0; i < Slots; i++)
            {
                Column col = new Column();

                col.RootRect = CreateRect("Boneco" + (i + 1), panel, layer);
                col.Root = col.RootRect.gameObject;
                col.RootRect.offsetMin = col.RootRect.offsetMax = Vector2.zero;

                col.Bar = CreateRect("Barra", col.RootRect, layer);
                col.Bar.offsetMin = col.Bar.offsetMax = Vector2.zero;

                // A very light frame so the bar is visible on bright squares.
                AddImage(col.Bar, FrameColor);

                col.Inner = CreateRect("Fundo", col.Bar, layer);
                col.Inner.anchorMin = Vector2.zero;
                // Layout insets Inner by pad on every side, so the frame shows as a border pad
                // wide.
                col.Inner.anchorMax = Vector2.one;
                AddImage(col.Inner, BackColor);

                col.Fill = CreateRect("Tempo", col.Inner, layer);
                col.Fill.anchorMin = Vector2.zero;
                // Only anchorMax.y changes after this, in DrawColumn.
                col.Fill.anchorMax = Vector2.one;
                col.Fill.offsetMin = col.Fill.offsetMax = Vector2.zero;
                col.FillImage = AddImage(col.Fill, CalmColor);

                col.Label = CreateRect("Segundos", col.RootRect, layer);
                col.Label.offsetMin = col.Label.offsetMax = Vector2.zero;
                TextMeshProUGUI text = col.Label.gameObject.AddComponent<TextMeshProUGUI>();
                if (font) text.font = font;
                if (material) text.fontSharedMaterial = material;
                text.alignment = TextAlignmentOptions.Bottom;
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Overflow;
                // These sizes are starting values. Layout overwrites both once it knows the slot
                // size.
                text.enableAutoSizing = true;
                text.fontSizeMin = 6f;
                text.fontSizeMax = 14f;
                // Rich text is pointless for a number.
                text.richText = false;
                text.raycastTarget = false;
                text.color = Color.white;
                text.text = string.Empty;
                col.Text = text;

                // SetColumnVisible trusts Visible to match the active state, so the two must start
                // equal.
                col.Root.SetActive(false);
                col.Visible = false;

                columns[i] = col;
            }

            // SetPanelVisible returns early when the flag already matches, so the flag and the
            // active state must agree.
            panel.gameObject.SetActive(false);
            panelVisible = false;
            // A rebuilt panel starts with empty slots. The next Refresh fills them again.
            System.Array.Clear(assigned, 0, assigned.Length);
        }

        /// <summary>
        /// Takes the font and shared material from the icon's cooldown number
        /// or, failing that, its stock number. Without either, falls back to
        /// the game's default language font, then TextMeshPro's default font.
        /// </summary>
        private void PickFont(ref TMP_FontAsset font, ref Material material)
        {
            TMP_Text source = null;
            if (icon.cooldownText && icon.cooldownText.font)
            {
                source = icon.cooldownText;
            }
            else if (icon.stockText && icon.stockText.font)
            {
                source = icon.stockText;
            }

            if (source)
            {
                font = source.font;
                material = source.fontSharedMaterial;
                return;
            }

            // On this path the material stays null, so TextMeshPro uses the font's own material.
            font = HGTextMeshProUGUI.defaultLanguageFont;
            if (!font)
            {
                font = TMP_Settings.defaultFontAsset;
            }
        }

        private static RectTransform CreateRect(string name, Transform parent, int layer)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = layer;
            RectTransform rt = (RectTransform)go.transform;
            // worldPositionStays false keeps the local values, so the parent's world scale does
            // not distort the new rect.
            rt.SetParent(parent, false);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static Image AddImage(RectTransform rt, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private void SetPanelVisible(bool visible)
        {
            if (!panel || panelVisible == visible)
            {
                return;
            }
            panelVisible = visible;
            panel.gameObject.SetActive(visible);
        }

        private static void SetColumnVisible(Column col, bool visible)
        {
            if (col.Visible == visible)
            {
                return;
            }
            col.Visible = visible;
            col.Root.SetActive(visible);
        }

        private void DestroyPanel()
        {
            if (panel)
            {
                Destroy(panel.gameObject);
            }
            // Destroy only takes effect at the end of the frame. Clearing the field makes
            // EnsureBuilt rebuild right away.
            panel = null;
            group = null;
            columns = null;
            panelVisible = false;
        }
    }
}
