/*
 * Draws per-player effect timers as pooled UI views, placed at screen positions projected from
 * points in the 3D scene. Initialize builds a container under the HUD, and it must succeed before
 * UpdateAll draws anything. UpdateAll then runs once per frame: it builds a WorldLayoutContext of
 * camera, distance and name tag settings, draws the viewed player's stack above the head, then
 * draws each qualifying remote player's stack. Both paths fill the shared activeStatesBuffer
 * through CollectActiveStates and pass it to RenderPlayerSlots. RenderPlayerSlots acquires one
 * view per active state from the wheel, bar or countdown pool that matches the effective style.
 * The template setters rebuild the pools they affect, and Dispose tears everything down.
 */
using EffectTimer.Config;
using EffectTimer.Core;
using EffectTimer.Tracking;
using UnityEngine;

namespace EffectTimer.UI
{
    public sealed class WorldEffectPresenter
    {
        // Hardcoded distance curve parameters — no user-facing config.
        private const float DefaultMaxScaleDistance = 8f;
        /// <summary>
        /// WorldLayoutContext uses these only when the game's bar settings are absent, and each one
        /// mirrors a field of those settings.
        /// </summary>
        private const float DefaultMinScaleDistance = 45f;
        private const float DefaultMinScale = 0.45f;
        private const float DefaultFadeStartDistance = 40f;
        private const float DefaultFadeEndDistance = 65f;
        /// <summary>
        /// Delay and duration feed ComputeWorldVisibility together with the time since the player
        /// was last seen.
        /// </summary>
        private const float DefaultOcclusionDelay = 0.25f;
        private const float DefaultOcclusionDuration = 0.35f;
        // Dynamic world-space scaling: hardcoded near/far bounds (no config exposure)
        private const float DynamicScaleNearDistance = 7f;
        /// <summary>
        /// WorldLayoutContext caps the far bound at the fade end distance, so with the default fade
        /// end of 65 the dynamic scale stops changing at 55.
        /// </summary>
        private const float DynamicScaleFarDistance = 55f;

        // Nametag clearance fallbacks, used when the name tag settings are unavailable.
        private const float DefaultNameTagMaxTextSize = 28f;
        /// <summary>
        /// Each fallback stands in for its field when NameTagUiSettings is null; text size and min
        /// scale also fall back when the settings hold zero or less.
        /// </summary>
        private const float DefaultNameTagMaxDist = 7f;
        private const float DefaultNameTagMinDist = 45f;
        private const float DefaultNameTagMinScale = 0.5f;
        // Gap between the name tag and the timer rows of remote players.
        private const float NameTagClearancePaddingRefPx = 13f;

        // Gap between the name tag and the timer rows of the viewed player.
        private const float LocalOverheadPaddingRefPx = 13f;

        /// <summary>
        /// Cached once in the constructor, because converting an instance method group to a
        /// delegate allocates a new delegate every time; passing these stored instances avoids that
        /// on every acquire.
        /// </summary>
        private readonly System.Func<int, RadialWheelView> createWheelDelegate;
        private readonly System.Func<int, TimerBarView> createBarDelegate;
        private readonly System.Func<int, CountdownTimerView> createCountdownDelegate;

        private RadialWheelTemplate template = null!;
        private TimerBarTemplate barTemplate = null!;
        private CountdownTemplate countdownTemplate = null!;
        private EffectTimerConfig config = null!;
        private RectTransform container = null!;
        private Canvas rootCanvas = null!;
        /// <summary>
        /// Set only when Initialize finishes with a valid wheel template and config; UpdateAll
        /// returns at once while it is false.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// One pool per display style. A frame is bracketed by BeginFrame on all three pools and by
        /// TrimUnusedAll, and views are drawn only from the pool that matches the current style.
        /// </summary>
        private readonly TimerViewPool<RadialWheelView> wheelPool = new TimerViewPool<RadialWheelView>();
        private readonly TimerViewPool<TimerBarView> barPool = new TimerViewPool<TimerBarView>();
        private readonly TimerViewPool<CountdownTimerView> countdownPool = new TimerViewPool<CountdownTimerView>();
        // Reusable scratch buffers — the per-frame snapshot array is copied into
        // here after EvaluateAll(), and the active-states list is filled from it.
        // Reused on every frame to avoid allocating new arrays/lists per player.
        private readonly TimerSnapshot[] evalBuffer = new TimerSnapshot[EffectStateDefaults.StateCount];
        /// <summary>
        /// Filled by CollectActiveStates and read by RenderPlayerSlots for the same player, so the
        /// two must run back to back before the next player refills it. Snapshots are indexed by
        /// the integer value of each EffectStateId, so every state value must stay below the
        /// evalBuffer length.
        /// </summary>
        private readonly System.Collections.Generic.List<EffectStateId> activeStatesBuffer = new System.Collections.Generic.List<EffectStateId>(EffectStateDefaults.StateCount);
        /// <summary>
        /// Capture version of the bar template the bar pool was built from, with -1 for no
        /// template; SetBarTemplate compares against it to detect in-place re-captures.
        /// </summary>
        private int lastBarCaptureVersion = -1;

