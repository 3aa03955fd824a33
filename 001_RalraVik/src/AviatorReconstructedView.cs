/*
 * Drives the Unity UI for a crash-style betting round: it switches between countdown and flight
 * views, formats multiplier, balance and bet texts, and shows a timed cash-out popup inside the
 * status panel. Awake first adds a dimming shade and a hidden "FLEW AWAY!" label, then records the
 * authored layout of the multiplier text and status panel before hiding the round groups, and
 * later calls restore those records. ShowCountdown and ShowFlight undo the styling that
 * ShowRoundOver applies. While the popup coroutine owns the status panel, SetStatus writes only a
 * pending value, and the popup shows that value when it closes. One shared, non-negative stake is
 * mirrored to every bet label, while per-panel echoes change only that panel's labels.
 */
using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class AviatorReconstructedView : MonoBehaviour
{
    /// <summary>
    /// The text the status line returns to after countdowns, round ends and popups.
    /// </summary>
    const string PersistentStatus = "Minimum Bet is 10";
    [Header("Round visuals")]
    [SerializeField] GameObject countdownGroup;
    [SerializeField] GameObject flightGroup;
    [SerializeField] Image countdownShade;
    [SerializeField] TMP_Text multiplierText;
    [SerializeField] TMP_Text statusText;
    [SerializeField] Image planeImage;
    [SerializeField] TMP_Text scoreText;
    [SerializeField] TMP_Text winnerText;
    [Header("Bet controls")]
    [SerializeField] Button[] placeBetButtons;
    [SerializeField] Button[] cashOutButtons;
    [SerializeField] TMP_Text[] betAmountLabels;

    /// <summary>
    /// Shared stake behind every entry in betAmountLabels; SetBetAmount and its callers clamp it to
    /// zero or more.
    /// </summary>
    float betAmount;
    Vector2 normalMultiplierSize;
    Color normalMultiplierColor = Color.white;
    Vector2 normalMultiplierPosition;
    float normalMultiplierFontSize;
    TMP_FontAsset originalMultiplierFont;
    TMP_Text crashLabel;
    RectTransform statusPanel;
    Image statusPanelImage;
    Sprite normalStatusSprite;
    bool normalStatusPreserveAspect;
    Vector2 normalStatusPosition;
    Vector2 normalStatusSize;
    Vector3 normalStatusScale;
    float normalStatusFontSize;
    Color normalStatusColor;
    TextAlignmentOptions normalStatusAlignment;
    /// <summary>
    /// Handle of the running popup, so a second cash-out can stop the first before it restores the
    /// panel.
    /// </summary>
    Coroutine cashoutPopupRoutine;
    /// <summary>
    /// While true, SetStatus leaves statusText alone so the popup message is not overwritten.
    /// </summary>
    bool cashoutPopupVisible;
    /// <summary>
    /// Text written back to statusText when the popup finishes; SetStatus updates it even while the
    /// popup is showing.
    /// </summary>
    string statusAfterPopup;

    void Awake()
    {
        // Runs before the fallback lookup below, so a shade created here is already assigned and
        // the Find is skipped.
        EnsurePresentationLayers();
        if (countdownShade == null)
        {
            var shade = GameObject.Find("Countdown Playfield Shade");
            if (shade != null) countdownShade = shade.GetComponent<Image>();
        }
        if (multiplierText != null)
        {
            originalMultiplierFont = multiplierText.font;
            // Resources.Load returns null when the asset is missing, which leads to the warning
            // branch and keeps the current font.
            var multiplierFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/Roboto-Bold SDF");
            if (multiplierFont != null)
            {
                multiplierText.font = multiplierFont;
            }
            else
            {
                Debug.LogWarning("Aviator multiplier: bundled Roboto-Bold SDF was not found; keeping the authored font.");
            }
            // The color, size, position and font size stored here are what ResetCrashPresentation
            // later restores after ShowRoundOver changes them.
            normalMultiplierColor = multiplierText.color;
            normalMultiplierSize = multiplierText.rectTransform.sizeDelta;
            normalMultiplierPosition = multiplierText.rectTransform.anchoredPosition;
            normalMultiplierFontSize = multiplierText.fontSize;
            // Must come after the position and size are stored, because the label is placed from
            // normalMultiplierPosition and normalMultiplierSize.
            CreateCrashLabel();
        }
        if (statusText != null)
        {
            // The popup moves and resizes this parent panel rather than the text itself, so its
            // layout is stored here for the restore.
            statusPanel = statusText.transform.parent as RectTransform;
            statusPanelImage = statusPanel != null ? statusPanel.GetComponent<Image>() : null;
            if (statusPanelImage != null)
            {
                normalStatusSprite = statusPanelImage.sprite;
                normalStatusPreserveAspect = statusPanelImage.preserveAspect;
            }
            normalStatusFontSize = statusText.fontSize;
            normalStatusColor = statusText.color;
            normalStatusAlignment = statusText.alignment;

            // Starting the pending value as the fixed text means a popup that finishes before any
            // SetStatus call still restores the correct message.
            statusAfterPopup = PersistentStatus;
            statusText.text = PersistentStatus;
            if (statusPanel != null)
            {
                normalStatusPosition = statusPanel.anchoredPosition;
                normalStatusSize = statusPanel.sizeDelta;
                normalStatusScale = statusPanel.localScale;
            }
        }
        // Every round view starts hidden until ShowCountdown or ShowFlight is called.
        if (countdownShade != null) countdownShade.gameObject.SetActive(false);
        if (countdownGroup != null) countdownGroup.SetActive(false);
        if (flightGroup != null) flightGroup.SetActive(false);
        // Applies the clamp and pushes the starting stake (zero unless set earlier) to every bet
        // label, for example "0.00".
        SetBetAmount(betAmount);
    }

    // The played scene predates the Aviator-only readability layers. Add them once at
    // runtime without changing gameplay state or requiring the scene to be rebound by hand.
    void EnsurePresentationLayers()
    {
        // Gives the History object a translucent black backing that does not block clicks; an
        // existing Image is reused rather than duplicated.
        var history = GameObject.Find("History");
        if (history != null)
        {
            var historyImage = history.GetComponent<Image>();
            if (historyImage == null) historyImage = history.AddComponent<Image>();
            historyImage.sprite = null;
            historyImage.color = new Color(0f, 0f, 0f, .34f);
            historyImage.raycastTarget = false;
        }

        GameObject shadeObject = GameObject.Find("Countdown Playfield Shade");
        // A new shade is built only when none exists and the countdown group has a parent to place
        // it under; otherwise nothing is created.
        if (shadeObject == null && countdownGroup != null && countdownGroup.transform.parent != null)
        {
            shadeObject = new GameObject("Countdown Playfield Shade",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform shade = shadeObject.GetComponent<RectTransform>();
            shade.SetParent(countdownGroup.transform.parent, false);
            shade.pivot = shade.anchorMin = shade.anchorMax = new Vector2(.5f, .5f);
            // Match the timer container's exact playfield band: from just below the
            // scene header to just above the lower controls/wager panel.
            shade.anchoredPosition = new Vector2(0, 77);
            shade.sizeDelta = new Vector2(1600, 466);
            // Taking the countdown group's sibling index pushes the group one slot later, so the
            // shade draws underneath it.
            shade.SetSiblingIndex(countdownGroup.transform.GetSiblingIndex());
        }
        if (shadeObject != null)
        {
            // Runs for an existing shade or a newly created one, so both get the same sprite-free,
            // non-clickable dim.
            countdownShade = shadeObject.GetComponent<Image>();
            if (countdownShade != null)
            {
                countdownShade.sprite = null; // This is a dimmer, not the unfilled top-bar slot.
                countdownShade.color = new Color(0f, 0f, 0f, .34f);
                countdownShade.raycastTarget = false;
            }
        }
    }

    /// <summary>
    /// Clears any round-over styling first so the next flight starts from the stored multiplier
    /// layout.
    /// </summary>
    public void ShowCountdown(float seconds)
    {
        ResetCrashPresentation();
        if (countdownShade != null) countdownShade.gameObject.SetActive(true);
        if (countdownGroup != null) countdownGroup.SetActive(true);
        if (flightGroup != null) flightGroup.SetActive(false);
        SetStatus(PersistentStatus);
    }

    /// <summary>
    /// Also calls ResetCrashPresentation, so jumping straight from round over to flight hides the
    /// crash label.
    /// </summary>
    public void ShowFlight(float multiplier)
    {
        ResetCrashPresentation();
        if (countdownShade != null) countdownShade.gameObject.SetActive(false);
        if (countdownGroup != null) countdownGroup.SetActive(false);
        if (flightGroup != null) flightGroup.SetActive(true);
        SetMultiplier(multiplier);
    }

    public void ShowRoundOver(float multiplier)
    {
        // The round-over view hides the countdown; ShowCountdown brings it back.
        if (countdownShade != null) countdownShade.gameObject.SetActive(false);
        if (countdownGroup != null) countdownGroup.SetActive(false);
        if (flightGroup != null) flightGroup.SetActive(true);
        if (multiplierText != null)
        {
            multiplierText.color = new Color(.95f, .08f, .21f);
            // Caps the font at 60, so an authored size of 72 shrinks to 60 while 48 stays 48; the
            // text box is also moved 24 units lower.
            multiplierText.fontSize = Mathf.Min(normalMultiplierFontSize, 60f);
            multiplierText.rectTransform.sizeDelta = new Vector2(normalMultiplierSize.x, 112f);
            multiplierText.rectTransform.anchoredPosition = normalMultiplierPosition + new Vector2(0, -24f);
            // Uses the same floor-at-1 formatting as SetMultiplier, so 0.4 shows "1.00x" and 2.5
            // shows "2.50x".
            multiplierText.text = Mathf.Max(1f, multiplier).ToString("0.00", CultureInfo.InvariantCulture) + "x";
        }
        // The separate label is used only after the round has ended.
        if (crashLabel != null)
        {
            // The label sits 78 units above the stored position, and the multiplier has moved 24
            // units down, so their anchors end up 102 units apart.
            crashLabel.gameObject.SetActive(true);
            crashLabel.text = "FLEW AWAY!";
        }
        SetStatus(PersistentStatus);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed whatever the device locale; values below 1
    /// are shown as "1.00x".
    /// </summary>
    public void SetMultiplier(float value)
    {
        if (multiplierText != null) multiplierText.text = Mathf.Max(1f, value).ToString("0.00", CultureInfo.InvariantCulture) + "x";
    }

    /// <summary>
    /// Always records the fixed minimum-bet text as the pending status; the visible text changes
    /// only when no popup is showing.
    /// </summary>
    public void SetStatus(string value)
    {
        statusAfterPopup = PersistentStatus;
        if (statusText != null && !cashoutPopupVisible)
        {
            statusText.text = PersistentStatus;
        }
    }

    public void ShowCashout(double cashoutMultiplier, double winAmount)
    {
        // The popup needs both the text and its parent panel; without either, no popup is shown.
        if (statusText == null || statusPanel == null) return;
        // Stopping the previous run skips its restore step, but the new run sets the same popup
        // layout and restores the stored values at its end.
        if (cashoutPopupRoutine != null) StopCoroutine(cashoutPopupRoutine);
        cashoutPopupRoutine = StartCoroutine(ShowCashoutPopup(cashoutMultiplier, winAmount));
    }

    IEnumerator ShowCashoutPopup(double cashoutMultiplier, double winAmount)
    {
        cashoutPopupVisible = true;
        // Moving the panel to last sibling makes it draw above the other children of its parent
        // while it is enlarged.
        statusPanel.SetAsLastSibling();

        // The animation owns only the message box. The underlying status remains
        // Minimum Bet and resumes unchanged when the popup has fully gone.
        statusPanel.anchoredPosition = new Vector2(0, 280);
        statusPanel.sizeDelta = new Vector2(520, 104);
        statusPanel.localScale = new Vector3(.9f, .9f, 1);
        if (statusPanelImage != null)
        {
            // Keep the source aspect ratio; preserveAspect also sizes
            // the rounded corners to the panel instead of stretching them.
            var popupSprite = AviatorAssetLoader.Sprite("winner_popup_message_bg");
            if (popupSprite != null) statusPanelImage.sprite = popupSprite;
            statusPanelImage.preserveAspect = true;
        }
        // These font settings and the sprite swap above are undone after the wait, using the
        // values stored in Awake.
        statusText.fontSize = 20f;
        statusText.color = Color.white;
        statusText.alignment = TextAlignmentOptions.Center;
        // TMP rich-text tags give two lines, for example "You have exited at 2.50x" followed by a
        // larger, bold "You Win 125.00".
        statusText.text = "<color=#FFFFFF>You have exited at " + cashoutMultiplier.ToString("0.00", CultureInfo.InvariantCulture) +
            "x</color>\n<color=#E8F22A><size=30><b>You Win " + winAmount.ToString("0.00", CultureInfo.InvariantCulture) + "</b></size></color>";

        // Unscaled time keeps the 0.18 s grow-in running even when Time.timeScale is zero; at 60
        // fps it takes about 11 frames, scaling from 0.9 to 1.
        for (float elapsed = 0f; elapsed < .18f; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / .18f);
            statusPanel.localScale = Vector3.Lerp(new Vector3(.9f, .9f, 1), Vector3.one, t);
            yield return null;
        }
        statusPanel.localScale = Vector3.one;
        // The winner remains visible well after the status has visibly changed.
        yield return new WaitForSecondsRealtime(2.8f);

        // After about 2.98 s in total, the panel's position, size, scale, sprite and text style go
        // back to their stored values.
        statusPanel.anchoredPosition = normalStatusPosition;
        statusPanel.sizeDelta = normalStatusSize;
        statusPanel.localScale = normalStatusScale;
        if (statusPanelImage != null)
        {
            statusPanelImage.sprite = normalStatusSprite;
            statusPanelImage.preserveAspect = normalStatusPreserveAspect;
        }
        statusText.fontSize = normalStatusFontSize;
        statusText.color = normalStatusColor;
        statusText.alignment = normalStatusAlignment;
        // The flag is cleared before the pending text is written, so a later SetStatus call can
        // update the visible line again.
        cashoutPopupVisible = false;
        statusText.text = statusAfterPopup;
        cashoutPopupRoutine = null;
    }

    public void SetBalance(double value)
    {
        if (scoreText != null) scoreText.text = value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public void SetWinner(double value)
    {
        if (winnerText != null) winnerText.text = value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Negative input is clamped, so SetBetAmount(-5) stores 0 and every label shows "0.00".
    /// </summary>
    public void SetBetAmount(float value)
    {
        betAmount = Mathf.Max(0, value);
        RefreshBetAmount();
    }

    public void SetBetAmountDisplay(float value)
    {
        betAmount = Mathf.Max(0, value);
        RefreshBetAmount();
    }

    void RefreshBetAmount()
    {
        string amount = betAmount.ToString("0.00", CultureInfo.InvariantCulture);
        if (betAmountLabels == null) return;
        foreach (var label in betAmountLabels)
        {
            if (label != null) label.text = amount;
        }
    }

    /// <summary>
    /// Changes only the text in the matching panel; betAmount and the other panel's labels keep
    /// their values.
    /// </summary>
    public void SetPanelBetAmount(string panelId, float value)
    {
        Transform panel = FindPanel(panelId);
        if (panel == null) return;

        // The server can echo bets for individual panels; never mutate the
        // shared stake used by the next bet request or the other panel.
        string amount = Mathf.Max(0f, value).ToString("0.00", CultureInfo.InvariantCulture);
        var labels = panel.GetComponentsInChildren<TMP_Text>(true);
        foreach (var label in labels)
        {
            // Searches inactive children too, and the name match ignores case, so "Bet-Amount-Txt"
            // is also updated.
            if (string.Equals(label.name, "bet-amount-txt", StringComparison.OrdinalIgnoreCase))
            {
                label.text = amount;
            }
        }
    }

    static Transform FindPanel(string panelId)
    {
        // Only "right" (in any case) selects the right panel; null, empty or any other id falls
        // back to the left panel.
        string targetName = string.Equals(panelId, "right", StringComparison.OrdinalIgnoreCase)
            ? "Right Betting Panel" : "Left Betting Panel";
        // FindObjectsByType only queries Scene objects. Unlike
        // GameObject.Find, it does not emit "GameObject not found" while
        // scanning a prefab instance that is not scene-resident.
        foreach (var candidate in UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Inactive panels are included; with unsorted results, the first object whose name
            // matches is returned if several share the name.
            if (string.Equals(candidate.name, targetName, StringComparison.OrdinalIgnoreCase)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Restores the values stored in Awake and hides the crash label; if multiplierText was never
    /// set, only the label and plane are affected.
    /// </summary>
    void ResetCrashPresentation()
    {
        if (multiplierText != null)
        {
            multiplierText.color = normalMultiplierColor;
            multiplierText.rectTransform.sizeDelta = normalMultiplierSize;
            multiplierText.rectTransform.anchoredPosition = normalMultiplierPosition;
            multiplierText.fontSize = normalMultiplierFontSize;
        }
        if (crashLabel != null) crashLabel.gameObject.SetActive(false);
        // No separate crash mask exists in the scene; leave the same
        // authored plane image visible in both active and completed presentations.
        if (planeImage != null) planeImage.gameObject.SetActive(true);
    }

    // The scene only has one animated numeral instance. Create the
    // static follow-up label beside that text component and take the
    // scene's real SDF font asset and material, rather than TMP's fallback font.
    void CreateCrashLabel()
    {
        // The guard makes repeat calls do nothing, so at most one label is created.
        if (multiplierText == null || crashLabel != null) return;
        var labelObject = new GameObject("flew-away-txt",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        var rect = labelObject.GetComponent<RectTransform>();
        // Sharing the multiplier's parent and copying its anchors and pivot keeps the label
        // aligned with the multiplier under any layout.
        rect.SetParent(multiplierText.transform.parent, false);
        rect.anchorMin = multiplierText.rectTransform.anchorMin;
        rect.anchorMax = multiplierText.rectTransform.anchorMax;
        rect.pivot = multiplierText.rectTransform.pivot;
        rect.anchoredPosition = normalMultiplierPosition + new Vector2(0, 78f);
        rect.sizeDelta = new Vector2(normalMultiplierSize.x, 68f);
        crashLabel = labelObject.GetComponent<TextMeshProUGUI>();
        // The countdown numeral's live component is TimerText, not the duplicated
        // UnityEngine.UI.Text fallback. Take its imported SDF asset and material.
        var timer = GameObject.Find("TimerText");
        var sourceTMP = timer != null ? timer.GetComponent<TMP_Text>() : null;
        if (sourceTMP != null)
        {
            // When TimerText is missing or has no TMP component, the label keeps the default font
            // of a new TextMeshProUGUI.
            crashLabel.font = sourceTMP.font;
            crashLabel.fontSharedMaterial = sourceTMP.fontSharedMaterial;
        }
        crashLabel.fontSize = 48; crashLabel.color = Color.white;
        crashLabel.alignment = TextAlignmentOptions.Center;
        crashLabel.enableWordWrapping = false; crashLabel.raycastTarget = false;
        crashLabel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Steps change the stake by 1 and go through the clamp, so a stake of 10.5 becomes 11.5.
    /// </summary>
    public void IncreaseBet() { SetBetAmount(betAmount + 1f); }
    /// <summary>
    /// From 0.5 this gives max(0, -0.5) = 0, so the stake never goes below zero.
    /// </summary>
    public void DecreaseBet() { SetBetAmount(Mathf.Max(0, betAmount - 1f)); }

    public void SetPlaceBetAvailable(bool available)
    {
        SetButtons(placeBetButtons, available);
    }

    public void SetCashOutAvailable(bool available)
    {
        SetButtons(cashOutButtons, available);
    }

    /// <summary>
    /// Hides and disables each button together, skipping null entries; a null array leaves
    /// everything unchanged.
    /// </summary>
    static void SetButtons(Button[] buttons, bool available)
    {
        if (buttons == null) return;
        foreach (var button in buttons)
        {
            if (button == null) continue;
            button.gameObject.SetActive(available);
            button.interactable = available;
        }
    }
}
