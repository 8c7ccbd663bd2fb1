/*
 * Binds every EffectTimer setting to a BepInEx ConfigFile and exposes the current values as
 * read-only properties. The constructor creates each entry with its default and description, and
 * gives numeric settings an allowed range. Per-state toggle and colour entries are created in a
 * loop and stored in arrays indexed by the EffectStateId value. Properties read the entry's Value
 * on every access, so callers see the latest value from the file or the config UI. Once everything
 * is bound, the class re-raises the file's SettingChanged event as ConfigChanged, and Dispose
 * removes that listener.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using EffectTimer.Core;

namespace EffectTimer.Config
{
    /// <summary>BepInEx ConfigFile bindings, exposed defaults, clamps, and change events.</summary>
    public sealed class EffectTimerConfig : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can detach the handler from the same file the constructor subscribed to.
        /// </summary>
        private readonly ConfigFile configFile;

        /// <summary>
        /// Raised with no arguments for any setting change in the bound file, so handlers cannot
        /// tell which value changed and should re-read whatever they depend on.
        /// </summary>
        public event Action ConfigChanged;

        /// <summary>
        /// Section names, together with keys, identify each entry in the .cfg file. Renaming a
        /// section or key binds a fresh entry at its default, and the value the user saved under
        /// the old name is no longer read.
        /// </summary>
        private const string SectionGeneral = "1. General";
        private const string SectionLocal = "2. Local Player";
        private const string SectionOtherPlayers = "3. Other Players";
        private const string SectionCountdown = "4. Countdown & Overlays";
        private const string SectionStates = "5. States";
        private const string SectionColors = "6. Colors";

        private readonly ConfigEntry<bool> enabledEntry;
        private readonly ConfigEntry<bool> hideVanillaJumboBurgerBarEntry;

        // 2. Local Player
        private readonly ConfigEntry<TimerDisplayStyle> localTimerStyleEntry;
        private readonly ConfigEntry<bool> showLocalOverheadEntry;
        private readonly ConfigEntry<bool> showLocalCountdownOverlayEntry;
        private readonly ConfigEntry<float> localScaleEntry;
        private readonly ConfigEntry<float> localSpacingEntry;
        private readonly ConfigEntry<float> localOffsetXEntry;
        private readonly ConfigEntry<float> localOffsetYEntry;

        // 3. Other Players
        private readonly ConfigEntry<bool> enableWorldSpaceEntry;
        private readonly ConfigEntry<TimerDisplayStyle> worldTimerStyleEntry;
        private readonly ConfigEntry<bool> showWorldCountdownOverlayEntry;
        private readonly ConfigEntry<WorldSpaceLayout> worldSpaceLayoutEntry;
        private readonly ConfigEntry<float> worldScaleEntry;
        private readonly ConfigEntry<float> worldMinScaleEntry;
        private readonly ConfigEntry<float> worldSpacingEntry;
        private readonly ConfigEntry<float> overheadVerticalOffsetEntry;
        private readonly ConfigEntry<float> worldSideOffsetEntry;

        // 4. Countdown & Overlays
        private readonly ConfigEntry<CountdownFormat> countdownFormatEntry;
        private readonly ConfigEntry<CountdownTextStyle> countdownTextStyleEntry;
        private readonly ConfigEntry<bool> countdownShowIconsEntry;
        private readonly ConfigEntry<bool> countdownShowBackgroundEntry;
        private readonly ConfigEntry<float> wheelScrimOpacityEntry;
        private readonly ConfigEntry<BarCountdownPosition> barCountdownPositionEntry;

        /// <summary>
        /// Both arrays are sized for the eleven EffectStateId values 0 through 10 and are indexed
        /// by the enum value, not by loop position. A state id above 10 would fall into the
        /// out-of-range branches of IsStateEnabled and GetStateColor.
        /// </summary>
        private readonly ConfigEntry<bool>[] stateEnabledEntries = new ConfigEntry<bool>[EffectStateDefaults.StateCount];
        private readonly ConfigEntry<Color>[] stateColorEntries = new ConfigEntry<Color>[EffectStateDefaults.StateCount];

        /// <summary>
        /// Each property reads entry.Value at call time rather than caching it, so a changed
        /// setting takes effect on the next read without any refresh call.
        /// </summary>
        public bool Enabled => enabledEntry.Value;
        public bool HideVanillaJumboBurgerBar => hideVanillaJumboBurgerBarEntry.Value;
        public TimerDisplayStyle LocalTimerStyle => localTimerStyleEntry.Value;
        public bool ShowLocalOverhead => showLocalOverheadEntry.Value;
        public bool ShowLocalCountdownOverlay => showLocalCountdownOverlayEntry.Value;
        public float LocalScale => localScaleEntry.Value;
        public float LocalSpacing => localSpacingEntry.Value;
        public float LocalOffsetX => localOffsetXEntry.Value;
        public float LocalOffsetY => localOffsetYEntry.Value;

        public bool EnableWorldSpace => enableWorldSpaceEntry.Value;
        public TimerDisplayStyle WorldTimerStyle => worldTimerStyleEntry.Value;
        public bool ShowWorldCountdownOverlay => showWorldCountdownOverlayEntry.Value;
        public WorldSpaceLayout WorldSpaceLayout => worldSpaceLayoutEntry.Value;
        public float WorldScale => worldScaleEntry.Value;
        public float WorldMinScale => worldMinScaleEntry.Value;
        public float WorldSpacing => worldSpacingEntry.Value;
        public float OverheadVerticalOffset => overheadVerticalOffsetEntry.Value;
        public float WorldSideOffset => worldSideOffsetEntry.Value;

        public CountdownFormat CountdownFormat => countdownFormatEntry.Value;
        public CountdownTextStyle CountdownTextStyle => countdownTextStyleEntry.Value;
        public bool CountdownShowIcons => countdownShowIconsEntry.Value;
        public bool CountdownShowBackground => countdownShowBackgroundEntry.Value;
        public float WheelScrimOpacity => wheelScrimOpacityEntry.Value;
        public BarCountdownPosition BarCountdownPosition => barCountdownPositionEntry.Value;

        /// <summary>
        /// Bind returns an entry loaded with the value already saved in the file for that section
        /// and key, and uses the default given here only when none exists.
        /// </summary>
        public EffectTimerConfig(ConfigFile configFile)
        {
            this.configFile = configFile;

            // General
            enabledEntry = configFile.Bind(
                SectionGeneral,
                "Enabled",
                true,
                "Master toggle for EffectTimer. Disabling restores the vanilla Speed Boost wheel and Jumbo Burger bar.");
            hideVanillaJumboBurgerBarEntry = configFile.Bind(
                SectionGeneral,
                "HideVanillaJumboBurgerBar",
                true,
                "Hide the vanilla Jumbo Burger bar on players managed by EffectTimer to prevent duplicate timers.");

            // Local Player
            localTimerStyleEntry = configFile.Bind(
                SectionLocal,
                "DisplayStyle",
                TimerDisplayStyle.Countdown,
                "Visual style for your and the spectated player's timers (Countdown, Wheel, or Bar).");
            showLocalOverheadEntry = configFile.Bind(
                SectionLocal,
                "ShowOverhead",
                false,
                "Display your and the spectated player's timers above their head in world space instead of the fixed HUD column.");
            showLocalCountdownOverlayEntry = configFile.Bind(
                SectionLocal,
                "ShowCountdownOverlay",
                true,
                "Overlay countdown numbers (and icons, if enabled) onto Wheel or Bar timers for your/spectated player.");
            // AcceptableValueRange makes BepInEx clamp values that fall outside the range. For
            // example, a Scale of 5.0 typed into the file is read as 3.0, and 0.1 is read as 0.25.
            localScaleEntry = configFile.Bind(
                SectionLocal,
                "Scale",
                1.0f,
                new ConfigDescription("Scale multiplier for your and the spectated player's timers.",
                    new AcceptableValueRange<float>(0.25f, 3.0f)));
            localSpacingEntry = configFile.Bind(
                SectionLocal,
                "Spacing",
                8.0f,
                new ConfigDescription("Gap in reference pixels between active local/spectated timers.",
                    new AcceptableValueRange<float>(0f, 64.0f)));
            localOffsetXEntry = configFile.Bind(
                SectionLocal,
                "OffsetX",
                0.0f,
                new ConfigDescription("Horizontal pixel offset from the vanilla Speed Boost anchor (applies to the fixed HUD column when ShowOverhead is false).",
                    new AcceptableValueRange<float>(-500f, 500f)));
            localOffsetYEntry = configFile.Bind(
                SectionLocal,
                "OffsetY",
                0.0f,
                new ConfigDescription("Vertical pixel offset from the vanilla Speed Boost anchor (applies to the fixed HUD column when ShowOverhead is false).",
                    new AcceptableValueRange<float>(-500f, 500f)));

            // Other Players
            enableWorldSpaceEntry = configFile.Bind(
                SectionOtherPlayers,
                "Enabled",
                true,
                "Show individualized state timers on other players in world space.");
            // This reuses the DisplayStyle key from the Local Player section. The two are separate
            // entries because their sections differ, and the same holds for Enabled,
            // ShowCountdownOverlay, Scale and Spacing.
            worldTimerStyleEntry = configFile.Bind(
                SectionOtherPlayers,
                "DisplayStyle",
                TimerDisplayStyle.Countdown,
                "Visual style for other players' world-space timers (Countdown, Wheel, or Bar).");
            showWorldCountdownOverlayEntry = configFile.Bind(
                SectionOtherPlayers,
                "ShowCountdownOverlay",
                true,
                "Overlay countdown numbers (and icons, if enabled) onto other players' Wheel or Bar timers.");
            worldSpaceLayoutEntry = configFile.Bind(
                SectionOtherPlayers,
                "Layout",
                WorldSpaceLayout.AboveHead,
                "Placement of timers on other players (AboveHead floats cleanly above nametags; BesidePlayer stacks downward to the side).");
            worldScaleEntry = configFile.Bind(
                SectionOtherPlayers,
                "Scale",
                1.0f,
                new ConfigDescription("Maximum close-up scale multiplier for timers over other players (1.0 matches default local size).",
                    new AcceptableValueRange<float>(0.25f, 2.5f)));
            // Its 0.15 to 1.0 range is checked on its own, and this class does not compare it with
            // Scale.
            worldMinScaleEntry = configFile.Bind(
                SectionOtherPlayers,
                "MinScale",
                0.42f,
                new ConfigDescription("Minimum absolute scale at far distance (clamped to Scale) before scaling smoothly up toward Scale as you approach.",
                    new AcceptableValueRange<float>(0.15f, 1.0f)));
            worldSpacingEntry = configFile.Bind(
                SectionOtherPlayers,
                "Spacing",
                6.0f,
                new ConfigDescription("Gap in reference pixels between adjacent timers on another player.",
                    new AcceptableValueRange<float>(0f, 48.0f)));
            overheadVerticalOffsetEntry = configFile.Bind(
                SectionOtherPlayers,
                "OverheadVerticalOffset",
                0.0f,
                new ConfigDescription("Extra world-unit height offset above the automatic nametag clearance (applies to AboveHead and local ShowOverhead).",
                    new AcceptableValueRange<float>(-1f, 3f)));
            worldSideOffsetEntry = configFile.Bind(
                SectionOtherPlayers,
                "SideOffset",
                -0.65f,
                new ConfigDescription("World-unit horizontal side offset when Layout is BesidePlayer (negative = left, positive = right).",
                    new AcceptableValueRange<float>(-2f, 2f)));

            // Countdown & Overlays
            countdownFormatEntry = configFile.Bind(
                SectionCountdown,
                "Format",
                CountdownFormat.Adaptive,
                "Number format for countdown text: Adaptive (16..10 whole seconds, <10s tenths 9.9..0.1), Tenths (16.0..0.1), or WholeSeconds (16..1).");
            countdownTextStyleEntry = configFile.Bind(
                SectionCountdown,
                "TextStyle",
                CountdownTextStyle.Standard,
                "Visual style for countdown numbers: Standard (bold state-colored text with crisp black outline) or Neon (bright core with crisp black outline and glowing state-colored outer aura).");
            countdownShowIconsEntry = configFile.Bind(
                SectionCountdown,
                "ShowIcons",
                true,
                "Show status icons alongside countdown numbers in Countdown mode and on Wheel/Bar countdown overlays.");
            countdownShowBackgroundEntry = configFile.Bind(
                SectionCountdown,
                "ShowCountdownPill",
                true,
                "Show a dark rounded capsule behind standalone Countdown timers (true = dark pill, false = clean floating numbers).");
            // Clamped to 0 through 1, so a value of 1.7 in the file is read as 1.0.
            wheelScrimOpacityEntry = configFile.Bind(
                SectionCountdown,
                "WheelScrimOpacity",
                0.95f,
                new ConfigDescription("Opacity of the dark center scrim behind countdown overlays on Wheel timers (0.0 hides the scrim, 1.0 = solid black).",
                    new AcceptableValueRange<float>(0f, 1f)));
            barCountdownPositionEntry = configFile.Bind(
                SectionCountdown,
                "BarPosition",
                BarCountdownPosition.Side,
                "Placement of countdown numbers when overlay is enabled on Bar timers: Side (to the left of the bar) or Tucked (underneath the bar's right edge).");

            // Per-state toggles and colors
            for (var i = 0; i < EffectStateDefaults.OrderedStates.Length; i += 1)
            {
                // Each state gets two entries under the same key slug, one in States and one in
                // Colors. The shared key is allowed because the sections differ.
                var stateId = EffectStateDefaults.OrderedStates[i];
                var slug = EffectStateDefaults.GetConfigKey(stateId);
                var name = EffectStateDefaults.GetDisplayName(stateId);
                var defaultHex = EffectStateDefaults.GetDefaultCfgHex(stateId);
                var defaultColor = EffectStateDefaults.GetDefaultColor(stateId);
                // The default is converted into a UnityEngine.Color because the colour entry is
                // typed as Color. The hex string appears only in the description text.
                var defaultUnityColor = new Color(defaultColor.Rf, defaultColor.Gf, defaultColor.Bf, defaultColor.Af);

                // Stored at the enum value's index so IsStateEnabled and GetStateColor can look
                // entries up directly by id.
                stateEnabledEntries[(int)stateId] = configFile.Bind(
                    SectionStates,
                    slug,
                    true,
                    "Show a timer for " + name + ".");

                stateColorEntries[(int)stateId] = configFile.Bind(
                    SectionColors,
                    slug,
                    defaultUnityColor,
                    "Color (hex RRGGBBAA in .cfg or color picker in config UI) for " + name + ". Default: " + defaultHex);
            }

            // Subscribed only after every entry is bound, so a ConfigChanged handler reading the
            // properties never meets an unassigned entry. Until Dispose runs, the file keeps this
            // object reachable through the handler.
            this.configFile.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Returns false for any id outside 0..10, such as a cast integer like (EffectStateId)11,
        /// instead of indexing past the array. For ids in range, the user's toggle decides.
        /// </summary>
        public bool IsStateEnabled(EffectStateId id)
        {
            var index = (int)id;
            return index >= 0 && index < stateEnabledEntries.Length && stateEnabledEntries[index].Value;
        }

        /// <summary>
        /// Out-of-range ids fall back to white instead of throwing. In-range ids return the user's
        /// colour, which starts as the state's default from EffectStateDefaults.
        /// </summary>
        public Color GetStateColor(EffectStateId id)
        {
            var index = (int)id;
            if (index < 0 || index >= stateColorEntries.Length)
            {
                return Color.white;
            }

            return stateColorEntries[index].Value;
        }

        /// <summary>
        /// Only detaches the handler. The ConfigFile passed to the constructor is neither saved nor
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            configFile.SettingChanged -= OnSettingChanged;
        }

        /// <summary>
        /// Adapts BepInEx's event to a parameterless one by dropping the sender and args. When
        /// nothing is subscribed, the null-conditional call does nothing.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            ConfigChanged?.Invoke();
        }
    }
}
