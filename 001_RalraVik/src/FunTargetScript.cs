/*
 * Runs a ten-number (0–9) wheel betting scene on a shared scene controller, and the property
 * overrides choose how that base controller behaves. Socket "game:state" payloads and one HTTP
 * fetch at start both go through ApplyV2State, which sets the phase, board, pending win, timer and
 * results. Clicks and held presses build the Bets board, which Bet Ok or a timed auto-submit sends
 * as "place-bet"; "game:event" replies confirm bets and complete takes. A spinning phase starts
 * the wheel and queues a result, which is revealed only after the spin time has passed and the
 * result phase has arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalraVik.Audio;
using RalraVik.Networking;
using Newtonsoft.Json.Linq;
using SocketIO;
using UnityEngine;
using UnityEngine.Networking;

public class FunTargetScript : RecoveredCasinoSceneController
{
    /// <summary>
    /// Compared with each packet's gameId, and used as the key for session subscriptions,
    /// registration, the ack filter and balance reservations.
    /// </summary>
    protected override string GameId => "8";
    protected override string BalanceObject => "ScoreText";
    protected override string TotalBetObject => "TotalBetAmountText";
    protected override string TimerObject => "GameTimeText";
    protected override string WinnerObject => "WinnerAmountText";
    protected override string MessageObject => "FunTargetMessage";
    protected override bool UseGenericWheelAnimation => false;
    protected override bool RequireDirectResultListener => true;
    protected override bool UseHttpRoundResultFallback => true;
    protected override bool LoopRoundAudio => false;
    protected override bool DeferResultPresentationUntilGameHandler => true;
    protected override bool ShowWinningValueOnResult => false;
    protected override bool AnimateWinningPointer => false;
    protected override bool PreserveServerTimerDuringClosedPhases => true;
    protected override bool StartRoundVisualsWhenTimerExpires => false;
    protected override bool PlayTimerStartCountdownCue => false;
    protected override bool PlayButtonAudio => false;
    protected override bool PlayBetAudio => false;
    protected override bool PlayTakeAudio => true;
    protected override bool PlayBetConfirmationAudio => false;
    protected override bool PlayRoundEndAudio => false;
    protected override string EmptyBetMarkerText => string.Empty;

    /// <summary>
    /// Session singleton captured in Start. When it is null nothing is subscribed, and the Bet Ok,
    /// auto-submit and Take paths all return without sending.
    /// </summary>
    private RalraVikSocketSession v2Session;
    private JObject v2State;
    /// <summary>
    /// Round id of the latest state. A different non-empty id marks a new round, and auto-submit
    /// compares against it so that it fires at most once per round.
    /// </summary>
    private string v2RoundId = string.Empty;
    /// <summary>
    /// Round key whose spin visuals have already started, so repeated "spinning" states for the
    /// same round do not restart the animation.
    /// </summary>
    private string lastStartedVisualRoundId = string.Empty;
    /// <summary>
    /// Round key whose settled result has been applied. ApplyV2State's result branch skips a key
    /// that matches it, and PromotePendingResult also sets it.
    /// </summary>
    private string lastAppliedResultRoundId = string.Empty;
    /// <summary>
    /// Server-reported win not yet collected. Any positive value makes PendingTakeActive true,
    /// which closes the betting window until the take finishes.
    /// </summary>
    private double serverPendingPayout;
    /// <summary>
    /// Set only by OnV2GameRegistered. Until then Update calls RegisterGame again on every frame
    /// while the session is authenticated, and the periodic resync does not run.
    /// </summary>
    private bool v2Registered;
    /// <summary>
    /// Settlement id from the pending win. It is sent with the take command and cleared when the
    /// take animation ends.
    /// </summary>
    private string pendingSettlementId = string.Empty;

    /// <summary>
    /// Centre-ball face sprites, indexed by ResolveBallFace. Its fallback formula needs at least
    /// four entries and yields indices 1 to 3.
    /// </summary>
    [SerializeField] private Sprite[] ballResultSprites = new Sprite[4];
    [SerializeField] private Sprite normalBetTargetSprite;
    [SerializeField] private Sprite selectedBetTargetSprite;
    [SerializeField] private Sprite pointerOffSprite;
    /// <summary>
    /// Realtime wait between showing a result and starting the winner/pointer blink.
    /// </summary>
    [SerializeField] [Min(0f)] private float pointerBlinkDelayAfterResult = 1.1f;
    [SerializeField] [Min(0.1f)] private float pointerBlinkDuration = 2.7f;
    /// <summary>
    /// Spin-to-reveal time, used only when the WheelSpinLoop cue length is 0.1 s or less.
    /// </summary>
    [SerializeField] [Min(0.1f)] private float resultRevealDuration = 6f;
    /// <summary>
    /// Created lazily from the pointer texture, and destroyed in OnDestroy.
    /// </summary>
    private Sprite pointerLossSprite;
    private GameObject staticLogo;
    private GameObject animatedLogo;
    private SpriteRenderer staticLogoRenderer;
    /// <summary>
    /// Coroutine handles; null means the routine is not running. wheelSpinRoutine and
    /// pendingResultRoutine are checked before a new one is started.
    /// </summary>
    private Coroutine wheelSpinRoutine;
    private Coroutine winnerBlinkRoutine;
    private Coroutine pendingResultRoutine;
    /// <summary>
    /// Number whose target is blinking, or -1. BlinkWinningTarget loops only while this equals its
    /// own number, so changing it ends that loop.
    /// </summary>
    private int blinkingWinner = -1;
    /// <summary>
    /// Blocks a second result in the same round when the packet carries no numeric round.
    /// OnRoundVisualsStarted resets it.
    /// </summary>
    private bool resultAppliedThisRound;
    private bool ballResultApplied;
    /// <summary>
    /// Last imagenumber from timer packets. It fills in the face when a promoted packet lacks one.
    /// </summary>
    private int latestBallImage = -1;
    /// <summary>
    /// Last promoted winning number, or -1. UpdateHistory puts it at the front of the server
    /// history.
    /// </summary>
    private int latestWinningNumber = -1;
    /// <summary>
    /// Numeric round of the last revealed result, so a later timer packet for the same round is not
    /// shown again.
    /// </summary>
    private int lastVisualResultRound = -1;
    private int lastCountdownSecond = -1;
    private int heldBetIndex = -1;
    private SpriteRenderer timerGlowRenderer;
    private bool timerGlowWindow;
    private bool timerGlowVisible;
    private float nextTimerGlowToggle;
    private float heldBetNextRepeat;
    private float heldBetRepeatDelay;
    /// <summary>
    /// A hold repeats its first extra bet 0.48 s after the press. Each later gap is the previous
    /// one times 0.86, starting from 0.22 s: 0.189 s, 0.163 s, 0.140 s and so on. The ninth gap
    /// (0.22 × 0.86^9 ≈ 0.057) is clamped to the 0.065 s floor.
    /// </summary>
    private const float BetHoldThreshold = 0.48f;
    private const float BetHoldInitialRepeatDelay = 0.22f;
    private const float BetHoldMinimumRepeatDelay = 0.065f;
    private SpriteRenderer betOkRenderer;
    private Sprite betOkNormalSprite;
    private Sprite betOkGlowSprite;
    private bool betOkBlinkVisible;
    private float nextBetOkBlink;
    private SpriteRenderer takeRenderer;
    private Sprite takeNormalSprite;
    private Sprite takeGlowSprite;
    private bool takeBlinkVisible;
    private bool takeBlinkEnabled;
    private float nextTakeBlink;
    /// <summary>
    /// Whole seconds last shown on the timer; -1 before the first value arrives, which keeps the
    /// betting window closed.
    /// </summary>
    private int displayedSeconds = -1;
    private string autoConfirmedRoundId = string.Empty;
    /// <summary>
    /// With a lock at 10 s and auto-confirm at 15 s, betting stays open while the timer shows 11 s
    /// or more. Auto-submit and the timer glow apply only while it shows 11 to 15 s.
    /// </summary>
    private const int AutoConfirmWindowSeconds = 15;
    private const int ServerBetLockSeconds = 10;
    /// <summary>
    /// Board offered again through "Prev Bet". confirmedBets keeps the last board that was sent or
    /// accepted, so an empty board can still be snapshotted.
    /// </summary>
    private readonly Dictionary<int, double> previousBets = new Dictionary<int, double>();
    private readonly Dictionary<int, double> confirmedBets = new Dictionary<int, double>();
    private bool resultAnimationActive;
    private bool playerWonLastResult;
    /// <summary>
    /// True once a bet has been sent or accepted. It stops the Bet Ok blink and auto-submit, counts
    /// as "bet placed" for the status text, and is cleared by a failed ack.
    /// </summary>
    private bool betAcceptanceShown;
    /// <summary>
    /// Whether Bet Ok currently acts as "Prev Bet". It is dropped at the betting lock, on a new bet
    /// click, on Take, and after a restore.
    /// </summary>
    private bool previousBetAvailable;
    /// <summary>
    /// Realtime moment before which a queued result may not be revealed, so the wheel spins at
    /// least one reveal duration.
    /// </summary>
    private float resultRevealNotBefore;
    private float activeResultRevealDuration;
    private int pendingWinningNumber = -1;
    /// <summary>
    /// int.MinValue means no result is queued; -1 means a queued result without a round number.
    /// </summary>
    private int pendingResultRound = int.MinValue;
    /// <summary>
    /// Key of the queued result, "round:N" or "result:number:image", so the same result is not
    /// queued twice.
    /// </summary>
    private string pendingResultFingerprint;
    private const int HistoryCount = 10;
    /// <summary>
    /// Strip values newest-first. After any render it holds exactly HistoryCount entries, padded
    /// with zeros.
    /// </summary>
    private readonly List<int> renderedHistory = new List<int>(HistoryCount);
    private JObject pendingResultPacket;
    private string latestWinningRoundId = string.Empty;
    /// <summary>
    /// Set true only when a state reports phase "result". PromotePendingResult waits for it as well
    /// as for the reveal time.
    /// </summary>
    private bool v2ResultPhaseReached;
    private Coroutine takeVisualRoutine;
    /// <summary>
    /// Balance captured when Take is clicked; the take animation counts up from it.
    /// </summary>
    private double takeVisualStartBalance;
    /// <summary>
    /// Newest accepted round deadline and server clock, in ms, used to ignore late or out-of-order
    /// timer states.
    /// </summary>
    private double canonicalTimerDeadlineMs;
    private double canonicalTimerServerTimeMs;
    private float nextV2StateResyncAt;
    /// <summary>
    /// Until this realtime, RefreshApprovedMessage leaves a requested notice on screen instead of
    /// the computed status.
    /// </summary>
    private float heldMessageUntil;

    /// <summary>
    /// A packet with no gameId is accepted as belonging to this game; a packet naming any other id
    /// is rejected.
    /// </summary>
    protected override bool AcceptGamePacket(JObject packet)
    {
        if (packet == null)
            return false;

        string packetGameId = ReadPacketString(packet, "gameId");
        return string.IsNullOrEmpty(packetGameId) || packetGameId == GameId;
    }

    /// <summary>
    /// Accepted only if a ball face can be derived. Because winNo defaults to 0, a packet with
    /// neither imagenumber nor winNo still resolves to face 1 when there are at least four face
    /// sprites.
    /// </summary>
    protected override bool AcceptWinningResultPacket(JObject packet)
    {
        if (!AcceptGamePacket(packet))
            return false;

        int imageNumber = ReadPacketInt(packet, "imagenumber", -1);
        int winningNumber = ReadPacketInt(packet, "winNo", 0);
        return ResolveBallFace(imageNumber, winningNumber) >= 0;
    }

    /// <summary>
    /// Seeds the balance from the global value before any server state, selects chip 1 and resets
    /// the pointer, targets and timer glow. The Bet Ok and Take renderers are resolved here, so
    /// their normal sprites are captured from the scene before any blink replaces them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        Balance = RalraVikGlobals.Balance;
        SetText(BalanceObject, Balance.ToString("0.00", CultureInfo.InvariantCulture));
        SelectedChip = 1;
        RefreshChipSelectionVisuals((int)SelectedChip);
        DisablePointerBlink();
        ClearTargetStates();
        ResolveTimerGlow();
        SetTimerGlow(false);
        ResolveBetOkVisuals();
        ResolveTakeVisuals();
        RefreshApprovedMessage();
    }

    protected override void Start()
    {
        // Uses the SocketIO singleton if present, otherwise looks for the component on a
        // "SocketIOComponents" object. Either may leave Socket null.
        Socket = SocketIOComponent.instance;
        if (Socket == null)
        {
            GameObject components = GameObject.Find("SocketIOComponents");
            if (components != null)
                Socket = components.GetComponent<SocketIOComponent>();
        }

        // The HTTP fetch starts before the session check, so the initial state can still be drawn
        // when no session exists.
        StartCoroutine(FetchInitialHttpState());

        v2Session = RalraVikSocketSession.Instance;
        if (v2Session == null)
        {
            // Start runs only once, so without a session at this point the scene never subscribes,
            // and Update's registration retry also needs a session.
            SetText(MessageObject, "Connecting...");
            return;
        }

        // The handlers are attached before RegisterGame is called, so they are already in place
        // for any event the registration triggers.
        v2Session.Subscribe(GameId, "game:state", OnV2GameState);
        v2Session.Subscribe(GameId, "game:event", OnV2GameEvent);
        v2Session.Subscribe(GameId, "game:command:ack", OnV2CommandAck);
        v2Session.GameRegistered += OnV2GameRegistered;
        v2Session.SessionError += OnV2SessionError;
        v2Session.RegisterGame(GameId);
    }

    protected override void Update()
    {
        base.Update();
        // Registration is retried on each frame until GameRegistered arrives for this game.
        if (v2Session != null && !v2Registered && v2Session.IsAuthenticated)
            v2Session.RegisterGame(GameId);
        if (v2Registered && Time.unscaledTime >= nextV2StateResyncAt)
        {
            // After registration a full state is requested every 5 s. Each request gets a fresh
            // Guid-based id in "N" form, which is 32 hex digits.
            nextV2StateResyncAt = Time.unscaledTime + 5f;
            v2Session?.RequestState($"funtarget-resync-{Guid.NewGuid():N}");
        }
        // Per-frame order: the previous-bet offer is dropped at the lock, auto-submit may send,
        // the blinks then read the updated flags, and the status text is refreshed last.
        ResetPreviousBetAtBettingLock();
        TryAutoSubmitBet();
        UpdateTimerGlow();
        UpdateHeldBet();
        UpdateBetOkBlink();
        UpdateTakeBlink();
        RefreshApprovedMessage();
    }

    /// <summary>
    /// Arms hold-to-repeat on a bet target; UpdateHeldBet adds the repeats. A press elsewhere, or
    /// while betting is closed or the bet is confirmed, cancels any hold.
    /// </summary>
    protected override void OnRecoveredPointerPressed(string objectName)
    {
        if (!TryGetBetIndex(objectName, out int index) || !BettingWindowOpen || BetConfirmed)
        {
            StopHeldBet();
            return;
        }
        heldBetIndex = index;
        heldBetRepeatDelay = BetHoldInitialRepeatDelay;
        heldBetNextRepeat = Time.unscaledTime + BetHoldThreshold;
    }

    protected override void OnRecoveredPointerReleased()
    {
        StopHeldBet();
    }

    private void UpdateHeldBet()
    {
        // -1 means no hold is active.
        if (heldBetIndex < 0)
            return;
        // Checks BettingWindowOpen, so a hold ends at the 10 s lock or while a win waits for Take,
        // as a manual bet would.
        if (!BettingWindowOpen || BetConfirmed)
        {
            StopHeldBet();
            return;
        }
        if (Time.unscaledTime < heldBetNextRepeat)
            return;
        // Each repeat clears the winner blink, adds one chip through the base AddBet and refreshes
        // the target sprites, as a single click on that target would.
        StopWinnerBlink();
        AddBet(heldBetIndex);
        RefreshBetTargetStates();
        // Example: the delay is 0.22 when armed, so the gap after the first repeat is max(0.065,
        // 0.22 × 0.86) = 0.1892 s.
        heldBetRepeatDelay = Mathf.Max(BetHoldMinimumRepeatDelay, heldBetRepeatDelay * 0.86f);
        heldBetNextRepeat = Time.unscaledTime + heldBetRepeatDelay;
    }

    private void StopHeldBet()
    {
        // Also called from the release, the press and OnDestroy, so the next hold always starts
        // from the initial delay.
        heldBetIndex = -1;
        heldBetNextRepeat = 0f;
        heldBetRepeatDelay = BetHoldInitialRepeatDelay;
    }

    private void ResolveBetOkVisuals()
    {
        // Looked up lazily and retried on each frame until found, so the button may appear after
        // Awake.
        if (betOkRenderer == null)
        {
            GameObject button = Find("betOkButton");
            if (button != null)
                betOkRenderer = button.GetComponent<SpriteRenderer>();
        }
        if (betOkRenderer == null)
            return;

        // The first sprite seen on the renderer becomes the normal state. The glow sprite is cut
        // once from the same texture at a fixed pixel rectangle, and OnDestroy destroys it.
        if (betOkNormalSprite == null)
            betOkNormalSprite = betOkRenderer.sprite;
        if (betOkGlowSprite != null || betOkNormalSprite == null || betOkNormalSprite.texture == null)
            return;

        var crop = new Rect(135, 112, 134, 33);
        betOkGlowSprite = Sprite.Create(betOkNormalSprite.texture, crop, new Vector2(0.5f, 0.5f), betOkNormalSprite.pixelsPerUnit);
        betOkGlowSprite.name = "BetOkG_Runtime";
    }

    private void UpdateBetOkBlink()
    {
        ResolveBetOkVisuals();
        if (betOkRenderer == null)
            return;

        // Ready means betting is open and either a previous board can be restored, or an unsent
        // board of at least 5 is not yet confirmed or awaiting acceptance.
        bool ready = BettingWindowOpen && (
            previousBetAvailable ||
            (!BetConfirmed && !betAcceptanceShown && HasMinimumTotalBet()));
        // The label switches to "Prev Bet" whenever a restore is on offer, even when a board is
        // already placed.
        SetText("BetOkBtnTxt", previousBetAvailable && BettingWindowOpen ? "Prev Bet" : "Bet Ok");
        if (!ready)
        {
            betOkBlinkVisible = false;
            betOkRenderer.sprite = betOkNormalSprite;
            return;
        }

        if (Time.unscaledTime < nextBetOkBlink)
            return;
        // Alternates between the glow and normal sprites every 0.38 s. Without a glow sprite it
        // stays on the normal sprite.
        betOkBlinkVisible = !betOkBlinkVisible;
        betOkRenderer.sprite = betOkBlinkVisible && betOkGlowSprite != null ? betOkGlowSprite : betOkNormalSprite;
        nextBetOkBlink = Time.unscaledTime + 0.38f;
    }

    private void ResolveTakeVisuals()
    {
        // Same lazy lookup and single glow creation as Bet Ok, cut from another fixed rectangle of
        // the Take button texture.
        if (takeRenderer == null)
        {
            GameObject button = Find("TakeButton");
            if (button != null)
                takeRenderer = button.GetComponent<SpriteRenderer>();
        }
        if (takeRenderer == null)
            return;

        if (takeNormalSprite == null)
            takeNormalSprite = takeRenderer.sprite;
        if (takeGlowSprite != null || takeNormalSprite == null || takeNormalSprite.texture == null)
            return;

        // The UI atlas exposes only taken/normal states. The unused
        // pair at X=135 serves as the direct visual blink between those states.
        var crop = new Rect(135, 78, 134, 33);
        takeGlowSprite = Sprite.Create(takeNormalSprite.texture, crop, new Vector2(0.5f, 0.5f), takeNormalSprite.pixelsPerUnit);
        takeGlowSprite.name = "TakeG_Runtime";
    }

    private void UpdateTakeBlink()
    {
        ResolveTakeVisuals();
        if (takeRenderer == null)
            return;

        // takeBlinkEnabled is the only switch. Places that enable it also set nextTakeBlink to
        // now, so the first toggle happens on the next frame.
        if (!takeBlinkEnabled)
        {
            takeBlinkVisible = false;
            takeRenderer.sprite = takeNormalSprite;
            return;
        }
        if (Time.unscaledTime < nextTakeBlink)
            return;
        takeBlinkVisible = !takeBlinkVisible;
        takeRenderer.sprite = takeBlinkVisible && takeGlowSprite != null ? takeGlowSprite : takeNormalSprite;
        nextTakeBlink = Time.unscaledTime + 0.38f;
    }

    /// <summary>
    /// A total of 5 is the minimum for the Bet Ok blink and for auto-submit; the Bet Ok click
    /// repeats the same check inline.
    /// </summary>
    private bool HasMinimumTotalBet() => TotalBet >= 5d;
    /// <summary>
    /// True while any part of a win is outstanding: a server payout, the Take blink, or the take
    /// animation. Each of these keeps betting closed.
    /// </summary>
    private bool PendingTakeActive =>
        serverPendingPayout > 0d || takeBlinkEnabled || takeVisualRoutine != null;
    /// <summary>
    /// For example, 11 s shown in the betting phase with nothing to take is open, 10 s is closed,
    /// and the initial -1 is closed.
    /// </summary>
    private bool BettingWindowOpen =>
        BettingOpen && displayedSeconds > ServerBetLockSeconds && !PendingTakeActive;

    /// <summary>
    /// Once the betting-phase timer reaches the lock (0 to 10 s), the previous-board offer is
    /// withdrawn; the displayedSeconds ≥ 0 test leaves the initial -1 alone.
    /// </summary>
    private void ResetPreviousBetAtBettingLock()
    {
        if (BettingOpen && displayedSeconds >= 0 && displayedSeconds <= ServerBetLockSeconds)
            previousBetAvailable = false;
    }

    private void TryAutoSubmitBet()
    {
        // Fires only while the timer shows 11 to 15 s, for an unsent board of at least 5, with a
        // registered session, and once per round id. While v2RoundId is still empty it equals the
        // empty autoConfirmedRoundId, so nothing fires before a round id is known.
        if (!BettingOpen ||
            displayedSeconds <= ServerBetLockSeconds ||
            displayedSeconds > AutoConfirmWindowSeconds ||
            autoConfirmedRoundId == v2RoundId ||
            Bets.Count == 0 ||
            TotalBet < 5d ||
            BetConfirmed ||
            betAcceptanceShown ||
            v2Session == null ||
            !v2Session.IsGameRegistered)
            return;
        // The round is marked before sending, so after a failed ack, which clears only
        // betAcceptanceShown, auto-submit does not retry in the same round.
        autoConfirmedRoundId = v2RoundId;
        CapturePreviousBets(false);
        v2Session.SendGameCommand("place-bet", CreateBetPayload(), $"funtarget-auto-bet-{Guid.NewGuid():N}");
        betAcceptanceShown = true;
        SetText(MessageObject, "Confirming bet...");
    }

    /// <summary>
    /// Keeps confirmedBets as the last non-empty board, then copies the board into previousBets, or
    /// confirmedBets when the board is already empty. Send paths pass false, so a live bet does not
    /// raise the "Prev Bet" offer.
    /// </summary>
    private void CapturePreviousBets(bool makeAvailable = true)
    {
        if (Bets.Count > 0)
            RalraVik.Games.Runtime.BetTicket.CopyPositive(Bets, confirmedBets);
        RalraVik.Games.Runtime.BetTicket.CopyPositive(Bets.Count > 0 ? Bets : confirmedBets, previousBets);
        if (makeAvailable)
            previousBetAvailable = previousBets.Count > 0;
    }

    private void RestorePreviousBets()
    {
        // Runs only while betting is open, no bet is confirmed, and a non-empty previous board is
        // on offer.
        if (!BettingWindowOpen || BetConfirmed || !previousBetAvailable || previousBets.Count == 0)
            return;
        StopWinnerBlink();
        DisablePointerBlink();
        playerWonLastResult = false;
        Bets.Clear();
        ClearDisplayedBetAmounts();
        double total = 0d;
        // Entries are restored in the dictionary's enumeration order, and the loop stops at the
        // first entry that would exceed the balance. Example: with balance 30 and previous {2: 20,
        // 5: 15}, 2 is placed (total 20), and 5 would make 35, so it stops there.
        foreach (var entry in previousBets)
        {
            if (total + entry.Value > Balance)
                break;
            Bets[entry.Key] = entry.Value;
            total += entry.Value;
            SetText($"BetText_{entry.Key}", entry.Value.ToString("0.##", CultureInfo.InvariantCulture));
        }
        SetText(TotalBetObject, total.ToString("0.##", CultureInfo.InvariantCulture));
        // The restored board is not sent. The offer is consumed and acceptance cleared, so Bet Ok
        // then blinks for a normal confirmation when the total is at least 5.
        previousBetAvailable = false;
        betAcceptanceShown = false;
        RefreshBetTargetStates();
        UpdateBetOkBlink();
        RefreshApprovedMessage();
    }

    protected override void OnDisplayedTimerChanged(int seconds)
    {
        displayedSeconds = seconds;
        // Shown as "0 : SS" with negatives shown as 00; seven seconds, for example, becomes "0 :
        // 07".
        SetText(TimerObject, $"0 : {Mathf.Max(0, seconds):00}");
        // Ticks on each new second above 0, only while betting is open
        if (BettingOpen && seconds > 0 && seconds != lastCountdownSecond)
        {
            lastCountdownSecond = seconds;
            RecoveredGameAudio.Play(GameAudioCue.TimerTick);
        }
        else if (!BettingOpen || seconds <= 0)
            lastCountdownSecond = -1;
        // The glow window is 11 to 15 s. SetTimerGlow runs only when the timer enters or leaves
        // it: entering shows the glow, and UpdateTimerGlow then flips it every 0.30 s.
        bool nextWindow = seconds <= AutoConfirmWindowSeconds && seconds > ServerBetLockSeconds;
        if (timerGlowWindow == nextWindow)
            return;
        timerGlowWindow = nextWindow;
        nextTimerGlowToggle = Time.unscaledTime + 0.30f;
        SetTimerGlow(nextWindow);
    }

    private void RefreshApprovedMessage()
    {
        // Until heldMessageUntil passes, a requested notice stays on screen; after that the
        // computed status replaces it on each frame.
        if (Time.unscaledTime >= heldMessageUntil)
            SetApprovedMessage(CurrentApprovedMessage());
    }

    private void OnV2GameRegistered(string gameId)
    {
        // Registrations for other games are ignored; the id comparison ignores case.
        if (!string.Equals(gameId, GameId, StringComparison.OrdinalIgnoreCase))
            return;
        // Requests state at once and schedules the first periodic resync 0.75 s later; Update then
        // spaces later resyncs 5 s apart.
        v2Registered = true;
        nextV2StateResyncAt = Time.unscaledTime + 0.75f;
        v2Session?.RequestState($"funtarget-state-{Guid.NewGuid():N}");
    }

    private void OnV2SessionError(string message)
    {
        // Session errors are shown verbatim; an empty message leaves the text unchanged.
        if (!string.IsNullOrEmpty(message))
            SetText(MessageObject, message);
    }

    private void OnV2CommandAck(SocketIOEvent e)
    {
        JObject ack = ParseV2(e);
        // Acks for other games, null acks and acks with status 200 are ignored. An ack with no
        // status counts as a failure.
        if (ack?.Value<string>("gameId") != GameId ||
            ack.Value<int?>("status") == 200)
            return;
        // A refused command clears the acceptance flag so Bet Ok can be used again, and releases
        // the balance held under "round". Only the BET_LOCKED code gets its own notice.
        betAcceptanceShown = false;
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        if (string.Equals(ack.Value<string>("code"), "BET_LOCKED", StringComparison.OrdinalIgnoreCase))
            SetApprovedMessage("Your Bets are currently Locked");
    }

    private void OnV2GameEvent(SocketIOEvent e)
    {
        JObject envelope = ParseV2(e);
        if (envelope == null)
            return;
        JObject payload = envelope["payload"] as JObject ?? new JObject();
        string name = envelope["event"]?.ToString() ?? string.Empty;
        // Event names are matched by case-insensitive prefix; events that start with neither
        // "place-bet" nor "take" are ignored.
        if (name.StartsWith("place-bet", StringComparison.OrdinalIgnoreCase))
        {
            // With a server balance the reservation is committed at that value. Without one it is
            // committed without a balance and a refresh is requested.
            if (payload["balance"] != null)
            {
                BalanceService.Instance?.CommitReservation(
                    GameId,
                    "round",
                    ReadPacketDouble(payload, "balance", Balance),
                    BalanceWriteSource.AuthoritativeGameOrSettlement);
            }
            else
            {
                BalanceService.Instance?.CommitReservation(
                    GameId,
                    "round",
                    source: BalanceWriteSource.AuthoritativeGameOrSettlement);
                BalanceService.Instance?.Refresh("funtarget-bet-missing-balance");
            }
            // The displayed balance comes from BalanceService when it exists; only without it is
            // the payload balance, or the current value, used.
            Balance = BalanceService.Instance != null
                ? BalanceService.Instance.AuthoritativeBalance
                : ReadPacketDouble(payload, "balance", Balance);
            SetText(BalanceObject, Balance.ToString("0.00", CultureInfo.InvariantCulture));
            // The snapshot does not raise the previous-board offer while the bet is live.
            CapturePreviousBets(false);
            BetConfirmed = true;
            betAcceptanceShown = true;
            SetApprovedMessage("Your Bet Has Been Accepted");
            return;
        }
        if (name.StartsWith("take", StringComparison.OrdinalIgnoreCase))
        {
            // The payout is read before serverPendingPayout is zeroed, because it is the amount
            // the animation transfers.
            double pending = serverPendingPayout;
            bool hasBalance = payload["balance"] != null;
            // With no balance in the payload the balance is left as it was, and BalanceService is
            // not written.
            double newBalance = ReadPacketDouble(payload, "balance", Balance);
            Balance = newBalance;
            if (hasBalance)
                BalanceService.Instance?.ApplyAuthoritativeBalance(newBalance, BalanceWriteSource.Payout);
            serverPendingPayout = 0d;
            takeBlinkEnabled = false;
            // Transfer visibly after the authoritative command result lands. The
            // shared controller performs the cascade and applies the server total
            // without surrendering normal betting or mutating history.
            if (takeVisualRoutine != null)
                StopCoroutine(takeVisualRoutine);
            // A running take animation is restarted. It counts up from the balance captured at the
            // Take click to the new server balance.
            takeVisualRoutine = StartCoroutine(AnimateTakeToAuthoritativeBalance(
                pending,
                takeVisualStartBalance,
                newBalance));
        }
    }

    private void OnV2GameState(SocketIOEvent e)
    {
        JObject envelope = ParseV2(e);
        ApplyV2State(envelope?["payload"] as JObject);
    }

    private void ApplyV2State(JObject state)
    {
        // Shared by socket states and the initial HTTP fetch. A null state changes nothing.
        if (state == null)
            return;

        v2State = state;
        string roundId = state["roundId"]?.ToString() ?? string.Empty;
        string phase = state["phase"]?.ToString() ?? "connecting";
        JObject serverBet = state["bet"] as JObject;
        JObject pending = state["pendingWin"] as JObject;
        // The pending win is restored before the round reset below, so ResetForNewBettingRound
        // sees serverPendingPayout and keeps the board and the Take blink.
        RestorePendingWin(pending);
        if (BalanceService.Instance != null)
            Balance = BalanceService.Instance.AuthoritativeBalance;
        bool hasPendingPayout = pending != null && ReadPacketDouble(pending, "payout", 0d) > 0d;
        if (hasPendingPayout)
            serverPendingPayout = ReadPacketDouble(pending, "payout", serverPendingPayout);
        // Never animate game-critical balance or pending liabilities from an HTTP
        // wallet snapshot. The V2 game ledger last-10 buffer is the visible source
        // of truth once the application lifecycle has delivered game:state.
        if (takeVisualRoutine == null)
            SetText(BalanceObject, Balance.ToString("0.00", CultureInfo.InvariantCulture));

        // History and lastResult are drawn only when no result is queued or animating, so a state
        // arriving mid-spin does not change the strip or the ball early. "last10" is preferred,
        // and "history" is the fallback.
        if (pendingResultRoutine == null && !resultAnimationActive)
            UpdateHistory(state["last10"] as JArray ?? state["history"] as JArray);
        JObject lastResult = state["lastResult"] as JObject;
        // A static (unsettled) lastResult sets the ball face and wheel angle without sound, blink
        // or payout, for example when joining after a result.
        if (lastResult != null && pendingResultRoutine == null && !resultAnimationActive)
            ApplyStaticResult(lastResult, false);

        // An empty roundId never counts as a new round.
        bool newRound = !string.IsNullOrEmpty(roundId) && roundId != v2RoundId;
        if (newRound)
            v2RoundId = roundId;

        // Only phase "betting" opens betting; "spinning", "result", unknown values and the
        // "connecting" default all close it.
        BettingOpen = string.Equals(phase, "betting", StringComparison.OrdinalIgnoreCase);
        if (BettingOpen && newRound)
            ResetForNewBettingRound(hasPendingPayout);

        // A server bet object replaces the local board on every state that carries one, after the
        // new-round reset.
        RestoreConfirmedBet(serverBet);
        SyncCanonicalRoundTimer(state);

        JObject result = state["result"] as JObject;
        if (string.Equals(phase, "spinning", StringComparison.OrdinalIgnoreCase) && result != null)
        {
            // Clearing the flag holds the queued reveal until a "result" state arrives; each round
            // key starts the spin only once.
            v2ResultPhaseReached = false;
            string roundKey = result["roundId"]?.ToString() ?? roundId;
            if (!string.Equals(lastStartedVisualRoundId, roundKey, StringComparison.Ordinal))
            {
                lastStartedVisualRoundId = roundKey;
                BeginV2ResultVisual(result, state);
            }
        }
        else if (string.Equals(phase, "result", StringComparison.OrdinalIgnoreCase) && result != null)
        {
            // Setting the flag lets PromotePendingResult proceed. A round key not yet marked
            // applied is settled here.
            v2ResultPhaseReached = true;
            string roundKey = result["roundId"]?.ToString() ?? roundId;
            if (!string.Equals(lastAppliedResultRoundId, roundKey, StringComparison.Ordinal))
                ApplyV2SettledResult(result, state);
        }
        RefreshApprovedMessage();
    }

    private void RestorePendingWin(JObject pending)
    {
        if (pending == null)
            return;
        double payout = ReadPacketDouble(pending, "payout", 0d);
        // A missing or non-positive payout leaves the pending-win state as it was.
        if (payout <= 0d)
            return;
        serverPendingPayout = payout;
        pendingSettlementId = pending["settlementId"]?.ToString() ?? string.Empty;
        JArray values = (pending["metadata"] as JObject)?["values"] as JArray;
        // Bet values are read as exactly 10 entries, one per number 0–9. If
        // the pending win's own metadata is shorter or absent, the last entry of "settlements" is
        // used instead.
        if (values == null || values.Count < 10)
        {
            JArray settlements = pending["settlements"] as JArray;
            JObject last = settlements != null && settlements.Count > 0
                ? settlements[settlements.Count - 1] as JObject
                : null;
            values = (last?["metadata"] as JObject)?["values"] as JArray;
        }
        if (values == null || values.Count < 10)
            return;
        Bets.Clear();
        ClearDisplayedBetAmounts();
        // Only the first ten values are used, and zero or negative amounts leave that number
        // empty.
        for (int i = 0; i < 10; i++)
        {
            double amount = values[i]?.Value<double>() ?? 0d;
            if (amount <= 0d)
                continue;
            Bets[i] = amount;
            SetText($"BetText_{i}", amount.ToString("0.##", CultureInfo.InvariantCulture));
        }
        confirmedBets.Clear();
        foreach (var entry in Bets)
            confirmedBets[entry.Key] = entry.Value;
        // The restored board counts as confirmed and accepted, so it cannot be changed, and Take
        // starts blinking on the next frame.
        BetConfirmed = Bets.Count > 0;
        betAcceptanceShown = BetConfirmed;
        takeBlinkEnabled = true;
        nextTakeBlink = Time.unscaledTime;
        SetText(TotalBetObject, TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        SetText(WinnerObject, payout.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBetTargetStates();
    }

    private void RestoreConfirmedBet(JObject serverBet)
    {
        if (serverBet == null) return;
        JArray values = serverBet["values"] as JArray;
        // A bet array with fewer than ten values is ignored.
        if (values == null || values.Count < 10) return;
        Bets.Clear();
        ClearDisplayedBetAmounts();
        for (int i = 0; i < 10; i++)
        {
            double amount = values[i] == null ? 0 : values[i].Value<double>();
            if (amount <= 0) continue;
            Bets[i] = amount;
            SetText($"BetText_{i}", amount.ToString("0.##", CultureInfo.InvariantCulture));
        }
        confirmedBets.Clear();
        foreach (var entry in Bets)
            confirmedBets[entry.Key] = entry.Value;
        // A bet without a "confirmed" field is treated as confirmed.
        BetConfirmed = serverBet.Value<bool?>("confirmed") ?? true;
        betAcceptanceShown = BetConfirmed;
        SetText(TotalBetObject, TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBetTargetStates();
    }

    private IEnumerator FetchInitialHttpState()
    {
        var token = RalraVikGlobals.AuthToken;
        // Without a token no request is made, and the socket state is the only source.
        if (string.IsNullOrWhiteSpace(token)) yield break;
        using (var request = UnityWebRequest.Get($"{RalraVikGlobals.ApiBaseUrl}/user/games/funtarget/state"))
        {
            request.SetRequestHeader("Authorization", $"Bearer {token}");
            yield return request.SendWebRequest();
            // Transport failures and non-2xx codes are logged and end the fetch; the scene waits
            // for socket state instead.
            if (request.result != UnityWebRequest.Result.Success || request.responseCode < 200 || request.responseCode >= 300)
            {
                Debug.LogWarning($"[FunTarget] Initial HTTP state was unavailable: {request.error}");
                yield break;
            }
            try
            {
                var envelope = JObject.Parse(request.downloadHandler.text);
                // The response's "data" object goes through the same path as socket states. A
                // malformed body is logged rather than thrown.
                ApplyV2State(envelope["data"] as JObject);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FunTarget] Invalid initial HTTP state: {ex.Message}");
            }
        }
    }

    private void SyncCanonicalRoundTimer(JObject state)
    {
        double deadline = ReadPacketDouble(state, "roundTimerDeadlineMs", 0d);
        double serverTime = ReadPacketDouble(state, "serverTimeMs", 0d);
        // Both fields must be positive. Otherwise the timer is left to other sources.
        if (deadline <= 0d || serverTime <= 0d)
            return;
        // Deadlines within 250 ms of each other count as the same. A deadline more than 250 ms
        // earlier than the stored one is dropped, and for the same deadline a server time more
        // than 250 ms older is dropped, so late states cannot rewind the timer.
        bool sameDeadline = Math.Abs(deadline - canonicalTimerDeadlineMs) <= 250d;
        if (canonicalTimerDeadlineMs > 0d)
        {
            if (deadline + 250d < canonicalTimerDeadlineMs) return;
            if (sameDeadline && serverTime + 250d < canonicalTimerServerTimeMs) return;
        }
        canonicalTimerDeadlineMs = deadline;
        canonicalTimerServerTimeMs = Math.Max(canonicalTimerServerTimeMs, serverTime);
        // Seconds left as of the server's own clock, floored and clamped to 0..59. Examples:
        // 12,400 ms gives 12, 61,000 ms gives 59, and a past deadline gives 0.
        int displayed = Mathf.Clamp(
            Mathf.FloorToInt((float)(Math.Max(0d, deadline - serverTime) / 1000d)),
            0,
            59);
        SyncTimer(displayed);
    }

    private void ResetForNewBettingRound(bool preservePendingPayout)
    {
        // Clearing the marker allows one auto-submit in the new round.
        autoConfirmedRoundId = string.Empty;
        // A confirmed board is snapshotted. It is offered again only when no payout was carried
        // into this state.
        if (BetConfirmed && Bets.Count > 0)
            CapturePreviousBets(!preservePendingPayout);
        StopWheelSpin();
        v2ResultPhaseReached = false;
        resultAnimationActive = false;
        playerWonLastResult = false;
        // A payout passed in or already stored keeps the Take blink, the winner amount and the
        // board, which stays confirmed.
        bool keepPendingPayout = preservePendingPayout || serverPendingPayout > 0d;
        if (!keepPendingPayout)
        {
            takeBlinkEnabled = false;
            serverPendingPayout = 0d;
            SetText(WinnerObject, "0");
        }
        else
        {
            takeBlinkEnabled = true;
            nextTakeBlink = Time.unscaledTime;
            SetText(WinnerObject, serverPendingPayout.ToString("0.##", CultureInfo.InvariantCulture));
        }
        if (!keepPendingPayout)
        {
            BetConfirmed = false;
            betAcceptanceShown = false;
            Bets.Clear();
            ClearDisplayedBetAmounts();
        }
        else
        {
            BetConfirmed = Bets.Count > 0;
            betAcceptanceShown = BetConfirmed;
            RefreshBetTargetStates();
        }
        // Target sprites and the pointer are reset only when no winner is blinking, so the last
        // winner can keep blinking into the new round.
        if (blinkingWinner < 0)
            ClearTargetStates();
        SetText(TotalBetObject, "0");
        if (blinkingWinner < 0)
            DisablePointerBlink();
    }

    private void BeginV2ResultVisual(JObject result, JObject state)
    {
        resultAnimationActive = true;
        RecoveredGameAudio.Play(GameAudioCue.SpinStart);
        RecoveredGameAudio.PlayRoundLoop(false);
        // Mathf.Max lifts any cue length below 0.1 to 0.1, so ≤ 0.1 means no usable cue and the
        // serialized duration applies. Example: cue 0 gives 0.1, then the 6 s default is used; a
        // 4.2 s cue gives 4.2 s.
        activeResultRevealDuration = Mathf.Max(0.1f, RecoveredGameAudio.GetCueDuration(GameAudioCue.WheelSpinLoop));
        if (activeResultRevealDuration <= 0.1f)
            activeResultRevealDuration = resultRevealDuration;
        resultRevealNotBefore = Time.unscaledTime + activeResultRevealDuration;
        OnRoundVisualsStarted();
        // The number is clamped to 0..9 before queuing, so an out-of-range value shows as 0 or 9.
        int number = Mathf.Clamp(ReadPacketInt(result, "number", 0), 0, 9);
        SetPendingWinningResult(number, ConvertV2Result(result, state));
    }

    private void ApplyV2SettledResult(JObject result, JObject state)
    {
        // With a confirmed board, the previous-board offer is raised only when no payout is known
        // from the stored value, the result or the state's pendingWin. A winner has to take first.
        if (BetConfirmed && Bets.Count > 0)
        {
            CapturePreviousBets(false);
            double payout = ReadPacketDouble(result, "payout", 0d);
            double pending = ReadPacketDouble(state?["pendingWin"] as JObject, "payout", 0d);
            if (Math.Max(serverPendingPayout, Math.Max(payout, pending)) <= 0d)
                previousBetAvailable = previousBets.Count > 0;
        }
        string roundKey = result["roundId"]?.ToString() ?? v2RoundId;
        // The round is marked before promotion, so further "result" states for the same key are
        // skipped.
        lastAppliedResultRoundId = roundKey;
        JObject converted = ConvertV2Result(result, state);
        int number = Mathf.Clamp(ReadPacketInt(converted, "number", 0), 0, 9);
        ApplyStaticResult(converted, true);
        // Runs after PromoteWinningResult, which already refreshed the history from the same
        // packet.
        RefreshHistoryForSettledResult(converted, number);
    }

    private void ApplyStaticResult(JObject result, bool settled)
    {
        int number = Mathf.Clamp(ReadPacketInt(result, "number", 0), 0, 9);
        JObject converted = ConvertV2Result(result);
        if (!settled)
        {
            // Shows the face and snaps the wheel without sound, blink or payout. The angle is -36°
            // per step, with step 0 for 0 and 10 − n otherwise; for 3 the step is 7, giving -252°.
            SetBallResult(converted, number);
            GameObject wheel = Find("WheelClockWise");
            if (wheel != null)
                wheel.transform.localRotation = Quaternion.Euler(0f, 0f,
                    -36f * (number == 0 ? 0 : 10 - number));
        }
        else
            PromoteWinningResult(number, converted);
    }

    private static JObject ConvertV2Result(JObject result, JObject state = null)
    {
        // The number comes from "number", then "winNo", then 0. The multiplier defaults to 9, and
        // "winX" becomes "2X" at 18 or more: 18 gives "2X", 9 gives "1X".
        int number = result?["number"]?.Value<int>() ?? result?["winNo"]?.Value<int>() ?? 0;
        double multiplier = result?["multiplier"]?.Value<double>() ?? 9d;
        var converted = new JObject
        {
            ["number"] = number,
            ["winNo"] = number,
            // The settled path converts an already converted result again, which holds "imagenumber".
            ["imagenumber"] = (result?["imageNumber"] ?? result?["imagenumber"])?.Value<int>() ?? number,
            ["winX"] = multiplier >= 18d ? "2X" : "1X",
            ["roundId"] = result?["roundId"]?.ToString() ?? string.Empty
        };
        // When the state has a history array, it is copied under both "last10" and "history", so
        // later readers find it under either key.
        JToken last10 = state?["last10"] ?? state?["history"];
        if (last10 is JArray)
        {
            converted["last10"] = last10.DeepClone();
            converted["history"] = last10.DeepClone();
        }
        return converted;
    }

    private void UpdateHistory(JArray history)
    {
        if (history == null)
            return;
        var values = new List<int>(HistoryCount);
        // The array is read from its last entry to its first, so values[0] holds the last array
        // entry. Entries may be integers, objects with "number", or numeric strings; anything
        // outside 0..9 is dropped.
        for (int i = history.Count - 1; i >= 0; i--)
        {
            JToken entry = history[i];
            int number = entry?.Type == JTokenType.Integer ? entry.Value<int>() : ReadPacketInt(entry, "number", -1);
            if (number < 0 && entry != null && int.TryParse(entry.ToString(), out int parsed))
                number = parsed;
            if (number >= 0 && number <= 9)
                values.Add(number);
        }
        // The last entry's roundId is the server's newest round. When it differs from the round of
        // the locally shown winner, or the first value differs, that winner is put at the front.
        string newestRound = history.Count > 0 ? ReadPacketString(history[history.Count - 1], "roundId") : string.Empty;
        bool advancedRound = !string.IsNullOrEmpty(newestRound) &&
                             !string.Equals(newestRound, latestWinningRoundId, StringComparison.Ordinal);
        if (latestWinningNumber >= 0 && !string.IsNullOrEmpty(latestWinningRoundId))
        {
            if (advancedRound || values.Count == 0 || values[0] != latestWinningNumber)
                values.Insert(0, latestWinningNumber);
        }
        if (values.Count > HistoryCount)
            values.RemoveRange(HistoryCount, values.Count - HistoryCount);
        // After any render the strip holds ten entries, so any later list shorter than ten is
        // ignored. Example: ten shown and seven received, so nothing is redrawn.
        if (values.Count == 0 || (renderedHistory.Count > values.Count && renderedHistory.Count > 1))
            return;
        RenderHistory(values);
    }

    private void RenderHistory(IList<int> values)
    {
        // Values are kept newest-first and padded with zeros, then reversed for display, so the
        // newest result is at the right. Example: [5, 2] is shown as "0  0  0  0  0  0  0  0  2
        // 5".
        renderedHistory.Clear();
        for (int i = 0; i < values.Count && i < HistoryCount; i++)
            renderedHistory.Add(values[i]);
        while (renderedHistory.Count < HistoryCount) renderedHistory.Add(0);
        var chronological = new List<int>(renderedHistory);
        chronological.Reverse();
        SetText("HistoryValues", string.Join("  ",
            chronological.ConvertAll(value => value.ToString(CultureInfo.InvariantCulture))));
    }

    private static JObject ParseV2(SocketIOEvent e)
    {
        // A null event, null data or bad JSON gives null, and callers treat null as nothing to
        // apply.
        try { return JObject.Parse(e?.data?.ToString() ?? string.Empty); }
        catch { return null; }
    }

    private static double ReadPacketDouble(JToken token, string key, double fallback)
    {
        // The key is found at any depth, ignoring case. Its text is parsed with NumberStyles.Any
        // in the invariant culture, so "1,250.5" gives 1250.5; objects and unparsable text return
        // the fallback.
        JToken value = FindPacketToken(token, key);
        return value != null && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)
            ? result
            : fallback;
    }

    /// <summary>
    /// A requested notice (a refusal, the lock, loading or confirming) is shown and held for two
    /// seconds against the every-frame refresh; a request for the approved status ends the hold.
    /// </summary>
    protected override string FilterMessageText(string requested)
    {
        heldMessageUntil = requested == CurrentApprovedMessage() ? 0f : Time.unscaledTime + 2f;
        return requested;
    }

    private string CurrentApprovedMessage()
    {
        // A sent but unacknowledged bet already counts as placed for the status text.
        return RalraVik.Games.FunTarget.Runtime.FunTargetMessageManager.Current(
            resultAnimationActive,
            displayedSeconds,
            playerWonLastResult,
            BettingOpen,
            BetConfirmed || betAcceptanceShown);
    }

    private void SetApprovedMessage(string message)
    {
        SetText(MessageObject, message);
    }

    private void ResolveTimerGlow()
    {
        // The lookup is cached once found. The glow is shown by enabling and disabling the
        // GameTimeBg renderer.
        if (timerGlowRenderer != null) return;
        GameObject glow = Find("GameTimeBg");
        if (glow != null) timerGlowRenderer = glow.GetComponent<SpriteRenderer>();
    }

    private void UpdateTimerGlow()
    {
        // Toggles only inside the glow window, every 0.30 s.
        if (!timerGlowWindow || Time.unscaledTime < nextTimerGlowToggle)
            return;
        SetTimerGlow(!timerGlowVisible);
        nextTimerGlowToggle = Time.unscaledTime + 0.30f;
    }

    private void SetTimerGlow(bool visible)
    {
        ResolveTimerGlow();
        timerGlowVisible = visible;
        if (timerGlowRenderer != null) timerGlowRenderer.enabled = visible;
    }

    protected override void HandleRecoveredClick(string objectName)
    {
        // Exit and Take still work while betting is closed; every other click is ignored then.
        bool viewerControl = objectName.IndexOf("ExitButton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!BettingWindowOpen && !viewerControl)
            return;
        // "Coin_N" selects chip N and refreshes the highlights. The sound plays only when the chip
        // actually changes.
        if (objectName.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase) &&
            TryTrailingNumber(objectName, out int chip))
        {
            bool chipChanged = !Mathf.Approximately((float)SelectedChip, chip);
            SelectedChip = chip;
            RefreshChipSelectionVisuals(chip);
            if (chipChanged)
                RecoveredGameAudio.Play(GameAudioCue.ChipSelect);
            RefreshApprovedMessage();
            return;
        }
        // Placing a chip withdraws the previous-board offer, forgets confirmedBets and stops the
        // winner blink before the base handler adds it.
        if (TryGetBetIndex(objectName, out _))
        {
            if (!BettingWindowOpen)
                return;
            previousBetAvailable = false;
            confirmedBets.Clear();
            StopWinnerBlink();
            playerWonLastResult = false;
            takeBlinkEnabled = false;
            betAcceptanceShown = false;
            base.HandleRecoveredClick(objectName);
            RefreshBetTargetStates();
            RefreshApprovedMessage();
        }
        else if (objectName.IndexOf("CancelSpecificBet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 objectName.IndexOf("CancelBetButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            base.HandleRecoveredClick(objectName);
            RefreshBetTargetStates();
        }
        else if (objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 BettingWindowOpen && TotalBet >= 5d)
        {
            if (v2Session == null || !v2Session.IsGameRegistered || BetConfirmed)
                return;
            if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
            {
                SetText(MessageObject, "Loading balance…");
                return;
            }
            // The whole total is reserved under "round" before sending. OnV2GameEvent commits it
            // on acceptance, and OnV2CommandAck releases it on refusal.
            if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out string reserveError))
            {
                SetText(MessageObject, RalraVik.Games.FunTarget.Runtime.FunTargetMessageManager.ReserveFailure(reserveError));
                return;
            }
            CapturePreviousBets(false);
            v2Session.SendGameCommand("place-bet", CreateBetPayload(), $"funtarget-bet-{Guid.NewGuid():N}");
            betAcceptanceShown = true;
            SetText(MessageObject, "Confirming bet...");
        }
        else if (objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 BettingWindowOpen && previousBetAvailable && Bets.Count == 0)
        {
            RestorePreviousBets();
            return;
        }
        else if (objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Take needs a registered session and a positive server payout. The balance itself
            // changes only when the "take" event returns.
            if (v2Session == null || !v2Session.IsGameRegistered || serverPendingPayout <= 0d)
                return;
            takeVisualStartBalance = Balance;
            takeBlinkEnabled = false;
            // The board is snapshotted before OnWinningsCollected clears it at the end of the take
            // animation, which then offers it again.
            CapturePreviousBets(false);
            previousBetAvailable = false;
            SetText("BetOkBtnTxt", "Bet Ok");
            UpdateBetOkBlink();
            RecoveredGameAudio.Play(GameAudioCue.WinCollect);
            JObject payload = new JObject();
            // The settlement id is added only when one is known; otherwise the command carries an
            // empty payload.
            if (!string.IsNullOrEmpty(pendingSettlementId))
                payload["settlementId"] = pendingSettlementId;
            v2Session.SendGameCommand("take", payload, $"funtarget-take-{Guid.NewGuid():N}");
        }
        else
            base.HandleRecoveredClick(objectName);
    }

    private IEnumerator AnimateTakeToAuthoritativeBalance(
        double payout,
        double startBalance,
        double targetBalance)
    {
        // Negative inputs are clamped to zero. PayoutTransferPlan supplies the tick count, the
        // amount per tick and the delays.
        payout = Math.Max(0d, payout);
        startBalance = Math.Max(0d, startBalance);
        targetBalance = Math.Max(0d, targetBalance);
        int ticks = RalraVik.Games.Runtime.PayoutTransferPlan.TickCount(payout);
        float transferStartedAt = Time.realtimeSinceStartup;
        SetText(BalanceObject, startBalance.ToString("0.00", CultureInfo.InvariantCulture));
        SetText(WinnerObject, FormatWinnerAmount(payout));

        // Reflect the known server payout total locally at the same pace as the
        // final balance changes. ApplyAuthoritativeBalance below corrects any
        // rounding difference without publishing a second balance balloon.
        for (int tick = 1; tick <= ticks; tick++)
        {
            // The loop ends early once the plan reports no time left; the final lines then jump
            // straight to the server balance.
            if (!RalraVik.Games.Runtime.PayoutTransferPlan.HasTimeRemaining(transferStartedAt))
                break;
            double transferred = RalraVik.Games.Runtime.PayoutTransferPlan.TransferredAmount(
                payout,
                tick,
                ticks);
            // Each tick shows the payout still to move in the winner field and start plus
            // transferred in the balance, so the two always add up to start plus payout.
            double remainingPayout = Math.Max(0d, payout - transferred);
            SetText(WinnerObject, FormatWinnerAmount(remainingPayout));
            SetText(BalanceObject,
                (startBalance + transferred).ToString("0.00", CultureInfo.InvariantCulture));
            // tick / ticks runs from just above 0 to 1 and picks the cascade delay. The loop body
            // runs only when ticks ≥ 1, so the division never divides by zero.
            float normalizedTick = (float)tick / ticks;
            yield return new WaitForSecondsRealtime(
                RalraVik.Games.Runtime.PayoutTransferPlan.RemainingDelay(
                    transferStartedAt,
                    RalraVik.Games.Runtime.PayoutTransferPlan.CascadeDelaySeconds(normalizedTick)));
        }
        SetText(WinnerObject, "0");
        // The final text is the server balance, whatever rounding the ticks left.
        SetText(BalanceObject, targetBalance.ToString("0.00", CultureInfo.InvariantCulture));
        OnWinningsCollected();
        BetConfirmed = false;
        pendingSettlementId = string.Empty;
        RefreshApprovedMessage();
        // The handle is cleared last, so PendingTakeActive, and with it the closed betting window,
        // lasts for the whole animation.
        takeVisualRoutine = null;
    }

    private void RefreshChipSelectionVisuals(int selectedChip)
    {
        // Scans every Transform, inactive ones included. Each "CoinsHeigh_N" highlight is enabled
        // only for the selected N and is sorted one order above its parent coin so it draws on
        // top.
        var transforms = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Transform target in transforms)
        {
            if (target == null || !target.name.StartsWith("CoinsHeigh_", StringComparison.OrdinalIgnoreCase) ||
                !TryTrailingNumber(target.name, out int chip))
                continue;
            SpriteRenderer renderer = target.GetComponent<SpriteRenderer>();
            if (renderer == null) continue;
            SpriteRenderer coinRenderer = target.parent != null ? target.parent.GetComponent<SpriteRenderer>() : null;
            if (coinRenderer != null)
            {
                renderer.sortingLayerID = coinRenderer.sortingLayerID;
                renderer.sortingOrder = coinRenderer.sortingOrder + 1;
            }
            renderer.enabled = chip == selectedChip;
        }
    }

    protected override bool TryGetBetIndex(string objectName, out int index) =>
        RalraVik.Games.FunTarget.Runtime.FunTargetInputMap.TryGetBetIndex(objectName, out index);

    protected override JObject CreateBetPayload()
    {
        JObject payload = new JObject();
        // Always sends all ten fields; numbers without a bet send 0. Example: Bets {3: 10} gives
        // BetOnThree 10 and 0 for the other nine.
        string[] names = { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
        for (int i = 0; i < names.Length; i++)
            payload["BetOn" + names[i]] = Bets.TryGetValue(i, out double amount) ? amount : 0d;
        return payload;
    }

    protected override void OnRoundVisualsStarted()
    {
        // Called by the base class and by BeginV2ResultVisual. It clears the per-round result
        // flags, including latestWinningNumber, so UpdateHistory stops putting the old winner in
        // front.
        resultAnimationActive = true;
        playerWonLastResult = false;
        takeBlinkEnabled = false;
        betAcceptanceShown = false;
        SetApprovedMessage("FOR AMUSEMENT ONLY NO REAL CASH VALUE.");
        resultAppliedThisRound = false;
        ballResultApplied = false;
        latestWinningNumber = -1;
        latestBallImage = -1;
        // Same cue-length rule as BeginV2ResultVisual: 0.1 s or less falls back to
        // resultRevealDuration.
        activeResultRevealDuration = Mathf.Max(0.1f, RecoveredGameAudio.GetCueDuration(GameAudioCue.WheelSpinLoop));
        if (activeResultRevealDuration <= 0.1f)
            activeResultRevealDuration = resultRevealDuration;
        resultRevealNotBefore = Time.unscaledTime + activeResultRevealDuration;
        DisablePointerBlink();
        // Any old spin is stopped before a new one starts, so only one spin coroutine turns the
        // wheel.
        StopWheelSpin();
        wheelSpinRoutine = StartCoroutine(SpinWheelContinuously());

        ResolveCenterLogo();
        // The static ball is hidden and the animated logo shown in its place; SetBallResult
        // reverses this.
        SetCenterLogoVisible(staticLogo, false);
        if (animatedLogo == null)
            return;
        animatedLogo.SetActive(true);
        SetCenterLogoVisible(animatedLogo, true);
        Animator animator = animatedLogo.GetComponent<Animator>();
        if (animator != null)
        {
            animator.enabled = true;
            // Start from the intentional entrance frame of the authored clip,
            // not whatever pose the Animator happens to retain from last round.
            animator.Play("LogoAnimation", 0, 0f);
        }
    }

    protected override void OnRoundVisualsStopped()
    {
        // Stops the wheel wherever it is; no face or winner is set here.
        resultAnimationActive = false;
        playerWonLastResult = false;
        StopWheelSpin();
        ResolveCenterLogo();

        // Timer expiry is only a visual stop point. Wait for the server result
        // packet before revealing a concrete face or lighting the winner.
        RefreshApprovedMessage();
    }

    private void DisablePointerBlink()
    {
        GameObject pointer = Find("WiningNumberDisplayArrow");
        if (pointer == null)
            return;
        // The Animation component is stopped and disabled so it cannot overwrite the sprite set
        // here. The arrow is left visible, white, on its off sprite.
        Animation animation = pointer.GetComponent<Animation>();
        if (animation != null)
        {
            animation.Stop();
            animation.enabled = false;
        }
        SpriteRenderer pointerRenderer = pointer.GetComponent<SpriteRenderer>();
        if (pointerRenderer != null)
        {
            pointerRenderer.enabled = true;
            pointerRenderer.color = Color.white;
            if (pointerOffSprite != null) pointerRenderer.sprite = pointerOffSprite;
        }
    }

    private Sprite GetPointerLossSprite(SpriteRenderer pointerRenderer)
    {
        if (pointerLossSprite != null)
            return pointerLossSprite;

        // The result is cached. The base sprite is the off sprite, or the current pointer sprite
        // when none is set.
        Sprite baseSprite = pointerOffSprite != null ? pointerOffSprite : pointerRenderer.sprite;
        if (baseSprite == null || baseSprite.texture == null)
            return null;

        // Existing GK_FunTarget_SpriteSheet_1 arrow states are authored 50px
        // apart. The adjacent 43px state is the matching red X-only exclusion
        // mark, so use the existing icon rather than adding a procedural shape.
        var crop = baseSprite.textureRect;
        // Same-sized rectangle 1 px to the right of the base sprite. Example: x 200 and width 43
        // give x 244. It returns null when this would leave the texture.
        var missRect = new Rect(crop.x + crop.width + 1f, crop.y, crop.width, crop.height);
        if (missRect.xMax > baseSprite.texture.width || missRect.yMax > baseSprite.texture.height)
            return null;

        pointerLossSprite = Sprite.Create(baseSprite.texture, missRect, new Vector2(0.5f, 0.5f), baseSprite.pixelsPerUnit);
        pointerLossSprite.name = "FunTarget Pointer Loss Glow";
        return pointerLossSprite;
    }

    private void ClearTargetStates()
    {
        // Targets are the objects "betNumber_0" to "betNumber_9".
        for (int i = 0; i < 10; i++)
            SetTargetSelected(i, false);
    }

    private void RefreshBetTargetStates()
    {
        for (int i = 0; i < 10; i++)
            SetTargetSelected(i, Bets.TryGetValue(i, out double amount) && amount > 0d);
    }

    private void SetTargetSelected(int index, bool selected)
    {
        GameObject target = Find($"betNumber_{index}");
        SpriteRenderer renderer = target != null ? target.GetComponent<SpriteRenderer>() : null;
        if (renderer == null)
            return;
        Sprite selectedSprite = selected ? selectedBetTargetSprite : normalBetTargetSprite;
        // A missing sprite field leaves the target's current sprite unchanged.
        if (selectedSprite != null)
            renderer.sprite = selectedSprite;
    }

    private IEnumerator BlinkWinningTarget(int winner)
    {
        blinkingWinner = winner;
        if (pointerBlinkDelayAfterResult > 0f)
            yield return new WaitForSecondsRealtime(pointerBlinkDelayAfterResult);
        // A stop or a newer winner during the initial delay ends the routine before anything
        // blinks.
        if (blinkingWinner != winner)
            yield break;

        bool selected = true;
        SpriteRenderer pointerRenderer = null;
        GameObject pointer = Find("WiningNumberDisplayArrow");
        if (pointer != null)
            pointerRenderer = pointer.GetComponent<SpriteRenderer>();
        // A separate red X cannot obscure the arrow because the toggle still
        // alternates between the two authored arrow states. Avoid changing
        // Color.white to red because a white arrow state would remain white.
        Sprite lossSprite = pointerRenderer != null ? GetPointerLossSprite(pointerRenderer) : null;
        // Every 0.45 s the winner target and the pointer alternate: the target between selected
        // and normal, the pointer between the loss sprite and the off sprite. This repeats until
        // StopWinnerBlink or a new blink changes blinkingWinner.
        while (blinkingWinner == winner)
        {
            SetTargetSelected(winner, selected);
            if (pointerRenderer != null)
            {
                pointerRenderer.color = Color.white;
                pointerRenderer.enabled = true;
                pointerRenderer.sprite = selected && lossSprite != null ? lossSprite : pointerOffSprite;
            }
            selected = !selected;
            yield return new WaitForSecondsRealtime(0.45f);
        }
        if (blinkingWinner == winner) blinkingWinner = -1;
        // Clearing the handle lets StopWinnerBlink and PromoteWinningResult know that no blink is
        // running.
        winnerBlinkRoutine = null;
        if (pointerRenderer != null)
        {
            pointerRenderer.color = Color.white;
            if (pointerOffSprite != null) pointerRenderer.sprite = pointerOffSprite;
        }
    }

    private void StopWinnerBlink()
    {
        blinkingWinner = -1;
        // Clearing the animation flag allows the coroutine to finish naturally,
        // but restore the arrow immediately for the next round's first frame.
        GameObject pointer = Find("WiningNumberDisplayArrow");
        SpriteRenderer pointerRenderer = pointer != null ? pointer.GetComponent<SpriteRenderer>() : null;
        if (pointerRenderer != null)
        {
            pointerRenderer.color = Color.white;
            if (pointerOffSprite != null) pointerRenderer.sprite = pointerOffSprite;
        }
        if (winnerBlinkRoutine != null)
        {
            StopCoroutine(winnerBlinkRoutine);
            winnerBlinkRoutine = null;
        }
    }

    /// <summary>
    /// The static ball and animated emblem share the same position.  Only one
    /// presentation may remain visible; otherwise both frames are simultaneously
    /// revealed at the same center and the final image stops showing.
    /// </summary>
    private void ResolveCenterLogo()
    {
        // Both logos and the static renderer are looked up by name and cached once found.
        if (staticLogo == null)
            staticLogo = Find("GK_Logo");
        if (animatedLogo == null)
            animatedLogo = Find("GK_AnimatedLogo");
        if (staticLogoRenderer == null && staticLogo != null)
            staticLogoRenderer = staticLogo.GetComponent<SpriteRenderer>();
    }

    private IEnumerator SpinWheelContinuously()
    {
        GameObject wheel = Find("WheelClockWise");
        if (wheel == null)
        {
            wheelSpinRoutine = null;
            yield break;
        }

        // The board is rendered as multiple MultiSpriteRenderers, so this
        // root rotation is the visible wheel/target-board rotation.
        float elapsed = 0f;
        // Starts from the wheel's current angle, so a stopped wheel continues without a jump.
        float angle = wheel.transform.localEulerAngles.z;

        while (true)
        {
            // Begin fast, then brake into the
            // authoritative authored ball face rather than running past it.
            float revealDuration = activeResultRevealDuration > 0.1f
                ? activeResultRevealDuration
                : resultRevealDuration;
            // Smoothstep eases the speed from 1080°/s down to 180°/s over the reveal duration, and
            // it stays at 180°/s until stopped. At the halfway point the eased value is 0.5, which
            // gives 630°/s. The angle decreases, so the wheel turns clockwise.
            float normalized = Mathf.Clamp01(elapsed / revealDuration);
            float eased = normalized * normalized * (3f - 2f * normalized);
            float angularSpeed = Mathf.Lerp(1080f, 180f, eased);
            angle -= angularSpeed * Time.unscaledDeltaTime;
            wheel.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            // Unscaled time keeps the spin running at the same rate whatever Time.timeScale is.
            elapsed += Time.unscaledDeltaTime;
            // The loop never ends on its own; StopWheelSpin or destruction ends it.
            yield return null;
        }
    }

    private void StopWheelSpin()
    {
        if (wheelSpinRoutine == null)
            return;
        // The wheel stays at its current angle; callers that need a face set the angle themselves.
        StopCoroutine(wheelSpinRoutine);
        wheelSpinRoutine = null;
    }

    private bool SetBallResult(JObject packet, int winningNumber)
    {
        ResolveCenterLogo();

        // The authoritative V2 packet supplies imagenumber.
        // The ball already contains one complete faced image. Do not stack a
        // second multiplier/emblem marker over the painted face.
        if (animatedLogo != null)
        {
            Animator animator = animatedLogo.GetComponent<Animator>();
            if (animator != null)
                animator.enabled = false;
            SetCenterLogoVisible(animatedLogo, false);
            animatedLogo.SetActive(false);
        }

        if (staticLogoRenderer == null)
            return false;

        // A missing imagenumber reads as -1, so the face comes from the winning number.
        int imageNumber = ReadPacketInt(packet, "imagenumber", -1);
        int resultFace = ResolveBallFace(imageNumber, winningNumber);
        if (resultFace < 0)
        {
            Debug.LogError($"[FunTarget] No centre-ball face for imagenumber={imageNumber}, number={winningNumber}; animation was stopped but no result face was applied.");
            return false;
        }

        // An index past the array or an empty slot logs an error and leaves the previous face in
        // place.
        if (resultFace >= 0 && resultFace < ballResultSprites.Length && ballResultSprites[resultFace] != null)
        {
            staticLogoRenderer.sprite = ballResultSprites[resultFace];
            if (staticLogo != null)
            {
                staticLogo.SetActive(true);
                SetCenterLogoVisible(staticLogo, true);
            }

            Debug.Log($"[FunTarget] Ball stopped on face {resultFace}; imagenumber={imageNumber}, number={winningNumber}.");
            ballResultApplied = true;
            return true;
        }
        else
        {
            Debug.LogError($"[FunTarget] Missing authored ball result sprite {resultFace}; imagenumber={imageNumber}.");
        }

        return false;
    }

    private int ResolveBallFace(int imageNumber, int winningNumber)
    {
        // imagenumber jumps by three for Amethyst, Diamond, Emerald and Ruby,
        // so it is not an array index on server packets. A value inside
        // 0..ballResultSprites.Length-1 is still used directly as the face index.
        if (imageNumber >= 0 && imageNumber < ballResultSprites.Length)
            return imageNumber;
        // Fallback example: winning number 7 gives 7 % 3 + 1 = 2, and 0 or 9 gives 1. This path
        // never gives face 0 and needs at least four sprites.
        if (winningNumber >= 0 && winningNumber <= 9 && ballResultSprites.Length >= 4)
            return (winningNumber % 3) + 1;
        return -1;
    }

    private static void SetCenterLogoVisible(GameObject logo, bool visible)
    {
        // Only the renderer is toggled; callers set the object's active state themselves.
        if (logo == null)
            return;
        SpriteRenderer renderer = logo.GetComponent<SpriteRenderer>();
        if (renderer != null)
            renderer.enabled = visible;
    }

    protected override void OnWinningResult(string winner, JObject packet)
    {
        Debug.Log($"[FunTarget] Authoritative result packet: {packet}");
        // The base class passes the winner as text. Non-numeric text is ignored, and values are
        // clamped, so "12" becomes 9.
        if (!int.TryParse(winner, out int winningNumber))
            return;
        winningNumber = Mathf.Clamp(winningNumber, 0, 9);
        SetPendingWinningResult(winningNumber, packet);
    }

    protected override void OnCurrentRoundInfo(JObject packet)
    {
        int imageNumber = ReadPacketInt(packet, "imagenumber", -1);
        Debug.Log($"[FunTarget] Current timer state: completedWinNo={ReadPacketInt(packet, "completedWinNo", -1)}, imagenumber={imageNumber}, RoundCount={ReadPacketInt(packet, "RoundCount", -1)}.");
        // Packets without imagenumber are ignored completely; otherwise the image is kept for
        // later results.
        if (imageNumber < 0)
            return;
        latestBallImage = imageNumber;
        int completedWinNo = ReadPacketInt(packet, "completedWinNo", -1);
        // completedRound falls back to RoundCount. When both are missing it reads -1, and it then
        // matches the initial lastVisualResultRound of -1, so nothing is settled.
        int completedRound = ReadPacketInt(packet, "completedRound", ReadPacketInt(packet, "RoundCount", -1));
        if (completedWinNo < 0 || completedWinNo > 9 || completedRound == lastVisualResultRound)
            return;
        Debug.Log($"[FunTarget] Settling completed round from current-timer packet: winNo={completedWinNo}, imagenumber={imageNumber}.");
        SetPendingWinningResult(completedWinNo, packet);
    }

    protected override void OnRoundStarted(JObject packet)
    {
        // A round start ends the Take blink and the win flag before checking for a completed
        // result.
        takeBlinkEnabled = false;
        playerWonLastResult = false;
        int completedWinNo = ReadPacketInt(packet, "completedWinNo", -1);
        int imageNumber = ReadPacketInt(packet, "imagenumber", -1);
        Debug.Log($"[FunTarget] Round-start state: completedWinNo={completedWinNo}, imagenumber={imageNumber}, completedRound={ReadPacketInt(packet, "completedRound", -1)}.");
        if (completedWinNo < 0 || completedWinNo > 9 || imageNumber < 0)
            return;
        int completedRound = ReadPacketInt(packet, "completedRound", -1);
        // The repeat check applies only to a known round number; unlike OnCurrentRoundInfo, -1
        // here never blocks.
        if (completedRound >= 0 && completedRound == lastVisualResultRound)
            return;
        latestBallImage = imageNumber;
        Debug.Log($"[FunTarget] Settling completed round from timer packet: winNo={completedWinNo}, imagenumber={imageNumber}.");
        SetPendingWinningResult(completedWinNo, packet);
    }

    protected override void OnPendingTakePayoutChanged(double payout)
    {
        // Called by the base class when the payout to take changes. A positive amount starts the
        // blink on the next frame.
        takeBlinkEnabled = payout > 0d;
        if (takeBlinkEnabled)
            nextTakeBlink = Time.unscaledTime;
    }

    protected override void OnWinningsCollected()
    {
        // Clears the board, its amounts, the total and the target sprites after a take.
        Bets.Clear();
        ClearDisplayedBetAmounts();
        SetText(TotalBetObject, "0");
        ClearTargetStates();
        // Multiplayer games blink Bet Ok while previous bets are available.
        // Available means the previous wager is positive and the balance can
        // cover its total; invalid wagers are filtered when it is restored.
        previousBetAvailable = previousBets.Count > 0;
        SetText("BetOkBtnTxt", previousBetAvailable && BettingWindowOpen ? "Prev Bet" : "Bet Ok");
        UpdateBetOkBlink();
    }

    private void SetPendingWinningResult(int winningNumber, JObject packet)
    {
        // The round number comes from completedRound, then a numeric roundId, then RoundCount; a
        // non-numeric roundId such as a GUID falls through. Fingerprints look like "round:42" or
        // "result:7:3".
        int completedRound = ReadPacketInt(packet, "completedRound",
            ReadPacketInt(packet, "roundId", ReadPacketInt(packet, "RoundCount", -1)));
        string fingerprint = completedRound >= 0
            ? "round:" + completedRound
            : "result:" + winningNumber + ":" + ReadPacketInt(packet, "imagenumber", latestBallImage);
        // A result is dropped when its numbered round was already shown, when an unnumbered result
        // already appeared this round, or when it matches the queued one.
        if ((completedRound >= 0 && completedRound == lastVisualResultRound) ||
            (completedRound < 0 && resultAppliedThisRound) ||
            string.Equals(fingerprint, pendingResultFingerprint, StringComparison.Ordinal))
            return;
        // While a reveal is waiting, the first queued result is kept and later ones are dropped.
        if (pendingResultRoutine != null)
            return;

        pendingWinningNumber = winningNumber;
        pendingResultRound = completedRound;
        pendingResultFingerprint = fingerprint;
        // The packet is deep-copied, because PromoteWinningResult may add imagenumber to it and
        // later changes to the caller's object must not alter it.
        pendingResultPacket = packet != null ? (JObject)packet.DeepClone() : new JObject();
        resultAnimationActive = true;
        playerWonLastResult = false;
        if (wheelSpinRoutine == null)
            wheelSpinRoutine = StartCoroutine(SpinWheelContinuously());
        // If no reveal time is pending, one cue length (or the fallback) is set from now, so the
        // wheel always spins visibly before the reveal.
        if (resultRevealNotBefore <= Time.unscaledTime)
        {
            activeResultRevealDuration = Mathf.Max(0.1f, RecoveredGameAudio.GetCueDuration(GameAudioCue.WheelSpinLoop));
            if (activeResultRevealDuration <= 0.1f)
                activeResultRevealDuration = resultRevealDuration;
            resultRevealNotBefore = Time.unscaledTime + activeResultRevealDuration;
        }
        pendingResultRoutine = StartCoroutine(PromotePendingResult());
    }

    private IEnumerator PromotePendingResult()
    {
        // Checked on each frame; both the minimum spin time and the server's "result" phase are
        // required.
        while (Time.unscaledTime < resultRevealNotBefore || !v2ResultPhaseReached)
            yield return null;

        int number = pendingWinningNumber;
        int round = pendingResultRound;
        JObject packet = pendingResultPacket;
        // The queued fields are cleared before promotion, so a new result can be queued as soon as
        // this one is shown.
        pendingWinningNumber = -1;
        pendingResultRound = int.MinValue;
        pendingResultFingerprint = null;
        pendingResultPacket = null;
        pendingResultRoutine = null;
        // Marks the current round as applied, so ApplyV2State's result branch skips it when the
        // round keys match.
        lastAppliedResultRoundId = v2RoundId;
        if (round >= 0)
            lastVisualResultRound = round;
        PromoteWinningResult(number, packet);
    }

    private void PromoteWinningResult(int winningNumber, JObject packet)
    {
        resultAppliedThisRound = true;
        latestWinningNumber = winningNumber;
        // Uses the packet's roundId, or the current round when it has none; UpdateHistory compares
        // the server's newest round against it.
        latestWinningRoundId = ReadPacketString(packet, "roundId");
        if (string.IsNullOrEmpty(latestWinningRoundId))
            latestWinningRoundId = v2RoundId;
        resultAnimationActive = false;
        StopWheelSpin();
        RecoveredGameAudio.StopRoundLoop();
        RefreshHistoryForSettledResult(packet, winningNumber);
        // The wheel snaps to -36° per step, with step 0 for 0 and 10 − n otherwise. Example: 4
        // gives step 6 and -216°.
        int wheelStep = winningNumber == 0 ? 0 : 10 - winningNumber;
        GameObject wheel = Find("WheelClockWise");
        if (wheel != null)
        {
            float angle = -36f * wheelStep;
            wheel.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            Debug.Log($"[FunTarget] Wheel stopped on {winningNumber} at {angle:0} degrees.");
        }
        JObject presentationPacket = packet ?? new JObject();
        // Fills in imagenumber from the last timer packet when the result has none, so the face
        // can still be chosen.
        if (ReadPacketInt(presentationPacket, "imagenumber", -1) < 0 && latestBallImage >= 0)
            presentationPacket["imagenumber"] = latestBallImage;
        SetBallResult(presentationPacket, winningNumber);

        StopWinnerBlink();
        ClearTargetStates();
        winnerBlinkRoutine = StartCoroutine(BlinkWinningTarget(winningNumber));
        // A win is judged only by the server's pending payout, not by comparing the board with the
        // number. The star sound plays only when a confirmed bet existed.
        double payout = serverPendingPayout;
        bool won = payout > 0;
        if (BetConfirmed)
            RecoveredGameAudio.Play(won ? GameAudioCue.WinStar : GameAudioCue.LossStar);
        playerWonLastResult = won;
        // A losing confirmed board is cleared at once. A winning one stays until the take
        // completes.
        if (BetConfirmed && !won)
        {
            Bets.Clear();
            ClearDisplayedBetAmounts();
            SetText(TotalBetObject, "0");
            BetConfirmed = false;
        }
        if (won)
            SetPendingTakePayout(payout);
        // The winner field shows the payout, which is 0 on a loss, and Take blinks only for a
        // positive amount.
        takeBlinkEnabled = payout > 0d;
        if (takeBlinkEnabled)
            nextTakeBlink = Time.unscaledTime;
        SetText(WinnerObject, payout.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshApprovedMessage();
    }

    private void RefreshHistoryForSettledResult(JObject packet, int winningNumber)
    {
        // The settled packet contains the authoritative last-ten values, but in a
        // different order from the strip. Prefer it when present, then add the
        // local ball value at its front as a fallback for sparse third-party state.
        JToken source = FindPacketToken(packet, "last10") ??
                        FindPacketToken(packet, "previousWin_single") ??
                        FindPacketToken(packet, "previousWins");
        var values = new List<int>(HistoryCount);
        string incomingRound = ReadPacketString(packet, "roundId");
        string newestExistingRound = string.Empty;
        // The array is read from its last entry to its first, and the last entry's roundId is the
        // server's newest round. Entries may be numeric text or objects with "number"; anything
        // outside 0..9 is dropped.
        if (source is JArray packetValues)
        {
            if (packetValues.Count > 0)
                newestExistingRound = ReadPacketString(packetValues[packetValues.Count - 1], "roundId");
            for (int i = packetValues.Count - 1; i >= 0; i--)
            {
                JToken token = packetValues[i];
                if (token != null && int.TryParse(token.ToString(), out int entryValue) && entryValue >= 0 && entryValue <= 9)
                    values.Add(entryValue);
                else
                {
                    entryValue = ReadPacketInt(token, "number", -1);
                    if (entryValue >= 0 && entryValue <= 9)
                        values.Add(entryValue);
                }
            }
        }
        // With no usable server values, the current strip is extended instead.
        if (values.Count == 0 && renderedHistory.Count > 0)
            values.AddRange(renderedHistory);

        bool advancedRound = !string.IsNullOrEmpty(newestExistingRound) &&
                             !string.IsNullOrEmpty(incomingRound) &&
                             !string.Equals(newestExistingRound, incomingRound, StringComparison.Ordinal);
        // The winner goes in front when the list is empty, the first value differs, or the
        // server's newest entry belongs to another round. Example: newest round "r9" showing 4,
        // incoming "r10" also 4, so a second 4 is added.
        if ((values.Count == 0 || values[0] != winningNumber) || advancedRound)
            values.Insert(0, winningNumber);
        if (values.Count > HistoryCount)
            values.RemoveRange(HistoryCount, values.Count - HistoryCount);
        // Always renders, unlike UpdateHistory, which skips a shorter list.
        RenderHistory(values);
    }

    private static int ReadPacketInt(JToken token, string key, int fallback)
    {
        JToken value = FindPacketToken(token, key);
        // Parses the token's text as an integer, so "3.0" or an object returns the fallback.
        return value != null && int.TryParse(value.ToString(), out int result) ? result : fallback;
    }

    private static string ReadPacketString(JToken token, string key)
    {
        JToken value = FindPacketToken(token, key);
        // A missing key gives an empty string; objects and arrays give their JSON text.
        return value?.ToString() ?? string.Empty;
    }

    private static JToken FindPacketToken(JToken token, string key)
    {
        JObject obj = token as JObject;
        if (obj != null)
        {
            // Depth-first and case-insensitive: each property's name is checked, then its value is
            // searched, before the next sibling. A match nested in an earlier property therefore
            // wins. Example: {"a":{"roundId":"x"},"roundId":"y"} returns "x".
            foreach (JProperty property in obj.Properties())
            {
                if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return property.Value;
                JToken nested = FindPacketToken(property.Value, key);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        JArray array = token as JArray;
        if (array != null)
        {
            // Array items are searched in order; scalar tokens and null return null.
            foreach (JToken item in array)
            {
                JToken nested = FindPacketToken(item, key);
                if (nested != null)
                    return nested;
            }
        }

        return null;
    }

    protected override void OnDestroy()
    {
        // Every handler attached in Start is removed, so the session singleton no longer calls
        // into this destroyed object.
        if (v2Session != null)
        {
            v2Session.Unsubscribe(GameId, "game:state", OnV2GameState);
            v2Session.Unsubscribe(GameId, "game:event", OnV2GameEvent);
            v2Session.Unsubscribe(GameId, "game:command:ack", OnV2CommandAck);
            v2Session.GameRegistered -= OnV2GameRegistered;
            v2Session.SessionError -= OnV2SessionError;
        }
        StopHeldBet();
        if (takeVisualRoutine != null) StopCoroutine(takeVisualRoutine);
        if (pendingResultRoutine != null) StopCoroutine(pendingResultRoutine);
        SetTimerGlow(false);
        // Renderers are set back to their normal sprites before the runtime glow sprites are
        // destroyed, so nothing is left pointing at a destroyed sprite.
        if (betOkRenderer != null && betOkNormalSprite != null)
            betOkRenderer.sprite = betOkNormalSprite;
        if (betOkGlowSprite != null)
            Destroy(betOkGlowSprite);
        if (takeRenderer != null && takeNormalSprite != null)
            takeRenderer.sprite = takeNormalSprite;
        if (takeGlowSprite != null)
            Destroy(takeGlowSprite);
        // StopWinnerBlink puts the pointer back on its off sprite before the loss sprite it may be
        // showing is destroyed.
        StopWinnerBlink();
        if (pointerLossSprite != null)
            Destroy(pointerLossSprite);
        StopWheelSpin();
        base.OnDestroy();
    }
}
