/*
 * Holds the fixed defaults for each effect state in one array and looks them up by state id. Each
 * entry carries a config key, a display name, a colour in two hex forms, and an icon codepoint
 * with its one-character glyph. Every getter casts the id to int and indexes Definitions directly,
 * so each entry must sit at the position equal to its Id's numeric value; OrderedStates lists the
 * states in that same order. An id outside the array gets white, a name from the enum's own
 * ToString, codepoint 0 or an empty glyph.
 */
namespace EffectTimer.Core;

/// <summary>
/// An immutable record of one state's defaults; the glyph is worked out from the codepoint once, in
/// the constructor.
/// </summary>
public readonly struct EffectStateDefinition
{
    public EffectStateId Id { get; }
    public string ConfigKey { get; }
    public string DisplayName { get; }
    public RgbaColor DefaultColor { get; }
    public string DefaultHex { get; }
    /// <summary>
    /// DefaultHex is #RRGGBB with no alpha, and DefaultCfgHex is RRGGBBAA with no leading #; e.g.
    /// "#9499A0" and "9499A0FF" describe the same colour.
    /// </summary>
    public string DefaultCfgHex { get; }
    public int IconCodepoint { get; }
    public string IconGlyph { get; }
    public string IconName { get; }

    public EffectStateDefinition(
        EffectStateId id,
        string configKey,
        string displayName,
        RgbaColor defaultColor,
        string defaultHex,
        string defaultCfgHex,
        int iconCodepoint,
        string iconName)
    {
        Id = id;
        ConfigKey = configKey;
        DisplayName = displayName;
        DefaultColor = defaultColor;
        DefaultHex = defaultHex;
        DefaultCfgHex = defaultCfgHex;
        IconCodepoint = iconCodepoint;
        // A cast to char keeps only the low 16 bits, so the glyph is the intended character only
        // for codepoints up to 0xFFFF; every codepoint in Definitions is within that range.
        IconGlyph = ((char)iconCodepoint).ToString();
        IconName = iconName;
    }
}

public static class EffectStateDefaults
{
    /// <summary>
    /// Equals the eleven entries in Definitions and OrderedStates. No code ties this constant to
    /// their lengths, so adding a state means updating all three.
    /// </summary>
    public const int StateCount = 11;

    /// <summary>
    /// Nine codepoints for eleven states: the three knockout immunity states share one icon, and
    /// each codepoint used in Definitions appears here exactly once.
    /// </summary>
    public static readonly uint[] UniqueIconCodepoints = new uint[]
    {
        0xE96E, // speed boost
        0xE9FC, // knocked out
        0xEA0C, // frozen
        0xEAA7, // chilled
        0xE9C3, // burning
        0xEA48, // jumbo burger giant form
        0xE935, // electromagnet shield
        0xEA96, // knockout immunity
        0xE9C1  // burn protection
    };