        public WorldEffectPresenter()
        {
            // The three factory delegates handed to the pools when they need a new view.
            createWheelDelegate = CreateWorldWheelView;
            createBarDelegate = CreateWorldBarView;
            createCountdownDelegate = CreateWorldCountdownView;
        }

        public void Initialize(RadialWheelTemplate wheelTemplate, TimerBarTemplate timerBarTemplate, CountdownTemplate timerCountdownTemplate, EffectTimerConfig timerConfig)
        {
            // Dispose runs first so a second Initialize destroys the previous container and pooled
            // views, and initialized stays false until the checks below pass.
            Dispose();
            template = wheelTemplate;
            barTemplate = timerBarTemplate;
            countdownTemplate = timerCountdownTemplate;
            config = timerConfig;
            // Recorded even when initialization stops below, so a later SetBarTemplate with the
            // same template and version does not flush the bar pool.
            lastBarCaptureVersion = barTemplate != null ? barTemplate.CaptureVersion : -1;

            // An invalid wheel template or a missing config leaves initialized false, so UpdateAll
            // draws nothing until Initialize is called again with usable inputs.
            if (template == null || !template.IsValid || config == null)
            {
                return;
            }

            // The HUD is the preferred parent; without a HUD, the wheel template's own parent
            // hosts the container.
            Transform parent = HudManager.HasInstance ? HudManager.Instance.transform : template.LocalParent;
            GameObject containerGO = new GameObject("EffectTimer_WorldSpaceContainer", typeof(RectTransform), typeof(Canvas));
            container = containerGO.GetComponent<RectTransform>();
            container.SetParent(parent, false);
            // Stretch anchors with zero offsets make the container cover its parent's whole rect.
            container.anchorMin = Vector2.zero;
            container.anchorMax = Vector2.one;
            container.offsetMin = Vector2.zero;
            container.offsetMax = Vector2.zero;
            // The first sibling renders before, and therefore behind, the other children of the
            // parent.
            container.SetAsFirstSibling();
            Canvas containerCanvas = containerGO.GetComponent<Canvas>();
            if (containerCanvas != null)
            {
                // The nested Canvas keeps its parent's sorting instead of defining its own order.
                containerCanvas.overrideSorting = false;
            }

            // Needed here because UpdateAll uses the root canvas scale factor to turn reference
            // pixels into screen pixels.
            ResolveRootCanvas();
            initialized = true;
        }

        public void SetBarTemplate(TimerBarTemplate timerBarTemplate)
        {
            // Capture-version compare catches the case where a deep-clone is
            // re-captured into the existing parent instance (same reference,
            // new visual state). Reference compare is the cheap path; the
            // version compare covers in-place re-captures.
            int newVersion = timerBarTemplate != null ? timerBarTemplate.CaptureVersion : -1;
            // Example: the same instance re-captured moves its CaptureVersion from 3 to 4, so the
            // pool is flushed even though the reference has not changed.
            if (ReferenceEquals(barTemplate, timerBarTemplate) && newVersion == lastBarCaptureVersion)
            {
                return;
            }

            // Pooled bars were cloned from the old template, so they are destroyed;
            // CreateWorldBarView rebuilds them on the next acquire.
            barPool.DestroyAll();
            barTemplate = timerBarTemplate;
            lastBarCaptureVersion = newVersion;
        }

        public void SetCountdownTemplate(CountdownTemplate timerCountdownTemplate)
        {
            countdownTemplate = timerCountdownTemplate;
            // Countdown views are clones of the template, so that pool is rebuilt, while wheel and
            // bar views are kept and only receive the new template.
            countdownPool.DestroyAll();
            // Propagate to existing wheel and bar views.
            wheelPool.ForEach(v => v.SetCountdownTemplate(countdownTemplate));
            barPool.ForEach(v => v.SetCountdownTemplate(countdownTemplate));
        }

        public void UpdateAll(PlayerInfo viewedPlayer, TimerSnapshot[] viewedSnapshots, bool renderViewedOverhead, EffectTrackerRegistry registry, double now)
        {
            // The container check uses Unity's overloaded equality, which also reports a destroyed
            // object as null.
            if (!initialized || template == null || !template.IsValid || config == null || container == null)
            {
                return;
            }

            // With world space off, the viewed player's overhead stack is still drawn when
            // renderViewedOverhead is true; views are hidden only when both are off or the mod is
            // disabled.
            if (!config.Enabled || (!config.EnableWorldSpace && !renderViewedOverhead))
            {
                HideAll();
                return;
            }

            Camera cam = GameManager.Camera;
            if (cam == null)
            {
                HideAll();
                return;
            }

            if (rootCanvas == null)
            {
                ResolveRootCanvas();
            }

            // A scale factor of 0.01 or less is treated as 1. Example: at a scale of 2, a 13 px
            // reference padding becomes 26 screen px.
            float canvasScale = (rootCanvas != null && rootCanvas.scaleFactor > 0.01f) ? rootCanvas.scaleFactor : 1f;
            // Built once per frame and passed by in reference to both render paths, so every
            // player uses the same camera position and settings.
            var ctx = new WorldLayoutContext(cam, canvasScale, TimerBarUiManager.JumboBurgerGiantFormTimerSettings, NameTagManager.PlayerNameTagSettings);

            // BeginFrame runs before any acquire and TrimUnusedAll runs after the last one, so
            // every view acquired in between belongs to this frame.
            wheelPool.BeginFrame();
            barPool.BeginFrame();
            countdownPool.BeginFrame();

            PlayerInfo localPlayer = GameManager.LocalPlayerInfo;
            // The viewed player is drawn first, from the viewedSnapshots the caller supplies
            // rather than from a tracker in the registry.
            if (renderViewedOverhead && viewedPlayer != null && viewedSnapshots != null && TimerUiHelpers.ShouldShowViewedPlayer(viewedPlayer, localPlayer))
            {
                RenderViewedPlayerOverhead(viewedPlayer, viewedSnapshots, localPlayer, in ctx);
            }

            // World-space timers for the other players are only evaluated when enabled.
            System.Collections.Generic.List<PlayerInfo>? remotes = (config.EnableWorldSpace && registry != null)
                ? GameManager.RemotePlayers
                : null;
            // remotes is null when world space is disabled or no registry is given, which skips
            // every remote player.
            if (remotes != null && remotes.Count > 0)
            {
                RenderRemotePlayers(remotes, viewedPlayer, localPlayer, registry, now, in ctx);
            }

            TrimUnusedAll();
        }

