/*
 * Runs the client side of one networked roulette table, game id "7", inside a Unity scene. Scene
 * objects are found by name, pointer presses become wagers on 159 indexed board positions, each
 * stake change is reserved through BalanceService, and place-bet and take commands go out over the
 * shared RalraVikSocketSession. Server snapshots in OnGameState set the round id, phase, deadlines
 * and winning number, and ApplyPhase then starts or ends a spin that Update animates toward the
 * angles BeginSpin chose. Registration runs as a coroutine guarded by a generation counter, and
 * Update retries it and re-requests state on timers. A win waits for Take, after which
 * AnimatePayoutTransfer counts the payout into the shown balance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RalraVik.Audio;
using RalraVik.Games.Runtime;
using RalraVik.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Unity runs components with a lower execution order first, so this component's Awake and Update
/// come before scripts left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(-9000)]
public sealed class FunRoulette : MonoBehaviour
{
    /// <summary>
    /// This key is used for every subscription, registration, BalanceService reservation and packet
    /// filter, so all of them must agree on it.
    /// </summary>
    private const string GameId = "7";
    /// <summary>
    /// ConfirmBets and the auto-confirm in Update both refuse to send a table whose summed stakes
    /// are below this value.
    /// </summary>
    private const double MinimumTotalBet = 5d;
    /// <summary>
    /// This cap applies to one wager index after the chip is added, not to the round total.
    /// </summary>
    private const double MaximumBetPerMarker = 5000d;
    /// <summary>
    /// This sets the upper edge of the auto-confirm window, measured on the round clock.
    /// RegisterWhenReady also uses it as its authentication timeout in seconds.
    /// </summary>
    private const float AutoConfirmWindowSeconds = 15f;
    /// <summary>
    /// IsBettingWindowOpen closes betting once the phase deadline is this many seconds away or
    /// less. RegisterWhenReady also uses it as its game-registration timeout.
    /// </summary>
    private const float ServerBetLockSeconds = 10f;
    /// <summary>
    /// PhysicalPocketAngle adds this offset to the angle of every pocket, so it sets where pocket
    /// index 0 lands relative to the wheel's zero rotation.
    /// </summary>
    private const float BallPocketCalibration = 9.473684f;
    /// <summary>
    /// BindButtons binds each value to a scene object named "Coin_" plus the value, and SelectChip
    /// looks the same name up again to place the glow.
    /// </summary>
    private static readonly int[] Chips = { 1, 5, 10, 50, 100, 500, 1000, 5000 };
    /// <summary>
    /// There are 38 pockets in wheel order. 37 is shown as "00". A number's array index decides its
    /// angle in PhysicalPocketAngle, and a number that is not listed makes SnapToWinner do nothing.
    /// </summary>
    private static readonly int[] WheelOrder =
    {
        17, 5, 22, 34, 15, 3, 24, 36, 13, 1, 37, 27, 10, 25,
        29, 12, 8, 19, 31, 18, 6, 21, 33, 16, 4, 23, 35, 14,
        2, 0, 28, 9, 26, 30, 11, 7, 20, 32
    };

    /// <summary>
    /// Maps a wager index (0 to 158) to the amount staked on it this round. TotalBet, the marker
    /// visuals and the place-bet payload are all derived from this dictionary.
    /// </summary>
    private readonly Dictionary<int, double> bets = new Dictionary<int, double>();
    /// <summary>
    /// This holds a copy of the last table that was sent or restored from the server.
    /// RestorePreviousBets uses it for the "Prev Bet" action.
    /// </summary>
    private readonly Dictionary<int, double> previousBets = new Dictionary<int, double>();
    /// <summary>
    /// Maps a wager index to its "BetTextBg_" object. The object serves as the click target, and
    /// the board hit test returns it.
    /// </summary>
    private readonly Dictionary<int, GameObject> markers = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, GameObject> markerLabels = new Dictionary<int, GameObject>();
    /// <summary>
    /// Only split, corner and six-line indices get an entry here. Each entry is a child renderer
    /// that AlignDetachedMarkerVisual moves onto the cells the wager covers, while the marker's own
    /// renderer stays hidden.
    /// </summary>
    private readonly Dictionary<int, SpriteRenderer> detachedMarkerVisuals = new Dictionary<int, SpriteRenderer>();
    private readonly Dictionary<int, GameObject> markerGlows = new Dictionary<int, GameObject>();
    /// <summary>
    /// Maps a board number (0 to 37) to the wager index of its straight bet. Highlighting covered
    /// numbers and blinking the winner both depend on this map.
    /// </summary>
    private readonly Dictionary<int, int> straightIndexByNumber = new Dictionary<int, int>();
    /// <summary>
    /// Maps each number from 1 to 36 to the cell found at that position on screen, not to the cell
    /// with that name. RebuildVisibleNumberMap fills it.
    /// </summary>
    private readonly Dictionary<int, GameObject> visibleGlowByNumber = new Dictionary<int, GameObject>();
    /// <summary>
    /// Keys are target strings such as "corner:1-2-4-5", matched case-insensitively. Server bet
    /// details and the geometric hit test both resolve indices through this map.
    /// </summary>
    private readonly Dictionary<string, int> wagerIndexByTarget =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are scene object names. HandlePointerInput walks up from the hit object and runs the
    /// first ancestor whose name has an entry here.
    /// </summary>
    private readonly Dictionary<string, Action> clickActions =
        new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// OnGameState drops any snapshot this guard does not accept for its server time, before any
    /// state is applied.
    /// </summary>
    private readonly ServerSnapshotGuard snapshotGuard = new ServerSnapshotGuard(250L);
    /// <summary>
    /// The win or lose cue is played only when this gate's TryMarkVisibleRoundPlayed returns true.
    /// </summary>
    private readonly RoundOutcomeAudioGate outcomeAudioGate = new RoundOutcomeAudioGate();
    private AudioSource[] rouletteSceneAudioSources = Array.Empty<AudioSource>();
    /// <summary>
    /// These hold the round ids that already started the wheel sound or played the end cue, so
    /// repeated calls within one round stay silent.
    /// </summary>
    private string wheelAudioRoundId = string.Empty;
    private string wheelEndAudioRoundId = string.Empty;
    private RalraVikSocketSession session;
    private Transform wheel;
    private Transform ballOrbit;
    private GameObject diamondLogo;
    private GameObject diamondAnimation;
    private Animator diamondAnimator;
    private Animation rouletteCameraZoomAnimation;
    private Animation betButtonChartAnimation;
    private Camera rouletteWheelCamera;
    private GameObject wheelFocusOverlay;
    private SpriteRenderer wheelFocusOverlayRenderer;
    private Transform coinGlow;
    private GameObject selectedChipObject;
    private Camera pointerCamera;
    private AudioSource wheelAudio;
    private string roundId = string.Empty;
    private string previousRoundId = string.Empty;
    /// <summary>
    /// NormalizePhase reduces server phase names to "betting", "spinning" or "result", and passes
    /// any other value through unchanged. The initial "connecting" matches none of the branches in
    /// ApplyPhase.
    /// </summary>
    private string phase = "connecting";
    /// <summary>
    /// This and the next two fields are server timestamps in Unix milliseconds. They are compared
    /// with local time plus serverClockOffset.
    /// </summary>
    private long phaseStartedAt;
    private long phaseDeadline;
    private long roundClockDeadline;
    /// <summary>
    /// These are realtime thresholds that throttle the recovery request (every 2 s) and the
    /// periodic state sync (every 5 s) in Update.
    /// </summary>
    private float nextStateRecoveryAt;
    private float nextStateSyncAt;
    /// <summary>
    /// This holds server milliseconds minus local milliseconds, taken from the last accepted
    /// snapshot. Every server-time estimate adds it to the local UTC clock.
    /// </summary>
    private long serverClockOffset;
    private double balance;
    /// <summary>
    /// This is the chip value added to a marker per press. It is a double so it can be summed with
    /// the stake amounts directly.
    /// </summary>
    private double selectedChip = 1d;
    /// <summary>
    /// CancelSpecific removes the wager at this index, and -1 means there is nothing to undo.
    /// </summary>
    private int lastBetIndex = -1;
    /// <summary>
    /// SyncGlobalBalance re-reads the global balance only when RalraVikGlobals.BalanceRevision
    /// differs from this value.
    /// </summary>
    private long observedBalanceRevision;
    /// <summary>
    /// This is true once the server has accepted this round's bets. While it is set, local betting,
    /// clearing and undo are refused.
    /// </summary>
    private bool confirmed;
    /// <summary>
    /// This is true while a place-bet or take command awaits its acknowledgement or result. It
    /// blocks further commands and bets.
    /// </summary>
    private bool commandPending;
    /// <summary>
    /// While this is set, Update drives the wheel and ball rotation and pointer input is limited to
    /// the exit button.
    /// </summary>
    private bool spinActive;
    private Coroutine registrationRoutine;
    private bool stateReceived;
    /// <summary>
    /// BeginRegistration and OnDestroy increment this value. A running RegisterWhenReady compares
    /// its captured generation after every wait and stops if a newer attempt has started.
    /// </summary>
    private int registrationGeneration;
    /// <summary>
    /// Update may start a new registration only after this realtime value, which is set 2 s ahead
    /// on each start or timeout.
    /// </summary>
    private float nextRegistrationRetryAt;
    private int winningNumber = -1;
    /// <summary>
    /// This stores the round already auto-confirmed, so Update calls ConfirmBets at most once per
    /// round id.
    /// </summary>
    private string autoConfirmedRoundId = string.Empty;
    /// <summary>
    /// This holds the id sent with the last command. Events and acks that carry a different
    /// non-empty request id are ignored.
    /// </summary>
    private string pendingRequestId = string.Empty;
    /// <summary>
    /// This holds the payout and post-payout balance taken from the server. AnimatePayoutTransfer
    /// counts from the balance minus the payout up to that balance.
    /// </summary>
    private double confirmedPayout;
    private double confirmedBalanceAfter;
    /// <summary>
    /// This stores the round whose result text was already shown, so repeated result snapshots only
    /// re-check the audio.
    /// </summary>
    private string presentedResultRoundId = string.Empty;
    /// <summary>
    /// This stores the frame in which a press was last handled, which limits presses to one per
    /// frame.
    /// </summary>
    private int lastPointerFrame = -1;
    /// <summary>
    /// These are the spin endpoints in degrees that BeginSpin sets and Update interpolates between
    /// with easing.
    /// </summary>
    private float wheelStartAngle;
    private float wheelEndAngle;
    private float ballStartAngle;
    private float ballEndAngle;
    /// <summary>
    /// These are hold-to-repeat timing values in unscaled time. heldBetIndex is -1 when no hold is
    /// active.
    /// </summary>
    private float holdStartedAt;
    private float nextHoldRepeatAt;
    private int heldBetIndex = -1;
    private bool bindingsReady;
    private int hoveredBetIndex = -1;
    /// <summary>
    /// After a placed bet, its marker glows for 0.18 s. Hover is suppressed on that same index
    /// until the pointer leaves it.
    /// </summary>
    private int clickedBetFlashIndex = -1;
    private float clickedBetFlashUntil;
    private int suppressedHoverBetIndex = -1;
    /// <summary>
    /// This holds the straight wager index of the winning number, whose glow toggles every 0.36 s
    /// while the blink is active.
    /// </summary>
    private int blinkingResultIndex = -1;
    private bool blinkingResultVisible;
    private float nextResultBlinkAt;
    /// <summary>
    /// This is the last countdown second that played the tick cue, tied to countdownAudioRoundId so
    /// a new round starts again.
    /// </summary>
    private int lastCountdownSecond = -1;
    private string countdownAudioRoundId = string.Empty;
    /// <summary>
    /// When this is on, the wheel zooms during spins and the betting table expands after a bet is
    /// released.
    /// </summary>
    private bool autoWheelZoom = true;
    /// <summary>
    /// This makes the "Bet Time Over" transition fire once per crossing of the lock threshold,
    /// rather than every frame.
    /// </summary>
    private bool betTimeOverDisplayed;
    private SpriteRenderer timerGlowRenderer;
    private bool timerGlowWindow;
    private bool timerGlowVisible;
    private float nextTimerGlowToggle;
    private const float TimerGlowBlinkInterval = 0.21f;
    private bool wheelPresentationZoomed;
    /// <summary>
    /// SetBettingTableExpanded keeps bettingTableExpanded in step with its animation. The deferred
    /// flag waits for the pointer to be released before expanding.
    /// </summary>
    private bool bettingTableExpanded;
    private bool expandBettingTableAfterRelease;
    /// <summary>
    /// This is true while a payout is waiting for the player to press Take. Betting is closed
    /// during that time.
    /// </summary>
    private bool awaitingTake;
    /// <summary>
    /// When this is true and the table is empty, the BetOk button shows "Prev Bet" and restores
    /// previousBets instead of sending.
    /// </summary>
    private bool previousBetReady;
    private GameObject takeButton;
    private SpriteRenderer takeButtonGlowRenderer;
    private GameObject betOkGlow;
    private SpriteRenderer betOkGlowRenderer;
    private SpriteRenderer betOkButtonRenderer;
    /// <summary>
    /// BindButtons fills these four fields. The BetOk button's own sprite is the normal image and
    /// the TakeButton's sprite is the glow image, and the Take fields reuse the same pair.
    /// </summary>
    private Sprite betOkNormalSprite;
    private Sprite betOkGlowSprite;
    private Sprite takeNormalSprite;
    private Sprite takeGlowSprite;
    private Coroutine payoutTransferRoutine;
    private Coroutine resultOutcomeAudioRoutine;
    private string resultOutcomeAudioRoundId = string.Empty;
    private bool resultOutcomeAudioPlayed;
    /// <summary>
    /// This is the message the status line falls back to. SetMessage stores it even while a hover
    /// keeps it from being written.
    /// </summary>
    private string persistentMessage = string.Empty;
    private Color defaultMessageColor = Color.white;

    /// <summary>
    /// The total is recomputed from the bets dictionary on every read, so it always matches the
    /// current stakes. An empty table gives 0.
    /// </summary>
    private double TotalBet
    {
        get
        {
            double total = 0d;
            foreach (double amount in bets.Values)
            {
                total += amount;
            }
            return total;
        }
    }

    /// <summary>
    /// Scene references are resolved and audio is silenced before BindButtons runs, because
    /// BindButtons and the first SelectChip depend on those references.
    /// </summary>
    private void Awake()
    {
        RecoveredGameAudio.StopRoundLoop();
        RecoveredGameAudio.StopBackgroundMusic();
        // The cached balance is clamped at zero, and the current revision is recorded so that
        // SyncGlobalBalance does not reapply the same value on the first frame.
        balance = Math.Max(0d, RalraVikGlobals.Balance);
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        pointerCamera = GetComponent<Camera>();
        // If "WheelAntiClock" is missing, "RouletteWheel" is used as the object to rotate.
        wheel = FindInRouletteScene("WheelAntiClock")?.transform
            ?? FindInRouletteScene("RouletteWheel")?.transform;
        ballOrbit = FindInRouletteScene("BallClockWise")?.transform;
        diamondLogo = FindInRouletteScene("DiamondLogo");
        diamondAnimation = FindInRouletteScene("DiamondAnimation");
        diamondAnimator = diamondAnimation != null ? diamondAnimation.GetComponent<Animator>() : null;
        rouletteCameraZoomAnimation = FindInRouletteScene("RouletteCamera")
            ?.GetComponent<Animation>();
        rouletteWheelCamera = FindInRouletteScene("RouletteCamera")?.GetComponent<Camera>();
        betButtonChartAnimation = FindInRouletteScene("BetButtonChart")?.GetComponent<Animation>();
        ConfigureWheelFocusOverlay();
        DisableAuthoredRotation(wheel);
        DisableAuthoredRotation(ballOrbit);
        StopDiamondAnimation();
        coinGlow = FindInRouletteScene("CoinGlow")?.transform;
        rouletteSceneAudioSources = FindObjectsByType<AudioSource>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        // This prefers an AudioSource on this object whose clip name contains "wheel". With no
        // break, the last such source wins.
        foreach (AudioSource audio in GetComponents<AudioSource>())
        {
            if (audio != null && audio.clip != null &&
                audio.clip.name.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                wheelAudio = audio;
            }
        }
        // The fallback takes the first scene source in this scene whose clip name contains
        // "wheel", "roulette" or "spin".
        if (wheelAudio == null)
        {
            foreach (AudioSource audio in rouletteSceneAudioSources)
            {
                if (audio == null || audio.gameObject.scene != gameObject.scene ||
                    audio.clip == null)
                {
                    continue;
                }
                string clip = audio.clip.name;
                if (clip.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    clip.IndexOf("roulette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    clip.IndexOf("spin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    wheelAudio = audio;
                    break;
                }
            }
        }
        if (wheelAudio != null)
        {
            // With autoplay and looping off, the wheel sound plays only when StartWheelAudio calls
            // Play.
            wheelAudio.playOnAwake = false;
            wheelAudio.loop = false;
        }
        // Spinners of type SpinWheelWithoutPlugin and wheel-like sources are silenced here, so
        // only this component's rotation and audio run during a spin.
        DisableLegacySpinner();
        DisableWheelSourcesAtStartup();
        BindButtons();
        ResolveTimerGlow();
        SetTimerGlow(false);
        RefreshBalancePreview();
        SetText("TotalBetValue", "0");
        UpdateWheelZoomLabel();
        SetMessage("Connecting...");
        // The second argument is false so the startup chip selection does not play the click
        // sound.
        SelectChip(1, false);
    }

    /// <summary>
    /// If there is no session, the method returns before subscribing, and OnDestroy then skips all
    /// unsubscription.
    /// </summary>
    private void Start()
    {
        EnsureBindings();
        session = RalraVikSocketSession.Instance;
        // Without a session, nothing registers, Update's retry and sync branches never run, and
        // the status line keeps this message.
        if (session == null)
        {
            SetMessage("Socket session unavailable");
            return;
        }

        session.Subscribe(GameId, "game:state", OnGameState);
        session.Subscribe(GameId, "game:event", OnGameEvent);
        session.Subscribe(GameId, "game:command:ack", OnCommandAck);
        session.SessionError += OnSessionError;
        session.Connected += OnConnected;
        session.GameRegistered += OnGameRegistered;
        BeginRegistration();
    }

    private IEnumerator RefreshWalletBalance()
    {
        yield return RalraVikGlobals.RefreshAuthoritativeBalance(value =>
        {
            balance = Math.Max(0d, value);
            if (payoutTransferRoutine == null)
            {
                SetText("ScoreText", balance.ToString(
                    "0.00", CultureInfo.InvariantCulture));
            }
        }, null);
    }

    /// <summary>
    /// Incrementing the generation first makes any RegisterWhenReady still waiting exit at its next
    /// check.
    /// </summary>
    private void OnDestroy()
    {
        // The coroutines are stopped, and zoom and expansion are reset immediately, so no
        // animation or audio outlives the scene.
        registrationGeneration++;
        if (payoutTransferRoutine != null)
        {
            StopCoroutine(payoutTransferRoutine);
            payoutTransferRoutine = null;
        }
        if (resultOutcomeAudioRoutine != null)
        {
            StopCoroutine(resultOutcomeAudioRoutine);
            resultOutcomeAudioRoutine = null;
        }
        SetWheelPresentationZoomed(false);
        SetBettingTableExpanded(false, true);
        StopDiamondAnimation();
        StopWheelAudio();
        RecoveredGameAudio.StopRoundLoop();
        RecoveredGameAudio.StopBackgroundMusic();
        // Stakes never confirmed leave with the scene, so other games see the whole balance.
        BalanceService.Instance?.ReleaseGameReservations(GameId);
        if (session == null)
        {
            return;
        }
        if (registrationRoutine != null)
        {
            StopCoroutine(registrationRoutine);
            registrationRoutine = null;
        }
        session.SessionError -= OnSessionError;
        session.Connected -= OnConnected;
        session.GameRegistered -= OnGameRegistered;
        session.UnsubscribeGame(GameId);
        // Deregistration is skipped when the session has already moved to another game id.
        if (session.CurrentGameId == GameId)
        {
            session.DeregisterGame("roulette-unload");
        }
    }

    /// <summary>
    /// This resets only presentation (zoom, table layout, diamond and wheel audio). Session
    /// subscriptions stay until OnDestroy.
    /// </summary>
    private void OnDisable()
    {
        SetWheelPresentationZoomed(false);
        SetBettingTableExpanded(false, true);
        StopDiamondAnimation();
        StopWheelAudio();
    }

    /// <summary>
    /// Any running registration coroutine is replaced. The new one gets a fresh generation number,
    /// so the old one ignores its results even if StopCoroutine happens after it resumes.
    /// </summary>
    private void BeginRegistration()
    {
        if (session == null)
        {
            return;
        }
        if (registrationRoutine != null)
        {
            StopCoroutine(registrationRoutine);
        }
        // Setting the retry time 2 s ahead keeps Update from starting a second attempt in the same
        // frame.
        nextRegistrationRetryAt = Time.realtimeSinceStartup + 2f;
        registrationRoutine = StartCoroutine(RegisterWhenReady(++registrationGeneration));
    }

    /// <summary>
    /// The coroutine runs in three stages: wait for authentication, register the game, then request
    /// state. Each stage has its own timeout, and every stage rechecks the generation after
    /// waiting.
    /// </summary>
    private IEnumerator RegisterWhenReady(int generation)
    {
        stateReceived = false;
        SetMessage("Connecting to Roulette...");
        // Authentication is polled every 0.15 s for up to AutoConfirmWindowSeconds, which is 15 s.
        float timeout = Time.realtimeSinceStartup + AutoConfirmWindowSeconds;
        while (generation == registrationGeneration && !session.IsAuthenticated &&
               Time.realtimeSinceStartup < timeout)
        {
            yield return new WaitForSecondsRealtime(0.15f);
        }
        // This check comes before the timeout branch so that a superseded attempt exits without
        // overwriting the message.
        if (generation != registrationGeneration)
        {
            yield break;
        }
        if (!session.IsAuthenticated)
        {
            SetMessage("Connection timed out");
            registrationRoutine = null;
            nextRegistrationRetryAt = Time.realtimeSinceStartup + 2f;
            yield break;
        }

        session.RegisterGame(GameId);
        // Registration is polled every 0.1 s for up to ServerBetLockSeconds, which is 10 s.
        timeout = Time.realtimeSinceStartup + ServerBetLockSeconds;
        while (generation == registrationGeneration && !session.IsGameRegistered &&
               Time.realtimeSinceStartup < timeout)
        {
            yield return new WaitForSecondsRealtime(0.1f);
        }
        if (generation != registrationGeneration)
        {
            yield break;
        }
        if (!session.IsGameRegistered)
        {
            SetMessage("Game registration timed out");
            registrationRoutine = null;
            nextRegistrationRetryAt = Time.realtimeSinceStartup + 2f;
            yield break;
        }

        // Up to four request-state commands are sent, each followed by a 2.5 s wait, so this stage
        // lasts at most 10 s. Any accepted or rejected snapshot sets stateReceived and ends it.
        for (int attempt = 0; attempt < 4 && !stateReceived; attempt++)
        {
            session.SendGameCommand("request-state", new JObject());
            float stateTimeout = Time.realtimeSinceStartup + 2.5f;
            while (generation == registrationGeneration && !stateReceived &&
                   Time.realtimeSinceStartup < stateTimeout)
            {
                yield return new WaitForSecondsRealtime(0.1f);
            }
        }
        // If every attempt fails, the routine clears itself and Update can start a new
        // registration 2 s later, because stateReceived is still false.
        if (generation == registrationGeneration && !stateReceived)
        {
            SetMessage("Roulette state unavailable");
            nextRegistrationRetryAt = Time.realtimeSinceStartup + 2f;
        }
        registrationRoutine = null;
    }

    /// <summary>
    /// This event only updates the message. The state request itself comes from RegisterWhenReady
    /// once IsGameRegistered becomes true.
    /// </summary>
    private void OnGameRegistered(string gameId)
    {
        if (gameId != GameId)
        {
            return;
        }
        if (!stateReceived)
        {
            SetMessage("Loading round...");
        }
    }

    /// <summary>
    /// Input runs before timers. The clock and messages are updated every frame, and the spin
    /// animation runs last, only while spinActive is set.
    /// </summary>
    private void Update()
    {
        SyncGlobalBalance();
        EnsureBindings();
        UpdateHover();
        HandlePointerInput();
        UpdateHeldBet();
        UpdateDeferredBettingTableExpansion();
        UpdateResultBlink();
        UpdateSettlementButtons();
        // This restarts registration when no attempt is running, no snapshot has arrived, the
        // session is authenticated and the 2 s retry delay has passed.
        if (session != null && registrationRoutine == null && !stateReceived &&
            session.IsAuthenticated && Time.realtimeSinceStartup >= nextRegistrationRetryAt)
        {
            BeginRegistration();
        }
        // Local UTC milliseconds plus the offset give the server time estimate that all deadline
        // checks below use.
        long server = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverClockOffset;
        // A phase counts as ended when no deadline is known or when it passed more than 1.2 s ago.
        // A round clock counts as ended only when one is set and it passed by the same margin.
        bool phaseEnded = phaseDeadline <= 0 || server > phaseDeadline + 1200;
        bool roundClockEnded = roundClockDeadline > 0 && server > roundClockDeadline + 1200;
        // Outside a spin, a late phase triggers a request-state at most every 2 s, which pulls the
        // next phase in if a push was missed.
        if (!spinActive && (phaseEnded || roundClockEnded) &&
            session != null && session.IsAuthenticated && session.IsGameRegistered &&
            Time.realtimeSinceStartup >= nextStateRecoveryAt)
        {
            nextStateRecoveryAt = Time.realtimeSinceStartup + 2f;
            session.SendGameCommand("request-state", new JObject());
        }
        // This sync request is sent every 5 s whatever the phase, alongside the recovery request
        // above.
        if (session != null && session.IsAuthenticated && session.IsGameRegistered &&
            Time.realtimeSinceStartup >= nextStateSyncAt)
        {
            nextStateSyncAt = Time.realtimeSinceStartup + 5f;
            session.SendGameCommand("request-state", new JObject());
        }
        // The phase timer drives the countdown audio and messages. The displayed clock and the
        // auto-confirm use the round clock instead, and fall back to the phase deadline when no
        // round clock is set.
        float phaseRemaining = Mathf.Max(0f, (phaseDeadline - server) / 1000f);
        long authoritativeRoundEnd = roundClockDeadline > 0
            ? roundClockDeadline
            : phaseDeadline;
        float remaining = Mathf.Max(0f, (authoritativeRoundEnd - server) / 1000f);
        // Unconfirmed bets are sent once per round when the round clock is in the (10, 15] second
        // window. For example, with 12.3 s left, 20 staked and nothing pending, ConfirmBets runs
        // and autoConfirmedRoundId blocks a second call.
        if (phase == "betting" && remaining <= AutoConfirmWindowSeconds &&
            remaining > ServerBetLockSeconds &&
            autoConfirmedRoundId != roundId &&
            TotalBet >= MinimumTotalBet && !confirmed && !commandPending &&
            session != null && session.IsGameRegistered)
        {
            autoConfirmedRoundId = roundId;
            ConfirmBets();
        }
        // The seconds are rounded up and clamped to 0 to 59. For example, 42.1 s remaining shows
        // as "0 : 43", and anything from 58.1 s up shows as 59.
        int displaySeconds = Mathf.Clamp(Mathf.CeilToInt(remaining), 0, 59);
        SetText("GameTime", "0 : " + displaySeconds.ToString(CultureInfo.InvariantCulture));
        UpdateTimerGlowWindow(displaySeconds);
        UpdateTimerGlow();
        UpdateCountdownAudio(phaseRemaining);
        UpdateBettingWindowMessage(phaseRemaining);

        if (!spinActive)
        {
            return;
        }
        // The spin lasts from phaseStartedAt to phaseDeadline, with a 0.1 s minimum so the
        // division never uses zero. Progress is the server time elapsed divided by that length,
        // clamped to 0 to 1.
        float duration = Mathf.Max(0.1f, (phaseDeadline - phaseStartedAt) / 1000f);
        float linearProgress = Mathf.Clamp01(
            Mathf.Max(0f, (server - phaseStartedAt) / 1000f) / duration);
        // This is a cubic ease-out: progress 0.5 gives 1 − 0.5³ = 0.875, so most of the rotation
        // happens early and the wheel slows near the end.
        float eased = 1f - Mathf.Pow(1f - linearProgress, 3f);
        if (wheel != null)
        {
            wheel.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.LerpUnclamped(wheelStartAngle, wheelEndAngle, eased));
        }
        if (ballOrbit != null)
        {
            ballOrbit.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.LerpUnclamped(ballStartAngle, ballEndAngle, eased));
        }
        // At full progress the spin ends locally, and the ball is snapped onto the winning pocket
        // even if the result snapshot has not arrived yet.
        if (linearProgress >= 1f)
        {
            spinActive = false;
            SetWheelPresentationZoomed(false);
            StopDiamondAnimation();
            StopWheelAudio();
            SnapToWinner();
            PlayWheelEndAudio();
        }
    }

    /// <summary>
    /// The revision check means the global balance is copied only after something else changed it,
    /// not every frame.
    /// </summary>
    private void SyncGlobalBalance()
    {
        if (observedBalanceRevision == RalraVikGlobals.BalanceRevision)
        {
            return;
        }
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        balance = Math.Max(0d, RalraVikGlobals.Balance);
        RefreshBalancePreview();
    }

    /// <summary>
    /// With BalanceService, a confirmed round shows the authoritative balance, and otherwise the
    /// preview with reservations taken out. Without it, unconfirmed stakes are subtracted locally,
    /// so balance 100 with 30 staked shows "70.00".
    /// </summary>
    private void RefreshBalancePreview()
    {
        double visibleBalance = BalanceService.Instance != null
            ? confirmed ? BalanceService.Instance.AuthoritativeBalance
                        : BalanceService.Instance.AvailablePreviewBalance
            : confirmed ? balance : Math.Max(0d, balance - TotalBet);
        SetText("ScoreText", visibleBalance.ToString(
            "0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Alignment runs after every Update so that the chip glow and the split, corner and six-line
    /// tokens follow cells that other scripts moved this frame.
    /// </summary>
    private void LateUpdate()
    {
        AlignSelectedChipGlow();
        foreach (KeyValuePair<int, double> placed in bets)
        {
            if (placed.Value > 0d)
            {
                AlignDetachedMarkerVisual(placed.Key);
            }
        }
    }

    /// <summary>
    /// A tick plays whenever the rounded-up phase second drops. For example, 20.4 s gives 21 and
    /// then 20.0 s gives 20, so there is one tick per second and none once the time reaches 0.
    /// </summary>
    private void UpdateCountdownAudio(float phaseRemaining)
    {
        int second = Mathf.CeilToInt(phaseRemaining);
        if (phase == "betting" && second > 0)
        {
            // A new round id resets the remembered second, so the first frame of that round always
            // ticks.
            if (countdownAudioRoundId != roundId)
            {
                countdownAudioRoundId = roundId;
                lastCountdownSecond = -1;
            }
            if (lastCountdownSecond < 0 || second < lastCountdownSecond)
            {
                lastCountdownSecond = second;
                RecoveredGameAudio.Play(GameAudioCue.Countdown, 1f);
            }
        }
        else
        {
            // Outside betting, the counter is cleared and the current round id recorded, so a
            // later betting phase of the same round starts fresh.
            lastCountdownSecond = -1;
            countdownAudioRoundId = roundId;
        }
    }

    /// <summary>
    /// Every lookup table is rebuilt from the scene, so this method can run again from
    /// EnsureBindings without keeping stale entries.
    /// </summary>
    private void BindButtons()
    {
        clickActions.Clear();
        markers.Clear();
        markerLabels.Clear();
        detachedMarkerVisuals.Clear();
        markerGlows.Clear();
        straightIndexByNumber.Clear();
        RebuildVisibleNumberMap();
        wagerIndexByTarget.Clear();
        // The 159 BetButtonGlow_ renderers are all hidden first, so only markerGlows entries,
        // which RefreshAllBetVisuals controls, can appear.
        for (int i = 0; i < 159; i++)
        {
            GameObject glow = FindInRouletteScene("BetButtonGlow_" + i.ToString());
            SpriteRenderer glowRenderer = glow != null ? glow.GetComponent<SpriteRenderer>() : null;
            if (glowRenderer != null)
            {
                glowRenderer.enabled = false;
            }
        }
        // Indices without a "BetTextBg_" object are skipped, so markers and wagerIndexByTarget may
        // have gaps that the hit tests must allow for.
        for (int i = 0; i < 159; i++)
        {
            // The loop variable of a C# for loop is shared across iterations, so the lambda needs
            // this per-iteration copy to keep its own index.
            int capturedIndex = i;
            GameObject marker = FindInRouletteScene("BetTextBg_" + i.ToString());
            if (marker == null)
            {
                continue;
            }
            markers[i] = marker;
            string target = RouletteTargetForIndex(i);

            GameObject label = FindMarkerAmountLabel(marker);
            if (label != null)
            {
                markerLabels[i] = label;
                ConfigureMarkerAmountLabel(marker, label);
            }
            // Only split, corner and six-line targets get a movable copy of the marker sprite.
            // Straight markers are instead moved onto their cells by AlignStraightBetVisuals.
            if (IsInternalWagerTarget(target))
            {
                SpriteRenderer detachedVisual = ConfigureDetachedMarkerVisual(
                    marker, label);
                if (detachedVisual != null)
                {
                    detachedMarkerVisuals[i] = detachedVisual;
                }
            }

            GameObject authoredGlow = FindAuthoredMarkerGlow(i);
            if (authoredGlow != null)
            {
                markerGlows[i] = authoredGlow;
                SpriteRenderer glowRenderer = authoredGlow.GetComponent<SpriteRenderer>();
                if (glowRenderer != null)
                {
                    glowRenderer.enabled = false;
                }
            }

            // Disabling this component leaves the marker's behaviour to this class.
            RouletteBetButtonDetails details = marker.GetComponent<RouletteBetButtonDetails>();
            if (details != null)
            {
                details.enabled = false;
            }
            BindClick(marker.name, () => PlaceLocalBet(capturedIndex));

            if (!string.IsNullOrEmpty(target))
            {
                // When two indices share a target, as 141 and 147 both do for "column:1", the
                // higher index wins because the loop counts upward.
                wagerIndexByTarget[target] = i;
            }
            // This records the straight index for numbers 0 to 37. Indices 1 and 2 supply 0 and
            // 37.
            if (target.StartsWith("straight:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(target.Substring("straight:".Length), out int number))
            {
                straightIndexByNumber[number] = i;
            }
        }

        foreach (int chip in Chips)
        {
            // The foreach variable is fresh on every iteration, so each lambda selects its own
            // chip value.
            BindClick("Coin_" + chip.ToString(), () => SelectChip(chip, true));
        }
        BindClick("BetOkButton", ConfirmBets);
        BindClick("CancelBetButton", ClearBets);
        BindClick("CancelSpecificBetButton", CancelSpecific);
        BindClick("WheelZoomButton", ToggleAutoWheelZoom);
        BindClick("TakeButton", TakeWinnings);
        BindClick("ExitButton", ExitGame);
        // The message object's starting colour is captured so that RestorePersistentMessage can
        // reset it on every write.
        GameObject gameMessage = FindInRouletteScene("GameMeg");
        if (gameMessage != null)
        {
            defaultMessageColor = GetTextColor(gameMessage);
        }
        // If no named object was found, for example when the scene is not loaded yet, the flag
        // stays false and EnsureBindings tries again next frame.
        bindingsReady = clickActions.Count > 0;
        takeButton = FindInRouletteScene("TakeButton");
        takeButtonGlowRenderer = takeButton != null
            ? takeButton.GetComponent<SpriteRenderer>() : null;
        if (takeButtonGlowRenderer != null)
        {
            takeButtonGlowRenderer.enabled = false;
        }
        betOkGlow = FindInRouletteScene("BetOkGlow");
        GameObject betOkButton = FindInRouletteScene("BetOkButton");
        betOkButtonRenderer = betOkButton != null
            ? betOkButton.GetComponent<SpriteRenderer>() : null;
        betOkGlowRenderer = betOkGlow != null
            ? betOkGlow.GetComponent<SpriteRenderer>() : null;
        // The glow sprite for BetOk is taken from the TakeButton renderer, and the Take button
        // reuses the same normal and glow pair for its pulse.
        betOkNormalSprite = betOkButtonRenderer != null
            ? betOkButtonRenderer.sprite : null;
        betOkGlowSprite = takeButtonGlowRenderer != null
            ? takeButtonGlowRenderer.sprite : null;
        takeNormalSprite = betOkNormalSprite;
        takeGlowSprite = betOkGlowSprite;
        if (betOkGlowRenderer != null && takeButtonGlowRenderer != null)
        {
            betOkGlowRenderer.sprite = takeButtonGlowRenderer.sprite;
            if (betOkButtonRenderer != null)
            {
                betOkGlowRenderer.sortingLayerID = betOkButtonRenderer.sortingLayerID;
                // Drawing one order above the button in the same sorting layer keeps the glow on
                // top of it.
                betOkGlowRenderer.sortingOrder = betOkButtonRenderer.sortingOrder + 1;
                AlignBetOkGlow();
            }
        }
        // The separate glow object stays hidden. UpdateSettlementButtons pulses the button's own
        // sprite instead.
        if (betOkGlow != null)
        {
            betOkGlow.SetActive(false);
        }
        AlignStraightBetVisuals();
        RefreshAllBetVisuals();
    }

    /// <summary>
    /// Cells are found by name but numbered by where they sit, so the board stays right even if the
    /// scene names do not match the printed numbers.
    /// </summary>
    private void RebuildVisibleNumberMap()
    {
        visibleGlowByNumber.Clear();
        var cells = new List<GameObject>(36);
        for (int number = 1; number <= 36; number++)
        {
            GameObject cell = FindInRouletteScene("BetGlowImage_" + number.ToString());
            // The same object found under two numbers is counted once, which makes the count check
            // below fail.
            if (cell != null && !cells.Contains(cell))
            {
                cells.Add(cell);
            }
        }
        // With fewer than 36 distinct cells the map stays empty, and GetVisibleNumberGlow falls
        // back to lookup by name.
        if (cells.Count != 36)
        {
            return;
        }

        // Rebuild the visible 12-column/3-row board from world position.
        cells.Sort((left, right) => VisibleWorldCenter(left).x.CompareTo(VisibleWorldCenter(right).x));
        // After the x sort, cells 3c to 3c+2 form column c. Sorting them by y gives the lowest
        // cell 3c+1, so column 0 maps bottom to top to 1, 2 and 3.
        for (int column = 0; column < 12; column++)
        {
            var columnCells = cells.GetRange(column * 3, 3);
            columnCells.Sort((left, right) => VisibleWorldCenter(left).y.CompareTo(VisibleWorldCenter(right).y));
            for (int row = 0; row < 3; row++)
            {
                visibleGlowByNumber[column * 3 + row + 1] = columnCells[row];
            }
        }
    }

    /// <summary>
    /// The mapped cell is used when it is still alive, and otherwise the cell is looked up by its
    /// name.
    /// </summary>
    private GameObject GetVisibleNumberGlow(int number)
    {
        if (visibleGlowByNumber.TryGetValue(number, out GameObject visible) && visible != null)
        {
            return visible;
        }
        return FindInRouletteScene("BetGlowImage_" + number.ToString());
    }

    /// <summary>
    /// A sprite's bounds centre is used rather than its pivot, because the two can differ. A null
    /// cell gives the origin.
    /// </summary>
    private static Vector3 VisibleWorldCenter(GameObject cell)
    {
        if (cell == null)
        {
            return Vector3.zero;
        }
        SpriteRenderer renderer = cell.GetComponent<SpriteRenderer>();
        return renderer != null ? renderer.bounds.center : cell.transform.position;
    }

    /// <summary>
    /// Only x and y are copied from the visible cell. The marker keeps its z, so its draw depth
    /// does not change.
    /// </summary>
    private void AlignStraightBetVisuals()
    {
        foreach (KeyValuePair<int, int> entry in straightIndexByNumber)
        {
            int number = entry.Key;
            int wagerIndex = entry.Value;
            if (!markers.TryGetValue(wagerIndex, out GameObject marker) || marker == null)
            {
                continue;
            }
            GameObject glow = GetVisibleNumberGlow(number);
            if (glow == null)
            {
                continue;
            }
            Vector3 glowPosition = glow.transform.position;
            Vector3 markerPosition = marker.transform.position;
            marker.transform.position = new Vector3(
                glowPosition.x, glowPosition.y, markerPosition.z);
        }
    }

    /// <summary>
    /// The first text component in the marker's children is used, including inactive ones, in the
    /// order TMP, UI Text, then TextMesh.
    /// </summary>
    private static GameObject FindMarkerAmountLabel(GameObject marker)
    {
        if (marker == null)
        {
            return null;
        }
        TMP_Text tmp = marker.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null)
        {
            return tmp.gameObject;
        }
        Text text = marker.GetComponentInChildren<Text>(true);
        if (text != null)
        {
            return text.gameObject;
        }
        TextMesh mesh = marker.GetComponentInChildren<TextMesh>(true);
        return mesh != null ? mesh.gameObject : null;
    }

    /// <summary>
    /// The label is re-centred on its marker so that amounts show in the middle of the token
    /// whatever its original layout was.
    /// </summary>
    private static void ConfigureMarkerAmountLabel(GameObject marker, GameObject label)
    {
        if (marker == null || label == null)
        {
            return;
        }
        Transform labelTransform = label.transform;
        if (labelTransform.parent != marker.transform)
        {
            // Passing false keeps the local values, and the next line sets them anyway, so the
            // label ends at the marker's centre.
            labelTransform.SetParent(marker.transform, false);
        }
        // A local z of −0.1 moves the label slightly toward the camera in front of the token.
        labelTransform.localPosition = new Vector3(0f, 0f, -0.1f);

        TMP_Text tmp = label.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            tmp.alignment = TextAlignmentOptions.Center;
            // With raycastTarget off, the label is not hit by EventSystem raycasts, so presses
            // reach the markers.
            tmp.raycastTarget = false;
            return;
        }
        Text text = label.GetComponent<Text>();
        if (text != null)
        {
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            return;
        }
        TextMesh mesh = label.GetComponent<TextMesh>();
        if (mesh != null)
        {
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            MeshRenderer meshRenderer = label.GetComponent<MeshRenderer>();
            SpriteRenderer markerRenderer = marker.GetComponent<SpriteRenderer>();
            if (meshRenderer != null && markerRenderer != null)
            {
                // A TextMesh has no canvas order, so its MeshRenderer is placed one sorting order
                // above the marker sprite.
                meshRenderer.sortingLayerID = markerRenderer.sortingLayerID;
                meshRenderer.sortingOrder = markerRenderer.sortingOrder + 1;
            }
        }
    }

    /// <summary>
    /// These are the three target types whose token sits between cells. AlignDetachedMarkerVisual
    /// positions only these, and its length checks reject other types.
    /// </summary>
    private static bool IsInternalWagerTarget(string target)
    {
        return target.StartsWith("split:", StringComparison.OrdinalIgnoreCase) ||
               target.StartsWith("corner:", StringComparison.OrdinalIgnoreCase) ||
               target.StartsWith("sixline:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A child named "ResolvedBetTokenVisual" is reused if present, so running BindButtons again
    /// does not add more copies.
    /// </summary>
    private static SpriteRenderer ConfigureDetachedMarkerVisual(GameObject marker, GameObject label)
    {
        if (marker == null)
        {
            return null;
        }
        SpriteRenderer source = marker.GetComponent<SpriteRenderer>();
        if (source == null)
        {
            return null;
        }

        // The child starts at the marker's local origin with no rotation and unit scale, so it
        // matches the marker until it is moved.
        Transform group = marker.transform.Find("ResolvedBetTokenVisual");
        GameObject groupObject;
        if (group == null)
        {
            groupObject = new GameObject("ResolvedBetTokenVisual");
            group = groupObject.transform;
            group.SetParent(marker.transform, false);
            group.localPosition = Vector3.zero;
            group.localRotation = Quaternion.identity;
            group.localScale = Vector3.one;
        }
        else
        {
            groupObject = group.gameObject;
        }

        // Every visible property of the marker's sprite renderer is copied so the detached token
        // looks the same. It starts hidden.
        SpriteRenderer visual = groupObject.GetComponent<SpriteRenderer>();
        if (visual == null)
        {
            visual = groupObject.AddComponent<SpriteRenderer>();
        }
        visual.sprite = source.sprite;
        visual.color = source.color;
        visual.flipX = source.flipX;
        visual.flipY = source.flipY;
        visual.drawMode = source.drawMode;
        visual.size = source.size;
        visual.maskInteraction = source.maskInteraction;
        visual.sortingLayerID = source.sortingLayerID;
        visual.sortingOrder = source.sortingOrder;
        visual.sharedMaterial = source.sharedMaterial;
        visual.enabled = false;

        // The label moves under the copy so it follows the token when AlignDetachedMarkerVisual
        // repositions it.
        if (label != null)
        {
            Transform labelTransform = label.transform;
            labelTransform.SetParent(group, false);
            labelTransform.localPosition = new Vector3(0f, 0f, -0.1f);
        }
        // The marker's own sprite is turned off, because the copy is now the visible token.
        source.enabled = false;
        return visual;
    }

    /// <summary>
    /// A straight bet glows on its visible cell. Index 147 and above uses "BetGlowImage_" plus the
    /// index, and every other index has no glow.
    /// </summary>
    private GameObject FindAuthoredMarkerGlow(int wagerIndex)
    {
        string target = RouletteTargetForIndex(wagerIndex);
        if (target.StartsWith("straight:", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(target.Substring("straight:".Length), out int number))
        {
            return GetVisibleNumberGlow(number);
        }

        // For example, index 150 ("dozen:1") uses "BetGlowImage_150", while a split at index 4
        // returns null.
        return wagerIndex >= 147
            ? FindInRouletteScene("BetGlowImage_" + wagerIndex.ToString())
            : null;
    }

    /// <summary>
    /// Binding is attempted only while this component's scene is the active scene, and stops once
    /// it succeeds.
    /// </summary>
    private void EnsureBindings()
    {
        if (bindingsReady || gameObject.scene != SceneManager.GetActiveScene())
        {
            return;
        }
        BindButtons();
        if (bindingsReady)
        {
            // Re-selecting the current chip after a late bind places the chip glow, since the
            // earlier SelectChip ran before the objects were found.
            SelectChip((int)selectedChip);
        }
    }

    /// <summary>
    /// Objects that are not found bind nothing. A repeated name replaces the earlier callback.
    /// </summary>
    private void BindClick(string objectName, Action callback)
    {
        GameObject target = FindInRouletteScene(objectName);
        if (target == null)
        {
            return;
        }

        // Any RoulettePointerTarget on the object is disabled, so presses on it reach only this
        // class's dispatch.
        clickActions[objectName] = callback;
        RoulettePointerTarget actionRouter = target.GetComponent<RoulettePointerTarget>();
        if (actionRouter != null)
        {
            actionRouter.enabled = false;
        }
    }

    /// <summary>
    /// A touch that began this frame takes precedence over the mouse. Only one press per frame is
    /// acted on.
    /// </summary>
    private void HandlePointerInput()
    {
        Vector2 screenPosition;
        // Only the start of a touch or a mouse-down counts. Repeats while held come from
        // UpdateHeldBet.
        if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)
        {
            screenPosition = Input.GetTouch(0).position;
        }
        else if (Input.GetMouseButtonDown(0))
        {
            screenPosition = Input.mousePosition;
        }
        else
        {
            return;
        }

        // This skips a press when one was already handled in the current frame.
        if (lastPointerFrame == Time.frameCount)
        {
            return;
        }
        // During a spin or while zoomed, only an object with "Exit" in its name or an ancestor's
        // name reacts.
        if (spinActive || wheelPresentationZoomed)
        {
            TryHandleExitButton(screenPosition);
            return;
        }
        // Take is tested by its projected screen rectangle before the raycasts, so an overlapping
        // board marker cannot take the press.
        if (TryHandleTakeButton(screenPosition))
        {
            return;
        }

        GameObject target = FindPointerTarget(screenPosition);
        if (target == null)
        {
            return;
        }

        // Bet markers are checked before named buttons. The two log lines report the hit, and a
        // warning fires when the hovered index differs from the pressed one.
        int betIndex = ResolveBetIndex(target);
        if (betIndex >= 0)
        {
            string clickedTarget = RouletteTargetForIndex(betIndex);
            string hoveredTarget = hoveredBetIndex >= 0
                ? RouletteTargetForIndex(hoveredBetIndex) : "none";
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[RouletteDebug] POINTER_DOWN frame={0} screen={1} ",
                Time.frameCount, screenPosition)
                + string.Format(CultureInfo.InvariantCulture,
                    "hit={0} clickIndex={1} clickTarget={2} ",
                    target.name, betIndex, clickedTarget)
                + string.Format(CultureInfo.InvariantCulture,
                    "hoverIndex={0} hoverTarget={1}",
                    hoveredBetIndex, hoveredTarget));
            if (hoveredBetIndex >= 0 && hoveredBetIndex != betIndex)
            {
                Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "[RouletteDebug] HOVER_CLICK_MISMATCH frame={0} ",
                    Time.frameCount)
                    + string.Format(CultureInfo.InvariantCulture,
                        "hover={0}:{1} click={2}:{3}",
                        hoveredBetIndex, hoveredTarget, betIndex, clickedTarget));
            }
            // The frame is recorded and hover cleared before the bet is placed, so PlaceLocalBet's
            // message is written directly to the status line.
            lastPointerFrame = Time.frameCount;
            hoveredBetIndex = -1;
            RestorePhaseMessage();
            PlaceLocalBet(betIndex);
            // Holding the pointer on the same marker then repeats the bet after 0.55 s.
            BeginHeldBet(betIndex);
            return;
        }

        // The nearest named ancestor wins, so a child sprite of a button triggers that button.
        for (Transform current = target.transform; current != null; current = current.parent)
        {
            if (clickActions.TryGetValue(current.name, out Action callback))
            {
                lastPointerFrame = Time.frameCount;
                callback?.Invoke();
                return;
            }
        }
    }

    /// <summary>
    /// The search walks from the hit object up through its parents. A null target matches nothing
    /// and returns false.
    /// </summary>
    private bool TryHandleExitButton(Vector2 screenPosition)
    {
        GameObject target = FindPointerTarget(screenPosition);
        for (Transform current = target != null ? target.transform : null;
             current != null; current = current.parent)
        {
            if (current.name.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lastPointerFrame = Time.frameCount;
                ExitGame();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Works only while a payout awaits Take and the button is active with an enabled 3D Collider.
    /// A 2D collider on the button is not used.
    /// </summary>
    private bool TryHandleTakeButton(Vector2 screenPosition)
    {
        if (!awaitingTake || takeButton == null || !takeButton.activeInHierarchy)
        {
            return false;
        }
        Camera camera = pointerCamera != null ? pointerCamera : Camera.main;
        Collider collider = takeButton.GetComponent<Collider>();
        if (camera == null || collider == null || !collider.enabled)
        {
            return false;
        }
        Bounds bounds = collider.bounds;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;
        // All eight corners of the collider's world bounds are projected to screen, and their
        // extent forms the clickable rectangle.
        for (int xi = 0; xi < 2; xi++)
        {
            for (int yi = 0; yi < 2; yi++)
            {
                for (int zi = 0; zi < 2; zi++)
                {
                    Vector3 point = new Vector3(
                        xi == 0 ? min.x : max.x,
                        yi == 0 ? min.y : max.y,
                        zi == 0 ? min.z : max.z);
                    Vector3 screen = camera.WorldToScreenPoint(point);
                    // A negative screen z means the corner is behind the camera, so it is left out
                    // of the rectangle.
                    if (screen.z < 0f)
                    {
                        continue;
                    }
                    minX = Mathf.Min(minX, screen.x);
                    minY = Mathf.Min(minY, screen.y);
                    maxX = Mathf.Max(maxX, screen.x);
                    maxY = Mathf.Max(maxY, screen.y);
                }
            }
        }
        // If every corner was behind the camera, minX is still infinite and the press is not
        // taken.
        if (float.IsInfinity(minX) || !new Rect(minX, minY,
            maxX - minX, maxY - minY).Contains(screenPosition))
        {
            return false;
        }
        lastPointerFrame = Time.frameCount;
        TakeWinnings();
        return true;
    }

    /// <summary>
    /// The first repeat comes 0.55 s after the press. UpdateHeldBet shortens the delay after that.
    /// </summary>
    private void BeginHeldBet(int wagerIndex)
    {
        heldBetIndex = wagerIndex;
        holdStartedAt = Time.unscaledTime;
        nextHoldRepeatAt = holdStartedAt + 0.55f;
    }

    /// <summary>
    /// Expansion waits until the pointer is released, so the table does not move under a finger
    /// that is still pressing.
    /// </summary>
    private void UpdateDeferredBettingTableExpansion()
    {
        if (!expandBettingTableAfterRelease)
        {
            return;
        }
        bool pointerStillDown = Input.touchCount > 0
            ? Input.GetTouch(0).phase != TouchPhase.Ended &&
              Input.GetTouch(0).phase != TouchPhase.Canceled
            : Input.GetMouseButton(0);
        if (pointerStillDown)
        {
            return;
        }
        expandBettingTableAfterRelease = false;
        // The expansion happens only if auto zoom is on and betting is still open with at least
        // one unconfirmed bet.
        if (autoWheelZoom && IsBettingWindowOpen() && !confirmed && bets.Count > 0)
        {
            SetBettingTableExpanded(true, false);
        }
    }

    /// <summary>
    /// The hold is cancelled by release, by betting closing, by confirmation or a pending command,
    /// or by the pointer moving to a different marker.
    /// </summary>
    private void UpdateHeldBet()
    {
        if (heldBetIndex < 0)
        {
            return;
        }

        bool pointerStillDown;
        Vector2 pointerPosition;
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            pointerStillDown = touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled;
            pointerPosition = touch.position;
        }
        else
        {
            pointerStillDown = Input.GetMouseButton(0);
            pointerPosition = Input.mousePosition;
        }

        // Cancelling sets heldBetIndex to −1, so the hold never resumes until a new press.
        if (!pointerStillDown || !IsBettingWindowOpen() || confirmed || commandPending)
        {
            heldBetIndex = -1;
            return;
        }

        // The pointer is re-tested every frame with the same hit logic as the press.
        int pointerBetIndex = ResolveBetIndex(FindPointerTarget(pointerPosition));
        if (pointerBetIndex != heldBetIndex)
        {
            heldBetIndex = -1;
            return;
        }

        float now = Time.unscaledTime;
        if (now < nextHoldRepeatAt)
        {
            return;
        }

        PlaceLocalBet(heldBetIndex);
        float heldFor = Mathf.Max(0f, now - holdStartedAt - 0.55f);
        // The delay is 0.34 · e^(−0.8·t), where t is the time held past the first repeat, with a
        // floor of 0.055 s. It is 0.34 s at t = 0, about 0.153 s at t = 1, and reaches the floor
        // near t = 2.3.
        float repeatDelay = Mathf.Max(0.055f, 0.34f * Mathf.Exp(-0.8f * heldFor));
        nextHoldRepeatAt = now + repeatDelay;
    }

    /// <summary>
    /// Hover is mouse only: it is skipped while any touch is down or the window is unfocused.
    /// </summary>
    private void UpdateHover()
    {
        // Closing betting clears an active hover once and puts the stored message back.
        if (!bindingsReady || !Application.isFocused || Input.touchCount > 0)
        {
            return;
        }
        if (!IsBettingWindowOpen())
        {
            if (hoveredBetIndex >= 0)
            {
                hoveredBetIndex = -1;
                RefreshAllBetVisuals();
                RestorePersistentMessage();
            }
            return;
        }
        int resolvedIndex = ResolveBetIndex(FindPointerTarget(Input.mousePosition));
        // The suppression lasts only while the pointer stays on the marker just clicked. Moving
        // off it re-enables hover for every index.
        if (suppressedHoverBetIndex >= 0 && resolvedIndex != suppressedHoverBetIndex)
        {
            suppressedHoverBetIndex = -1;
        }
        // Highlights and the message are refreshed only when the hovered index changes, not every
        // frame.
        int nextIndex = resolvedIndex == suppressedHoverBetIndex ? -1 : resolvedIndex;
        if (nextIndex == hoveredBetIndex)
        {
            return;
        }
        hoveredBetIndex = nextIndex;
        RefreshAllBetVisuals();
        RestorePersistentMessage();
    }

    /// <summary>
    /// Tries, in order: the geometric board test, the most centred straight cell among 2D hits, the
    /// smallest interactive collider across 2D and 3D hits, and finally EventSystem UI raycasts.
    /// </summary>
    private GameObject FindPointerTarget(Vector2 screenPosition)
    {
        Camera camera = pointerCamera != null ? pointerCamera : Camera.main;
        if (camera != null)
        {
            // Inside the 0/00 area or the number grid, the geometric test decides, so the raycasts
            // below handle only presses outside that area.
            GameObject visibleBoardTarget = FindVisibleBoardTarget(screenPosition, camera);
            if (visibleBoardTarget != null)
            {
                return visibleBoardTarget;
            }
            Ray ray = camera.ScreenPointToRay(screenPosition);
            RaycastHit2D[] hits2D = Physics2D.GetRayIntersectionAll(ray, Mathf.Infinity);
            // A straight cell is preferred when the press lands within 62% of its half-size from
            // its centre.
            GameObject centered = FindCenteredStraight(ray, hits2D);
            if (centered != null)
            {
                return centered;
            }
            // Among the remaining hits the smallest collider area wins, so a small split or corner
            // marker beats the large cell under it.
            GameObject best = null;
            float bestArea = float.MaxValue;
            foreach (RaycastHit2D hit in hits2D)
            {
                ConsiderPointerTarget(hit.collider, ref best, ref bestArea);
            }

            RaycastHit[] hits3D = Physics.RaycastAll(ray, Mathf.Infinity);
            foreach (RaycastHit hit in hits3D)
            {
                ConsiderPointerTarget(hit.collider, ref best, ref bestArea);
            }
            if (best != null)
            {
                return best;
            }
        }

        // UI raycast results are tried in the order the EventSystem returns them, and the first
        // interactive one is used.
        if (EventSystem.current != null)
        {
            PointerEventData eventData = new PointerEventData(EventSystem.current)
            {
                position = screenPosition
            };
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, results);
            foreach (RaycastResult result in results)
            {
                if (result.gameObject != null && IsInteractiveTarget(result.gameObject))
                {
                    return result.gameObject;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Maps a screen point onto the projected 12 × 3 number grid and picks six-line, corner, split
    /// or straight by distance to cell boundaries. Returns null outside the grid or when a needed
    /// cell or marker is missing.
    /// </summary>
    private GameObject FindVisibleBoardTarget(Vector2 pointer, Camera camera)
    {
        GameObject visibleZero = FindVisibleZeroTarget(pointer, camera);
        if (visibleZero != null)
        {
            return visibleZero;
        }

        var columnCenters = new List<float>(36);
        var rowCenters = new List<float>(36);
        // All 36 cells are required. If any is missing, the method returns null and pointer lookup
        // falls through to raycasts.
        for (int number = 1; number <= 36; number++)
        {
            GameObject cell = GetVisibleNumberGlow(number);
            if (cell == null)
            {
                return null;
            }
            SpriteRenderer renderer = cell.GetComponent<SpriteRenderer>();
            Vector3 center = renderer != null
                ? renderer.bounds.center : cell.transform.position;
            Vector3 screenCenter = camera.WorldToScreenPoint(center);
            columnCenters.Add(screenCenter.x);
            rowCenters.Add(screenCenter.y);
        }
        // Sorting the 36 screen x values and averaging each consecutive triple gives 12 column
        // centres. Averaging each run of 12 sorted y values gives 3 row centres.
        columnCenters.Sort();
        rowCenters.Sort();

        var columnCoordinates = new float[12];
        var rowCoordinates = new float[3];
        for (int column = 0; column < columnCoordinates.Length; column++)
        {
            columnCoordinates[column] =
                (columnCenters[column * 3] + columnCenters[column * 3 + 1] +
                 columnCenters[column * 3 + 2]) / 3f;
        }
        // Row 0 has the smallest screen y, which is the lowest on screen, and holds numbers 1, 4,
        // 7 and so on, as in RebuildVisibleNumberMap.
        for (int row = 0; row < rowCoordinates.Length; row++)
        {
            float sum = 0f;
            for (int column = 0; column < 12; column++)
            {
                sum += rowCenters[row * 12 + column];
            }
            rowCoordinates[row] = sum / 12f;
        }

        // The spans are mean gaps between neighbouring columns and rows in pixels. The tolerances
        // below are fractions of these spans.
        float columnSpan = 0f;
        for (int column = 1; column < columnCoordinates.Length; column++)
        {
            columnSpan += Mathf.Abs(columnCoordinates[column] -
                columnCoordinates[column - 1]);
        }
        columnSpan /= columnCoordinates.Length - 1;
        float rowSpan =
            (Mathf.Abs(rowCoordinates[1] - rowCoordinates[0]) +
             Mathf.Abs(rowCoordinates[2] - rowCoordinates[1])) * 0.5f;
        // Spans under 2 px mean the grid has collapsed on screen, so the test gives up.
        if (columnSpan < 2f || rowSpan < 2f)
        {
            return null;
        }

        // This finds the column boundary closest to the pointer's x, with 11 candidates between 12
        // columns.
        int separatorColumn = -1;
        float columnBoundaryError = float.MaxValue;
        for (int column = 0; column < columnCoordinates.Length - 1; column++)
        {
            float boundary =
                (columnCoordinates[column] + columnCoordinates[column + 1]) * 0.5f;
            float error = Mathf.Abs(pointer.x - boundary);
            if (error < columnBoundaryError)
            {
                columnBoundaryError = error;
                separatorColumn = column;
            }
        }
        // This finds the row boundary closest to the pointer's y, with 2 candidates.
        int separatorRow = -1;
        float rowBoundaryError = float.MaxValue;
        for (int row = 0; row < rowCoordinates.Length - 1; row++)
        {
            float boundary = (rowCoordinates[row] + rowCoordinates[row + 1]) * 0.5f;
            float error = Mathf.Abs(pointer.y - boundary);
            if (error < rowBoundaryError)
            {
                rowBoundaryError = error;
                separatorRow = row;
            }
        }

        // A six-line is checked before a corner because both sit on a column boundary.
        float topRowY = rowCoordinates[0] - rowSpan * 0.5f;
        // The edge sits half a row span below row 0. A press within 20% of a column span of a
        // column boundary and within 20% of a row span of that edge picks a six-line. For example,
        // separatorColumn 2 gives "sixline:7-8-9-10-11-12".
        if (separatorColumn >= 0 && columnBoundaryError <= columnSpan * 0.2f &&
            Mathf.Abs(pointer.y - topRowY) <= rowSpan * 0.2f)
        {
            int firstNumber = separatorColumn * 3 + 1;
            string sixLineTarget = string.Format(CultureInfo.InvariantCulture,
                "sixline:{0}-{1}-{2}-{3}-{4}-{5}",
                firstNumber, firstNumber + 1, firstNumber + 2,
                firstNumber + 3, firstNumber + 4, firstNumber + 5);
            if (wagerIndexByTarget.TryGetValue(sixLineTarget, out int sixLineIndex) &&
                markers.TryGetValue(sixLineIndex, out GameObject sixLineMarker))
            {
                return sixLineMarker;
            }
        }

        // A press within 20% of both spans of a grid intersection picks the corner around it. For
        // example, column 0 and row 0 give numbers 1, 2, 4 and 5, sorted into "corner:1-2-4-5".
        if (separatorColumn >= 0 && separatorRow >= 0 &&
            columnBoundaryError <= columnSpan * 0.2f &&
            rowBoundaryError <= rowSpan * 0.2f)
        {
            int left = separatorColumn;
            int bottom = separatorRow;
            int[] cornerNumbers =
            {
                left * 3 + bottom + 1, left * 3 + bottom + 2,
                (left + 1) * 3 + bottom + 1, (left + 1) * 3 + bottom + 2
            };
            Array.Sort(cornerNumbers);
            string cornerTarget = "corner:" + string.Join("-", cornerNumbers);
            if (wagerIndexByTarget.TryGetValue(cornerTarget, out int cornerIndex) &&
                markers.TryGetValue(cornerIndex, out GameObject cornerMarker))
            {
                return cornerMarker;
            }
        }

        // Beyond half a span from the nearest cell's centre, the pointer is outside the grid and
        // nothing is picked.
        int nearestColumn = NearestIndex(columnCoordinates, pointer.x);
        int nearestRow = NearestIndex(rowCoordinates, pointer.y);
        float deltaX = pointer.x - columnCoordinates[nearestColumn];
        float deltaY = pointer.y - rowCoordinates[nearestRow];
        // This boundary test keeps presses just past the outer cells from snapping onto them.
        if (Mathf.Abs(deltaX) > columnSpan * 0.5f || Mathf.Abs(deltaY) > rowSpan * 0.5f)
        {
            return null;
        }

        // A press 35% or more of a span from the cell centre leans toward that neighbour. With a
        // 60 px column span, a deltaX of 25 px exceeds 21 px and makes the wager a split or
        // corner.
        bool pickVertical = Mathf.Abs(deltaX) >= columnSpan * 0.35f;
        bool pickHorizontal = Mathf.Abs(deltaY) >= rowSpan * 0.35f;
        int neighbourColumn = nearestColumn + (deltaX < 0f ? -1 : 1);
        int neighbourRow = nearestRow + (deltaY < 0f ? -1 : 1);
        // On the outer columns and rows there is no neighbour, so the press stays on the cell
        // itself.
        if (neighbourColumn < 0 || neighbourColumn >= 12)
        {
            pickVertical = false;
        }
        if (neighbourRow < 0 || neighbourRow >= 3)
        {
            pickHorizontal = false;
        }

        // The cell's number is column·3 + row + 1. For example, column 1, row 1 is 5, and leaning
        // right gives neighbour 8 and "split:5-8".
        int singleNumber = nearestColumn * 3 + nearestRow + 1;
        string target;
        if (pickVertical && pickHorizontal)
        {
            int[] cornerNumbers =
            {
                singleNumber,
                neighbourColumn * 3 + nearestRow + 1,
                nearestColumn * 3 + neighbourRow + 1,
                neighbourColumn * 3 + neighbourRow + 1
            };
            Array.Sort(cornerNumbers);
            target = "corner:" + string.Join("-", cornerNumbers);
        }
        else if (pickVertical || pickHorizontal)
        {
            // Split numbers are ordered so the string matches the "split:a-b" form produced by
            // RouletteTargetForIndex.
            int otherNumber = pickVertical
                ? neighbourColumn * 3 + nearestRow + 1
                : nearestColumn * 3 + neighbourRow + 1;
            int first = Math.Min(singleNumber, otherNumber);
            int second = Math.Max(singleNumber, otherNumber);
            target = $"split:{first}-{second}";
        }
        else
        {
            target = "straight:" + singleNumber.ToString();
        }

        // A target without a bound marker returns null rather than a wrong marker.
        if (!wagerIndexByTarget.TryGetValue(target, out int wagerIndex) ||
            !markers.TryGetValue(wagerIndex, out GameObject marker))
        {
            return null;
        }
        return marker;
    }

    /// <summary>
    /// Hit-tests the 0/00 area from the two cells' projected centres and sizes. Near the line
    /// between them picks index 0 ("split:0-37"), and otherwise the nearer centre picks 1
    /// ("straight:0") or 2 ("straight:37").
    /// </summary>
    private GameObject FindVisibleZeroTarget(Vector2 pointer, Camera camera)
    {
        GameObject zeroGlow = FindInRouletteScene("BetGlowImage_0");
        GameObject doubleZeroGlow = FindInRouletteScene("BetGlowImage_37");
        if (zeroGlow == null || doubleZeroGlow == null)
        {
            return null;
        }
        SpriteRenderer zeroRenderer = zeroGlow.GetComponent<SpriteRenderer>();
        SpriteRenderer doubleZeroRenderer = doubleZeroGlow.GetComponent<SpriteRenderer>();
        if (zeroRenderer == null || doubleZeroRenderer == null)
        {
            return null;
        }
        Vector2 zeroCenter = camera.WorldToScreenPoint(zeroRenderer.bounds.center);
        Vector2 doubleZeroCenter =
            camera.WorldToScreenPoint(doubleZeroRenderer.bounds.center);
        Vector2 zeroSize = ProjectedRendererSize(zeroRenderer, camera);
        Vector2 doubleZeroSize =
            ProjectedRendererSize(doubleZeroRenderer, camera);

        // The zone extends 56% of the larger cell width from the centres' mid x, and 56% of each
        // height beyond each centre vertically.
        float maximumXError = Mathf.Max(zeroSize.x, doubleZeroSize.x) * 0.56f;
        float maximumY = Mathf.Max(
            zeroCenter.y + zeroSize.y * 0.56f,
            doubleZeroCenter.y + doubleZeroSize.y * 0.56f);
        float minimumY = Mathf.Min(
            zeroCenter.y - zeroSize.y * 0.56f,
            doubleZeroCenter.y - doubleZeroSize.y * 0.56f);
        float centerX = (zeroCenter.x + doubleZeroCenter.x) * 0.5f;
        if (Mathf.Abs(pointer.x - centerX) > maximumXError ||
            pointer.y < minimumY || pointer.y > maximumY)
        {
            return null;
        }

        float middleY = (zeroCenter.y + doubleZeroCenter.y) * 0.5f;
        // The band for the 0/00 split is at least 8 px, or 16% of the vertical distance between
        // centres. For example, centres 100 px apart give 16 px on each side of the midpoint.
        float separatorTolerance = Mathf.Max(8f,
            Mathf.Abs(zeroCenter.y - doubleZeroCenter.y) * 0.16f);
        int wagerIndex = Mathf.Abs(pointer.y - middleY) <= separatorTolerance
            ? 0
            : Vector2.SqrMagnitude(pointer - zeroCenter) <
              Vector2.SqrMagnitude(pointer - doubleZeroCenter) ? 1 : 2;
        return markers.TryGetValue(wagerIndex, out GameObject marker) ? marker : null;
    }

    /// <summary>
    /// Only the bounds' min and max corners are projected, so the result is a screen width and
    /// height without sign.
    /// </summary>
    private static Vector2 ProjectedRendererSize(SpriteRenderer renderer, Camera camera)
    {
        Bounds bounds = renderer.bounds;
        Vector3 minimum = camera.WorldToScreenPoint(bounds.min);
        Vector3 maximum = camera.WorldToScreenPoint(bounds.max);
        return new Vector2(Mathf.Abs(maximum.x - minimum.x), Mathf.Abs(maximum.y - minimum.y));
    }

    /// <summary>
    /// Ties keep the lower index. The array must not be empty.
    /// </summary>
    private static int NearestIndex(float[] values, float target)
    {
        int nearest = 0;
        float bestDelta = Mathf.Abs(values[0] - target);
        for (int i = 1; i < values.Length; i++)
        {
            float delta = Mathf.Abs(values[i] - target);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                nearest = i;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Each straight hit's collider is intersected with the ray at the collider's centre depth.
    /// Offsets are scaled by its half-size, and the smallest squared offset within 0.62 on both
    /// axes wins.
    /// </summary>
    private GameObject FindCenteredStraight(Ray ray, RaycastHit2D[] hits)
    {
        GameObject centered = null;
        float bestNormalized = float.MaxValue;
        foreach (RaycastHit2D hit in hits)
        {
            Collider2D collider = hit.collider;
            if (collider == null)
            {
                continue;
            }
            int wagerIndex = ResolveBetIndex(collider.gameObject);
            if (wagerIndex < 0 ||
                !RouletteTargetForIndex(wagerIndex).StartsWith(
                    "straight:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Bounds bounds = collider.bounds;
            if (bounds.size.x <= 0.0001f || bounds.size.y <= 0.0001f)
            {
                continue;
            }
            // A ray with no z component uses depth 0, which is the ray origin.
            float rayDepth = Mathf.Abs(ray.direction.z) > 0.0001f
                ? (bounds.center.z - ray.origin.z) / ray.direction.z
                : 0f;
            Vector3 planePoint = ray.GetPoint(rayDepth);
            // An offset of 1 is the collider's edge. For example, a point at 0.3 of half-width and
            // 0.4 of half-height scores 0.09 + 0.16 = 0.25.
            float x = Mathf.Abs(planePoint.x - bounds.center.x) / (bounds.size.x * 0.5f);
            float y = Mathf.Abs(planePoint.y - bounds.center.y) / (bounds.size.y * 0.5f);
            const float maximumNormalizedPointerError = 0.62f;
            if (x > maximumNormalizedPointerError || y > maximumNormalizedPointerError)
            {
                continue;
            }
            // A hit scoring the same as the current best does not replace it, so the earlier hit
            // in the array wins a tie.
            float normalized = x * x + y * y;
            if (normalized >= bestNormalized)
            {
                continue;
            }
            bestNormalized = normalized;
            centered = collider.gameObject;
        }
        return centered;
    }

    /// <summary>
    /// The area floor of 0.0001 keeps flat colliders comparable. This overload and the 2D one share
    /// bestArea, so 2D and 3D hits compete on the same scale.
    /// </summary>
    private void ConsiderPointerTarget(Collider collider, ref GameObject best, ref float bestArea)
    {
        if (collider == null || !IsInteractiveTarget(collider.gameObject))
        {
            return;
        }
        Bounds bounds = collider.bounds;
        float area = Mathf.Max(0.0001f, bounds.size.x * bounds.size.y);
        if (area >= bestArea)
        {
            return;
        }
        bestArea = area;
        best = collider.gameObject;
    }

    private void ConsiderPointerTarget(Collider2D collider, ref GameObject best, ref float bestArea)
    {
        if (collider == null || !IsInteractiveTarget(collider.gameObject))
        {
            return;
        }
        Bounds bounds = collider.bounds;
        float area = Mathf.Max(0.0001f, bounds.size.x * bounds.size.y);
        if (area >= bestArea)
        {
            return;
        }
        bestArea = area;
        best = collider.gameObject;
    }

    /// <summary>
    /// A target is interactive when it or an ancestor has a bound click action or is a bet marker
    /// with a valid index from 0 to 158.
    /// </summary>
    private bool IsInteractiveTarget(GameObject target)
    {
        for (Transform current = target != null ? target.transform : null;
             current != null; current = current.parent)
        {
            if (clickActions.ContainsKey(current.name))
            {
                return true;
            }
            if (current.name.StartsWith("BetTextBg_", StringComparison.OrdinalIgnoreCase) &&
                TryTrailingNumber(current.name, out int number) &&
                number >= 0 && number < 159)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The nearest ancestor named "BetTextBg_" with a trailing index from 0 to 158 gives the index.
    /// Anything else, including null, gives −1.
    /// </summary>
    private static int ResolveBetIndex(GameObject target)
    {
        for (Transform current = target != null ? target.transform : null;
             current != null; current = current.parent)
        {
            if (current.name.StartsWith("BetTextBg_", StringComparison.OrdinalIgnoreCase) &&
                TryTrailingNumber(current.name, out int number) &&
                number >= 0 && number < 159)
            {
                return number;
            }
        }
        return -1;
    }

    /// <summary>
    /// This public entry places a bet by object name, for example "BetTextBg_12", but only while
    /// bindings are not ready. After binding it only logs and returns.
    /// </summary>
    public void HandleRecoveredObject(string objectName)
    {
        // Once bindings exist, HandlePointerInput places the bets, and this path only logs the
        // call.
        if (bindingsReady)
        {
            Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
                "[RouletteDebug] LEGACY_CALLBACK_BLOCKED frame={0} object={1}",
                Time.frameCount, objectName));
            return;
        }
        if (!TryTrailingNumber(objectName, out int index) || index < 0 || index >= 159)
        {
            return;
        }
        Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
            "[RouletteDebug] LEGACY_CALLBACK_ACCEPTED frame={0} ",
            Time.frameCount) + string.Format(CultureInfo.InvariantCulture,
                "object={0} index={1} target={2}",
                objectName, index, RouletteTargetForIndex(index)));
        PlaceLocalBet(index);
    }

    /// <summary>
    /// Maps a wager index to a target string. Indices 0 to 2 are the 0/00 area, indices 3 to 146
    /// are 24 rows of six entries, then come columns, dozens and the six outside bets. Any other
    /// index gives an empty string.
    /// </summary>
    public static string RouletteTargetForIndex(int index)
    {
        if (index == 0)
        {
            return "split:0-37";
        }
        if (index == 1)
        {
            return "straight:0";
        }
        if (index == 2)
        {
            return "straight:37";
        }

        // Even rows list one column of three numbers: straight, split, straight, split, straight,
        // street. For example, index 3 is "straight:1" and index 8 is "street:1-2-3".
        if (index >= 3 && index <= 146)
        {
            int local = index - 3;
            int row = local / 6;
            int type = local % 6;
            // The row's low bit decides between a number column and the gap between columns.
            if ((row & 1) == 0)
            {
                int a = (row / 2) * 3 + 1, b = a + 1, c = a + 2;
                return type == 0 ? "straight:" + a
                    : type == 1 ? $"split:{a}-{b}"
                    : type == 2 ? "straight:" + b
                    : type == 3 ? $"split:{b}-{c}"
                    : type == 4 ? "straight:" + c
                    : $"street:{a}-{b}-{c}";
            }

            // An odd row sits between column band and band+1, with the numbers in the second
            // column 3 higher. For example, index 10 (local 7, row 1, type 1) is "corner:1-2-4-5".
            int band = row / 2;
            if (band < 11)
            {
                int first = band * 3 + 1, second = first + 3;
                return type == 0
                    ? $"split:{first}-{second}"
                    : type == 1
                    ? $"corner:{first}-{first + 1}-{second}-{second + 1}"
                    : type == 2
                    ? $"split:{first + 1}-{second + 1}"
                    : type == 3
                    ? $"corner:{first + 1}-{first + 2}-{second + 1}-{second + 2}"
                    : type == 4
                    ? $"split:{first + 2}-{second + 2}"
                    : $"sixline:{first}-{first + 1}-{first + 2}-{second}-{second + 1}-{second + 2}";
            }

            // Row 23 has band 11, which has no next column, so its six entries come from this
            // table. Index 141 is "column:1" and index 142 is "basket:0-1-2-3-37".
            string[] finalRow =
            {
                "column:1", "basket:0-1-2-3-37",
                "column:2", "trio:2-3-37",
                "column:3", "trio:0-1-2"
            };
            return finalRow[type];
        }
        // Indices 147 to 149 give "column:1" to "column:3", repeating the targets of indices 141,
        // 143 and 145.
        if (index >= 147 && index <= 149)
        {
            return "column:" + (index - 146);
        }
        if (index >= 150 && index <= 152)
        {
            return "dozen:" + (index - 149);
        }
        // Indices 153 to 158 give low, even, red, black, odd and high in that order.
        string[] outside = { "low", "even", "red", "black", "odd", "high" };
        return index >= 153 && index <= 158 ? outside[index - 153] : string.Empty;
    }

    /// <summary>
    /// Expands a target string into the numbers it covers. Null, blank or unknown types give an
    /// empty array.
    /// </summary>
    public static int[] RouletteNumbersForTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return Array.Empty<int>();
        }
        // The text before the first colon is the type, trimmed and lower-cased. The rest up to any
        // second colon is the value.
        string[] parts = target.Split(':');
        string type = parts[0].Trim().ToLowerInvariant();
        string value = parts.Length > 1 ? parts[1] : string.Empty;
        // Inside-bet values are dash-separated numbers from 0 to 37, kept in order without
        // duplicates, so "straight:37" gives [37].
        if (type == "straight" || type == "split" || type == "street" ||
            type == "corner" || type == "sixline" || type == "trio" ||
            type == "basket")
        {
            var numbers = new List<int>();
            foreach (string part in value.Split('-'))
            {
                if (int.TryParse(part, out int number) && number >= 0 &&
                    number <= 37 && !numbers.Contains(number))
                {
                    numbers.Add(number);
                }
            }
            return numbers.ToArray();
        }

        var coveredNumbers = new List<int>();
        // A dozen runs from (d−1)·12+1 for twelve numbers, capped at 36. For example, "dozen:2"
        // gives 13 to 24.
        if (type == "dozen" && int.TryParse(value, out int dozen))
        {
            int first = (dozen - 1) * 12 + 1;
            for (int n = first; n < first + 12 && n <= 36; n++)
            {
                coveredNumbers.Add(n);
            }
        }
        else if (type == "column" && int.TryParse(value, out int column))
        {
            // A column steps by 3 from its own number. For example, "column:2" gives 2, 5, … 35.
            for (int n = column; n <= 36; n += 3)
            {
                coveredNumbers.Add(n);
            }
        }
        else
        {
            // Outside bets only consider 1 to 36, so 0 and 37 are never covered. Any other type
            // matches nothing.
            for (int n = 1; n <= 36; n++)
            {
                bool include = type == "low" ? n <= 18
                    : type == "high" ? n >= 19
                    : type == "even" ? n % 2 == 0
                    : type == "odd" ? n % 2 != 0
                    : type == "red" ? IsRedNumber(n)
                    : type == "black" && !IsRedNumber(n);
                if (include)
                {
                    coveredNumbers.Add(n);
                }
            }
        }
        return coveredNumbers.ToArray();
    }

    /// <summary>
    /// These are the 18 red numbers. Every other number from 1 to 36 counts as black, and 0 and 37
    /// are handled separately by the callers.
    /// </summary>
    private static bool IsRedNumber(int number)
    {
        return number == 1 || number == 3 || number == 5 || number == 7 ||
               number == 9 || number == 12 || number == 14 || number == 16 ||
               number == 18 || number == 19 || number == 21 || number == 23 ||
               number == 25 || number == 27 || number == 30 || number == 32 ||
               number == 34 || number == 36;
    }

    /// <summary>
    /// 37 is the double-zero pocket and displays as "00".
    /// </summary>
    private static string DisplayNumber(int number)
    {
        return number == 37 ? "00" : number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Amounts at or below one millionth show as a plain "0" instead of "0.00".
    /// </summary>
    private static string FormatWinnerAmount(double amount)
    {
        return amount <= 0.000001d
            ? "0"
            : amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any chip value is accepted. The click sound plays only for user presses that change the
    /// chip.
    /// </summary>
    private void SelectChip(int value, bool userInitiated = false)
    {
        bool changed = selectedChip != value;
        selectedChip = value;
        selectedChipObject = FindInRouletteScene("Coin_" + value.ToString());
        if (userInitiated && changed)
        {
            RecoveredGameAudio.Play(GameAudioCue.ButtonClick, 1f);
        }
        if (coinGlow != null && selectedChipObject != null)
        {
            coinGlow.gameObject.SetActive(true);
            AlignSelectedChipGlow();
        }
        RestorePhaseMessage();
    }

    /// <summary>
    /// The glow is first moved to the chip's position and then shifted by the gap between the two
    /// sprites' bounds centres, so it stays centred even when their pivots differ.
    /// </summary>
    private void AlignSelectedChipGlow()
    {
        if (coinGlow == null || selectedChipObject == null ||
            !selectedChipObject.activeInHierarchy)
        {
            return;
        }
        coinGlow.position = selectedChipObject.transform.position;
        SpriteRenderer selectedRenderer = selectedChipObject.GetComponent<SpriteRenderer>();
        SpriteRenderer glowRenderer = coinGlow.GetComponent<SpriteRenderer>();
        if (selectedRenderer != null && glowRenderer != null)
        {
            // This correction uses rendered bounds, so it follows any scale or sprite offset on
            // the chip.
            coinGlow.position += selectedRenderer.bounds.center - glowRenderer.bounds.center;
        }
    }

    /// <summary>
    /// Adds the selected chip to one wager index after several guards: no payout collecting or
    /// pending Take, betting open, nothing confirmed or pending, the per-position cap, a ready
    /// BalanceService, and a successful reservation of the new round total.
    /// </summary>
    private void PlaceLocalBet(int index)
    {
        if (payoutTransferRoutine != null)
        {
            SetMessage("Collecting win amount");
            return;
        }
        if (awaitingTake)
        {
            SetMessage("Please collect pending win amount");
            return;
        }
        // Every closed-window case, including a confirmed or pending bet, shows the same "Bet Time
        // Over" text.
        if (!IsBettingWindowOpen() || confirmed || commandPending)
        {
            SetMessage("Bet Time Over");
            return;
        }

        // For example, 4900 already on the position plus a 500 chip makes 5400, which is over
        // 5000, so the press is rejected.
        double markerTotal = (bets.TryGetValue(index, out double existing) ? existing : 0d) + selectedChip;
        if (markerTotal > MaximumBetPerMarker)
        {
            SetMessage("Position maximum is 5000");
            return;
        }

        // When BalanceService is missing or not ready, the press is ignored without a message.
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            return;
        }
        // The reservation covers the whole round, not the increment. For example, a total of 120
        // with 20 on this position and a 10 chip reserves 120 − 20 + 30 = 130.
        double proposedTotal = TotalBet -
            existing +
            markerTotal;
        if (!BalanceService.Instance.TryReserve(GameId, "round", proposedTotal, out string reason))
        {
            SetMessage(string.IsNullOrWhiteSpace(reason)
                ? "Bet amount exceeds available balance."
                : reason);
            return;
        }

        // A successful bet ends any result blink and the "Prev Bet" offer, since the table now has
        // fresh stakes.
        StopResultBlink();
        previousBetReady = false;
        SetText("BetOkBtnTxt", "Bet Ok");
        bets[index] = markerTotal;
        // The new bet flashes for 0.18 s, and hover is suppressed on it so the flash is not mixed
        // with a hover glow.
        clickedBetFlashIndex = index;
        suppressedHoverBetIndex = index;
        hoveredBetIndex = -1;
        clickedBetFlashUntil = Time.unscaledTime + 0.18f;
        RestorePhaseMessage();
        // With auto zoom on, the table expands after the pointer is released, which
        // UpdateDeferredBettingTableExpansion handles.
        expandBettingTableAfterRelease = autoWheelZoom;
        lastBetIndex = index;
        RefreshAllBetVisuals();
        // The block below only builds a diagnostic log line describing the stored bet and where
        // its marker and label render.
        string placedTarget = RouletteTargetForIndex(index);
        string expectedNumbers = string.Join(",", RouletteNumbersForTarget(placedTarget));
        string visualState = "missing";
        if (markers.TryGetValue(index, out GameObject placedMarker) &&
            placedMarker != null)
        {
            SpriteRenderer visual = detachedMarkerVisuals.TryGetValue(index, out SpriteRenderer detached)
                ? detached : placedMarker.GetComponent<SpriteRenderer>();
            Vector3 visualCenter = visual != null
                ? visual.bounds.center : placedMarker.transform.position;
            visualState = string.Format(CultureInfo.InvariantCulture,
                "name={0} transform={1} ", placedMarker.name, placedMarker.transform.position)
                + string.Format(CultureInfo.InvariantCulture,
                    "renderedCenter={0}", visualCenter);
            if (markerLabels.TryGetValue(index, out GameObject labelObject) && labelObject != null)
            {
                visualState += string.Format(CultureInfo.InvariantCulture,
                    " label={0} labelTransform={1}",
                    labelObject.name, labelObject.transform.position);
            }
        }
        Debug.Log(string.Format(CultureInfo.InvariantCulture,
            "[RouletteDebug] BET_STORED frame={0} index={1} target={2} ",
            Time.frameCount, index, placedTarget)
            + "numbers=[" + expectedNumbers + "] amount="
            + markerTotal.ToString("0.##", CultureInfo.InvariantCulture) + " "
            + string.Format(CultureInfo.InvariantCulture,
                "marker=({0}) betsCount={1}", visualState, bets.Count));
        // The total label and balance preview are updated after the reservation has already
        // succeeded.
        SetText("TotalBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        RecoveredGameAudio.Play(GameAudioCue.BetPlaced, 1f);
    }

    /// <summary>
    /// Removes the whole amount at the last bet position, not just one chip. Only one step can be
    /// undone, because the index is then reset.
    /// </summary>
    private void CancelSpecific()
    {
        if (confirmed || commandPending || lastBetIndex < 0)
        {
            return;
        }
        // The reservation is shrunk to the remaining total afterwards, and the result of
        // TryReserve is ignored.
        bets.Remove(lastBetIndex);
        RefreshAllBetVisuals();
        lastBetIndex = -1;
        if (BalanceService.Instance != null)
        {
            // The discard `out _` means any refusal reason is not shown.
            BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out _);
        }
        SetText("TotalBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
    }

    /// <summary>
    /// Turning zoom off cancels any zoom, pending expansion or expansion now. Turning it on during
    /// an active spin zooms in at once.
    /// </summary>
    private void ToggleAutoWheelZoom()
    {
        autoWheelZoom = !autoWheelZoom;
        UpdateWheelZoomLabel();
        if (!autoWheelZoom)
        {
            SetWheelPresentationZoomed(false);
            expandBettingTableAfterRelease = false;
            SetBettingTableExpanded(false);
            return;
        }
        if (phase == "spinning" && spinActive)
        {
            SetWheelPresentationZoomed(true);
        }
    }

    private void UpdateWheelZoomLabel()
    {
        GameObject label = FindInRouletteScene("BtnNameTxt");
        if (label != null)
        {
            SetTextObject(label, "Wheel Zoom: " + (autoWheelZoom ? "ON" : "OFF"));
        }
    }

    /// <summary>
    /// Nothing happens when the state does not change, so repeated calls do not restart the camera
    /// clip.
    /// </summary>
    private void SetWheelPresentationZoomed(bool zoomed)
    {
        if (wheelPresentationZoomed == zoomed)
        {
            return;
        }
        wheelPresentationZoomed = zoomed;
        if (rouletteCameraZoomAnimation != null)
        {
            rouletteCameraZoomAnimation.Stop();
            rouletteCameraZoomAnimation.Play(zoomed
                ? "CameraZoomIn" : "CameraZoomOut");
        }
        if (wheelFocusOverlay != null)
        {
            wheelFocusOverlay.SetActive(zoomed);
        }
    }

    /// <summary>
    /// Passing immediate = true skips the animation and applies the state even when it matches,
    /// which OnDisable and OnDestroy use to force the collapsed layout.
    /// </summary>
    private void SetBettingTableExpanded(bool expanded, bool immediate = false)
    {
        if (!immediate && bettingTableExpanded == expanded)
        {
            return;
        }
        bettingTableExpanded = expanded;
        if (!immediate && betButtonChartAnimation != null)
        {
            betButtonChartAnimation.Stop();
            betButtonChartAnimation.Play(expanded ? "BetButtonsZoomIn" : "BetButtonsZoomOut");
        }
        if (rouletteWheelCamera != null)
        {
            // The wheel camera is off while the table is expanded, and the Take button is hidden
            // with it.
            rouletteWheelCamera.enabled = !expanded;
        }
        if (takeButton != null)
        {
            takeButton.SetActive(!expanded);
        }
    }

    /// <summary>
    /// The "BetScreenBg" object becomes a 36% black dimmer laid exactly over "RouleteBg" at sorting
    /// order 30000. SetWheelPresentationZoomed shows it during zoom.
    /// </summary>
    private void ConfigureWheelFocusOverlay()
    {
        wheelFocusOverlay = FindInRouletteScene("BetScreenBg");
        GameObject rouletteBackground = FindInRouletteScene("RouleteBg");
        if (wheelFocusOverlay == null || rouletteBackground == null)
        {
            return;
        }
        SpriteRenderer backgroundRenderer = rouletteBackground.GetComponent<SpriteRenderer>();
        wheelFocusOverlayRenderer = wheelFocusOverlay.GetComponent<SpriteRenderer>();
        if (backgroundRenderer == null || wheelFocusOverlayRenderer == null)
        {
            return;
        }
        Transform overlayTransform = wheelFocusOverlay.transform;
        Transform backgroundTransform = rouletteBackground.transform;
        // It is reparented next to the background keeping world position, then given the
        // background's exact position, rotation and scale.
        overlayTransform.SetParent(backgroundTransform.parent, true);
        overlayTransform.position = backgroundTransform.position;
        overlayTransform.rotation = backgroundTransform.rotation;
        overlayTransform.localScale = backgroundTransform.localScale;
        wheelFocusOverlayRenderer.sprite = backgroundRenderer.sprite;
        wheelFocusOverlayRenderer.sortingLayerID = backgroundRenderer.sortingLayerID;
        // Order 30000 within the background's sorting layer puts the dimmer above other sprites in
        // that layer.
        wheelFocusOverlayRenderer.sortingOrder = 30000;
        wheelFocusOverlayRenderer.color = new Color(0f, 0f, 0f, 0.36f);
        wheelFocusOverlay.SetActive(false);
    }

    /// <summary>
    /// Only allowed before confirmation. The whole table and its round reservation are released
    /// together.
    /// </summary>
    private void ClearBets()
    {
        if (confirmed || commandPending)
        {
            return;
        }
        bets.Clear();
        if (BalanceService.Instance != null)
        {
            BalanceService.Instance.ReleaseReservation(GameId, "round");
        }
        RefreshAllBetVisuals();
        lastBetIndex = -1;
        SetText("TotalBetValue", "0");
        SetMessage("Bets cleared");
    }

    /// <summary>
    /// Sends the current table as a place-bet command. If the table is empty while "Prev Bet" is
    /// offered, it restores previousBets instead and a second press sends them.
    /// </summary>
    private void ConfirmBets()
    {
        if (session == null || !session.IsGameRegistered)
        {
            SetMessage("Connecting to Roulette...");
            return;
        }
        if (payoutTransferRoutine != null)
        {
            SetMessage("Collecting win amount");
            return;
        }
        if (awaitingTake)
        {
            SetMessage("Please collect pending win amount");
            return;
        }
        // This branch is reached even after betting has closed, and RestorePreviousBets then
        // reports that the previous bet is unavailable.
        if (TotalBet <= 0d && previousBetReady)
        {
            RestorePreviousBets();
            return;
        }
        if (!IsBettingWindowOpen() || confirmed || commandPending ||
            TotalBet < MinimumTotalBet)
        {
            return;
        }

        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            return;
        }
        // The full total is reserved again just before sending, so a balance change since the last
        // press is caught here.
        if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out string reason))
        {
            SetMessage(string.IsNullOrWhiteSpace(reason)
                ? "Bet amount exceeds available balance."
                : reason);
            return;
        }
        // The payload is a JSON array of {target, amount} objects. Indices with an empty target
        // are left out, and an empty result is refused.
        var jsonBets = new JArray();
        foreach (KeyValuePair<int, double> entry in bets)
        {
            string target = RouletteTargetForIndex(entry.Key);
            if (string.IsNullOrEmpty(target))
            {
                continue;
            }
            jsonBets.Add(new JObject { ["target"] = target, ["amount"] = entry.Value });
        }
        if (jsonBets.Count == 0)
        {
            SetMessage("Select a valid bet");
            return;
        }

        // The pending flag is set before sending. The ack or the result event clears it, and a new
        // round snapshot also resets it.
        commandPending = true;
        // The table is copied to previousBets before the server answers, so "Prev Bet" offers what
        // was sent.
        previousBets.Clear();
        foreach (KeyValuePair<int, double> entry in bets)
        {
            previousBets[entry.Key] = entry.Value;
        }
        SetBettingTableExpanded(false);
        // The "N" format gives 32 hex digits without hyphens. Replies carrying a different
        // non-empty id are ignored.
        pendingRequestId = Guid.NewGuid().ToString("N");
        SetMessage("Confirming bet...");
        session.SendGameCommand("place-bet", new JObject { ["bets"] = jsonBets },
            pendingRequestId);
    }

    /// <summary>
    /// Sends a take command only when a payout awaits Take and nothing is pending or being
    /// animated.
    /// </summary>
    private void TakeWinnings()
    {
        if (payoutTransferRoutine != null || commandPending)
        {
            return;
        }
        // A payout of zero or less is treated as nothing to take.
        if (!awaitingTake || confirmedPayout <= 0d)
        {
            SetMessage("Nothing to take");
            return;
        }

        RecoveredGameAudio.Play(GameAudioCue.Take, 1f);
        commandPending = true;
        pendingRequestId = Guid.NewGuid().ToString("N");
        session.SendGameCommand("take", new JObject(), pendingRequestId);
    }

    /// <summary>
    /// Counts the payout from the win field into the shown balance in ticks planned by
    /// PayoutTransferPlan, then re-enables betting and offers the previous bet.
    /// </summary>
    private IEnumerator AnimatePayoutTransfer()
    {
        double payout = Math.Max(0d, confirmedPayout);
        double authoritativeBalance = Math.Max(0d, confirmedBalanceAfter);
        // For example, a post-payout balance of 1250 with a payout of 250 starts the count at
        // 1000.00 and ends it at 1250.00.
        double visualStartBalance = Math.Max(0d, authoritativeBalance - payout);
        float transferStartedAt = Time.realtimeSinceStartup;
        int tickCount = PayoutTransferPlan.TickCount(payout);
        SetText("WinValue", FormatWinnerAmount(payout));
        SetText("ScoreText", visualStartBalance.ToString(
            "0.00", CultureInfo.InvariantCulture));
        yield return new WaitForSecondsRealtime(0.08f);
        for (int tick = 1; tick <= tickCount; tick++)
        {
            // The loop stops when HasTimeRemaining returns false. The lines after it always write
            // the authoritative balance and a zero win.
            if (!PayoutTransferPlan.HasTimeRemaining(transferStartedAt))
            {
                break;
            }
            float progress = tick / (float)tickCount;
            double transferred = PayoutTransferPlan.TransferredAmount(payout, tick, tickCount);
            SetText("WinValue", FormatWinnerAmount(Math.Max(0d, payout - transferred)));
            SetText("ScoreText", (visualStartBalance + transferred).ToString(
                "0.00", CultureInfo.InvariantCulture));
            yield return new WaitForSecondsRealtime(
                PayoutTransferPlan.RemainingDelay(
                    transferStartedAt,
                    PayoutTransferPlan.CascadeDelaySeconds(progress)));
        }
        // The confirmed state and payout are cleared only here, after the count finishes.
        SetText("ScoreText", authoritativeBalance.ToString(
            "0.00", CultureInfo.InvariantCulture));
        SetText("WinValue", "0");
        // "Prev Bet" is offered only when there is a previous table to restore.
        previousBetReady = previousBets.Count > 0;
        confirmed = false;
        confirmedPayout = 0d;
        SetText("BetOkBtnTxt", previousBetReady && IsBettingWindowOpen()
            ? "Prev Bet" : "Bet Ok");
        SetMessage("You can either make Bet or Press BETOK Button.");
        // Clearing the routine reference comes last. IsBettingWindowOpen and PlaceLocalBet stay
        // closed until this point.
        payoutTransferRoutine = null;
    }

    /// <summary>
    /// Copies previousBets back onto the table without reserving. ConfirmBets reserves the full
    /// total before it sends.
    /// </summary>
    private void RestorePreviousBets()
    {
        if (!previousBetReady || previousBets.Count == 0 || !IsBettingWindowOpen())
        {
            SetMessage("Previous bet unavailable");
            return;
        }
        // Existing table entries are replaced, not merged, so the restored table matches the
        // previous one exactly.
        bets.Clear();
        foreach (KeyValuePair<int, double> entry in previousBets)
        {
            bets[entry.Key] = entry.Value;
        }
        previousBetReady = false;
        SetText("BetOkBtnTxt", "Bet Ok");
        lastBetIndex = -1;
        SetBettingTableExpanded(autoWheelZoom, false);
        RefreshAllBetVisuals();
        SetText("TotalBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        SetMessage("Previous bet restored");
    }

    /// <summary>
    /// Runs every frame. It pulses the Take sprite while a payout waits and pulses the BetOk sprite
    /// while BetOk has something to do, and it also rewrites the BetOk label.
    /// </summary>
    private void UpdateSettlementButtons()
    {
        // The pulse has a period of 2π/8, about 0.79 s. Values above 0.42 show the glow sprite,
        // which is roughly 55% of each period.
        float glowPulse =
            0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
        if (takeButtonGlowRenderer != null)
        {
            takeButtonGlowRenderer.enabled = awaitingTake;
            if (awaitingTake)
            {
                // When no glow sprite exists, the normal sprite is used, and the reverse, so the
                // Take renderer always has some sprite.
                takeButtonGlowRenderer.sprite = glowPulse > 0.42f &&
                    takeGlowSprite != null ? takeGlowSprite : takeNormalSprite ?? takeGlowSprite;
            }
        }
        bool bettingOpen = IsBettingWindowOpen();
        bool canUsePreviousBet = previousBetReady && bettingOpen && TotalBet <= 0d;
        bool canConfirmCurrentBet = bettingOpen && !confirmed &&
            !commandPending && TotalBet >= MinimumTotalBet;
        bool betOkEnabled = canUsePreviousBet || canConfirmCurrentBet;
        // The label is set every frame, so this overrides any label text set elsewhere.
        SetText("BetOkBtnTxt", canUsePreviousBet ? "Prev Bet" : "Bet Ok");
        if (betOkButtonRenderer != null && betOkNormalSprite != null)
        {
            betOkButtonRenderer.sprite = betOkEnabled && glowPulse > 0.42f &&
                betOkGlowSprite != null ? betOkGlowSprite : betOkNormalSprite;
        }
        // The separate glow object is kept hidden every frame, even if something else activates
        // it.
        if (betOkGlow != null && betOkGlow.activeSelf)
        {
            betOkGlow.SetActive(false);
        }
    }

    /// <summary>
    /// Moves the glow by the gap between the two renderers' bounds centres, so it is centred on the
    /// button whatever the pivots are.
    /// </summary>
    private void AlignBetOkGlow()
    {
        if (betOkGlowRenderer == null || betOkButtonRenderer == null ||
            betOkGlowRenderer.sprite == null)
        {
            return;
        }
        betOkGlowRenderer.transform.position +=
            betOkButtonRenderer.bounds.center - betOkGlowRenderer.bounds.center;
    }

    /// <summary>
    /// Applies one state snapshot. It unwraps the payload, drops stale snapshots, resets per-round
    /// fields on a new round id, reads deadlines and the player's own bet and pending win, then
    /// applies a phase or result change and the history.
    /// </summary>
    private void OnGameState(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (!IsRoulettePacket(root))
        {
            return;
        }
        // This is set before the staleness check, so even a dropped snapshot ends
        // RegisterWhenReady's state wait.
        stateReceived = true;
        JObject data = Payload(root);
        // A nested "state" object, when present, replaces the payload.
        if (data["state"] is JObject nestedState)
        {
            data = nestedState;
        }
        long local = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A missing server time falls back to local time, which makes the clock offset zero.
        long serverNow = ReadLong(data["serverTimeMs"], local);
        if (!snapshotGuard.ShouldAccept(serverNow))
        {
            return;
        }
        // The offset is recomputed on every accepted snapshot and used by every deadline check
        // that follows.
        serverClockOffset = serverNow - local;

        string nextRound = data.Value<string>("roundId") ?? string.Empty;
        string nextPhase = NormalizePhase(data.Value<string>("phase") ?? phase);
        // A non-empty, different round id clears auto-confirm, outcome audio, reservation,
        // confirmation, pending command and result flags. A pending Take keeps its payout and
        // visuals.
        if (!string.IsNullOrEmpty(nextRound) && nextRound != roundId)
        {
            previousRoundId = roundId;
            autoConfirmedRoundId = string.Empty;
            if (resultOutcomeAudioRoutine != null)
            {
                StopCoroutine(resultOutcomeAudioRoutine);
                resultOutcomeAudioRoutine = null;
            }
            resultOutcomeAudioRoundId = nextRound;
            resultOutcomeAudioPlayed = false;
            roundId = nextRound;
            // A stake the ended round never confirmed is no longer held from the balance.
            BalanceService.Instance?.ReleaseReservation(GameId, "round");
            confirmed = false;
            RefreshBalancePreview();
            commandPending = false;
            pendingRequestId = string.Empty;
            // While a win awaits Take, its payout and the table showing it are kept across the
            // round change.
            if (!awaitingTake)
            {
                confirmedPayout = 0d;
            }
            // The post-payout balance is reset to the cached balance until the snapshot or a
            // settlement supplies one.
            confirmedBalanceAfter = balance;
            presentedResultRoundId = string.Empty;
            betTimeOverDisplayed = false;
            if (!awaitingTake)
            {
                ClearConfirmedVisuals();
            }
        }
        // Missing phase timestamps default to local time, which makes phaseEnded true in Update
        // and so triggers recovery requests.
        phaseStartedAt = ReadLong(data["phaseStartedAtMs"], local);
        phaseDeadline = ReadLong(data["phaseDeadlineMs"], local);
        // A missing or zero round clock falls back to the phase deadline, so the display and
        // auto-confirm use that deadline.
        roundClockDeadline = ReadLong(data["roundClockDeadlineMs"], 0L);
        if (roundClockDeadline <= 0L)
        {
            roundClockDeadline = phaseDeadline;
        }
        // A "bet" object means the server holds this player's stake for the round, so the table is
        // shown as confirmed and refilled from its details.
        if (data["bet"] is JObject ownBet)
        {
            confirmed = true;
            commandPending = false;
            RestoreConfirmedBetVisuals(ownBet);
            confirmedPayout = ReadDouble(ownBet["payout"], 0d);
            confirmedBalanceAfter = ReadDouble(ownBet["balance"], balance);
        }
        // A pending win above zero restores the settled table from its metadata and switches to
        // awaiting Take, even across rounds.
        if (data["pendingWin"] is JObject pending)
        {
            double pendingPayout = ReadDouble(pending["payout"], 0d);
            if (pendingPayout > 0d)
            {
                JObject settlement = PendingSettlementMetadata(pending);
                RestorePendingBetVisuals(settlement);
                awaitingTake = true;
                confirmedPayout = pendingPayout;
                confirmedBalanceAfter = ReadDouble(pending["balance"], confirmedBalanceAfter);
                SetText("WinValue", FormatWinnerAmount(pendingPayout));
                SetMessage("Congratulations!!! You Win. Press Take.");
            }
        }

        // An explicit JSON null and a missing field both become −1, which means no winner yet.
        int nextWinning = data["winningNumber"]?.Type == JTokenType.Null
            ? -1 : data.Value<int?>("winningNumber") ?? -1;
        // ApplyPhase runs only when the phase or winner changes. Repeated result snapshots call
        // PresentResult, which deduplicates by round.
        if (nextPhase != phase || nextWinning != winningNumber)
        {
            phase = nextPhase;
            winningNumber = nextWinning;
            ApplyPhase();
        }
        else if (phase == "result")
        {
            // A repeated result snapshot with a new payout still gets a second audio check through
            // PresentResult.
            PresentResult();
        }
        else if (data["bet"] is JObject && phase == "betting")
        {
            SetMessage("Your Bet Has Been Accepted.");
        }

        // History is refreshed on any accepted snapshot that carries it, whatever the phase.
        if (data["history"] is JArray history)
        {
            RefreshHistory(history);
        }
    }

    /// <summary>
    /// Uses the pending win's own "metadata" object first, and otherwise the metadata of the last
    /// settlement that has one. Returns null when neither exists.
    /// </summary>
    private static JObject PendingSettlementMetadata(JObject pending)
    {
        if (pending?["metadata"] is JObject direct)
        {
            return direct;
        }
        // The loop counts down, so the newest settlement with metadata wins.
        JArray settlements = pending?["settlements"] as JArray;
        for (int i = (settlements?.Count ?? 0) - 1; i >= 0; i--)
        {
            if (settlements[i]?["metadata"] is JObject metadata)
            {
                return metadata;
            }
        }
        return null;
    }

    /// <summary>
    /// Only a non-empty "bets" array is used. It is wrapped in the shape RestoreConfirmedBetVisuals
    /// reads, and the table is marked confirmed.
    /// </summary>
    private void RestorePendingBetVisuals(JObject metadata)
    {
        if (!(metadata?["bets"] is JArray detailedBets) || detailedBets.Count == 0)
        {
            return;
        }
        RestoreConfirmedBetVisuals(new JObject { ["bets"] = detailedBets });
        confirmed = true;
    }

    /// <summary>
    /// Replaces both bets and previousBets with the server's detailed stakes, but only if at least
    /// one entry has a positive amount and a known target. Otherwise the local table is left as it
    /// is.
    /// </summary>
    private void RestoreConfirmedBetVisuals(JObject ownBet)
    {
        if (!(ownBet?["bets"] is JArray detailedBets) || detailedBets.Count == 0)
        {
            return;
        }
        // This first pass prevents an all-unknown or all-zero list from wiping the local table.
        bool authoritativeBet = false;
        foreach (JToken detailToken in detailedBets)
        {
            JObject candidateDetail = detailToken as JObject;
            string candidateTarget = candidateDetail?.Value<string>("target") ??
                candidateDetail?.Value<string>("key") ?? string.Empty;
            if (ReadDouble(candidateDetail?["amount"], 0d) > 0d &&
                wagerIndexByTarget.ContainsKey(candidateTarget))
            {
                authoritativeBet = true;
                break;
            }
        }
        if (!authoritativeBet)
        {
            return;
        }
        // Both tables are cleared, so "Prev Bet" afterwards restores exactly the server's stakes.
        bets.Clear();
        previousBets.Clear();
        foreach (JToken item in detailedBets)
        {
            if (!(item is JObject detail))
            {
                continue;
            }
            // A detail may name its target under "target" or "key". Unknown targets and amounts of
            // zero or less are skipped.
            string target = detail.Value<string>("target") ??
                detail.Value<string>("key") ?? string.Empty;
            double amount = ReadDouble(detail["amount"], 0d);
            if (amount <= 0d || !wagerIndexByTarget.TryGetValue(target, out int index))
            {
                continue;
            }
            bets[index] = amount;
            previousBets[index] = amount;
        }
        RefreshAllBetVisuals();
        SetText("TotalBetValue", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Only "betting", "spinning" and "result" have effects here. Any other phase leaves the
    /// presentation as it is.
    /// </summary>
    private void ApplyPhase()
    {
        if (phase == "betting")
        {
            spinActive = false;
            StopDiamondAnimation();
            StopWheelAudio();
            SetWheelPresentationZoomed(false);
            RestorePhaseMessage();
        }
        else if (phase == "spinning")
        {
            // A spin collapses the table with animation and zooms the wheel when auto zoom is on.
            SetBettingTableExpanded(false, false);
            if (autoWheelZoom)
            {
                SetWheelPresentationZoomed(true);
            }
            // BeginSpin also runs when only the winner changes mid-spin, and it keeps the start
            // angles.
            BeginSpin();
            StartDiamondAnimation();
            StartWheelAudio();
            SetMessage("FOR AMUSEMENT ONLY NO CASH VALUE");
        }
        else if (phase == "result")
        {
            // The result stops the spin, plays the end cue once for the round, snaps the ball to
            // the winning pocket, then shows the outcome.
            spinActive = false;
            SetWheelPresentationZoomed(false);
            StopDiamondAnimation();
            StopWheelAudio();
            PlayWheelEndAudio();
            SnapToWinner();
            PresentResult();
        }
    }

    /// <summary>
    /// Needs a known winner. Starts the winner blink and shows the win or no-win state once per
    /// round id, then queues the outcome audio.
    /// </summary>
    private void PresentResult()
    {
        if (winningNumber < 0)
        {
            return;
        }
        StartResultBlink(winningNumber);
        // Repeated snapshots of the same round only re-check the outcome audio.
        if (presentedResultRoundId == roundId)
        {
            // Only the audio is re-checked here, which lets a later settlement with a payout still
            // trigger the win cue.
            QueueResultOutcomeAudio();
            return;
        }
        presentedResultRoundId = roundId;
        // Without a confirmed bet, the player sees the minimum-bet prompt and no outcome sound is
        // queued.
        if (!confirmed)
        {
            SetText("WinValue", "0");
            SetMessage("Please Bet to Start Game. Minimum Bet=5");
        }
        else if (confirmedPayout > 0d)
        {
            awaitingTake = true;
            previousBetReady = false;
            SetText("WinValue", FormatWinnerAmount(confirmedPayout));
            SetMessage("Congratulations!!! You Win.");
        }
        else
        {
            // A confirmed loss re-arms "Prev Bet" from the sent table. A win waits for Take first,
            // and AnimatePayoutTransfer re-arms it afterwards.
            previousBetReady = previousBets.Count > 0;
            SetText("BetOkBtnTxt", previousBetReady && IsBettingWindowOpen()
                ? "Prev Bet" : "Bet Ok");
            SetText("WinValue", "0");
            SetMessage("Please Bet to Start Game. Minimum Bet=5");
        }
        QueueResultOutcomeAudio();
    }

    /// <summary>
    /// Plays the win cue at once when a payout is known. Otherwise it waits 0.75 s in
    /// ResolveResultOutcomeAudio for a late payout before choosing win or lose. Plays at most once
    /// per round.
    /// </summary>
    private void QueueResultOutcomeAudio()
    {
        // Only players with a confirmed bet hear an outcome cue.
        if (!confirmed || string.IsNullOrEmpty(roundId))
        {
            return;
        }
        // The played flag is tied to a round id, so a new round resets it.
        if (resultOutcomeAudioRoundId != roundId)
        {
            resultOutcomeAudioRoundId = roundId;
            resultOutcomeAudioPlayed = false;
        }
        if (resultOutcomeAudioPlayed)
        {
            return;
        }
        if (resultOutcomeAudioRoutine != null)
        {
            StopCoroutine(resultOutcomeAudioRoutine);
            resultOutcomeAudioRoutine = null;
        }
        // The flag is set even when the gate refuses the cue, so this component does not try again
        // for the round.
        if (confirmedPayout > 0d)
        {
            if (outcomeAudioGate.TryMarkVisibleRoundPlayed(
                    roundId, roundId, previousRoundId, "result", "win"))
            {
                RecoveredGameAudio.Play(GameAudioCue.Win, 1f);
            }
            resultOutcomeAudioPlayed = true;
            return;
        }

        // The round id is captured so the delayed check can ignore a round that has since changed.
        resultOutcomeAudioRoutine = StartCoroutine(
            ResolveResultOutcomeAudio(roundId));
    }

    private IEnumerator ResolveResultOutcomeAudio(string audioRoundId)
    {
        // Give a settlement packet a brief chance to arrive before choosing win or lose.
        yield return new WaitForSecondsRealtime(0.75f);
        // The reference is cleared first, so QueueResultOutcomeAudio can start a new wait if it is
        // called again.
        resultOutcomeAudioRoutine = null;
        // A changed round, an already-played cue or a lost confirmation cancels the delayed cue.
        if (audioRoundId != roundId || resultOutcomeAudioPlayed || !confirmed)
        {
            yield break;
        }
        bool win = confirmedPayout > 0d;
        if (outcomeAudioGate.TryMarkVisibleRoundPlayed(
                roundId, roundId, previousRoundId, "result", win ? "win" : "lose"))
        {
            RecoveredGameAudio.Play(win ? GameAudioCue.Win : GameAudioCue.Lose, 1f);
        }
        resultOutcomeAudioPlayed = true;
    }

    /// <summary>
    /// Handles two kinds of result event: take results, which apply the balance and start the
    /// payout count, and bet results, which commit the reservation and mark the table confirmed.
    /// </summary>
    private void OnGameEvent(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (!IsRoulettePacket(root))
        {
            return;
        }
        // An event is dropped only when it and this client both have request ids and the ids
        // differ. A missing id on either side lets it through.
        string eventRequestId = root.Value<string>("requestId") ?? string.Empty;
        if (!string.IsNullOrEmpty(eventRequestId) && !string.IsNullOrEmpty(pendingRequestId) &&
            eventRequestId != pendingRequestId)
        {
            return;
        }

        JObject data = Payload(root);
        string eventType = root.Value<string>("event") ??
            data.Value<string>("event") ?? string.Empty;
        // A take result ends the Take wait, applies the server balance, clears the table and
        // starts AnimatePayoutTransfer.
        if (eventType == "take:result")
        {
            // The result may be nested under "payload" inside the data or be the data itself.
            JObject resultData = data["payload"] as JObject ?? data;
            if (resultData["balance"] != null)
            {
                confirmedBalanceAfter = ReadDouble(resultData["balance"], confirmedBalanceAfter);
                ApplyBalance(confirmedBalanceAfter);
            }
            commandPending = false;
            pendingRequestId = string.Empty;
            awaitingTake = false;
            StopResultBlink();
            ClearConfirmedVisuals();
            // Betting stays closed until this coroutine finishes, because IsBettingWindowOpen
            // checks payoutTransferRoutine.
            payoutTransferRoutine = StartCoroutine(AnimatePayoutTransfer());
            return;
        }

        // Both "place-bet:result" and "confirm-bets:result" confirm the table.
        if (eventType != "place-bet:result" && eventType != "confirm-bets:result")
        {
            return;
        }

        JObject result = data["payload"] as JObject ?? data;
        // When the result carries a balance, the reservation is committed at that balance.
        // Otherwise it is committed without one and a balance refresh is requested.
        if (result["balance"] != null)
        {
            BalanceService.Instance?.CommitReservation(
                GameId, "round", ReadDouble(result["balance"], balance),
                BalanceWriteSource.BetResult);
        }
        else
        {
            BalanceService.Instance?.CommitReservation(GameId, "round", null,
                BalanceWriteSource.BetResult);
            BalanceService.Instance?.Refresh("roulette-bet-missing-balance");
        }
        confirmed = true;
        commandPending = false;
        RefreshAllBetVisuals();
        SetMessage("Your Bet Has Been Accepted.");
    }

    /// <summary>
    /// Reads the status of a command acknowledgement. Status 200 confirms a bet or clears a pending
    /// take, and any failure clears the pending command, releases the round reservation and shows
    /// the server message.
    /// </summary>
    private void OnCommandAck(SocketIOEvent e)
    {
        JObject root = Parse(e);
        if (!IsRoulettePacket(root))
        {
            return;
        }
        // The request-id filter is the same as in OnGameEvent: a mismatch is ignored only when
        // both ids are present.
        string ackRequest = root.Value<string>("requestId") ?? string.Empty;
        if (!string.IsNullOrEmpty(ackRequest) && !string.IsNullOrEmpty(pendingRequestId) &&
            ackRequest != pendingRequestId)
        {
            return;
        }
        JObject data = Payload(root);
        string command = root.Value<string>("command") ??
            root["data"]?.Value<string>("command") ??
            data.Value<string>("command") ?? string.Empty;
        // A missing status reads as 0, so an ack without one takes the failure branch below.
        int status = ReadStatus(root);
        if (status == 200)
        {
            // A successful ack with no command name is treated as a bet acknowledgement.
            if (command == "place-bet" || command == "confirm-bets" ||
                string.IsNullOrEmpty(command))
            {
                commandPending = false;
                confirmed = true;
                pendingRequestId = string.Empty;
                SetMessage("Your Bet Has Been Accepted.");
            }
            else if (command == "take")
            {
                // A successful take ack only clears the pending flag. The take result event does
                // the rest.
                commandPending = false;
            }
            return;
        }
        // A failure is ignored unless it names a bet command or a command is still pending.
        if (command != "place-bet" && command != "confirm-bets" && !commandPending)
        {
            return;
        }

        commandPending = false;
        pendingRequestId = string.Empty;
        // Any failure that gets this far releases the whole round reservation, including a failed
        // take.
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        SetMessage(root.Value<string>("message") ??
                   root["data"]?.Value<string>("message") ??
                   data.Value<string>("message") ?? "Bet failed");
    }

    private void OnSessionError(string message)
    {
        SetMessage(message);
    }

    private void OnConnected()
    {
        BeginRegistration();
    }

    /// <summary>
    /// When the window regains focus, the recovery throttle is reset and state is requested at
    /// once, or registration restarts if the game is not registered.
    /// </summary>
    private void OnApplicationFocus(bool focused)
    {
        if (!focused)
        {
            return;
        }
        // Setting the threshold to zero lets Update send a recovery request in the same frame if a
        // deadline has passed.
        nextStateRecoveryAt = 0f;
        if (session != null && session.IsAuthenticated && session.IsGameRegistered)
        {
            session.SendGameCommand("request-state", new JObject());
        }
        else if (session != null && session.IsAuthenticated && registrationRoutine == null)
        {
            BeginRegistration();
        }
    }

    /// <summary>
    /// Resuming from a pause takes the same path as regaining focus.
    /// </summary>
    private void OnApplicationPause(bool paused)
    {
        if (!paused)
        {
            OnApplicationFocus(true);
        }
    }

    /// <summary>
    /// Redraws every glow, token and amount label from bets and the hover, flash and blink state.
    /// Glows are reset off first, then the highlight set is switched on.
    /// </summary>
    private void RefreshAllBetVisuals()
    {
        // Hover and the click flash highlight the wager and the straight cells it covers. The
        // result blink highlights only the winner's straight index.
        var highlighted = new HashSet<int>();
        if (hoveredBetIndex >= 0)
        {
            AddHighlightIndices(hoveredBetIndex, highlighted);
        }
        if (clickedBetFlashIndex >= 0 && Time.unscaledTime < clickedBetFlashUntil)
        {
            AddHighlightIndices(clickedBetFlashIndex, highlighted);
        }
        if (blinkingResultVisible && blinkingResultIndex >= 0)
        {
            highlighted.Add(blinkingResultIndex);
        }

        // The glows are deduplicated with a HashSet, since one cell can back more than one index.
        // Each is activated with its renderer off.
        foreach (GameObject glow in new HashSet<GameObject>(markerGlows.Values))
        {
            if (glow == null)
            {
                continue;
            }
            glow.SetActive(true);
            SpriteRenderer renderer = glow.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
        foreach (int wagerIndex in highlighted)
        {
            if (markerGlows.TryGetValue(wagerIndex, out GameObject glow) && glow != null)
            {
                SpriteRenderer renderer = glow.GetComponent<SpriteRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
        }

        // Tokens and labels are shown only for indices with a positive stake. Inactive labels get
        // "0".
        for (int wagerIndex = 0; wagerIndex < 159; wagerIndex++)
        {
            bool active = bets.TryGetValue(wagerIndex, out double contribution) && contribution > 0d;
            if (markers.TryGetValue(wagerIndex, out GameObject marker) && marker != null)
            {
                SpriteRenderer markerTokenRenderer = marker.GetComponent<SpriteRenderer>();
                // For indices with a detached copy, the marker's own renderer stays off and the
                // copy shows the token at its aligned position.
                if (detachedMarkerVisuals.TryGetValue(wagerIndex, out SpriteRenderer detachedRenderer) &&
                    detachedRenderer != null)
                {
                    if (markerTokenRenderer != null)
                    {
                        markerTokenRenderer.enabled = false;
                    }
                    detachedRenderer.enabled = active;
                    if (active)
                    {
                        AlignDetachedMarkerVisual(wagerIndex);
                    }
                }
                else if (markerTokenRenderer != null)
                {
                    markerTokenRenderer.enabled = active;
                }
            }
            if (markerLabels.TryGetValue(wagerIndex, out GameObject label) && label != null)
            {
                label.SetActive(active);
                SetTextObject(label, active
                    ? contribution.ToString("0.##", CultureInfo.InvariantCulture)
                    : "0");
            }
        }
    }

    private void EnableCoveredNumberGlows(int wagerIndex)
    {
        string wagerTarget = RouletteTargetForIndex(wagerIndex);
        if (!wagerTarget.StartsWith("corner:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        foreach (int number in RouletteNumbersForTarget(wagerTarget))
        {
            GameObject glow = GetVisibleNumberGlow(number);
            SpriteRenderer renderer = glow != null ? glow.GetComponent<SpriteRenderer>() : null;
            if (renderer != null)
            {
                renderer.enabled = true;
            }
        }
    }

    /// <summary>
    /// Places a split, corner or six-line token between its cells. Splits and corners use the mean
    /// of the cell centres, and a six-line uses that mean x with the lowest row's bottom edge. A
    /// missing cell leaves the token where it is.
    /// </summary>
    private void AlignDetachedMarkerVisual(int wagerIndex)
    {
        if (!detachedMarkerVisuals.TryGetValue(wagerIndex, out SpriteRenderer visual) || visual == null)
        {
            return;
        }
        string wagerTarget = RouletteTargetForIndex(wagerIndex);
        int[] numbers = RouletteNumbersForTarget(wagerTarget);
        bool sixLine = wagerTarget.StartsWith("sixline:", StringComparison.OrdinalIgnoreCase);
        // Only targets covering two or four numbers, or six-lines, are placed here.
        if (numbers.Length != 2 && numbers.Length != 4 && !sixLine)
        {
            return;
        }
        Vector3 sum = Vector3.zero;
        float bottomEdgeSum = 0f;
        int bottomEdgeCount = 0;
        for (int i = 0; i < numbers.Length; i++)
        {
            GameObject cell = GetVisibleNumberGlow(numbers[i]);
            if (cell == null)
            {
                return;
            }
            sum += VisibleWorldCenter(cell);
            // For a six-line, cells whose number satisfies (n−1) % 3 == 0, such as 7 and 10 in
            // "sixline:7-8-9-10-11-12", supply the bottom edge.
            if (sixLine && (numbers[i] - 1) % 3 == 0)
            {
                SpriteRenderer cellRenderer = cell.GetComponent<SpriteRenderer>();
                bottomEdgeSum += cellRenderer != null
                    ? cellRenderer.bounds.min.y : cell.transform.position.y;
                bottomEdgeCount++;
            }
        }

        // Splits and corners sit at the average of the covered visible number centers.
        sum /= numbers.Length;
        // For example, "split:5-8" ends midway between the centres of cells 5 and 8, and the token
        // keeps its own z.
        if (sixLine && bottomEdgeCount > 0)
        {
            // A six-line sits on the bottom edge of the first row of its columns.
            sum.y = bottomEdgeSum / bottomEdgeCount;
        }
        Transform visualTransform = visual.transform;
        Vector3 previousPosition = visualTransform.position;
        visualTransform.position = new Vector3(
            sum.x, sum.y, previousPosition.z);
    }

    /// <summary>
    /// Adds the wager itself and the straight markers of every number it covers. For example,
    /// "corner:1-2-4-5" lights its marker and the four straight markers.
    /// </summary>
    private void AddHighlightIndices(int wagerIndex, HashSet<int> highlighted)
    {
        highlighted.Add(wagerIndex);
        string wagerTarget = RouletteTargetForIndex(wagerIndex);
        foreach (int number in RouletteNumbersForTarget(wagerTarget))
        {
            if (straightIndexByNumber.TryGetValue(number, out int straightIndex))
            {
                highlighted.Add(straightIndex);
            }
        }
    }

    /// <summary>
    /// Only the local table and its labels are cleared. previousBets and any reservation are left
    /// alone.
    /// </summary>
    private void ClearConfirmedVisuals()
    {
        bets.Clear();
        RefreshAllBetVisuals();
        SetText("TotalBetValue", "0");
        lastBetIndex = -1;
    }

    /// <summary>
    /// Betting is open only in the betting phase, with no Take pending and no payout count running,
    /// and with more than 10 000 ms left before the phase deadline.
    /// </summary>
    private bool IsBettingWindowOpen()
    {
        if (phase != "betting" || awaitingTake || payoutTransferRoutine != null)
        {
            return false;
        }
        long server = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverClockOffset;
        // For example, 25 000 ms left means open, while exactly 10 000 ms or 9 500 ms left means
        // closed.
        return phaseDeadline - server > (long)(ServerBetLockSeconds * 1000f);
    }

    /// <summary>
    /// Reacts when the remaining phase time crosses 10 s. On closing it cancels any hold, drops
    /// "Prev Bet", collapses the table and shows "Bet Time Over", and on reopening it restores the
    /// phase message.
    /// </summary>
    private void UpdateBettingWindowMessage(float remaining)
    {
        if (phase != "betting")
        {
            betTimeOverDisplayed = false;
            return;
        }
        bool closingWindow = remaining <= ServerBetLockSeconds;
        // Comparing with the stored flag makes both actions fire once per crossing.
        if (closingWindow != betTimeOverDisplayed)
        {
            betTimeOverDisplayed = closingWindow;
            if (closingWindow)
            {
                heldBetIndex = -1;
                previousBetReady = false;
                SetText("BetOkBtnTxt", "Bet Ok");
                SetBettingTableExpanded(false, false);
                SetMessage("Bet Time Over");
            }
            else
            {
                RestorePhaseMessage();
            }
        }
        else if (closingWindow && persistentMessage != "Bet Time Over")
        {
            // While closed, another message that replaced the notice is overwritten again.
            SetMessage("Bet Time Over");
        }
    }

    /// <summary>
    /// Message priority is: spinning text, then "Bet Time Over" inside the lock window, then the
    /// win notice while Take is pending, then the minimum-bet prompt.
    /// </summary>
    private void RestorePhaseMessage()
    {
        long server = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverClockOffset;
        if (phase == "spinning")
        {
            SetMessage("FOR AMUSEMENT ONLY NO CASH VALUE");
            return;
        }
        if (phase == "betting" && phaseDeadline - server <= (long)(ServerBetLockSeconds * 1000f))
        {
            SetMessage("Bet Time Over");
            return;
        }
        if (awaitingTake)
        {
            SetMessage("Congratulations!!! You Win.");
            return;
        }
        SetMessage("Please Bet to Start Game. Minimum Bet=5");
    }

    /// <summary>
    /// Starts the winner blink on the number's straight index. Indices 1 and 2 serve 0 and 37, and
    /// numbers with no straight marker do not blink.
    /// </summary>
    private void StartResultBlink(int number)
    {
        if (!straightIndexByNumber.TryGetValue(number, out int wagerIndex))
        {
            return;
        }
        // The same index again keeps the current blink timing, so repeated result snapshots do not
        // restart it.
        if (blinkingResultIndex == wagerIndex)
        {
            return;
        }
        blinkingResultIndex = wagerIndex;
        blinkingResultVisible = true;
        nextResultBlinkAt = Time.unscaledTime + 0.36f;
        RefreshAllBetVisuals();
    }

    /// <summary>
    /// Expires the 0.18 s click flash, then toggles the result blink every 0.36 s. Each change
    /// triggers a full redraw.
    /// </summary>
    private void UpdateResultBlink()
    {
        if (clickedBetFlashIndex >= 0 && Time.unscaledTime >= clickedBetFlashUntil)
        {
            clickedBetFlashIndex = -1;
            RefreshAllBetVisuals();
        }
        if (blinkingResultIndex < 0 || Time.unscaledTime < nextResultBlinkAt)
        {
            return;
        }
        blinkingResultVisible = !blinkingResultVisible;
        nextResultBlinkAt = Time.unscaledTime + 0.36f;
        RefreshAllBetVisuals();
    }

    private void StopResultBlink()
    {
        if (blinkingResultIndex < 0)
        {
            return;
        }
        blinkingResultIndex = -1;
        blinkingResultVisible = false;
        RefreshAllBetVisuals();
    }

    /// <summary>
    /// Plays the wheel sound once per round id. An empty round id always restarts it.
    /// </summary>
    private void StartWheelAudio()
    {
        // This guard runs before StopWheelAudio, so a sound already playing for this round is not
        // cut off.
        if (!string.IsNullOrEmpty(roundId) && wheelAudioRoundId == roundId)
        {
            return;
        }
        StopWheelAudio();
        if (wheelAudio == null || wheelAudio.clip == null)
        {
            return;
        }
        wheelAudio.loop = false;
        wheelAudioRoundId = roundId;
        wheelAudio.Play();
    }

    /// <summary>
    /// The round loop is stopped on every call. The slow-down cue plays only once per round, even
    /// though both Update and ApplyPhase call this method.
    /// </summary>
    private void PlayWheelEndAudio()
    {
        RecoveredGameAudio.StopRoundLoop();
        if (wheelEndAudioRoundId == roundId)
        {
            return;
        }
        wheelEndAudioRoundId = roundId;
        RecoveredGameAudio.Play(GameAudioCue.Slow, 1.5f);
    }

    /// <summary>
    /// Silences and rewinds the chosen wheel source, every scene source whose object or clip name
    /// suggests the wheel, and the sounds of any SpinWheelWithoutPlugin objects in this scene.
    /// </summary>
    private void StopWheelAudio()
    {
        if (wheelAudio != null)
        {
            wheelAudio.Stop();
            wheelAudio.loop = false;
            wheelAudio.time = 0f;
        }
        foreach (AudioSource source in rouletteSceneAudioSources)
        {
            if (source == null || source.gameObject.scene != gameObject.scene)
            {
                continue;
            }
            string objectName = source.gameObject.name;
            string clipName = source.clip != null ? source.clip.name : string.Empty;
            // Object names match on "wheel" or "roulette", and clip names on "wheel" or "spin".
            bool ownsWheelTiming = source == wheelAudio ||
                objectName.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                objectName.IndexOf("roulette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clipName.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clipName.IndexOf("spin", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ownsWheelTiming)
            {
                source.Stop();
                source.loop = false;
                source.time = 0f;
            }
        }
        // Spinners are searched again on every call, including inactive ones, and only those in
        // this scene are silenced.
        SpinWheelWithoutPlugin[] legacySpinners = FindObjectsByType<SpinWheelWithoutPlugin>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (SpinWheelWithoutPlugin spinner in legacySpinners)
        {
            if (spinner == null || spinner.gameObject.scene != gameObject.scene ||
                spinner.wheelsound == null)
            {
                continue;
            }
            spinner.wheelsound.Stop();
            spinner.wheelsound.loop = false;
            spinner.wheelsound.time = 0f;
        }
    }

    /// <summary>
    /// Turns off every SpinWheelWithoutPlugin in this scene and stops its sound, so only Update
    /// rotates the wheel and ball.
    /// </summary>
    private void DisableLegacySpinner()
    {
        SpinWheelWithoutPlugin[] legacySpinners = FindObjectsByType<SpinWheelWithoutPlugin>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (SpinWheelWithoutPlugin spinner in legacySpinners)
        {
            if (spinner == null || spinner.gameObject.scene != gameObject.scene)
            {
                continue;
            }
            spinner.enabled = false;
            if (spinner.wheelsound != null)
            {
                spinner.wheelsound.Stop();
                spinner.wheelsound.playOnAwake = false;
                spinner.wheelsound.loop = false;
            }
        }
    }

    /// <summary>
    /// Like StopWheelAudio, but clip names containing "roulette" also match, and the sources lose
    /// autoplay so they stay quiet until played.
    /// </summary>
    private void DisableWheelSourcesAtStartup()
    {
        foreach (AudioSource source in rouletteSceneAudioSources)
        {
            if (source == null || source.gameObject.scene != gameObject.scene ||
                source.clip == null)
            {
                continue;
            }
            string objectName = source.gameObject.name;
            string clipName = source.clip.name;
            // Sources without a clip are skipped before this name test.
            if (objectName.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                objectName.IndexOf("roulette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clipName.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clipName.IndexOf("roulette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clipName.IndexOf("spin", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                source.playOnAwake = false;
                source.loop = false;
                source.Stop();
            }
        }
    }

    /// <summary>
    /// Sets the ball angle to the wheel's current angle plus the winner's pocket angle. Nothing
    /// happens without a winner, a ball object, or a winner that is in WheelOrder.
    /// </summary>
    private void SnapToWinner()
    {
        if (winningNumber < 0 || ballOrbit == null)
        {
            return;
        }
        if (Array.IndexOf(WheelOrder, winningNumber) < 0)
        {
            return;
        }
        float wheelAngle = wheel != null ? NormalizeAngle(wheel.localEulerAngles.z) : 0f;
        float pocketAngle = PhysicalPocketAngle(winningNumber);
        // Because the angle is relative to the wheel's current rotation, the ball ends on the
        // pocket wherever the wheel stopped.
        ballOrbit.localRotation = Quaternion.Euler(0f, 0f,
            wheelAngle + pocketAngle);
    }

    /// <summary>
    /// The wheel turns +1440° (four turns). The ball ends 2160° (six turns) below the normalized
    /// landing angle, so the two spin opposite ways and the ball lands on the pocket. A winner that
    /// arrives mid-spin keeps the start angles, so only the landing moves.
    /// </summary>
    private void BeginSpin()
    {
        // Start angles are captured only when no spin is running, so a winner that arrives later
        // changes only the end angles.
        if (!spinActive)
        {
            wheelStartAngle = wheel != null ? NormalizeAngle(wheel.localEulerAngles.z) : 0f;
            ballStartAngle = ballOrbit != null ? NormalizeAngle(ballOrbit.localEulerAngles.z) : 0f;
        }
        spinActive = true;
        // An unknown winner uses a pocket angle of 0. The ball still spins and is corrected by
        // SnapToWinner once a winner is known.
        float pocketAngle = Array.IndexOf(WheelOrder, winningNumber) < 0
            ? 0f : PhysicalPocketAngle(winningNumber);
        wheelEndAngle = wheelStartAngle + 1440f; // four full turns
        // For example, a wheel start of 30° ends at 1470°. With a pocket angle of 0, the ball ends
        // at (1470 mod 360) − 2160 = 30 − 2160 = −2130°.
        ballEndAngle = NormalizeAngle(wheelEndAngle + pocketAngle) - 2160f;
    }

    /// <summary>
    /// The static logo is hidden and the diamond animator is restarted from the start of
    /// "RouletteAnimation" at normal speed.
    /// </summary>
    private void StartDiamondAnimation()
    {
        if (diamondLogo != null)
        {
            diamondLogo.SetActive(false);
        }
        if (diamondAnimation == null)
        {
            return;
        }
        diamondAnimation.SetActive(true);
        if (diamondAnimator != null)
        {
            diamondAnimator.enabled = true;
            diamondAnimator.speed = 1f;
            diamondAnimator.Play("RouletteAnimation", 0, 0f);
        }
    }

    /// <summary>
    /// The animator is frozen and disabled before its object is hidden, and then the static logo is
    /// shown again.
    /// </summary>
    private void StopDiamondAnimation()
    {
        if (diamondAnimator != null)
        {
            diamondAnimator.speed = 0f;
            diamondAnimator.enabled = false;
        }
        if (diamondAnimation != null)
        {
            diamondAnimation.SetActive(false);
        }
        if (diamondLogo != null)
        {
            diamondLogo.SetActive(true);
        }
    }

    /// <summary>
    /// Public helper that gives a pocket's angle in degrees relative to the wheel. Numbers not in
    /// WheelOrder give 0.
    /// </summary>
    public static float PhysicalPocketAngle(int number)
    {
        int pocketIndex = Array.IndexOf(WheelOrder, number);
        // Each step in wheel order subtracts 360/38 degrees. Number 17 at index 0 gets
        // BallPocketCalibration, and number 5 at index 1 gets BallPocketCalibration − 360/38.
        return pocketIndex >= 0
            ? BallPocketCalibration - pocketIndex * (360f / WheelOrder.Length)
            : 0f;
    }

    /// <summary>
    /// Clamps the balance at zero and writes it to BalanceService as a snapshot with revision −1.
    /// The score text is left alone while a payout count is running.
    /// </summary>
    private void ApplyBalance(double value)
    {
        balance = Math.Max(0d, value);
        // The count-up animation writes the score itself and ends on this same value.
        BalanceService.Instance?.ApplyAuthoritativeBalance(
            balance, BalanceWriteSource.Snapshot, -1L);
        if (payoutTransferRoutine == null)
        {
            SetText("ScoreText", balance.ToString(
                "0.00", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Fills the five history tiles with the most recent results, oldest first.
    /// </summary>
    private void RefreshHistory(JArray history)
    {
        // The newest results fill the right-hand tiles and empty tiles show "00". With 3 results,
        // tiles 1 and 2 show "00" and tiles 3 to 5 show history[0] to history[2]. With 8 results,
        // tiles 1 to 5 show history[3] to history[7].
        const int visibleTiles = 5;
        int shownResults = Math.Min(visibleTiles, history.Count);
        int firstResult = history.Count - shownResults;
        for (int tile = 0; tile < visibleTiles; tile++)
        {
            string label = "00";
            // Only the last shownResults tiles read history. A missing or negative number keeps
            // "00".
            if (tile >= visibleTiles - shownResults)
            {
                int result = firstResult + tile - (visibleTiles - shownResults);
                int number = history[result]?.Value<int?>("number") ?? -1;
                if (number >= 0)
                {
                    label = ColoredHistoryNumber(number);
                }
            }
            SetText("LastFiveData " + (tile + 1).ToString(), label);
        }
    }

    /// <summary>
    /// Returns a rich-text label: green for 0 and 00, red for red numbers, and white for everything
    /// else.
    /// </summary>
    private static string ColoredHistoryNumber(int number)
    {
        string label = DisplayNumber(number);
        if (number == 0 || number == 37)
        {
            return "<color=#18D936>" + label + "</color>";
        }
        if (IsRedNumber(number))
        {
            return "<color=#FF2424>" + label + "</color>";
        }
        return "<color=#FFFFFF>" + label + "</color>";
    }

    /// <summary>
    /// The Animation component is stopped and disabled so its clip cannot overwrite the angles that
    /// Update and SnapToWinner set.
    /// </summary>
    private static void DisableAuthoredRotation(Transform target)
    {
        if (target == null)
        {
            return;
        }
        Animation animation = target.GetComponent<Animation>();
        if (animation != null)
        {
            animation.Stop();
            animation.enabled = false;
        }
    }

    /// <summary>
    /// The C# % operator keeps the sign of its left operand, so negatives are shifted up. For
    /// example, −30 gives 330 and 370 gives 10.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        angle %= 360f;
        return angle < 0f ? angle + 360f : angle;
    }

    /// <summary>
    /// Deregisters before loading the lobby. OnDestroy then releases reservations and skips a
    /// second deregistration if the session already left this game.
    /// </summary>
    private void ExitGame()
    {
        StopWheelAudio();
        if (session != null)
        {
            session.DeregisterGame("roulette-exit");
        }
        SceneManager.LoadScene("02_MainLobby");
    }

    /// <summary>
    /// The glow blinks while the displayed round clock shows 11 to 15 seconds in betting, which is
    /// the same span as the auto-confirm window.
    /// </summary>
    private void UpdateTimerGlowWindow(int displayedSeconds)
    {
        bool window = phase == "betting" && displayedSeconds <= 15 && displayedSeconds > 10;
        if (timerGlowWindow == window)
        {
            return;
        }
        timerGlowWindow = window;
        nextTimerGlowToggle = Time.unscaledTime + TimerGlowBlinkInterval;
        SetTimerGlow(window);
    }

    /// <summary>
    /// While the glow window is open, the glow toggles every 0.21 s of unscaled time.
    /// </summary>
    private void UpdateTimerGlow()
    {
        if (!timerGlowWindow || Time.unscaledTime < nextTimerGlowToggle)
        {
            return;
        }
        SetTimerGlow(!timerGlowVisible);
        nextTimerGlowToggle = Time.unscaledTime + TimerGlowBlinkInterval;
    }

    /// <summary>
    /// The renderer is looked up lazily, so the glow works even if "TimerGlow" appears after Awake.
    /// </summary>
    private void SetTimerGlow(bool visible)
    {
        ResolveTimerGlow();
        timerGlowVisible = visible;
        if (timerGlowRenderer != null)
        {
            timerGlowRenderer.enabled = visible;
        }
    }

    private void ResolveTimerGlow()
    {
        if (timerGlowRenderer != null)
        {
            return;
        }
        GameObject glow = FindInRouletteScene("TimerGlow");
        if (glow != null)
        {
            timerGlowRenderer = glow.GetComponent<SpriteRenderer>();
        }
    }

    /// <summary>
    /// The message is always stored. While a hover is active it is not written, and UpdateHover
    /// writes it once the hover ends.
    /// </summary>
    private void SetMessage(string value)
    {
        persistentMessage = value ?? string.Empty;
        // This method never writes hover text to the status line, so every visible message still
        // comes from this stored value.
        if (hoveredBetIndex >= 0)
        {
            return;
        }
        RestorePersistentMessage();
    }

    /// <summary>
    /// Every write also resets the colour to the one captured in BindButtons.
    /// </summary>
    private void RestorePersistentMessage()
    {
        GameObject message = FindInRouletteScene("GameMeg");
        if (message == null)
        {
            return;
        }
        SetTextObject(message, persistentMessage);
        SetTextColor(message, defaultMessageColor);
    }

    /// <summary>
    /// Reads the colour from TMP, UI Text or TextMesh in that order, and gives white when none is
    /// present.
    /// </summary>
    private static Color GetTextColor(GameObject target)
    {
        TMP_Text tmp = target.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            return tmp.color;
        }
        Text text = target.GetComponent<Text>();
        if (text != null)
        {
            return text.color;
        }
        TextMesh mesh = target.GetComponent<TextMesh>();
        return mesh != null ? mesh.color : Color.white;
    }

    private static void SetTextColor(GameObject target, Color color)
    {
        TMP_Text tmp = target.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            tmp.color = color;
            return;
        }
        Text text = target.GetComponent<Text>();
        if (text != null)
        {
            text.color = color;
            return;
        }
        TextMesh mesh = target.GetComponent<TextMesh>();
        if (mesh != null)
        {
            mesh.color = color;
        }
    }

    /// <summary>
    /// The lookup is limited to the active scene, unlike FindInRouletteScene, which uses this
    /// component's scene.
    /// </summary>
    private static void SetText(string name, string value)
    {
        GameObject target = Find(name);
        if (target != null)
        {
            SetTextObject(target, value);
        }
    }

    private static void SetTextObject(GameObject target, string value)
    {
        TMP_Text tmp = target.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            tmp.text = value;
            return;
        }
        Text text = target.GetComponent<Text>();
        if (text != null)
        {
            text.text = value;
            return;
        }
        TextMesh mesh = target.GetComponent<TextMesh>();
        if (mesh != null)
        {
            mesh.text = value;
        }
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets. The scene check
    /// keeps only objects in the active scene, and the first one with the name wins.
    /// </summary>
    private static GameObject Find(string name)
    {
        Scene active = SceneManager.GetActiveScene();
        // Every call walks all loaded GameObjects, and SetText calls this for every label update.
        foreach (GameObject item in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (item.scene == active && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// The same search as Find, but limited to the scene that holds this component, so it works
    /// even when another scene is active.
    /// </summary>
    private GameObject FindInRouletteScene(string name)
    {
        foreach (GameObject item in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (item.scene == gameObject.scene && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Parses the digits after the last underscore. For example, "BetTextBg_42" gives 42, while a
    /// name with no underscore or with non-numeric text after it gives false and −1.
    /// </summary>
    private static bool TryTrailingNumber(string value, out int number)
    {
        number = -1;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        int separator = value.LastIndexOf('_');
        return separator >= 0 && int.TryParse(value.Substring(separator + 1), out number);
    }

    private static long ReadLong(JToken token, long fallback)
    {
        return GamePacketReader.ReadLong(token, fallback);
    }

    /// <summary>
    /// The status is read from the top level or from "data", and a missing status reads as 0.
    /// </summary>
    private static int ReadStatus(JObject root)
    {
        return GamePacketReader.ReadInt(
            root?["status"] ?? root?["data"]?["status"], 0);
    }

    /// <summary>
    /// Returns "payload" when it is an object, then "data", then the packet itself. A null packet
    /// gives an empty object, so callers never get null.
    /// </summary>
    private JObject Payload(JObject root)
    {
        if (root == null)
        {
            return new JObject();
        }
        if (root["payload"] is JObject payload)
        {
            return payload;
        }
        return root["data"] as JObject ?? root;
    }

    /// <summary>
    /// A packet that names a gameId is accepted only for "7". One without an id is accepted only
    /// while the session is registered to this game.
    /// </summary>
    private bool IsRoulettePacket(JObject root)
    {
        if (root == null)
        {
            return false;
        }
        JObject payload = Payload(root);
        string packetGameId = root.Value<string>("gameId") ??
            payload.Value<string>("gameId");
        // An explicit id decides on its own, whatever the session's registration state.
        if (!string.IsNullOrEmpty(packetGameId))
        {
            return packetGameId == GameId;
        }
        return session != null && session.IsGameRegistered &&
            session.CurrentGameId == GameId;
    }

    /// <summary>
    /// Maps server phase names case-insensitively: "open", "waiting" and "bet" become "betting";
    /// "spin" and "running" become "spinning"; "finished" and "complete(d)" become "result". Any
    /// other value is returned trimmed and lower-cased.
    /// </summary>
    private static string NormalizePhase(string value)
    {
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == "open" || normalized == "waiting" || normalized == "bet"
            ? "betting"
            : normalized == "spin" || normalized == "spinning" || normalized == "running"
            ? "spinning"
            : normalized == "finished" || normalized == "complete" || normalized == "completed"
            ? "result"
            : normalized;
    }

    private static double ReadDouble(JToken token, double fallback)
    {
        return GamePacketReader.ReadDouble(token, fallback);
    }

    private static JObject Parse(SocketIOEvent e)
    {
        return GamePacketReader.ParseOrNull(e);
    }
}
