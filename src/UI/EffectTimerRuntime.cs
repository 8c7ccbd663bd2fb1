/*
 * Shows the add-on's timers by capturing the game's own timer UI as templates and feeding
 * per-frame effect snapshots to a HUD column presenter and a world-space presenter. Initialize
 * must run first: it builds the templates and presenters, subscribes to config and spectating
 * events, and joins the BUpdate loop. The speed boost wheel capture is required, because
 * presenters are initialized only after it succeeds. The bar and countdown templates are optional
 * and are retried every update while invalid. Each update evaluates the viewed player's tracker
 * into one shared snapshot array that both presenters read, and the runtime also decides when the
 * game's own speed boost and jumbo burger timers are suppressed.
 */
using System;
using BepInEx.Logging;
using EffectTimer.Config;
using EffectTimer.Core;
using EffectTimer.Tracking;
using EffectTimer.Game;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.UI;

public sealed class EffectTimerRuntime : MonoBehaviour, IPostPostLateBUpdateCallback, IAnyBUpdateCallback
{
    /// <summary>
    /// Set by Initialize and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    public static EffectTimerRuntime? Instance { get; private set; }

    private EffectTimerConfig? config;
    private EffectTrackerRegistry? registry;
    private ManualLogSource? logger;

    private RadialWheelTemplate? template;
    private TimerBarTemplate? barTemplate;
    private CountdownTemplate? countdownTemplate;
    private ProceduralUiSprites? proceduralSprites;
    private LocalEffectColumnPresenter? localPresenter;
    private WorldEffectPresenter? worldPresenter;
    /// <summary>
    /// One entry per EffectStateId, indexed by (int)state. It is reused every frame: the tracker's
    /// EvaluateAll fills it, then both presenters read it.
    /// </summary>
    private readonly TimerSnapshot[] viewedSnapshots = new TimerSnapshot[EffectStateDefaults.StateCount];

    private const double ErrorLogCooldownSeconds = 10.0;
    /// <summary>
    /// Starts at MinValue so the first exception is always logged.
    /// </summary>
    private double lastErrorLogTime = double.MinValue;

    /// <summary>
    /// Compared each update to detect a change of viewed player, for example when spectating
    /// switches target.
    /// </summary>
    private PlayerInfo? lastViewedPlayer;
    private bool isRegisteredWithBUpdate;
    /// <summary>
    /// Set when a wheel capture initializes the presenters, and cleared when the wheel template
    /// becomes invalid, so that teardown runs only once.
    /// </summary>
    private bool hasActivePresenters;

    /// <summary>
    /// Must run before any capture callback, since those use template, localPresenter and
    /// worldPresenter with null-forgiving operators. The capsule sprite can be null if its creation
    /// failed, and both templates receive it either way.
    /// </summary>
    public void Initialize(EffectTimerConfig timerConfig, EffectTrackerRegistry trackerRegistry, ManualLogSource logSource)
    {
        Instance = this;
        config = timerConfig;
        registry = trackerRegistry;
        logger = logSource;

        template = new RadialWheelTemplate(logger);
        barTemplate = new TimerBarTemplate(logger);
        countdownTemplate = new CountdownTemplate(logger);
        proceduralSprites = new ProceduralUiSprites(logger);

        var capsuleSprite = proceduralSprites.GetOrCreateCapsuleSprite();
        countdownTemplate.SetProceduralPillSprite(capsuleSprite);
        barTemplate.SetHighResCapsuleSprite(capsuleSprite);

        localPresenter = new LocalEffectColumnPresenter();
        worldPresenter = new WorldEffectPresenter();

        config.ConfigChanged += OnConfigChanged;
        PlayerSpectator.LocalPlayerSetSpectatingTarget += OnSpectatingTargetChanged;
        PlayerSpectator.LocalPlayerStoppedSpectating += OnStoppedSpectating;
        PlayerSpectator.LocalPlayerIsSpectatingChanged += OnSpectatingStateChanged;

        // Guarded by isRegisteredWithBUpdate, so the OnEnable call that follows does not register
        // twice.
        RegisterUpdateLoop();
    }