        public void HideAll()
        {
            wheelPool.HideAll();
            barPool.HideAll();
            countdownPool.HideAll();
        }

        /// <summary>
        /// Returns the presenter to its state before Initialize; every field that Initialize sets
        /// is reset, so a later Initialize starts from scratch.
        /// </summary>
        public void Dispose()
        {
            wheelPool.DestroyAll();
            barPool.DestroyAll();
            countdownPool.DestroyAll();
            if (container != null)
            {
                Object.Destroy(container.gameObject);
                container = null!;
            }

            rootCanvas = null!;
            template = null!;
            barTemplate = null!;
            countdownTemplate = null!;
            config = null!;
            lastBarCaptureVersion = -1;
            initialized = false;
        }

        /// <summary>
        /// Per-frame snapshot of camera and distance settings; as a readonly struct it can be read
        /// through the in parameters below without defensive copies.
        /// </summary>
        private readonly struct WorldLayoutContext
        {
            public readonly Camera Camera;
            public readonly Vector3 CameraPos;
            public readonly float CanvasScale;
            public readonly float MaxScaleDist;
            public readonly float MinScaleDist;
            public readonly float SettingsMinScale;
            public readonly float FadeStart;
            public readonly float FadeEnd;
            public readonly float OccDelay;
            public readonly float OccDuration;
            public readonly float NameTagMaxTextSize;
            public readonly float NameTagMaxDist;
            public readonly float NameTagMinDist;
            public readonly float NameTagMinScale;
            public readonly float DynamicFarDist;

            public WorldLayoutContext(Camera camera, float canvasScale, TimerBarUiSettings? barSettings, NameTagUiSettings? nameTagSettings)
            {
                Camera = camera;
                CameraPos = camera.transform.position;
                CanvasScale = canvasScale;
                // Each distance setting falls back to its constant only when barSettings is null;
                // zero values from settings that are present are used as given.
                MaxScaleDist = barSettings != null ? barSettings.MaxScaleDistance : DefaultMaxScaleDistance;
                MinScaleDist = barSettings != null ? barSettings.MinScaleDistance : DefaultMinScaleDistance;
                SettingsMinScale = barSettings != null ? barSettings.MinScale : DefaultMinScale;
                FadeStart = barSettings != null ? barSettings.FadeStartDistance : DefaultFadeStartDistance;
                FadeEnd = barSettings != null ? barSettings.FadeEndDistance : DefaultFadeEndDistance;
                OccDelay = barSettings != null ? barSettings.PlayerOcclusionFadeoutDelay : DefaultOcclusionDelay;
                OccDuration = barSettings != null ? barSettings.PlayerOcclusionFadeoutDuration : DefaultOcclusionDuration;

                // Text size and min scale reject non-positive values as well as missing settings;
                // the two distances accept whatever the settings hold.
                NameTagMaxTextSize = nameTagSettings != null && nameTagSettings.MaxTextSize > 0f ? nameTagSettings.MaxTextSize : DefaultNameTagMaxTextSize;
                NameTagMaxDist = nameTagSettings != null ? nameTagSettings.MaxTextSizeDistance : DefaultNameTagMaxDist;
                NameTagMinDist = nameTagSettings != null ? nameTagSettings.MinTextSizeDistance : DefaultNameTagMinDist;
                NameTagMinScale = nameTagSettings != null && nameTagSettings.MinScale > 0f ? nameTagSettings.MinScale : DefaultNameTagMinScale;

                // Example: with FadeEnd 40 the far bound becomes 40 instead of 55, so scaling
                // reaches its end no later than FadeEnd.
                DynamicFarDist = Mathf.Min(DynamicScaleFarDistance, FadeEnd);
            }
        }

