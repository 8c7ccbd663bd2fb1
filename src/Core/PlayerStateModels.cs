/*
 * Numeric ids for timed player states and for speed boost sources. The state values index the
 * config arrays, so they must stay 0 through 10 with no gaps.
 */
namespace EffectTimer.Core
{
    public enum EffectStateId
    {
        SpeedBoost = 0,
        KnockedOut = 1,
        Frozen = 2,
        Chilled = 3,
        Burning = 4,
        JumboBurger = 5,
        ElectromagnetShield = 6,
        KnockoutImmunityRecovery = 7,
        KnockoutImmunityRepeat = 8,
        KnockoutImmunityStart = 9,
        BurnProtection = 10
    }

    public enum SpeedBoostSource
    {
        Coffee = 0,
        PerfectTeeOff = 1,
        KnockoutBoost = 2
    }
}
