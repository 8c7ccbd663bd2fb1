/*
 * User-selectable display options: timer style, placement on other players, countdown number
 * format, countdown text look and the position of bar labels.
 */
namespace EffectTimer.Core
{
    public enum TimerDisplayStyle
    {
        Wheel = 0,
        Bar = 1,
        Countdown = 2
    }

    public enum WorldSpaceLayout
    {
        AboveHead = 0,
        BesidePlayer = 1
    }

    public enum CountdownFormat
    {
        Adaptive = 0,
        Tenths = 1,
        WholeSeconds = 2
    }

    public enum CountdownTextStyle
    {
        Standard = 0,
        Neon = 1
    }

    public enum BarCountdownPosition
    {
        Side = 0,
        Tucked = 1
    }
}