        private void RenderViewedPlayerOverhead(PlayerInfo viewedPlayer, TimerSnapshot[] viewedSnapshots, PlayerInfo localPlayer, in WorldLayoutContext ctx)
        {
            // Fills activeStatesBuffer in the fixed OrderedStates order; nothing is drawn when the
            // viewed player has no enabled active effect.
            CollectActiveStates(viewedSnapshots);
            if (activeStatesBuffer.Count == 0)
            {
                return;
            }

            // Always anchored above the head, whatever WorldSpaceLayout is set for remote players.
            Vector3 anchor = ComputeWorldAnchor(viewedPlayer, ctx.Camera.transform, WorldSpaceLayout.AboveHead);
            Vector3 projected = CameraModuleController.WorldToScreenPoint(anchor);
            // Projections that fail the check against the near clip plane are skipped before any
            // view is acquired.
            if (!LayoutMath.IsValidProjectedScreenPoint(projected.x, projected.y, projected.z, ctx.Camera.nearClipPlane))
            {
                return;
            }

            TimerDisplayStyle effectiveLocalStyle = TimerUiHelpers.ResolveEffectiveStyle(config.LocalTimerStyle, barTemplate, countdownTemplate);
            bool showIconsForCountdown = config.CountdownShowIcons;
            Vector2 localBaseSize = TimerUiHelpers.GetBaseSizeForStyle(effectiveLocalStyle, template, barTemplate, countdownTemplate, showIconsForCountdown);
            // Bars stack upward above the anchor, while wheels and countdowns form a horizontal
            // row.
            StackDirection localDir = effectiveLocalStyle == TimerDisplayStyle.Bar ? StackDirection.Upward : StackDirection.Horizontal;
            bool wantInlineCountdown = (effectiveLocalStyle == TimerDisplayStyle.Countdown) || config.ShowLocalCountdownOverlay;
            CountdownRenderOptions countdownOptions = BuildCountdownOptions(wantInlineCountdown);
            // Tucked countdown text sits inside each bar step, so 18 reference px per scale unit
            // is added to every step height and to the clearance. Side countdown text widens the
            // stack to the left instead, and only the off-screen test accounts for that.
            bool collapseCountdownText = (effectiveLocalStyle == TimerDisplayStyle.Bar) && wantInlineCountdown
                                      && config.BarCountdownPosition == BarCountdownPosition.Tucked;
            bool shiftByCountdown = (effectiveLocalStyle == TimerDisplayStyle.Bar) && wantInlineCountdown
                                     && config.BarCountdownPosition == BarCountdownPosition.Side;

            float localScale = config.LocalScale;
            // Example: LocalScale 1.5 with tucked text gives 27 px of extra height per row.
            float countdownHeightRefPx = collapseCountdownText ? TimerBarView.TuckedExtraHeightRefPx * localScale : 0f;
            float scaledWidthForOffset = localBaseSize.x * localScale;
            float scaledTimerBarHeight = localBaseSize.y * localScale;
            float scaledStepHeightForOffset = scaledTimerBarHeight + countdownHeightRefPx;
            // Spacing is used unscaled here, whereas remote stacks scale their spacing with
            // distance.
            float scaledSpacingForOffset = config.LocalSpacing;

            // A viewed player other than the local one shows a name tag that the
            // timer stack has to clear.
            bool viewedPlayerHasOwnNameTag = viewedPlayer != localPlayer;
            // For the local player, a text size of zero and a name tag scale of 1 go into the
            // clearance, so no name tag height is budgeted.
            float localNameTagMaxTextSize = viewedPlayerHasOwnNameTag ? ctx.NameTagMaxTextSize : 0f;
            float localDistance = (anchor - ctx.CameraPos).magnitude;
            float localNameTagScale = viewedPlayerHasOwnNameTag
                ? LayoutMath.ComputeNameTagScale(localDistance, ctx.NameTagMaxDist, ctx.NameTagMinDist, ctx.NameTagMinScale)
                : 1f;
            float scaledLabelHeight = LayoutMath.ComputeOverheadNametagClearancePx(
                localNameTagMaxTextSize, localNameTagScale, scaledTimerBarHeight, LocalOverheadPaddingRefPx) + countdownHeightRefPx;
            // The clearance is in reference pixels, so it is multiplied by the canvas scale before
            // being added to the screen y.
            Vector3 localScreenPos = new Vector3(projected.x, projected.y + scaledLabelHeight * ctx.CanvasScale, projected.z);

            // Cull the entire local overhead stack if it would be completely off-screen.
            float localCountdownExtraLeftRefPx = showIconsForCountdown ? TimerBarView.SideLabelExtraLeftWithIconRefPx : TimerBarView.SideLabelExtraLeftRefPx;
            float localCountdownExtraLeftForCull = shiftByCountdown ? (localCountdownExtraLeftRefPx * localScale) : 0f;
            if (IsCompletelyOffScreen(localScreenPos, activeStatesBuffer.Count, localDir, scaledWidthForOffset, scaledStepHeightForOffset, scaledSpacingForOffset, localCountdownExtraLeftForCull, ctx.CanvasScale, ctx.Camera)) return;

            // The local stack is never faded by distance or occlusion, so alpha is fixed at 1 and
            // the scale is config.LocalScale alone.
            RenderPlayerSlots(effectiveLocalStyle, localDir, localScreenPos, localScale, scaledWidthForOffset, scaledStepHeightForOffset, scaledSpacingForOffset, 1f, viewedSnapshots, countdownOptions, ctx.CanvasScale);
        }

