/*
 * Runs the client side of a three-tier number game: the player stakes chips on single, double and
 * triple boards, and the server runs the rounds. Server snapshots on game:state set the clock
 * offset, round id, phase, result and confirmed bets, and OnState replays them on screen. Replies
 * on game:event and game:command:ack commit or roll back the stake reserved in BalanceService
 * under the "round" key. Update reads each click or touch, resolves it to a named control through
 * raycasts, and HandleClick routes it to chip, bet, cancel, confirm and take actions, each gated
 * by BettingWindowOpen. The spin, result reveal, board zoom and win-to-score transfer run as frame
 * updates or coroutines that share the flags confirmed, commandPending, spinning,
 * resultWheelZoomed and pendingPayout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalraVik.Audio;
using RalraVik.Games.Runtime;
using RalraVik.Networking;
using Newtonsoft.Json.Linq;
using SocketIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RalraVik.Games.TripleFun.Runtime;

/// <summary>
/// Unity runs the Awake and Update of components with a lower execution order first, so these scene
/// lookups and this per-frame state run before scripts on the default order of zero.
/// </summary>
[DefaultExecutionOrder(-9000)]
public sealed class TripleFun : MonoBehaviour
{
    /// <summary>
    /// Marker backgrounds handed unchanged to TripleFunBetMarkerPresenter in Awake.
    /// </summary>
    [SerializeField] private Sprite blueBetBackground;
    [SerializeField] private Sprite redBetBackground;

    /// <summary>
    /// Source texture for the pink timer sprite and the six action-button sprites cut at runtime;
    /// when it is unset, none of those sprites are created.
    /// </summary>
    [SerializeField] private Texture2D tripleFunAtlas;
    /// <summary>
    /// Which bet board is zoomed to the foreground; None is the normal view with every board in
    /// place.
    /// </summary>
    private enum BetBoard
    {
        None,
        Single,
        Double,
        Triple
    }

    /// <summary>
    /// Channel id used for every subscription, command and balance reservation of this game.
    /// </summary>
    private const string GameId = "6";
    /// <summary>
    /// Smallest board total that may be sent, both by BetOk and by the automatic confirm in Update.
    /// </summary>
    private const double MinimumTotalBet = 5d;
    /// <summary>
    /// Cap passed to TripleFunBetBoard.TryGetNext for the amount on any one marker.
    /// </summary>
    private const double MaximumBetPerMarker = 5000d;
    /// <summary>
    /// Seconds before the betting deadline from which Update sends unconfirmed bets worth at least
    /// the minimum, once per round.
    /// </summary>
    private const float AutoConfirmWindowSeconds = 15f;
    /// <summary>
    /// Final seconds of betting in which local edits are closed; BettingWindowOpen needs more time
    /// than this to remain.
    /// </summary>
    private const float ServerBetLockSeconds = 10f;
    /// <summary>
    /// Only these values are accepted from Coin_ or Chip_ controls, and SelectChip walks them to
    /// resize the chip controls.
    /// </summary>
    private static readonly int[] ChipValues = { 1, 5, 10, 50, 100, 500, 1000, 5000 };

    /// <summary>
    /// Current round's stakes keyed by bet index: below 1000 is a single number, 1000 to 1999 is a
    /// double number plus 1000, and 2000 and above is a triple number plus 2000, so 2345 is triple
    /// 345.
    /// </summary>
    private readonly Dictionary<int, double> bets = new Dictionary<int, double>();
    /// <summary>
    /// Copy of the last settled or confirmed stakes that BetOk can put back as PREVIOUS BET.
    /// </summary>
    private readonly Dictionary<int, double> previousBets = new Dictionary<int, double>();
    /// <summary>
    /// Scale each chip and hundreds tab had when first seen, so enlargement for selection is
    /// applied to the original size and never compounds.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> authoredControlScales = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Green overlay built on first use for each winning cell and reused in later rounds.
    /// </summary>
    private readonly Dictionary<GameObject, SpriteRenderer> winningCellHighlights = new Dictionary<GameObject, SpriteRenderer>();
    /// <summary>
    /// Sorting order each board renderer had when first brought forward, used to put it back on
    /// zoom out.
    /// </summary>
    private readonly Dictionary<Renderer, int> authoredBoardSortingOrders = new Dictionary<Renderer, int>();
    /// <summary>
    /// Draws the stake markers on the board cells; it is cleared together with bets on each reset.
    /// </summary>
    private TripleFunBetMarkerPresenter betMarkers;
    /// <summary>
    /// Shared socket session; when no instance exists, Start subscribes to nothing.
    /// </summary>
    private RalraVikSocketSession session;
    /// <summary>
    /// Round of the latest accepted snapshot; a change resets the board in OnState.
    /// </summary>
    private string roundId = string.Empty;
    private string previousRoundId = string.Empty;
    /// <summary>
    /// Server phase string; the code reacts to betting, spinning and result, and OnState writes it
    /// last so its branches can detect transitions.
    /// </summary>
    private string phase = "connecting";
    /// <summary>
    /// Drops snapshots by their server time before any of their state is applied.
    /// </summary>
    private readonly ServerSnapshotGuard snapshotGuard = new ServerSnapshotGuard(250L);
    /// <summary>
    /// Lets OnState play the win or lose cue at most once per visible round.
    /// </summary>
    private readonly RoundOutcomeAudioGate outcomeAudioGate = new RoundOutcomeAudioGate();
    /// <summary>
    /// Server-clock milliseconds that bound the current phase; during spinning they set the spin
    /// duration.
    /// </summary>
    private long phaseStartedAt;
    private long phaseDeadline;
    /// <summary>
    /// Server-clock milliseconds of the betting window; the timer and BettingWindowOpen count down
    /// to bettingDeadline.
    /// </summary>
    private long bettingStartedAt;
    private long bettingDeadline;
    /// <summary>
    /// Server time minus local time at the last accepted snapshot, added to the local clock
    /// wherever a server time is compared.
    /// </summary>
    private long clockOffset;
    /// <summary>
    /// Wallet amount last taken from the server or BalanceService, kept at zero or above by every
    /// assignment except the take paths, which copy the server value.
    /// </summary>
    private double balance;
    /// <summary>
    /// Last RalraVikGlobals.BalanceRevision seen, so SyncGlobalBalance reacts only to changes.
    /// </summary>
    private long observedBalanceRevision;
    /// <summary>
    /// Amount shown in ScoreText while a win is held back or being transferred.
    /// </summary>
    private double displayedBalance;
    /// <summary>
    /// Win amount waiting in the WIN field for TAKE; while it is positive, betting is closed and
    /// balance refreshes leave the score alone.
    /// </summary>
    private double pendingPayout;
    /// <summary>
    /// Chip amount added per cell click; SelectChip changes it.
    /// </summary>
    private double selectedChip = 10d;
    // The balance the server's take result reports; the win's transfer to the score ends on it.
    private double takeTargetBalance;
    /// <summary>
    /// True once the server has accepted this round's bets; adding, cancelling and confirming are
    /// refused while it is set.
    /// </summary>
    private bool confirmed;
    /// <summary>
    /// True from sending a command until a game:event, a failed ack, a snapshot with a bet, a new
    /// round or the end of a take transfer clears it; it blocks bet edits and further commands.
    /// </summary>
    private bool commandPending;
    private bool spinning;
    /// <summary>
    /// Round for which Update already fired the automatic confirm, so that confirm fires at most
    /// once per round.
    /// </summary>
    private string autoConfirmedRoundId = string.Empty;
    /// <summary>
    /// True while the result spin or reveal owns the wheel zoom; clicks are ignored and LateUpdate
    /// leaves the wheel transform alone.
    /// </summary>
    private bool resultWheelZoomed;
    private Coroutine resultRevealRoutine;
    private Coroutine takeTransferRoutine;
    private Coroutine groupHighlightRoutine;
    private SpriteRenderer highlightedGroupControl;
    /// <summary>
    /// Last whole second that played the countdown tick; -1 outside betting.
    /// </summary>
    private int lastCountdownSecond = -1;
    private string lastStatusMessage;
    /// <summary>
    /// Round whose winning payout was already moved into pendingPayout, so later snapshots of that
    /// round repeat the step only if the payout grows.
    /// </summary>
    private string lastSettledRoundId = string.Empty;
    /// <summary>
    /// Round for which the spin loop sound was started, so the loop never starts twice for the same
    /// round.
    /// </summary>
    private string spinAudioRoundId = string.Empty;
    /// <summary>
    /// Frame and control of the last handled click; a second report of the same control in that
    /// frame, such as mouse and touch together, is dropped.
    /// </summary>
    private int lastHandledFrame = -1;
    private string lastHandledControl = string.Empty;

    /// <summary>
    /// Whether spins zoom the wheel and bets zoom their board; the WheelZoom buttons toggle it.
    /// </summary>
    private bool wheelZoomEnabled = true;
    /// <summary>
    /// The side-control coordinates below replace only X and Y; Z stays at each control's scene
    /// value read in Awake.
    /// </summary>
    [Header("Side-control positions")]
    [Tooltip("Local X/Y position of Cancel Bet in the normal, unzoomed view.")]
    [SerializeField] private Vector2 cancelBetNormalPosition = new Vector2(-13.20f, -12.12f);
    [Tooltip("Local X/Y position of Cancel Specific Bet in the normal, unzoomed view.")]
    [SerializeField] private Vector2 cancelSpecificBetNormalPosition = new Vector2(13.70f, -12.02f);
    [Tooltip("Local X/Y position of the timer in the normal, unzoomed view.")]
    [SerializeField] private Vector2 timerNormalPosition = new Vector2(0.00f, 13.35f);
    [Tooltip("Local X/Y position of Cancel Bet while the Double panel is zoomed.")]
    [SerializeField] private Vector2 cancelBetLeftZoomPosition = new Vector2(-22.00f, -1.90f);
    [Tooltip("Local X/Y position of Cancel Bet while the Triple panel is zoomed.")]
    [SerializeField] private Vector2 cancelBetRightZoomPosition = new Vector2(22.00f, 0.60f);
    [Tooltip("Local X/Y position of Cancel Specific Bet while the Double panel is zoomed.")]
    [SerializeField] private Vector2 cancelSpecificBetLeftZoomPosition = new Vector2(-22.00f, 0.60f);
    [Tooltip("Local X/Y position of Cancel Specific Bet while the Triple panel is zoomed.")]
    [SerializeField] private Vector2 cancelSpecificBetRightZoomPosition = new Vector2(22.00f, -1.90f);
    [Tooltip("Local X/Y position of the timer while the Double panel is zoomed.")]
    [SerializeField] private Vector2 timerLeftZoomPosition = new Vector2(-21.00f, 4.50f);
    [Tooltip("Local X/Y position of the timer while the Triple panel is zoomed.")]
    [SerializeField] private Vector2 timerRightZoomPosition = new Vector2(21.00f, 4.50f);

    /// <summary>
    /// Winning numbers of the round: triple is 0 to 999, and after StartSpin double and single are
    /// its last two digits and its last digit.
    /// </summary>
    private int resultSingle;
    private int resultDouble;
    private int resultTriple;
    /// <summary>
    /// First number of the visible triple section, a multiple of 100 from 0 to 900; triple cells
    /// show this plus their two-digit label.
    /// </summary>
    private int selectedTripleHundreds;
    /// <summary>
    /// Digits the outer, middle and inner wheels stop on, each clamped to 0 to 9.
    /// </summary>
    private int resultOuterDigit;
    private int resultMiddleDigit;
    private int resultInnerDigit;
    /// <summary>
    /// Wheel transforms and their starting Euler angles; each spin rotates from the stored start Z,
    /// not from the current angle.
    /// </summary>
    private Transform innerWheel;
    private Transform middleWheel;
    private Transform outerWheel;
    private Vector3 innerStart;
    private Vector3 middleStart;
    private Vector3 outerStart;

    private GameObject wheelGlow;
    private GameObject coinSelectionGlow;
    private GameObject stoppedLogo;
    private GameObject staticCenterBall;
    private GameObject animatedCenterBall;
    private Animator animatedCenterBallAnimator;
    private SpriteRenderer wheelArrow;
    private SpriteRenderer timerBackground;
    private Sprite timerNormalSprite;
    private Sprite timerPinkSprite;
    private Sprite winningCellSprite;
    private Texture2D winningCellTexture;
    private Sprite betOkNormalSprite;
    private Sprite betOkGlowSprite;
    private Sprite previousBetNormalSprite;
    private Sprite previousBetGlowSprite;
    private Sprite takeNormalSprite;
    private Sprite takeGlowSprite;
    private SpriteRenderer betOkButtonRenderer;
    private SpriteRenderer takeButtonRenderer;
    /// <summary>
    /// Set when TAKE is pressed and cleared after the transfer or by a failed ack; it stops the
    /// Take glow and lets BetOk through during a take.
    /// </summary>
    private bool takeRequested;
    /// <summary>
    /// Whether BetOk restores previousBets instead of sending the bets; adding a bet clears it, and
    /// so does entering the lock period.
    /// </summary>
    private bool previousBetAvailable;
    private GameObject wheelSet;
    private Animation wheelSetAnimation;
    private GameObject wheelArrowObject;
    /// <summary>
    /// Scene position and scale of the wheel set, restored whenever no spin or reveal is zooming
    /// it.
    /// </summary>
    private Vector3 wheelSetDefaultPosition;
    private Vector3 wheelSetDefaultScale;
    private Animation singleBetChartAnimation;
    private Animation doubleBetChartAnimation;
    private Animation tripleBetChartAnimation;
    private BetBoard focusedBetBoard = BetBoard.None;
    /// <summary>
    /// Double and triple zoom flags read by GetZoomedBoard; focusing Single sets neither, so
    /// GetZoomedBoard reports None while Single is focused.
    /// </summary>
    private bool doublePanelZoomed;
    /// <summary>
    /// Running board focus coroutine; LateUpdate leaves the wheel alone while it runs.
    /// </summary>
    private Coroutine boardFocusRoutine;
    private bool triplePanelZoomed;
    private GameObject cancelBetButton;
    private GameObject cancelSpecificBetButton;
    private Transform timerRoot;
    /// <summary>
    /// Scene positions of the side controls, kept only for their Z.
    /// </summary>
    private Vector3 cancelBetDefaultPosition;
    private Vector3 cancelSpecificBetDefaultPosition;
    private Vector3 timerDefaultPosition;
    /// <summary>
    /// Bet index added last, which CancelSpecific removes; -1 when there is none.
    /// </summary>
    private int selectedBetIndex = -1;
    /// <summary>
    /// Shows two decimals for any amount above a millionth and a bare 0 otherwise, so 12.5 becomes
    /// 12.50 and a leftover 0.0000001 becomes 0.
    /// </summary>
    private static string FormatWinnerAmount(double amount)
    {
        return amount > 0.000001d
            ? amount.ToString("0.00", CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Sum of every stake, worked out by TripleFunBetBoard on each read.
    /// </summary>
    private double TotalBet { get { return TripleFunBetBoard.Total(bets); } }

    /// <summary>
    /// Local rule for accepting bet edits: the betting phase, more than ServerBetLockSeconds left
    /// on the server clock, no unclaimed win and no running take transfer. With 12 s left it is
    /// open; with 10 s or less it is closed.
    /// </summary>
    private bool BettingWindowOpen
    {
        get
        {
            // Local time shifted by clockOffset gives the server's current time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
            return phase == "betting"
                   && bettingDeadline - now > (long)(ServerBetLockSeconds * 1000f)
                   && pendingPayout <= 0d
                   && takeTransferRoutine == null;
        }
    }

    /// <summary>
    /// Collects scene objects by name, stores their original transforms and sprites, and puts the
    /// UI into its state before connection; most lookups may return null, and later uses check for
    /// that.
    /// </summary>
    private void Awake()
    {
        // The presenter is given the same name lookup, so it can also find scene objects by name.
        betMarkers = new TripleFunBetMarkerPresenter(
            blueBetBackground,
            redBetBackground,
            Find);
        // Starts from the shared wallet value and records its revision, so SyncGlobalBalance
        // reacts only to later changes.
        balance = Math.Max(0d, RalraVikGlobals.Balance);
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        displayedBalance = balance;
        // Each wheel tries two object names; the outer one falls back to Weels, which is also the
        // wheel set looked up below.
        innerWheel = (Find("Wheel-1") ?? Find("WheelClock-1"))?.transform;
        middleWheel = (Find("Wheel-2") ?? Find("WheelAntiClock-2"))?.transform;
        outerWheel = (Find("Wheel-3") ?? Find("Weels"))?.transform;
        // Spins rotate from these stored Z angles, so they are read before anything can turn the
        // wheels.
        if (innerWheel != null) innerStart = innerWheel.localEulerAngles;
        if (middleWheel != null) middleStart = middleWheel.localEulerAngles;
        if (outerWheel != null) outerStart = outerWheel.localEulerAngles;
        wheelSet = Find("Weels");
        wheelSetAnimation = wheelSet != null ? wheelSet.GetComponent<Animation>() : null;
        if (wheelSet != null)
        {
            wheelSetDefaultPosition = wheelSet.transform.localPosition;
            wheelSetDefaultScale = wheelSet.transform.localScale;
        }
        singleBetChartAnimation = Find("SingleBetChart")?.GetComponent<Animation>();
        doubleBetChartAnimation = Find("DoubleBetChart")?.GetComponent<Animation>();
        tripleBetChartAnimation = Find("TripleBetChart")?.GetComponent<Animation>();
        wheelGlow = Find("WinGlow");
        coinSelectionGlow = Find("CoinGlow");
        stoppedLogo = Find("LogoOnWeelStop");
        staticCenterBall = Find("Logo1");
        animatedCenterBall = Find("LogoAnimated");
        animatedCenterBallAnimator = animatedCenterBall != null ? animatedCenterBall.GetComponent<Animator>() : null;
        // Starts with the static centre ball shown and the animated one off.
        SetCenterBallSpinning(false);
        GameObject arrow = Find("WeelArrow");
        wheelArrowObject = arrow;
        wheelArrow = arrow != null ? arrow.GetComponent<SpriteRenderer>() : null;
        GameObject timer = Find("TimerBg");
        timerRoot = timer != null ? timer.transform : null;
        timerBackground = timer != null ? timer.GetComponent<SpriteRenderer>() : null;
        cancelBetButton = Find("CancelBetButton");
        cancelSpecificBetButton = Find("CancelSpecificBetButton");
        // These defaults are kept only for their Z; UpdateZoomSideControls supplies X and Y.
        if (cancelBetButton != null) cancelBetDefaultPosition = cancelBetButton.transform.localPosition;
        if (cancelSpecificBetButton != null) cancelSpecificBetDefaultPosition = cancelSpecificBetButton.transform.localPosition;
        if (timerRoot != null) timerDefaultPosition = timerRoot.localPosition;
        if (timerBackground != null)
        {
            timerNormalSprite = timerBackground.sprite;
            if (tripleFunAtlas != null)
            {
                // The warning timer sprite is cut from a fixed rectangle of the atlas at 100
                // pixels per unit; it is created at runtime and destroyed in OnDestroy.
                timerPinkSprite = Sprite.Create(
                    tripleFunAtlas,
                    new Rect(355f, 215f, 183f, 23f),
                    new Vector2(0.5f, 0.5f),
                    100f);
            }
        }
        CreateActionButtonSprites();
        betOkButtonRenderer = Find("betOkButton")?.GetComponent<SpriteRenderer>();
        takeButtonRenderer = Find("TakeButton")?.GetComponent<SpriteRenderer>();
        SetText("BetOkButtonName", string.Empty);
        SetText("takeButtonName", string.Empty);
        RefreshBalancePreview();
        SetText("CurrentBetValue", "0");
        SetText("WinScoreText", "0");
        SetText("MessageText", "Please Bet to Start Game. Minimum bet=5");
        SetResultLabelsVisible(false);
        SetResultRevealVisible(false);
        UpdateWheelZoomControls();
        // A null history blanks all fifteen last-five labels, and section 0 labels the triple
        // cells 000 to 099.
        ApplyHistory(null);
        ApplyTripleSection(0);
        // The hundreds tabs get colliders before any click can need them, and both the Double and
        // Triple boards start clickable.
        EnsureTripleTabHitTargets();
        SetBoardCollidersEnabled(BetBoard.Double, true);
        SetBoardCollidersEnabled(BetBoard.Triple, true);
        // Sizes the chip controls and moves the glow onto the 10 chip, matching the starting
        // selectedChip.
        SelectChip(10);
        // Starts the first animation state whose name contains Title or Logo; see PlayAnimations.
        PlayAnimations("Title", "Logo");
    }

    /// <summary>
    /// Runs after every Awake. It subscribes to this game's three socket channels and the session
    /// events, then registers the game.
    /// </summary>
    private void Start()
    {
        session = RalraVikSocketSession.Instance;
        if (session == null) return;
        session.Subscribe(GameId, "game:state", OnState);
        session.Subscribe(GameId, "game:event", OnEvent);
        session.Subscribe(GameId, "game:command:ack", OnCommandAck);
        session.GameRegistered += OnRegistered;
        session.SessionError += OnSessionError;
        session.RegisterGame(GameId);
        // If the session already reports this game as registered, the state is requested at once
        // instead of waiting for OnRegistered.
        if (session.IsGameRegistered && session.CurrentGameId == GameId) RequestState();
    }

    /// <summary>
    /// Coroutine that asks for the authoritative wallet and writes it to the score unless a win is
    /// held back in WIN.
    /// </summary>
    private IEnumerator RefreshWalletBalance()
    {
        yield return RalraVikGlobals.RefreshAuthoritativeBalance(value =>
        {
            balance = Math.Max(0d, value);
            if (pendingPayout <= 0d)
            {
                displayedBalance = balance;
                SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
            }
        });
    }

    /// <summary>
    /// Releases this game's reservations, stops every coroutine that could touch destroyed objects,
    /// frees the runtime sprites and texture, and unhooks from the session.
    /// </summary>
    private void OnDestroy()
    {
        BalanceService.Instance?.ReleaseGameReservations(GameId);
        if (resultRevealRoutine != null) StopCoroutine(resultRevealRoutine);
        if (boardFocusRoutine != null) StopCoroutine(boardFocusRoutine);
        if (takeTransferRoutine != null) StopCoroutine(takeTransferRoutine);
        if (groupHighlightRoutine != null) StopCoroutine(groupHighlightRoutine);

        RecoveredGameAudio.StopRoundLoop();

        if (timerPinkSprite != null) Destroy(timerPinkSprite);
        if (winningCellSprite != null) Destroy(winningCellSprite);
        if (winningCellTexture != null) Destroy(winningCellTexture);
        DestroyActionButtonSprites();

        if (session == null) return;
        session.GameRegistered -= OnRegistered;
        session.SessionError -= OnSessionError;
        session.UnsubscribeGame(GameId);
        // Deregisters only while the session still points at this game, so a game the session has
        // already switched to stays registered.
        if (session.CurrentGameId == GameId) session.DeregisterGame("triple-fun-unload");
    }

    /// <summary>
    /// Per-frame driver: it syncs the balance, runs the timer, countdown tick, automatic confirm
    /// and spin animation, drops the board zoom once betting closes, refreshes the button sprites
    /// and finally reads a new click or touch.
    /// </summary>
    private void Update()
    {
        SyncGlobalBalance();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
        // Seconds left in betting on the server clock, floored at zero so the timer and countdown
        // never go negative.
        float seconds = Mathf.Max(0f, (bettingDeadline - now) / 1000f);
        // Inside the lock period PREVIOUS BET is withdrawn, so BetOk no longer offers it.
        if (phase == "betting" && seconds <= ServerBetLockSeconds && previousBetAvailable)
        {
            previousBetAvailable = false;
        }
        // Automatic confirm between 15 s and 10 s left: at 12.3 s, with 20 on the board and
        // nothing sent yet, ConfirmBets runs and the round id is recorded so later frames skip it.
        if (phase == "betting"
            && seconds <= AutoConfirmWindowSeconds
            && seconds > ServerBetLockSeconds
            && autoConfirmedRoundId != roundId
            && TotalBet >= MinimumTotalBet
            && !confirmed && !commandPending && session != null && session.IsGameRegistered)
        {
            autoConfirmedRoundId = roundId;
            ConfirmBets();
        }
        SetText("TimerText", FormatTimer(seconds));
        // Rounded up, so 9.2 s left counts as second 10; each new value during betting plays one
        // countdown tick.
        int countdownSecond = Mathf.CeilToInt(seconds);
        UpdateTimerBackground(countdownSecond);
        if (phase == "betting" && countdownSecond > 0)
        {
            if (countdownSecond != lastCountdownSecond)
            {
                lastCountdownSecond = countdownSecond;
                RecoveredGameAudio.Play(GameAudioCue.Countdown);
            }
        }
        else
        {
            lastCountdownSecond = -1;
        }
        UpdateStatusMessage(countdownSecond);

        if (spinning)
        {
            // Spin length is the server phase length, at least 0.1 s, and progress is elapsed
            // server time over that length.
            float duration = Mathf.Max(0.1f, (phaseDeadline - phaseStartedAt) / 1000f);
            float progress = Mathf.Clamp01((now - phaseStartedAt) / 1000f / duration);
            // Cubic ease-out: progress 0.5 gives 0.875, so the wheels slow towards the end.
            float eased = 1f - Mathf.Pow(1f - progress, 3f);

            // Each wheel turns whole circles plus 36 degrees per digit, so ten digits make one
            // circle: inner result 3 ends at -2520 - 108 = -2628 degrees from its start, and the
            // middle wheel turns in the opposite sense.
            RotateWheel(innerWheel, innerStart.z, -2520f - resultInnerDigit * 36f, eased);
            RotateWheel(middleWheel, middleStart.z, 2160f + resultMiddleDigit * 36f, eased);
            RotateWheel(outerWheel, outerStart.z, -1800f - resultOuterDigit * 36f, eased);
            // Once progress reaches 1 the wheels stay at their final angle and the loop sound
            // stops.
            if (progress >= 1f)
            {
                spinning = false;
                SetCenterBallSpinning(false);
                RecoveredGameAudio.StopRoundLoop();
            }
        }

        // A board zoom lasts only while bets may be edited; once the window closes, the normal
        // view is restored.
        if (GetZoomedBoard() != BetBoard.None && !BettingWindowOpen)
        {
            RestoreBetBoardFocus();
        }

        UpdateActionButtons();

        // Mouse and touch can both report the same press; HandleClick drops the duplicate within
        // the frame.
        if (Input.GetMouseButtonDown(0)) HandlePointer(Input.mousePosition);
        if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)
            HandlePointer(Input.GetTouch(0).position);
    }

    /// <summary>
    /// Reloads the balance only when the shared revision changed; the score preview is left alone
    /// while a win is held back.
    /// </summary>
    private void SyncGlobalBalance()
    {
        if (observedBalanceRevision == RalraVikGlobals.BalanceRevision) return;
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        balance = Math.Max(0d, RalraVikGlobals.Balance);
        if (pendingPayout <= 0d) RefreshBalancePreview();
    }

    /// <summary>
    /// Confirmed bets have left the wallet, so the authoritative balance is shown; unconfirmed ones
    /// go through the service's preview. Without the service the stake is subtracted locally: a
    /// balance of 100 with 30 staked shows 70.00.
    /// </summary>
    private void RefreshBalancePreview()
    {
        double value = BalanceService.Instance != null
            ? (confirmed
                ? BalanceService.Instance.AuthoritativeBalance
                : BalanceService.Instance.AvailablePreviewBalance)
            : (confirmed ? balance : Math.Max(0d, balance - TotalBet));
        SetText("ScoreText", value.ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Outside board focus, this shows the wheel set and arrow again if anything hid them and
    /// resets the zoom transform unless a spin or reveal owns it; it runs after the frame's
    /// animations.
    /// </summary>
    private void LateUpdate()
    {
        if (focusedBetBoard != BetBoard.None || boardFocusRoutine != null) return;
        if ((wheelSet != null && !wheelSet.activeSelf)
            || (wheelArrowObject != null && !wheelArrowObject.activeSelf))
        {
            SetWheelVisible(true);
        }
        if (!spinning && !resultWheelZoomed)
        {
            ResetWheelSetTransform();
        }
    }

    /// <summary>
    /// Public entry that routes a control name through the same rules as a pointer hit.
    /// </summary>
    public void HandleRecoveredObject(string objectName)
    {
        HandleClick(objectName);
    }

    /// <summary>
    /// Tapping where no allowed control is found drops the board zoom.
    /// </summary>
    private void HandlePointer(Vector2 position)
    {
        string hit = FindControlAt(position);
        if (string.IsNullOrEmpty(hit))
        {
            RestoreBetBoardFocus();
            return;
        }

        HandleClick(hit);
    }

    /// <summary>
    /// Maps a control name to an action. Matching is by substring or prefix, ignoring case, so
    /// branch order matters: Coin and Chip come first, Take before zoom and cancel, CancelSpecific
    /// before Cancel because that name also contains Cancel, then BetOk, the hundreds tabs, the
    /// group sets and finally single cells.
    /// </summary>
    private void HandleClick(string name)
    {
        // Exit works in every phase.
        if (name.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            session?.LeaveToLobby();
            return;
        }

        bool takeInProgress = takeRequested || takeTransferRoutine != null;
        bool isTakeClick = name.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isBetOkClick = name.IndexOf("BetOk", StringComparison.OrdinalIgnoreCase) >= 0;
        // Outside the betting window only Take clicks get through, plus BetOk clicks during a take
        // outside the betting phase.
        bool betOkDuringTake = takeInProgress && isBetOkClick && phase != "betting";
        if (!BettingWindowOpen && !isTakeClick && !betOkDuringTake) return;
        // While the wheel spins or the reveal holds its zoom, every control is ignored except
        // BetOk during a take.
        if ((spinning || resultWheelZoomed) && !(takeInProgress && isBetOkClick)) return;

        if (lastHandledFrame == Time.frameCount && lastHandledControl == name) return;
        lastHandledFrame = Time.frameCount;
        lastHandledControl = name;

        // Clicking a control that belongs to neither a board nor the global set ends the board
        // zoom first.
        if (!IsTableInteraction(name) && !IsGlobalInteraction(name))
        {
            RestoreBetBoardFocus();
        }

        int value;
        // A chip click needs a trailing number that is one of ChipValues: Coin_50 selects 50,
        // while Coin_7 falls through to the later branches.
        if ((name.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase)
             || name.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase))
            && TryTrailingNumber(name, out value) && Array.IndexOf(ChipValues, value) >= 0)
        {
            SelectChip(value);
        }
        else if (name.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            TakeWin();
        }
        else if (name.Equals("WheelZoomOnButton", StringComparison.OrdinalIgnoreCase))
        {
            SetWheelZoom(true);
        }
        else if (name.Equals("WheelZoomOffButton", StringComparison.OrdinalIgnoreCase))
        {
            SetWheelZoom(false);
        }
        else if (name.IndexOf("CancelSpecific", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ClearSpecificBet();
        }
        else if (name.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ClearBets();
        }
        else if (name.IndexOf("BetOk", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // BetOk always ends the board zoom, then either restores PREVIOUS BET or sends the
            // bets.
            RestoreBetBoardFocus();
            if (previousBetAvailable)
            {
                RestorePreviousBet();
            }
            else
            {
                ConfirmBets();
            }
        }
        else if (TrySelectTripleSection(name))
        {
        }
        else if (TryApplyGroupBet(name))
        {
        }
        else if (TryBetIndex(name, out value))
        {
            AddBet(value);
        }
    }

    /// <summary>
    /// Makes value the chip amount. It enlarges that chip's control by 12 percent of its recorded
    /// scale, resets the others, and moves the glow over it while keeping the glow's own Z.
    /// </summary>
    private void SelectChip(int value)
    {
        selectedChip = value;
        Transform selectedControl = null;
        foreach (int coinValue in ChipValues)
        {
            GameObject control = Find("Coin_" + coinValue) ?? Find("Chip_" + coinValue);
            if (control == null) continue;
            if (!authoredControlScales.ContainsKey(control.transform))
            {
                authoredControlScales[control.transform] = control.transform.localScale;
            }

            Vector3 authoredScale = authoredControlScales[control.transform];
            control.transform.localScale = coinValue == value
                ? authoredScale * 1.12f
                : authoredScale;
            if (coinValue == value) selectedControl = control.transform;
        }

        if (coinSelectionGlow != null && selectedControl != null)
        {
            Transform controlParent = selectedControl.parent;
            // The glow is moved under the chip's parent so local X and Y can be copied; if
            // reparenting did not happen, world positions are copied instead.
            if (controlParent != null && coinSelectionGlow.transform.parent != controlParent)
            {
                coinSelectionGlow.transform.SetParent(controlParent, false);
            }

            if (coinSelectionGlow.transform.parent == controlParent)
            {
                Vector3 selectedLocal = selectedControl.localPosition;
                Vector3 currentLocal = coinSelectionGlow.transform.localPosition;
                coinSelectionGlow.transform.localPosition =
                    new Vector3(selectedLocal.x, selectedLocal.y, currentLocal.z);
            }
            else
            {
                Vector3 currentPosition = coinSelectionGlow.transform.position;
                Vector3 selectedPosition = selectedControl.position;
                coinSelectionGlow.transform.position =
                    new Vector3(selectedPosition.x, selectedPosition.y, currentPosition.z);
            }

            // Keep the rotated ring above the coin while never becoming a new collider.
            coinSelectionGlow.transform.SetAsLastSibling();
        }

        RecoveredGameAudio.Play(GameAudioCue.ChipSelected);
    }

    /// <summary>
    /// Adds one chip to a bet index. Any board touch withdraws PREVIOUS BET, even when the edit is
    /// then refused. The amount is reserved in BalanceService before it is stored, so a refused
    /// reservation leaves bets and markers unchanged.
    /// </summary>
    private void AddBet(int index)
    {
        // A new bet during betting ends the previous round's reveal.
        if (BettingWindowOpen)
        {
            StopResultReveal();
        }

        previousBetAvailable = false;
        if (!BettingWindowOpen || confirmed || commandPending) return;
        // TryGetNext works out the new amount for this marker and refuses one past
        // MaximumBetPerMarker; when it fails, nothing is reserved or shown.
        if (!TripleFunBetBoard.TryGetNext(bets, index, selectedChip, MaximumBetPerMarker, out double value)) return;
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetText("MessageText", "Loading balance…");
            return;
        }
        // The reservation covers the whole round total after this chip: 40 on the board with a 10
        // chip asks for 50.
        double projectedTotal = TotalBet + selectedChip;
        if (!BalanceService.Instance.TryReserve(GameId, "round", projectedTotal,
            out string balanceFailure))
        {
            SetText("MessageText", TripleFunMessageManager.ReserveFailure(balanceFailure));
            return;
        }

        TripleFunBetBoard.Apply(bets, index, value);
        selectedBetIndex = index;
        // The index range picks the board to zoom: 0 to 999 Single, 1000 to 1999 Double, anything
        // higher Triple.
        FocusBetBoard(index < 1000
            ? BetBoard.Single
            : (index < 2000 ? BetBoard.Double : BetBoard.Triple));
        SetText("CurrentBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        UpdateMarker(index, value);
    }

    /// <summary>
    /// Drops every unconfirmed stake, its reservation and all markers.
    /// </summary>
    private void ClearBets()
    {
        if (confirmed || commandPending) return;
        bets.Clear();
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        betMarkers.Clear();
        selectedBetIndex = -1;
        SetText("CurrentBetValue", "0");
        RefreshBalancePreview();
    }

    /// <summary>
    /// Removes only the bet added last and reserves the remaining total again; a failed
    /// re-reservation is ignored.
    /// </summary>
    private void ClearSpecificBet()
    {
        if (confirmed || commandPending || selectedBetIndex < 0) return;
        // Nothing changes when the remembered index is no longer on the board.
        if (!bets.Remove(selectedBetIndex)) return;

        if (BalanceService.Instance != null)
        {
            BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out _);
        }
        betMarkers.Hide(selectedBetIndex);
        SetText("CurrentBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        selectedBetIndex = -1;
    }

    /// <summary>
    /// Copies the positive stakes into previousBets for the PREVIOUS BET button.
    /// </summary>
    private void CapturePreviousBets()
    {
        BetTicket.CopyPositive(bets, previousBets);
    }

    /// <summary>
    /// Replaces the board with the copied stakes in the dictionary's enumeration order and stops at
    /// the first that would exceed balance: with a balance of 100 and stakes of 50 then 60, only
    /// the 50 is placed.
    /// </summary>
    private void RestorePreviousBet()
    {
        if (!BettingWindowOpen || confirmed || commandPending || previousBets.Count == 0) return;

        StopResultReveal();
        bets.Clear();
        double total = 0d;
        foreach (var bet in previousBets)
        {
            if (total + bet.Value > balance) break;
            bets[bet.Key] = bet.Value;
            total += bet.Value;
            UpdateMarker(bet.Key, bet.Value);
        }

        previousBetAvailable = false;
        // The restored total is reserved as one amount, and the outcome is not checked.
        BalanceService.Instance?.TryReserve(GameId, "round", total, out _);
        RefreshBalancePreview();
        SetText("CurrentBetValue", total.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Asks the server to pay out the held win. The score transfer starts only when take:result
    /// returns in OnEvent, and a failed ack clears the request.
    /// </summary>
    private void TakeWin()
    {
        if (pendingPayout <= 0d || takeTransferRoutine != null || commandPending) return;

        // Keeps the settled stakes for PREVIOUS BET if none were copied yet.
        if (previousBets.Count == 0 && bets.Count > 0)
        {
            CapturePreviousBets();
        }
        previousBetAvailable = false;
        takeRequested = true;
        if (takeButtonRenderer != null && takeNormalSprite != null)
        {
            takeButtonRenderer.sprite = takeNormalSprite;
        }
        RecoveredGameAudio.Play(GameAudioCue.Withdraw);
        commandPending = true;
        session.SendGameCommand("take");
    }

    /// <summary>
    /// Counts the held win down in WIN and up in SCORE in steps planned by PayoutTransferPlan, then
    /// sets both fields to their final values and resets the round so PREVIOUS BET is offered.
    /// </summary>
    private IEnumerator TransferWinnerToScore()
    {
        double payout = pendingPayout;
        double scoreStart = displayedBalance;
        // Ends on the server's take balance when one was given, otherwise on the shown score plus
        // the win: a score of 100 and a win of 50 end at 150.
        double authoritativeBalance = takeTargetBalance > 0d
            ? takeTargetBalance
            : scoreStart + payout;
        int steps = PayoutTransferPlan.TickCount(payout);
        float transferStartedAt = Time.realtimeSinceStartup;

        for (int step = 1; step <= steps; step++)
        {
            // The loop stops early once the plan's time is used up; the final values below are
            // written either way.
            if (!PayoutTransferPlan.HasTimeRemaining(transferStartedAt)) break;
            double transferred = PayoutTransferPlan.TransferredAmount(payout, step, steps);
            SetText("WinScoreText", FormatWinnerAmount(Math.Max(0d, payout - transferred)));
            SetText("ScoreText",
                (scoreStart + transferred).ToString("0.00", CultureInfo.InvariantCulture));
            // The progress fraction lets the plan vary the delay per step, and the waits use real
            // time so timeScale does not slow them.
            float progress = (float)step / steps;
            yield return new WaitForSecondsRealtime(
                PayoutTransferPlan.RemainingDelay(
                    transferStartedAt,
                    PayoutTransferPlan.CascadeDelaySeconds(progress)));
        }

        // From here the win counts as paid: betting can reopen because pendingPayout is zero, and
        // this routine clears its own handle last.
        pendingPayout = 0d;
        balance = authoritativeBalance;
        displayedBalance = authoritativeBalance;
        takeTargetBalance = 0d;
        SetText("WinScoreText", "0");
        SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
        confirmed = false;
        commandPending = false;
        takeRequested = false;
        // TAKE settles the round; clear the board and offer the settled bets as PREVIOUS BET.
        bets.Clear();
        betMarkers.Clear();
        selectedBetIndex = -1;
        SetText("CurrentBetValue", "0");
        previousBetAvailable = previousBets.Count > 0;
        takeTransferRoutine = null;
    }

    /// <summary>
    /// Cuts six button sprites, 153 by 65 pixels each, side by side from one row of the atlas;
    /// without an atlas none are made.
    /// </summary>
    private void CreateActionButtonSprites()
    {
        if (tripleFunAtlas == null) return;

        betOkNormalSprite = CreateAtlasSprite("TripleFunBetOk", 0f);
        betOkGlowSprite = CreateAtlasSprite("TripleFunBetOkGlow", 153f);
        previousBetNormalSprite = CreateAtlasSprite("TripleFunPreviousBet", 306f);
        previousBetGlowSprite = CreateAtlasSprite("TripleFunPreviousBetGlow", 459f);
        takeNormalSprite = CreateAtlasSprite("TripleFunTake", 612f);
        takeGlowSprite = CreateAtlasSprite("TripleFunTakeGlow", 765f);
    }

    /// <summary>
    /// Sprite.Create without a pixelsPerUnit argument uses Unity's default of 100;
    /// DestroyActionButtonSprites frees what this returns.
    /// </summary>
    private Sprite CreateAtlasSprite(string spriteName, float x)
    {
        Sprite sprite = Sprite.Create(
            tripleFunAtlas,
            new Rect(x, 236f, 153f, 65f),
            new Vector2(0.5f, 0.551097332f));
        sprite.name = spriteName;
        return sprite;
    }

    private void DestroyActionButtonSprites()
    {
        if (betOkNormalSprite != null) Destroy(betOkNormalSprite);
        if (betOkGlowSprite != null) Destroy(betOkGlowSprite);
        if (previousBetNormalSprite != null) Destroy(previousBetNormalSprite);
        if (previousBetGlowSprite != null) Destroy(previousBetGlowSprite);
        if (takeNormalSprite != null) Destroy(takeNormalSprite);
        if (takeGlowSprite != null) Destroy(takeGlowSprite);
    }

    /// <summary>
    /// Chooses the BetOk and Take sprites each frame and shows or moves the cancel controls; glow
    /// sprites alternate every 0.4 s of unscaled time.
    /// </summary>
    private void UpdateActionButtons()
    {
        bool glowPhase = Mathf.FloorToInt(Time.unscaledTime * 2.5f) % 2 == 0;

        if (betOkButtonRenderer != null)
        {
            // BetOk shows PREVIOUS BET while that is on offer and betting is open; otherwise it
            // glows only when the board reaches the minimum and can still be sent.
            bool previousAvailable = previousBetAvailable && BettingWindowOpen;
            bool canBet = BettingWindowOpen && !previousAvailable && TotalBet >= MinimumTotalBet
                          && !confirmed && !commandPending;
            if (previousAvailable)
            {
                betOkButtonRenderer.sprite = glowPhase
                    ? previousBetGlowSprite : previousBetNormalSprite;
            }
            else
            {
                betOkButtonRenderer.sprite = canBet && glowPhase
                    ? betOkGlowSprite : betOkNormalSprite;
            }
        }

        if (takeButtonRenderer != null)
        {
            // Take glows while a win waits and no take has been requested.
            bool canTake = pendingPayout > 0d && !takeRequested;
            takeButtonRenderer.sprite = canTake && glowPhase ? takeGlowSprite : takeNormalSprite;
        }

        BetBoard zoomedBoard = GetZoomedBoard();
        bool zoomActive = zoomedBoard != BetBoard.None;
        // The cancel controls appear for unconfirmed bets, or always while a board is zoomed;
        // Cancel Specific also needs a remembered bet unless a board is zoomed.
        bool cancelVisible = !confirmed && !commandPending && (TotalBet > 0d || zoomActive);
        UpdateZoomSideControls(zoomedBoard);
        SetCancelButtonState(cancelBetButton, cancelVisible);
        SetCancelButtonState(
            cancelSpecificBetButton,
            cancelVisible && (selectedBetIndex >= 0 || zoomActive));
    }

    /// <summary>
    /// Turns a cancel control on or off; a null control is skipped.
    /// </summary>
    private static void SetCancelButtonState(GameObject button, bool visible)
    {
        if (button == null) return;

        button.SetActive(visible);
        if (!visible) return;

        // When the button becomes eligible, force all of its renderers visible and its
        // colliders interactable without moving its coordinates.
        foreach (Renderer renderer in button.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;
            // Every renderer is set to sorting order 100, so the control draws above board items
            // at lower orders.
            renderer.sortingOrder = 100;
        }

        foreach (Collider collider in button.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = true;
        }
    }

    /// <summary>
    /// Places Cancel, Cancel Specific and the timer at the normal layout, the left layout for
    /// Double or the right layout for Triple, with X and Y from the serialized vectors and Z from
    /// the scene.
    /// </summary>
    private void UpdateZoomSideControls(BetBoard board)
    {
        bool doubleZoom = board == BetBoard.Double;
        bool tripleZoom = board == BetBoard.Triple;
        bool zoomed = doubleZoom || tripleZoom;

        if (!zoomed)
        {
            if (cancelBetButton != null)
                cancelBetButton.transform.localPosition = new Vector3(
                    cancelBetNormalPosition.x, cancelBetNormalPosition.y, cancelBetDefaultPosition.z);
            if (cancelSpecificBetButton != null)
                cancelSpecificBetButton.transform.localPosition = new Vector3(
                    cancelSpecificBetNormalPosition.x, cancelSpecificBetNormalPosition.y,
                    cancelSpecificBetDefaultPosition.z);
            if (timerRoot != null)
                timerRoot.localPosition = new Vector3(
                    timerNormalPosition.x, timerNormalPosition.y, timerDefaultPosition.z);
            return;
        }

        Vector2 cancelBetTarget = tripleZoom ? cancelBetRightZoomPosition : cancelBetLeftZoomPosition;
        Vector2 cancelSpecificTarget = tripleZoom
            ? cancelSpecificBetRightZoomPosition
            : cancelSpecificBetLeftZoomPosition;
        Vector2 timerTarget = tripleZoom ? timerRightZoomPosition : timerLeftZoomPosition;

        if (cancelBetButton != null)
            cancelBetButton.transform.localPosition = new Vector3(
                cancelBetTarget.x, cancelBetTarget.y, cancelBetDefaultPosition.z);
        if (cancelSpecificBetButton != null)
            cancelSpecificBetButton.transform.localPosition = new Vector3(
                cancelSpecificTarget.x, cancelSpecificTarget.y, cancelSpecificBetDefaultPosition.z);
        if (timerRoot != null)
            timerRoot.localPosition = new Vector3(
                timerTarget.x, timerTarget.y, timerDefaultPosition.z);
    }

    /// <summary>
    /// Triple wins if both flags are set.
    /// </summary>
    private BetBoard GetZoomedBoard()
    {
        if (triplePanelZoomed) return BetBoard.Triple;
        if (doublePanelZoomed) return BetBoard.Double;
        return BetBoard.None;
    }

    /// <summary>
    /// Sends the board to the server. It needs an open window, nothing pending or confirmed, and at
    /// least the minimum; it reserves the full total first and sets commandPending just before
    /// sending.
    /// </summary>
    private void ConfirmBets()
    {
        if (!BettingWindowOpen || commandPending || confirmed || TotalBet < MinimumTotalBet) return;
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetText("MessageText", "Loading balance…");
            return;
        }
        if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet,
            out string balanceFailure))
        {
            SetText("MessageText", TripleFunMessageManager.ReserveFailure(balanceFailure));
            return;
        }

        if (session == null || !session.IsGameRegistered) return;
        var singleBets = new JArray();
        var doubleBets = new JArray();
        var tripleBets = new JArray();
        foreach (var bet in bets)
        {
            JArray target = bet.Key < 1000 ? singleBets : (bet.Key < 2000 ? doubleBets : tripleBets);
            // Indices are split back into tier and number: 1042 goes to double as 42, 2345 to
            // triple as 345, and 7 to single as 7.
            int number = bet.Key < 1000 ? bet.Key : (bet.Key < 2000 ? bet.Key - 1000 : bet.Key - 2000);
            target.Add(new JObject { ["number"] = number, ["amount"] = bet.Value });
        }
        commandPending = true;
        // The payload groups the bets by tier as arrays of number and amount.
        session.SendGameCommand("place-bet", new JObject
        {
            ["bets"] = new JObject { ["single"] = singleBets, ["double"] = doubleBets, ["triple"] = tripleBets }
        });
    }

    /// <summary>
    /// Reads the state again whenever the session registers this game.
    /// </summary>
    private void OnRegistered(string gameId)
    {
        if (gameId == GameId) RequestState();
    }

    private void RequestState()
    {
        session.SendGameCommand("request-state");
    }

    /// <summary>
    /// Applies one server snapshot. Order matters: stale snapshots are dropped, timing and round
    /// are updated, and the result is read before the phase transition so the spin uses the new
    /// digits. Bets, held wins and history follow, and phase is written last so each branch can
    /// compare against the previous phase.
    /// </summary>
    private void OnState(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (root?.Value<string>("gameId") != GameId) return;
        JObject payload = root["payload"] as JObject;
        if (payload == null) return;
        long clientNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long serverNow = ReadLong(payload["serverTimeMs"], clientNow);
        // A snapshot rejected by the guard changes nothing, not even the clock offset.
        if (!snapshotGuard.ShouldAccept(serverNow)) return;
        // If the server is 1500 ms ahead, every later now reads local time plus 1500.
        clockOffset = serverNow - clientNow;
        phaseStartedAt = ReadLong(payload["phaseStartedAtMs"], clientNow);
        phaseDeadline = ReadLong(payload["phaseDeadlineMs"], clientNow);
        // Missing betting times fall back to the phase times.
        bettingStartedAt = ReadLong(payload["bettingStartedAtMs"], phaseStartedAt);
        bettingDeadline = ReadLong(payload["bettingDeadlineMs"], phaseDeadline);
        string nextRound = payload.Value<string>("roundId") ?? string.Empty;
        string nextPhase = payload.Value<string>("phase") ?? phase;
        if (nextPhase != "betting" && GetZoomedBoard() != BetBoard.None)
        {
            // Submission can restore the normal view without waiting for the server's
            // confirmation echo; keep late round-status events from reopening the table.
            RestoreBetBoardFocus();
        }

        // A new round id clears the local stakes, markers, reservation and flags; a held win keeps
        // its WIN text.
        if (nextRound != roundId)
        {
            previousRoundId = roundId;
            autoConfirmedRoundId = string.Empty;
            roundId = nextRound;
            confirmed = false;
            commandPending = false;
            spinning = false;
            SetCenterBallSpinning(false);
            lastCountdownSecond = -1;
            betMarkers.Clear();
            bets.Clear();
            SetText("CurrentBetValue", "0");
            BalanceService.Instance?.ReleaseReservation(GameId, "round");
            if (pendingPayout <= 0d) SetText("WinScoreText", "0");
        }

        JObject result = payload["result"] as JObject;
        if (result != null) ReadResult(result);

        // Entering spinning with a result starts the wheels; entering result ends the spin, plays
        // the stop cue and starts the reveal.
        if (nextPhase == "spinning" && phase != "spinning" && result != null)
        {
            StartSpin(resultSingle, resultDouble, resultTriple);
        }
        else if (nextPhase == "result" && phase != "result")
        {
            spinning = false;
            SetCenterBallSpinning(false);
            RecoveredGameAudio.StopRoundLoop();
            RecoveredGameAudio.Play(GameAudioCue.Spin);
            StartResultReveal();

            // previousBets is copied from bets as they stand here, and PREVIOUS BET is offered
            // only after a loss.
            CapturePreviousBets();
            JObject finalBet = payload["bet"] as JObject;
            double finalPayout = finalBet?.Value<double?>("payout") ?? 0d;
            previousBetAvailable = finalPayout <= 0d && previousBets.Count > 0;
            // The outcome cue needs the snapshot to carry this player's bet, and the gate lets it
            // play once per round.
            if (finalBet != null
                && outcomeAudioGate.TryMarkVisibleRoundPlayed(
                    roundId,
                    roundId,
                    previousRoundId,
                    nextPhase,
                    finalPayout > 0d ? "win" : "lose"))
            {
                RecoveredGameAudio.Play(finalPayout > 0d ? GameAudioCue.Win : GameAudioCue.Lose);
            }
        }
        else if (nextPhase == "betting" && phase != "betting")
        {
            // A betting snapshot is authoritative: never allow the local spin or
            // result reveal to overlap the next betting window.
            SetCenterBallSpinning(false);
            RecoveredGameAudio.StopRoundLoop();
        }

        // A bet object means the server holds a confirmed stake for this player in this round.
        JObject bet = payload["bet"] as JObject;
        if (bet != null)
        {
            confirmed = true;
            commandPending = false;
            // During result reveal the shared result object must retain the just-settled
            // bets for the cascade. A new confirmed betting snapshot (same or later round)
            // is now authoritative and must immediately replace any PREVIOUS BET copy.
            RestoreConfirmedBets(bet["bets"] as JObject);
            RefreshMarkerLabels();
            double payout = bet.Value<double?>("payout") ?? 0d;
            CapturePreviousBets();
            // The first winning snapshot of a round, or a larger payout for the same round, moves
            // the payout into WIN.
            if (nextPhase == "result" && payout > 0d
                && (lastSettledRoundId != roundId || payout > pendingPayout))
            {
                lastSettledRoundId = roundId;
                pendingPayout = Math.Max(0d, payout);
                // The confirmed stake has already left the authoritative wallet. Remove
                // it from the displayed SCORE and animate it into the separate WIN field.
                displayedBalance = Math.Max(0d, balance - pendingPayout);
                SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
                SetText("WinScoreText", FormatWinnerAmount(pendingPayout));
                previousBetAvailable = payout <= 0d && previousBets.Count > 0;
            }
            else if (nextPhase == "result" && lastSettledRoundId != roundId)
            {
                if (payout <= 0d)
                {
                    previousBetAvailable = previousBets.Count > 0;
                }
            }
            else if (nextPhase != "result" && pendingPayout <= 0d && payout <= 0d)
            {
                displayedBalance = balance;
                SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }

        // A pending win from the server is restored into WIN together with its settled bets,
        // whatever the phase.
        JObject pending = payload["pendingWin"] as JObject;
        if (pending != null)
        {
            double payout = pending.Value<double?>("payout") ?? 0d;
            if (payout > 0d)
            {
                JObject settlement = PendingSettlementMetadata(pending);
                if (settlement?["bets"] is JObject serverBets)
                {
                    RestoreConfirmedBets(serverBets);
                }

                confirmed = true;
                commandPending = false;
                pendingPayout = payout;
                displayedBalance = Math.Max(0d, balance - pendingPayout);
                SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
                SetText("WinScoreText", FormatWinnerAmount(pendingPayout));
            }
        }

        // History is applied on every snapshot, and a missing array blanks the labels.
        ApplyHistory(payload["history"] as JArray);
        phase = nextPhase;
    }

    /// <summary>
    /// Finds the settlement data of a pending win: its own metadata first, else the metadata of the
    /// last settlement that has one, scanning backwards; null when there is none.
    /// </summary>
    private static JObject PendingSettlementMetadata(JObject pendingWin)
    {
        JObject metadata = pendingWin?["metadata"] as JObject;
        if (metadata != null) return metadata;

        JArray settlements = pendingWin?["settlements"] as JArray;
        for (int i = (settlements?.Count ?? 0) - 1; i >= 0; i--)
        {
            metadata = settlements[i]?["metadata"] as JObject;
            if (metadata != null) return metadata;
        }
        return null;
    }

    /// <summary>
    /// Replaces the local stakes and markers with the server's tiers, but only when the snapshot is
    /// complete, then copies them to previousBets.
    /// </summary>
    private void RestoreConfirmedBets(JObject serverBets)
    {
        if (!HasCompleteBetSnapshot(serverBets)) return;

        bets.Clear();
        betMarkers.Clear();
        RestoreTier(serverBets["single"] as JArray, 0);
        RestoreTier(serverBets["double"] as JArray, 1000);
        RestoreTier(serverBets["triple"] as JArray, 2000);
        CapturePreviousBets();
        SetText("CurrentBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Complete means all three tier arrays are present and at least one holds an entry, so an
    /// empty or partial object never wipes the board.
    /// </summary>
    private static bool HasCompleteBetSnapshot(JObject serverBets)
    {
        if (serverBets == null) return false;
        JArray single = serverBets["single"] as JArray;
        JArray doubleTier = serverBets["double"] as JArray;
        JArray tripleTier = serverBets["triple"] as JArray;
        return single != null && doubleTier != null && tripleTier != null
               && (single.Count + doubleTier.Count + tripleTier.Count) > 0;
    }

    private void RefreshMarkerLabels()
    {
        betMarkers.RefreshAll(bets, selectedTripleHundreds);
    }

    private void RefreshMarkerRenderOrders()
    {
        betMarkers.RefreshRenderOrders(bets);
    }

    /// <summary>
    /// Adds each entry at indexOffset plus its number, skipping non-objects, missing or negative
    /// numbers and amounts of zero or less; a later duplicate number overwrites an earlier one.
    /// </summary>
    private void RestoreTier(JArray tier, int indexOffset)
    {
        if (tier == null) return;
        foreach (JToken token in tier)
        {
            JObject item = token as JObject;
            if (item == null) continue;
            int number = item.Value<int?>("number") ?? -1;
            double amount = item.Value<double?>("amount") ?? 0d;
            if (number < 0 || amount <= 0d) continue;
            int index = indexOffset + number;
            bets[index] = amount;
            UpdateMarker(index, amount);
        }
    }

    /// <summary>
    /// Starts the wheel animation; a repeated call while the same round spins is ignored. It ends
    /// any reveal and board zoom and derives double and single from the triple, so 472 gives 72 and
    /// 2, replacing the values ReadResult stored.
    /// </summary>
    private void StartSpin(int single, int doubleValue, int triple)
    {
        if (spinning && spinAudioRoundId == roundId) return;
        StopResultReveal();
        RestoreBetBoardFocus();
        resultTriple = Mathf.Abs(triple) % 1000;
        resultDouble = resultTriple % 100;
        resultSingle = resultTriple % 10;
        spinning = true;
        // The reveal zoom flag follows the zoom setting, so with zoom off it does not block
        // clicks.
        resultWheelZoomed = wheelZoomEnabled;
        SetCenterBallSpinning(true);
        SetResultLabelsVisible(false);
        if (wheelZoomEnabled) PlayWheelSetAnimation("WeelSetZoomAnimation");
        if (spinAudioRoundId != roundId)
        {
            spinAudioRoundId = roundId;
            RecoveredGameAudio.PlayRoundLoop(false);
        }
    }

    /// <summary>
    /// Takes the triple modulo 1000 with the sign dropped, defaults double and single to its last
    /// two digits and last digit, and reads the wheel digits from the wheel object or else from the
    /// triple's hundreds, tens and units: 472 gives outer 4, middle 7, inner 2.
    /// </summary>
    private void ReadResult(JObject result)
    {
        resultTriple = Mathf.Abs(result.Value<int?>("triple") ?? 0) % 1000;
        resultDouble = result.Value<int?>("double") ?? resultTriple % 100;
        resultSingle = result.Value<int?>("single") ?? resultTriple % 10;

        JObject wheel = result["wheel"] as JObject;
        resultOuterDigit = Mathf.Clamp(wheel?.Value<int?>("outer") ?? (resultTriple / 100), 0, 9);
        resultMiddleDigit = Mathf.Clamp(wheel?.Value<int?>("middle") ?? ((resultTriple / 10) % 10), 0, 9);
        resultInnerDigit = Mathf.Clamp(wheel?.Value<int?>("inner") ?? (resultTriple % 10), 0, 9);
    }

    /// <summary>
    /// Restarts the reveal from its first step.
    /// </summary>
    private void StartResultReveal()
    {
        StopResultReveal();
        resultWheelZoomed = wheelZoomEnabled;
        resultRevealRoutine = StartCoroutine(ResultReveal());
    }

    /// <summary>
    /// Runs until StopResultReveal stops it. Every 0.25 s the arrow blinks during the first eight
    /// steps and the cell highlights toggle on every second step; after eight steps (2 s) the wheel
    /// zooms out, and once that clip's length, or 0.5 s, has passed the reveal releases the zoom
    /// flag.
    /// </summary>
    private IEnumerator ResultReveal()
    {
        ShowWinningTripleSection();
        SetResultLabelsVisible(true);
        // The digit labels list the inner, middle and outer digits as 1, 2 and 3.
        SetText("WinNumberDisplay", resultTriple.ToString("000"));
        SetText("WinNumberDisplay_1", resultInnerDigit.ToString());
        SetText("WinNumberDisplay_2", resultMiddleDigit.ToString());
        SetText("WinNumberDisplay_3", resultOuterDigit.ToString());
        SetResultRevealVisible(true);
        SetWinningCellHighlights(true);

        int flashStep = 0;
        bool arrowVisible = true;
        bool highlightsVisible = true;
        bool zoomedOut = false;
        float zoomInputUnlockAt = float.PositiveInfinity;
        while (true)
        {
            if (flashStep < 8 && wheelArrow != null)
            {
                wheelArrow.enabled = arrowVisible;
                arrowVisible = !arrowVisible;
            }

            yield return new WaitForSeconds(0.25f);
            if ((++flashStep % 2) == 0)
            {
                highlightsVisible = !highlightsVisible;
                SetWinningCellHighlights(highlightsVisible);
            }

            if (!zoomedOut && flashStep >= 8)
            {
                if (wheelZoomEnabled) PlayWheelSetAnimation("WeelSetZoomOutAnimation");
                AnimationClip zoomOut = wheelSetAnimation != null
                    ? wheelSetAnimation.GetClip("WeelSetZoomOutAnimation") : null;
                zoomInputUnlockAt = Time.unscaledTime
                    + (zoomOut != null ? zoomOut.length : 0.5f);
                if (wheelArrow != null) wheelArrow.enabled = true;
                zoomedOut = true;
            }
            if (zoomedOut && resultWheelZoomed && Time.unscaledTime >= zoomInputUnlockAt)
            {
                resultWheelZoomed = false;
            }
        }
    }

    /// <summary>
    /// Ends the reveal and returns the arrow, highlights, labels and centre ball to rest; it is
    /// also called when no reveal is running.
    /// </summary>
    private void StopResultReveal()
    {
        resultWheelZoomed = false;
        if (resultRevealRoutine != null)
        {
            StopCoroutine(resultRevealRoutine);
            resultRevealRoutine = null;
        }
        if (wheelArrow != null) wheelArrow.enabled = true;
        SetWinningCellHighlights(false);
        SetResultLabelsVisible(false);
        SetResultRevealVisible(false);
    }

    /// <summary>
    /// Shows or hides the stop logo. When shown, its animator restarts from the beginning and both
    /// centre balls are hidden; when hidden, the balls follow the spinning flag.
    /// </summary>
    private void SetResultRevealVisible(bool visible)
    {
        // The separate wheel glow is always kept hidden.
        if (wheelGlow != null) wheelGlow.SetActive(false);

        if (stoppedLogo != null)
        {
            stoppedLogo.SetActive(visible);
            Animator stoppedLogoAnimator = stoppedLogo.GetComponent<Animator>();
            if (visible)
            {
                // Only the one-shot stop logo remains; the center ball must not resume spinning.
                stoppedLogo.transform.localRotation = Quaternion.identity;
                if (stoppedLogoAnimator != null)
                {
                    stoppedLogoAnimator.enabled = true;
                    stoppedLogoAnimator.Rebind();
                    stoppedLogoAnimator.Update(0f);
                }
            }
            else if (stoppedLogoAnimator != null)
            {
                stoppedLogoAnimator.enabled = false;
            }
        }
        if (visible)
        {
            if (staticCenterBall != null) staticCenterBall.SetActive(false);
            if (animatedCenterBall != null) animatedCenterBall.SetActive(false);
            if (animatedCenterBallAnimator != null) animatedCenterBallAnimator.enabled = false;
        }
        else
        {
            SetCenterBallSpinning(spinning);
        }
    }

    /// <summary>
    /// Shows the animated ball while spinning and the static ball otherwise, or neither while the
    /// stop logo is visible; the animator is rewound each time it is switched on.
    /// </summary>
    private void SetCenterBallSpinning(bool active)
    {
        if (active)
        {
            if (stoppedLogo != null) stoppedLogo.SetActive(false);
            if (wheelGlow != null) wheelGlow.SetActive(false);
        }

        bool stoppedLogoVisible = stoppedLogo != null && stoppedLogo.activeSelf;
        if (staticCenterBall != null) staticCenterBall.SetActive(!active && !stoppedLogoVisible);
        if (animatedCenterBall == null) return;

        animatedCenterBall.SetActive(active && !stoppedLogoVisible);
        if (animatedCenterBallAnimator == null) return;

        animatedCenterBallAnimator.enabled = active && !stoppedLogoVisible;
        if (active && !stoppedLogoVisible)
        {
            animatedCenterBallAnimator.Rebind();
            animatedCenterBallAnimator.Update(0f);
        }
    }

    /// <summary>
    /// Switches the triple board to the winning hundreds so the winning cell shows its number:
    /// outer digit 4 shows 400 to 499.
    /// </summary>
    private void ShowWinningTripleSection()
    {
        ApplyTripleSection(resultOuterDigit * 100);
    }

    /// <summary>
    /// Hiding affects every highlight built so far; showing marks the winning cell on each board,
    /// with the triple cell chosen by its last two digits.
    /// </summary>
    private void SetWinningCellHighlights(bool visible)
    {
        if (!visible)
        {
            foreach (SpriteRenderer renderer in winningCellHighlights.Values)
            {
                if (renderer != null) renderer.enabled = false;
            }
            return;
        }

        SetCellHighlight("SingleBetChart_" + resultSingle, visible);
        SetCellHighlight("DoubleBoard_" + resultDouble.ToString("00"), visible);
        SetCellHighlight("TripleBoard_" + (resultTriple % 100).ToString("00"), visible);
    }

    /// <summary>
    /// Builds a cell's highlight on first use: parented to the cell at its collider's centre, sized
    /// to the collider (or 0.5 by 0.45 without one), and placed on the cell's sorting layer and
    /// order.
    /// </summary>
    private void SetCellHighlight(string objectName, bool visible)
    {
        GameObject cell = Find(objectName);
        if (cell == null) return;

        if (!winningCellHighlights.TryGetValue(cell, out SpriteRenderer highlight) || highlight == null)
        {
            if (winningCellSprite == null) CreateWinningCellSprite();

            var highlightObject = new GameObject("WinningCellHighlight");
            highlightObject.layer = cell.layer;
            highlightObject.transform.SetParent(cell.transform, false);

            BoxCollider cellCollider = cell.GetComponent<BoxCollider>();
            highlightObject.transform.localPosition = cellCollider != null
                ? new Vector3(cellCollider.center.x, cellCollider.center.y, 0f)
                : Vector3.zero;
            highlightObject.transform.localRotation = Quaternion.identity;
            highlightObject.transform.localScale = Vector3.one;

            highlight = highlightObject.AddComponent<SpriteRenderer>();
            highlight.sprite = winningCellSprite;
            highlight.drawMode = SpriteDrawMode.Sliced;
            highlight.size = cellCollider != null
                ? new Vector2(cellCollider.size.x, cellCollider.size.y)
                : new Vector2(0.5f, 0.45f);
            highlight.color = Color.white;

            SpriteRenderer cellRenderer = cell.GetComponent<SpriteRenderer>();
            if (cellRenderer != null)
            {
                highlight.sortingLayerID = cellRenderer.sortingLayerID;
                highlight.sortingOrder = cellRenderer.sortingOrder;
            }
            winningCellHighlights[cell] = highlight;
        }

        highlight.enabled = visible;
    }

    /// <summary>
    /// Builds a solid green 51 by 21 texture and sprite; Apply with true drops the CPU copy of the
    /// pixels, so scripts can no longer read the texture.
    /// </summary>
    private void CreateWinningCellSprite()
    {
        winningCellTexture = new Texture2D(51, 21, TextureFormat.RGBA32, false)
        {
            name = "TripleFunWinnerGreenRuntime"
        };
        var pixels = new Color32[51 * 21];
        var green = new Color32(67, 242, 38, 255);
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = green;
        }

        winningCellTexture.SetPixels32(pixels);
        winningCellTexture.Apply(false, true);
        winningCellSprite = Sprite.Create(
            winningCellTexture,
            new Rect(0f, 0f, 51f, 21f),
            new Vector2(0.5f, 0.5f),
            100f);
        winningCellSprite.name = "TripleFunWinnerGreen";
    }

    /// <summary>
    /// Switches between the pink and scene sprites every 0.25 s while the rounded-up countdown is
    /// 11 to 15; otherwise the scene sprite is kept.
    /// </summary>
    private void UpdateTimerBackground(int countdownSecond)
    {
        if (timerBackground == null) return;

        bool flashingWarning = phase == "betting"
                               && countdownSecond <= AutoConfirmWindowSeconds
                               && countdownSecond > ServerBetLockSeconds
                               && Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0;
        timerBackground.sprite = flashingWarning && timerPinkSprite != null
            ? timerPinkSprite
            : timerNormalSprite;
    }

    private void UpdateStatusMessage(int countdownSecond)
    {
        // Written only when the status changes, so a message shown in between (a refused or an
        // accepted bet) stays until then.
        string status = TripleFunMessageManager.Status(phase, countdownSecond);
        if (status == lastStatusMessage) return;
        lastStatusMessage = status;
        SetText("MessageText", status);
    }

    /// <summary>
    /// Restarts a wheel-set clip by name; unknown clips are ignored.
    /// </summary>
    private void PlayWheelSetAnimation(string clipName)
    {
        if (wheelSetAnimation == null || wheelSetAnimation.GetClip(clipName) == null) return;
        wheelSetAnimation.Stop();
        wheelSetAnimation.Play(clipName);
    }

    /// <summary>
    /// Changing the zoom setting updates both buttons; turning it off also ends board zoom and
    /// plays the zoom-out clip when the wheel set is scaled beyond 1.05.
    /// </summary>
    private void SetWheelZoom(bool enabled)
    {
        if (wheelZoomEnabled == enabled) return;
        wheelZoomEnabled = enabled;
        UpdateWheelZoomControls();
        if (!enabled) RestoreBetBoardFocus();

        if (!enabled && wheelSetAnimation != null
            && wheelSetAnimation.transform.localScale.x > 1.05f)
        {
            PlayWheelSetAnimation("WeelSetZoomOutAnimation");
        }
    }

    private void UpdateWheelZoomControls()
    {
        SetWheelZoomControlState("WheelZoomOnButton", wheelZoomEnabled);
        SetWheelZoomControlState("WheelZoomOffButton", !wheelZoomEnabled);
    }

    /// <summary>
    /// The active option is dimmed to 48 percent alpha and loses its collider, so only the other
    /// option can be clicked.
    /// </summary>
    private static void SetWheelZoomControlState(string objectName, bool selected)
    {
        GameObject control = Find(objectName);
        if (control == null) return;

        // Dim and disable the selected option; restore its opposite option.
        SpriteRenderer renderer = control.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.color = selected
                ? new Color(1f, 1f, 1f, 0.48f)
                : Color.white;
        }
        Collider collider = control.GetComponent<Collider>();
        if (collider != null) collider.enabled = !selected;

        foreach (TextMesh text in control.GetComponentsInChildren<TextMesh>(true))
        {
            text.color = selected
                ? new Color(0f, 0f, 0f, 0.48f)
                : Color.black;
        }
    }

    /// <summary>
    /// Brings a board into focus when zoom is enabled and the board is not already focused. The
    /// Triple colliders go off when Double is focused, and the Double colliders otherwise; any
    /// earlier focus routine is replaced.
    /// </summary>
    private void FocusBetBoard(BetBoard board)
    {
        if (!wheelZoomEnabled || board == BetBoard.None || focusedBetBoard == board) return;

        BetBoard previousBoard = focusedBetBoard;
        doublePanelZoomed = board == BetBoard.Double;
        triplePanelZoomed = board == BetBoard.Triple;
        focusedBetBoard = board;
        SetBoardCollidersEnabled(board, true);
        SetBoardCollidersEnabled(board == BetBoard.Double ? BetBoard.Triple : BetBoard.Double, false);
        UpdateZoomSideControls(board);

        if (boardFocusRoutine != null) StopCoroutine(boardFocusRoutine);
        boardFocusRoutine = StartCoroutine(ChangeBetBoardFocus(previousBoard, board));
    }

    /// <summary>
    /// When switching from another board, that board zooms out and drops back first, followed by a
    /// 0.35 s pause; then the wheel is hidden unless Single is focused, and the new board comes
    /// forward and zooms in.
    /// </summary>
    private IEnumerator ChangeBetBoardFocus(BetBoard previousBoard, BetBoard board)
    {
        if (previousBoard != BetBoard.None && previousBoard != board)
        {
            PlayBetBoardAnimation(previousBoard, false);
            SetBetBoardForeground(previousBoard, false);
            yield return new WaitForSeconds(0.35f);
        }

        if (focusedBetBoard != BetBoard.Single) SetWheelVisible(false);
        SetBetBoardForeground(focusedBetBoard, true);
        PlayBetBoardAnimation(focusedBetBoard, true);
        boardFocusRoutine = null;
    }

    /// <summary>
    /// Returns to the normal view: stops any focus routine, zooms the focused board out with its
    /// authored sort orders, re-enables both board colliders and resets the side controls.
    /// </summary>
    private void RestoreBetBoardFocus()
    {
        if (boardFocusRoutine != null)
        {
            StopCoroutine(boardFocusRoutine);
            boardFocusRoutine = null;
        }
        if (focusedBetBoard != BetBoard.None)
        {
            PlayBetBoardAnimation(focusedBetBoard, false);
            SetBetBoardForeground(focusedBetBoard, false);
            focusedBetBoard = BetBoard.None;
        }
        doublePanelZoomed = false;
        triplePanelZoomed = false;
        SetBoardCollidersEnabled(BetBoard.Double, true);
        SetBoardCollidersEnabled(BetBoard.Triple, true);
        UpdateZoomSideControls(BetBoard.None);

        // A focus animation can leave the wheel set hidden. Restore it whenever no
        // spin/reveal is zooming it.
        SetWheelVisible(true);
        if (!spinning && !resultWheelZoomed) ResetWheelSetTransform();
    }

    private void SetWheelVisible(bool visible)
    {
        if (wheelSet != null) wheelSet.SetActive(visible);
        if (wheelArrowObject != null) wheelArrowObject.SetActive(visible);
    }

    /// <summary>
    /// Turns every 3D and 2D collider under the Double or Triple chart on or off, inactive children
    /// included; other boards are ignored.
    /// </summary>
    private void SetBoardCollidersEnabled(BetBoard board, bool enabled)
    {
        string boardName = board == BetBoard.Triple
            ? "TripleBetChart"
            : (board == BetBoard.Double ? "DoubleBetChart" : string.Empty);
        if (string.IsNullOrEmpty(boardName)) return;
        GameObject boardObject = Find(boardName);
        if (boardObject == null) return;

        foreach (Collider collider in boardObject.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null) collider.enabled = enabled;
        }
        foreach (Collider2D collider in boardObject.GetComponentsInChildren<Collider2D>(true))
        {
            if (collider != null) collider.enabled = enabled;
        }
    }

    /// <summary>
    /// Stops the wheel-set clip and writes back its scene position and scale.
    /// </summary>
    private void ResetWheelSetTransform()
    {
        if (wheelSet == null) return;
        if (wheelSetAnimation != null) wheelSetAnimation.Stop();
        wheelSet.transform.localPosition = wheelSetDefaultPosition;
        wheelSet.transform.localScale = wheelSetDefaultScale;
    }

    /// <summary>
    /// Hundreds tabs 0 to 9 that already have a collider are skipped; the collider size comes from
    /// the mesh bounds, the sprite bounds, or a unit cube.
    /// </summary>
    private static void EnsureTripleTabHitTargets()
    {
        // Add a bounds-sized collider to each hundreds tab that has none;
        // do not change their coordinates.
        for (int hundreds = 0; hundreds <= 9; hundreds++)
        {
            GameObject tab = Find("TripleBoardHundred_" + hundreds);
            if (tab == null || tab.GetComponent<Collider>() != null ||
                tab.GetComponent<Collider2D>() != null) continue;

            var collider = tab.AddComponent<BoxCollider>();
            var renderer = tab.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                collider.center = renderer.localBounds.center;
                collider.size = renderer.localBounds.size;
            }
            else
            {
                var spriteRenderer = tab.GetComponent<SpriteRenderer>();
                collider.center = Vector3.zero;
                collider.size = spriteRenderer != null && spriteRenderer.sprite != null
                    ? spriteRenderer.sprite.bounds.size : Vector3.one;
            }
        }
    }

    /// <summary>
    /// Plays the zoom-in or zoom-out clip on the board's animation; None and missing clips do
    /// nothing.
    /// </summary>
    private void PlayBetBoardAnimation(BetBoard board, bool zoomIn)
    {
        Animation boardAnimation;
        string clipName;
        switch (board)
        {
            case BetBoard.Single:
                boardAnimation = singleBetChartAnimation;
                clipName = zoomIn ? "SingleBetChartZoomIn" : "SingleBetChartZoomOut";
                break;
            case BetBoard.Double:
                boardAnimation = doubleBetChartAnimation;
                clipName = zoomIn ? "DoubleBetChartZoomIn" : "DoubleBetChartZoomOut";
                break;
            case BetBoard.Triple:
                boardAnimation = tripleBetChartAnimation;
                clipName = zoomIn ? "TripleBetChartZoomIn" : "TripleBetChartZoomOut";
                break;
            default:
                return;
        }

        if (boardAnimation == null || boardAnimation.GetClip(clipName) == null) return;
        boardAnimation.Stop();
        boardAnimation.Play(clipName);
    }

    /// <summary>
    /// Raises a board above the wheel or drops it back. Authored orders are recorded once per
    /// renderer; forward places the lowest at the wheel's highest order plus 100 and keeps the
    /// gaps, so orders 5 to 8 with the wheel at 20 become 120 to 123. Markers are re-sorted after
    /// either change.
    /// </summary>
    private void SetBetBoardForeground(BetBoard board, bool foreground)
    {
        string boardName = board == BetBoard.Triple
            ? "TripleBetChart"
            : (board == BetBoard.Double ? "DoubleBetChart" : board == BetBoard.Single ? "SingleBetChart" : null);
        GameObject boardObject = boardName != null ? Find(boardName) : null;
        if (boardObject == null) return;

        Renderer[] renderers = boardObject.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) return;

        int lowestAuthoredOrder = int.MaxValue;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            if (!authoredBoardSortingOrders.ContainsKey(renderer))
                authoredBoardSortingOrders[renderer] = renderer.sortingOrder;
            lowestAuthoredOrder = Math.Min(lowestAuthoredOrder, authoredBoardSortingOrders[renderer]);
        }

        if (!foreground)
        {
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !authoredBoardSortingOrders.TryGetValue(renderer, out int authored)) continue;
                renderer.sortingOrder = authored;
            }
            RefreshMarkerRenderOrders();
            return;
        }

        int wheelOrder = 0;
        if (wheelSet != null)
        {
            foreach (Renderer renderer in wheelSet.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null) wheelOrder = Math.Max(wheelOrder, renderer.sortingOrder);
            }
        }
        if (wheelArrow != null) wheelOrder = Math.Max(wheelOrder, wheelArrow.sortingOrder);
        int targetBase = wheelOrder + 100;

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !authoredBoardSortingOrders.TryGetValue(renderer, out int authored)) continue;
            renderer.sortingOrder = targetBase + (authored - lowestAuthoredOrder);
        }
        RefreshMarkerRenderOrders();
    }

    /// <summary>
    /// Fills the last-five labels from the end of history: the newest entry goes to slot 5 and
    /// older ones to slots 4 down to 1, and slots without an entry are blanked. Double and triple
    /// values are padded to 2 and 3 digits.
    /// </summary>
    private void ApplyHistory(JArray history)
    {
        for (int i = 1; i <= 5; i++)
        {
            JObject item = history != null && history.Count >= i ? history[history.Count - i] as JObject : null;
            SetText("SingleLastFive_" + (6 - i), item == null ? string.Empty : item.Value<int>("single").ToString());
            SetText("DoubleLastFive_" + (6 - i), item == null ? string.Empty : item.Value<int>("double").ToString("00"));
            SetText("TripleLastFive_" + (6 - i), item == null ? string.Empty : item.Value<int>("triple").ToString("000"));
        }
    }

    /// <summary>
    /// Handles a server result for a command, and every event clears commandPending. A take result
    /// sets the target balance and starts the score transfer. Any other result marks the bets
    /// confirmed and commits the reservation, with the returned wallet or, without one, followed by
    /// a BalanceService refresh.
    /// </summary>
    private void OnEvent(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (root?.Value<string>("gameId") != GameId) return;
        JObject payload = root["payload"] as JObject;
        if (payload == null) return;
        string type = root.Value<string>("event") ?? string.Empty;
        commandPending = false;
        bool hasBalance = payload["balance"] != null;
        // A missing balance falls back to the current one.
        double value = payload.Value<double?>("balance") ?? balance;
        if (type == "take:result")
        {
            balance = value;
            if (hasBalance) BalanceService.Instance?.ApplyAuthoritativeBalance(balance);
        }
        else if (hasBalance)
        {
            // A successful bet response carries the just-committed authoritative wallet.
            BalanceService.Instance?.CommitReservation(GameId, "round", value);
            balance = BalanceService.Instance != null ? BalanceService.Instance.AuthoritativeBalance : value;
        }
        else
        {
            BalanceService.Instance?.CommitReservation(GameId, "round");
            BalanceService.Instance?.Refresh("triplefun-bet-missing-balance");
        }

        // takeTargetBalance feeds TransferWinnerToScore; the transfer starts only if a win is held
        // and no transfer is already running.
        if (type == "take:result")
        {
            takeTargetBalance = payload.Value<double?>("balance") ?? balance;
            balance = takeTargetBalance;
            if (hasBalance) BalanceService.Instance?.ApplyAuthoritativeBalance(balance);
            if (previousBets.Count == 0 && bets.Count > 0) CapturePreviousBets();
            if (pendingPayout > 0d && takeTransferRoutine == null)
            {
                takeTransferRoutine = StartCoroutine(TransferWinnerToScore());
            }
        }
        else
        {
            confirmed = true;
            if (type == "place-bet:result" || type == "confirm-bets:result")
            {
                SetText("MessageText", "Your Bet Has Been Accepted");
            }
            if (pendingPayout <= 0d)
            {
                displayedBalance = balance;
                SetText("ScoreText", displayedBalance.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// An ack with status 200 changes nothing here; any other ack for this game rolls back the
    /// local command state and releases the round reservation, and BET_LOCKED also shows a lock
    /// message.
    /// </summary>
    private void OnCommandAck(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (root?.Value<string>("gameId") != GameId || root.Value<int?>("status") == 200) return;
        commandPending = false;
        confirmed = false;
        takeRequested = false;
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        if (string.Equals(root.Value<string>("code"), "BET_LOCKED", StringComparison.OrdinalIgnoreCase))
        {
            SetText("MessageText", "Your Bets are currently Locked");
        }
    }

    /// <summary>
    /// Session errors are only logged.
    /// </summary>
    private void OnSessionError(string message)
    {
        Debug.LogWarning("[TripleFun] " + message);
    }

    /// <summary>
    /// Triple markers outside the visible section are not shown: with section 400 only indices 2400
    /// to 2499 appear, while single and double markers always do.
    /// </summary>
    private void UpdateMarker(int index, double value)
    {
        if (index >= 2000 &&
            (index < 2000 + selectedTripleHundreds || index >= 2100 + selectedTripleHundreds)) return;
        betMarkers.Show(index, value);
    }

    /// <summary>
    /// Accepts only TripleBoardHundred_ followed by one digit from 0 to 9; TripleBoardHundred_3
    /// shows section 300.
    /// </summary>
    private bool TrySelectTripleSection(string objectName)
    {
        const string prefix = "TripleBoardHundred_";
        if (!objectName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        string hundredsText = objectName.Substring(prefix.Length);
        if (hundredsText.Length != 1 || !int.TryParse(hundredsText, out int hundreds)
            || hundreds < 0 || hundreds > 9) return false;
        ApplyTripleSection(hundreds * 100);
        return true;
    }

    /// <summary>
    /// Clamps the section to a multiple of 100 from 0 to 900 (470 gives 400, 1200 gives 900). It
    /// relabels the hundred triple cells, enlarges the selected tab by 8 percent with its sprite
    /// shown and the others hidden, then refreshes the triple markers.
    /// </summary>
    private void ApplyTripleSection(int section)
    {
        selectedTripleHundreds = Mathf.Clamp(section / 100, 0, 9) * 100;

        for (int value = 0; value < 100; value++)
        {
            SetText("TripleBoardText_" + value.ToString("00"), (selectedTripleHundreds + value).ToString("000"));
        }

        for (int hundreds = 0; hundreds <= 9; hundreds++)
        {
            GameObject tab = Find("TripleBoardHundred_" + hundreds);
            if (tab == null) continue;
            if (!authoredControlScales.ContainsKey(tab.transform))
                authoredControlScales[tab.transform] = tab.transform.localScale;

            Vector3 authoredScale = authoredControlScales[tab.transform];
            bool selected = hundreds * 100 == selectedTripleHundreds;
            tab.transform.localScale = authoredScale * (selected ? 1.08f : 1f);
            SpriteRenderer img = tab.GetComponentInChildren<SpriteRenderer>(true);
            if (img != null)
            {
                img.enabled = selected;
                img.color = Color.white;
            }
        }
        RefreshTripleMarkers();
    }

    private void RefreshTripleMarkers()
    {
        betMarkers.RefreshTripleRange(selectedTripleHundreds, bets);
    }

    /// <summary>
    /// Handles DoubleBetSet and TripleBetSet names by staking the selected chip on ten cells. Row
    /// names use group*10+offset and others use offset*10+group, so row 3 covers 30 to 39 and
    /// column 3 covers 03, 13 up to 93; triple cells also add the visible section.
    /// </summary>
    private bool TryApplyGroupBet(string objectName)
    {
        bool isDoubleSet = objectName.StartsWith("DoubleBetSet", StringComparison.OrdinalIgnoreCase);
        bool isTripleSet = objectName.StartsWith("TripleBetSet", StringComparison.OrdinalIgnoreCase);
        if (!isDoubleSet && !isTripleSet) return false;

        // A set name without a trailing number from 0 to 9 is still claimed, so no other branch
        // handles it, but it places nothing.
        if (!TryTrailingNumber(objectName, out int group) || group < 0 || group > 9)
            return true;
        FlashGroupControl(objectName);

        bool row = objectName.IndexOf("Row_", StringComparison.OrdinalIgnoreCase) >= 0;
        for (int offset = 0; offset < 10; offset++)
        {
            int value = row ? group * 10 + offset : offset * 10 + group;
            int index = isDoubleSet ? 1000 + value : 2000 + selectedTripleHundreds + value;
            // Each cell goes through AddBet, so each is checked and reserved on its own, and a
            // refusal stops only that cell.
            AddBet(index);
        }
        RefreshMarkerLabels();
        return true;
    }

    /// <summary>
    /// Lights a group control's sprite for 0.22 s, first switching off any that is still lit.
    /// </summary>
    private void FlashGroupControl(string objectName)
    {
        GameObject control = Find(objectName);
        SpriteRenderer renderer = control != null ? control.GetComponent<SpriteRenderer>() : null;
        if (renderer == null) return;

        if (groupHighlightRoutine != null) StopCoroutine(groupHighlightRoutine);
        if (highlightedGroupControl != null) highlightedGroupControl.enabled = false;
        highlightedGroupControl = renderer;
        groupHighlightRoutine = StartCoroutine(FlashGroupControlRoutine(renderer));
    }

    private IEnumerator FlashGroupControlRoutine(SpriteRenderer renderer)
    {
        renderer.enabled = true;
        yield return new WaitForSeconds(0.22f);
        if (renderer != null) renderer.enabled = false;
        if (highlightedGroupControl == renderer) highlightedGroupControl = null;
        groupHighlightRoutine = null;
    }

    /// <summary>
    /// Resolves a screen point to one control name. Hits from 3D raycasts (nearest first), 2D
    /// intersections and UI raycasts are each walked up to the first ancestor with a control name,
    /// then deduplicated in that order. Group sets win over cells and cells over other controls,
    /// and a zoomed board limits the choice to its own and the global controls; an empty string
    /// means no allowed control.
    /// </summary>
    private string FindControlAt(Vector2 screenPosition)
    {
        Camera camera = Camera.main;
        if (camera == null) return string.Empty;
        var candidates = new List<string>();

        Ray ray = camera.ScreenPointToRay(screenPosition);
        RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Infinity);
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            for (Transform node = hit.collider?.transform; node != null; node = node.parent)
            {
                if (!IsControl(node.name)) continue;
                AddControlCandidate(candidates, node.name);
                break;
            }
        }

        foreach (RaycastHit2D hit2D in Physics2D.GetRayIntersectionAll(ray, Mathf.Infinity))
        {
            for (Transform node = hit2D.collider?.transform; node != null; node = node.parent)
            {
                if (!IsControl(node.name)) continue;
                AddControlCandidate(candidates, node.name);
                break;
            }
        }

        if (EventSystem.current != null)
        {
            var data = new PointerEventData(EventSystem.current) { position = screenPosition };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            foreach (RaycastResult result in results)
            {
                for (Transform node = result.gameObject != null ? result.gameObject.transform : null;
                     node != null;
                     node = node.parent)
                {
                    if (!IsControl(node.name)) continue;
                    AddControlCandidate(candidates, node.name);
                    break;
                }
            }
        }

        BetBoard focusedBoard = GetZoomedBoard();

        // Group controls sit behind their component numbers; exhaust the whole allowed
        // candidate set before considering unrelated foreground controls.
        foreach (string candidate in candidates)
        {
            if (IsAllowedControl(candidate, focusedBoard) && IsGroupBetControl(candidate)) return candidate;
        }
        foreach (string candidate in candidates)
        {
            if (IsAllowedControl(candidate, focusedBoard) && IsBetCellControl(candidate)) return candidate;
        }
        foreach (string candidate in candidates)
        {
            if (IsAllowedControl(candidate, focusedBoard)) return candidate;
        }

        return string.Empty;
    }

    private static void AddControlCandidate(List<string> candidates, string name)
    {
        if (!candidates.Contains(name)) candidates.Add(name);
    }

    /// <summary>
    /// With no board zoomed every control is allowed; while zoomed, only global controls and the
    /// zoomed board's controls are.
    /// </summary>
    private static bool IsAllowedControl(string name, BetBoard focusedBoard)
    {
        if (focusedBoard == BetBoard.None) return true;
        if (IsGlobalInteraction(name)) return true;
        return GetControlBoard(name) == focusedBoard;
    }

    private static bool IsGlobalInteraction(string name)
    {
        return name.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("WheelZoom", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("BetOk", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Board that owns a control name; hundreds tabs and triple sets count as Triple.
    /// </summary>
    private static BetBoard GetControlBoard(string name)
    {
        if (name.StartsWith("SingleBetChart_", StringComparison.OrdinalIgnoreCase)) return BetBoard.Single;
        if (name.StartsWith("DoubleBoard_", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("DoubleBetSet", StringComparison.OrdinalIgnoreCase)) return BetBoard.Double;
        if (name.StartsWith("TripleBoard_", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("TripleBoardHundred_", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("TripleBetSet", StringComparison.OrdinalIgnoreCase)) return BetBoard.Triple;
        return BetBoard.None;
    }

    /// <summary>
    /// Bet cells only; TripleBoardHundred_ also starts with TripleBoard_, so it is excluded
    /// explicitly.
    /// </summary>
    private static bool IsBetCellControl(string name)
    {
        return name.StartsWith("SingleBetChart_", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("DoubleBoard_", StringComparison.OrdinalIgnoreCase)
               || (name.StartsWith("TripleBoard_", StringComparison.OrdinalIgnoreCase)
                   && !name.StartsWith("TripleBoardHundred_", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsGroupBetControl(string name)
    {
        return name.StartsWith("DoubleBetSet", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("TripleBetSet", StringComparison.OrdinalIgnoreCase);
    }

    private static void SetResultLabelsVisible(bool visible)
    {
        string[] names = { "WinNumberDisplay", "WinNumberDisplay_1", "WinNumberDisplay_2", "WinNumberDisplay_3" };
        foreach (string name in names)
        {
            GameObject label = Find(name);
            if (label != null) label.SetActive(visible);
        }
    }

    private static void RotateWheel(Transform wheel, float start, float delta, float progress)
    {
        if (wheel != null) wheel.localRotation = Quaternion.Euler(0f, 0f, start + delta * progress);
    }

    private static string FormatTimer(float seconds)
    {
        return RoundClockFormatter.Format(seconds, true);
    }

    private static bool IsTableInteraction(string name)
    {
        return name.StartsWith("SingleBetChart_", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("DoubleBoard_", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("TripleBoard_", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("TripleBoardHundred_", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("DoubleBetSet", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("TripleBetSet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The prefix checks for board controls here are case-sensitive, unlike the other checks.
    /// </summary>
    private static bool IsControl(string name)
    {
        return name.StartsWith("Coin_") || name.StartsWith("Chip_") || name.StartsWith("SingleBetChart_")
               || name.StartsWith("DoubleBoard_") || name.StartsWith("TripleBoard_")
               || name.StartsWith("TripleBoardHundred_") || name.StartsWith("DoubleBetSet")
               || name.StartsWith("TripleBetSet")
               || name.StartsWith("WheelZoom", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("BetOk", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool TryBetIndex(string name, out int index)
    {
        return TripleFunInputMap.TryGetBetIndex(name, selectedTripleHundreds, out index);
    }

    /// <summary>
    /// Parses the text after the last underscore, or the whole name when there is none: Coin_50
    /// gives 50, and a non-numeric tail fails.
    /// </summary>
    private static bool TryTrailingNumber(string value, out int number)
    {
        int separator = value.LastIndexOf('_');
        return int.TryParse(separator >= 0 ? value.Substring(separator + 1) : value, out number);
    }

    /// <summary>
    /// GameObject.Find sees only active objects, so inactive ones are found by scanning every
    /// Transform and skipping those not in a valid scene; with duplicate names the first match is
    /// returned.
    /// </summary>
    private static GameObject Find(string name)
    {
        GameObject exact = GameObject.Find(name);
        if (exact != null) return exact;

        Transform[] pool = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < pool.Length; i++)
        {
            if (pool[i].name != name || !pool[i].gameObject.scene.IsValid()) continue;
            return pool[i].gameObject;
        }

        return null;
    }

    /// <summary>
    /// Writes to a TextMeshPro label if there is one, otherwise to legacy Text and TextMesh; a
    /// missing object is skipped.
    /// </summary>
    private static void SetText(string name, string value)
    {
        GameObject obj = Find(name);
        if (obj == null) return;

        TMP_Text tmp = obj.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            tmp.text = value;
            return;
        }

        Text text = obj.GetComponent<Text>();
        if (text != null) text.text = value;

        TextMesh mesh = obj.GetComponent<TextMesh>();
        if (mesh != null) mesh.text = value;
    }

    /// <summary>
    /// Starts the first animation state, on any Animation in the scene, whose name contains one of
    /// the fragments, then returns, so at most one clip starts.
    /// </summary>
    private static void PlayAnimations(params string[] fragments)
    {
        Animation[] animations = UnityEngine.Object.FindObjectsByType<Animation>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < animations.Length; i++)
        {
            Animation animation = animations[i];
            foreach (AnimationState state in animation)
            {
                for (int j = 0; j < fragments.Length; j++)
                {
                    if (state.name.IndexOf(fragments[j], StringComparison.OrdinalIgnoreCase) < 0) continue;
                    animation.Play(state.name);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Both delegate to GamePacketReader; Parse yields null for unreadable packets, which each
    /// handler checks before reading.
    /// </summary>
    private static JObject Parse(SocketIOEvent e) { return GamePacketReader.ParseOrNull(e); }
    private static long ReadLong(JToken token, long fallback) { return GamePacketReader.ReadLong(token, fallback); }

}
