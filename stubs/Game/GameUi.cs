/*
 * Stand-ins for the game's UI: SingletonBehaviour, HudManager, the speed-boost wheel with its
 * visibility controller, the timer bars and their manager, the name tags and their manager, plus
 * CameraModuleController and BMath. Each builds the plain hierarchy that the scene or prefab would
 * hold (the children and private fields the plug-in reads by name) and does the game's own per-frame
 * part: the wheel shows and fills for the viewed player's speed boost, the manager hands out
 * giant-form bars.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    private static T instance;

    public static bool HasInstance => instance != null;

    public static T Instance => instance;

    protected virtual void Awake()
    {
        instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public sealed class HudManager : SingletonBehaviour<HudManager>
{
}

public sealed class Shake : MonoBehaviour
{
}

/// <summary>
/// Fades a UI element through the CanvasGroup on its object; here the alpha is applied at once.
/// </summary>
public sealed class UiVisibilityController : MonoBehaviour
{
    private bool isHidden;

    public float DesiredAlpha { get; private set; } = 1f;

    public void SetDesiredAlpha(float alpha)
    {
        DesiredAlpha = alpha;
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = isHidden ? 0f : alpha;
        }
    }
}

public sealed class SpeedBoostWheelUi : MonoBehaviour, IPostPostLateBUpdateCallback, IAnyBUpdateCallback
{
    private Image background;
    private Image staminaWheel;
    private UiVisibilityController visibilityController;
    private bool isVisible;
    private Coroutine visibilityCoroutine;

    /// <summary>
    /// Builds the ring as the HUD scene holds it: a background and a radial stamina fill under a
    /// faded root. A copy keeps the references it was copied with.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (staminaWheel != null)
        {
            return;
        }

        gameObject.AddComponent<CanvasGroup>();
        visibilityController = gameObject.AddComponent<UiVisibilityController>();
        background = CreateImage("Background", new Color(0f, 0f, 0f, 0.6f), Image.Type.Simple);
        staminaWheel = CreateImage("StaminaWheel", Color.white, Image.Type.Filled);
        visibilityController.SetDesiredAlpha(0f);
    }

    private void OnEnable()
    {
        BUpdate.RegisterCallback(this, BUpdateLoopType.AnyStage);
    }

    private void OnDisable()
    {
        BUpdate.DeregisterCallback(this, BUpdateLoopType.AnyStage);
    }

    /// <summary>
    /// Shows the ring while the viewed player has a speed boost and fills it with the remaining
    /// share of the maximum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        PlayerInfo player = GameManager.GetViewedOrLocalPlayer();
        bool boosted = player != null && player.Movement != null && player.Movement.StatusEffects.HasEffect(StatusEffect.SpeedBoost);
        if (boosted)
        {
            staminaWheel.fillAmount = player.Movement.SpeedBoostRemainingTime / GameManager.PlayerMovementSettings.MaxSpeedBoostDuration;
        }

        if (boosted != isVisible)
        {
            isVisible = boosted;
            visibilityController.SetDesiredAlpha(boosted ? 1f : 0f);
        }
    }

    private Image CreateImage(string childName, Color color, Image.Type type)
    {
        var child = new GameObject(childName, typeof(RectTransform));
        var rect = (RectTransform)child.transform;
        rect.SetParent(transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        Image image = child.AddComponent<Image>();
        image.color = color;
        image.type = type;
        return image;
    }
}

public sealed class TimerBarUi : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    private Image frontFillMask;
    private Image backFillMask;
    private Image frontFillOuter;
    private Image frontFillInner;
    private Shake hitFlashShaker;

    public void SetNormalizedValue(float value)
    {
        frontFillMask.fillAmount = value;
        backFillMask.fillAmount = value;
    }

    /// <summary>
    /// The bar prefab as the game ships it: an inactive root with a Pivot capsule holding the back
    /// fill and the masked front fill.
    /// </summary>
    internal static TimerBarUi CreatePrefab()
    {
        var root = new GameObject("TimerBarUi", typeof(RectTransform));
        root.SetActive(false);
        ((RectTransform)root.transform).sizeDelta = new Vector2(150f, 18f);
        var bar = root.AddComponent<TimerBarUi>();
        bar.canvasGroup = root.AddComponent<CanvasGroup>();

        Sprite capsule = Sprite.CreateNamed("UI_Gen_Circle_32_Sliced");
        Image pivot = CreateImage(root.transform, "Pivot", capsule, Image.Type.Sliced, new Color(0.1f, 0.1f, 0.1f, 0.8f));
        ((RectTransform)pivot.transform).sizeDelta = new Vector2(150f, 18f);
        bar.hitFlashShaker = pivot.gameObject.AddComponent<Shake>();
        bar.backFillMask = CreateImage(pivot.transform, "BackFillMask", capsule, Image.Type.Filled, Color.white);
        bar.frontFillMask = CreateImage(pivot.transform, "FrontFillMask", capsule, Image.Type.Filled, Color.white);
        bar.frontFillOuter = CreateImage(bar.frontFillMask.transform, "FrontFillOuter", capsule, Image.Type.Sliced, Color.white);
        bar.frontFillInner = CreateImage(bar.frontFillMask.transform, "FrontFillInner", capsule, Image.Type.Sliced, new Color(0.65f, 0.42f, 1f, 1f));
        return bar;
    }

    private static Image CreateImage(Transform parent, string childName, Sprite sprite, Image.Type type, Color color)
    {
        var child = new GameObject(childName, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        Image image = child.AddComponent<Image>();
        image.sprite = sprite;
        image.type = type;
        image.color = color;
        return image;
    }
}

public sealed class TimerBarUiManager : SingletonBehaviour<TimerBarUiManager>
{
    private TimerBarUi timerPrefab;

    public static TimerBarUiSettings JumboBurgerGiantFormTimerSettings { get; set; } = new TimerBarUiSettings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        if (timerPrefab == null)
        {
            timerPrefab = TimerBarUi.CreatePrefab();
        }
    }

    public static TimerBarUi GetTimer()
    {
        GameObject timer = Instantiate(Instance.timerPrefab.gameObject, Instance.transform, false);
        timer.SetActive(true);
        return timer.GetComponent<TimerBarUi>();
    }

    public static void ReturnTimer(TimerBarUi timer)
    {
        if (timer != null)
        {
            Destroy(timer.gameObject);
        }
    }
}

public sealed class NameTagUi : MonoBehaviour
{
    private TextMeshProUGUI tag;

    internal static NameTagUi CreatePrefab()
    {
        var root = new GameObject("NameTagUi", typeof(RectTransform));
        root.SetActive(false);
        var nameTag = root.AddComponent<NameTagUi>();
        var text = new GameObject("Tag", typeof(RectTransform));
        text.transform.SetParent(root.transform, false);
        nameTag.tag = text.AddComponent<TextMeshProUGUI>();
        nameTag.tag.fontSize = 28f;
        return nameTag;
    }
}

public sealed class NameTagManager : SingletonBehaviour<NameTagManager>
{
    private NameTagUi nameTagPrefab;

    public static NameTagUiSettings PlayerNameTagSettings { get; set; } = new NameTagUiSettings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        if (nameTagPrefab == null)
        {
            nameTagPrefab = NameTagUi.CreatePrefab();
        }
    }
}

public static class CameraModuleController
{
    public static Vector3 WorldToScreenPoint(Vector3 worldPosition) => GameManager.Camera.WorldToScreenPoint(worldPosition);
}

public static class BMath
{
    public static float Lerp(float from, float to, float t) => from + (to - from) * t;

    public static float EaseInOut(float t) => t * t * (3f - 2f * t);
}