    private void OnEnable()
    {
        RegisterUpdateLoop();
    }

    private void OnDisable()
    {
        DeregisterUpdateLoop();
    }

    /// <summary>
    /// The PlayerSpectator events are static, so without these unsubscriptions they would keep
    /// invoking handlers on a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        DeregisterUpdateLoop();

        if (config is not null)
        {
            config.ConfigChanged -= OnConfigChanged;
        }
        PlayerSpectator.LocalPlayerSetSpectatingTarget -= OnSpectatingTargetChanged;
        PlayerSpectator.LocalPlayerStoppedSpectating -= OnStoppedSpectating;
        PlayerSpectator.LocalPlayerIsSpectatingChanged -= OnSpectatingStateChanged;

        localPresenter?.Dispose();
        worldPresenter?.Dispose();
        template?.Clear();
        barTemplate?.Clear();
        countdownTemplate?.Dispose();
        proceduralSprites?.Dispose();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// A null config means Initialize has not run, so returning then also guards the null-forgiving
    /// uses below. The presenters are disposed before the template is cleared because their views
    /// were instantiated from it. If Capture fails, they stay disposed and nothing shows until a
    /// later capture succeeds.
    /// </summary>
    public void OnTemplateCaptured(SpeedBoostWheelUi? source)
    {
        if (source == null || config is null)
        {
            return;
        }

        if (template!.SourceWheel == source && template.IsValid)
        {
            return;
        }

        localPresenter!.Dispose();
        worldPresenter!.Dispose();
        template.Clear();

        if (!template.Capture(source))
        {
            return;
        }

        localPresenter!.Initialize(template, barTemplate, countdownTemplate, config);
        worldPresenter!.Initialize(template, barTemplate, countdownTemplate, config);
        hasActivePresenters = true;
        // Presenters now exist, so the game's jumbo burger bars are re-evaluated against
        // ShouldSuppressVanillaJumboBurgerBar.
        RefreshVanillaJumboBurgerBars();
    }

    /// <summary>
    /// Skips a manager that is already captured and valid. After a successful capture, the
    /// countdown pill sprite is taken from the bar template, and SetBarTemplate makes each
    /// presenter rebuild its bar views from the new capture.
    /// </summary>
    public void OnTimerBarManagerCaptured(TimerBarUiManager? manager)
    {
        if (manager == null || barTemplate is null)
        {
            return;
        }

        if (barTemplate.SourceManager == manager && barTemplate.IsValid)
        {
            return;
        }

        if (!barTemplate.Capture(manager))
        {
            return;
        }

        countdownTemplate?.SetPillSpriteFromBarTemplate(barTemplate);

        localPresenter?.SetBarTemplate(barTemplate);
        worldPresenter?.SetBarTemplate(barTemplate);
    }

    /// <summary>
    /// Skips a manager that is already captured and valid. The bar pill sprite is applied only when
    /// a valid bar template exists. Otherwise the countdown keeps whatever sprite it had, such as
    /// the procedural capsule set in Initialize.
    /// </summary>
    public void OnNameTagManagerCaptured(NameTagManager? manager)
    {
        if (manager == null || countdownTemplate is null)
        {
            return;
        }

        if (countdownTemplate.SourceManager == manager && countdownTemplate.IsValid)
        {
            return;
        }

        if (!countdownTemplate.CaptureFromNameTagManager(manager))
        {
            return;
        }

        if (barTemplate?.IsValid == true)
        {
            countdownTemplate.SetPillSpriteFromBarTemplate(barTemplate);
        }

        localPresenter?.SetCountdownTemplate(countdownTemplate);
        worldPresenter?.SetCountdownTemplate(countdownTemplate);
    }

    /// <summary>
    /// True only when the add-on is enabled and it times SpeedBoost itself.
    /// </summary>
    public bool ShouldSuppressVanillaSpeedBoost()
    {
        return config?.Enabled == true && config.IsStateEnabled(EffectStateId.SpeedBoost);
    }

