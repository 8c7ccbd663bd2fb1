/*
 * Stand-in for TextMeshPro (TMPro) and UnityEngine.TextCore.LowLevel: a TextMeshProUGUI that keeps
 * its text, font, size, style, alignment, material and colour and draws nothing; TMP_FontAsset,
 * whose CreateFontAsset loads a real font file through SixLabors.Fonts and whose TryAddCharacters
 * reports the codepoints the file has no glyph for; the default font asset; and the SDF shader
 * property ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH = 4117,
        SDF = 4134,
        SDFAA = 4169
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        MidlineLeft,
        Midline,
        MidlineRight
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Truncate
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
        public static readonly int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static readonly int ID_GradientScale = Shader.PropertyToID("_GradientScale");
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        private readonly Font sourceFont;

        private TMP_FontAsset(Font sourceFont, int atlasWidth, int atlasHeight, int atlasPadding)
        {
            this.sourceFont = sourceFont;
            var atlas = new Texture2D(atlasWidth, atlasHeight);
            atlasTextures = new[] { atlas };
            material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
        }

        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        /// <summary>
        /// Null when the file does not exist or is not a font.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!File.Exists(fontFilePath))
            {
                return null;
            }

            try
            {
                FontFamily family = new FontCollection().Add(fontFilePath);
                return new TMP_FontAsset(family.CreateFont(samplingPointSize), atlasWidth, atlasHeight, atlasPadding);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A font asset with no source file, standing for one shipped with the game.
        /// </summary>
        internal static TMP_FontAsset CreateBuiltIn(string name)
        {
            return new TMP_FontAsset(null, 1024, 1024, 9) { name = name };
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes, bool includeFontFeatures = false)
        {
            var missing = new List<uint>();
            foreach (uint unicode in unicodes)
            {
                if (sourceFont == null || !sourceFont.TryGetGlyphs(new CodePoint(unicode), out _))
                {
                    missing.Add(unicode);
                }
            }

            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        public static TMP_FontAsset defaultFontAsset => defaultFont ??= TMP_FontAsset.CreateBuiltIn("LiberationSans SDF");
    }

    public class TMP_Text : Graphic
    {
        private TMP_FontAsset fontAsset = TMP_Settings.defaultFontAsset;
        private Material sharedMaterial;

        public string text = string.Empty;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool extraPadding;

        /// <summary>
        /// Changing the font resets the shared material to the new font's own material, as
        /// TextMeshPro does.
        /// </summary>
        public TMP_FontAsset font
        {
            get => fontAsset;
            set
            {
                if (fontAsset != value)
                {
                    fontAsset = value;
                    sharedMaterial = null;
                }
            }
        }

        public Material fontSharedMaterial
        {
            get => sharedMaterial != null ? sharedMaterial : fontAsset?.material;
            set => sharedMaterial = value;
        }

        /// <summary>
        /// The text's size without glyph metrics: a stand-in measure of 0.6 em per character and
        /// 1.2 em of line height.
        /// </summary>
        public Vector2 GetPreferredValues(string value)
        {
            return new Vector2((value ?? string.Empty).Length * fontSize * 0.6f, fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
