/*
 * Builds a white capsule sprite in code, whose shape lives entirely in its alpha channel, for
 * other UI templates to use as a pill background. The sprite and its texture are created on the
 * first request and cached. A failure is logged once and not retried, and the caller gets null
 * instead. Dispose destroys both Unity objects and allows creation to run again.
 */
using System;
using BepInEx.Logging;
using EffectTimer.Core;
using UnityEngine;

namespace EffectTimer.UI;

public sealed class ProceduralUiSprites : IDisposable
{
    private readonly ManualLogSource logger;
    private Texture2D? capsuleTexture;

    public Sprite? CapsuleSprite { get; private set; }

    /// <summary>
    /// Stays true after a failed attempt, so later calls return null straight away instead of
    /// rebuilding.
    /// </summary>
    private bool creationAttempted;

    public ProceduralUiSprites(ManualLogSource logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Creates a 256x256 anti-aliased capsule sprite with horizontal slice borders,
    /// or returns the one created earlier. Creation is attempted only once.
    /// </summary>
    public Sprite? GetOrCreateCapsuleSprite()
    {
        if (CapsuleSprite != null || creationAttempted)
        {
            return CapsuleSprite;
        }

        creationAttempted = true;

        try
        {
            // With pixelsPerUnit equal to the texture size, the sprite is one unit wide. The left
            // and right borders both use sliceThickness while top and bottom use 0, so nine-slice
            // scaling stretches the middle horizontally and keeps the end caps intact.
            const int texSize = LayoutMath.HighResCapsuleTextureSize;
            const float mathRadius = 126.5f;
            const float sliceThickness = LayoutMath.HighResCapsuleBorderX;

            var tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, mipChain: true, linear: false);
            tex.name = "EffectTimer_Capsule256";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 0;

            var pixels = new Color32[texSize * texSize];

            for (int py = 0; py < texSize; py++)
            {
                int rowOffset = py * texSize;

                for (int px = 0; px < texSize; px++)
                {
                    byte alpha = (byte)Mathf.RoundToInt(
                        LayoutMath.ComputeAntiAliasedCircleAlpha(px, py, texSize, mathRadius) * 255f);

                    // RGB is always white and only alpha varies, so any color tint applied to the
                    // sprite shows unchanged.
                    pixels[rowOffset + px] = new Color32(255, 255, 255, alpha);
                }
            }

            tex.SetPixels32(pixels);
            // makeNoLongerReadable releases the CPU-side pixel copy after upload, so the pixels
            // cannot be read back afterwards.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            var sprite = Sprite.Create(
                tex,
                new Rect(0, 0, texSize, texSize),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: LayoutMath.HighResCapsulePixelsPerUnit,
                extrude: 0,
                meshType: SpriteMeshType.FullRect,
                border: new Vector4(sliceThickness, 0, sliceThickness, 0));
            sprite.name = "EffectTimer_Capsule256_Sliced";

            capsuleTexture = tex;
            CapsuleSprite = sprite;
        }
        catch (Exception ex)
        {
            logger?.LogWarning($"Failed to create procedural 256x256 capsule sprite (falling back to vanilla sprite): {ex.Message}");
            // Dispose clears the flag, so it is set again here to stop later calls from retrying.
            Dispose();
            creationAttempted = true;
        }

        return CapsuleSprite;
    }

    public void Dispose()
    {
        if (CapsuleSprite != null)
        {
            UnityEngine.Object.Destroy(CapsuleSprite);
            CapsuleSprite = null;
        }

        if (capsuleTexture != null)
        {
            UnityEngine.Object.Destroy(capsuleTexture);
            capsuleTexture = null;
        }

        creationAttempted = false;
    }
}
