/*
 * Finds the panel named "Aviator Top Players Panel" beside this tab object and restyles it as a
 * five-row table. It slides the panel, and the tab with it, horizontally between the position
 * authored in the scene and a position just left of its own width. Awake binds the panel, styles
 * it, captures positions, raises the tab's sorting, wires the click and then snaps closed,
 * disabling itself if no panel is found. ApplyPayload fills a 5x5 grid of text cells from JSON.
 * SetOpen, Slide and CaptureAuthoredLayout share the open flag, the motion handle and the four
 * stored positions.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Binds the authored left player drawer to the top-player payload and slides it in and out.
/// </summary>
public sealed class AviatorPlayerDrawer : MonoBehaviour
{
    [Header("Drawer Animation")]
    [Tooltip("Extra distance beyond the left edge while closed.")]
    [SerializeField, Min(0f)] private float hiddenPadding = 8f;
    [Tooltip("Seconds used by the slide-in and slide-out animation.")]
    [SerializeField, Range(0.05f, 1.5f)] private float animationDuration = 0.32f;
    [Tooltip("Pulls the expanded arrow closer to the drawer edge.")]
    [SerializeField, Min(0f)] private float expandedTabInset = 12f;

    private RectTransform panel;
    private RectTransform tab;
    /// <summary>
    /// Indexed [row, column]. Entries stay null where the authored child is missing, so every write
    /// checks for null.
    /// </summary>
    private TMP_Text[,] rowCells;
    private bool open;
    /// <summary>
    /// Non-null only while a Slide runs; SetOpen reads this to tell whether the open slide has
    /// finished.
    /// </summary>
    private Coroutine motion;
    private Vector2 closedPosition;
    private Vector2 openPosition;
    /// <summary>
    /// Read from the authored position in Awake, so the tab is placed in the scene at its closed
    /// spot.
    /// </summary>
    private Vector2 tabClosedPosition;
    private Vector2 tabOpenPosition;

    /// <summary>
    /// Field names must match the JSON keys for JsonUtility to fill them.
    /// </summary>
    [Serializable] private sealed class Payload { public PlayerRow[] topPlayers; public PlayerRow[] players; }
    [Serializable] private sealed class PlayerRow { public string playerId; public double amount; public double winAmount; public double cashoutMultiplier; }

    private void Awake()
    {
        // Null when this object has no RectTransform; only the panel then moves.
        tab = transform as RectTransform;
        if (tab != null) tabClosedPosition = tab.anchoredPosition;
        BindAuthoredHierarchy();
        if (panel == null)
        {
            Debug.LogError("Aviator player drawer is missing from the authored scene.", this);
            enabled = false;
            return;
        }
        ApplyTableVisuals();
        // Must run before SetOpen(false, true), because openPosition is read from the panel's
        // current position and the snap moves it away.
        CaptureAuthoredLayout();
        PromoteInteractionLayer();
        BindTab();
        SetOpen(false, true);
    }

    public void ApplyPayload(string json)
    {
        // Empty input and unparsable JSON both return early and keep the previous table contents.
        if (string.IsNullOrEmpty(json)) return;
        Payload payload;
        try { payload = JsonUtility.FromJson<Payload>(json); }
        catch { return; }

        // An empty topPlayers array falls back to players; with three players, rows 4 and 5 are
        // cleared.
        PlayerRow[] rows = payload?.topPlayers != null && payload.topPlayers.Length > 0
            ? payload.topPlayers
            : payload?.players;
        EnsureCells();
        // Only the first five entries are shown; the rest are ignored.
        for (int row = 0; row < 5; row++)
        {
            if (rows == null || row >= rows.Length)
            {
                for (int column = 0; column < 5; column++)
                    if (rowCells[row, column] != null) rowCells[row, column].text = string.Empty;
                continue;
            }
            PlayerRow data = rows[row];
            // A multiplier of 2.5 gives "2.50x"; zero or negative gives "-".
            string cashout = data.cashoutMultiplier > 0 ? data.cashoutMultiplier.ToString("0.00") + "x" : "-";
            SetCell(row, 0, (row + 1).ToString());
            SetCell(row, 1, string.IsNullOrEmpty(data.playerId) ? "Player" : data.playerId);
            SetCell(row, 2, data.amount.ToString("0.00"));
            SetCell(row, 3, data.winAmount.ToString("0.00"));
            SetCell(row, 4, cashout);
        }
    }

    private void BindTab()
    {
        Button button = GetComponent<Button>();
        // Reuses a Button already on the tab, otherwise adds one.
        if (button == null) button = gameObject.AddComponent<Button>();
        button.targetGraphic = GetComponent<Graphic>();
        button.transition = Selectable.Transition.None;
        button.interactable = true;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Clearing first keeps a repeated bind from registering ToggleDrawer twice.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(ToggleDrawer);
    }

    public void ToggleDrawer()
    {
        // Retries the lookup in case the panel was not found at Awake.
        if (panel == null) BindAuthoredHierarchy();
        if (panel != null) SetOpen(!open);
    }

    private void PromoteInteractionLayer()
    {
        // Panel goes last among its siblings, then the tab after it, so the tab draws above the
        // panel.
        if (panel != null) panel.SetAsLastSibling();
        if (tab != null)
        {
            tab.SetAsLastSibling();
            var tabGraphic = tab.GetComponent<Graphic>();
            if (tabGraphic != null) tabGraphic.raycastTarget = true;
            var tabCanvas = tab.GetComponent<Canvas>();
            // A nested canvas with override sorting at order 200 lifts the tab above other UI; it
            // needs its own GraphicRaycaster to receive clicks.
            if (tabCanvas == null) tabCanvas = tab.gameObject.AddComponent<Canvas>();
            tabCanvas.overrideSorting = true;
            tabCanvas.sortingOrder = 200;
            if (tab.GetComponent<GraphicRaycaster>() == null) tab.gameObject.AddComponent<GraphicRaycaster>();
        }
    }

    private void BindAuthoredHierarchy()
    {
        // The drawer is already part of the Canvas. Use its parent directly so we
        // do not rename, duplicate, or overlay another authored UI surface.
        Canvas parentCanvas = GetComponentInParent<Canvas>();
        // Falls back to the enclosing canvas when this object has no parent.
        Transform parent = transform.parent != null ? transform.parent : parentCanvas != null ? parentCanvas.transform : null;
        if (parent == null) return;
        // A name without a slash matches only a direct child of parent.
        Transform existingPanel = parent.Find("Aviator Top Players Panel");
        if (existingPanel != null) panel = existingPanel as RectTransform;
        if (panel == null) return;

        // Keep the existing panel as a table shell only; hide its detail chrome.
        RemoveDrawerChrome();
        // Cells are looked up once a panel exists, because their paths are resolved under it.
        EnsureCells();
    }


    private void RemoveDrawerChrome()
    {
        if (panel == null) return;
        Transform detailChrome = panel.Find("Top Title Plate");
        if (detailChrome != null) detailChrome.gameObject.SetActive(false);
        Transform closeButton = panel.Find("Drawer Close");
        if (closeButton != null) closeButton.gameObject.SetActive(false);
    }

    private void CaptureAuthoredLayout()
    {
        if (panel == null) return;
        openPosition = panel.anchoredPosition;
        // Uses the scaled width, so a panel at scale 0.5 and rect width 400 counts as 200.
        float width = panel.rect.width * Mathf.Abs(panel.localScale.x);
        closedPosition = new Vector2(-width - hiddenPadding, openPosition.y);
        if (tab != null)
        {
            float delta = openPosition.x - closedPosition.x;
            // The tab moves the same distance as the panel, less the inset: open x 20 and closed x
            // -308 give 328, so the tab shifts 316.
            tabOpenPosition = tabClosedPosition + new Vector2(delta - expandedTabInset, 0f);
        }
    }

    private void EnsureCells()
    {
        if (rowCells != null) return;
        rowCells = new TMP_Text[5, 5];
        for (int row = 0; row < 5; row++)
            for (int column = 0; column < 5; column++)
                rowCells[row, column] = panel != null ? panel.Find("Top Row " + (row + 1) + "/Value " + column)?.GetComponent<TMP_Text>() : null;
    }

    private void ApplyTableVisuals()
    {
        if (panel == null) return;

        RectTransform header = panel.Find("Table Header Background") as RectTransform;
        if (header == null)
        {
            // Created only when the panel has no header child, centred and fixed 178 units above
            // the panel centre.
            var headerObject = new GameObject("Table Header Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            header = headerObject.GetComponent<RectTransform>();
            header.SetParent(panel, false);
            header.anchorMin = header.anchorMax = new Vector2(0.5f, 0.5f);
            header.anchoredPosition = new Vector2(0f, 178f);
            header.sizeDelta = new Vector2(300f, 26f);
            // Index 0 draws the header behind the rows.
            header.SetSiblingIndex(0);
        }

        var headerImage = header.GetComponent<Image>();
        headerImage.sprite = null;
        headerImage.type = Image.Type.Simple;
        headerImage.color = new Color(0.68f, 0.73f, 0.71f, 0.94f);
        headerImage.raycastTarget = false;

        for (int row = 0; row < 5; row++)
        {
            Image rowImage = panel.Find("Top Row " + (row + 1))?.GetComponent<Image>();
            if (rowImage == null) continue;
            // Every row shares the one static sprite.
            rowImage.sprite = RowGradientSprite;
            rowImage.type = Image.Type.Simple;
            rowImage.color = Color.white;
            rowImage.raycastTarget = false;
        }
    }

    private static Sprite rowGradientSprite;
    private static Sprite RowGradientSprite
    {
        get
        {
            // Cached in a static field, so the texture is built once for all instances.
            if (rowGradientSprite != null) return rowGradientSprite;
            var texture = new Texture2D(128, 2, TextureFormat.RGBA32, false) { name = "AviatorPlayerRowGradient", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color left = new Color(0.075f, 0.30f, 0.25f, 0.94f);
            Color right = new Color(0.005f, 0.14f, 0.12f, 0.94f);
            for (int x = 0; x < 128; x++)
            {
                // Distance is 1 at both ends (x=0 and x=127) and falls to 0 at the centre.
                float distance = Mathf.Abs((x / 127f) * 2f - 1f);
                // Weight 1 at the centre gives the right colour there; the ends take the left
                // colour.
                float centerWeight = Mathf.SmoothStep(1f, 0f, distance);
                Color pixel = Color.Lerp(left, right, centerWeight);
                texture.SetPixel(x, 0, pixel);
                texture.SetPixel(x, 1, pixel);
            }
            // Uploads the pixels and frees the CPU copy, so the texture can no longer be read
            // back.
            texture.Apply(false, true);
            rowGradientSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 2f), new Vector2(0.5f, 0.5f), 1f);
            rowGradientSprite.name = "AviatorPlayerRowGradient";
            return rowGradientSprite;
        }
    }



    private void SetCell(int row, int column, string value)
    {
        if (rowCells[row, column] != null) rowCells[row, column].text = value;
    }

    private void SetOpen(bool value, bool instant = false)
    {
        if (panel == null) return;
        // If the user manually resized the authored panel, remember the current
        // closed/open edge positions before the next animation begins; only once the
        // open slide has finished, as mid-slide the panel is short of its open spot.
        if (open && !value && motion == null) CaptureAuthoredLayout();
        open = value;
        // The new slide starts from wherever the old one stopped, so reversing mid-way does not
        // jump.
        if (motion != null) StopCoroutine(motion);
        if (instant)
        {
            panel.anchoredPosition = value ? openPosition : closedPosition;
            if (tab != null) tab.anchoredPosition = value ? tabOpenPosition : tabClosedPosition;
        }
        else motion = StartCoroutine(Slide(value ? openPosition : closedPosition));
        // The first TMP_Text under the tab, inactive ones included, receives the arrow glyph.
        TMP_Text arrow = GetComponentInChildren<TMP_Text>(true);
        if (arrow != null) arrow.text = value ? "‹" : "›";
    }

    private IEnumerator Slide(Vector2 target)
    {
        Vector2 start = panel.anchoredPosition;
        Vector2 tabStart = tab != null ? tab.anchoredPosition : Vector2.zero;
        // Reads open, which SetOpen has already set to the new state before starting this
        // coroutine.
        Vector2 tabTarget = open ? tabOpenPosition : tabClosedPosition;
        float duration = Mathf.Max(0.05f, animationDuration);
        // Unscaled time keeps the slide running while Time.timeScale is 0.
        for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
        {
            // Quintic ease-out: at half the duration eased is 1 - 0.5^5 = 0.96875.
            float eased = 1f - Mathf.Pow(1f - Mathf.Clamp01(time / duration), 5f);
            panel.anchoredPosition = Vector2.LerpUnclamped(start, target, eased);
            if (tab != null) tab.anchoredPosition = Vector2.LerpUnclamped(tabStart, tabTarget, eased);
            yield return null;
        }
        // The loop can end before eased reaches 1, so both rects are snapped to their exact
        // targets.
        panel.anchoredPosition = target;
        if (tab != null) tab.anchoredPosition = tabTarget;
        // Clearing the handle lets the next close from open recapture the layout.
        motion = null;
    }
}
