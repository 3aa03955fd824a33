using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bingo's feedback on the scene's objects: taps, refusals, the result reels, the card highlights,
/// the bet markers, the action glows and the cash-out. Bingo adds it at runtime with no inspector
/// references and sets all timing itself, so this only finds its objects by name (in Awake, while
/// every group is still active) and changes them; each call may come any number of times.
/// </summary>
public class BingoAnimationHandler : MonoBehaviour
{
    // The card behind ShowNumberHighlight: Bingo.RenderCardNumbers lays BingoBaseNumbers over
    // 10.24 × 7.2 units of nbingoBg, and its 90 numbers sit in 6 rows of 15, one row per bet slot.
    const float CardWidth = 10.24f;
    const float CardHeight = 7.2f;
    const int CardColumns = 15;
    const int CardRows = 6;

    static readonly Color DrawnColor = new Color(1f, 0.85f, 0.1f, 0.6f);
    static readonly Color WinningColor = new Color(0.2f, 1f, 0.3f, 0.8f);

    readonly GameObject[] betButtons = new GameObject[6];
    readonly GameObject[] betMarkers = new GameObject[6];
    readonly TextMesh[] reels = new TextMesh[6];
    readonly Coroutine[] spinningReels = new Coroutine[6];
    readonly List<GameObject> highlights = new List<GameObject>();
    readonly List<GameObject> winningHighlights = new List<GameObject>();
    // Feedback moves objects away from where the scene put them; this is where each returns.
    readonly Dictionary<Transform, Vector3> restScales = new Dictionary<Transform, Vector3>();
    readonly Dictionary<Transform, Vector3> restPositions = new Dictionary<Transform, Vector3>();

    GameObject board;
    GameObject gameButtons;
    GameObject scoreText;
    GameObject startGlow;
    GameObject takeGlow;
    GameObject smallGlow;
    GameObject bigGlow;
    Coroutine lobbyLoop;
    Sprite cellSprite;

    void Awake()
    {
        board = GameObject.Find("nbingoBg");
        gameButtons = GameObject.Find("GameButtons");
        scoreText = GameObject.Find("ScoreText");
        // The glows are found before SetActionGlowState first hides them: Find sees active objects only.
        startGlow = GameObject.Find("startglow");
        takeGlow = GameObject.Find("takeglow");
        smallGlow = GameObject.Find("smallglow");
        bigGlow = GameObject.Find("bigGlow");
        for (int index = 0; index < 6; index++)
        {
            betButtons[index] = GameObject.Find("BetButton" + (index + 1));
            betMarkers[index] = GameObject.Find("BetMarker" + (index + 1));
            var reel = GameObject.Find("finalNumber" + (index + 1));
            reels[index] = reel != null ? reel.GetComponentInChildren<TextMesh>(true) : null;
        }
    }

    /// <summary>Pulses the start button between rounds, until a round starts.</summary>
    public void PlayLobbyLoop()
    {
        if (lobbyLoop == null)
        {
            lobbyLoop = StartCoroutine(LobbyLoop());
        }
    }

    public void PlayBetTap(int slot)
    {
        if (slot >= 0 && slot < betButtons.Length && betButtons[slot] != null)
        {
            StartCoroutine(Punch(betButtons[slot].transform, 1.15f));
        }
    }

    /// <summary>Shakes the button of a choice ("start", "take", "small", "big") that is not allowed now.</summary>
    public void PlayBlockedChoice(string choice)
    {
        var button = ChoiceButton(choice);
        if (button != null)
        {
            StartCoroutine(Shake(button));
        }
    }

    public void PlayRoundStart()
    {
        StopLobbyLoop();
        var button = ChoiceButton("start");
        if (button != null)
        {
            StartCoroutine(Punch(button, 1.2f));
        }
    }

    /// <summary>Sets all six reels rolling: random numbers on the five number reels, and the multiplier reel flipping.</summary>
    public void PlayResultSlots()
    {
        StopLobbyLoop();
        for (int slot = 0; slot < reels.Length; slot++)
        {
            if (reels[slot] != null && spinningReels[slot] == null)
            {
                spinningReels[slot] = StartCoroutine(SpinReel(slot));
            }
        }
    }

    /// <summary>Stops one reel (5 is the multiplier); Bingo writes its value right after.</summary>
    public void StopResultSlot(int slot)
    {
        if (slot < 0 || slot >= reels.Length)
        {
            return;
        }

        if (spinningReels[slot] != null)
        {
            StopCoroutine(spinningReels[slot]);
            spinningReels[slot] = null;
        }

        if (reels[slot] != null)
        {
            StartCoroutine(Punch(reels[slot].transform, 1.25f));
        }
    }

    /// <summary>Marks a drawn number's cell on the card.</summary>
    public void ShowNumberHighlight(int number)
    {
        var cell = CreateCell("NumberHighlight" + number, number, DrawnColor, 21);
        if (cell != null)
        {
            highlights.Add(cell);
        }
    }

    public void ShowNumberHighlights(List<int> numbers)
    {
        if (numbers == null)
        {
            return;
        }

        foreach (var number in numbers)
        {
            ShowNumberHighlight(number);
        }
    }

    /// <summary>
    /// Marks the cells that won, replacing earlier winning marks. A cell is named by the number it
    /// holds, as the server's winning_cells list them.
    /// </summary>
    public void SetWinningHighlights(List<string> cells)
    {
        DestroyAll(winningHighlights);
        if (cells == null)
        {
            return;
        }

        foreach (var cell in cells)
        {
            if (int.TryParse(cell, out int number))
            {
                var mark = CreateCell("WinningCell" + number, number, WinningColor, 22);
                if (mark != null)
                {
                    winningHighlights.Add(mark);
                }
            }
        }
    }

