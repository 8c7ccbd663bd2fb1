/*
 * Provides shared fade and visibility logic for timer views. The shown alpha is always fadeAlpha
 * times alphaMultiplier and reaches subclasses through ApplyAlpha. SetVisible either snaps to the
 * target or starts a 0.15 second eased fade that Update advances frame by frame. The component is
 * enabled only while a fade runs, so Update costs nothing otherwise. Subclasses must call
 * InitializeBase before use, and OnHidden runs whenever the view reaches fully hidden.
 */
using EffectTimer.Core;
using UnityEngine;

namespace EffectTimer.UI;

public abstract class StateTimerViewBase : MonoBehaviour, IStateTimerView
{
    protected const float FadeDurationSeconds = 0.15f;

    private RectTransform rectTransform;
    private bool isVisible;
    private float fadeAlpha;
    private float alphaMultiplier = 1f;
    private bool isFading;
    private float fadeStartAlpha;
    private float fadeTargetAlpha;
    private float fadeElapsed;

    public abstract void Apply(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown);

    public RectTransform RectTransform => this.rectTransform;

    protected abstract void ApplyAlpha(float combinedAlpha);

    /// <summary>
    /// Leaves the view hidden at alpha 0, with no fade running.
    /// </summary>
    protected void InitializeBase()
    {
        this.rectTransform = transform as RectTransform;
        this.isVisible = false;
        this.fadeAlpha = 0f;
        this.alphaMultiplier = 1f;
        this.isFading = false;
        this.enabled = false;
        ApplyAlpha(0f);
    }

    public void SetVisible(bool visible, bool instant)
    {
        if (instant)
        {
            this.isFading = false;
            this.enabled = false;
            this.isVisible = visible;
            this.fadeAlpha = visible ? 1f : 0f;
            if (!visible)
            {
                OnHidden();
            }

            ApplyAlpha(this.fadeAlpha * this.alphaMultiplier);
            return;
        }

        // Repeating the current target does nothing, so an ongoing fade toward that target carries
        // on undisturbed.
        if (visible == this.isVisible)
        {
            return;
        }

        this.isVisible = visible;
        // Update doesn't run while the GameObject is inactive in the hierarchy, so a fade
        // could never finish; snap straight to the target alpha instead.
        if (!this.gameObject.activeInHierarchy)
        {
            this.isFading = false;
            this.enabled = false;
            this.fadeAlpha = visible ? 1f : 0f;
            if (!visible)
            {
                OnHidden();
            }

            ApplyAlpha(this.fadeAlpha * this.alphaMultiplier);
            return;
        }

        // The fade starts from the current alpha, so reversing mid-fade causes no jump, though it
        // still takes the full 0.15 s. For example, hiding at alpha 0.4 eases from 0.4 to 0 over
        // 0.15 s.
        this.fadeStartAlpha = this.fadeAlpha;
        this.fadeTargetAlpha = visible ? 1f : 0f;
        this.fadeElapsed = 0f;
        this.isFading = true;
        this.enabled = true;
    }

    /// <summary>
    /// Persistent 0..1 ceiling on the final alpha. Composes with the transient SetVisible fade:
    /// actual alpha = fadeAlpha * alphaMultiplier. Does NOT touch isVisible or the fade.
    /// </summary>
    public void SetAlphaMultiplier(float alpha)
    {
        float clamped = Mathf.Clamp01(alpha);
        if (Mathf.Abs(clamped - this.alphaMultiplier) <= 0.001f)
        {
            return;
        }

        this.alphaMultiplier = clamped;
        ApplyAlpha(this.fadeAlpha * this.alphaMultiplier);
    }

    /// <summary>
    /// Returns the view to its initial hidden state, lets the subclass clear its caches first, and
    /// then deactivates the GameObject.
    /// </summary>
    public void ResetForPool()
    {
        this.isFading = false;
        this.enabled = false;
        this.isVisible = false;
        this.fadeAlpha = 0f;
        this.alphaMultiplier = 1f;
        OnResetForPool();
        OnHidden();
        ApplyAlpha(0f);
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!this.isFading)
        {
            // Update() only exists to drive the SetVisible fade. Once a fade completes the
            // component is disabled so Update stops being invoked; SetVisible re-enables it
            // when a new fade begins.
            this.enabled = false;
            return;
        }
        this.fadeElapsed += Time.deltaTime;
        // On completion the exact target is stored, so easing leaves no residue. OnHidden fires
        // only for a fade to zero.
        if (this.fadeElapsed >= FadeDurationSeconds)
        {
            this.fadeAlpha = this.fadeTargetAlpha;
            this.isFading = false;
            this.enabled = false;
            if (this.fadeTargetAlpha <= 0.001f)
            {
                OnHidden();
            }

            ApplyAlpha(this.fadeAlpha * this.alphaMultiplier);
            return;
        }

        // Progress is elapsed time over duration; for example, 0.075 s in gives t = 0.5, which is
        // eased before interpolating from the start alpha to the target.
        float t = Mathf.Clamp01(this.fadeElapsed / FadeDurationSeconds);
        this.fadeAlpha = BMath.Lerp(this.fadeStartAlpha, this.fadeTargetAlpha, BMath.EaseInOut(t));
        ApplyAlpha(this.fadeAlpha * this.alphaMultiplier);
    }

    protected virtual void OnHidden()
    {
    }

    protected virtual void OnResetForPool()
    {
    }
}
