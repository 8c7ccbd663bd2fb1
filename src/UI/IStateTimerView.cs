/*
 * Contract for a timer view: a RectTransform for placement, Apply to draw a state, visibility and
 * alpha controls, and a reset before reuse.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EffectTimer.Core;

namespace EffectTimer.UI
{
    public interface IStateTimerView
    {
        RectTransform RectTransform { get; }

        void Apply(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown);

        void SetVisible(bool visible, bool instant);

        void SetAlphaMultiplier(float alpha);

        void ResetForPool();
    }
}