    /// <summary>Removes every mark on the card: drawn numbers and winning cells.</summary>
    public void ClearNumberHighlights()
    {
        DestroyAll(highlights);
        DestroyAll(winningHighlights);
    }

    public void PlayDoubleUp(string choice)
    {
        var button = ChoiceButton(choice);
        if (button != null)
        {
            StartCoroutine(Punch(button, 1.2f));
        }
    }

    public void PlayCashout()
    {
        var button = ChoiceButton("take");
        if (button != null)
        {
            StartCoroutine(Punch(button, 1.2f));
        }

        if (scoreText != null)
        {
            StartCoroutine(Punch(scoreText.transform, 1.3f));
        }
    }

    /// <summary>Shows the chip marker of a slot that holds a bet, dimmed while bets are locked.</summary>
    public void SetBetMarkerState(int slot, bool hasBet, bool canBet)
    {
        if (slot < 0 || slot >= betMarkers.Length || betMarkers[slot] == null)
        {
            return;
        }

        betMarkers[slot].SetActive(hasBet);
        var renderer = betMarkers[slot].GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            var color = renderer.color;
            color.a = canBet ? 1f : 0.5f;
            renderer.color = color;
        }
    }

    public void SetActionGlowState(bool start, bool take, bool small, bool big)
    {
        SetActive(startGlow, start);
        SetActive(takeGlow, take);
        SetActive(smallGlow, small);
        SetActive(bigGlow, big);
    }

    /// <summary>
    /// The tappable object for a choice: the first one with a collider under GameButtons whose name
    /// holds the word, as Bingo's own click loop matches names.
    /// </summary>
    Transform ChoiceButton(string choice)
    {
        if (gameButtons == null || string.IsNullOrEmpty(choice))
        {
            return null;
        }

        foreach (var collider in gameButtons.GetComponentsInChildren<Collider>(true))
        {
            if (collider.name.IndexOf(choice, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return collider.transform;
            }
        }

        return null;
    }

    GameObject CreateCell(string name, int number, Color color, int sortingOrder)
    {
        if (board == null || number < 1 || number > CardColumns * CardRows)
        {
            return null;
        }

        if (cellSprite == null)
        {
            cellSprite = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 2f);
        }

        float cellWidth = CardWidth / CardColumns;
        float cellHeight = CardHeight / CardRows;
        int column = (number - 1) % CardColumns;
        int row = (number - 1) / CardColumns;
        var cell = new GameObject(name);
        cell.transform.SetParent(board.transform, false);
        // In front of the number layer (z -0.15), row 0 at the top of the card.
        cell.transform.localPosition = new Vector3(
            -CardWidth / 2f + (column + 0.5f) * cellWidth,
            CardHeight / 2f - (row + 0.5f) * cellHeight,
            -0.2f);
        cell.transform.localScale = new Vector3(cellWidth, cellHeight, 1f);
        var renderer = cell.AddComponent<SpriteRenderer>();
        renderer.sprite = cellSprite;
        renderer.color = color;
        renderer.sortingOrder = sortingOrder;
        return cell;
    }

    IEnumerator SpinReel(int slot)
    {
        var reel = reels[slot];
        while (true)
        {
            reel.text = slot == 5
                ? (reel.text == "Double" ? "Normal" : "Double")
                : UnityEngine.Random.Range(1, CardColumns * CardRows + 1).ToString();
            yield return new WaitForSecondsRealtime(0.06f);
        }
    }

    IEnumerator LobbyLoop()
    {
        while (true)
        {
            var button = ChoiceButton("start");
            if (button != null)
            {
                yield return Punch(button, 1.08f, 0.4f);
            }

            yield return new WaitForSecondsRealtime(0.4f);
        }
    }

    void StopLobbyLoop()
    {
        if (lobbyLoop != null)
        {
            StopCoroutine(lobbyLoop);
            lobbyLoop = null;
            var button = ChoiceButton("start");
            if (button != null && restScales.TryGetValue(button, out var scale))
            {
                button.localScale = scale;
            }
        }
    }

    IEnumerator Punch(Transform target, float factor, float seconds = 0.12f)
    {
        if (!restScales.TryGetValue(target, out var rest))
        {
            rest = target.localScale;
            restScales[target] = rest;
        }

        target.localScale = rest * factor;
        yield return new WaitForSecondsRealtime(seconds);
        if (target != null)
        {
            target.localScale = rest;
        }
    }

    IEnumerator Shake(Transform target)
    {
        if (!restPositions.TryGetValue(target, out var rest))
        {
            rest = target.localPosition;
            restPositions[target] = rest;
        }

        foreach (var offset in new[] { 0.12f, -0.12f, 0.06f, -0.06f })
        {
            if (target == null)
            {
                yield break;
            }

            target.localPosition = rest + new Vector3(offset, 0f, 0f);
            yield return new WaitForSecondsRealtime(0.04f);
        }

        if (target != null)
        {
            target.localPosition = rest;
        }
    }

    static void DestroyAll(List<GameObject> objects)
    {
        foreach (var item in objects)
        {
            if (item != null)
            {
                Destroy(item);
            }
        }

        objects.Clear();
    }

    static void SetActive(GameObject target, bool active)
    {
        if (target != null)
        {
            target.SetActive(active);
        }
    }
}
