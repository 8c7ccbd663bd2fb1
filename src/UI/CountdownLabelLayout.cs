/*
 * The three ways a countdown label can be laid out: inline and centred, inline and right-aligned,
 * or stacked and centred. CountdownLabel is the two-region label (icon glyph and remaining-time
 * number) that every timer view draws its countdown through. SetLayout places the regions; each
 * UpdateContent rewrites the number only when its display key changes, resizes the number region
 * only when the text's width bucket changes, and restyles only when the style, tint or state does.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EffectTimer.Core;
using EffectTimer.Config;
using Object = UnityEngine.Object;
using Vector4 = UnityEngine.Vector4;

namespace EffectTimer.UI
{
    public enum CountdownLabelLayout
    {
        InlineCenter,
        InlineRight,
        StackedCenter
    }

    /// <summary>
    /// Icon and number regions under one root, each with an Aura copy behind its Main text for the
    /// Neon style. Built by <see cref="CountdownTemplate.CreateCountdownLabel"/>, which owns the
    /// fonts and materials it draws with.
    /// </summary>
    public sealed class CountdownLabel
    {
        /// <summary>
        /// Below any real tint, so the first style pass always writes.
        /// </summary>
        private static readonly Color UnsetTint = new Color(-1f, -1f, -1f, -1f);

        private readonly RectTransform root;
        private readonly RectTransform numberRect;
        private readonly TextMeshProUGUI numberAura;
        private readonly TextMeshProUGUI numberMain;
        private readonly RectTransform iconRect;
        private readonly TextMeshProUGUI iconAura;
        private readonly TextMeshProUGUI iconMain;

        private CountdownLabelLayout layout;
        private float numberFontSize;
        private float iconFontSize;
        private float gap;
        private float yOffset;

        /// <summary>
        /// Content caches; ResetCache sets them to values no content can have, so the next
        /// UpdateContent rewrites text, regions and style.
        /// </summary>
        private int lastDisplayKey;
        private CountdownFormat lastFormat;
        private int lastWidthBucket;
        private bool lastIconShown;
        private EffectStateId lastIconState;
        private CountdownTextStyle lastStyle;
        private Color lastTint;
        private EffectStateId lastStyledState;
        private bool lastStyledIcon;

        public CountdownLabel(RectTransform root, RectTransform numberRect, TextMeshProUGUI numberAura, TextMeshProUGUI numberMain, RectTransform iconRect, TextMeshProUGUI iconAura, TextMeshProUGUI iconMain)
        {
            this.root = root;
            this.numberRect = numberRect;
            this.numberAura = numberAura;
            this.numberMain = numberMain;
            this.iconRect = iconRect;
            this.iconAura = iconAura;
            this.iconMain = iconMain;
            ResetCache();
        }

        public RectTransform RectTransform => root;

        public void SetActive(bool active)
        {
            if (root != null && root.gameObject.activeSelf != active)
            {
                root.gameObject.SetActive(active);
            }
        }

        public void ResetCache()
        {
            lastDisplayKey = int.MinValue;
            lastWidthBucket = int.MinValue;
            lastIconShown = false;
            lastIconState = (EffectStateId)(-1);
            lastStyle = (CountdownTextStyle)(-1);
            lastTint = UnsetTint;
            lastStyledState = (EffectStateId)(-1);
        }

        /// <summary>
        /// A null font is ignored. A new font brings its own material, so the style is rewritten
        /// on the next update.
        /// </summary>
        public void SetFont(TMP_FontAsset font)
        {
            if (font == null)
            {
                return;
            }

            numberAura.font = font;
            numberMain.font = font;
            ResetCache();
        }

        public void SetIconFont(TMP_FontAsset font)
        {
            if (font == null)
            {
                return;
            }

            iconAura.font = font;
            iconMain.font = font;
            ResetCache();
        }

        public void SetLayout(CountdownLabelLayout labelLayout, float numberSize, float iconSize, TextAlignmentOptions alignment, float regionGap, float verticalOffset)
        {
            layout = labelLayout;
            numberFontSize = numberSize;
            iconFontSize = iconSize;
            gap = regionGap;
            yOffset = verticalOffset;

            numberAura.fontSize = numberSize;
            numberMain.fontSize = numberSize;
            numberAura.alignment = alignment;
            numberMain.alignment = alignment;
            iconAura.fontSize = iconSize;
            iconMain.fontSize = iconSize;

            ApplyRegions();
        }

        /// <summary>
        /// Hides the label when no text is wanted or no time remains; otherwise shows the remaining
        /// time in the chosen format, the state's icon when icons are on and the icon font loaded,
        /// and the chosen text style in the state's tint.
        /// </summary>
        public void UpdateContent(CountdownTemplate template, EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown, bool isWheel = false, bool isPreview = false)
        {
            int displayKey = countdown.ShowText && snapshot.IsActive
                ? CountdownFormatter.ComputeDisplayKey(snapshot.RemainingSeconds, countdown.Format)
                : -1;
            if (template == null || displayKey < 0)
            {
                SetActive(false);
                return;
            }

            SetActive(true);

            bool regionsChanged = false;
            if (displayKey != lastDisplayKey || countdown.Format != lastFormat)
            {
                lastDisplayKey = displayKey;
                lastFormat = countdown.Format;
                string text = CountdownFormatter.FormatFromKey(displayKey, countdown.Format);
                numberAura.text = text;
                numberMain.text = text;

                // Only a change of width bucket resizes the number region, so 9.9 to 9.8 keeps the
                // label still while 10 to 9.9 widens it once.
                int bucket = CountdownFormatter.GetWidthBucket(text);
                if (bucket != lastWidthBucket)
                {
                    lastWidthBucket = bucket;
                    regionsChanged = true;
                }
            }

            string glyph = countdown.ShowIcons && template.HasIconFont ? EffectStateDefaults.GetIconGlyph(stateId) : string.Empty;
            bool showIcon = glyph.Length > 0;
            if (showIcon != lastIconShown || stateId != lastIconState)
            {
                lastIconShown = showIcon;
                lastIconState = stateId;
                iconAura.text = glyph;
                iconMain.text = glyph;
                if (iconRect.gameObject.activeSelf != showIcon)
                {
                    iconRect.gameObject.SetActive(showIcon);
                }

                regionsChanged = true;
            }

            if (regionsChanged)
            {
                ApplyRegions();
            }

            ApplyStyle(template, stateId, tint, countdown.TextStyle, showIcon);
        }

        /// <summary>
        /// Sizes the number region for its width bucket's sample string and places it with the
        /// icon region: side by side around the centre, side by side against the right edge, or
        /// icon above number around the centre.
        /// </summary>
        private void ApplyRegions()
        {
            bool showIcon = iconRect.gameObject.activeSelf;
            Vector2 numberSize = numberMain.GetPreferredValues(CountdownFormatter.GetBucketSampleString(lastWidthBucket));
            float numberWidth = numberSize.x;
            float numberHeight = Mathf.Max(numberSize.y, numberFontSize);
            float iconWidth = iconFontSize;
            float iconHeight = iconFontSize;

            if (layout == CountdownLabelLayout.StackedCenter)
            {
                float total = showIcon ? iconHeight + numberHeight : numberHeight;
                PlaceRegion(iconRect, 0.5f, new Vector2(0f, total * 0.5f - iconHeight * 0.5f + yOffset), new Vector2(iconWidth, iconHeight));
                PlaceRegion(numberRect, 0.5f, new Vector2(0f, -total * 0.5f + numberHeight * 0.5f + yOffset), new Vector2(numberWidth, numberHeight));
                return;
            }

            if (layout == CountdownLabelLayout.InlineRight)
            {
                PlaceRegion(numberRect, 1f, new Vector2(-numberWidth * 0.5f, yOffset), new Vector2(numberWidth, numberHeight));
                PlaceRegion(iconRect, 1f, new Vector2(-numberWidth - gap - iconWidth * 0.5f, yOffset), new Vector2(iconWidth, iconHeight));
                return;
            }

            float width = showIcon ? iconWidth + gap + numberWidth : numberWidth;
            float left = -width * 0.5f;
            PlaceRegion(iconRect, 0.5f, new Vector2(left + iconWidth * 0.5f, yOffset), new Vector2(iconWidth, iconHeight));
            float numberLeft = showIcon ? left + iconWidth + gap : left;
            PlaceRegion(numberRect, 0.5f, new Vector2(numberLeft + numberWidth * 0.5f, yOffset), new Vector2(numberWidth, numberHeight));
        }

        /// <summary>
        /// Anchors the region's centre at the given horizontal share of the root, vertically
        /// centred.
        /// </summary>
        private static void PlaceRegion(RectTransform region, float anchorX, Vector2 position, Vector2 size)
        {
            region.anchorMin = new Vector2(anchorX, 0.5f);
            region.anchorMax = new Vector2(anchorX, 0.5f);
            region.pivot = new Vector2(0.5f, 0.5f);
            region.anchoredPosition = position;
            region.sizeDelta = size;
        }

        /// <summary>
        /// Standard draws the Main texts in the tint on the standard materials with the Auras off.
        /// Neon turns the Auras on with the state's tinted aura materials and draws the cores in
        /// the tint lightened toward white.
        /// </summary>
        private void ApplyStyle(CountdownTemplate template, EffectStateId stateId, Color tint, CountdownTextStyle style, bool showIcon)
        {
            if (style == lastStyle && tint == lastTint && stateId == lastStyledState && showIcon == lastStyledIcon)
            {
                return;
            }

            lastStyle = style;
            lastTint = tint;
            lastStyledState = stateId;
            lastStyledIcon = showIcon;

            if (style == CountdownTextStyle.Neon)
            {
                RgbaColor core = CountdownFormatter.ComputeNeonCoreColor(ToRgba(tint), stateId == EffectStateId.KnockedOut);
                Color coreColor = new Color(core.Rf, core.Gf, core.Bf, core.Af);
                ApplyText(numberAura, true, template.GetOrUpdateNeonAuraMaterial(stateId, tint), tint);
                ApplyText(numberMain, true, template.GetNeonCoreMaterial(), coreColor);
                ApplyText(iconAura, showIcon, showIcon ? template.GetOrUpdateIconNeonAuraMaterial(stateId, tint) : null, tint);
                ApplyText(iconMain, true, showIcon ? template.GetIconNeonCoreMaterial() : null, coreColor);
                return;
            }

            ApplyText(numberAura, false, null, tint);
            ApplyText(numberMain, true, template.GetStandardMaterial(), tint);
            ApplyText(iconAura, false, null, tint);
            ApplyText(iconMain, true, showIcon ? template.GetIconStandardMaterial() : null, tint);
        }

        /// <summary>
        /// A null material leaves the text's current material in place.
        /// </summary>
        private static void ApplyText(TextMeshProUGUI text, bool active, Material? material, Color color)
        {
            if (text.gameObject.activeSelf != active)
            {
                text.gameObject.SetActive(active);
            }

            if (material != null)
            {
                text.fontSharedMaterial = material;
            }

            text.color = color;
        }

        private static RgbaColor ToRgba(Color color)
        {
            return new RgbaColor(ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));
        }

        private static byte ToByte(float channel)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);
        }
    }
}
