/*
 * Pure float math that turns slot indexes, sizes, distances and camera projections into positions,
 * scales and alpha values for the timer wheels and bars, both in a 2D overlay column and in world
 * space above players. Each method is stateless and stands alone, and callers pass sizes already
 * scaled or unscaled as each parameter name says. The world-visibility path culls on projection
 * and distance first, then on occlusion timing, and only then computes scale and alpha. That path
 * and the name-tag scale share the private InverseLerpClamped and Lerp helpers. The capsule
 * constants and the anti-aliased circle alpha support building a background texture one pixel at a
 * time.
 */
using System;

namespace EffectTimer.Core
{
    /// <summary>
    /// Provides pure math functions for HUD layout and animation.
    /// Completely decoupled from Unity scene objects and state.
    /// </summary>
    public static class LayoutMath
    {
        /// <summary>
        /// Smallest projected depth the math accepts. ComputeWorldDynamicScale also uses it as its
        /// smallest scale. Points at or in front of this depth count as not visible.
        /// </summary>
        public const float MinProjectedDepth = 0.05f;
        public const int HighResCapsuleTextureSize = 256;
        public const float HighResCapsulePixelsPerUnit = 256.0f;
        public const float HighResCapsuleBorderX = 125.44f;

        /// <summary>
        /// Validates a projected 3D-to-screen point (e.g., from Camera.WorldToScreenPoint).
        /// </summary>
        public static bool IsValidProjectedScreenPoint(float screenX, float screenY, float screenZ, float nearClipPlane = MinProjectedDepth)
        {
            if (float.IsNaN(screenX) || float.IsInfinity(screenX) ||
                float.IsNaN(screenY) || float.IsInfinity(screenY) ||
                float.IsNaN(screenZ) || float.IsInfinity(screenZ))
            {
                return false;
            }

            // The caller's near clip can only raise the threshold. A smaller or negative value
            // falls back to 0.05, so a point at z = 0.03 is rejected even when nearClipPlane is
            // 0.01.
            float minDepth = nearClipPlane > MinProjectedDepth ? nearClipPlane : MinProjectedDepth;
            return screenZ > minDepth;
        }

        /// <summary>
        /// Computes the local vertical position for a wheel in the 2D overlay column layout.
        /// </summary>
        public static float ComputeLocalColumnY(float anchorY, int slotIndex, int startSlot, float baseWheelHeight, float scale, float spacing)
        {
            // Slots are counted downward from anchorY, and startSlot shifts the whole list so it
            // continues below rows already placed. Example: slotIndex 1, startSlot 2, height 40,
            // scale 0.5 and spacing 4 give a step of 24, so y = anchorY - 72.
            int absoluteIndex = slotIndex + startSlot;
            float verticalStep = baseWheelHeight * scale + spacing;
            return anchorY - (absoluteIndex * verticalStep);
        }

        /// <summary>
        /// Computes the local vertical position for a wheel in the 2D overlay fallback 'DrawBelow' layout.
        /// </summary>
        public static float ComputeLocalColumnBelowFallbackY(float anchorY, float fallbackTopHeight, float itemHeight, float scale, float spacing)
        {
            // Places the item one spacing below the bottom edge of a top element centred on
            // anchorY. The offset is half the top height, plus half the scaled item height, plus
            // spacing. Example: top 60, item 40 at scale 1 and spacing 4 give anchorY - 54.
            return anchorY - (fallbackTopHeight * 0.5f + itemHeight * scale * 0.5f + spacing);
        }

        /// <summary>
        /// Computes the local horizontal position for the status bar anchored to the column.
        /// </summary>
        public static float ComputeLocalBarAnchorX(float wheelAnchorX, float wheelBaseWidth, float barBaseWidth, float scale)
        {
            // Only a bar wider than the wheel shifts left; a narrower bar keeps the wheel's X.
            // Shifting by half the extra width keeps the bar centred, e.g. bar 120, wheel 80 and
            // scale 2 give wheelAnchorX - 40. A negative scale is treated as 0.
            float extraWidth = Math.Max(0f, barBaseWidth - wheelBaseWidth);
            return wheelAnchorX - extraWidth * 0.5f * Math.Max(0f, scale);
        }

        /// <summary>
        /// Computes the signed horizontal offset on the X axis for a *Bar alongside its world-space wheel.
        /// </summary>
        public static float ComputeWorldSideBarOffsetX(float scaledWheelWidth, float scaledBarWidth, float sideOffset)
        {
            float halfExtraWidth = Math.Max(0f, scaledBarWidth - scaledWheelWidth) * 0.5f;
            // A sideOffset of zero counts as the left side, so it yields the negative (or zero)
            // offset.
            return sideOffset > 0f ? halfExtraWidth : -halfExtraWidth;
        }

