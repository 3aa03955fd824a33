/*
 * Holds the scene's UI behaviours. Several fill in a missing sprite or placeholder text in Awake,
 * choosing it by the GameObject's own name or its parent's, and leave anything already set in the
 * editor alone. Others animate every frame from unscaled time, so they keep moving while timeScale
 * is zero. AviatorTimerController counts down locally, takes corrections through
 * SyncAuthoritativeSeconds and raises CountdownFinished once per countdown. PlaneAnimator moves a
 * RectTransform through hidden, launching, cruising and flying-away states, driven by
 * BeginFreshFlight, SynchronizeActiveFlight, Crash and ResetForCountdown.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArcButton : MonoBehaviour
{
    void Awake()
    {
        var image = GetComponent<Image>();
        string key = null;
        // The "bet_" prefix is tested first, so any object whose name starts with it gets "betbox"
        // regardless of the exact names below. The on and off cash-out buttons reuse the auto-bet
        // sprite keys.
        if (name.StartsWith("bet_")) key = "betbox";
        else if (name == "auto-bet-on-btn") key = "auto_bet_on_btn";
        else if (name == "auto-bet-off-btn") key = "auto_bet_off_btn";
        else if (name == "auto-cashout-on-btn") key = "auto_bet_on_btn";
        else if (name == "auto-cashout-off-btn") key = "auto_bet_off_btn";
        else if (name == "increment-button" || name == "decrement-button") key = "betbox";
        // A sprite assigned in the editor wins. Objects without an Image, or with a name that
        // matches nothing, are left untouched.
        if (image != null && image.sprite == null && key != null)
        {
            image.sprite = AviatorAssetLoader.Sprite(key);
            image.preserveAspect = true;
        }
    }
}

public class ArcCanvas : MonoBehaviour { }

public class ArcGuiWidget : MonoBehaviour
{
    void Awake()
    {
        var image = GetComponent<Image>();
        string key = null;
        switch (name)
        {
            case "background-large": key = "BetBg"; break;
            case "bet-amount-box":
            case "bet-amount-box_1": key = "bet_amount_box"; break;
            case "timer-circle-ui": key = "Timer-circle"; break;
            case "loader-fill": key = "loader"; break;
            case "timer-bg": key = "time_loader"; break;
        }
        // An Image is added only when the name matched a key, so unrelated objects gain no
        // component.
        if (image == null && key != null)
            image = gameObject.AddComponent<Image>();
        if (image != null && key != null && image.sprite == null)
        {
            image.sprite = AviatorAssetLoader.Sprite(key);
            image.preserveAspect = true;
            // If the lookup leaves the sprite null, the Image is disabled so it doesn't draw as a
            // plain rectangle.
            image.enabled = image.sprite != null;
        }
    }
}

public class ArcInputTextMeshPro : MonoBehaviour { }

public class ArcTextMeshPro : MonoBehaviour
{
    void Awake()
    {
        var text = GetComponent<TMP_Text>();
        if (text == null) return;
        // The font is loaded from Resources by path and applied only when the text has none.
        var font = Resources.Load<TMP_FontAsset>("Aviator/planetbe SDF");
        if (font != null && text.font == null) text.font = font;
        // Text already present is kept, so only empty labels receive a placeholder.
        if (!string.IsNullOrEmpty(text.text)) return;

        var parentName = transform.parent != null ? transform.parent.name : string.Empty;
        string value = null;
        // The checks run in order and the first match wins. History cells match by their own name
        // or their parent's. A "btn-label" under "cash-out-btn" reads "Cash Out", and under any
        // other parent it reads "Bet".
        if (name.StartsWith("history_") || parentName.StartsWith("history_")) value = "00.00x";
        else if (name == "timer-txt") value = "00";
        else if (name == "status-txt" || name == "status-lbl") value = "Minimum Bet is 10";
        else if (name == "multiplier-info-txt" || name == "crashed-multiplier-txt") value = "1.00x";
        else if (parentName == "score-box" || name == "score") value = "0.18";
        else if (parentName == "winner-box" || name == "winner") value = "0";
        else if (name == "user-txt") value = "You";
        else if (name == "btn-label") value = parentName == "cash-out-btn" ? "Cash Out" : "Bet";
        else if (name == "Amount Text (TMP)" || name == "bet-txt") value = "10";
        if (value != null) text.text = value;
    }
}

public class AviTopHistoryManager : MonoBehaviour
{
    [SerializeField] TMP_Text[] history;

    /// <summary>
    /// Fills the history labels left to right on screen so the newest values sit at the right end.
    /// </summary>
    public void SetHistory(string[] values)
    {
        // A null array is treated as empty, which simply clears every label.
        values = values ?? Array.Empty<string>();
        // When nothing is assigned, labels are collected from the children, including inactive
        // ones.
        if (history == null || history.Length == 0) history = GetComponentsInChildren<TMP_Text>(true);
        // Sorting reorders the field itself by world x position, with null entries first. Later
        // calls therefore start from the sorted order.
        Array.Sort(history, (left, right) =>
        {
            if (left == null) return right == null ? 0 : -1;
            if (right == null) return 1;
            return left.rectTransform.position.x.CompareTo(right.rectTransform.position.x);
        });

        foreach (var item in history) if (item != null) item.text = string.Empty;
        // Values are right-aligned. With 5 labels and values [a,b,c], count is 3, targetStart 2
        // and valueStart 0, so labels 2–4 show a, b, c and the first two stay blank. With 8
        // values, count is 5 and valueStart 3, so only the last five values are shown.
        var count = Math.Min(history.Length, values.Length);
        var targetStart = history.Length - count;
        var valueStart = values.Length - count;
        for (var i = 0; i < count; i++)
            if (history[targetStart + i] != null)
                history[targetStart + i].text = values[valueStart + i];
    }
}

public class AviatorButton : MonoBehaviour
{
    void Awake()
    {
        var image = GetComponent<Image>();
        if (image == null) return;
        string key = null;
        if (name == "place-bet-btn") key = "bet_btn";
        else if (name == "cash-out-btn") key = "cash_out_btn";
        if (key != null && image.sprite == null)
        {
            image.sprite = AviatorAssetLoader.Sprite(key);
            image.preserveAspect = true;
        }
    }
}

public class AviatorLoaderSlider : MonoBehaviour
{
    [SerializeField] float rotationSpeed = -240f;
    void Awake() { }
    /// <summary>
    /// Spins about the world Z axis at rotationSpeed degrees per second.
    /// </summary>
    void Update() { transform.Rotate(0, 0, rotationSpeed * Time.unscaledDeltaTime, Space.World); }
}

public class AviatorTimerController : MonoBehaviour
{
    [SerializeField] TMP_Text timerText;
    public event Action CountdownFinished;
    /// <summary>
    /// Starting as finished means no CountdownFinished can fire before the first SetSeconds.
    /// </summary>
    bool finished = true;
    float remaining;
    /// <summary>
    /// A negative value means no authoritative time has arrived yet, so the next sync is a hard
    /// set.
    /// </summary>
    float lastAuthoritativeSeconds = -1f;

    void Awake()
    {
        if (timerText == null)
        {
            var child = transform.Find("TimerText");
            if (child != null) timerText = child.GetComponent<TMP_Text>();
        }
        if (timerText == null) timerText = GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>
    /// A hard set. Negative input clamps to 0, and a zero start is marked finished so it raises no
    /// event.
    /// </summary>
    public void SetSeconds(float seconds)
    {
        remaining = Mathf.Max(0f, seconds);
        lastAuthoritativeSeconds = remaining;
        finished = remaining <= 0f;
        Refresh();
    }

    /// <summary>
    /// Keeps a locally interpolated countdown aligned with the server snapshot.
    /// A large difference triggers an immediate hard synchronization.
    /// </summary>
    public void SyncAuthoritativeSeconds(float seconds)
    {
        seconds = Mathf.Max(0f, seconds);
        // Small drift is tolerated. If remaining is 7.4 and the snapshot says 7.0 (difference
        // 0.4), the local countdown keeps running. A snapshot of 6.0 (difference 1.4) snaps to it.
        if (lastAuthoritativeSeconds < 0f || Mathf.Abs(seconds - remaining) > 1.25f)
        {
            SetSeconds(seconds);
            return;
        }
        lastAuthoritativeSeconds = seconds;
    }
    void Update()
    {
        // Once remaining reaches zero the event fires exactly once. Afterwards finished blocks
        // repeats until SetSeconds starts a positive countdown.
        if (remaining <= 0f)
        {
            if (!finished) { finished = true; CountdownFinished?.Invoke(); }
            return;
        }
        remaining -= Time.unscaledDeltaTime;
        Refresh();
    }
    /// <summary>
    /// Rounds up and pads to two digits, so 4.2 s shows "05" and 0.3 s shows "01". The clamp keeps
    /// the small negative overshoot from the last frame showing "00".
    /// </summary>
    void Refresh() { if (timerText != null) timerText.text = Mathf.CeilToInt(Mathf.Max(0f, remaining)).ToString("00"); }
}

public class EndlessPanningController : MonoBehaviour
{
    [SerializeField] float speed = 12f, width = 1264f;
    RectTransform rect; Vector2 start;
    void Awake() { rect = GetComponent<RectTransform>(); if (rect != null) start = rect.anchoredPosition; }
    void Update()
    {
        if (rect == null || width <= 0f) return;
        // The x offset sweeps from −width/2 to +width/2 around the start position, then jumps
        // back. With speed 12 and width 1264 one sweep takes about 105 s, and at 10 s the offset
        // is 120 − 632 = −512.
        var p = rect.anchoredPosition; p.x = start.x + Mathf.Repeat(Time.unscaledTime * speed, width) - width * 0.5f; rect.anchoredPosition = p;
    }
}

public sealed class PlaneAnimator : MonoBehaviour
{
    private enum PlaneState { Hidden, Launching, Cruising, FlyingAway }

    [Header("Plane Layout")]
    [SerializeField] private Vector2 planeSize = new Vector2(230f, 176f);
    [SerializeField] private Vector2 startPosition = new Vector2(-600f, -170f);
    [SerializeField] private Vector2 idlePosition = new Vector2(300f, 55f);

    [Header("Arrival")]
    [SerializeField, Min(0.05f)] private float launchDuration = 1.7f;
    [SerializeField] private float launchStartAngle = -7f;

    [Header("Idle Animation")]
    [SerializeField] private float idleBaseAngle;
    [SerializeField] private float horizontalAmplitude = 15f;
    [SerializeField] private float verticalAmplitude = 10f;
    [SerializeField] private float rotationAmplitude = 2.5f;
    [SerializeField, Min(0f)] private float horizontalSpeed = 0.85f;
    [SerializeField, Min(0f)] private float verticalSpeed = 1.65f;
    [SerializeField, Min(0f)] private float rotationSpeed = 1.3f;

    [Header("Fly Away")]
    [SerializeField, Min(0f)] private float minimumVisibleDuration = 0.65f;
    [SerializeField, Min(0.05f)] private float flyAwayDuration = 0.85f;
    [SerializeField] private Vector2 flyAwayEndPosition = new Vector2(1060f, 415f);
    [SerializeField] private float flyAwayEndAngle = 12f;
    [SerializeField, Range(0.1f, 2f)] private float flyAwayEndScale = 0.72f;

    private RectTransform rect;
    private Graphic graphic;
    private Vector2 cruisePosition;
    private Vector2 flyAwayStartPosition;
    private Quaternion flyAwayStartRotation;
    private Vector3 cruiseScale;
    private float clock;
    private float visibleTime;
    private float multiplier = 1f;
    private bool crashPending;
    private PlaneState state;

    /// <summary>
    /// True only while the plane is launching or cruising and actually visible. Flying away and
    /// hidden both count as not presenting.
    /// </summary>
    public bool IsPresentingFlight =>
        (state == PlaneState.Launching || state == PlaneState.Cruising)
        && gameObject.activeInHierarchy
        && (graphic == null || graphic.enabled);

    private void Awake()
    {
        rect = GetComponent<RectTransform>();
        graphic = GetComponent<Graphic>();
        if (rect != null)
        {
            // The scale found at Awake becomes the base scale that launches restore and fly-away
            // shrinks from.
            cruiseScale = rect.localScale;
            ApplyLiveLayoutValues();
        }
        SetVisible(false);
    }

    private void OnValidate()
    {
        if (rect == null) rect = GetComponent<RectTransform>();
        ApplyLiveLayoutValues();
    }

    private void ApplyCruiseScale()
    {
        if (rect != null) rect.localScale = cruiseScale;
    }

    private void Update()
    {
        if (rect == null) return;
        // Layout is re-applied every frame so inspector edits to size and idle position take
        // effect live, even while hidden.
        ApplyLiveLayoutValues();
        if (state == PlaneState.Hidden) return;

        var delta = Time.unscaledDeltaTime;
        clock += delta;
        visibleTime += delta;

        // A crash requested too early is held until the plane has been visible for
        // minimumVisibleDuration.
        if (crashPending && state != PlaneState.FlyingAway && visibleTime >= minimumVisibleDuration)
            BeginFlyAway();

        if (state == PlaneState.FlyingAway)
        {
            // Position eases in quadratically, accelerating away, while rotation and scale ease
            // out cubically. At raw 0.5 the plane has covered 25% of the path but 87.5% of its
            // turn and shrink.
            var raw = Mathf.Clamp01(clock / Mathf.Max(0.05f, flyAwayDuration));
            var eased = raw * raw;
            var rotationEased = 1f - Mathf.Pow(1f - raw, 3f);
            rect.anchoredPosition = Vector2.LerpUnclamped(flyAwayStartPosition, flyAwayEndPosition, eased);
            rect.localRotation = Quaternion.Slerp(flyAwayStartRotation, Quaternion.Euler(0f, 0f, flyAwayEndAngle), rotationEased);
            rect.localScale = Vector3.LerpUnclamped(cruiseScale, cruiseScale * flyAwayEndScale, rotationEased);
            // When the fly-away ends the plane is hidden and returned to its idle pose.
            if (raw >= 1f) ResetForCountdown();
            return;
        }

        if (state == PlaneState.Launching)
        {
            ApplyCruiseScale();
            var raw = Mathf.Clamp01(clock / Mathf.Max(0.05f, launchDuration));
            // Ease-out cubic, so the plane decelerates into the cruise position.
            var eased = 1f - Mathf.Pow(1f - raw, 3f);
            rect.anchoredPosition = Vector2.LerpUnclamped(startPosition, cruisePosition, eased);
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(launchStartAngle, 0f, eased));
            if (raw >= 1f)
            {
                state = PlaneState.Cruising;
                // The clock restarts so the cruise sway begins at phase zero right where the
                // launch ended.
                clock = 0f;
            }
            return;
        }

        // The fractional part of the multiplier shifts the sway phase. At 2.4 the offset is 0.4 ×
        // 0.35 = 0.14 s. Only whole-unit changes leave the phase unmoved.
        var t = clock + Mathf.Repeat(multiplier, 1f) * 0.35f;
        rect.anchoredPosition = cruisePosition + new Vector2(
            Mathf.Sin(t * horizontalSpeed) * horizontalAmplitude,
            Mathf.Sin(t * verticalSpeed) * verticalAmplitude);
        rect.localRotation = Quaternion.Euler(0f, 0f, idleBaseAngle + Mathf.Sin(t * rotationSpeed) * rotationAmplitude);
    }

    /// <summary>
    /// Starts a launch from startPosition, clearing timers and any pending crash. Component
    /// references are fetched if not yet cached.
    /// </summary>
    public void BeginFreshFlight()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (rect == null) rect = GetComponent<RectTransform>();
        if (graphic == null) graphic = GetComponent<Graphic>();
        if (rect == null) return;

        SetVisible(true);
        state = PlaneState.Launching;
        clock = 0f;
        visibleTime = 0f;
        crashPending = false;
        rect.anchoredPosition = startPosition;
        rect.localRotation = Quaternion.Euler(0f, 0f, launchStartAngle);
        ApplyCruiseScale();
    }

    /// <summary>
    /// Shows the plane in its cruise stage without replaying the launch animation.
    /// </summary>
    public void SynchronizeActiveFlight(float currentMultiplier)
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (rect == null) rect = GetComponent<RectTransform>();
        if (graphic == null) graphic = GetComponent<Graphic>();
        if (rect == null) return;

        // The multiplier is clamped to at least 1.
        multiplier = Mathf.Max(1f, currentMultiplier);
        SetVisible(true);
        state = PlaneState.Cruising;
        // The cruise phase is derived from the multiplier and wrapped to [0, 6). A multiplier of
        // 3.0 gives 4.6, and 4.0 gives 6.9, which wraps to 0.9. The position itself is set by the
        // next Update's cruise branch.
        clock = Mathf.Repeat((multiplier - 1f) * 2.3f, 6f);
        // Counting the plane as already visible long enough lets an immediate Crash fly away
        // without deferral.
        visibleTime = minimumVisibleDuration;
        crashPending = false;
        ApplyCruiseScale();
    }

    public void Crash()
    {
        // Ignored while hidden or already flying away, so repeated calls don't restart the exit.
        if (rect == null || state == PlaneState.Hidden || state == PlaneState.FlyingAway) return;
        if (visibleTime < minimumVisibleDuration)
        {
            crashPending = true;
            return;
        }
        BeginFlyAway();
    }

    private void BeginFlyAway()
    {
        if (rect == null || state == PlaneState.Hidden || state == PlaneState.FlyingAway) return;
        crashPending = false;
        // The exit starts from the current pose, so the plane leaves from wherever it is in the
        // sway or launch.
        flyAwayStartPosition = rect.anchoredPosition;
        flyAwayStartRotation = rect.localRotation;
        state = PlaneState.FlyingAway;
        clock = 0f;
        SetVisible(true);
    }

    public void ResetForCountdown()
    {
        state = PlaneState.Hidden;
        clock = 0f;
        visibleTime = 0f;
        crashPending = false;
        if (rect != null)
        {
            rect.anchoredPosition = cruisePosition;
            rect.localRotation = Quaternion.Euler(0f, 0f, idleBaseAngle);
            // Restores the base scale that fly-away shrank.
            rect.localScale = cruiseScale;
        }
        SetVisible(false);
    }

    public void SetFlying(bool value)
    {
        if (value) BeginFreshFlight();
        else ResetForCountdown();
    }
    public void SetFlightMode(bool advanced) { }
    /// <summary>
    /// Values below 1 are raised to 1.
    /// </summary>
    public void SetMultiplier(float value) => multiplier = Mathf.Max(1f, value);

    private void ApplyLiveLayoutValues()
    {
        if (rect == null) return;
        rect.sizeDelta = planeSize;
        // The cruise target always mirrors idlePosition. A hidden plane is parked there too.
        cruisePosition = idlePosition;
        if (state == PlaneState.Hidden)
        {
            rect.anchoredPosition = idlePosition;
            rect.localRotation = Quaternion.Euler(0f, 0f, idleBaseAngle);
        }
    }

    private void SetVisible(bool visible)
    {
        if (visible)
        {
            // Showing activates any inactive ancestors so the plane is active in the hierarchy.
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                if (!parent.gameObject.activeSelf) parent.gameObject.SetActive(true);
            }
            if (!gameObject.activeSelf) gameObject.SetActive(true);
        }
        // Hiding only disables the Graphic and leaves the object active, so Update keeps running.
        if (graphic != null) graphic.enabled = visible;
    }
}

public class ProgressiveIncrementCurve : MonoBehaviour { }

public class UIGlowPingPong : MonoBehaviour
{
    [SerializeField] float speed = 1.5f, minimumAlpha = 0.35f, maximumAlpha = 1f;
    Graphic graphic;
    void Awake() { graphic = GetComponent<Graphic>(); }
    /// <summary>
    /// (sin + 1) / 2 maps the wave to 0–1, so alpha swings between the minimum and maximum. At
    /// speed 1.5 one cycle takes 2π / 1.5 ≈ 4.2 s.
    /// </summary>
    void Update() { if (graphic == null) return; var c = graphic.color; c.a = Mathf.Lerp(minimumAlpha, maximumAlpha, (Mathf.Sin(Time.unscaledTime * speed) + 1f) * 0.5f); graphic.color = c; }
}

public class UIToaster : MonoBehaviour { }

public class UIVisibilityPingPong : MonoBehaviour
{
    [SerializeField] float speed = 1.5f, minimumAlpha = .2f, maximumAlpha = 1f;
    CanvasGroup group;
    /// <summary>
    /// A CanvasGroup is added when missing, so the fade applies to the whole object and its
    /// children.
    /// </summary>
    void Awake() { group = GetComponent<CanvasGroup>(); if (group == null) group = gameObject.AddComponent<CanvasGroup>(); }
    void Update() { if (group == null) return; group.alpha = Mathf.Lerp(minimumAlpha, maximumAlpha, (Mathf.Sin(Time.unscaledTime * speed) + 1) * .5f); }
}

public class UiToasterManager : MonoBehaviour { }
public class UserInfoManager : MonoBehaviour { }
public class UserInfoRow : MonoBehaviour { }