        private void RenderRemotePlayers(System.Collections.Generic.List<PlayerInfo> remotes, PlayerInfo? viewedPlayer, PlayerInfo localPlayer, EffectTrackerRegistry registry, double now, in WorldLayoutContext ctx)
        {
            // Layout, scale, style and countdown options are resolved once for all remote players;
            // only distance-dependent values are computed inside the loop.
            WorldSpaceLayout layout = config.WorldSpaceLayout;
            float baseScale = config.WorldScale;
            float settingsMinScale = config.WorldMinScale;
            float baseSpacing = config.WorldSpacing;

            TimerDisplayStyle effectiveRemoteStyle = TimerUiHelpers.ResolveEffectiveStyle(config.WorldTimerStyle, barTemplate, countdownTemplate);
            bool showIconsForCountdown = config.CountdownShowIcons;
            Vector2 remoteBaseSize = TimerUiHelpers.GetBaseSizeForStyle(effectiveRemoteStyle, template, barTemplate, countdownTemplate, showIconsForCountdown);
            // Beside-player layout always stacks downward, which is the only case that gets the
            // bar horizontal offset below; above-head layout stacks bars upward and lays the other
            // styles out in a row.
            StackDirection stackDir = layout == WorldSpaceLayout.BesidePlayer
                ? StackDirection.Downward
                : (effectiveRemoteStyle == TimerDisplayStyle.Bar ? StackDirection.Upward : StackDirection.Horizontal);
            bool wantInlineCountdown = (effectiveRemoteStyle == TimerDisplayStyle.Countdown) || config.ShowWorldCountdownOverlay;
            CountdownRenderOptions countdownOptions = BuildCountdownOptions(wantInlineCountdown);
            bool collapseCountdownText = (effectiveRemoteStyle == TimerDisplayStyle.Bar) && wantInlineCountdown
                                      && config.BarCountdownPosition == BarCountdownPosition.Tucked;
            bool shiftByCountdown = (effectiveRemoteStyle == TimerDisplayStyle.Bar) && wantInlineCountdown
                                     && config.BarCountdownPosition == BarCountdownPosition.Side;

            // For each player: filter, project, compute fade and occlusion, evaluate timers, then
            // size, place, cull and draw. Every rejection that needs no timer data comes before
            // EvaluateAll, so skipped players cost no timer work.
            foreach (var player in remotes)
            {
                if (!ShouldConsiderRemotePlayer(player, viewedPlayer, localPlayer))
                {
                    continue;
                }

                Vector3 anchor = ComputeWorldAnchor(player, ctx.Camera.transform, layout);
                Vector3 projected = CameraModuleController.WorldToScreenPoint(anchor);
                if (!LayoutMath.IsValidProjectedScreenPoint(projected.x, projected.y, projected.z, ctx.Camera.nearClipPlane))
                {
                    continue;
                }

                float distance = (anchor - ctx.CameraPos).magnitude;
                // Without an occlusion component, the player counts as not occluded, with zero
                // time since visible.
                bool isOccluded = player.Occlusion != null && player.Occlusion.IsOccluded();
                float invisibleTime = player.Occlusion != null ? player.Occlusion.TimeSinceVisible() : 0f;

                WorldVisibilityResult visibility = LayoutMath.ComputeWorldVisibility(distance, projected.z, ctx.MaxScaleDist, ctx.MinScaleDist, ctx.SettingsMinScale, ctx.FadeStart, ctx.FadeEnd, isOccluded, invisibleTime, ctx.OccDelay, ctx.OccDuration);

                // A culled player gets no views at all this frame, not even faded ones.
                if (visibility.IsCulled)
                {
                    continue;
                }

                // GetOrCreate runs only for players that passed every visibility check.
                var tracker = registry.GetOrCreate(player);
                if (tracker == null)
                {
                    continue;
                }

                // Single EvaluateAll into the eval buffer; CollectActiveStates
                // filters from it into activeStatesBuffer.
                tracker.EvaluateAll(now, evalBuffer);
                // The shared evalBuffer is overwritten by the next player, so this player's slots
                // must be rendered in this same iteration.
                CollectActiveStates(evalBuffer);
                if (activeStatesBuffer.Count == 0)
                {
                    continue;
                }

                // The distance-dependent scale is computed from the near bound, the capped far
                // bound, the configured minimum and the base world scale.
                float scaleFactor = LayoutMath.ComputeWorldDynamicScale(distance, DynamicScaleNearDistance, ctx.DynamicFarDist, settingsMinScale, baseScale);
                // offsetScale is the fraction of baseScale reached at this distance, and it scales
                // spacing so the gaps shrink with the views. Example: baseScale 1.2 and
                // scaleFactor 0.6 give 0.5, halving WorldSpacing. A base of 0.01 or less falls
                // back to 1 rather than dividing by it.
                float offsetScale = baseScale > 0.01f ? scaleFactor / baseScale : 1f;
                float countdownHeightRefPx = collapseCountdownText ? TimerBarView.TuckedExtraHeightRefPx * scaleFactor : 0f;

                float scaledWidth = remoteBaseSize.x * scaleFactor;
                float scaledTimerBarHeight = remoteBaseSize.y * scaleFactor;
                float scaledStepHeightForOffset = scaledTimerBarHeight + countdownHeightRefPx;
                float scaledSpacing = baseSpacing * offsetScale;

                float verticalOffset = 0f;
                // Only above-head stacks must clear the name tag, and the name tag's own scale is
                // derived from the same distance.
                if (layout == WorldSpaceLayout.AboveHead)
                {
                    float nameTagScale = LayoutMath.ComputeNameTagScale(distance, ctx.NameTagMaxDist, ctx.NameTagMinDist, ctx.NameTagMinScale);
                    verticalOffset = LayoutMath.ComputeOverheadNametagClearancePx(ctx.NameTagMaxTextSize, nameTagScale, scaledTimerBarHeight, NameTagClearancePaddingRefPx) + countdownHeightRefPx;
                }

                float horizontalOffset = 0f;
                // Beside-player bars get an extra x shift, computed from the wheel template width,
                // the bar width and WorldSideOffset.
                if (stackDir == StackDirection.Downward && effectiveRemoteStyle == TimerDisplayStyle.Bar)
                {
                    float scaledWheelWidth = template.BaseSize.x * scaleFactor;
                    horizontalOffset = LayoutMath.ComputeWorldSideBarOffsetX(scaledWheelWidth, scaledWidth, config.WorldSideOffset);
                }

                // Both offsets are in reference pixels and are converted to screen pixels with the
                // canvas scale.
                Vector3 screenPos = new Vector3(projected.x + horizontalOffset * ctx.CanvasScale, projected.y + verticalOffset * ctx.CanvasScale, projected.z);
                float countdownExtraLeftRefPx = showIconsForCountdown ? TimerBarView.SideLabelExtraLeftWithIconRefPx : TimerBarView.SideLabelExtraLeftRefPx;
                float countdownExtraLeftForCull = shiftByCountdown ? (countdownExtraLeftRefPx * scaleFactor) : 0f;
                // The cull tests the whole stack from its row count and scaled sizes, so a stack
                // that is only partly visible is still drawn.
                if (IsCompletelyOffScreen(screenPos, activeStatesBuffer.Count, stackDir, scaledWidth, scaledStepHeightForOffset, scaledSpacing, countdownExtraLeftForCull, ctx.CanvasScale, ctx.Camera)) continue;

                // visibility.Alpha carries the distance and occlusion fade into every view of this
                // player.
                RenderPlayerSlots(effectiveRemoteStyle, stackDir, screenPos, scaleFactor, scaledWidth, scaledStepHeightForOffset, scaledSpacing, visibility.Alpha, evalBuffer, countdownOptions, ctx.CanvasScale);
            }
        }

