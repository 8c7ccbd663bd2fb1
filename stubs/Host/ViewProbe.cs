/*
 * Part of the stand-in host run: reads back the plug-in's timer views as a person would see them.
 * Harmony notes which player's timers were evaluated last and which state each view was last
 * drawn with; VisibleViews then lists every view that is active with a visible alpha, with its
 * style, fill, countdown text and icon, in the HUD column or above a player.
 */
using System.Collections.Generic;
using System.Linq;
using EffectTimer.Core;
using EffectTimer.Tracking;
using EffectTimer.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.Host
{
    public static class ViewProbe
    {
        private const string WorldContainerName = "EffectTimer_WorldSpaceContainer";

        private static readonly Dictionary<MonoBehaviour, (PlayerInfo Player, EffectStateId State)> Drawn = new Dictionary<MonoBehaviour, (PlayerInfo, EffectStateId)>();
        private static Harmony harmony;
        private static PlayerInfo lastEvaluated;

        public sealed class TimerViewInfo
        {
            public MonoBehaviour View { get; set; }
            public bool InHud { get; set; }
            public PlayerInfo Player { get; set; }
            public EffectStateId State { get; set; }
            public TimerDisplayStyle Style { get; set; }
            public float? Fill { get; set; }
            public string Text { get; set; }
            public string Icon { get; set; }
            public Vector2 Position { get; set; }
        }

        internal static void Install()
        {
            if (harmony != null)
            {
                return;
            }

            harmony = new Harmony("effecttimer.host.viewprobe");
            harmony.Patch(AccessTools.Method(typeof(PlayerEffectTracker), nameof(PlayerEffectTracker.EvaluateAll)), prefix: new HarmonyMethod(typeof(ViewProbe), nameof(EvaluatePrefix)));
            foreach (System.Type view in new[] { typeof(RadialWheelView), typeof(TimerBarView), typeof(CountdownTimerView) })
            {
                harmony.Patch(AccessTools.Method(view, "Apply"), postfix: new HarmonyMethod(typeof(ViewProbe), nameof(ApplyPostfix)));
            }
        }

        internal static void Clear() => Drawn.Clear();

        public static IReadOnlyList<TimerViewInfo> VisibleViews()
        {
            var views = new List<TimerViewInfo>();
            foreach (KeyValuePair<MonoBehaviour, (PlayerInfo Player, EffectStateId State)> entry in Drawn)
            {
                MonoBehaviour view = entry.Key;
                CanvasGroup group = view ? view.GetComponent<CanvasGroup>() : null;
                if (!view || !view.gameObject.activeInHierarchy || group == null || group.alpha <= 0.001f)
                {
                    continue;
                }

                var rect = (RectTransform)view.transform;
                bool inHud = view.transform.parent == null || view.transform.parent.name != WorldContainerName;
                views.Add(new TimerViewInfo
                {
                    View = view,
                    InHud = inHud,
                    Player = entry.Value.Player,
                    State = entry.Value.State,
                    Style = view is TimerBarView ? TimerDisplayStyle.Bar : (view is CountdownTimerView ? TimerDisplayStyle.Countdown : TimerDisplayStyle.Wheel),
                    Fill = FindFill(view),
                    Text = FindText(view, "Number"),
                    Icon = FindText(view, "Icon"),
                    Position = inHud ? rect.anchoredPosition : (Vector2)rect.position
                });
            }

            // The HUD column reads top to bottom, and each player's row left to right.
            return views.OrderBy(v => v.InHud ? 0 : 1).ThenBy(v => v.Player?.name).ThenByDescending(v => v.InHud ? v.Position.y : -v.Position.x).ToList();
        }

        private static void EvaluatePrefix(PlayerEffectTracker __instance)
        {
            lastEvaluated = __instance.Player;
        }

        private static void ApplyPostfix(MonoBehaviour __instance, EffectStateId stateId)
        {
            Drawn[__instance] = (lastEvaluated, stateId);
        }

        private static float? FindFill(MonoBehaviour view)
        {
            Transform fill = view.transform.Find("StaminaWheel") ?? view.transform.Find("Pivot/FrontFillMask");
            return fill != null ? fill.GetComponent<Image>().fillAmount : (float?)null;
        }

        /// <summary>
        /// The Main text of the label's Number or Icon region, or empty when that region is hidden.
        /// </summary>
        private static string FindText(MonoBehaviour view, string region)
        {
            foreach (TextMeshProUGUI text in view.GetComponentsInChildren<TextMeshProUGUI>())
            {
                if (text.name == "Main" && text.transform.parent.name == region)
                {
                    return text.text;
                }
            }

            return string.Empty;
        }
    }
}