        /// <summary>
        /// Computes the center-out local horizontal position for a world-space wheel cloned in a horizontal row.
        /// </summary>
        public static float ComputeWorldHorizontalOffsetX(int slotIndex, int activeCount, float scaledWheelWidth, float scaledSpacing)
        {
            // A single item, or none, sits at the centre.
            if (activeCount <= 1)
            {
                return 0f;
            }

            float step = scaledWheelWidth + scaledSpacing;
            // Centring around (activeCount - 1) / 2 makes the row symmetric. With 3 items, width
            // 10 and spacing 2, slots 0, 1 and 2 land at -12, 0 and 12.
            float centerOffset = (activeCount - 1) * 0.5f;
            return (slotIndex - centerOffset) * step;
        }

        /// <summary>
        /// Computes the local vertical position for a world-space wheel *Column (stacking downward).
        /// </summary>
        public static float ComputeWorldVerticalOffsetY(int slotIndex, float scaledWheelHeight, float scaledSpacing)
        {
            float step = scaledWheelHeight + scaledSpacing;
            // The result is negative because world-space columns grow downward from slot 0 at the
            // origin; ComputeWorldUpwardOffsetY is the positive mirror of this.
            return -slotIndex * step;
        }

        /// <summary>
        /// Computes the local vertical position for upward world-space stacking (e.g. DrawBelow fallback rows and max-speed strips).
        /// </summary>
        public static float ComputeWorldUpwardOffsetY(int slotIndex, float scaledItemHeight, float scaledSpacing)
        {
            float step = scaledItemHeight + scaledSpacing;
            return slotIndex * step;
        }

        /// <summary>
        /// Evaluates complete world-space visibility, scale, and transparency of a HUD item.
        /// </summary>
        public static WorldVisibilityResult ComputeWorldVisibility(
            float distance,
            float screenZ,
            float maxScaleDistance,
            float minScaleDistance,
            float minScale,
            float fadeStartDistance,
            float fadeEndDistance,
            bool isOccluded,
            float timeSinceVisible,
            float occlusionDelay,
            float occlusionDuration)
        {
            // 1. Check screen projection and distance boundaries
            if (float.IsNaN(screenZ) || float.IsInfinity(screenZ) || screenZ <= MinProjectedDepth ||
                float.IsNaN(distance) || float.IsInfinity(distance) || distance > fadeEndDistance)
            {
                // Anything beyond fadeEndDistance, or at or behind the minimum depth, is culled
                // before any scale work. A NaN or infinite distance or depth is culled too.
                return WorldVisibilityResult.Culled;
            }

            // 2. Check occlusion fade timing
            float fadeTotal = occlusionDelay + occlusionDuration;
            // An occluded item stays drawn for occlusionDelay plus occlusionDuration seconds after
            // it was last visible. After that it is culled outright.
            if (isOccluded && timeSinceVisible > fadeTotal)
            {
                return WorldVisibilityResult.Culled;
            }

            // 3. Compute dynamic scale progress
            float scaleT = InverseLerpClamped(maxScaleDistance, minScaleDistance, distance);
            // Scale runs from 1 at maxScaleDistance down to minScale at minScaleDistance and holds
            // outside that range. For example, bounds 10 and 50 with minScale 0.4 give 0.7 at
            // distance 30.
            float computedScale = Lerp(1f, minScale, scaleT);

            // 4. Compute distance/occlusion alpha
            float alpha = 1f - InverseLerpClamped(fadeStartDistance, fadeEndDistance, distance);
            // Alpha is 1 up to fadeStartDistance and falls to 0 at fadeEndDistance. While
            // occluded, it is also multiplied by a factor that holds at 1 through occlusionDelay
            // and reaches 0 at delay plus duration.
            if (isOccluded)
            {
                float fadeProgress = 1f - InverseLerpClamped(occlusionDelay, fadeTotal, timeSinceVisible);
                alpha *= fadeProgress;
            }

            // Near-zero alpha is culled so that fully faded items are not drawn.
            if (alpha <= 0.001f)
            {
                return WorldVisibilityResult.Culled;
            }

            return new WorldVisibilityResult(false, computedScale, alpha);
        }

