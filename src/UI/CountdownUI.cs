/*
 * Builds and styles countdown badges for tracked effects. A template takes a text font and its
 * base material from the game's name-tag prefab, or else from the HUD or the TextMeshPro default.
 * It loads an embedded icon font once and hands out cloned underlay materials and ready-built view
 * hierarchies. A capture must succeed, making IsValid true, before any label or view can be built,
 * and changing the captured font or material destroys every cached clone so the getters reclone
 * lazily. Each view owns a canvas group, a pill background and a label, and on each Apply it
 * rewrites background visibility and layout only when the requested option changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using EffectTimer.Core;
using EffectTimer.Game;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace EffectTimer.UI
{
    /// <summary>
    /// <para>
    /// Shared shipped countdown visual template: a rounded pill containing an
    /// <see cref="IconFontAsset"/> icon glyph (RPG Awesome SDF) followed by a
    /// <see cref="FontAsset"/> remaining-seconds number, center-aligned as one line.
    /// </para>
    /// <para>
    /// Single per-plugin-instance instance: holds the SDF fonts and base dark-outline
    /// materials, lazily extracted/cloned from game assets. Not a singleton. All
    /// countdown views built via <see cref="InstantiateCountdown"/> and every
    /// <see cref="CountdownLabel"/> they own reference materials created by this
    /// template - do not destroy the template while views built from it are alive.
    /// </para>
    /// </summary>
    public sealed class CountdownTemplate : IDisposable
    {
        /// <summary>
        /// Manifest resource read by ExtractEmbeddedIconFont; if no resource has this name the
        /// stream is null, the icon font is never created and icons stay off until Dispose resets
        /// the load attempt.
        /// </summary>
        private const string EmbeddedIconFontResourceName = "EffectTimer.Assets.rpgawesome-webfont.ttf";

        /// <summary>
        /// Number-only pill size in canvas units, 64 wide by 30 high.
        /// </summary>
        private static readonly Vector2 DefaultBaseSize = new Vector2(64f, 30f);
        /// <summary>
        /// Icon layout keeps the 30 height but is 24 units wider (88 versus 64) to fit the glyph
        /// beside the number.
        /// </summary>
        private static readonly Vector2 IconBaseSize = new Vector2(88f, 30f);
        /// <summary>
        /// Near-black pill at 0.8 alpha, so what lies behind the badge still shows faintly through
        /// it.
        /// </summary>
        private static readonly Color DefaultPillColor = new Color(0.02f, 0.04f, 0.06f, 0.8f);

        private readonly ManualLogSource logger;

        private Material standardMaterial;
        private Material neonCoreMaterial;
        /// <summary>
        /// Eleven aura slots indexed by the integer value of EffectStateId; a state whose value
        /// falls outside 0..10 gets the standard material instead of an aura.
        /// </summary>
        private readonly Material[] neonAuraMaterials = new Material[EffectStateDefaults.StateCount];
        /// <summary>
        /// Last underlay tint written to each aura slot, so SetColor is skipped when the tint is
        /// unchanged; -1 components act as a sentinel that no tint with components in the 0..1
        /// range can equal.
        /// </summary>
        private readonly Color[] neonAuraTints = new Color[EffectStateDefaults.StateCount];

        private Material iconStandardMaterial;
        private Material iconNeonCoreMaterial;
        private readonly Material[] iconNeonAuraMaterials = new Material[EffectStateDefaults.StateCount];
        private readonly Color[] iconNeonAuraTints = new Color[EffectStateDefaults.StateCount];
        /// <summary>
        /// Set before the load is attempted, so a failed load is not retried on every later
        /// capture; only Dispose clears it.
        /// </summary>
        private bool iconFontLoadAttempted;

        public CountdownTemplate(ManualLogSource logger)
        {
            this.logger = logger;
            // The tint caches must hold the sentinel before the first aura lookup compares against
            // them.
            ResetMaterialTintCache();
        }

        /// <summary>
        /// Assigned only on a successful name-tag capture; the HUD and TMP default fallbacks leave
        /// it unchanged.
        /// </summary>
        public NameTagManager SourceManager { get; private set; }

        /// <summary>Number font (name-tag prefab font, fallback: HUD font, fallback: TMP default).</summary>
        public TMP_FontAsset FontAsset { get; private set; }

        /// <summary>RPG Awesome icon font. Null if the embedded TTF failed to extract or create; icons then fall back to numbers-only for the whole mod.</summary>
        public TMP_FontAsset IconFontAsset { get; private set; }

        /// <summary>Captured base material backing <see cref="FontAsset"/>; the per-style materials are cloned from it.</summary>
        public Material SourceBaseMaterial { get; private set; }

        /// <summary>Pill background sprite. May be null if no procedural or bar sprite was supplied; the background image then renders as a plain rect.</summary>
        public Sprite PillSprite { get; private set; }

        /// <summary>Base rect size (number-only layout). Icon layout uses <see cref="GetBaseSize"/> with showIcons=true instead.</summary>
        public Vector2 BaseSize { get { return DefaultBaseSize; } }

        /// <summary>Effective base rect size for the given icon policy: wider when icons are being drawn.</summary>
        public Vector2 GetBaseSize(bool showIcons)
        {
            // If icons are requested but the icon font failed to load, the result is still 64x30,
            // matching the number-only layout.
            return showIcons && HasIconFont ? IconBaseSize : DefaultBaseSize;
        }

        /// <summary>True once a font + material could be captured.</summary>
        public bool IsValid { get { return FontAsset != null && SourceBaseMaterial != null; } }

        public bool HasIconFont { get { return IconFontAsset != null; } }

        /// <summary>
        /// Captures font + base material from <paramref name="manager"/>'s cached
        /// scene-derived name-tag prefab text field; recreates all materials.
        /// Returns false without invalidating anything if unavailable.
        /// </summary>
        public bool CaptureFromNameTagManager(NameTagManager manager)
        {
            if (manager == null)
            {
                return false;
            }

            // The prefab and its text component come through the reflection helpers; either may be
            // null if the prefab or its text is missing.
            NameTagUi prefab = GameReflection.GetNameTagPrefab(manager);
            TextMeshProUGUI text = GameReflection.GetNameTagText(prefab);
            if (text == null || text.font == null)
            {
                // Returning false leaves any earlier FontAsset and materials intact, so the caller
                // can go on to TryCaptureFallbackFromHud.
                logger?.LogWarning("NameTagManager prefab missing TextMeshProUGUI font; will attempt HUD fallback.");
                return false;
            }

            // Prefers the material actually assigned to the text over the font's default material,
            // so the badge inherits whatever the game configured on the name tag.
            Material material = text.fontSharedMaterial != null ? text.fontSharedMaterial : text.font.material;
            if (material == null)
            {
                return false;
            }

            // Recorded only on this success path, after the font and material were both confirmed
            // non-null.
            SourceManager = manager;
            ApplyFontAndMaterial(text.font, material);
            return true;
        }

        /// <summary>
        /// Fallback font/material capture from the live HUD or TMP default, used when the
        /// overhead name-tag prefab font is unavailable (or was never probed). Idempotent:
        /// does nothing once <see cref="IsValid"/> already is true. Returns <see cref="IsValid"/>.
        /// </summary>
        public bool TryCaptureFallbackFromHud()
        {
            // Because of this early return, an earlier name-tag capture always wins and the
            // fallback never replaces it.
            if (IsValid)
            {
                return true;
            }

            // HasInstance is checked first so Instance is never touched when no HUD exists.
            // Passing true includes inactive children, so the first TextMeshProUGUI in hierarchy
            // order is used even if it is hidden.
            if (SingletonBehaviour<HudManager>.HasInstance)
            {
                TextMeshProUGUI hudText = SingletonBehaviour<HudManager>.Instance.GetComponentInChildren<TextMeshProUGUI>(true);
                if (hudText != null && hudText.font != null)
                {
                    Material material = hudText.fontSharedMaterial != null ? hudText.fontSharedMaterial : hudText.font.material;
                    if (material != null)
                    {
                        ApplyFontAndMaterial(hudText.font, material);
                        return true;
                    }
                }
            }

            // Last resort: the project-wide TextMeshPro default font and its own material.
            TMP_FontAsset defaultFont = TMP_Settings.defaultFontAsset;
            if (defaultFont != null && defaultFont.material != null)
            {
                ApplyFontAndMaterial(defaultFont, defaultFont.material);
                return true;
            }

            // The template stays invalid, so CreateCountdownLabel and InstantiateCountdown return
            // null until a later capture succeeds.
            return false;
        }

        /// <summary>Supplies a fully-formed rounded-rect sprite to use as the pill chrome.</summary>
        public void SetProceduralPillSprite(Sprite sprite)
        {
            // A null argument is ignored rather than clearing an existing sprite; a later non-null
            // call replaces the current one.
            if (sprite != null)
            {
                PillSprite = sprite;
            }
        }

        /// <summary>Fallback chrome if no pill sprite was supplied: reuses the sprite of the bar template's pivot image.</summary>
        public void SetPillSpriteFromBarTemplate(TimerBarTemplate barTemplate)
        {
            // Skipped once any pill sprite exists, so a procedural sprite wins whichever of the
            // two setters runs first: before, this returns early; after, SetProceduralPillSprite
            // overwrites.
            if (PillSprite != null || barTemplate == null || !barTemplate.IsValid || barTemplate.SourcePrefab == null)
            {
                return;
            }

            // Transform.Find with a plain name looks only among the direct children of the prefab
            // root.
            Transform pivot = barTemplate.SourcePrefab.transform.Find("Pivot");
            if (pivot != null)
            {
                Image image = pivot.GetComponent<Image>();
                if (image != null && image.sprite != null)
                {
                    PillSprite = image.sprite;
                }
            }
        }

        /// <summary>
        /// Builds one two-region (icon + number) countdown label as a child of
        /// <paramref name="parent"/>. Returns null when the template is not valid
        /// or <paramref name="parent"/> is null.
        /// </summary>
        public CountdownLabel CreateCountdownLabel(Transform parent, string objectName, float fontSize, TextAlignmentOptions alignment)
        {
            if (!IsValid || parent == null)
            {
                return null;
            }

            GameObject root = new GameObject(objectName, typeof(RectTransform));
            // Children share the parent's layer so the same camera culling mask renders them.
            root.layer = parent.gameObject.layer;
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            rootRect.localScale = Vector3.one;

            RectTransform iconRect = CreateChildContainer(rootRect, "Icon");
            // Icon regions use 0.85 of the number size, for example 25 becomes 21.25. If
            // IconFontAsset is null the text keeps the TextMeshPro default font, and the null icon
            // material leaves its default material in place.
            TextMeshProUGUI iconAura = CreateChildTmp(iconRect, "Aura", IconFontAsset, fontSize * 0.85f, TextAlignmentOptions.Center, FontStyles.Normal, GetIconStandardMaterial());
            // Aura copies start inactive; CountdownLabel decides when to enable them.
            iconAura.gameObject.SetActive(false);
            TextMeshProUGUI iconMain = CreateChildTmp(iconRect, "Main", IconFontAsset, fontSize * 0.85f, TextAlignmentOptions.Center, FontStyles.Normal, GetIconStandardMaterial());
            // The whole icon region stays off until label content turns it on.
            iconRect.gameObject.SetActive(false);

            RectTransform numberRect = CreateChildContainer(rootRect, "Number");
            // Each Aura is created before its Main sibling, and Unity UI draws later siblings on
            // top, so the aura renders behind the main text.
            TextMeshProUGUI numberAura = CreateChildTmp(numberRect, "Aura", FontAsset, fontSize, alignment, FontStyles.Bold, GetStandardMaterial());
            numberAura.gameObject.SetActive(false);
            TextMeshProUGUI numberMain = CreateChildTmp(numberRect, "Main", FontAsset, fontSize, alignment, FontStyles.Bold, GetStandardMaterial());

            CountdownLabel label = new CountdownLabel(rootRect, numberRect, numberAura, numberMain, iconRect, iconAura, iconMain);
            // For a 25-point view this first sets sizes 25 and 21.25; CountdownTimerView.Apply
            // overrides them on its first call with 25 or 23 and 20.5.
            label.SetLayout(CountdownLabelLayout.InlineCenter, fontSize, fontSize * 0.85f, alignment, 8.2f, 0f);
            return label;
        }

        /// <summary>
        /// Instantiates a new CountdownTimerView for one tracked effect occurrence.
        /// Caller owns its lifetime (attach/release); must not be used after
        /// <see cref="Dispose"/>. Icons/background are toggled per update by the
        /// caller via <see cref="CountdownTimerView.Apply"/>, so both are created
        /// up front and can be switched on/off cheaply.
        /// </summary>
        public CountdownTimerView InstantiateCountdown(Transform parent, string objectName)
        {
            if (!IsValid || parent == null)
            {
                return null;
            }

            // The CanvasGroup lets ApplyAlpha fade the pill and both text regions together.
            GameObject root = new GameObject(objectName, typeof(RectTransform), typeof(CanvasGroup));
            root.layer = parent.gameObject.layer;
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            // Starts at the number-only size; the first Apply widens it to 88x30 when icons are in
            // effect.
            rootRect.sizeDelta = BaseSize;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.localScale = Vector3.one;

            CanvasGroup canvasGroup = root.GetComponent<CanvasGroup>();
            // With both flags off the badge never takes input or blocks clicks meant for the game
            // underneath.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            GameObject backgroundObject = new GameObject("Background", typeof(RectTransform), typeof(Image));
            backgroundObject.layer = root.layer;
            RectTransform backgroundRect = backgroundObject.GetComponent<RectTransform>();
            backgroundRect.SetParent(rootRect, false);
            // Zero offsets with full anchors make the background fill the root rect exactly.
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;

            Image backgroundImage = backgroundObject.GetComponent<Image>();
            backgroundImage.sprite = PillSprite;
            // Slicing needs a sprite; without one a Simple image draws a plain rectangle. Apply
            // later switches to Sliced if a sprite arrives after construction.
            backgroundImage.type = PillSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            // A multiplier of 5 raises the sprite's pixels per unit, drawing the sliced borders at
            // a fifth of their native size.
            backgroundImage.pixelsPerUnitMultiplier = 5f;
            backgroundImage.color = DefaultPillColor;
            backgroundImage.raycastTarget = false;
            // Hidden until Apply reads ShowBackground from the render options.
            backgroundObject.SetActive(false);

            // Fixed 25-point number size; CreateCountdownLabel returns null only if the template
            // became invalid or rootRect were null.
            CountdownLabel label = CreateCountdownLabel(rootRect, "Label", 25f, TextAlignmentOptions.Center);
            if (label != null && label.RectTransform != null)
            {
                label.RectTransform.anchorMin = Vector2.zero;
                label.RectTransform.anchorMax = Vector2.one;
                label.RectTransform.offsetMin = Vector2.zero;
                label.RectTransform.offsetMax = Vector2.zero;
            }

            CountdownTimerView view = root.AddComponent<CountdownTimerView>();
            view.Initialize(this, canvasGroup, backgroundImage, label);
            // Starts hidden without a fade; the caller reveals it once content has been applied.
            view.SetVisible(false, instant: true);
            return view;
        }

        internal Material GetStandardMaterial()
        {
            // Each lazy getter keeps its clone until DestroyCachedMaterials clears it, so every
            // label shares one instance per style.
            if (standardMaterial != null)
            {
                return standardMaterial;
            }

            if (SourceBaseMaterial == null)
            {
                return null;
            }

            // The copy constructor gives a separate material, so the game's own name-tag or HUD
            // material is never modified.
            standardMaterial = new Material(SourceBaseMaterial);
            standardMaterial.name = "EffectTimer_CountdownStandard";
            // Wide underlay dilate of 0.95 gives a heavy dark halo; the neon core below uses 0.5
            // for a tighter edge.
            ConfigureUnderlayMaterial(standardMaterial, faceDilate: 0.08f, new Color(0f, 0f, 0f, 0.96f), underlayDilate: 0.95f, underlaySoftness: 0.05f);
            return standardMaterial;
        }

        internal Material GetNeonCoreMaterial()
        {
            if (neonCoreMaterial != null)
            {
                return neonCoreMaterial;
            }

            if (SourceBaseMaterial == null)
            {
                return null;
            }

            neonCoreMaterial = new Material(SourceBaseMaterial);
            neonCoreMaterial.name = "EffectTimer_CountdownNeonCore";
            ConfigureUnderlayMaterial(neonCoreMaterial, faceDilate: 0.04f, new Color(0f, 0f, 0f, 0.98f), underlayDilate: 0.5f, underlaySoftness: 0.04f);
            return neonCoreMaterial;
        }

        internal Material GetOrUpdateNeonAuraMaterial(EffectStateId stateId, Color tint)
        {
            // Number auras clone the captured text material with face dilate 0.35, thicker than
            // the 0.08 standard face.
            return GetOrUpdateAuraMaterialCore(neonAuraMaterials, neonAuraTints, stateId, tint, SourceBaseMaterial, isIcon: false, faceDilate: 0.35f, namePrefix: "EffectTimer_CountdownNeonAura_");
        }

        internal Material GetIconStandardMaterial()
        {
            if (iconStandardMaterial != null)
            {
                return iconStandardMaterial;
            }

            // Null when the icon font did not load; CreateChildTmp then leaves the text's default
            // material in place.
            if (IconFontAsset == null || IconFontAsset.material == null)
            {
                return null;
            }

            iconStandardMaterial = CreateAlignedIconMaterial("EffectTimer_IconStandard");
            ConfigureUnderlayMaterial(iconStandardMaterial, faceDilate: 0.04f, new Color(0f, 0f, 0f, 0.96f), underlayDilate: 0.8f, underlaySoftness: 0.05f);
            return iconStandardMaterial;
        }

        internal Material GetIconNeonCoreMaterial()
        {
            if (iconNeonCoreMaterial != null)
            {
                return iconNeonCoreMaterial;
            }

            if (IconFontAsset == null || IconFontAsset.material == null)
            {
                return null;
            }

            iconNeonCoreMaterial = CreateAlignedIconMaterial("EffectTimer_IconNeonCore");
            ConfigureUnderlayMaterial(iconNeonCoreMaterial, faceDilate: 0.02f, new Color(0f, 0f, 0f, 0.98f), underlayDilate: 0.45f, underlaySoftness: 0.04f);
            return iconNeonCoreMaterial;
        }

        internal Material GetOrUpdateIconNeonAuraMaterial(EffectStateId stateId, Color tint)
        {
            if (IconFontAsset == null || IconFontAsset.material == null)
            {
                return null;
            }

            // Icon auras start from the icon font's own material, routed through
            // CreateAlignedIconMaterial so they match the number text's shader.
            return GetOrUpdateAuraMaterialCore(iconNeonAuraMaterials, iconNeonAuraTints, stateId, tint, IconFontAsset.material, isIcon: true, faceDilate: 0.3f, namePrefix: "EffectTimer_IconNeonAura_");
        }

        public void Dispose()
        {
            // Materials are destroyed before the icon font asset; clearing the attempt flag lets
            // the next successful capture load the icon font again.
            DestroyCachedMaterials();
            DestroyIconFontAsset();
            iconFontLoadAttempted = false;
            SourceManager = null;
            FontAsset = null;
            SourceBaseMaterial = null;
            PillSprite = null;
        }

        /// <summary>
        /// Tears down the runtime-created icon font: its material, every atlas texture, then the
        /// asset itself.
        /// </summary>
        private void DestroyIconFontAsset()
        {
            if (IconFontAsset == null)
            {
                return;
            }

            if (IconFontAsset.material != null)
            {
                // Object.Destroy is deferred until the end of the current frame.
                UnityEngine.Object.Destroy(IconFontAsset.material);
            }

            Texture2D[] atlasTextures = IconFontAsset.atlasTextures;
            if (atlasTextures != null)
            {
                for (int i = 0; i < atlasTextures.Length; i++)
                {
                    if (atlasTextures[i] != null)
                    {
                        UnityEngine.Object.Destroy(atlasTextures[i]);
                    }
                }
            }

            UnityEngine.Object.Destroy(IconFontAsset);
            IconFontAsset = null;
        }

        private Material GetOrUpdateAuraMaterialCore(Material[] cache, Color[] tintCache, EffectStateId stateId, Color tint, Material baseMat, bool isIcon, float faceDilate, string namePrefix)
        {
            // Enum value as slot index, for example a state valued 3 uses slot 3; a negative value
            // or one of 11 or more returns the untinted standard material.
            int index = (int)stateId;
            if (index < 0 || index >= cache.Length || baseMat == null)
            {
                return isIcon ? GetIconStandardMaterial() : GetStandardMaterial();
            }

            Material material = cache[index];
            if (material == null)
            {
                // On the icon path the name is set inside CreateAlignedIconMaterial; only the
                // number path names the clone here.
                material = isIcon ? CreateAlignedIconMaterial(namePrefix + stateId.ToString()) : new Material(baseMat);
                if (!isIcon)
                {
                    material.name = namePrefix + stateId.ToString();
                }

                ConfigureUnderlayMaterial(material, faceDilate, tint, underlayDilate: 1f, underlaySoftness: 0.45f);
                cache[index] = material;
                // The sentinel makes the comparison below fail, so the tint just applied is
                // recorded in the cache.
                tintCache[index] = new Color(-1f, -1f, -1f, -1f);
            }

            // The shader property is written only when the tint differs from the last one stored
            // for this slot, so repeated Apply calls with a steady tint leave the material alone.
            if (tintCache[index] != tint)
            {
                tintCache[index] = tint;
                material.SetColor(ShaderUtilities.ID_UnderlayColor, tint);
            }

            return material;
        }

        private Material CreateAlignedIconMaterial(string matName)
        {
            // The clone starts from the generated icon font material, which references the icon
            // atlas.
            Material mat = new Material(IconFontAsset.material);
            mat.name = matName;
            // When the icon material's shader differs from the captured text shader, it is
            // switched so icons take the same underlay settings. The atlas texture and SDF sizing
            // values are read first and written back after the swap, skipping any that read as
            // zero or less.
            if (SourceBaseMaterial != null && SourceBaseMaterial.shader != null && mat.shader != SourceBaseMaterial.shader)
            {
                Texture mainTex = mat.GetTexture(ShaderUtilities.ID_MainTex);
                float texWidth = mat.GetFloat(ShaderUtilities.ID_TextureWidth);
                float texHeight = mat.GetFloat(ShaderUtilities.ID_TextureHeight);
                float gradientScale = mat.GetFloat(ShaderUtilities.ID_GradientScale);

                mat.shader = SourceBaseMaterial.shader;

                if (mainTex != null) mat.SetTexture(ShaderUtilities.ID_MainTex, mainTex);
                if (texWidth > 0) mat.SetFloat(ShaderUtilities.ID_TextureWidth, texWidth);
                if (texHeight > 0) mat.SetFloat(ShaderUtilities.ID_TextureHeight, texHeight);
                if (gradientScale > 0) mat.SetFloat(ShaderUtilities.ID_GradientScale, gradientScale);
            }
            return mat;
        }

        private static void ConfigureUnderlayMaterial(Material mat, float faceDilate, Color underlayColor, float underlayDilate, float underlaySoftness)
        {
            // UNDERLAY_ON enables the TMP SDF underlay pass; outline width 0 leaves the underlay
            // as the only dark edge, and zero offsets centre it on each glyph.
            mat.EnableKeyword("UNDERLAY_ON");
            mat.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
            mat.SetFloat(ShaderUtilities.ID_FaceDilate, faceDilate);
            mat.SetColor(ShaderUtilities.ID_UnderlayColor, underlayColor);
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
            mat.SetFloat(ShaderUtilities.ID_UnderlayDilate, underlayDilate);
            mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, underlaySoftness);
        }

        private void EnsureIconFontLoaded()
        {
            // Runs at most once per template until Dispose, whether the attempt succeeded or
            // failed.
            if (iconFontLoadAttempted || IconFontAsset != null)
            {
                return;
            }

            iconFontLoadAttempted = true;
            try
            {
                string ttfPath = ExtractEmbeddedIconFont();
                if (string.IsNullOrEmpty(ttfPath))
                {
                    logger?.LogWarning("Embedded RPG Awesome font resource not found; countdown icons disabled.");
                    return;
                }

                // Builds a dynamic SDF font asset at runtime from the extracted TTF: glyphs
                // sampled at 120 points with 12 units of padding into one 512x512 atlas.
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(
                    ttfPath,
                    faceIndex: 0,
                    samplingPointSize: 120,
                    atlasPadding: 12,
                    renderMode: GlyphRenderMode.SDFAA,
                    atlasWidth: 512,
                    atlasHeight: 512);
                if (asset == null)
                {
                    logger?.LogWarning("TMP_FontAsset.CreateFontAsset returned null for RPG Awesome; countdown icons disabled.");
                    return;
                }

                asset.name = "EffectTimer_RpgAwesomeSDF";
                // With multi-atlas off, every requested glyph has to fit in that single atlas.
                asset.isMultiAtlasTexturesEnabled = false;
                // Glyphs for the known icon codepoints are added up front; any reported missing
                // are only logged and the asset is still used.
                asset.TryAddCharacters(EffectStateDefaults.UniqueIconCodepoints, out uint[] missing, false);
                if (missing != null && missing.Length > 0)
                {
                    logger?.LogWarning($"RPG Awesome icon font missing {missing.Length} requested glyph(s).");
                }

                // Assigned only after creation succeeded, so HasIconFont never sees a half-built
                // asset.
                IconFontAsset = asset;
            }
            catch (Exception e)
            {
                // Any failure, including IO errors rethrown by ExtractEmbeddedIconFont, leaves
                // icons off; the attempt flag stays set, so there is no retry.
                logger?.LogWarning("Failed to load RPG Awesome icon font (falling back to numbers only): " + e.Message);
                IconFontAsset = null;
            }
        }

        private string ExtractEmbeddedIconFont()
        {
            Assembly assembly = typeof(CountdownTemplate).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(EmbeddedIconFontResourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                // The resource length is the only check used to decide whether an existing cached
                // file can be reused.
                long expectedLength = stream.Length;
                // Prefers Unity's temporary cache folder and falls back to the OS temp directory
                // when that path is empty.
                string baseDir = !string.IsNullOrEmpty(Application.temporaryCachePath)
                    ? Application.temporaryCachePath
                    : Path.GetTempPath();
                string cacheDir = Path.Combine(baseDir, "EffectTimer");
                Directory.CreateDirectory(cacheDir);
                string path = Path.Combine(cacheDir, "rpgawesome-webfont.ttf");
                // A file of the same length is reused without comparing its contents.
                if (File.Exists(path) && new FileInfo(path).Length == expectedLength)
                {
                    return path;
                }

                // Write to a unique temporary file, then move it over the canonical path.
                string tempPath = Path.Combine(
                    cacheDir,
                    $"rpgawesome-webfont.{Guid.NewGuid():N}.tmp");

                try
                {
                    // CreateNew on a GUID-named file fails rather than overwrite, so concurrent
                    // writers each get their own temporary file.
                    using (FileStream fs = File.Open(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(fs);
                    }

                    if (File.Exists(path))
                    {
                        try
                        {
                            // The two-argument File.Move throws if the destination exists, so the
                            // old copy is removed first.
                            File.Delete(path);
                        }
                        catch (IOException)
                        {
                            // Another process may have won the replace; move below decides.
                        }
                    }

                    File.Move(tempPath, path);
                    return path;
                }
                catch (IOException)
                {
                    // The partial temp file is removed before deciding whether to recover.
                    TryDeleteQuietly(tempPath);

                    // Another process may have written a valid copy in the meantime.
                    if (File.Exists(path) && new FileInfo(path).Length == expectedLength)
                    {
                        return path;
                    }

                    // Rethrown to EnsureIconFontLoaded, whose catch logs it and leaves icons
                    // disabled.
                    throw;
                }
            }
        }

        /// <summary>
        /// Cleanup helper that swallows every exception, so the original IOException is what
        /// propagates.
        /// </summary>
        private static void TryDeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a container that stretches over its parent, on the parent's layer, for one icon
        /// or number region.
        /// </summary>
        private static RectTransform CreateChildContainer(RectTransform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform r = go.GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            r.localScale = Vector3.one;
            return r;
        }

        private static TextMeshProUGUI CreateChildTmp(RectTransform parent, string childName, TMP_FontAsset font, float fontSize, TextAlignmentOptions alignment, FontStyles fontStyle, Material sharedMaterial)
        {
            GameObject childGO = new GameObject(childName, typeof(RectTransform));
            childGO.layer = parent.gameObject.layer;

            RectTransform childRect = childGO.GetComponent<RectTransform>();
            childRect.SetParent(parent, false);
            childRect.anchorMin = Vector2.zero;
            childRect.anchorMax = Vector2.one;
            childRect.offsetMin = Vector2.zero;
            childRect.offsetMax = Vector2.zero;
            childRect.localScale = Vector3.one;

            TextMeshProUGUI tmp = childGO.AddComponent<TextMeshProUGUI>();
            // A null font or material leaves the TextMeshPro defaults in place rather than
            // assigning null.
            if (font != null) tmp.font = font;
            if (sharedMaterial != null) tmp.fontSharedMaterial = sharedMaterial;

            tmp.fontSize = fontSize;
            tmp.fontStyle = fontStyle;
            tmp.alignment = alignment;
            // No wrapping and Overflow let the text extend past its rect instead of breaking or
            // clipping; extraPadding enlarges glyph quads so dilated underlays are not cut off.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.extraPadding = true;
            tmp.raycastTarget = false;
            tmp.text = string.Empty;
            return tmp;
        }

        private void ApplyFontAndMaterial(TMP_FontAsset font, Material baseMaterial)
        {
            // Same font and material: the cached clones stay valid, and the guard inside
            // EnsureIconFontLoaded makes this call cheap after the first.
            if (FontAsset == font && SourceBaseMaterial == baseMaterial)
            {
                EnsureIconFontLoaded();
                return;
            }

            // The font or base changed, so clones of the old base are destroyed and the getters
            // reclone from the new one on next request.
            DestroyCachedMaterials();
            FontAsset = font;
            SourceBaseMaterial = baseMaterial;
            EnsureIconFontLoaded();
        }

        private void DestroyCachedMaterials()
        {
            DestroyMaterial(ref standardMaterial);
            DestroyMaterial(ref neonCoreMaterial);
            DestroyMaterial(ref iconStandardMaterial);
            DestroyMaterial(ref iconNeonCoreMaterial);
            // Every aura slot is cleared, then the tint caches are reset to the sentinel so
            // recreated auras get their tint written.
            for (int i = 0; i < neonAuraMaterials.Length; i++) DestroyMaterial(ref neonAuraMaterials[i]);
            for (int i = 0; i < iconNeonAuraMaterials.Length; i++) DestroyMaterial(ref iconNeonAuraMaterials[i]);
            ResetMaterialTintCache();
        }

        private static void DestroyMaterial(ref Material mat)
        {
            if (mat != null)
            {
                // The reference is nulled after Destroy so the lazy getters see an empty slot.
                UnityEngine.Object.Destroy(mat);
                mat = null;
            }
        }

        private void ResetMaterialTintCache()
        {
            Color invalid = new Color(-1f, -1f, -1f, -1f);
            for (int i = 0; i < neonAuraTints.Length; i++) neonAuraTints[i] = invalid;
            for (int i = 0; i < iconNeonAuraTints.Length; i++) iconNeonAuraTints[i] = invalid;
        }
    }

    /// <summary>
    /// One countdown view instance (pill background + two-region icon/number
    /// label). <see cref="Apply"/> updates background visibility, icon layout
    /// and the label content for one tracked effect.
    /// </summary>
    public sealed class CountdownTimerView : StateTimerViewBase
    {
        /// <summary>
        /// Provides the pill sprite, the icon font check, base sizes and, through the label, every
        /// shared material.
        /// </summary>
        private CountdownTemplate template;
        private CanvasGroup canvasGroup;
        private Image backgroundImage;
        private CountdownLabel label;

        /// <summary>
        /// Last applied values; each has-applied flag is false until the first write, forcing that
        /// write whatever the stored value is.
        /// </summary>
        private bool lastShowBackground;
        private bool hasAppliedBackground;
        private bool lastEffectiveIcons;
        private bool hasAppliedIconLayout;

        public void Initialize(CountdownTemplate countdownTemplate, CanvasGroup group, Image bgImage, CountdownLabel textLabel)
        {
            template = countdownTemplate;
            canvasGroup = group;
            backgroundImage = bgImage;
            label = textLabel;
            hasAppliedBackground = false;
            hasAppliedIconLayout = false;
            InitializeBase();
        }

        public override void Apply(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown)
        {
            // Apply before Initialize, or with a null label or template, does nothing.
            if (label == null || template == null)
            {
                return;
            }

            if (backgroundImage != null)
            {
                // A pill sprite supplied after the view was built is adopted on the next Apply and
                // switched to sliced drawing.
                if (backgroundImage.sprite == null && template.PillSprite != null)
                {
                    backgroundImage.sprite = template.PillSprite;
                    backgroundImage.type = Image.Type.Sliced;
                }

                bool show = countdown.ShowBackground;
                if (!hasAppliedBackground || show != lastShowBackground)
                {
                    hasAppliedBackground = true;
                    lastShowBackground = show;
                    // Checking activeSelf avoids a redundant SetActive call.
                    if (backgroundImage.gameObject.activeSelf != show)
                    {
                        backgroundImage.gameObject.SetActive(show);
                    }
                }
            }

            // Icons need both the option and a loaded icon font; for example ShowIcons true with a
            // failed font load gives false, a 64x30 pill and a 25-point number.
            bool effectiveIcons = countdown.ShowIcons && template.HasIconFont;
            if (!hasAppliedIconLayout || effectiveIcons != lastEffectiveIcons)
            {
                hasAppliedIconLayout = true;
                lastEffectiveIcons = effectiveIcons;
                if (RectTransform != null)
                {
                    RectTransform.sizeDelta = template.GetBaseSize(effectiveIcons);
                }

                // Numbers shrink from 25 to 23 when an icon shares the line; the icon size is 20.5
                // either way.
                label.SetLayout(CountdownLabelLayout.InlineCenter, effectiveIcons ? 23f : 25f, 20.5f, TextAlignmentOptions.Center, 8.2f, 0f);
            }

            // Content is updated on every call, unlike background and layout, which change only
            // when their option changes.
            label.UpdateContent(template, stateId, snapshot, tint, countdown, isPreview: false);
        }

        /// <summary>
        /// The combined alpha from the base class goes to the CanvasGroup, fading pill and text as
        /// one.
        /// </summary>
        protected override void ApplyAlpha(float combinedAlpha)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = combinedAlpha;
            }
        }

        /// <summary>
        /// On return to the pool the has-applied flags are cleared, so the next Apply rewrites
        /// background and layout instead of trusting values from the previous effect.
        /// </summary>
        protected override void OnResetForPool()
        {
            label?.ResetCache();
            hasAppliedBackground = false;
            hasAppliedIconLayout = false;
        }
    }
}