        /// <summary>
        /// Places one pooled view per entry of activeStatesBuffer, in buffer order, and looks up
        /// each state's snapshot in snapshots by the state's integer value.
        /// </summary>
        private void RenderPlayerSlots(TimerDisplayStyle style, StackDirection direction, Vector3 anchorScreenPos, float finalScale, float scaledWidth, float scaledStepHeight, float scaledSpacing, float alpha, TimerSnapshot[] snapshots, CountdownRenderOptions countdownOptions, float canvasScale)
        {
            Vector3 scaleVec = Vector3.one * finalScale;

            for (int i = 0; i < activeStatesBuffer.Count; i++)
            {
                var state = activeStatesBuffer[i];
                var viewObj = AcquireViewForStyle(style);
                // A null view, as when an invalid bar or countdown template makes its factory
                // return null, stops drawing the rest of this player's states.
                if (viewObj == null || viewObj.RectTransform == null) break;

                // Row offsets depend on both the index and the count; column offsets depend only
                // on the index.
                float offsetX = direction == StackDirection.Horizontal ? LayoutMath.ComputeWorldHorizontalOffsetX(i, activeStatesBuffer.Count, scaledWidth, scaledSpacing) : 0f;
                float offsetY = direction switch
                {
                    StackDirection.Downward => LayoutMath.ComputeWorldVerticalOffsetY(i, scaledStepHeight, scaledSpacing),
                    StackDirection.Upward => LayoutMath.ComputeWorldUpwardOffsetY(i, scaledStepHeight, scaledSpacing),
                    _ => 0f
                };

                // Offsets are scaled to screen pixels and written as a position with z set to 0,
                // so the projected depth does not reach the view.
                viewObj.RectTransform.position = new Vector3(anchorScreenPos.x + offsetX * canvasScale, anchorScreenPos.y + offsetY * canvasScale, 0f);
                // The centered anchors and pivot from ConfigureCenteredRect make the scale grow
                // around the computed point.
                viewObj.RectTransform.localScale = scaleVec;

                viewObj.SetAlphaMultiplier(alpha);

                viewObj.Apply(state, snapshots[(int)state], config.GetStateColor(state), countdownOptions);
                viewObj.SetVisible(true, instant: true);
            }
        }

        /// <summary>
        /// Clears and refills activeStatesBuffer. The order follows OrderedStates, not the snapshot
        /// index, and states disabled in config are skipped even when active.
        /// </summary>
        private void CollectActiveStates(TimerSnapshot[] snapshots)
        {
            activeStatesBuffer.Clear();
            for (int i = 0; i < EffectStateDefaults.OrderedStates.Length; i++)
            {
                var state = EffectStateDefaults.OrderedStates[i];
                if (config.IsStateEnabled(state) && snapshots[(int)state].IsActive)
                {
                    activeStatesBuffer.Add(state);
                }
            }
        }