    /// <summary>
    /// The viewed player's bar is always hidden once the three settings allow it. Other players'
    /// bars are hidden only with world-space timers on and only if they are not the local player.
    /// For example, while the local player spectates remote player B, B's bar is hidden, and the
    /// local player's own bar stays visible.
    /// </summary>
    public bool ShouldSuppressVanillaJumboBurgerBar(PlayerInfo player)
    {
        if (config is null || player == null)
        {
            return false;
        }

        if (!config.Enabled || !config.IsStateEnabled(EffectStateId.JumboBurger) || !config.HideVanillaJumboBurgerBar)
        {
            return false;
        }

        PlayerInfo viewedPlayer = GameManager.GetViewedOrLocalPlayer();

        if (player == viewedPlayer)
        {
            return true;
        }

        return config.EnableWorldSpace && player != GameManager.LocalPlayerInfo;
    }

    /// <summary>
    /// Re-runs the game's jumbo burger timer enable update for the local player and for every
    /// non-null remote player. Each caller is a change to an input of
    /// ShouldSuppressVanillaJumboBurgerBar: config, spectating, the viewed player or presenter
    /// setup.
    /// </summary>
    public void RefreshVanillaJumboBurgerBars()
    {
        PlayerInfo? localPlayer = GameManager.LocalPlayerInfo;

        if (localPlayer != null)
        {
            GameReflection.InvokeUpdateJumboBurgerTimerUiEnabled(localPlayer);
        }

        var remotePlayers = GameManager.RemotePlayers;

        if (remotePlayers is not null)
        {
            for (int index = 0; index < remotePlayers.Count; index++)
            {
                if (remotePlayers[index] != null)
                {
                    GameReflection.InvokeUpdateJumboBurgerTimerUiEnabled(remotePlayers[index]);
                }
            }
        }
    }

    /// <summary>
    /// Any exception from an update is caught so the callback keeps running. Logging is limited to
    /// one entry per 10 seconds of unscaled time: an error at t=3 logs, one at t=8 is dropped, and
    /// one at t=13 logs.
    /// </summary>
    public void OnPostPostLateBUpdate()
    {
        try
        {
            UpdateInternal();
        }
        catch (Exception ex)
        {
            double currentTime = Time.unscaledTimeAsDouble;
            if (currentTime - lastErrorLogTime >= ErrorLogCooldownSeconds)
            {
                lastErrorLogTime = currentTime;
                logger?.LogError($"EffectTimer update error (suppressed for {ErrorLogCooldownSeconds:0}s): {ex}");
            }
        }
    }