    /// <summary>
    /// Each colour is given both as bytes and as two hex strings, and different getters return each
    /// form, so all three must describe the same colour.
    /// </summary>
    public static readonly EffectStateDefinition[] Definitions = new EffectStateDefinition[]
    {
        new EffectStateDefinition(
            EffectStateId.SpeedBoost,
            "SpeedBoost",
            "Speed Boost",
            new RgbaColor(255, 255, 255, 255),
            "#FFFFFF",
            "FFFFFFFF",
            0xE96E,
            "coffee-mug"),
        new EffectStateDefinition(
            EffectStateId.KnockedOut,
            "KnockedOut",
            "Knocked Out",
            new RgbaColor(0x94, 0x99, 0xA0, 0xFF),
            "#9499A0",
            "9499A0FF",
            0xE9FC,
            "heavy-fall"),
        new EffectStateDefinition(
            EffectStateId.Frozen,
            "Frozen",
            "Frozen",
            new RgbaColor(0x4D, 0xD8, 0xFF, 0xFF),
            "#4DD8FF",
            "4DD8FFFF",
            0xEA0C,
            "ice-cube"),
        new EffectStateDefinition(
            EffectStateId.Chilled,
            "Chilled",
            "Chilled",
            new RgbaColor(0xA8, 0xE6, 0xFF, 0xFF),
            "#A8E6FF",
            "A8E6FFFF",
            0xEAA7,
            "snowflake"),
        new EffectStateDefinition(
            EffectStateId.Burning,
            "Burning",
            "Burning",
            new RgbaColor(0xFF, 0x5A, 0x1F, 0xFF),
            "#FF5A1F",
            "FF5A1FFF",
            0xE9C3,
            "fire"),
        new EffectStateDefinition(
            EffectStateId.JumboBurger,
            "JumboBurger",
            "Jumbo Burger Giant Form",
            new RgbaColor(0xA6, 0x6B, 0xFF, 0xFF),
            "#A66BFF",
            "A66BFFFF",
            0xEA48,
            "muscle-up"),
        new EffectStateDefinition(
            EffectStateId.ElectromagnetShield,
            "ElectromagnetShield",
            "Electromagnet Shield",
            new RgbaColor(0x3B, 0xF4, 0xC7, 0xFF),
            "#3BF4C7",
            "3BF4C7FF",
            0xE935,
            "bolt-shield"),
        new EffectStateDefinition(
            EffectStateId.KnockoutImmunityRecovery,
            "KnockoutImmunityRecovery",
            "Knockout Immunity (Recovery / Blue)",
            new RgbaColor(0x4D, 0xA6, 0xFF, 0xFF),
            "#4DA6FF",
            "4DA6FFFF",
            0xEA96,
            "shield"),
        new EffectStateDefinition(
            EffectStateId.KnockoutImmunityRepeat,
            "KnockoutImmunityRepeat",
            "Knockout Immunity (Repeat-KO / Orange)",
            new RgbaColor(0xFF, 0x8C, 0x24, 0xFF),
            "#FF8C24",
            "FF8C24FF",
            0xEA96,
            "shield"),
        new EffectStateDefinition(
            EffectStateId.KnockoutImmunityStart,
            "KnockoutImmunityStart",
            "Knockout Immunity (Start Protection / Purple)",
            new RgbaColor(0xB3, 0x66, 0xFF, 0xFF),
            "#B366FF",
            "B366FFFF",
            0xEA96,
            "shield"),
        new EffectStateDefinition(
            EffectStateId.BurnProtection,
            "BurnProtection",
            "Burn Recovery Protection",
            new RgbaColor(0xFF, 0xAA, 0x44, 0xFF),
            "#FFAA44",
            "FFAA44FF",
            0xE9C1,
            "fire-shield"),
    };

    public static readonly EffectStateId[] OrderedStates = new EffectStateId[]
    {
        EffectStateId.SpeedBoost,
        EffectStateId.KnockedOut,
        EffectStateId.Frozen,
        EffectStateId.Chilled,
        EffectStateId.Burning,
        EffectStateId.JumboBurger,
        EffectStateId.ElectromagnetShield,
        EffectStateId.KnockoutImmunityRecovery,
        EffectStateId.KnockoutImmunityRepeat,
        EffectStateId.KnockoutImmunityStart,
        EffectStateId.BurnProtection,
    };

    /// <summary>
    /// An out-of-range id falls back to opaque white, in the same form as the matching getter's
    /// normal result.
    /// </summary>
    public static string GetDefaultHex(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return "#FFFFFF";
        }

        return Definitions[index].DefaultHex;
    }

    public static string GetDefaultCfgHex(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return "FFFFFFFF";
        }

        return Definitions[index].DefaultCfgHex;
    }

    public static RgbaColor GetDefaultColor(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return new RgbaColor(255, 255, 255, 255);
        }

        return Definitions[index].DefaultColor;
    }

    /// <summary>
    /// For an unknown id, Enum.ToString gives the member name, or the number as text when no member
    /// has that value.
    /// </summary>
    public static string GetConfigKey(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return id.ToString();
        }

        return Definitions[index].ConfigKey;
    }

    public static string GetDisplayName(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return id.ToString();
        }

        return Definitions[index].DisplayName;
    }

    /// <summary>
    /// Unknown ids give 0 here, and GetIconGlyph gives an empty string for them rather than a
    /// character.
    /// </summary>
    public static int GetIconCodepoint(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return 0;
        }

        return Definitions[index].IconCodepoint;
    }

    public static string GetIconGlyph(EffectStateId id)
    {
        int index = (int)id;
        if (index < 0 || index >= Definitions.Length)
        {
            return string.Empty;
        }

        return Definitions[index].IconGlyph;
    }
}