        /// <summary>
        /// showText is the only option chosen by the caller; every other option comes straight from
        /// config.
        /// </summary>
        private CountdownRenderOptions BuildCountdownOptions(bool showText)
        {
            return new CountdownRenderOptions(
                showText,
                config.CountdownFormat,
                config.CountdownTextStyle,
                config.CountdownShowIcons,
                config.CountdownShowBackground,
                config.WheelScrimOpacity,
                config.BarCountdownPosition);
        }

        /// <summary>
        /// The search starts at the container's parent because GetComponentInParent includes the
        /// object it is called on and would otherwise return the container's own Canvas. Without a
        /// parent, the container's own Canvas is the one returned.
        /// </summary>
        private void ResolveRootCanvas()
        {
            if (container == null)
            {
                rootCanvas = null!;
                return;
            }

            Transform parent = container.parent;
            rootCanvas = parent != null
                ? parent.GetComponentInParent<Canvas>()
                : container.GetComponentInParent<Canvas>();
        }

        /// <summary>
        /// Picks the pool for the requested timer style: bar for Bar, the
        /// CountdownTimerView pool for Countdown, wheel pool for Wheel.
        /// Returns null if the required template isn't initialized.
        /// </summary>
        private IStateTimerView? AcquireViewForStyle(TimerDisplayStyle style)
        {
            if (style == TimerDisplayStyle.Bar)
            {
                return barPool.AcquireOrReuse(createBarDelegate);
            }
            if (style == TimerDisplayStyle.Countdown)
            {
                return countdownPool.AcquireOrReuse(createCountdownDelegate);
            }
            return wheelPool.AcquireOrReuse(createWheelDelegate);
        }

        private RadialWheelView? CreateWorldWheelView(int index)
        {
            // The wheel template is not rechecked here because UpdateAll returns before any
            // acquire when it is invalid; the pool index gives each clone a distinct name.
            RadialWheelView view = template.InstantiateWheel(container, $"EffectTimer_World_{index}");
            if (view != null)
            {
                ConfigureCenteredRect(view.RectTransform);
                view.SetCountdownTemplate(countdownTemplate);
            }

            return view;
        }

        private TimerBarView? CreateWorldBarView(int index)
        {
            // An invalid bar template yields null, which makes RenderPlayerSlots stop for that
            // player.
            if (barTemplate == null || !barTemplate.IsValid)
            {
                return null;
            }

            TimerBarView view = barTemplate.InstantiateBar(container, $"EffectTimer_WorldBar_{index}");
            if (view != null)
            {
                ConfigureCenteredRect(view.RectTransform);
                // New bars receive the current countdown template; later changes reach them
                // through SetCountdownTemplate.
                view.SetCountdownTemplate(countdownTemplate);
            }

            return view;
        }

        private CountdownTimerView? CreateWorldCountdownView(int index)
        {
            if (countdownTemplate == null || !countdownTemplate.IsValid)
            {
                return null;
            }

            CountdownTimerView view = countdownTemplate.InstantiateCountdown(container, $"EffectTimer_WorldCountdown_{index}");
            if (view != null)
            {
                ConfigureCenteredRect(view.RectTransform);
            }

            return view;
        }

        /// <summary>
        /// Centers the anchors and pivot so that setting the position puts the view's middle on the
        /// target point.
        /// </summary>
        private static void ConfigureCenteredRect(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
        }

        private void TrimUnusedAll()
        {
            // Called once per frame, after all players have been drawn.
            wheelPool.TrimUnused();
            barPool.TrimUnused();
            countdownPool.TrimUnused();
        }