        /// <summary>
        /// Calculates the world-space dynamic scale using an inverse-distance formula.
        /// Guarantees non-linear proportional shrinking towards the horizon.
        /// </summary>
        public static float ComputeWorldDynamicScale(float distance, float nearDistance, float farDistance, float minScale, float maxScale = 1.0f)
        {
            // Both scales are floored at 0.05, and minScale is capped at maxScale so the blend
            // never inverts.
            float effectiveMaxScale = maxScale < MinProjectedDepth ? MinProjectedDepth : maxScale;
            float effectiveMinScale = minScale < MinProjectedDepth ? MinProjectedDepth : (minScale > effectiveMaxScale ? effectiveMaxScale : minScale);

            float minDistClamped = nearDistance < 0.1f ? 0.1f : nearDistance;
            // Distances are forced into a usable range: near is at least 0.1. A far bound no more
            // than 0.01 beyond near is replaced by near + 1, which keeps the 1/distance
            // denominator away from zero.
            float maxDistClamped = farDistance <= minDistClamped + 0.01f ? minDistClamped + 1.0f : farDistance;

            if (distance <= minDistClamped)
            {
                return effectiveMaxScale;
            }

            if (distance >= maxDistClamped)
            {
                return effectiveMinScale;
            }

            float inverseMin = 1.0f / minDistClamped;
            float inverseMax = 1.0f / maxDistClamped;
            // t is linear in 1/distance rather than in distance, so scale drops quickly close in
            // and flattens far away. Example: near 1, far 11 and distance 2 give t = (0.5 -
            // 0.0909) / (1 - 0.0909) ≈ 0.45.
            float t = (1.0f / distance - inverseMax) / (inverseMin - inverseMax);
            
            // This clamp guards against float rounding at the ends of the range.
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;

            return Lerp(effectiveMinScale, effectiveMaxScale, t);
        }

        /// <summary>
        /// Calculates player name tag scale based on distance.
        /// </summary>
        public static float ComputeNameTagScale(float distance, float maxTextSizeDistance, float minTextSizeDistance, float minScale)
        {
            // Uses the same distance-to-scale mapping as the world visibility scale: 1 at
            // maxTextSizeDistance, down to minScale at minTextSizeDistance.
            float t = InverseLerpClamped(maxTextSizeDistance, minTextSizeDistance, distance);
            return Lerp(1f, minScale, t);
        }

        /// <summary>
        /// Computes pixel-level anti-aliasing alpha for drawing a capsule background.
        /// </summary>
        public static float ComputeAntiAliasedCircleAlpha(int pixelX, int pixelY, int size, float radius)
        {
            if (size <= 0 || radius <= 0f) return 0f;

            // Each pixel is sampled at its centre (hence +0.5) against a circle centred in the
            // size-by-size texture.
            float center = size * 0.5f;
            float dx = (pixelX + 0.5f) - center;
            float dy = (pixelY + 0.5f) - center;

            float distToCenter = (float)Math.Sqrt(dx * dx + dy * dy);
            float distToCircle = radius - distToCenter;

            // This gives a one-pixel ramp across the edge. A pixel centre exactly on the radius
            // gets 0.5, one half a pixel inside gets 1, and one half a pixel outside gets 0.
            float alpha = distToCircle + 0.5f;
            if (alpha <= 0f) return 0f;
            if (alpha >= 1f) return 1f;

            return alpha;
        }

        /// <summary>
        /// Computes the clearance in pixels required to place local overhead wheels above player name tags.
        /// </summary>
        public static float ComputeOverheadNametagClearancePx(float maxTextSize, float nameTagScale, float scaledWheelHeight, float paddingPx)
        {
            // Adds three parts, each with negatives treated as 0: 65% of the scaled name tag text
            // size, half the wheel height, and the padding. Example: text 20, tag scale 1, wheel
            // 40 and padding 5 give 13 + 20 + 5 = 38.
            float text = Math.Max(0f, maxTextSize) * 0.65f * Math.Max(0f, nameTagScale);
            float wheels = Math.Max(0f, scaledWheelHeight) * 0.5f;
            float pad = Math.Max(0f, paddingPx);
            return text + wheels + pad;
        }

        /// <summary>
        /// Returns where value lies between a and b as a clamped 0..1, and a may exceed b for a
        /// reversed range. When a and b are almost equal, it becomes a step at b instead of
        /// dividing by nearly zero.
        /// </summary>
        private static float InverseLerpClamped(float a, float b, float value)
        {
            float denominator = b - a;
            if (Math.Abs(denominator) < 0.00001f)
            {
                return value >= b ? 1f : 0f;
            }

            float t = (value - a) / denominator;
            if (t < 0f) return 0f;
            if (t > 1f) return 1f;
            return t;
        }

        /// <summary>
        /// Unclamped linear blend; every caller here passes a t that is already in 0..1.
        /// </summary>
        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
    }
}
