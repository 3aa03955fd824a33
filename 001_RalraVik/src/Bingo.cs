/*
 * Drives a six-slot Bingo betting table. The player stakes chips on slots, the slip is posted to
 * the server, and the server's five drawn numbers, multiplier flag, winning cells and win amount
 * are revealed slot by slot. A positive win can be gambled through BIG/SMALL double-up calls or
 * taken into the balance with an animated count-up. One BingoState field gates every action, and
 * each coroutine moves it on after success or back to a choice state after failure. Stakes go
 * through BalanceService reservations under "2"/"round": taps reserve the running slip total, a
 * successful submit commits it, and clearing or a non-409 submit failure releases it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalraVik.Audio;
using RalraVik.Networking;
using LobbyScripts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class Bingo : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it refers to the most recently awakened Bingo.
    /// </summary>
    public static Bingo Instance;

    [Header("Scene Groups")]
    [SerializeField] private GameObject textsGroup;
    [SerializeField] private GameObject slotsGroup;
    [SerializeField] private GameObject betButtonsGroup;
    [SerializeField] private GameObject gameButtonsGroup;
    [SerializeField] private GameObject finalSlotsGroup;

    [Header("Primary UI")]
    [SerializeField] private TextMesh scoreText;
    [SerializeField] private TextMesh messageText;
    [SerializeField] private TextMesh winnerText;
    [SerializeField] private TextMesh bonusText;

    [Header("Bet Amount Labels")]
    [SerializeField] private TextMesh[] betTexts = new TextMesh[6];

    [Header("Result Labels")]
    [SerializeField] private TextMesh[] finalNumbers = new TextMesh[6];
    [SerializeField] private TextMesh[] indiWinTexts = new TextMesh[6];

    [Header("Decor / FX")]
    [SerializeField] private GameObject startGlow;
    [SerializeField] private GameObject takeGlow;
    [SerializeField] private GameObject smallGlow;
    [SerializeField] private GameObject bigGlow;

    [Header("Gameplay")]
    [SerializeField] private float chipValue = 1f;
    [SerializeField] private bool autoLoadBalanceOnStart = true;

    [Header("Result Reveal")]
    [SerializeField, Min(0.1f)] private float initialResultRollDuration = 1.2f;
    [SerializeField, Min(0.05f)] private float resultRevealInterval = 0.65f;

    [Header("Take Presentation")]
    [SerializeField, Min(0.1f)] private float balanceTransferDuration = 1.25f;
    [SerializeField, Range(1, 180)] private int maximumBalanceTransferSteps = 120;

    /// <summary>
    /// Staged stake per slot. Index 0-5 matches BetButton1-6, and AddBet caps each entry at 5000.
    /// </summary>
    private readonly int[] betAmounts = new int[6];
    /// <summary>
    /// When any entry is true, the next AddBet wipes the whole slip before adding. After a round or
    /// a restore every entry is set, so the old stakes stay on screen until the first new tap.
    /// </summary>
    private readonly bool[] resetSlipOnNextTap = new bool[6];

    private BingoAnimationHandler animationHandler;
    /// <summary>
    /// Holds only the first five server numbers; the server's sixth value is read into multiplier
    /// before it is trimmed.
    /// </summary>
    private List<int> lastDrawnNumbers = new List<int>();
    private List<string> winningCells = new List<string>();
    private bool roundInProgress;
    /// <summary>
    /// Either 1 or 2; here it is used only to choose the "Double"/"Normal" label.
    /// </summary>
    private int multiplier = 1;
    /// <summary>
    /// Last balance known to this screen. RefreshScoreUI subtracts the staged slip from it while
    /// localBetsDirty is set.
    /// </summary>
    private float cachedBalance;
    /// <summary>
    /// Compared with RalraVikGlobals.BalanceRevision in Update to notice balance changes made
    /// elsewhere.
    /// </summary>
    private long observedBalanceRevision;
    /// <summary>
    /// Win waiting for a TAKE or double-up decision; any value above 0 keeps the take/double-up
    /// path open and blocks betting in RefreshBetMarkerUI.
    /// </summary>
    private int cachedWinAmount;
    private BingoState state = BingoState.ReadyForBets;
    /// <summary>
    /// Created on the first submit and kept through retries and failed submits, so a resubmission
    /// sends the same roundId. It is nulled by a successful submit, ClearBets or a slip wipe in
    /// AddBet.
    /// </summary>
    private string activeBetRoundId;
    /// <summary>
    /// True from the first successful stake tap until a successful submit or ClearBets. While set,
    /// Update ignores outside balance changes and GetBalanceRoutine does not overwrite the slip
    /// with the restored round.
    /// </summary>
    private bool localBetsDirty;
    /// <summary>
    /// Set by StartGame during RestoringState; GetBalanceRoutine consumes it once the restore
    /// allows a submit.
    /// </summary>
    private bool submitAfterRestore;

    /// <summary>
    /// ReadyForBets and RequestFailed accept stakes and submits. RestoringState accepts stakes and
    /// queues a Start. AwaitingDoubleUpOrTake accepts only TAKE or BIG/SMALL. The remaining states
    /// block input while a request or reveal runs.
    /// </summary>
    private enum BingoState
    {
        RestoringState,
        ReadyForBets,
        SubmittingBet,
        RevealingResult,
        AwaitingDoubleUpOrTake,
        Settling,
        RequestFailed
    }

    /// <summary>
    /// Trimmed id, or empty when the global id is blank. PlaceBetsRoutine sends the untrimmed
    /// RalraVikGlobals.ServerPlayerId, while double-up, take and balance calls use this form.
    /// </summary>
    private string PlayerGkId => NormalizePlayerId(RalraVikGlobals.ServerPlayerId);
    /// <summary>
    /// All four endpoints (bets placed, double-up, take amount, get balance) are posted under this
    /// base.
    /// </summary>
    private string BingoBaseUrl => Constants.MAINURL + "/user";

    /// <summary>
    /// Wires scene references early and makes sure an animation handler component exists, so the
    /// null-conditional handler calls later have a target.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        AutoWireScene();
        animationHandler = GetComponent<BingoAnimationHandler>();
        if (animationHandler == null)
        {
            animationHandler = gameObject.AddComponent<BingoAnimationHandler>();
        }
    }

    /// <summary>
    /// Runs a second wiring pass, then rebuilds the card layer. It shows the global balance and
    /// enters RestoringState until GetBalanceRoutine answers; stakes may be tapped meanwhile, but
    /// Start is only queued.
    /// </summary>
    private void Start()
    {
        RecoveredGameAudio.Play(GameAudioCue.LobbyMusic);
        AutoWireScene();
        RenderCardNumbers();
        SetGroupActive(finalSlotsGroup, false);
        SetGroupActive(gameButtonsGroup, true);
        SetGroupActive(betButtonsGroup, true);

        // Negative global balances are shown as 0.
        cachedBalance = Mathf.Max(0f, (float)RalraVikGlobals.Balance);
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        state = BingoState.RestoringState;
        RefreshScoreUI(cachedBalance);
        RefreshBetUI();
        SetMessage("Restoring Bingo state...");
        SetWinnerText("0");
        SetBonusText("0");
        animationHandler?.PlayLobbyLoop();

        StartCoroutine(GetBalanceRoutine());
    }

    /// <summary>
    /// Does two things each frame: syncs the displayed balance with outside changes, then turns a
    /// single press into a click on the nearest handled scene object.
    /// </summary>
    private void Update()
    {
        // Skipped while a slip is staged, so a revision bump cannot replace the balance the slip
        // was reserved against. The revision is not recorded then either, so the change is picked
        // up once the slip is submitted or cleared.
        if (!localBetsDirty && observedBalanceRevision != RalraVikGlobals.BalanceRevision)
        {
            observedBalanceRevision = RalraVikGlobals.BalanceRevision;
            cachedBalance = Mathf.Max(0f, (float)RalraVikGlobals.Balance);
            RefreshScoreUI(cachedBalance);
        }

        Vector2 screenPoint;
        // Only the first touch's Began phase or a mouse-button-down counts, so one press triggers
        // one action. Touch is checked before the mouse.
        if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)
        {
            screenPoint = Input.GetTouch(0).position;
        }
        else if (Input.GetMouseButtonDown(0))
        {
            screenPoint = Input.mousePosition;
        }
        else
        {
            return;
        }

        if (Camera.main == null)
        {
            return;
        }

        var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(screenPoint), Mathf.Infinity);
        if (hits == null || hits.Length == 0)
        {
            return;
        }

        // RaycastAll returns hits in no set order, so they are sorted nearest first. The first
        // transform that HandleClickedTransform acts on ends the search.
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (var hit in hits)
        {
            if (HandleClickedTransform(hit.transform))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Stops the round loop audio and every coroutine, so no request or reveal continues after the
    /// screen is disabled. It then releases reservations held under "2".
    /// </summary>
    private void OnDisable()
    {
        RecoveredGameAudio.StopRoundLoop();
        StopAllCoroutines();
        BalanceService.Instance?.ReleaseGameReservations("2");
    }

    /// <summary>
    /// Every alias here routes to AddBet with a zero-based slot index; out-of-range indexes passed
    /// to SelectBet are ignored.
    /// </summary>
    public void AddBet1() => AddBet(0);
    public void AddBet2() => AddBet(1);
    public void AddBet3() => AddBet(2);
    public void AddBet4() => AddBet(3);
    public void AddBet5() => AddBet(4);
    public void AddBet6() => AddBet(5);
    public void SelectBet(int index) => AddBet(index);

    public void BetButton1() => AddBet1();
    public void BetButton2() => AddBet2();
    public void BetButton3() => AddBet3();
    public void BetButton4() => AddBet4();
    public void BetButton5() => AddBet5();
    public void BetButton6() => AddBet6();

    /// <summary>
    /// One Start press serves three cases. During a restore it queues a submit, with a pending win
    /// it cashes out, and otherwise it submits the slip.
    /// </summary>
    public void StartGame()
    {
        if (state == BingoState.RestoringState)
        {
            submitAfterRestore = true;
            SetMessage("Restoring Bingo state...");
            return;
        }

        if (state == BingoState.AwaitingDoubleUpOrTake && cachedWinAmount > 0)
        {
            StartCoroutine(TakeAmountRoutine());
            return;
        }

        StartCoroutine(PlaceBetsRoutine());
    }

    /// <summary>
    /// Aliases for StartGame, the take routine and the two double-up choices. Each starts its own
    /// coroutine, and the state checks inside the routines reject calls made in the wrong state.
    /// </summary>
    public void StartBtn() => StartGame();
    public void StartButton() => StartGame();
    public void TakeAmount() => StartCoroutine(TakeAmountRoutine());
    public void TakeBtn() => TakeAmount();
    public void Small() => StartCoroutine(DoubleUpRoutine("small"));
    public void SmallBtn() => Small();
    public void Big() => StartCoroutine(DoubleUpRoutine("big"));
    public void BigBtn() => Big();

    /// <summary>
    /// Prefers the socket session's own lobby exit and loads the lobby scene directly only when no
    /// session exists.
    /// </summary>
    public void ExitBtn()
    {
        if (RalraVikSocketSession.Instance != null)
        {
            RalraVikSocketSession.Instance.LeaveToLobby();
            return;
        }

        SceneManager.LoadScene("02_MainLobby");
    }

    public void ExitGame() => ExitBtn();

    /// <summary>
    /// Allowed only in the same states that accept stakes. Besides zeroing the slip it drops the
    /// pending roundId and releases the "round" reservation.
    /// </summary>
    public void ClearBets()
    {
        if (state != BingoState.ReadyForBets && state != BingoState.RequestFailed && state != BingoState.RestoringState)
        {
            SetMessage("Bets cannot be cleared during a round.");
            return;
        }

        Array.Clear(betAmounts, 0, betAmounts.Length);
        Array.Clear(resetSlipOnNextTap, 0, resetSlipOnNextTap.Length);
        activeBetRoundId = null;
        localBetsDirty = false;
        BalanceService.Instance?.ReleaseReservation("2", "round");
        RefreshBetUI();
        SetMessage("Bets cleared.");
    }

    /// <summary>
    /// Values below 1 become 1; AddBet still rounds fractional chips.
    /// </summary>
    public void SetChipValue(float value)
    {
        chipValue = Mathf.Max(1f, value);
        SetMessage(string.Format("Chip set to {0:0.##}", chipValue));
    }

    /// <summary>
    /// Adds one chip to a slot, reserving the new slip total with BalanceService before the stake
    /// is recorded. Any refusal leaves betAmounts unchanged.
    /// </summary>
    private void AddBet(int index)
    {
        if (index < 0 || index >= betAmounts.Length)
        {
            return;
        }

        if (state != BingoState.ReadyForBets && state != BingoState.RequestFailed && state != BingoState.RestoringState)
        {
            SetMessage("Finish the current round first.");
            return;
        }

        // Mathf.RoundToInt rounds halves to even, so a chip of 2.5 stakes 2 and 3.5 stakes 4.
        int amount = Mathf.Max(1, Mathf.RoundToInt(chipValue));
        // The first tap after a round wipes every slot, not just the tapped one. It also drops the
        // old roundId.
        if (resetSlipOnNextTap.Any(value => value))
        {
            Array.Clear(betAmounts, 0, betAmounts.Length);
            Array.Clear(resetSlipOnNextTap, 0, resetSlipOnNextTap.Length);
            activeBetRoundId = null;
            RefreshBetUI();
        }

        int proposedSlipTotal = betAmounts[index] + amount;
        // A tap that would push one slot past 5000 is dropped without a message.
        if (proposedSlipTotal > 5000)
        {
            return;
        }

        // Summed after the possible wipe, so a fresh slip starts reserving from 0.
        int currentTotal = betAmounts.Sum();
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetMessage("Loading balance…");
            return;
        }

        // Reserves the whole new slip total rather than the increment. With slots at 10 and 5 and
        // a chip of 1, it asks for 16.
        if (!BalanceService.Instance.TryReserve("2", "round", currentTotal + amount, out string reserveFailure))
        {
            SetMessage(string.IsNullOrWhiteSpace(reserveFailure) ? "Bet amount exceeds available balance." : reserveFailure);
            return;
        }

        betAmounts[index] = proposedSlipTotal;
        resetSlipOnNextTap[index] = false;
        localBetsDirty = true;
        RefreshBetUI();
        SetMessage(string.Format("Added bet to slot {0}.", index + 1));
        animationHandler?.PlayBetTap(index);
        RecoveredGameAudio.Play(GameAudioCue.UIClick);
    }

    /// <summary>
    /// Looks up any reference left unassigned in the inspector by its scene object name.
    /// GameObject.Find only finds active objects, so missing or inactive ones stay null and the
    /// Set* helpers skip them.
    /// </summary>
    private void AutoWireScene()
    {
        if (textsGroup == null) textsGroup = GameObject.Find("Texts");
        if (slotsGroup == null) slotsGroup = GameObject.Find("Slots");
        if (betButtonsGroup == null) betButtonsGroup = GameObject.Find("BetButtons");
        if (gameButtonsGroup == null) gameButtonsGroup = GameObject.Find("GameButtons");
        if (finalSlotsGroup == null) finalSlotsGroup = GameObject.Find("FinalSlots");

        if (scoreText == null) scoreText = FindText("ScoreText");
        if (messageText == null) messageText = FindText("MessageText");
        if (winnerText == null) winnerText = FindText("WinnerText");
        if (bonusText == null) bonusText = FindText("BonusText");

        if (betTexts != null && betTexts.Length >= 6)
        {
            betTexts[0] ??= FindText("BetText1");
            betTexts[1] ??= FindText("BetText2");
            betTexts[2] ??= FindText("BetText3");
            betTexts[3] ??= FindText("BetText4");
            betTexts[4] ??= FindText("BetText5");
            betTexts[5] ??= FindText("BetText6");
        }

        if (finalNumbers != null && finalNumbers.Length >= 6)
        {
            finalNumbers[0] ??= FindChildText("finalNumber1");
            finalNumbers[1] ??= FindChildText("finalNumber2");
            finalNumbers[2] ??= FindChildText("finalNumber3");
            finalNumbers[3] ??= FindChildText("finalNumber4");
            finalNumbers[4] ??= FindChildText("finalNumber5");
            finalNumbers[5] ??= FindChildText("finalNumber6");
        }

        if (indiWinTexts != null && indiWinTexts.Length >= 6)
        {
            indiWinTexts[0] ??= FindText("IndiWinText1");
            indiWinTexts[1] ??= FindText("IndiWinText2");
            indiWinTexts[2] ??= FindText("IndiWinText3");
            indiWinTexts[3] ??= FindText("IndiWinText4");
            indiWinTexts[4] ??= FindText("IndiWinText5");
            indiWinTexts[5] ??= FindText("IndiWinText6");
        }

        if (startGlow == null) startGlow = GameObject.Find("startglow");
        if (takeGlow == null) takeGlow = GameObject.Find("takeglow");
        if (smallGlow == null) smallGlow = GameObject.Find("smallglow");
        if (bigGlow == null) bigGlow = GameObject.Find("bigGlow");

        BindBetInputTargets();
    }

    /// <summary>
    /// For each BetButton1-6 present in the scene, it makes sure a BingoBetInputTarget bound to
    /// that slot index exists. It also forces the collider on and non-trigger so raycasts reach it.
    /// </summary>
    private void BindBetInputTargets()
    {
        for (var index = 0; index < betAmounts.Length; index++)
        {
            var target = GameObject.Find(string.Format("BetButton{0}", index + 1));
            if (target == null)
            {
                continue;
            }

            var componentTarget = target.GetComponent<BingoBetInputTarget>();
            if (componentTarget == null)
            {
                componentTarget = target.AddComponent<BingoBetInputTarget>();
            }

            componentTarget.Configure(this, index);

            var collider = target.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = true;
                collider.isTrigger = false;
            }
        }
    }

    /// <summary>
    /// Returns null when no active object has that name or when the object has no TextMesh.
    /// </summary>
    private static TextMesh FindText(string objectName)
    {
        var go = GameObject.Find(objectName);
        return go != null ? go.GetComponent<TextMesh>() : null;
    }

    /// <summary>
    /// Like FindText, but the TextMesh may sit on the object or any descendant, including inactive
    /// ones.
    /// </summary>
    private static TextMesh FindChildText(string objectName)
    {
        var go = GameObject.Find(objectName);
        return go != null ? go.GetComponentInChildren<TextMesh>(true) : null;
    }

    /// <summary>
    /// Replaces any text under the board object with a single sprite built from the
    /// BingoBaseNumbers texture. Any layer made by an earlier call is removed first.
    /// </summary>
    private void RenderCardNumbers()
    {
        var board = GameObject.Find("nbingoBg");
        if (board == null)
        {
            return;
        }

        // Destroy takes effect at the end of the frame, so these objects still exist for the rest
        // of this call.
        foreach (var oldText in board.GetComponentsInChildren<TextMesh>(true))
        {
            if (oldText != null && oldText.gameObject != board)
            {
                Destroy(oldText.gameObject);
            }
        }

        var oldLayer = board.transform.Find("RecoveredCardNumbers");
        if (oldLayer != null)
        {
            Destroy(oldLayer.gameObject);
        }

        var texture = Resources.Load<Texture2D>("Bingo/BingoBaseNumbers");
        if (texture == null)
        {
            Debug.LogError("BingoBaseNumbers texture is missing.");
            return;
        }

        var layer = new GameObject("RecoveredCardNumbers");
        layer.transform.SetParent(board.transform, false);
        layer.transform.localPosition = new Vector3(0f, 0f, -0.15f);
        // At 100 pixels per unit a texture is width/100 units wide. Scaling by 1024/width makes
        // the sprite 10.24 × 7.20 local units whatever the texture size; a 512 × 360 texture gets
        // scale 2 on both axes.
        layer.transform.localScale = new Vector3(
            texture.width > 0 ? 1024f / texture.width : 1f,
            texture.height > 0 ? 720f / texture.height : 1f,
            1f);

        var renderer = layer.AddComponent<SpriteRenderer>();
        renderer.sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        renderer.sortingOrder = 20;
    }

    /// <summary>
    /// Walks from the hit object up through its parents and acts on the first name that matches.
    /// Returns true when an action ran, which stops Update's hit loop.
    /// </summary>
    private bool HandleClickedTransform(Transform hitTransform)
    {
        if (hitTransform == null)
        {
            return false;
        }

        string name;
        for (var current = hitTransform; current != null; current = current.parent)
        {
            name = current.name;
            // Bet buttons return false at once, so neither they nor their parents trigger a name
            // match and Update moves on to the next hit.
            if (name.StartsWith("BetButton", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Matches are case-insensitive substrings tested in this order, so an object whose
            // name contains both "take" and "big" acts as TAKE.
            if (name.IndexOf("start", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                StartGame();
                return true;
            }

            if (name.IndexOf("take", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TakeAmount();
                return true;
            }

            if (name.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Small();
                return true;
            }

            if (name.IndexOf("big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Big();
                return true;
            }

            if (name.IndexOf("exit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ExitBtn();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Submits the staged slip. On success it stores the drawn result and hands off to
    /// RevealResultRoutine; on failure it ends in RequestFailed.
    /// </summary>
    private IEnumerator PlaceBetsRoutine()
    {
        if (state != BingoState.ReadyForBets && state != BingoState.RequestFailed)
        {
            SetMessage("Round already in progress.");
            animationHandler?.PlayBlockedChoice("start");
            yield break;
        }

        var betSnapshot = SnapshotBets();
        var totalBet = betSnapshot.Sum();
        // The whole slip must total at least 5; an empty slip totals 0 and is refused here.
        if (totalBet < 5)
        {
            SetMessage("Please place at least one bet.");
            animationHandler?.PlayBlockedChoice("start");
            yield break;
        }

        if (string.IsNullOrWhiteSpace(RalraVikGlobals.ServerPlayerId))
        {
            SetMessage("Player GK ID not found.");
            animationHandler?.PlayBlockedChoice("start");
            yield break;
        }

        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetMessage("Loading balance…");
            yield break;
        }

        // The total is reserved again before sending, which confirms the balance still covers the
        // slip even when the taps were reserved earlier.
        if (!BalanceService.Instance.TryReserve("2", "round", totalBet, out string reserveFailure))
        {
            SetMessage(string.IsNullOrWhiteSpace(reserveFailure) ? "Bet amount exceeds available balance." : reserveFailure);
            yield break;
        }

        roundInProgress = true;
        state = BingoState.SubmittingBet;
        RefreshBetMarkerUI();
        SetMessage("Placing bets...");
        var payload = new BingoBetRequest
        {
            gkId = RalraVikGlobals.ServerPlayerId,
            target_bet = betSnapshot,
            roundId = activeBetRoundId ?? (activeBetRoundId = string.Format("bingo-{0:N}", System.Guid.NewGuid()))
        };
        Debug.Log(string.Format(
            "[Bingo] submitting bets gkId={0} slips=[{1}] total={2} roundId={3}",
            PlayerGkId,
            string.Join(",", betSnapshot),
            totalBet,
            activeBetRoundId));
        // Up to three attempts. Only transient failures are retried, after 0.35 s and then 0.70 s
        // of real time; any other failure ends the routine on the first attempt.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using (var request = CreateJsonPost(BingoBaseUrl + "/bingoBetsPlaced", payload))
            {
                Debug.Log($"[Bingo] POST bingoBetsPlaced body={System.Text.Encoding.UTF8.GetString(request.uploadHandler.data)} attempt={attempt + 1}");
                yield return request.SendWebRequest();
                Debug.Log($"[Bingo] POST bingoBetsPlaced responseCode={request.responseCode} result={request.result} error={request.error} body={request.downloadHandler?.text}");

                if (!IsRequestSuccessful(request))
                {
                    if (IsTransientRequestFailure(request) && attempt < 2)
                    {
                        yield return new WaitForSecondsRealtime(0.35f * (attempt + 1));
                        continue;
                    }

                    roundInProgress = false;
                    state = BingoState.RequestFailed;
                    RefreshBetMarkerUI();
                    string failureMessage = ReadServerMessage(request);
                    // On a 409 the reservation is kept and server state is reloaded through
                    // GetBalanceRoutine. Every other failure releases the reservation.
                    if (request.responseCode == 409)
                    {
                        SetMessage(failureMessage);
                        yield return GetBalanceRoutine();
                    }
                    else
                    {
                        BalanceService.Instance?.ReleaseReservation("2", "round");
                        SetMessage("Bet failed: " + failureMessage);
                    }
                    yield break;
                }

                // Parsed into a JObject first so the code can tell whether a "point" field was
                // present at all, which ToObject's default of 0 would hide.
                var responseRoot = JObject.Parse(request.downloadHandler.text);
                var betResponse = responseRoot.ToObject<BingoBetPlacedResponse>();
                if (betResponse == null || betResponse.data == null)
                {
                    roundInProgress = false;
                    state = BingoState.RequestFailed;
                    BalanceService.Instance?.ReleaseReservation("2", "round");
                    RefreshBetMarkerUI();
                    SetMessage("Bet failed: invalid response.");
                    yield break;
                }

                lastDrawnNumbers = betResponse.data.bingo ?? new List<int>();
                // At least six values are required: five drawn numbers plus the multiplier flag at
                // index 5.
                if (lastDrawnNumbers.Count < 6)
                {
                    roundInProgress = false;
                    state = BingoState.RequestFailed;
                    BalanceService.Instance?.ReleaseReservation("2", "round");
                    RefreshBetMarkerUI();
                    SetMessage("Bet failed: incomplete Bingo result.");
                    yield break;
                }

                // A sixth value of exactly 2 means double; any other value means normal.
                multiplier = lastDrawnNumbers[5] == 2 ? 2 : 1;
                lastDrawnNumbers = lastDrawnNumbers.Take(5).ToList();
                cachedWinAmount = Mathf.Max(0, betResponse.data.win_amount);
                // The balance counts as reported when "point" appears either inside "data" or at
                // the root.
                bool balanceReported = responseRoot["data"]?["point"] != null || responseRoot["point"] != null;
                cachedBalance = balanceReported
                    ? Mathf.Max(0f, betResponse.data.point)
                    : Mathf.Max(0f, (float)RalraVikGlobals.Balance);
                winningCells = betResponse.data.winning_cells ?? new List<string>();
                activeBetRoundId = null;
                localBetsDirty = false;
                Array.Clear(resetSlipOnNextTap, 0, resetSlipOnNextTap.Length);
                // A reported balance is committed as the new value. Otherwise the reservation is
                // committed and a wallet refresh is requested.
                if (balanceReported)
                {
                    BalanceService.Instance?.CommitReservation("2", "round", cachedBalance);
                }
                else
                {
                    BalanceService.Instance?.CommitReservation("2", "round");
                    BalanceService.Instance?.Refresh("bingo-bet-missing-balance");
                }

                RefreshBetUI();
                SetGroupActive(finalSlotsGroup, true);
                RefreshScoreUI(cachedBalance);
                SetBonusText("0");
                SetMessage("YOUR MINIMUM BET IS 5");
                SetWinnerText("0");

                animationHandler?.ClearNumberHighlights();
                animationHandler?.PlayRoundStart();
                // The reveal runs as its own coroutine and this routine ends, so state stays
                // SubmittingBet until the reveal sets RevealingResult.
                StartCoroutine(RevealResultRoutine());
                yield break;
            }
        }
    }

    /// <summary>
    /// Plays the drawn result out over time. It stops slots 0-4 one by one with their numbers, then
    /// slot 5 with the multiplier label, then decides the next state from cachedWinAmount.
    /// </summary>
    private IEnumerator RevealResultRoutine()
    {
        state = BingoState.RevealingResult;
        ClearResultUI();
        animationHandler?.ClearNumberHighlights();
        animationHandler?.PlayResultSlots();
        RecoveredGameAudio.PlayRoundLoop(true);
        yield return new WaitForSecondsRealtime(initialResultRollDuration);

        // Caps the loop at five even if more numbers were stored, and runs fewer times if fewer
        // are present.
        int settledSlots = Mathf.Min(5, lastDrawnNumbers.Count);
        for (int index = 0; index < settledSlots; index++)
        {
            animationHandler?.StopResultSlot(index);
            RecoveredGameAudio.Play(GameAudioCue.ReelStop);
            if (finalNumbers != null && index < finalNumbers.Length && finalNumbers[index] != null)
            {
                finalNumbers[index].text = lastDrawnNumbers[index].ToString();
            }

            animationHandler?.ShowNumberHighlight(lastDrawnNumbers[index]);
            yield return new WaitForSecondsRealtime(resultRevealInterval);
        }

        animationHandler?.StopResultSlot(5);
        RecoveredGameAudio.StopRoundLoop();
        RecoveredGameAudio.Play(GameAudioCue.ReelStop);
        if (finalNumbers != null && finalNumbers.Length >= 6 && finalNumbers[5] != null)
        {
            finalNumbers[5].text = multiplier == 2 ? "Double" : "Normal";
        }

        yield return new WaitForSecondsRealtime(resultRevealInterval);

        animationHandler?.SetWinningHighlights(winningCells);
        SetBonusText("0");
        SetWinnerText(cachedWinAmount.ToString());
        SetMessage(cachedWinAmount > 0 ? "Choose BIG, SMALL, or TAKE." : "Game over. Press Bet or Start.");
        RecoveredGameAudio.Play(cachedWinAmount > 0 ? GameAudioCue.RoundResult : GameAudioCue.LossReaction);
        yield return new WaitForSecondsRealtime(0.25f);
        // A win keeps the round open for TAKE or double-up; no win goes straight back to
        // ReadyForBets.
        roundInProgress = cachedWinAmount > 0;
        state = cachedWinAmount > 0 ? BingoState.AwaitingDoubleUpOrTake : BingoState.ReadyForBets;

        // Marks every slip for reset, so the finished round's stakes stay visible until the next
        // tap.
        PrepareSlipBetsForNextRound();
        RefreshBetMarkerUI();
    }

    /// <summary>
    /// Sends a BIG or SMALL call on the pending win and replaces cachedWinAmount with the server's
    /// result; a result of 0 ends the round.
    /// </summary>
    private IEnumerator DoubleUpRoutine(string choice)
    {
        if (state != BingoState.AwaitingDoubleUpOrTake || cachedWinAmount <= 0)
        {
            SetMessage("Nothing to double.");
            animationHandler?.PlayBlockedChoice(choice);
            yield break;
        }

        if (string.IsNullOrWhiteSpace(PlayerGkId))
        {
            SetMessage("Player GK ID not found.");
            animationHandler?.PlayBlockedChoice(choice);
            yield break;
        }

        // Settling blocks a second double-up or a take while this request is in flight.
        state = BingoState.Settling;
        RefreshBetMarkerUI();
        var payload = new BingoDoubleUpRequest
        {
            gkId = PlayerGkId,
            double_Up = choice
        };

        SetMessage("Double-up (" + choice + ")...");
        using (var request = CreateJsonPost(BingoBaseUrl + "/bingoDoubleUp", payload))
        {
            yield return request.SendWebRequest();

            // A failed request or unreadable body returns to AwaitingDoubleUpOrTake with the win
            // unchanged, so the player can try again.
            if (!IsRequestSuccessful(request))
            {
                state = BingoState.AwaitingDoubleUpOrTake;
                RefreshBetMarkerUI();
                SetMessage("Double-up failed: " + request.error);
                yield break;
            }

            var response = JsonConvert.DeserializeObject<BingoDoubleUpResponse>(request.downloadHandler.text);
            if (response == null || response.data == null)
            {
                state = BingoState.AwaitingDoubleUpOrTake;
                RefreshBetMarkerUI();
                SetMessage("Double-up failed: invalid response.");
                yield break;
            }

            cachedWinAmount = Mathf.Max(0, response.data.win_amount);
            SetBonusText("0");
            SetWinnerText(cachedWinAmount.ToString());
            SetMessage(string.Format("Double number: {0} | Win: {1}", response.data.double_up_number, cachedWinAmount));
            animationHandler?.PlayDoubleUp(choice);
            RecoveredGameAudio.Play(cachedWinAmount > 0 ? GameAudioCue.RoundResult : GameAudioCue.LossReaction);
            state = cachedWinAmount > 0 ? BingoState.AwaitingDoubleUpOrTake : BingoState.ReadyForBets;
            roundInProgress = cachedWinAmount > 0;
            RefreshBetMarkerUI();
        }
    }

    /// <summary>
    /// Cashes out the pending win. The server's balance is applied to BalanceService first, then
    /// the count-up animation runs, then the screen resets for new bets.
    /// </summary>
    private IEnumerator TakeAmountRoutine()
    {
        if (state != BingoState.AwaitingDoubleUpOrTake || cachedWinAmount <= 0)
        {
            SetMessage("Nothing to take.");
            animationHandler?.PlayBlockedChoice("take");
            yield break;
        }

        if (string.IsNullOrWhiteSpace(PlayerGkId))
        {
            SetMessage("Player GK ID not found.");
            animationHandler?.PlayBlockedChoice("take");
            yield break;
        }

        state = BingoState.Settling;
        RefreshBetMarkerUI();
        SetMessage("Cashing out...");
        var payload = new BingoGkRequest
        {
            gkId = PlayerGkId
        };

        using (var request = CreateJsonPost(BingoBaseUrl + "/bingoTakeAmount", payload))
        {
            yield return request.SendWebRequest();

            if (!IsRequestSuccessful(request))
            {
                state = BingoState.AwaitingDoubleUpOrTake;
                RefreshBetMarkerUI();
                SetMessage("Take amount failed: " + request.error);
                yield break;
            }

            var responseRoot = JObject.Parse(request.downloadHandler.text);
            // Without a balance in the response the win is still taken: the round ends and a
            // wallet refresh brings the balance.
            if (responseRoot["data"]?["point"] == null && responseRoot["point"] == null)
            {
                BalanceService.Instance?.Refresh("bingo-take-missing-balance");
                roundInProgress = false;
                cachedWinAmount = 0;
                state = BingoState.ReadyForBets;
                RefreshBetMarkerUI();
                SetMessage("Balance response did not include a balance.");
                yield break;
            }

            var response = responseRoot.ToObject<BingoBalanceResponse>();
            // A body that ToObject cannot map leaves the win pending for another TAKE.
            if (response == null)
            {
                state = BingoState.AwaitingDoubleUpOrTake;
                RefreshBetMarkerUI();
                SetMessage("Take amount failed: invalid response.");
                yield break;
            }

            // Captured before the animation, because the fields they copy are reset only after it
            // ends.
            int takenAmount = cachedWinAmount;
            float fromBalance = cachedBalance;
            float settledBalance = Mathf.Max(0f, response.point);
            BalanceService.Instance?.ApplyAuthoritativeBalance(
                settledBalance,
                BalanceWriteSource.WalletSettlement);
            roundInProgress = false;
            animationHandler?.PlayCashout();
            SetMessage("Adding winnings to balance...");
            yield return AnimateBalanceTransferRoutine(fromBalance, settledBalance, takenAmount);

            cachedBalance = settledBalance;
            cachedWinAmount = 0;
            RefreshScoreUI(cachedBalance);
            RefreshBetUI();
            SetBonusText("0");
            SetWinnerText("0");
            SetMessage("Amount added to point.");
            ResetRoundVisuals();
            RecoveredGameAudio.Play(GameAudioCue.Win);
            state = BingoState.ReadyForBets;
            RefreshBetMarkerUI();
        }
    }

    /// <summary>
    /// Counts the score up and the win down together. With balances 100 to 150, a 50 win and
    /// default settings, it runs 50 steps of 0.025 s; at step 25 the score shows 125 and the win
    /// shows 25.
    /// </summary>
    private IEnumerator AnimateBalanceTransferRoutine(float fromBalance, float toBalance, int winAmount)
    {
        float balanceDelta = Mathf.Max(0f, toBalance - fromBalance);
        // At least one step even when the balance did not rise, since balanceDelta is floored at
        // 0.
        int atomicSteps = Mathf.Max(1, Mathf.CeilToInt(balanceDelta));
        // Large transfers are capped. A rise of 500 still takes at most 120 steps, each about
        // 0.0104 s at the default duration.
        int visualSteps = Mathf.Min(atomicSteps, Mathf.Max(1, maximumBalanceTransferSteps));
        float stepDelay = Mathf.Max(0.001f, balanceTransferDuration / visualSteps);
        for (int step = 1; step <= visualSteps; step++)
        {
            float progress = step / (float)visualSteps;
            float displayedBalance = Mathf.Lerp(fromBalance, toBalance, progress);
            int remainingWin = Mathf.Max(0, Mathf.CeilToInt(winAmount * (1f - progress)));

            RefreshScoreUI(displayedBalance);
            SetWinnerText(remainingWin.ToString());
            SetBonusText("0");
            yield return new WaitForSecondsRealtime(stepDelay);
        }

        // Sets the exact final values, since the step loop works from interpolated floats.
        RefreshScoreUI(toBalance);
        SetWinnerText("0");
        SetBonusText("0");
    }

    /// <summary>
    /// Restores server-side state: balance, any pending win and, when present, the last round's
    /// stakes and drawn numbers. It ends in ReadyForBets, AwaitingDoubleUpOrTake or RequestFailed.
    /// </summary>
    private IEnumerator GetBalanceRoutine()
    {
        if (string.IsNullOrWhiteSpace(PlayerGkId))
        {
            state = BingoState.RequestFailed;
            SetMessage("Player GK ID not found.");
            RefreshBetMarkerUI();
            yield break;
        }

        var payload = new BingoGkRequest
        {
            gkId = PlayerGkId
        };

        using (var request = CreateJsonPost(BingoBaseUrl + "/bingoGetBalance", payload))
        {
            yield return request.SendWebRequest();

            if (!IsRequestSuccessful(request))
            {
                state = BingoState.RequestFailed;
                SetMessage("Could not restore Bingo state: " + ReadServerMessage(request));
                RefreshBetMarkerUI();
                yield break;
            }

            var balanceResponse = JsonConvert.DeserializeObject<BingoBalanceResponse>(request.downloadHandler.text);
            if (balanceResponse == null)
            {
                state = BingoState.RequestFailed;
                SetMessage("Could not restore Bingo state.");
                RefreshBetMarkerUI();
                yield break;
            }

            cachedBalance = Mathf.Max(0f, balanceResponse.point);
            cachedWinAmount = Mathf.Max(0, balanceResponse.win_amount);
            StoreBalance(cachedBalance);
            RefreshScoreUI(cachedBalance);

            // The last round is shown only when no slip is staged and at least five drawn numbers
            // came back, so a slip in progress is never overwritten.
            if (!localBetsDirty &&
                balanceResponse.round != null && balanceResponse.round.drawn != null && balanceResponse.round.drawn.Count >= 5)
            {
                for (int index = 0; index < betAmounts.Length; index++)
                {
                    betAmounts[index] = balanceResponse.round?.bets != null && index < balanceResponse.round.bets.Count
                        ? Mathf.Max(0, balanceResponse.round.bets[index])
                        : 0;
                    // Restored stakes are shown but marked for reset, so the first tap starts a
                    // fresh slip.
                    resetSlipOnNextTap[index] = true;
                }

                lastDrawnNumbers = balanceResponse.round.drawn.Take(5).ToList();
                multiplier = balanceResponse.round.multiplier == 2 ? 2 : 1;
                winningCells = balanceResponse.round.winning_cells ?? new List<string>();
                RefreshBetUI();
                RestoreRoundVisuals();
            }

            // A pending win takes priority and puts the screen straight into the TAKE/double-up
            // choice.
            if (cachedWinAmount > 0)
            {
                roundInProgress = true;
                state = BingoState.AwaitingDoubleUpOrTake;
                SetBonusText("0");
                SetWinnerText(cachedWinAmount.ToString());
                SetMessage("Previous win waiting. Press TAKE to collect, or choose BIG/SMALL.");
            }
            else
            {
                roundInProgress = false;
                state = BingoState.ReadyForBets;
                SetBonusText("0");
                SetWinnerText("0");
                SetMessage("YOUR MINIMUM BET IS 5");
            }

            RefreshBetMarkerUI();
            // A Start queued during the restore runs now, but only when betting is open and the
            // slip totals at least 5. Otherwise the flag stays set for a later restore.
            if (submitAfterRestore && state == BingoState.ReadyForBets && betAmounts.Sum() >= 5)
            {
                submitAfterRestore = false;
                StartCoroutine(PlaceBetsRoutine());
            }
        }
    }

    /// <summary>
    /// Returns an independent copy that is both summed and sent as target_bet.
    /// </summary>
    private int[] SnapshotBets()
    {
        var snapshot = new int[betAmounts.Length];
        Array.Copy(betAmounts, snapshot, betAmounts.Length);
        return snapshot;
    }

    /// <summary>
    /// Redraws a finished round at once, without timing. Slot numbers, the multiplier label and the
    /// number and winning-cell highlights are set directly.
    /// </summary>
    private void RestoreRoundVisuals()
    {
        SetGroupActive(finalSlotsGroup, true);
        ClearResultUI();

        for (int index = 0; index < lastDrawnNumbers.Count && index < 5 && index < finalNumbers.Length; index++)
        {
            animationHandler?.StopResultSlot(index);
            if (finalNumbers[index] != null)
            {
                finalNumbers[index].text = lastDrawnNumbers[index].ToString();
            }
        }

        if (finalNumbers.Length >= 6 && finalNumbers[5] != null)
        {
            animationHandler?.StopResultSlot(5);
            finalNumbers[5].text = multiplier == 2 ? "Double" : "Normal";
        }

        animationHandler?.ShowNumberHighlights(lastDrawnNumbers);
        animationHandler?.SetWinningHighlights(winningCells);
    }

    /// <summary>
    /// Rewrites all bet labels, then refreshes the markers and the score, since both depend on the
    /// slip.
    /// </summary>
    private void RefreshBetUI()
    {
        for (int index = 0; index < betTexts.Length; index++)
        {
            if (betTexts[index] != null)
            {
                betTexts[index].text = betAmounts[index].ToString();
            }
        }

        RefreshBetMarkerUI();
        RefreshScoreUI(cachedBalance);
    }

    /// <summary>
    /// Betting is open only with no pending win and in ReadyForBets or RequestFailed. The start
    /// glow also needs a slip total of at least 5, and the other three glows share the
    /// pending-choice flag.
    /// </summary>
    private void RefreshBetMarkerUI()
    {
        bool canBet = cachedWinAmount <= 0 && (state == BingoState.ReadyForBets || state == BingoState.RequestFailed);
        for (int index = 0; index < betAmounts.Length; index++)
        {
            animationHandler?.SetBetMarkerState(index, betAmounts[index] > 0, canBet);
        }

        int totalBet = betAmounts.Sum();
        bool canStart = canBet && totalBet >= 5;
        bool hasActiveChoice = state == BingoState.AwaitingDoubleUpOrTake && cachedWinAmount > 0;
        animationHandler?.SetActionGlowState(canStart, hasActiveChoice, hasActiveChoice, hasActiveChoice);
    }

    private void ClearResultUI()
    {
        for (int index = 0; index < finalNumbers.Length; index++)
        {
            if (finalNumbers[index] != null)
            {
                finalNumbers[index].text = string.Empty;
            }
        }
    }

    /// <summary>
    /// Returns the table to the idle look after a cash-out and marks the slip for reset.
    /// </summary>
    private void ResetRoundVisuals()
    {
        RecoveredGameAudio.StopRoundLoop();
        SetGroupActive(finalSlotsGroup, false);
        animationHandler?.ClearNumberHighlights();
        animationHandler?.PlayLobbyLoop();
        PrepareSlipBetsForNextRound();
    }

    private void PrepareSlipBetsForNextRound()
    {
        for (int index = 0; index < resetSlipOnNextTap.Length; index++)
        {
            resetSlipOnNextTap[index] = true;
        }

        RefreshBetUI();
    }

    /// <summary>
    /// While a slip is staged the score shows the balance minus staged stakes, floored at 0; a 100
    /// balance with 10 staged shows 90.
    /// </summary>
    private void RefreshScoreUI(float balance)
    {
        if (scoreText != null)
        {
            float displayedBalance = localBetsDirty
                ? Mathf.Max(0f, balance - betAmounts.Sum())
                : balance;
            scoreText.text = displayedBalance.ToString("0.##");
        }
    }

    private void SetMessage(string message)
    {
        if (messageText != null)
        {
            messageText.text = message ?? string.Empty;
        }
    }

    private void SetWinnerText(string value)
    {
        if (winnerText != null)
        {
            winnerText.text = value ?? string.Empty;
        }
    }

    private void SetBonusText(string value)
    {
        if (bonusText != null)
        {
            bonusText.text = value ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns empty for null or whitespace input and otherwise trims the value.
    /// </summary>
    private static string NormalizePlayerId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    /// <summary>
    /// Parses the stored "points_decimal" string with the invariant culture, so "12.5" reads the
    /// same on every locale. A missing or unparsable value falls back to the global balance, and
    /// both paths floor at 0.
    /// </summary>
    private static float ReadStoredBalance()
    {
        string stored = PlayerPrefs.GetString("points_decimal", string.Empty);
        if (float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            return Mathf.Max(0f, value);
        }

        return Mathf.Max(0f, (float)RalraVikGlobals.Balance);
    }

    /// <summary>
    /// Pushes a restored balance to BalanceService, floored at 0 and tagged as a game-state
    /// restore.
    /// </summary>
    private static void StoreBalance(float value)
    {
        value = Mathf.Max(0f, value);
        BalanceService.Instance?.ApplyAuthoritativeBalance(value, BalanceWriteSource.GameStateRestore);
    }

    /// <summary>
    /// Requires a completed transfer and a 2xx code.
    /// </summary>
    private static bool IsRequestSuccessful(UnityWebRequest request)
    {
        return request.result == UnityWebRequest.Result.Success &&
               request.responseCode >= 200 &&
               request.responseCode < 300;
    }

    /// <summary>
    /// Connection errors and 502, 503 or 504 responses count as transient; any other code,
    /// including other 5xx values, does not.
    /// </summary>
    private static bool IsTransientRequestFailure(UnityWebRequest request)
    {
        return request.result == UnityWebRequest.Result.ConnectionError
            || (request.result == UnityWebRequest.Result.ProtocolError
                && (request.responseCode == 502 || request.responseCode == 503 || request.responseCode == 504));
    }

    /// <summary>
    /// Prefers a non-blank "message" from the JSON body. Otherwise it falls back to the request
    /// error, or "Request failed." when that is blank too; a body that fails to deserialize also
    /// falls back.
    /// </summary>
    private static string ReadServerMessage(UnityWebRequest request)
    {
        string fallback = string.IsNullOrWhiteSpace(request.error) ? "Request failed." : request.error;
        if (request.downloadHandler == null || string.IsNullOrWhiteSpace(request.downloadHandler.text))
        {
            return fallback;
        }

        try
        {
            var response = JsonConvert.DeserializeObject<BingoErrorResponse>(request.downloadHandler.text);
            return string.IsNullOrWhiteSpace(response?.message) ? fallback : response.message;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Builds a JSON POST with a buffered download handler. Callers own the request and dispose it
    /// through their using blocks. The bearer header is added only when an auth token is set.
    /// </summary>
    private static UnityWebRequest CreateJsonPost(string url, object payload)
    {
        string json = JsonConvert.SerializeObject(payload);
        var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");

        if (!string.IsNullOrWhiteSpace(RalraVikGlobals.AuthToken))
        {
            request.SetRequestHeader("Authorization", "Bearer " + RalraVikGlobals.AuthToken);
        }

        return request;
    }

    /// <summary>
    /// Null-tolerant toggle, so groups that were never wired are skipped.
    /// </summary>
    private static void SetGroupActive(GameObject obj, bool active)
    {
        if (obj != null)
        {
            obj.SetActive(active);
        }
    }
}