        /// <summary>
        /// Rejects in order: missing or destroyed players; the viewed player, who is drawn by the
        /// overhead path; players whose movement is missing or not visible; players with no golfer
        /// or whose match is resolved; and players the local player cannot detect while smoke-bomb
        /// invisible. A null local player skips only the last check.
        /// </summary>
        private static bool ShouldConsiderRemotePlayer(PlayerInfo player, PlayerInfo? viewedPlayer, PlayerInfo localPlayer)
        {
            if (player == null || player.AsEntity == null || player.AsEntity.IsDestroyed)
            {
                return false;
            }

            // The viewed player is excluded even in frames where the overhead stack is not drawn.
            if (player == viewedPlayer)
            {
                return false;
            }

            if (player.Movement == null || !player.Movement.IsVisible)
            {
                return false;
            }

            if (player.AsGolfer == null || player.AsGolfer.IsMatchResolved)
            {
                return false;
            }

            if (localPlayer != null && !localPlayer.CanDetectSmokeBombInvisiblePlayer(player))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a point in the scene, and every offset is multiplied by the character scale so
        /// giant-form players get proportionally larger clearance.
        /// </summary>
        private Vector3 ComputeWorldAnchor(PlayerInfo player, Transform cameraTransform, WorldSpaceLayout layout)
        {
            float anchorScale = player.Movement != null ? player.Movement.GetEffectiveCharacterScale() : 1f;
            Vector3 playerPos = player.transform.position;
            UiSettings? uiSettings = GameManager.UiSettings;

            if (layout == WorldSpaceLayout.AboveHead)
            {
                // Uses the game's name tag offsets when UiSettings exist. Otherwise it lifts 1.85
                // units with no local offset; with that fallback, scale 2 and
                // OverheadVerticalOffset 0.3 put the anchor 3.7 + 0.6 = 4.3 units above the player
                // root.
                Vector3 worldOffset = uiSettings != null ? uiSettings.PlayerNameTagWorldOffset : new Vector3(0f, 1.85f, 0f);
                Vector3 localOffset = uiSettings != null ? uiSettings.PlayerNameTagLocalOffset : Vector3.zero;
                // User-configurable extra lift above the name tag; scaled with character size
                // so giant-form players keep the same visual clearance gap the config implies
                // for normal-size players.
                Vector3 extraUp = Vector3.up * (anchorScale * config.OverheadVerticalOffset);
                // For a player seated in a golf cart with a head bone, the head bone replaces the
                // root position and the local offset is dropped.
                if (player.ActiveGolfCartSeat.IsValid() && player.HeadBone != null)
                {
                    return player.HeadBone.position + (anchorScale * worldOffset) + extraUp;
                }

                // TransformVector rotates and scales the local offset by the player transform, so
                // the offset follows the character's facing.
                return playerPos + (anchorScale * worldOffset) + player.transform.TransformVector(anchorScale * localOffset) + extraUp;
            }

            Vector3 sideAnchor;
            if (player.ActiveGolfCartSeat.IsValid() && player.HeadBone != null)
            {
                // Seated: 0.25 units times the character scale below the head bone.
                sideAnchor = player.HeadBone.position - Vector3.up * (0.25f * anchorScale);
            }
            else
            {
                // Standing: 1.45 units times the character scale above the player root.
                sideAnchor = playerPos + Vector3.up * (1.45f * anchorScale);
            }

            // Shifted along the camera's right axis, so the stack sits to the player's screen
            // right whichever way the player faces; a negative WorldSideOffset moves it left.
            return sideAnchor + cameraTransform.right * (config.WorldSideOffset * anchorScale);
        }

        /// <summary>
        /// Builds the stack's bounding box in screen pixels from the anchor and tests it against
        /// the camera's pixel rect. It returns true only when the box lies entirely outside. Sizes
        /// arrive in reference pixels and are multiplied by canvasScale.
        /// </summary>
        private static bool IsCompletelyOffScreen(Vector3 screenPos, int count, StackDirection direction, float scaledWidth, float scaledHeight, float scaledSpacing, float extraLeftRefPx, float canvasScale, Camera cam)
        {
            // A point that fails the projection check with a 0.05 near limit is treated as off
            // screen.
            if (!LayoutMath.IsValidProjectedScreenPoint(screenPos.x, screenPos.y, screenPos.z, LayoutMath.MinProjectedDepth))
            {
                return true;
            }

            float localMinX, localMaxX, localMinY, localMaxY;
            float scaledWidthHalf = scaledWidth * 0.5f * canvasScale;
            float scaledHeightHalf = scaledHeight * 0.5f * canvasScale;
            float extraLeftPx = extraLeftRefPx * canvasScale;
            // Height added by the rows after the first, which is zero for a count of one or zero.
            float stackHeight = Mathf.Max(0, count - 1) * (scaledHeight + scaledSpacing) * canvasScale;

            if (direction == StackDirection.Horizontal)
            {
                // Half the row width. Example: 3 views 40 px wide with 4 px spacing at canvas
                // scale 1 give (120 + 8) / 2 = 64, so an anchor at x = -70 ends at -6 and is
                // culled.
                float totalWidth = (count * scaledWidth + Mathf.Max(0, count - 1) * scaledSpacing) * 0.5f * canvasScale;
                localMinX = screenPos.x - totalWidth - extraLeftPx;
                localMaxX = screenPos.x + totalWidth;
                localMinY = screenPos.y - scaledHeightHalf;
                localMaxY = screenPos.y + scaledHeightHalf;
            }
            else if (direction == StackDirection.Upward)
            {
                localMinX = screenPos.x - scaledWidthHalf - extraLeftPx;
                localMaxX = screenPos.x + scaledWidthHalf;
                localMinY = screenPos.y - scaledHeightHalf;
                // Upward stacks extend above the anchor by stackHeight; the downward case below
                // extends below it.
                localMaxY = screenPos.y + stackHeight + scaledHeightHalf;
            }
            else
            {
                localMinX = screenPos.x - scaledWidthHalf - extraLeftPx;
                localMaxX = screenPos.x + scaledWidthHalf;
                localMinY = screenPos.y - stackHeight - scaledHeightHalf;
                localMaxY = screenPos.y + scaledHeightHalf;
            }

            // A box lying wholly past any one screen edge is culled; a box that only touches the
            // edge is kept.
            return (localMaxX < 0) || (localMinX > cam.pixelWidth) ||
                   (localMaxY < 0) || (localMinY > cam.pixelHeight);
        }

        /// <summary>
        /// The direction in which one player's successive views are laid out from the anchor.
        /// </summary>
        private enum StackDirection
        {
            Horizontal,
            Upward,
            Downward
        }
    }
}