    private void UpdateInternal()
    {
        if (config is null || registry is null)
        {
            return;
        }

        // Without a valid wheel template nothing can be positioned, so the views are torn down
        // once and every later update returns here.
        if (template is null || !template.IsValid)
        {
            if (hasActivePresenters)
            {
                localPresenter?.Dispose();
                worldPresenter?.Dispose();
                template?.Clear();
                hasActivePresenters = false;
            }

            return;
        }

        // Safely capture at any point after installation
        if (barTemplate is not null && !barTemplate.IsValid && SingletonBehaviour<TimerBarUiManager>.HasInstance)
        {
            OnTimerBarManagerCaptured(SingletonBehaviour<TimerBarUiManager>.Instance);
        }

        // Prefers the name tag manager. Only when none exists does it try the HUD fallback, which
        // repeats OnNameTagManagerCaptured's pill sprite and presenter updates inline.
        if (countdownTemplate is not null && !countdownTemplate.IsValid)
        {
            if (SingletonBehaviour<NameTagManager>.HasInstance)
            {
                OnNameTagManagerCaptured(SingletonBehaviour<NameTagManager>.Instance);
            }
            else if (countdownTemplate.TryCaptureFallbackFromHud())
            {
                if (barTemplate?.IsValid == true)
                {
                    countdownTemplate.SetPillSpriteFromBarTemplate(barTemplate);
                }

                localPresenter?.SetCountdownTemplate(countdownTemplate);
                worldPresenter?.SetCountdownTemplate(countdownTemplate);
            }
        }

        // Scaled game time drives the timers, while the error cooldown uses unscaled time.
        // Auxiliary signals are ticked before the hidden check, so tracking continues while the
        // HUD is hidden.
        double currentTime = Time.timeAsDouble;
        registry.TickAllAuxiliarySignals(currentTime);

        if (IsHudHidden())
        {
            // The local column hides instantly rather than fading, and the update stops before any
            // tracker is evaluated.
            localPresenter!.ForceHideAll(true);
            worldPresenter!.HideAll();
            return;
        }

        PlayerInfo viewedPlayer = GameManager.GetViewedOrLocalPlayer();

        if (viewedPlayer != lastViewedPlayer)
        {
            lastViewedPlayer = viewedPlayer;
            RefreshVanillaJumboBurgerBars();
        }

        // With the local overhead option on, the HUD column is hidden instantly and the flag is
        // passed to the world presenter instead.
        bool shouldShowLocal = config!.ShowLocalOverhead;

        if (viewedPlayer != null)
        {
            var tracker = registry.GetOrCreate(viewedPlayer);
            tracker?.EvaluateAll(currentTime, viewedSnapshots);

            if (shouldShowLocal)
            {
                localPresenter!.ForceHideAll(instant: true);
            }
            else
            {
                localPresenter!.UpdateView(viewedPlayer, tracker, viewedSnapshots);
            }
        }
        else
        {
            // With no player to view, the column fades out rather than vanishing.
            localPresenter!.ForceHideAll(instant: false);
        }

        // Null snapshots tell the world presenter that no viewed player was evaluated this frame.
        worldPresenter!.UpdateAll(viewedPlayer, viewedPlayer != null ? viewedSnapshots : null, shouldShowLocal, registry, currentTime);
    }

    /// <summary>
    /// The HUD counts as hidden when the game hides its steroids timer UI group, or when the
    /// visibility controller of the captured wheel reports hidden.
    /// </summary>
    private bool IsHudHidden()
    {
        if ((GameManager.HiddenUiGroups & GameUiGroup.SteroidsTimer) != 0)
        {
            return true;
        }

        if (
            template is not null
            && template.IsValid
            && GameReflection.IsUiVisibilityControllerHidden(template.SourceVisibilityController))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Disabling hides everything at once. Re-enabling needs no work here, because the next update
    /// shows the views again.
    /// </summary>
    private void OnConfigChanged()
    {
        if (!config!.Enabled)
        {
            localPresenter?.ForceHideAll(true);
            worldPresenter?.HideAll();
        }

        RefreshVanillaJumboBurgerBars();
    }

    /// <summary>
    /// Each of the three spectating events can change the viewed player, so each one re-evaluates
    /// the game's jumbo burger bars.
    /// </summary>
    private void OnSpectatingTargetChanged(bool spectatingBoost)
    {
        RefreshVanillaJumboBurgerBars();
    }

    private void OnStoppedSpectating()
    {
        RefreshVanillaJumboBurgerBars();
    }

    private void OnSpectatingStateChanged()
    {
        RefreshVanillaJumboBurgerBars();
    }

    /// <summary>
    /// The flag makes registration idempotent across Initialize and repeated OnEnable calls, and
    /// DeregisterUpdateLoop undoes it symmetrically.
    /// </summary>
    private void RegisterUpdateLoop()
    {
        if (!isRegisteredWithBUpdate)
        {
            BUpdate.RegisterCallback(this, BUpdateLoopType.AnyStage);
            isRegisteredWithBUpdate = true;
        }
    }

    private void DeregisterUpdateLoop()
    {
        if (isRegisteredWithBUpdate)
        {
            BUpdate.DeregisterCallback(this, BUpdateLoopType.AnyStage);
            isRegisteredWithBUpdate = false;
        }
    }
}
