/*
 * Runs the client of an Andar Bahar table for game "3": once the socket session authenticates and
 * registers, it rebuilds phase, countdown, bets, history and pending wins from each game:state
 * packet. Chip taps grow a ticket whose total is held as a "round" balance reservation; Bet Ok
 * sends place-bet, Take sends take, and game:event or game:command:ack packets settle or roll
 * these back. Update turns the server deadline, corrected by the measured clock offset, into the
 * timer, auto-confirm and bet lock. The deal plays as a coroutine that owns the table; states
 * arriving meanwhile wait until it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RalraVik;
using RalraVik.Audio;
using RalraVik.Games.AndarBahar.Runtime;
using RalraVik.Games.Runtime;
using RalraVik.Networking;
using Newtonsoft.Json.Linq;
using SocketIO;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

#pragma warning disable CS0618

/// <summary>
/// The very low execution order makes Unity run this component's Awake, Start and Update ahead of
/// scripts left at the default order 0, so the table is bound and its state read before those
/// scripts run each frame.
/// </summary>
[DefaultExecutionOrder(-10000)]
public sealed class AndarBaharScript : MonoBehaviour
{
    /// <summary>
    /// Used both as the subscription and registration key on the socket session and as the owner
    /// key of balance reservations; state, event and ack packets whose gameId differs are dropped.
    /// </summary>
    private const string GameId = "3";
    /// <summary>
    /// Smallest ticket total that ConfirmBets accepts and that makes Bet Ok blink;
    /// RestorePreviousBets also withdraws a stored ticket whose total falls below it.
    /// </summary>
    private const double MinimumTotalBet = 5d;
    /// <summary>
    /// Per-marker cap checked in AddBet before any reservation: with 9,600 on a marker, a 500 chip
    /// would make 10,100, so the tap is dropped without a message.
    /// </summary>
    private const double MaximumBetPerMarker = 10000d;
    /// <summary>
    /// Bets lock once this many seconds or fewer remain before the phase deadline;
    /// CanPlaceOrConfirmBet needs strictly more. RegisterWhenReady also reuses it as its
    /// authentication wait limit.
    /// </summary>
    private const float DefaultBetCutoffSeconds = 15f;
    /// <summary>
    /// Together with the cutoff this gives a one-second window: Update auto-confirms a qualifying
    /// unconfirmed ticket once per round while 15 &lt; remaining &lt;= 16 seconds.
    /// </summary>
    private const float AutoConfirmTriggerSeconds = 16f;
    /// <summary>
    /// Holding a bet marker adds one chip at once, a second after 0.32 s, then one every 0.1 s, so
    /// a one-second hold places about eight chips.
    /// </summary>
    private const float HoldRepeatDelay = 0.32f;
    private const float HoldRepeatInterval = 0.1f;
    /// <summary>
    /// Denominations in sheet order: a value's position here picks its column in the chip-glow
    /// sheet (75 px cells) and the 3D chip sheet (45 px cells), so the order must match those
    /// textures.
    /// </summary>
    private static readonly int[] ChipValues = { 10, 25, 50, 100, 500, 1000, 5000, 10000 };

    /// <summary>
    /// Current ticket: bet index (0 to 23, in the order of the payload keys) to staked amount.
    /// TotalBet sums it on each read and the reservation follows that sum.
    /// </summary>
    private readonly Dictionary<int, double> bets = new Dictionary<int, double>();
    /// <summary>
    /// Snapshot of the last ticket, filled by CapturePreviousBets, that Bet Ok can replay as "Prev
    /// Bet" when previousBetAvailable is set.
    /// </summary>
    private readonly Dictionary<int, double> previousBets = new Dictionary<int, double>();
    /// <summary>
    /// Scene scale of each interactive, glow and history transform, captured once. Hover, press and
    /// selection scales are always multiplied from these, so repeated effects never compound;
    /// pointer calls on transforms missing here are ignored.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> authoredScales = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Card id 0 to 51 to a sprite cut from the main card's atlas; the sprites are created at
    /// runtime and destroyed in OnDestroy.
    /// </summary>
    private readonly Dictionary<int, Sprite> cardSprites = new Dictionary<int, Sprite>();
    private readonly Dictionary<int, Sprite> historyCardSprites = new Dictionary<int, Sprite>();
    /// <summary>
    /// Bet index to its clickable scene object, found by FindInteractiveBetTarget for indices 0 to
    /// 23.
    /// </summary>
    private readonly Dictionary<int, GameObject> betTargets = new Dictionary<int, GameObject>();
    /// <summary>
    /// Highlight objects per bet index; side bets 0 and 1 never get one.
    /// </summary>
    private readonly Dictionary<int, GameObject> betGlows = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, GameObject> chipTargets = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, SpriteRenderer> chipGlows = new Dictionary<int, SpriteRenderer>();
    /// <summary>
    /// Landed marker per bet index; a flight that finishes replaces the marker already stored for
    /// that index.
    /// </summary>
    private readonly Dictionary<int, GameObject> betMarkers = new Dictionary<int, GameObject>();
    /// <summary>
    /// Marker still flying toward a bet index, paired with its coroutine in betMarkerMoves so both
    /// can be cancelled together.
    /// </summary>
    private readonly Dictionary<int, GameObject> betMarkerFlights = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, Coroutine> betMarkerMoves = new Dictionary<int, Coroutine>();
    /// <summary>
    /// 3D chip sprites by denomination; a denomination missing here makes CreateBetMarker log an
    /// error and return null.
    /// </summary>
    private readonly Dictionary<int, Sprite> betMarkerSprites = new Dictionary<int, Sprite>();
    /// <summary>
    /// Renderers LateUpdate switches off every frame; filled by CacheSideGlowGuards.
    /// </summary>
    private readonly List<SpriteRenderer> sideGlowGuards = new List<SpriteRenderer>();
    /// <summary>
    /// Last-cards slots sorted left to right by local x; UpdateHistory fills them from the right
    /// end.
    /// </summary>
    private readonly List<SpriteRenderer> historyCards = new List<SpriteRenderer>();
    private RalraVikSocketSession session;
    private string roundId = string.Empty;
    /// <summary>
    /// Round id in force before the latest new round, passed to the outcome audio gate with the
    /// current one.
    /// </summary>
    private string previousRoundId = string.Empty;
    /// <summary>
    /// Only "betting", "dealing" and "result" run the timer in Update; the initial value shows no
    /// timer until a state arrives.
    /// </summary>
    private string phase = "connecting";
    /// <summary>
    /// Phase times are Unix milliseconds on the server clock; comparisons first add
    /// serverClockOffset to the local clock.
    /// </summary>
    private long phaseStartedAt;
    private long phaseDeadline;
    private long phaseDuration;
    /// <summary>
    /// Server time minus local time from the latest applied state; e.g. server 1,000,500 and local
    /// 1,000,200 give +300.
    /// </summary>
    private long serverClockOffset;
    /// <summary>
    /// Highest server time seen so far; an older state is still applied and only logged as
    /// replayed.
    /// </summary>
    private long lastAcceptedServerStateMs;
    private float betCutoffSeconds = DefaultBetCutoffSeconds;
    private double balance;
    /// <summary>
    /// Revision of the shared balance last copied; SyncGlobalBalance reloads the balance only when
    /// this differs.
    /// </summary>
    private long observedBalanceRevision;
    private bool betConfirmed;
    /// <summary>
    /// Set after a Take captures a ticket; while true and no bets are placed, Bet Ok restores the
    /// ticket instead of confirming.
    /// </summary>
    private bool previousBetAvailable;
    /// <summary>
    /// Set when Bet Ok asked for the previous ticket while a restore was not possible yet; Update
    /// keeps retrying the restore while it stays set.
    /// </summary>
    private bool previousBetRequested;
    /// <summary>
    /// True from sending a command until a game event, a failed ack or a session error; bet edits,
    /// confirms and Take are refused meanwhile.
    /// </summary>
    private bool commandPending;
    private double selectedChip = 10d;
    /// <summary>
    /// Index CancelSpecific removes; reset to -1 after one removal, so the button undoes only the
    /// last-touched marker once.
    /// </summary>
    private int lastBetIndex = -1;
    private bool finalFiveStarted;
    /// <summary>
    /// True from the five-second shuffle until the dealer is hidden; it blocks betting through
    /// CanPlaceOrConfirmBet.
    /// </summary>
    private bool dealerWaitingForDeal;
    /// <summary>
    /// True while DealSequence owns the table; incoming result and next-round states are held in
    /// the deferred fields instead of applied.
    /// </summary>
    private bool dealingPresentation;
    private bool takeWinBlinking;
    private bool betOkBlinking;
    private bool betTimeOverShown;
    /// <summary>
    /// Set when Take is pressed, cleared by a failed ack or a new round; it stops states from
    /// re-arming a win already being collected.
    /// </summary>
    private bool payoutCollected;
    /// <summary>
    /// Set by Take and cleared when the transfer completes or the command fails; while set,
    /// pendingWin payloads in states are ignored.
    /// </summary>
    private bool takeInFlight;
    /// <summary>
    /// Round already auto-confirmed, so the auto-confirm window fires at most once per round id.
    /// </summary>
    private string autoConfirmedRoundId = string.Empty;
    private bool resultCardsDismissed;
    private bool resultCardBlinking;
    /// <summary>
    /// Bet index of the card matching the main card's rank, whose glow blinks after the deal; -1
    /// when none.
    /// </summary>
    private int resultCardBetIndex = -1;
    /// <summary>
    /// Win still owed to the player; while positive and not collected, betting stays blocked and
    /// Take can be armed.
    /// </summary>
    private double resultPayout;
    /// <summary>
    /// Payout to show on the Take prompt, taken from the server's pendingWin.
    /// </summary>
    private double pendingTakePayout;
    /// <summary>
    /// Highest payout seen in the current round's result states; reset on each new round.
    /// </summary>
    private double currentRoundPayout;
    /// <summary>
    /// Key naming the pending win for audio: its round id, or the formatted payout when no id is
    /// sent. playedPendingTakeAudioKey keeps the win sound to once per key.
    /// </summary>
    private string pendingTakeAudioKey = string.Empty;
    private string playedPendingTakeAudioKey = string.Empty;
    private readonly RoundOutcomeAudioGate outcomeAudioGate = new RoundOutcomeAudioGate();
    /// <summary>
    /// -1 means the next timer second is only taken as a baseline and does not tick.
    /// </summary>
    private int lastDisplayedTimerSecond = -1;
    private Coroutine dealRoutine;
    private Coroutine slotRoutine;
    private Coroutine registrationRoutine;
    private Coroutine heldBetRoutine;
    private Coroutine payoutTransferRoutine;
    private int heldBetIndex = -1;
    private int hoveredBetIndex = -1;
    /// <summary>
    /// Becomes true on the first game:state for this game; until then Update requests state every
    /// two seconds and RegisterWhenReady makes up to four requests.
    /// </summary>
    private bool receivedAuthoritativeState;
    private float nextStateRequestAt;
    private GameObject hoveredTarget;
    private GameObject timerObject;
    private TextMesh gameMessageMesh;
    private Image timerFill;
    private SpriteRenderer timerFillRenderer;
    private AndarBaharRadialSpriteFill radialTimer;
    private GameObject timerTextObject;
    private AudioSource timerTickSource;
    private AudioClip timerTickClip;

    private SpriteRenderer takeButtonGlowRenderer;
    private SpriteRenderer betOkButtonGlowRenderer;
    private AudioSource payoutTickSource;
    private AudioClip payoutTickClip;

    private GameObject slotMotion;
    private GameObject character;
    private GameObject characterWithCard;
    private GameObject animatedCard;
    private GameObject mainCard;
    private GameObject andarCard;
    private GameObject baharCard;
    private GameObject cardGlow;
    private GameObject sideGlow;
    private SpriteRenderer characterRenderer;
    private Sprite characterRestSprite;
    private Sprite[] characterFrames = Array.Empty<Sprite>();
    private Vector3 andarCardAnchor;
    private Vector3 baharCardAnchor;
    private Vector3 characterHome;
    private Vector3 animatedCardHome;
    private Vector3 animatedCardHomeScale = Vector3.one;
    private Vector3 mainCardHomeScale = Vector3.one;
    private Vector3 andarCardHomeScale = Vector3.one;
    private Vector3 baharCardHomeScale = Vector3.one;
    private Transform runtimeVisualRoot;
    private Transform betMarkerRoot;
    private Transform dealtCardRoot;
    /// <summary>
    /// Latest result state received during the deal presentation; a newer one replaces it and
    /// DealSequence applies it when it ends.
    /// </summary>
    private JObject deferredPhaseState;
    /// <summary>
    /// Latest new-round state received while the previous round's deal is still playing; applied
    /// after deferredPhaseState.
    /// </summary>
    private JObject deferredNextRoundState;
    /// <summary>
    /// Round whose deal is or was presented; StartDealing and ApplyPhase compare it with roundId to
    /// avoid restarting the same deal.
    /// </summary>
    private string presentedDealRoundId = string.Empty;
    /// <summary>
    /// Round whose deal finished; a later state for that round restores cards without replaying the
    /// deal.
    /// </summary>
    private string completedDealRoundId = string.Empty;
    /// <summary>
    /// Round whose result sound was already handled.
    /// </summary>
    private string presentedResultAudioRoundId = string.Empty;
    private Sprite atlasSprite;
    private Vector3 cardGlowScale;

    /// <summary>
    /// Values at or below 0.000001 show as "0", others with two decimals: 12.5 becomes "12.50".
    /// </summary>
    private static string FormatWinnerAmount(double amount)
    {
        return amount > 0.000001d ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>
    /// Order matters: the runtime roots must exist before BindScene parents dealt cards into them,
    /// BuildCardSprites needs the atlas BindScene reads from the main card, and BindPointerTargets
    /// runs after BindScene so the glow and history scales recorded there are kept.
    /// ResetRoundVisuals(false) then hides every table card, including the main card.
    /// </summary>
    private void Awake()
    {
        balance = Math.Max(0d, RalraVikGlobals.Balance);
        observedBalanceRevision = RalraVikGlobals.BalanceRevision;
        LoadBetMarkerSprites();
        CreateRuntimeVisualRoots();
        BindScene();
        GameObject gameMessage = Find("GameMsg");
        if (gameMessage != null)
        {
            gameMessageMesh = gameMessage.GetComponent<TextMesh>();
        }
        BindPointerTargets();
        BuildCardSprites();
        BuildHistoryCardSprites();
        ResetRoundVisuals(false);
        RefreshBetAmounts();
        RefreshBalancePreview();
    }

    /// <summary>
    /// Without a session instance only the wallet refresh runs, so the table never registers or
    /// receives states.
    /// </summary>
    private void Start()
    {
        StartCoroutine(RefreshWalletBalance());
        session = RalraVikSocketSession.Instance;
        if (session == null)
        {
            return;
        }

        session.Subscribe(GameId, "game:state", OnGameState);
        session.Subscribe(GameId, "game:event", OnGameEvent);
        session.Subscribe(GameId, "game:command:ack", OnCommandAck);
        session.SessionError += OnSessionError;
        session.Connected += OnSessionConnected;
        registrationRoutine = StartCoroutine(RegisterWhenReady());
        RecoveredGameAudio.Play(GameAudioCue.ButtonConfirm, 0.01f);
    }

    /// <summary>
    /// The callback writes the score text directly rather than through RefreshBalancePreview, so at
    /// that moment unconfirmed stakes are not subtracted from the shown balance.
    /// </summary>
    private IEnumerator RefreshWalletBalance()
    {
        yield return RalraVikGlobals.RefreshAuthoritativeBalance(
            value => { balance = Math.Max(0d, value); SetText("ScoreText", balance.ToString("0.00", CultureInfo.InvariantCulture)); });
    }

    /// <summary>
    /// Teardown releases this game's reservations, destroys the runtime visual root and every
    /// sprite made with Sprite.Create, stops coroutines, then detaches from the session.
    /// </summary>
    private void OnDestroy()
    {
        BalanceService.Instance?.ReleaseGameReservations(GameId);
        ClearBetMarkers();
        if (runtimeVisualRoot != null)
        {
            DestroyVisual(runtimeVisualRoot.gameObject);
        }
        // Starts at 1 because frame 0 is the scene's own rest sprite, which this class did not
        // create.
        for (int frame = 1; frame < characterFrames.Length; frame++)
        {
            if (characterFrames[frame] != null) Destroy(characterFrames[frame]);
        }
        foreach (Sprite sprite in betMarkerSprites.Values)
        {
            if (sprite != null)
            {
                Destroy(sprite);
            }
        }
        betMarkerSprites.Clear();
        foreach (Sprite sprite in historyCardSprites.Values)
        {
            if (sprite != null) Destroy(sprite);
        }
        historyCardSprites.Clear();
        foreach (Sprite sprite in cardSprites.Values)
        {
            if (sprite != null) Destroy(sprite);
        }
        cardSprites.Clear();
        // Only sprites carrying the AB_ChipGlow prefix set by CreateChipGlow are destroyed,
        // leaving any scene-authored glow sprite alone.
        foreach (SpriteRenderer renderer in chipGlows.Values)
        {
            if (renderer != null && renderer.sprite != null && renderer.sprite.name.StartsWith("AB_ChipGlow", StringComparison.Ordinal))
            {
                Destroy(renderer.sprite);
            }
        }
        StopAllCoroutines();

        if (session == null)
        {
            return;
        }

        session.SessionError -= OnSessionError;
        session.Connected -= OnSessionConnected;
        session.UnsubscribeGame(GameId);
        // Deregisters only while this game is still the session's current game, so a game
        // registered after it is left registered.
        if (session.CurrentGameId == GameId)
        {
            session.DeregisterGame("andar-bahar-unload");
        }
    }

    /// <summary>
    /// Three stages: wait up to 15 s for authentication (polling every 0.2 s), register and wait up
    /// to 10 s for the registration to show, then request state up to four times one second apart
    /// until one arrives. Clearing registrationRoutine on the exits it covers lets Update or
    /// OnSessionConnected start a fresh attempt.
    /// </summary>
    private IEnumerator RegisterWhenReady()
    {
        float startedAt = Time.realtimeSinceStartup;
        while (session != null && !session.IsAuthenticated && Time.realtimeSinceStartup - startedAt < DefaultBetCutoffSeconds)
        {
            yield return new WaitForSecondsRealtime(0.2f);
        }
        if (session == null)
        {
            yield break;
        }
        if (!session.IsAuthenticated)
        {
            registrationRoutine = null;
            yield break;
        }

        if (!session.IsGameRegistered || session.CurrentGameId != GameId)
        {
            Debug.Log("[AndarBahar] Registering game 3 after authentication.");
            session.RegisterGame(GameId);
        }

        startedAt = Time.realtimeSinceStartup;
        while (session != null && (!session.IsGameRegistered || session.CurrentGameId != GameId) && Time.realtimeSinceStartup - startedAt < 10f)
        {
            yield return new WaitForSecondsRealtime(0.1f);
        }
        if (session == null)
        {
            yield break;
        }
        if (!session.IsGameRegistered || session.CurrentGameId != GameId)
        {
            registrationRoutine = null;
            yield break;
        }

        for (int attempt = 0; attempt < 4 && !receivedAuthoritativeState; attempt++)
        {
            Debug.Log($"[AndarBahar] Requesting authoritative state (attempt {attempt + 1}).");
            session.RequestState();
            yield return new WaitForSecondsRealtime(1f);
        }
        registrationRoutine = null;
    }

    /// <summary>
    /// Runs every frame: syncs the shared balance, keeps registration and the state request alive,
    /// drives the countdown and its side effects, retries a requested previous-ticket restore, and
    /// animates highlights.
    /// </summary>
    private void Update()
    {
        SyncGlobalBalance();

        // Polls state every two seconds until the first authoritative state arrives, covering
        // requests lost while RegisterWhenReady was no longer running.
        if (session != null && session.IsAuthenticated && session.IsGameRegistered && session.CurrentGameId == GameId &&
            !receivedAuthoritativeState && Time.unscaledTime >= nextStateRequestAt)
        {
            nextStateRequestAt = Time.unscaledTime + 2f;
            session.RequestState();
        }
        // Restarts registration if the session is authenticated but no longer registered for this
        // game and no attempt is running.
        if (session != null && session.IsAuthenticated && registrationRoutine == null && (!session.IsGameRegistered || session.CurrentGameId != GameId))
        {
            registrationRoutine = StartCoroutine(RegisterWhenReady());
        }

        // Estimated server time; all deadline arithmetic below uses it.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverClockOffset;
        if (phase == "betting" || phase == "dealing" || phase == "result")
        {
            // A deadline 12,300 ms away gives remaining 12.3 and remainingSeconds 13; a deadline
            // already passed gives 0 rather than a negative count.
            float remaining = Mathf.Max(0f, (phaseDeadline - now) / 1000f);
            float duration = Mathf.Max(1f, phaseDuration / 1000f);
            int remainingSeconds = Mathf.Max(0, Mathf.CeilToInt(remaining));
            int durationSeconds = Mathf.Max(1, Mathf.CeilToInt(duration));
            SetText("TimerText", FormatTimer(remainingSeconds));
            // Red from 10 down to 4 seconds; the last three seconds go back to white.
            bool warningWindow = remainingSeconds <= 10 && remainingSeconds > 3;
            SetTimerTextColor(warningWindow ? new Color(1f, 0.08f, 0.02f, 1f) : Color.white);
            PlayTimerTickWhenSecondChanges(remainingSeconds);
            // Fill uses whole seconds, e.g. 13 of a 30-second phase fills 13/30 ≈ 0.43.
            SetTimerFill((float)remainingSeconds / durationSeconds, warningWindow);
            // Auto-confirm needs the one-second window before the lock, a ticket of at least 5, no
            // confirmation or pending command, and a registered session; the round id is stored
            // first so it cannot fire twice.
            if (phase == "betting" && remaining <= AutoConfirmTriggerSeconds && remaining > betCutoffSeconds && autoConfirmedRoundId != roundId &&
                TotalBet >= MinimumTotalBet && !betConfirmed && !commandPending && session != null && session.IsGameRegistered)
            {
                autoConfirmedRoundId = roundId;
                ConfirmBets();
            }

            bool roundActive = phase == "betting" || phase == "dealing";
            // From the lock onwards in betting or dealing, hold-repeat stops and any Prev Bet
            // offer is withdrawn; the "Bet Time Over." message is written only once per lock.
            if (roundActive && remaining <= betCutoffSeconds)
            {
                StopHeldBet();
                previousBetAvailable = false;
                previousBetRequested = false;
                SetText("BetOkBtnTxt", "Bet Ok");
                SetBetOkBlinking(false);
                if (!betTimeOverShown)
                {
                    SetMessage("Bet Time Over.");
                    betTimeOverShown = true;
                }
            }
            else if (roundActive)
            {
                // Time back above the cutoff (e.g. a new deadline) clears the lock message and
                // resets the flag.
                if (betTimeOverShown)
                {
                    SetMessage("Press PreBetOK button or Make Bet.");
                }
                betTimeOverShown = false;
            }

            if (phase == "betting")
            {
                // The shuffle starts once per betting phase; finalFiveStarted is reset when a
                // betting phase or new round begins.
                if (remaining <= 5f && !finalFiveStarted)
                {
                    StartFinalFiveShuffle();
                }

                // A deadline pushed back above five seconds hides the dealer again, which also
                // lifts the betting block it caused.
                if (remaining > 5f && dealerWaitingForDeal)
                {
                    HideDealer();
                }
            }
        }

        // Completes a Prev Bet request made while restoring was not yet possible, once no bets are
        // placed and betting is open.
        if (previousBetRequested && previousBetAvailable && bets.Count == 0 && CanPlaceOrConfirmBet())
        {
            RestorePreviousBets();
        }

        UpdateInteractionAnimations();
    }

    /// <summary>
    /// Reloads the balance only when the shared revision changed, so a balance this class set
    /// locally is not overwritten every frame.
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
    /// Before confirmation the shown balance subtracts the unconfirmed ticket: 500 with 60 staked
    /// shows "440.00". After confirmation the balance is shown unchanged.
    /// </summary>
    private void RefreshBalancePreview()
    {
        double displayed = betConfirmed ? balance : Math.Max(0d, balance - TotalBet);
        SetText("ScoreText", displayed.ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// LateUpdate runs after every Update and after animation has been evaluated, so a side glow
    /// that anything re-enabled during the frame is still hidden when the frame renders.
    /// </summary>
    private void LateUpdate()
    {
        foreach (SpriteRenderer glow in sideGlowGuards)
        {
            if (glow != null)
            {
                glow.enabled = false;
            }
        }
    }

    /// <summary>
    /// Caches every scene object used later by name, creates what the scene lacks (dealt cards,
    /// card glows, chip glows, audio sources) and records home scales and positions the reset code
    /// returns to.
    /// </summary>
    private void BindScene()
    {
        timerObject = Find("Timer");
        if (timerObject != null)
        {
            timerFill = timerObject.GetComponent<Image>();
            // The radial fill quad gets a fixed local z and an AndarBaharRadialSpriteFill, added
            // when the scene has none, initialised with the quad's own mesh components.
            Transform timerQuad = timerObject.transform.Find("Quad");
            if (timerQuad != null)
            {
                Vector3 timerQuadPosition = timerQuad.localPosition;
                timerQuadPosition.z = 29.5f;
                timerQuad.localPosition = timerQuadPosition;
                MeshRenderer radialRenderer = timerQuad.GetComponent<MeshRenderer>();
                MeshFilter radialFilter = timerQuad.GetComponent<MeshFilter>();
                radialTimer = timerQuad.GetComponent<AndarBaharRadialSpriteFill>();
                if (radialTimer == null)
                {
                    radialTimer = timerQuad.gameObject.AddComponent<AndarBaharRadialSpriteFill>();
                }
                radialTimer.Initialize(radialRenderer, radialFilter);
            }
            // The tick audio source exists only if the clip loads; it is 2D (spatialBlend 0) and
            // plays through PlayOneShot from PlayTimerTickWhenSecondChanges.
            timerTickClip = Resources.Load<AudioClip>("AndarBahar/AB_Timer");
            if (timerTickClip != null)
            {
                GameObject tickObject = new GameObject("TimerTickAudio");
                tickObject.transform.SetParent(timerObject.transform, false);
                timerTickSource = tickObject.AddComponent<AudioSource>();
                timerTickSource.playOnAwake = false;
                timerTickSource.loop = false;
                timerTickSource.spatialBlend = 0f;
                timerTickSource.volume = 0.8f;
            }
        }

        slotMotion = Find("SlotMotion");
        character = Find("Character");
        characterWithCard = Find("CharacterWithCard");
        BuildCharacterFrames();
        animatedCard = Find("AnimatedCard");
        mainCard = Find("MainCard");
        cardGlow = Find("CardGlow");
        sideGlow = Find("AndarBaharCardGlow");
        // Order matters here: the runtime root is parented next to the main card, anchors are read
        // from the side glow before RemoveSideCardFrames destroys it, and dealt cards are created
        // at those anchors only when the scene has none.
        AttachRuntimeVisualsToScene();
        ResolveSideCardAnchors();
        RemoveSideCardFrames();
        andarCard = Find("AndarDealtCard") ?? CreateDealtCard("AndarDealtCard", andarCardAnchor);
        baharCard = Find("BaharDealtCard") ?? CreateDealtCard("BaharDealtCard", baharCardAnchor);
        // Home scales are recorded once so RestoreAnimatedTransforms can undo a flip interrupted
        // at zero width.
        animatedCardHomeScale = animatedCard != null ? animatedCard.transform.localScale : Vector3.one;
        mainCardHomeScale = mainCard != null ? mainCard.transform.localScale : Vector3.one;
        andarCardHomeScale = andarCard != null ? andarCard.transform.localScale : Vector3.one;
        baharCardHomeScale = baharCard != null ? baharCard.transform.localScale : Vector3.one;
        if (cardGlow != null)
        {
            cardGlowScale = cardGlow.transform.localScale;
        }
        if (character != null) characterHome = character.transform.localPosition;
        if (animatedCard != null) animatedCardHome = animatedCard.transform.localPosition;

        SpriteRenderer mainRenderer = mainCard != null ? mainCard.GetComponent<SpriteRenderer>() : null;
        if (mainRenderer != null)
        {
            // The main card's sprite supplies the atlas BuildCardSprites slices; its sorting order
            // is raised to at least 20, and the animated card's to at least 21 so the flying card
            // draws over it.
            atlasSprite = mainRenderer.sprite;
            mainRenderer.sortingOrder = Math.Max(20, mainRenderer.sortingOrder);
        }
        SpriteRenderer animatedRenderer = animatedCard != null ? animatedCard.GetComponent<SpriteRenderer>() : null;
        if (animatedRenderer != null)
        {
            animatedRenderer.sortingOrder = Math.Max(21, animatedRenderer.sortingOrder);
        }
        // Falls back to the AnimatedCardSR object's sprite when the main card has no renderer or
        // sprite.
        if (atlasSprite == null)
        {
            GameObject animated = Find("AnimatedCardSR");
            atlasSprite = animated != null ? animated.GetComponent<SpriteRenderer>()?.sprite : null;
        }

        // Bet indices 0 to 23: each gets its clickable target and, except the side bets 0 and 1, a
        // highlight; card indices 2 to 14 without an authored BetButtonSR_ glow get one built from
        // the scene's card glow.
        for (int index = 0; index < 24; index++)
        {
            GameObject target = FindInteractiveBetTarget(index);
            if (target != null)
            {
                betTargets[index] = target;
            }
            GameObject glow = Find($"BetButtonSR_{index}");

            if (!IsSideBet(index))
            {
                if (glow == null && index >= 2 && index <= 14 && cardGlow != null && target != null)
                {
                    glow = CreateCardTargetGlow(index, target);
                }
                if (glow != null)
                {
                    betGlows[index] = glow;
                    // The glow's authored scale is stored too, and it starts hidden.
                    authoredScales[glow.transform] = glow.transform.localScale;
                    SetBetGlowActive(glow, false);
                }
            }
        }
        // The scene's own card glow is hidden unless it was bound as some index's highlight.
        if (cardGlow != null && !betGlows.ContainsValue(cardGlow))
        {
            cardGlow.SetActive(false);
        }
        // Needs the side anchors resolved above to know which card glows sit over the side-card
        // spots.
        CacheSideGlowGuards();

        timerTextObject = Find("TimerText");
        Renderer timerTextRenderer = timerTextObject != null ? timerTextObject.GetComponent<Renderer>() : null;
        if (timerTextRenderer != null)
        {
            // Timer text drawn at sorting order 102 so it sits above the radial fill.
            timerTextRenderer.sortingOrder = 102;
        }

        GameObject takeButton = Find("TakeButtonRenderer");
        takeButtonGlowRenderer = takeButton != null ? takeButton.GetComponent<SpriteRenderer>() : null;

        GameObject betOkButton = Find("BetOkButtonIconGlow");
        betOkButtonGlowRenderer = betOkButton != null ? betOkButton.GetComponent<SpriteRenderer>() : null;
        // The payout tick reuses the audio profile's bet clip; without it AnimatePayoutTransfer
        // runs silently.
        RecoveredGameAudioProfile audioProfile = Resources.Load<RecoveredGameAudioProfile>("GameAudio/AndarBahar");
        payoutTickClip = audioProfile != null ? audioProfile.bet : null;
        if (payoutTickClip != null)
        {
            GameObject tickObject = new GameObject("TakePayoutTicks");
            tickObject.transform.SetParent(transform, false);
            payoutTickSource = tickObject.AddComponent<AudioSource>();
            payoutTickSource.playOnAwake = false;
            payoutTickSource.loop = false;
            payoutTickSource.spatialBlend = 0f;
            payoutTickSource.volume = 0.9f;
        }
        SetTakeWinBlinking(false);
        SetBetOkBlinking(false);

        // Only chips present in the scene are bound; a missing chip has no selection glow and no
        // flight animation.
        for (int index = 0; index < ChipValues.Length; index++)
        {
            GameObject chip = Find($"Chip_{ChipValues[index]}");
            if (chip == null) continue;
            chipTargets[ChipValues[index]] = chip;
            SpriteRenderer sourceRenderer = chip.GetComponent<SpriteRenderer>();
            if (sourceRenderer != null)
            {
                chipGlows[ChipValues[index]] = CreateChipGlow(sourceRenderer, index);
            }
        }

        // History slots are sorted by local x so index 0 is the leftmost, then all hidden until
        // UpdateHistory fills them.
        GameObject history = Find("Last5Cards");
        if (history != null)
        {
            foreach (Transform child in history.transform)
            {
                SpriteRenderer renderer = child.GetComponent<SpriteRenderer>();
                if (renderer != null)
                {
                    historyCards.Add(renderer);
                    authoredScales[renderer.transform] = renderer.transform.localScale;
                }
            }
            historyCards.Sort((a, b) => a.transform.localPosition.x.CompareTo(b.transform.localPosition.x));
            foreach (SpriteRenderer renderer in historyCards)
            {
                renderer.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// One root holds the markers and dealt cards so OnDestroy removes them all by destroying it.
    /// </summary>
    private void CreateRuntimeVisualRoots()
    {
        runtimeVisualRoot = new GameObject("AndarBaharRuntimeVisuals").transform;
        betMarkerRoot = new GameObject("BetMarkers").transform;
        betMarkerRoot.SetParent(runtimeVisualRoot, false);
        dealtCardRoot = new GameObject("DealtCards").transform;
        dealtCardRoot.SetParent(runtimeVisualRoot, false);
    }

    /// <summary>
    /// Reparents without keeping world position and zeroes the local transform, so runtime visuals
    /// share the main card parent's space and scale.
    /// </summary>
    private void AttachRuntimeVisualsToScene()
    {
        if (runtimeVisualRoot == null || mainCard == null) return;
        runtimeVisualRoot.SetParent(mainCard.transform.parent, false);
        runtimeVisualRoot.localPosition = Vector3.zero;
        runtimeVisualRoot.localRotation = Quaternion.identity;
        runtimeVisualRoot.localScale = Vector3.one;
    }

    /// <summary>
    /// Each coordinate falls back in turn: side glow, the side text objects, then fixed numbers.
    /// Without a side glow and with AndarTxt at (-10, -8), the card y is -8 + 6.4 = -1.6; the bahar
    /// x mirrors the andar x when "BaharTxt " is missing. With a side glow, z is 0.08 less than the
    /// glow's.
    /// </summary>
    private void ResolveSideCardAnchors()
    {
        GameObject andarText = Find("AndarTxt");
        GameObject baharText = Find("BaharTxt ");
        float cardY = sideGlow != null ? sideGlow.transform.position.y : (andarText != null ? andarText.transform.position.y + 6.4f : -2.35f);
        float andarX = sideGlow != null ? sideGlow.transform.position.x : (andarText != null ? andarText.transform.position.x : -15.8f);
        float baharX = baharText != null ? baharText.transform.position.x : -andarX;
        float z = sideGlow != null ? sideGlow.transform.position.z - 0.08f : 27.9f;
        andarCardAnchor = new Vector3(andarX, cardY, z);
        baharCardAnchor = new Vector3(baharX, cardY, z);
    }

    /// <summary>
    /// Clones the main card's sprite, material and sorting layer into a hidden card at the anchor,
    /// sorted at least two above the main card and never below 20; returns null when there is no
    /// main card or renderer.
    /// </summary>
    private GameObject CreateDealtCard(string objectName, Vector3 anchor)
    {
        if (mainCard == null) return null;
        SpriteRenderer source = mainCard.GetComponent<SpriteRenderer>();
        if (source == null) return null;
        GameObject card = new GameObject(objectName);
        if (dealtCardRoot != null) card.transform.SetParent(dealtCardRoot, false);
        card.transform.position = anchor;
        card.transform.localScale = mainCard.transform.localScale;
        SpriteRenderer renderer = card.AddComponent<SpriteRenderer>();
        renderer.sprite = source.sprite;
        renderer.sharedMaterial = source.sharedMaterial;
        renderer.sortingLayerID = source.sortingLayerID;
        renderer.sortingOrder = Math.Max(20, source.sortingOrder + 2);
        card.SetActive(false);
        return card;
    }

    /// <summary>
    /// Slices 52 card sprites from the atlas: column from id % 13, where rank 0 takes the last
    /// column 12 and rank r takes column r - 1, and row from the suit block id / 13 through
    /// sourceRows. Wide atlases (1220 px or more) use 93×141 cells on a 94×142 step, otherwise an
    /// even 13×4 grid. Id 0 on a wide atlas: column 12, row 2, so the rect starts at (1128, 284),
    /// counting y from the texture's bottom.
    /// </summary>
    private void BuildCardSprites()
    {
        if (atlasSprite == null || atlasSprite.texture == null) return;
        Texture2D texture = atlasSprite.texture;
        bool useFixedSlices = texture.width >= 1220;
        float sourceWidth = useFixedSlices ? 93f : texture.width / 13f;
        float sourceHeight = useFixedSlices ? 141f : texture.height / 4f;
        float sourceXStep = useFixedSlices ? 94f : sourceWidth;
        float sourceYStep = useFixedSlices ? 142f : sourceHeight;
        int[] sourceRows = { 2, 3, 0, 1 };

        for (int id = 0; id < 52; id++)
        {
            int value = id % 13;
            int suit = id / 13;
            int atlasValue = value == 0 ? 12 : value - 1;
            Rect rect = new Rect(atlasValue * sourceXStep, sourceRows[suit] * sourceYStep, sourceWidth, sourceHeight);
            Sprite sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), atlasSprite.pixelsPerUnit, 0u, SpriteMeshType.FullRect, Vector4.zero, false);
            sprite.name = $"AB_Card_{id}";
            cardSprites[id] = sprite;
        }
    }

    /// <summary>
    /// Same column and row mapping on the history texture, with 41×58 cells offset by 1 px in y: id
    /// 13 is column 12, row 3, so the rect starts at (492, 175). Returns without sprites when the
    /// texture fails to load, leaving history slots hidden.
    /// </summary>
    private void BuildHistoryCardSprites()
    {
        Texture2D texture = Resources.Load<Texture2D>("AndarBahar/CardLast5Data");
        if (texture == null) return;
        int[] sourceRows = { 2, 3, 0, 1 };
        for (int id = 0; id < 52; id++)
        {
            int value = id % 13;
            int suit = id / 13;
            int atlasValue = value == 0 ? 12 : value - 1;
            Rect rect = new Rect(atlasValue * 41f, 1f + sourceRows[suit] * 58f, 41f, 58f);
            Sprite sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, Vector4.zero, false);
            sprite.name = $"AB_HistoryCard_{id}";
            historyCardSprites[id] = sprite;
        }
    }

    /// <summary>
    /// Walks every transform in the active scene, inactive ones included, and gives each one that
    /// AndarBaharInputMap marks interactive a pointer target pointing back to this script. Scales
    /// already recorded by BindScene are kept.
    /// </summary>
    private void BindPointerTargets()
    {
        foreach (GameObject rootObject in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            foreach (Transform child in rootObject.GetComponentsInChildren<Transform>(true))
            {
                if (!AndarBaharInputMap.IsInteractive(child.name))
                {
                    continue;
                }
                if (!authoredScales.ContainsKey(child))
                {
                    authoredScales[child] = child.localScale;
                }
                AndarBaharPointerTarget target = child.GetComponent<AndarBaharPointerTarget>();
                if (target == null)
                {
                    target = child.gameObject.AddComponent<AndarBaharPointerTarget>();
                }
                target.Configure(this);
            }
        }
    }

    /// <summary>
    /// Bet targets keep their authored size and are highlighted through their glow; side bets get
    /// neither, so hoveredBetIndex goes back to -1. Other controls grow by 6%.
    /// </summary>
    public void PointerEnter(GameObject target)
    {
        if (target == null || !authoredScales.TryGetValue(target.transform, out Vector3 authoredScale))
        {
            return;
        }
        hoveredTarget = target;
        hoveredBetIndex = BetIndexFromName(target.name);
        if (IsSideBet(hoveredBetIndex))
        {
            hoveredBetIndex = -1;
            target.transform.localScale = authoredScale;
            SetColor(target, Color.white);
            return;
        }

        if (hoveredBetIndex >= 0)
        {
            target.transform.localScale = authoredScale;
            SetColor(target, Color.white);
            RefreshBetGlows();
            return;
        }

        target.transform.localScale = authoredScale * 1.06f;
        SetColor(target, Color.white);
        RefreshBetGlows();
    }

    /// <summary>
    /// Leaving the held marker stops hold-repeat. A selected chip keeps its 1.08 enlargement unless
    /// the name also maps to a bet index that has a stake.
    /// </summary>
    public void PointerExit(GameObject target)
    {
        if (target == null || !authoredScales.TryGetValue(target.transform, out Vector3 authoredScale))
        {
            return;
        }
        if (hoveredTarget == target)
        {
            hoveredTarget = null;
            hoveredBetIndex = -1;
        }
        if (BetIndexFromName(target.name) == heldBetIndex)
        {
            StopHeldBet();
        }
        int targetBetIndex = BetIndexFromName(target.name);
        bool hasTableBet = targetBetIndex >= 0 && bets.ContainsKey(targetBetIndex);
        if (!IsSelectedChip(target.name) || hasTableBet)
        {
            target.transform.localScale = authoredScale;
        }
        SetColor(target, Color.white);
        RefreshBetGlows();
    }

    /// <summary>
    /// A bet target stakes one chip on press and then repeats while held; pressing a marker other
    /// than the blinking result card stops that blink. Other controls shrink by 4% and act only on
    /// release through HandleClick.
    /// </summary>
    public void PointerDown(GameObject target)
    {
        if (target == null || !authoredScales.TryGetValue(target.transform, out Vector3 authoredScale))
        {
            return;
        }
        int betTargetIndex = BetIndexFromName(target.name);
        if (betTargetIndex >= 0)
        {
            if (!CanPlaceOrConfirmBet())
            {
                StopHeldBet();
                return;
            }
            if (betTargetIndex != resultCardBetIndex)
            {
                StopResultCardBlink();
            }
            StopHeldBet();
            heldBetIndex = betTargetIndex;
            AddBet(betTargetIndex);
            // The repeat starts only while betting is still open after the first chip.
            if (CanPlaceOrConfirmBet())
            {
                heldBetRoutine = StartCoroutine(RepeatHeldBet(betTargetIndex));
            }
        }
        else
        {
            target.transform.localScale = authoredScale * 0.96f;
        }
    }

    /// <summary>
    /// Bet targets only end the hold on release, so a tap stakes exactly the chip added in
    /// PointerDown; other controls run their action here. A chip that became selected is left at
    /// 1.08 of its authored scale.
    /// </summary>
    public void PointerUp(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        if (BetIndexFromName(target.name) >= 0)
        {
            StopHeldBet();
        }
        else
        {
            HandleClick(target.name);
        }
        if (authoredScales.TryGetValue(target.transform, out Vector3 authoredScale))
        {
            target.transform.localScale = IsSelectedChip(target.name)
                ? authoredScale * 1.08f
                : authoredScale;
        }
        RefreshBetGlows();
    }

    /// <summary>
    /// Dispatches by name: chips change the denomination, the cancel buttons undo the last marker
    /// or clear the ticket, Bet Ok restores or confirms, Take collects and Exit leaves. Every
    /// non-bet click plays the confirm sound, even when the name matches nothing.
    /// </summary>
    private void HandleClick(string objectName)
    {
        int betTargetIndex;
        if (objectName.StartsWith("BetButton_", StringComparison.OrdinalIgnoreCase) &&
            TryTrailingNumber(objectName, out betTargetIndex))
        {
            if (betTargetIndex != resultCardBetIndex)
            {
                StopResultCardBlink();
            }
            AddBet(betTargetIndex);
            return;
        }

        RecoveredGameAudio.Play(GameAudioCue.ButtonConfirm, 0.75f);

        int chipValue;
        if (objectName.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase) &&
            TryTrailingNumber(objectName, out chipValue))
        {
            selectedChip = chipValue;
            UpdateChipSelection();
            return;
        }

        if (objectName.IndexOf("CancelSpecificBet", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            CancelSpecific();
        }
        else if (objectName.IndexOf("CancelBetButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ClearBets();
        }
        else if (objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // With a previous ticket on offer and nothing staked, the first press restores it; the
            // next press confirms.
            if (previousBetAvailable && bets.Count == 0)
            {
                previousBetRequested = true;
                RestorePreviousBets();
            }
            else
            {
                ConfirmBets();
            }
        }
        else if (objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Take();
        }
        else if (objectName.IndexOf("ExitButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            session?.LeaveToLobby();
        }
    }

    /// <summary>
    /// Adds the selected chip to one marker. The reservation is enlarged to the new total before
    /// the ticket changes, so a refused reservation leaves bets, markers and labels untouched: 40
    /// staked plus a 25 chip asks to reserve 65.
    /// </summary>
    private void AddBet(int index)
    {
        if (!CanPlaceOrConfirmBet() || betConfirmed || commandPending)
        {
            // "Bet Time Over." is shown only for a betting phase with a known deadline; a
            // confirmed ticket or pending command just ignores the tap.
            if (!betConfirmed && !commandPending && phase == "betting" && phaseDeadline > 0)
            {
                SetMessage("Bet Time Over.");
            }
            return;
        }
        previousBetAvailable = false;
        previousBetRequested = false;
        SetText("BetOkBtnTxt", "Bet Ok");
        // Staking on the result card's own marker keeps its blink; any other marker stops it. The
        // side cards are hidden either way.
        DismissResultCards(index != resultCardBetIndex);
        bets.TryGetValue(index, out double current);
        if (current + selectedChip > MaximumBetPerMarker)
        {
            return;
        }
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            return;
        }
        if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet + selectedChip, out string insufficientScope))
        {
            SetMessage(AndarBaharMessageManager.ReserveFailure(insufficientScope));
            return;
        }

        bets[index] = current + selectedChip;
        lastBetIndex = index;
        SetBetAmount(index, bets[index]);
        SetText("TotalBetText", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        // The flight uses the chip just tapped as its denomination, which must be one of
        // ChipValues for a chip to be found.
        AnimateChipToBet(index, (int)selectedChip);
        SetBetOkBlinking(TotalBet >= MinimumTotalBet);
        RefreshBetGlows();
        RecoveredGameAudio.Play(GameAudioCue.LocalBetPlaced);
    }

    /// <summary>
    /// Removes the whole stake of the last-touched marker, not just its last chip, then shrinks the
    /// reservation to the new total: marker 3 at 20 with 45 staked in all leaves 25 reserved.
    /// </summary>
    private void CancelSpecific()
    {
        if (betConfirmed || commandPending || lastBetIndex < 0)
        {
            return;
        }
        bets.Remove(lastBetIndex);
        if (BalanceService.Instance != null)
        {
            BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out _);
        }
        RemoveBetMarker(lastBetIndex);
        SetBetAmount(lastBetIndex, 0);
        lastBetIndex = -1;
        SetText("TotalBetText", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        SetBetOkBlinking(TotalBet >= MinimumTotalBet);
        RefreshBetGlows();
    }

    /// <summary>
    /// Drops the whole ticket and releases the round reservation; a confirmed ticket or pending
    /// command is left as it is.
    /// </summary>
    private void ClearBets()
    {
        if (betConfirmed || commandPending)
        {
            return;
        }
        previousBetAvailable = false;
        previousBetRequested = false;
        SetText("BetOkBtnTxt", "Bet Ok");
        bets.Clear();
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        ClearBetMarkers();
        lastBetIndex = -1;
        RefreshBetAmounts();
        SetText("TotalBetText", "0");
        RefreshBalancePreview();
        SetBetOkBlinking(false);
        SetMessage("Please Bet to Start Game. Minimum bet=5.");
        RestoreBetTargetScales();
        RefreshBetGlows();
    }

    /// <summary>
    /// Sends the ticket once it is at least the minimum and betting is open. Reserving the exact
    /// total again is the last balance check before sending, and commandPending then freezes all
    /// edits until the server answers.
    /// </summary>
    private void ConfirmBets()
    {
        if (!CanPlaceOrConfirmBet() || betConfirmed || commandPending || TotalBet < MinimumTotalBet)
        {
            return;
        }
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            return;
        }
        if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out string insufficientScope))
        {
            SetMessage(AndarBaharMessageManager.ReserveFailure(insufficientScope));
            return;
        }
        StopHeldBet();
        // The snapshot is stored but not offered; it becomes available only when a Take captures
        // it.
        CapturePreviousBets(false);

        SetBetOkBlinking(false);
        SetText("BetOkBtnTxt", "Bet Ok");
        commandPending = true;
        session.SendGameCommand("place-bet", new JObject { ["bets"] = CreateBetPayload() });
    }

    /// <summary>
    /// Collects a win: needs a recorded payout or a confirmed ticket, the Take button armed, and no
    /// command or payout transfer running. payoutCollected is set at once so states do not re-arm
    /// Take; a failed ack clears it again.
    /// </summary>
    private void Take()
    {
        if ((resultPayout <= 0d && !betConfirmed) || !takeWinBlinking || commandPending || payoutTransferRoutine != null)
        {
            return;
        }
        CapturePreviousBets(true);
        SetTakeWinBlinking(false);
        payoutCollected = true;
        takeInFlight = true;
        DismissResultCards();
        commandPending = true;
        session.SendGameCommand("take", new JObject());
    }

    /// <summary>
    /// An empty ticket leaves the earlier snapshot in place, so a Take after a round without local
    /// bets can still offer the older ticket.
    /// </summary>
    private void CapturePreviousBets(bool makeAvailable)
    {
        if (bets.Count > 0)
        {
            BetTicket.CopyPositive(bets, previousBets);
        }
        if (makeAvailable)
        {
            previousBetAvailable = previousBets.Count > 0;
        }
    }

    /// <summary>
    /// Replays the stored ticket as local bets with markers placed directly. A total under 5
    /// withdraws the offer; a total above the balance (with 0.000001 slack) only drops the pending
    /// request, so the button can be pressed again later.
    /// </summary>
    private void RestorePreviousBets()
    {
        if (!previousBetAvailable || previousBets.Count == 0 || !CanPlaceOrConfirmBet() || betConfirmed || commandPending)
        {
            return;
        }

        double previousTotal = BetTicket.Total(previousBets);
        if (previousTotal < MinimumTotalBet)
        {
            previousBetAvailable = false;
            previousBetRequested = false;
            SetText("BetOkBtnTxt", "Bet Ok");
            SetBetOkBlinking(false);
            return;
        }

        if (previousTotal > balance + 0.000001d)
        {
            previousBetRequested = false;
            return;
        }

        bets.Clear();
        ClearBetMarkers();
        double total = 0d;
        foreach (KeyValuePair<int, double> previous in previousBets)
        {
            bets[previous.Key] = previous.Value;
            total += previous.Value;
            RestoreBetMarker(previous.Key, previous.Value);
        }

        previousBetAvailable = false;
        previousBetRequested = false;
        SetText("BetOkBtnTxt", "Bet Ok");
        SetText("TotalBetText", total.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBetAmounts();
        RefreshBalancePreview();
        SetBetOkBlinking(total >= MinimumTotalBet);
        RefreshBetGlows();
    }

    /// <summary>
    /// Sends every key, zero for empty markers, so the server always receives all 24 fields; bets
    /// {0: 50, 4: 10} send Andhar 50 and "3" 10. The key order here defines the meaning of each bet
    /// index.
    /// </summary>
    private JObject CreateBetPayload()
    {
        string[] keys = { "Andhar", "Bahar", "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "Heart", "Diamond", "Spade", "Club", "Red", "Black", "A_6", "seven", "8_K" };
        JObject payload = new JObject();
        for (int index = 0; index < keys.Length; index++)
        {
            payload[keys[index]] = bets.TryGetValue(index, out double value) ? value : 0d;
        }
        return payload;
    }

    /// <summary>
    /// Accepts the state body under payload, data or state, or the packet itself, and looks one
    /// more level down when phase and roundId are both missing. Any exception from applying it is
    /// logged so the socket callback continues.
    /// </summary>
    private void OnGameState(SocketIOEvent e)
    {
        JObject state = Parse(e);
        if (state.Value<string>("gameId") != GameId) return;
        // Marked before applying so Update's poll and the registration retries stop even if
        // applying throws.
        receivedAuthoritativeState = true;
        Debug.Log("[AndarBahar] Received authoritative game state.");
        JObject data = state["payload"] as JObject ?? state["data"] as JObject ?? state["state"] as JObject ?? state;
        if (data["phase"] == null && data["roundId"] == null)
        {
            JObject nestedPayload = data["payload"] as JObject;
            if (nestedPayload != null) data = nestedPayload;
        }
        if (data["phase"] == null && data["roundId"] == null)
        {
            JObject nestedState = data["state"] as JObject;
            if (nestedState != null) data = nestedState;
        }
        Debug.Log($"[AndarBahar] State phase={data.Value<string>("phase") ?? "<missing>"}, deadline={ReadLong(data["phaseDeadlineMs"], 0)}.");
        try { ApplyGameStatePayload(data); }
        catch (Exception exception) { Debug.LogException(exception); }
    }

    /// <summary>
    /// Applies one authoritative state: clock and timing, new-round reset, confirmed bets, pending
    /// win, history, then the phase. Also re-entered from DealSequence for deferred states.
    /// </summary>
    private void ApplyGameStatePayload(JObject data)
    {
        long clientNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With no server time the local time is used, which makes the offset 0.
        long serverNow = ReadLong(data["serverTimeMs"], ReadLong(data["serverTime"], clientNow));
        if (serverNow > 0 && lastAcceptedServerStateMs > 0 && serverNow + 250 < lastAcceptedServerStateMs)
        {
            Debug.Log($"[AndarBahar] Applying replayed state at {serverNow}; latest accepted state is {lastAcceptedServerStateMs}.");
        }
        if (serverNow > 0)
        {
            lastAcceptedServerStateMs = Math.Max(lastAcceptedServerStateMs, serverNow);
        }
        serverClockOffset = serverNow - clientNow;

        string incomingRoundId = data.Value<string>("roundId") ?? string.Empty;
        string previousPhase = phase;
        string incomingPhase = data.Value<string>("phase") ?? previousPhase;
        double pendingWinPayout = ReadNestedDouble(data["pendingWin"], "payout");
        // An empty incoming round id never counts as a new round.
        bool newRound = !string.IsNullOrEmpty(incomingRoundId) && incomingRoundId != roundId;
        // Only the round whose deal is on screen defers; the clone keeps later changes to the
        // packet from affecting it.
        if (newRound && dealingPresentation && string.Equals(presentedDealRoundId, roundId, StringComparison.Ordinal))
        {
            // The animation owns the old table until its terminal frame.
            deferredNextRoundState = (JObject)data.DeepClone();
            return;
        }
        // A win survives the reset when the server reports a pending payout or an uncollected
        // local payout exists at the round change.
        bool preservePendingWin = pendingWinPayout > 0d || (newRound && resultPayout > 0d && !payoutCollected);
        // The previous round can still be unsettled when a fast new round
        // arrives. Keep its newest pending win for the Take card even though
        // roundId is already advancing for the displayed round.
        if (newRound)
        {
            // Remembers the round being left so the audio gate can tell a late win for it from the
            // new round.
            previousRoundId = roundId;
        }
        roundId = incomingRoundId;
        long incomingStartedAt = ReadLong(data["phaseStartedAtMs"], 0);
        long incomingDeadline = ReadLong(data["phaseDeadlineMs"], 0);
        long incomingDuration = ReadLong(data["phaseDurationMs"], 0);
        // Timing sources in order of preference: explicit start and deadline, then elapsed and
        // remaining measured from server-now, then older keys that keep the previous values when
        // absent. Remaining 8,000 and elapsed 22,000 set start 22 s before now and the deadline 8
        // s after.
        if (incomingStartedAt > 0 && incomingDeadline > 0)
        {
            phaseStartedAt = incomingStartedAt;
            phaseDeadline = incomingDeadline;
        }
        else
        {
            long phaseElapsed = ReadLong(data["phaseElapsedMs"], 0);
            long phaseRemaining = ReadLong(data["phaseRemainingMs"], -1);
            if (phaseRemaining >= 0)
            {
                long observedAt = clientNow + serverClockOffset;
                phaseStartedAt = observedAt - phaseElapsed;
                phaseDeadline = observedAt + phaseRemaining;
            }
            else
            {
                phaseStartedAt = ReadLong(data["phaseStartedAt"], phaseStartedAt);
                phaseDeadline = ReadLong(data["phaseDeadline"], phaseDeadline);
            }
        }
        // Without an explicit duration it is derived and kept at least 1 ms so the fill division
        // stays valid.
        phaseDuration = incomingDuration > 0 ? incomingDuration : Math.Max(1L, phaseDeadline - phaseStartedAt);
        betCutoffSeconds = DefaultBetCutoffSeconds;
        // With no usable deadline the state stops here: round id and timing are updated but bets,
        // history and phase are not.
        if (phaseDeadline <= 0)
        {
            return;
        }
        // A new round clears the per-round guards and flags; bets, markers and the reservation are
        // kept only while the previous win is still owed.
        if (newRound)
        {
            autoConfirmedRoundId = string.Empty;
            presentedDealRoundId = string.Empty;
            completedDealRoundId = string.Empty;
            presentedResultAudioRoundId = string.Empty;
            betConfirmed = false;
            commandPending = false;
            betTimeOverShown = false;
            payoutCollected = false;
            currentRoundPayout = 0d;
            resultCardsDismissed = false;
            // A running payout transfer keeps animating; when none runs this only silences the
            // tick source.
            if (payoutTransferRoutine == null)
            {
                StopPayoutTransfer(false);
            }
            StopHeldBet();
            SetBetOkBlinking(false);
            if (!preservePendingWin)
            {
                resultPayout = 0d;
                BalanceService.Instance?.ReleaseReservation(GameId, "round");
                bets.Clear();
                ClearBetMarkers();
            }
            ResetRoundStateForNewBettingRound();
            RestoreBetTargetScales();
            // The offer is judged by the incoming round's phase, which ApplyPhase would set only later.
            phase = incomingPhase;
            // Offers the stored ticket as "Prev Bet" once betting for the new round is open.
            if (previousBetAvailable && bets.Count == 0 && CanPlaceOrConfirmBet())
            {
                SetText("BetOkBtnTxt", "Prev Bet");
                SetBetOkBlinking(true);
            }
        }

        JObject bet = data["bet"] as JObject;
        if (bet != null)
        {
            betConfirmed = bet.Value<bool?>("confirmed") ?? betConfirmed;
            // The server's confirmed bets replace the local ticket, except on a new round that
            // keeps a pending win while local bets remain.
            if (!newRound || !preservePendingWin || bets.Count <= 0)
            {
                RestoreConfirmedBets(bet["bets"] as JObject);
            }
            double paidWinnings = bet.Value<double?>("payout") ?? 0d;
            if (incomingPhase == "result" && !payoutCollected && !dealingPresentation)
            {
                // A missed presentation completion must not overwrite the
                // animated win before Take.
                SetText("WiningPointText", FormatWinnerAmount(paidWinnings));
            }
        }
        JObject pendingWin = data["pendingWin"] as JObject;
        if (pendingWin != null)
        {
            double payout = pendingWin.Value<double?>("payout") ?? 0d;
            // Ignored while a Take is in flight, so a state sent before the take completes cannot
            // re-arm the collected win.
            if (payout > 0d && !takeInFlight)
            {
                // The settlement metadata's bets restore the ticket that earned the win.
                JObject settlementMetadata = PendingSettlementMetadata(pendingWin);
                JObject pendingBets = settlementMetadata?["bets"] as JObject;
                if (pendingBets != null)
                {
                    RestoreConfirmedBets(pendingBets);
                }
                resultPayout = payout;
                pendingTakePayout = payout;
                string stateRoundId = pendingWin.Value<string>("roundId")
                    ?? settlementMetadata?.Value<string>("roundId")
                    ?? string.Empty;
                // A payout of 37.5 with no round id gives the key "37.5".
                pendingTakeAudioKey = string.IsNullOrEmpty(stateRoundId) ? payout.ToString("0.##", CultureInfo.InvariantCulture) : stateRoundId;
                payoutCollected = false;
                betConfirmed = true;
            }
        }
        UpdateHistory(data["history"] as JArray);
        ApplyPhase(previousPhase, incomingPhase, data, newRound);
        // Runs after ApplyPhase so the Take prompt replaces the phase message; during the deal it
        // waits for DealSequence to show it.
        if (pendingWinPayout > 0d && !payoutCollected)
        {
            pendingTakePayout = pendingWinPayout;
            if (!dealingPresentation)
            {
                ShowPendingTakePayout();
            }
        }
        Debug.Log($"[AndarBahar] Applied phase={phase}, deadline={phaseDeadline}, round={roundId}.");
    }

    /// <summary>
    /// Uses the pendingWin's own metadata, else the last settlement that has metadata, searching
    /// from the end; null when none or when pendingWin is null.
    /// </summary>
    private static JObject PendingSettlementMetadata(JObject pendingWin)
    {
        JObject direct = pendingWin?["metadata"] as JObject;
        if (direct != null) return direct;
        JArray settlements = pendingWin?["settlements"] as JArray;
        for (int index = settlements?.Count ?? 0; index > 0;)
        {
            direct = settlements[--index]?["metadata"] as JObject;
            if (direct != null) return direct;
        }
        return null;
    }

    /// <summary>
    /// Replaces the whole local ticket with the server's amounts, skipping non-positive ones; a
    /// null object leaves the ticket untouched. The reservation and lastBetIndex are not changed.
    /// </summary>
    private void RestoreConfirmedBets(JObject serverBets)
    {
        if (serverBets == null) return;
        string[] keys = { "Andhar", "Bahar", "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "Heart", "Diamond", "Spade", "Club", "Red", "Black", "A_6", "seven", "8_K" };
        bets.Clear();
        ClearBetMarkers();
        for (int index = 0; index < keys.Length; index++)
        {
            double amount = serverBets.Value<double?>(keys[index]) ?? 0d;
            if (amount <= 0) continue;
            bets[index] = amount;
            RestoreBetMarker(index, amount);
        }
        RefreshBetAmounts();
        RefreshBetGlows();
        SetText("TotalBetText", TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Draws a committed marker directly at its spot. Its chip is the largest denomination not
    /// above the amount: 730 uses the 500 chip and 5 uses the 10 chip; the label shows the full
    /// amount.
    /// </summary>
    private void RestoreBetMarker(int index, double amount)
    {
        if (!betTargets.TryGetValue(index, out GameObject target) || target == null)
        {
            return;
        }
        int denomination = ChipValues[0];
        foreach (int value in ChipValues)
        {
            if (value <= amount)
            {
                denomination = value;
            }
        }
        if (!chipTargets.TryGetValue(denomination, out GameObject chip) || chip == null)
        {
            return;
        }
        SpriteRenderer source = chip.GetComponent<SpriteRenderer>();
        if (source == null || !betMarkerSprites.TryGetValue(denomination, out Sprite landedSprite))
        {
            return;
        }
        GameObject marker = CreateBetMarker($"BetChipMarker_{index}", index, denomination, amount, source, BetMarkerAnchor(index, target), target);
        if (marker == null)
        {
            return;
        }
        // A restored bet is already committed; do not replay the upward placement burst.
        marker.transform.position = BetMarkerAnchor(index, target);
        // Placed at the chip's full scale, not the 0.68 starting scale of a flight.
        marker.transform.localScale = source.transform.lossyScale;
        marker.transform.localRotation = Quaternion.identity;
        SpriteRenderer markerRenderer = marker.GetComponent<SpriteRenderer>();
        if (markerRenderer != null) markerRenderer.sprite = landedSprite;
        Transform amountTransform = marker.transform.Find("Amount");
        if (amountTransform != null) amountTransform.gameObject.SetActive(true);
        betMarkers[index] = marker;
    }

    /// <summary>
    /// Sets the new phase and stages the table: a new betting phase resets the presentation,
    /// dealing or result with deal data starts the deal, a result during the deal is deferred, and
    /// a plain result shows the outcome.
    /// </summary>
    private void ApplyPhase(string previousPhase, string nextPhase, JObject data, bool newRound)
    {
        // Comparison is ordinal, so a repeated state for the same phase only reaches the
        // transition work when it starts a new round.
        bool transitioned = !string.Equals(nextPhase, previousPhase, StringComparison.Ordinal);
        phase = nextPhase;
        if (phase == "betting")
        {
            if (transitioned || newRound)
            {
                // When this round's deal coroutine is still running, the dealer and coroutines are
                // left alone so it can finish.
                bool finishingCurrentPresentation = dealRoutine != null && presentedDealRoundId == roundId;
                // Keep an unaccepted previous win collectible during the new betting round.
                SetTakeWinBlinking(resultPayout > 0d && !payoutCollected);
                // The next timer second becomes a fresh baseline, so no tick plays for the jump to
                // a new full count.
                lastDisplayedTimerSecond = -1;
                finalFiveStarted = false;
                betTimeOverShown = false;
                if (!finishingCurrentPresentation)
                {
                    HideDealer();
                    StopRoundCoroutines();
                    RestorePersistedCenterCard(data);
                }
                SetTimerFill(1f, false);
                SetMessage(AndarBaharMessageManager.BettingStart(resultPayout > 0d && !payoutCollected));
                RecoveredGameAudio.StopRoundLoop();
            }
        }
        else if (phase == "dealing" && data["mainCard"] != null && data["dealSequence"] is JArray && completedDealRoundId != roundId)
        {
            // A client that restored mid-dealing may not receive a later start
            // state. Replay the presentation locally.
            if (presentedDealRoundId != roundId || dealRoutine == null)
            {
                // Replays the deal for a client that joined mid-dealing; a deal already playing
                // for this round is not restarted.
                lastDisplayedTimerSecond = -1;
                SetMessage("This is a Demo game.");
                StartDealing(data);
            }
        }
        else if (phase == "result" && dealingPresentation)
        {
            // The latest result state replaces any earlier one and is applied when DealSequence
            // ends.
            deferredPhaseState = (JObject)data.DeepClone();
            return;
        }
        else if (phase == "result" && data["mainCard"] != null && data["dealSequence"] is JArray && completedDealRoundId != roundId)
        {
            // A result that arrives with deal data not yet presented plays the deal first; its
            // result is then applied through the deferred state.
            SetMessage("This is a Demo game.");
            StartDealing(data);
        }
        else if (phase == "result")
        {
            // Plain result: stops any round animation and returns the dealer and animated card to
            // their homes.
            lastDisplayedTimerSecond = -1;
            StopRoundCoroutines();
            if (animatedCard != null)
            {
                animatedCard.SetActive(false);
                animatedCard.transform.localPosition = animatedCardHome;
            }
            if (character != null)
            {
                character.SetActive(false);
                character.transform.localPosition = characterHome;
            }
            if (characterWithCard != null)
            {
                characterWithCard.SetActive(false);
            }
            // The cards this round's deal showed stay; the server's cards fill in a result shown without a deal.
            if (!resultCardsDismissed && completedDealRoundId != roundId)
            {
                // When this round's deal was not seen, the server's cards are placed without
                // animation.
                RestoreResultCards(data);
            }
            RecoveredGameAudio.StopRoundLoop();
            JObject result = data["bet"] as JObject;
            if (result != null)
            {
                double won = result.Value<double?>("payout") ?? 0d;
                // A missing settled flag counts as settled.
                bool unsettled = !(result.Value<bool?>("settled") ?? true);
                if (unsettled)
                {
                    // Resume state can arrive before the round settlement. Never
                    // claim the previous payout or play a loss audio for this frame.
                    SetTakeWinBlinking(false);
                    SetMessage("Calculating result...");
                }
                else
                {
                bool hasWinningSideBet = HasWinningSideBet(data);
                // Payouts only grow within a round, so a later state with a smaller figure cannot
                // lower the win shown.
                currentRoundPayout = Math.Max(currentRoundPayout, won);
                resultPayout = Math.Max(resultPayout, won);
                // A stake on the winning side counts as collectible even while the payout reads 0.
                bool hasCollectibleWin = currentRoundPayout > 0d || hasWinningSideBet;
                SetTakeWinBlinking(hasCollectibleWin && !payoutCollected);
                if (!payoutCollected)
                {
                    SetMessage(AndarBaharMessageManager.Result(hasCollectibleWin));
                }
                // The result sound is handled once per round, and only if the gate has not played
                // this outcome already.
                if (presentedResultAudioRoundId != roundId)
                {
                    presentedResultAudioRoundId = roundId;
                    const string resultCue = "result";
                    string resultVariant = hasCollectibleWin ? "win" : "lose";
                    if (outcomeAudioGate.TryMarkVisibleRoundPlayed(roundId, roundId, previousRoundId, resultCue, resultVariant))
                    {
                        RecoveredGameAudio.Play(hasCollectibleWin ? GameAudioCue.AndarBaharResultWin : GameAudioCue.AndarBaharResultLose);
                    }
                }
                }
            }
            else
            {
                // Without a bet block the stored payout alone decides the message and Take.
                bool hasCollectibleWin = resultPayout > 0d;
                SetTakeWinBlinking(hasCollectibleWin && !payoutCollected);
                SetMessage(AndarBaharMessageManager.Result(hasCollectibleWin));
            }
        }
    }

    /// <summary>
    /// Shows last round's card on the main card during betting; a missing id leaves the main card
    /// as it is.
    /// </summary>
    private void RestorePersistedCenterCard(JObject data)
    {
        int mainCardId = (data?["lastResultCard"] as JObject)?.Value<int?>("id") ?? -1;
        if (mainCardId >= 0)
        {
            SetCard(mainCard, mainCardId);
        }
    }

    /// <summary>
    /// Places the result cards without animation; for each side the last entry wins, and any side
    /// other than "andar" goes to bahar.
    /// </summary>
    private void RestoreResultCards(JObject data)
    {
        int mainCardId = (data["mainCard"] as JObject)?.Value<int?>("id") ?? -1;
        if (mainCardId >= 0) SetCard(mainCard, mainCardId);
        JArray sequence = data["dealSequence"] as JArray;
        if (sequence == null) return;
        for (int index = 0; index < sequence.Count; index++)
        {
            JObject item = sequence[index] as JObject;
            if (item == null) continue;
            string side = item.Value<string>("side");
            int cardId = item.Value<int>("id");
            SetCard(side == "andar" ? andarCard : baharCard, cardId);
        }
    }

    /// <summary>
    /// Five seconds before the deadline: the dealer waits with a card, the slot animation restarts
    /// and the roll and ambience sounds play.
    /// </summary>
    private void StartFinalFiveShuffle()
    {
        finalFiveStarted = true;
        ShowDealerWaitingForDeal();
        if (!betTimeOverShown)
        {
            SetMessage("Bet Time Over.");
        }
        if (slotRoutine != null) StopCoroutine(slotRoutine);
        slotRoutine = StartCoroutine(PlaySlotAnimation());
        RecoveredGameAudio.Play(GameAudioCue.AndarBaharSlotRoll);
        RecoveredGameAudio.Play(GameAudioCue.LobbyAmbience, 0.65f);
    }

    /// <summary>
    /// Hides the main card and plays both the legacy Animation and the Animator from their first
    /// frame until the phase leaves betting. StopRoundCoroutines may end it earlier, stopping the
    /// motion through StopSlotMotion.
    /// </summary>
    private IEnumerator PlaySlotAnimation()
    {
        if (mainCard != null) mainCard.SetActive(false);
        if (slotMotion != null) slotMotion.SetActive(true);
        Animation animation = slotMotion != null ? slotMotion.GetComponent<Animation>() : null;
        Animator animator = slotMotion != null ? slotMotion.GetComponent<Animator>() : null;
        if (animation != null)
        {
            animation.Play();
        }
        if (animator != null)
        {
            animator.enabled = true;
            animator.Rebind();
            animator.Update(0f);
            animator.Play(0, 0, 0f);
        }
        while (phase == "betting")
        {
            yield return null;
        }
        if (animation != null) animation.Stop();
        if (animator != null) animator.enabled = false;
        if (slotMotion != null) slotMotion.SetActive(false);
        slotRoutine = null;
    }

    /// <summary>
    /// Starts the deal once per round: needs a main card and a deal sequence, skips a finished deal
    /// and one already playing for this round, and clears the previous side cards first.
    /// </summary>
    private void StartDealing(JObject data)
    {
        if (data == null || data["mainCard"] == null || !(data["dealSequence"] is JArray sequence))
        {
            return;
        }
        if (completedDealRoundId == roundId)
        {
            return;
        }
        if (dealRoutine != null && presentedDealRoundId == roundId)
        {
            return;
        }
        StopRoundCoroutines();
        dealingPresentation = true;
        presentedDealRoundId = roundId;
        StopResultCardBlink();
        ClearSideCards();
        resultCardsDismissed = false;
        dealerWaitingForDeal = false;
        int mainId = data["mainCard"] is JObject main ? main.Value<int?>("id") ?? -1 : -1;
        string presentationWinner = data.Value<string>("winnerSide");
        JArray presentationSequence = sequence;
        // The animation uses a sequence built on the client, not the server's own order.
        presentationSequence = BuildClientPresentationSequence(mainId, presentationSequence, presentationWinner);
        dealRoutine = StartCoroutine(DealSequence(mainId, presentationSequence, 0));
    }

    /// <summary>
    /// Builds the shown deal: random filler cards alternating andar then bahar, ending with the
    /// card that matches the main card's rank on the winning side. Andar wins use four fillers (a,
    /// b, a, b, then andar), bahar wins five (a, b, a, b, a, then bahar).
    /// </summary>
    private static JArray BuildClientPresentationSequence(int mainId, JArray serverSequence, string winnerSide)
    {
        int matchedCardId = -1;
        string presentationWinner = winnerSide == "bahar" ? "bahar" : "andar";
        if (serverSequence != null)
        {
            // The latest server card with the main card's rank fixes both the final card and the
            // winning side.
            for (int index = serverSequence.Count - 1; index >= 0; index--)
            {
                JObject item = serverSequence[index] as JObject;
                int cardId = item?.Value<int?>("id") ?? -1;
                if (mainId >= 0 && cardId >= 0 && cardId % 13 == mainId % 13)
                {
                    matchedCardId = cardId;
                    presentationWinner = item.Value<string>("side") == "bahar" ? "bahar" : "andar";
                    break;
                }
            }
        }
        if (matchedCardId < 0 && mainId >= 0)
        {
            // With no match in the data, the same rank from the next block of 13 stands in: main
            // 20 (rank 7) gives 33. The winner then comes from winnerSide, andar unless it says
            // "bahar".
            matchedCardId = (mainId + 13) % 52;
        }
        int revealCount = presentationWinner == "bahar" ? 5 : 4;
        // Fillers skip the main card's rank and repeat no id; 48 ids of other ranks remain, so
        // five distinct fillers can always be drawn. With mainId -1 no card matches, and the final
        // entry keeps id -1, which SetCard ignores.
        var used = new HashSet<int> { mainId, matchedCardId };
        JArray presentationSequence = new JArray();
        while (presentationSequence.Count < revealCount)
        {
            int id = UnityEngine.Random.Range(0, 52);
            if (id % 13 == mainId % 13 || !used.Add(id)) continue;
            presentationSequence.Add(new JObject
            {
                ["id"] = id,
                ["side"] = presentationSequence.Count % 2 == 0 ? "andar" : "bahar",
                ["index"] = presentationSequence.Count
            });
        }
        presentationSequence.Add(new JObject
        {
            ["id"] = matchedCardId,
            ["side"] = presentationWinner,
            ["index"] = presentationSequence.Count
        });
        return presentationSequence;
    }

    /// <summary>
    /// Flips the main card, instantly places cards before resumeIndex, then animates each remaining
    /// card as dealer reach, card flight and retract, stopping at the first card of the main card's
    /// rank. When it ends it releases the table and applies the deferred states.
    /// </summary>
    private IEnumerator DealSequence(int mainId, JArray sequence, int resumeIndex)
    {
        SetMessage("This is a Demo game.");
        RecoveredGameAudio.StopRoundLoop();
        RecoveredGameAudio.Play(GameAudioCue.AndarBaharCardCenter);

        if (mainCard != null && mainId >= 0)
        {
            yield return FlipMainCard(mainId);
            // The matching rank's bet index: main 20 has rank 7, giving index 9, whose payload key
            // is "8".
            resultCardBetIndex = 2 + mainId % 13;
        }

        bool found = false;
        for (int index = 0; index < resumeIndex; index++)
        {
            if (sequence[index] is not JObject item) continue;
            int id = item.Value<int>("id");
            SetCard(item.Value<string>("side") == "andar" ? andarCard : baharCard, id);
            if (mainId >= 0 && id % 13 == mainId % 13) { found = true; break; }
        }
        for (int index = resumeIndex; index < sequence.Count && !found; index++)
        {
            if (!(sequence[index] is JObject item)) continue;
            bool isBahar = item.Value<string>("side") == "bahar";
            GameObject destination = isBahar ? baharCard : andarCard;
            int cardId = item.Value<int>("id");
            yield return AnimateDealerReach(isBahar);
            yield return AnimateCardTo(destination, cardId);
            yield return AnimateDealerRetract(isBahar);
            // A 0.02 s gap between cards, on unscaled time like the rest of the deal.
            yield return new WaitForSecondsRealtime(0.02f);
            found = mainId >= 0 && cardId % 13 == mainId % 13;
        }

        // The result card glows only when a matching card was actually dealt.
        if (found) StartResultCardBlink();
        if (character != null) character.SetActive(false);
        if (characterWithCard != null) characterWithCard.SetActive(false);
        dealRoutine = null;
        dealingPresentation = false;
        completedDealRoundId = roundId;
        // The held result is applied before the held new round, so the old round settles before
        // the new one resets the table.
        if (deferredPhaseState != null)
        {
            JObject deferred = deferredPhaseState;
            deferredPhaseState = null;
            ApplyGameStatePayload(deferred);
        }
        if (deferredNextRoundState != null)
        {
            JObject deferredNextRound = deferredNextRoundState;
            deferredNextRoundState = null;
            ApplyGameStatePayload(deferredNextRound);
        }
        // A mid-presentation payment state may arrive while the win flight is
        // still animating. Show the authoritative Take state once it settles.
        ShowPendingTakePayout();
    }

    /// <summary>
    /// Frame 0 is the character's scene sprite; frames 1 to 6 are cut from the same texture with
    /// fixed rects and pivots, and are destroyed in OnDestroy. Without a texture the frame list
    /// stays empty and the dealer does not animate.
    /// </summary>
    private void BuildCharacterFrames()
    {
        characterRenderer = character != null ? character.GetComponent<SpriteRenderer>() : null;
        characterRestSprite = characterRenderer != null ? characterRenderer.sprite : null;
        if (characterRestSprite == null || characterRestSprite.texture == null)
        {
            characterFrames = Array.Empty<Sprite>();
            return;
        }

        Rect[] rects = new Rect[]
        {
            new Rect(19.02675f, 174.02675f, 142.9465f, 163.89713f),
            new Rect(271.02676f, 174.02675f, 145.9465f, 163.89713f),
            new Rect(522.02673f, 174.02675f, 150.9465f, 163.91353f),
            new Rect(773.05133f, 174.02675f, 161.92194f, 163.89713f),
            new Rect(15.036285f, 5.026751f, 148.93697f, 161.89713f),
            new Rect(259.0429f, 10.026751f, 234.90073f, 156.89713f),
            new Rect(509.0363f, 11.07612f, 247.9124f, 155.84775f)
        };
        Vector2[] pivots = new Vector2[]
        {
            new Vector2(0.75184244f, 0.5032013f),
            new Vector2(0.7432397f, 0.5032013f),
            new Vector2(0.73187035f, 0.503151f),
            new Vector2(0.69446224f, 0.5032013f),
            new Vector2(0.7483952f, 0.4970641f),
            new Vector2(0.5128f, 0.48103654f),
            new Vector2(0.49801347f, 0.47754222f)
        };

        characterFrames = new Sprite[rects.Length];
        characterFrames[0] = characterRestSprite;
        for (int frame = 1; frame < rects.Length; frame++)
        {
            characterFrames[frame] = Sprite.Create(
                characterRestSprite.texture,
                rects[frame],
                pivots[frame],
                characterRestSprite.pixelsPerUnit,
                0u,
                SpriteMeshType.Tight);
            characterFrames[frame].name = $"CharcaterAnimation_{frame}_Runtime";
        }
    }

    /// <summary>
    /// Andar reaches use frames 0 to 4 and bahar all seven, 0.026 s each, about 0.13 s against 0.18
    /// s. A non-null characterRenderer implies character exists, since the renderer was read from
    /// it.
    /// </summary>
    private IEnumerator AnimateDealerReach(bool isBahar)
    {
        if (characterRenderer == null || characterFrames.Length == 0) yield break;
        if (characterWithCard != null) characterWithCard.SetActive(true);
        character.SetActive(true);
        character.transform.localPosition = characterHome;
        int lastFrame = isBahar
            ? characterFrames.Length - 1
            : Mathf.Min(4, characterFrames.Length - 1);
        for (int frame = 0; frame <= lastFrame; frame++)
        {
            characterRenderer.sprite = characterFrames[frame];
            yield return new WaitForSecondsRealtime(0.026f);
        }
    }

    /// <summary>
    /// Plays the same frames backwards from the one before the last at 0.02 s each, then restores
    /// the rest sprite and home position.
    /// </summary>
    private IEnumerator AnimateDealerRetract(bool isBahar)
    {
        if (characterRenderer == null || characterFrames.Length == 0) yield break;
        int lastFrame = isBahar
            ? characterFrames.Length - 1
            : Mathf.Min(4, characterFrames.Length - 1);
        for (int frame = lastFrame - 1; frame >= 0; frame--)
        {
            characterRenderer.sprite = characterFrames[frame];
            yield return new WaitForSecondsRealtime(0.02f);
        }
        characterRenderer.sprite = characterRestSprite;
        character.transform.localPosition = characterHome;
    }

    /// <summary>
    /// Shows the dealer holding a card; while set, CanPlaceOrConfirmBet blocks betting.
    /// </summary>
    private void ShowDealerWaitingForDeal()
    {
        dealerWaitingForDeal = true;
        if (characterWithCard != null) characterWithCard.SetActive(true);
        if (character == null) return;
        character.transform.localPosition = characterHome;
        character.SetActive(true);
        if (characterRenderer != null && characterRestSprite != null)
        {
            characterRenderer.sprite = characterRestSprite;
        }
    }

    /// <summary>
    /// Returns the dealer to the rest sprite and home position and hides both dealer objects,
    /// lifting the betting block.
    /// </summary>
    private void HideDealer()
    {
        dealerWaitingForDeal = false;
        if (character != null)
        {
            character.transform.localPosition = characterHome;
            character.SetActive(false);
        }
        if (characterRenderer != null && characterRestSprite != null)
        {
            characterRenderer.sprite = characterRestSprite;
        }
        if (characterWithCard != null) characterWithCard.SetActive(false);
    }

    /// <summary>
    /// Flies the animated card from its home to the destination in 0.2 s with SmoothStep easing,
    /// growing from 82% to full scale, then sets the destination's sprite and flips it. Without an
    /// animated card the destination is set instantly.
    /// </summary>
    private IEnumerator AnimateCardTo(GameObject destination, int cardId)
    {
        if (animatedCard == null || destination == null)
        {
            SetCard(destination, cardId);
            yield break;
        }
        SetCard(animatedCard, cardId);
        animatedCard.SetActive(true);
        animatedCard.transform.localPosition = animatedCardHome;
        animatedCard.transform.localScale = animatedCardHomeScale;
        Vector3 start = animatedCard.transform.position;
        Vector3 end = destination.transform.position;
        float elapsed = 0f;
        RecoveredGameAudio.Play(GameAudioCue.AndarBaharCardDeal);
        while (elapsed < 0.2f)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / 0.2f);
            animatedCard.transform.position = Vector3.Lerp(start, end, t);
            animatedCard.transform.localScale = animatedCardHomeScale * Mathf.Lerp(0.82f, 1f, t);
            yield return null;
        }
        SetCard(destination, cardId);
        animatedCard.SetActive(false);
        animatedCard.transform.localPosition = animatedCardHome;
        animatedCard.transform.localScale = animatedCardHomeScale;
        yield return FlipCard(destination);
    }

    /// <summary>
    /// Squeezes the x scale to zero over 0.06 s and back over 0.06 s; the final line restores the
    /// exact scale lost to frame-step overshoot.
    /// </summary>
    private IEnumerator FlipCard(GameObject cardObject)
    {
        if (cardObject == null)
        {
            yield break;
        }

        Vector3 scale = cardObject.transform.localScale;
        float elapsed = 0f;
        while (elapsed < 0.06f)
        {
            elapsed += Time.unscaledDeltaTime;
            cardObject.transform.localScale = new Vector3(Mathf.Lerp(scale.x, 0f, elapsed / 0.06f), scale.y, scale.z);
            yield return null;
        }
        elapsed = 0f;
        while (elapsed < 0.06f)
        {
            elapsed += Time.unscaledDeltaTime;
            cardObject.transform.localScale = new Vector3(Mathf.Lerp(0f, scale.x, elapsed / 0.06f), scale.y, scale.z);
            yield return null;
        }
        cardObject.transform.localScale = scale;
    }

    /// <summary>
    /// A visible main card squeezes shut before the sprite swap; a hidden one is shown at zero
    /// width and only opens. The swap happens at zero width so the change is not seen.
    /// </summary>
    private IEnumerator FlipMainCard(int cardId)
    {
        if (mainCard == null || !cardSprites.TryGetValue(cardId, out Sprite nextSprite))
        {
            yield break;
        }

        Vector3 scale = mainCard.transform.localScale;
        bool hadPreviousCard = mainCard.activeSelf;
        if (!hadPreviousCard)
        {
            mainCard.SetActive(true);
            mainCard.transform.localScale = new Vector3(0f, scale.y, scale.z);
        }
        float elapsed = 0f;
        while (hadPreviousCard && elapsed < 0.06f)
        {
            elapsed += Time.unscaledDeltaTime;
            mainCard.transform.localScale = new Vector3(Mathf.Lerp(scale.x, 0f, elapsed / 0.06f), scale.y, scale.z);
            yield return null;
        }

        SpriteRenderer renderer = mainCard.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = nextSprite;
        }
        Image image = mainCard.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = nextSprite;
        }

        elapsed = 0f;
        while (elapsed < 0.06f)
        {
            elapsed += Time.unscaledDeltaTime;
            mainCard.transform.localScale = new Vector3(Mathf.Lerp(0f, scale.x, elapsed / 0.06f), scale.y, scale.z);
            yield return null;
        }
        mainCard.transform.localScale = scale;
    }

    /// <summary>
    /// With clearBets false every table card, the main card included, is hidden; with true the main
    /// card stays and the markers, labels and scales are reset as well.
    /// </summary>
    private void ResetRoundVisuals(bool clearBets)
    {
        StopRoundCoroutines();
        RestoreAnimatedTransforms();
        finalFiveStarted = false;
        if (slotMotion != null) slotMotion.SetActive(false);
        HideDealer();
        if (animatedCard != null)
        {
            animatedCard.SetActive(false);
            animatedCard.transform.localPosition = animatedCardHome;
        }
        if (clearBets)
        {
            ClearSideCards();
        }
        else
        {
            ClearAllTableCards();
        }
        if (cardGlow != null) cardGlow.SetActive(false);
        if (sideGlow != null) sideGlow.SetActive(false);
        SetText("WiningPointText", "0");
        if (clearBets)
        {
            ClearBetMarkers();
            SetText("TotalBetText", "0");
            RefreshBetAmounts();
            RestoreBetTargetScales();
            RefreshBetGlows();
        }
    }

    /// <summary>
    /// Resets animations and the dealer for a new round but keeps the main and side cards on the
    /// table; the caller decides about bets and markers.
    /// </summary>
    private void ResetRoundStateForNewBettingRound()
    {
        StopRoundCoroutines();
        RestoreAnimatedTransforms();
        finalFiveStarted = false;
        if (slotMotion != null) slotMotion.SetActive(false);
        HideDealer();
        if (animatedCard != null)
        {
            animatedCard.SetActive(false);
            animatedCard.transform.localPosition = animatedCardHome;
        }
        if (characterWithCard != null) characterWithCard.SetActive(false);
        if (cardGlow != null) cardGlow.SetActive(false);
        if (sideGlow != null) sideGlow.SetActive(false);
        SetText("WiningPointText", "0");
    }

    /// <summary>
    /// Ends presentation mode as well as both coroutines, so betting is no longer blocked by
    /// dealingPresentation.
    /// </summary>
    private void StopRoundCoroutines()
    {
        if (dealRoutine != null)
        {
            StopCoroutine(dealRoutine);
            dealRoutine = null;
        }
        if (slotRoutine != null)
        {
            StopCoroutine(slotRoutine);
            slotRoutine = null;
        }
        dealingPresentation = false;
        StopSlotMotion();
    }

    /// <summary>
    /// Hides the side cards and marks them dismissed so a result state will not restore them; the
    /// result blink stops unless the caller keeps it.
    /// </summary>
    private void DismissResultCards(bool stopResultBlink = true)
    {
        resultCardsDismissed = true;
        if (stopResultBlink)
        {
            StopResultCardBlink();
        }
        ClearSideCards();
    }

    private void ClearSideCards()
    {
        if (andarCard != null) andarCard.SetActive(false);
        if (baharCard != null) baharCard.SetActive(false);
        if (animatedCard != null)
        {
            animatedCard.SetActive(false);
            animatedCard.transform.localPosition = animatedCardHome;
        }
        if (cardGlow != null) cardGlow.SetActive(false);
        if (sideGlow != null) sideGlow.SetActive(false);
    }

    private void ClearAllTableCards()
    {
        ClearSideCards();
        if (mainCard != null) mainCard.SetActive(false);
    }

    /// <summary>
    /// Returns the animated card to its home and every card to the scale recorded in BindScene.
    /// </summary>
    private void RestoreAnimatedTransforms()
    {
        if (animatedCard != null)
        {
            animatedCard.transform.localPosition = animatedCardHome;
            animatedCard.transform.localScale = animatedCardHomeScale;
        }
        // A spin/deal flip may be stopped between its two halves. Restore the
        // authored receptacles before the next round presentation.
        if (mainCard != null) mainCard.transform.localScale = mainCardHomeScale;
        if (andarCard != null) andarCard.transform.localScale = andarCardHomeScale;
        if (baharCard != null) baharCard.transform.localScale = baharCardHomeScale;
    }

    private void StopSlotMotion()
    {
        if (slotMotion == null)
        {
            return;
        }
        Animation animation = slotMotion.GetComponent<Animation>();
        if (animation != null)
        {
            animation.Stop();
        }
        Animator animator = slotMotion.GetComponent<Animator>();
        if (animator != null)
        {
            animator.enabled = false;
        }
        slotMotion.SetActive(false);
    }

    /// <summary>
    /// Every event for this game clears commandPending, whatever its name. place-bet:result commits
    /// the reservation, at the server's balance when one is sent, else committing and asking for a
    /// balance refresh; take:result starts the payout count-up.
    /// </summary>
    private void OnGameEvent(SocketIOEvent e)
    {
        JObject packet = Parse(e);
        if (packet.Value<string>("gameId") != GameId)
        {
            return;
        }
        string eventName = packet.Value<string>("event") ?? string.Empty;
        JObject payload = packet["payload"] as JObject ?? new JObject();
        commandPending = false;
        if (eventName == "place-bet:result")
        {
            betConfirmed = true;
            if (payload["balance"] != null)
            {
                double committed = payload.Value<double?>("balance") ?? balance;
                BalanceService.Instance?.CommitReservation(GameId, "round", committed, BalanceWriteSource.GameResult);
                balance = committed;
            }
            else
            {
                BalanceService.Instance?.CommitReservation(GameId, "round");
                BalanceService.Instance?.Refresh("andarbahar-bet-missing-balance");
            }
            SetText("ScoreText", balance.ToString("0.00", CultureInfo.InvariantCulture));
            SetMessage("Your Bet Has Been Accepted");
            RecoveredGameAudio.Play(GameAudioCue.LocalBetPlaced);
        }
        else if (eventName == "take:result")
        {
            SetTakeWinBlinking(false);
            bool hasAuthoritativeBalance = payload["balance"] != null;
            // Without a balance in the payload the count-up targets the local balance plus the
            // owed payout.
            double authoritativeBalance = payload.Value<double?>("balance") ?? (balance + resultPayout);
            StartPayoutTransfer(authoritativeBalance, hasAuthoritativeBalance);
        }
    }

    /// <summary>
    /// Status 200 is ignored; a missing status counts as 400. A failure rolls back: it releases the
    /// round reservation, re-arms Take when a win is owed, re-arms Bet Ok when the ticket could be
    /// sent again, and shows the server's message.
    /// </summary>
    private void OnCommandAck(SocketIOEvent e)
    {
        JObject ack = Parse(e);
        if (ack.Value<string>("gameId") != GameId || (ack.Value<int?>("status") ?? 400) == 200)
        {
            return;
        }
        commandPending = false;
        takeInFlight = false;
        payoutCollected = false;
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        if (resultPayout > 0d)
        {
            SetTakeWinBlinking(true);
        }
        if (!betConfirmed && TotalBet >= MinimumTotalBet && CanPlaceOrConfirmBet())
        {
            SetBetOkBlinking(true);
        }
        string code = ack.Value<string>("code");
        SetMessage(string.Equals(code, "BET_LOCKED", StringComparison.OrdinalIgnoreCase)
            ? "Your Bets are currently Locked"
            : ack.Value<string>("message") ?? "Command failed");
    }

    /// <summary>
    /// Reads winnerSide, else winningSide, trimmed and lower-cased; "andar" or "andhar" maps to
    /// index 0 and "bahar" to 1, and any other value yields false.
    /// </summary>
    private bool HasWinningSideBet(JObject data)
    {
        string winningSide = (data?["winnerSide"] ?? data?["winningSide"])?.ToString()?.Trim().ToLowerInvariant();
        int sideIndex = winningSide == "andar" || winningSide == "andhar" ? 0 : winningSide == "bahar" ? 1 : -1;
        return sideIndex >= 0 && bets.TryGetValue(sideIndex, out double amount) && amount > 0d;
    }

    /// <summary>
    /// Clears a pending command so bets can be sent again and shows the session's message.
    /// </summary>
    private void OnSessionError(string message)
    {
        commandPending = false;
        takeInFlight = false;
        if (!betConfirmed && TotalBet >= MinimumTotalBet && CanPlaceOrConfirmBet())
        {
            SetBetOkBlinking(true);
        }
        SetMessage(message);
    }

    /// <summary>
    /// An unknown id, including -1, leaves the target untouched and hidden if it was hidden;
    /// otherwise both a SpriteRenderer and an Image on it receive the sprite.
    /// </summary>
    private void SetCard(GameObject target, int id)
    {
        if (target == null || !cardSprites.TryGetValue(id, out Sprite sprite))
        {
            return;
        }
        target.SetActive(true);
        SpriteRenderer renderer = target.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = sprite;
        }
        Image image = target.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = sprite;
        }
    }

    /// <summary>
    /// In the warning window the colour switches every 0.25 s (four steps per second), red on even
    /// steps. The radial fill takes precedence over the plain renderer's colour.
    /// </summary>
    private void SetTimerFill(float value, bool redWarningWindow)
    {
        value = Mathf.Clamp01(value);
        Color timerColor = redWarningWindow && Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0
            ? new Color(1f, 0.08f, 0.02f, 1f)
            : Color.white;
        if (timerFill != null)
        {
            timerFill.fillAmount = value;
            timerFill.color = timerColor;
        }
        if (radialTimer != null)
        {
            radialTimer.SetFill(value, timerColor);
        }
        else if (timerFillRenderer != null)
        {
            timerFillRenderer.color = timerColor;
        }
    }

    /// <summary>
    /// Ticks only when the count drops; a count that rises, e.g. from 5 to 30 on a new deadline,
    /// plays nothing and keeps 5 as baseline until it falls below it, unless ApplyPhase resets the
    /// baseline first.
    /// </summary>
    private void PlayTimerTickWhenSecondChanges(int remainingSeconds)
    {
        if (lastDisplayedTimerSecond < 0)
        {
            lastDisplayedTimerSecond = remainingSeconds;
            return;
        }
        if (remainingSeconds >= lastDisplayedTimerSecond)
        {
            return;
        }
        lastDisplayedTimerSecond = remainingSeconds;
        if (timerTickSource != null && timerTickClip != null)
        {
            timerTickSource.PlayOneShot(timerTickClip);
        }
    }

    /// <summary>
    /// Uses the first text component found: TextMeshPro, then UI Text, then TextMesh.
    /// </summary>
    private void SetTimerTextColor(Color color)
    {
        if (timerTextObject == null)
        {
            return;
        }
        TMP_Text tmp = timerTextObject.GetComponent<TMP_Text>();
        if (tmp != null)
        {
            tmp.color = color;
            return;
        }
        Text text = timerTextObject.GetComponent<Text>();
        if (text != null)
        {
            text.color = color;
            return;
        }
        TextMesh textMesh = timerTextObject.GetComponent<TextMesh>();
        if (textMesh != null)
        {
            textMesh.color = color;
        }
    }

    /// <summary>
    /// Sets the flag and shows the glow; UpdateInteractionAnimations then blinks it each frame.
    /// </summary>
    private void SetTakeWinBlinking(bool active)
    {
        takeWinBlinking = active;
        if (takeButtonGlowRenderer != null)
        {
            takeButtonGlowRenderer.enabled = active;
        }
    }

    /// <summary>
    /// Any running transfer is stopped before a new one starts, so only one count-up runs at a
    /// time.
    /// </summary>
    private void StartPayoutTransfer(double authoritativeBalance, bool hasAuthoritativeBalance)
    {
        StopPayoutTransfer(false);
        payoutTransferRoutine = StartCoroutine(AnimatePayoutTransfer(authoritativeBalance, hasAuthoritativeBalance));
    }

    /// <summary>
    /// Counts the win down and the balance up in ticks planned by PayoutTransferPlan, breaking off
    /// when its time budget runs out. The final balance always comes from CompletePayoutTransfer,
    /// so a shortened count-up cannot leave a wrong figure.
    /// </summary>
    private IEnumerator AnimatePayoutTransfer(double authoritativeBalance, bool hasAuthoritativeBalance)
    {
        double payout = Math.Max(0d, resultPayout);
        double startBalance = balance;
        // Nothing owed: the balance is applied at once without ticks.
        if (payout <= 0d)
        {
            CompletePayoutTransfer(authoritativeBalance, hasAuthoritativeBalance);
            yield break;
        }

        int tickCount = PayoutTransferPlan.TickCount(payout);
        float transferStartedAt = Time.realtimeSinceStartup;
        for (int tick = 1; tick <= tickCount; tick++)
        {
            if (!PayoutTransferPlan.HasTimeRemaining(transferStartedAt))
            {
                break;
            }
            double transferred = PayoutTransferPlan.TransferredAmount(payout, tick, tickCount);
            SetText("WiningPointText", FormatWinnerAmount(Math.Max(0d, payout - transferred)));
            SetText("ScoreText", (startBalance + transferred).ToString("0.00", CultureInfo.InvariantCulture));
            if (payoutTickSource != null && payoutTickClip != null)
            {
                payoutTickSource.PlayOneShot(payoutTickClip);
            }
            float progress = tick / (float)tickCount;
            yield return new WaitForSecondsRealtime(PayoutTransferPlan.RemainingDelay(
                transferStartedAt,
                PayoutTransferPlan.CascadeDelaySeconds(progress)));
        }
        CompletePayoutTransfer(authoritativeBalance, hasAuthoritativeBalance);
    }

    /// <summary>
    /// Applies the final balance, publishing it only when the server sent one, then resets every
    /// take field and clears the ticket; "Prev Bet" is offered again when a snapshot is available
    /// and betting is open.
    /// </summary>
    private void CompletePayoutTransfer(double authoritativeBalance, bool hasAuthoritativeBalance)
    {
        balance = Math.Max(0d, authoritativeBalance);
        if (hasAuthoritativeBalance)
        {
            BalanceService.Instance?.ApplyAuthoritativeBalance(balance, BalanceWriteSource.GamePayout, -1L);
        }
        SetText("ScoreText", balance.ToString("0.00", CultureInfo.InvariantCulture));
        SetText("WiningPointText", "0");
        resultPayout = 0d;
        pendingTakePayout = 0d;
        pendingTakeAudioKey = string.Empty;
        playedPendingTakeAudioKey = string.Empty;
        takeInFlight = false;
        payoutTransferRoutine = null;
        betConfirmed = false;
        bets.Clear();
        ClearBetMarkers();
        SetText("TotalBetText", "0");
        RefreshBetAmounts();
        bool previousCanBeRestored = previousBetAvailable && bets.Count == 0 && CanPlaceOrConfirmBet();
        SetText("BetOkBtnTxt", previousCanBeRestored ? "Prev Bet" : "Bet Ok");
        SetBetOkBlinking(previousCanBeRestored);
        RefreshBetGlows();
        SetMessage("Press PreBetOK button or Make Bet.");
    }

    /// <summary>
    /// Stops the count-up and its tick sound; with completeVisual the winnings label is zeroed too.
    /// </summary>
    private void StopPayoutTransfer(bool completeVisual)
    {
        if (payoutTransferRoutine != null)
        {
            StopCoroutine(payoutTransferRoutine);
            payoutTransferRoutine = null;
        }
        if (payoutTickSource != null)
        {
            payoutTickSource.Stop();
        }
        if (completeVisual)
        {
            SetText("WiningPointText", "0");
        }
    }

    /// <summary>
    /// Shows the owed payout and arms Take unless a take is running, the win was collected or the
    /// deal is playing. The win sound plays once per audio key, and only if the gate has not played
    /// it for the visible round.
    /// </summary>
    private void ShowPendingTakePayout()
    {
        if (pendingTakePayout <= 0d || takeInFlight || payoutCollected || dealingPresentation)
        {
            return;
        }
        SetText("WiningPointText", FormatWinnerAmount(pendingTakePayout));
        SetTakeWinBlinking(true);
        SetMessage("Congratulations!!! You Win. Press Take.");
        if (!string.IsNullOrEmpty(pendingTakeAudioKey) && !string.Equals(playedPendingTakeAudioKey, pendingTakeAudioKey, StringComparison.Ordinal))
        {
            playedPendingTakeAudioKey = pendingTakeAudioKey;
            const string resultCue = "result";
            const string winVariant = "win";
            if (outcomeAudioGate.TryMarkVisibleRoundPlayed(pendingTakeAudioKey, roundId, previousRoundId, resultCue, winVariant))
            {
                RecoveredGameAudio.Play(GameAudioCue.AndarBaharResultWin);
            }
        }
    }

    /// <summary>
    /// Sets the flag and shows the glow; UpdateInteractionAnimations then blinks it each frame.
    /// </summary>
    private void SetBetOkBlinking(bool active)
    {
        betOkBlinking = active;
        if (betOkButtonGlowRenderer != null)
        {
            betOkButtonGlowRenderer.enabled = active;
        }
    }

    /// <summary>
    /// Betting needs no deal presentation or waiting dealer, a betting or dealing phase, no
    /// uncollected win or running transfer, and more than 15 seconds left. Because &amp;&amp; binds
    /// tighter than ||, the phase test and the payout test each block on their own. A deadline
    /// 20,000 ms away allows bets; 15,000 ms does not.
    /// </summary>
    private bool CanPlaceOrConfirmBet()
    {
        if (dealingPresentation || dealerWaitingForDeal)
        {
            return false;
        }
        // Stake cards stay blocked until the prior payout animation finishes.
        if (phase != "betting" && phase != "dealing" ||
            (!payoutCollected && (resultPayout > 0d || payoutTransferRoutine != null)))
        {
            return false;
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverClockOffset;
        return (phaseDeadline - now) / 1000f > betCutoffSeconds;
    }

    /// <summary>
    /// Repeats after the initial delay while the same marker is held and betting stays open; clears
    /// its handle when it ends on its own.
    /// </summary>
    private IEnumerator RepeatHeldBet(int index)
    {
        yield return new WaitForSecondsRealtime(HoldRepeatDelay);
        while (heldBetIndex == index && CanPlaceOrConfirmBet() && !betConfirmed && !commandPending)
        {
            AddBet(index);
            yield return new WaitForSecondsRealtime(HoldRepeatInterval);
        }
        heldBetRoutine = null;
    }

    /// <summary>
    /// Clearing heldBetIndex first also ends a repeat loop that reaches its next check.
    /// </summary>
    private void StopHeldBet()
    {
        heldBetIndex = -1;
        if (heldBetRoutine != null)
        {
            StopCoroutine(heldBetRoutine);
            heldBetRoutine = null;
        }
    }

    /// <summary>
    /// Enlarges the selected chip to 1.08 of its authored scale and plays its animation; other
    /// chips return to their authored scale. The 0.001 tolerance compares the double selection with
    /// integer values.
    /// </summary>
    private void UpdateChipSelection()
    {
        for (int index = 0; index < ChipValues.Length; index++)
        {
            int value = ChipValues[index];
            if (!chipTargets.TryGetValue(value, out GameObject chip) || chip == null ||
                !authoredScales.TryGetValue(chip.transform, out Vector3 authoredScale))
            {
                continue;
            }
            bool selected = Math.Abs(selectedChip - value) < 0.001d;
            chip.transform.localScale = selected
                ? authoredScale * 1.08f
                : authoredScale;
            Animation animation = chip.GetComponent<Animation>();
            if (animation != null)
            {
                if (selected)
                {
                    animation.Play();
                }
                else
                {
                    animation.Stop();
                }
            }
        }
    }

    /// <summary>
    /// The coroutine starts only while the component is active and enabled, since Unity cannot
    /// start coroutines on an inactive object.
    /// </summary>
    private void OnSessionConnected()
    {
        if (registrationRoutine == null && isActiveAndEnabled)
        {
            registrationRoutine = StartCoroutine(RegisterWhenReady());
        }
    }

    /// <summary>
    /// Shows the last five history entries right-aligned: with 3 entries and 5 slots, slots 2 to 4
    /// show entries 0 to 2 and slots 0 and 1 stay hidden. An entry without a known card leaves its
    /// slot hidden.
    /// </summary>
    private void UpdateHistory(JArray history)
    {
        if (history == null || historyCards.Count == 0)
        {
            return;
        }

        int visibleCount = Mathf.Min(5, history.Count, historyCards.Count);
        int startIndex = history.Count - visibleCount;
        int startCard = historyCards.Count - visibleCount;
        for (int index = 0; index < historyCards.Count; index++)
        {
            historyCards[index].gameObject.SetActive(false);
        }

        for (int index = 0; index < visibleCount; index++)
        {
            JToken item = history[startIndex + index];
            int cardId = item?["card"]?.Value<int>() ?? -1;
            if (!historyCardSprites.TryGetValue(cardId, out Sprite sprite))
            {
                continue;
            }
            SpriteRenderer renderer = historyCards[startCard + index];
            renderer.sprite = sprite;
            if (authoredScales.TryGetValue(renderer.transform, out Vector3 authoredScale))
            {
                renderer.transform.localScale = authoredScale;
            }
            renderer.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Builds a hidden glow child 0.02 units behind the chip in local z, cut from the chip's own
    /// texture at column chipIndex of 75 px cells; UpdateInteractionAnimations shows it and hides
    /// the chip when selected or hovered.
    /// </summary>
    private SpriteRenderer CreateChipGlow(SpriteRenderer source, int chipIndex)
    {
        GameObject glowObject = new GameObject($"{source.gameObject.name}_SelectionGlow");
        glowObject.transform.SetParent(source.transform, false);
        glowObject.transform.localPosition = new Vector3(0f, 0f, 0.02f);
        glowObject.transform.localRotation = Quaternion.identity;
        glowObject.transform.localScale = Vector3.one;
        SpriteRenderer renderer = glowObject.AddComponent<SpriteRenderer>();
        Texture2D texture = source.sprite != null ? source.sprite.texture : null;
        if (texture != null)
        {
            renderer.sprite = Sprite.Create(texture, new Rect(chipIndex * 75f, 0f, 75f, 75f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, Vector4.zero, false);
            renderer.sprite.name = $"AB_ChipGlow_{ChipValues[chipIndex]}";
        }
        renderer.sharedMaterial = source.sharedMaterial;
        renderer.sortingLayerID = source.sortingLayerID;
        renderer.sortingOrder = source.sortingOrder;
        renderer.color = Color.white;
        renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// Builds a rim around a card target from the scene's card glow: the glow sprite, enlarged 1.25
    /// and centred on the target, draws one order above it, and a mask shaped like the card face at
    /// 98% hides the part over the card. The mask's custom range covers only the target's orders up
    /// to two above, so other renderers are unaffected.
    /// </summary>
    private GameObject CreateCardTargetGlow(int index, GameObject target)
    {
        if (IsSideBet(index))
        {
            return null;
        }
        SpriteRenderer targetRenderer = target.GetComponent<SpriteRenderer>();
        SpriteRenderer sourceRenderer = cardGlow != null ? cardGlow.GetComponent<SpriteRenderer>() : null;
        if (targetRenderer == null || targetRenderer.sprite == null || sourceRenderer == null || sourceRenderer.sprite == null)
        {
            return null;
        }

        GameObject glowObject = new GameObject($"BetButtonSR_{index}_CardGlow");
        glowObject.transform.SetParent(target.transform, false);
        glowObject.transform.localPosition = Vector3.zero;
        glowObject.transform.localRotation = Quaternion.identity;
        glowObject.transform.localScale = Vector3.one;

        GameObject panel = new GameObject("Panel");
        panel.transform.SetParent(glowObject.transform, false);
        Vector3 glowPivot = sourceRenderer.sprite.bounds.center;
        panel.transform.localPosition = new Vector3(-glowPivot.x, -glowPivot.y, -0.01f);
        panel.transform.localRotation = Quaternion.identity;
        panel.transform.localScale = new Vector3(1.25f, 1.25f, 1f);
        SpriteRenderer panelRenderer = panel.AddComponent<SpriteRenderer>();
        panelRenderer.sprite = sourceRenderer.sprite;
        panelRenderer.sharedMaterial = sourceRenderer.sharedMaterial;
        panelRenderer.color = sourceRenderer.color;
        panelRenderer.sortingLayerID = targetRenderer.sortingLayerID;
        panelRenderer.sortingOrder = targetRenderer.sortingOrder + 1;
        panelRenderer.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;

        GameObject maskObject = new GameObject("CardFaceMask");
        maskObject.transform.SetParent(glowObject.transform, false);
        maskObject.transform.localPosition = new Vector3(0f, 0f, -0.02f);
        maskObject.transform.localRotation = Quaternion.identity;
        maskObject.transform.localScale = Vector3.one * 0.98f;
        SpriteMask mask = maskObject.AddComponent<SpriteMask>();
        mask.sprite = targetRenderer.sprite;
        mask.alphaCutoff = 0.05f;
        mask.isCustomRangeActive = true;
        mask.frontSortingLayerID = targetRenderer.sortingLayerID;
        mask.backSortingLayerID = targetRenderer.sortingLayerID;
        mask.frontSortingOrder = targetRenderer.sortingOrder + 2;
        mask.backSortingOrder = targetRenderer.sortingOrder;

        SetBetGlowActive(glowObject, false);
        return glowObject;
    }

    /// <summary>
    /// Builds a hidden copy of the target's sprite, 10% larger and tinted light blue, as a sibling
    /// drawn one order above; returns null without a renderer.
    /// </summary>
    private GameObject CreateGenericTargetGlow(int index, GameObject target)
    {
        SpriteRenderer targetRenderer = target != null ? target.GetComponent<SpriteRenderer>() : null;
        if (targetRenderer == null)
        {
            return null;
        }
        GameObject glowObject = new GameObject($"BetButtonSR_{index}_BoundaryGlow");
        glowObject.transform.SetParent(target.transform.parent, false);
        glowObject.transform.position = target.transform.position;
        glowObject.transform.rotation = target.transform.rotation;
        glowObject.transform.localScale = target.transform.localScale * 1.1f;
        SpriteRenderer renderer = glowObject.AddComponent<SpriteRenderer>();
        renderer.sprite = targetRenderer.sprite;
        renderer.sharedMaterial = targetRenderer.sharedMaterial;
        renderer.sortingLayerID = targetRenderer.sortingLayerID;
        renderer.sortingOrder = targetRenderer.sortingOrder + 1;
        renderer.color = new Color(0.720f, 0.960f, 1f, 0.72f);
        glowObject.SetActive(false);
        return glowObject;
    }
    /// <summary>
    /// Finds every sprite named "CardGlow" within 3.5 units of either side anchor, measured in x
    /// and y only, hides it and records it for LateUpdate.
    /// </summary>
    private void CacheSideGlowGuards()
    {
        // Card glows over the side-card spots stay hidden.
        sideGlowGuards.Clear();
        foreach (GameObject rootObject in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            foreach (SpriteRenderer renderer in rootObject.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (renderer == null || renderer.sprite == null || renderer.sprite.name != "CardGlow")
                {
                    continue;
                }
                Vector3 position = renderer.transform.position;
                bool isSideTarget = Vector2.Distance(position, andarCardAnchor) < 3.5f || Vector2.Distance(position, baharCardAnchor) < 3.5f;
                if (isSideTarget)
                {
                    renderer.enabled = false;
                    sideGlowGuards.Add(renderer);
                }
            }
        }
    }

    /// <summary>
    /// Destroys the side glow after its position has served as the side anchors, and clears the
    /// field so later code skips it.
    /// </summary>
    private void RemoveSideCardFrames()
    {
        GameObject[] objects = { sideGlow };
        foreach (GameObject objectToRemove in objects)
        {
            if (objectToRemove == null)
            {
                continue;
            }
            objectToRemove.SetActive(false);
            Destroy(objectToRemove);
        }
        sideGlow = null;
    }

    /// <summary>
    /// Any flight still heading to this marker is cancelled so only one flies at a time; the new
    /// flight carries the marker's full amount.
    /// </summary>
    private void AnimateChipToBet(int index, int denomination)
    {
        if (!betTargets.TryGetValue(index, out GameObject target) ||
            !chipTargets.TryGetValue(denomination, out GameObject chip))
        {
            return;
        }
        SpriteRenderer source = chip.GetComponent<SpriteRenderer>();
        if (source == null || source.sprite == null)
        {
            return;
        }

        CancelBetMarkerFlight(index);

        GameObject flying = CreateBetMarker($"BetChipFlight_{index}", index, denomination, bets[index], source, chip.transform.position, target);
        if (flying == null)
        {
            return;
        }
        betMarkerFlights[index] = flying;
        // The sprite lookup cannot fail here, because CreateBetMarker already returned null for a
        // denomination without a 3D sprite.
        betMarkerMoves[index] = StartCoroutine(MoveBetMarker(
            index, flying, BetMarkerAnchor(index, target), source.transform.lossyScale, betMarkerSprites[denomination]));
    }

    /// <summary>
    /// Without the sheet no 3D sprites exist, so every later marker creation logs an error and
    /// returns null.
    /// </summary>
    private void LoadBetMarkerSprites()
    {
        Texture2D atlas = Resources.Load<Texture2D>("AndarBahar/3DChips");
        if (atlas == null)
        {
            return;
        }

        for (int index = 0; index < ChipValues.Length; index++)
        {
            // The 3D chip sheet holds the eight denominations side by side,
            // 45 px apart and 32 px high.
            Rect rect = new Rect(index * 45f, 0f, 45f, 32f);
            Sprite sprite = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, Vector4.zero, false);
            sprite.name = $"AB_3DChip_{ChipValues[index]}";
            betMarkerSprites[ChipValues[index]] = sprite;
        }
    }

    /// <summary>
    /// Starts the marker with the chip's flat sprite at 68% of the chip's world scale, 0.05 units
    /// before the target in z and at sorting order 80, with a hidden amount label attached.
    /// </summary>
    private GameObject CreateBetMarker(
        string markerName,
        int index,
        int denomination,
        double amount,
        SpriteRenderer source,
        Vector3 position,
        GameObject target)
    {
        if (!betMarkerSprites.TryGetValue(denomination, out Sprite landedSprite) || landedSprite == null)
        {
            Debug.LogError($"Missing 3D bet marker for denomination {denomination}.");
            return null;
        }
        GameObject marker = new GameObject(markerName);
        if (betMarkerRoot != null) marker.transform.SetParent(betMarkerRoot, false);
        marker.transform.position = new Vector3(position.x, position.y, target.transform.position.z - 0.05f);
        Vector3 markerScale = source.transform.lossyScale;
        marker.transform.localScale = markerScale * 0.68f;
        SpriteRenderer renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = source.sprite;
        renderer.sharedMaterial = source.sharedMaterial;
        renderer.sortingLayerID = source.sortingLayerID;
        renderer.sortingOrder = 80;
        AddBetMarkerAmount(marker, index, amount, renderer, markerScale);
        return marker;
    }

    /// <summary>
    /// Clones the scene's BetText_ label so the font matches, dividing its scale by the landed
    /// marker scale so the text keeps its world size once the marker lands. Card markers 2 to 14
    /// drop the label by 0.06; without a label the marker has no amount.
    /// </summary>
    private static void AddBetMarkerAmount(GameObject marker, int index, double amount, SpriteRenderer markerRenderer, Vector3 landedScale)
    {
        GameObject amountObject = Find($"BetText_{index}");
        TextMesh amountText = amountObject != null ? amountObject.GetComponent<TextMesh>() : null;
        if (amountText == null)
        {
            return;
        }
        GameObject clone = Instantiate(amountText.gameObject, marker.transform);
        clone.name = "Amount";
        bool sharedTextLane = index >= 2 && index <= 14;
        clone.SetActive(false);
        float amountLocalY = sharedTextLane ? -0.06f : 0f;
        clone.transform.localPosition = new Vector3(0f, amountLocalY, -0.02f);
        clone.transform.localRotation = Quaternion.identity;
        Vector3 amountScale = amountText.transform.lossyScale;
        clone.transform.localScale = new Vector3(
            amountScale.x / Mathf.Max(0.0001f, landedScale.x),
            amountScale.y / Mathf.Max(0.0001f, landedScale.y),
            1f);
        TextMesh text = clone.GetComponent<TextMesh>();
        text.text = amount.ToString("0.##", CultureInfo.InvariantCulture);
        text.color = new Color(0.06f, 0.06f, 0.06f, 1f);
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        Renderer renderer = clone.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sortingLayerID = markerRenderer.sortingLayerID;
            renderer.sortingOrder = markerRenderer.sortingOrder + 1;
        }
    }

    /// <summary>
    /// Flies the marker along a quadratic curve in 0.24 s, swells it up to 14% and tilts it up to
    /// -10° at mid-flight, swaps to the 3D sprite once the eased progress reaches 0.78, and on
    /// arrival replaces the marker already on that spot.
    /// </summary>
    private IEnumerator MoveBetMarker(
        int index,
        GameObject flying,
        Vector3 destination,
        Vector3 landedScale,
        Sprite landedSprite)
    {
        if (flying == null)
        {
            yield break;
        }
        Vector3 start = flying.transform.position;
        Vector3 end = destination;
        Vector3 control = Vector3.Lerp(start, end, 0.5f);
        // The arc's height is 16% of the distance, limited to 1.5 to 4.5: a 20-unit flight rises
        // 3.2, a 5-unit flight 1.5.
        control.y += Mathf.Clamp(
            Vector3.Distance(start, end) * 0.16f,
            1.5f,
            4.5f);
        Vector3 flightScale = flying.transform.localScale;
        float elapsed = 0f;
        bool changedToLandedSprite = false;
        while (elapsed < 0.24f && flying != null)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.24f));
            float inverse = 1f - t;
            flying.transform.position = inverse * inverse * start + 2f * inverse * t * control + t * t * end;
            Vector3 interpolatedScale = Vector3.Lerp(flightScale, landedScale, t);
            flying.transform.localScale = interpolatedScale * (1f + Mathf.Sin(t * Mathf.PI) * 0.14f);
            flying.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * Mathf.PI) * -10f);
            if (!changedToLandedSprite && t >= 0.78f)
            {
                SpriteRenderer renderer = flying.GetComponent<SpriteRenderer>();
                if (renderer != null)
                {
                    renderer.sprite = landedSprite;
                }
                changedToLandedSprite = true;
            }
            yield return null;
        }
        if (betMarkers.TryGetValue(index, out GameObject previous) && previous != null)
        {
            DestroyVisual(previous);
        }
        if (flying != null)
        {
            flying.name = $"BetChipMarker_{index}";
            flying.transform.position = end;
            flying.transform.localScale = landedScale;
            flying.transform.localRotation = Quaternion.identity;
            SpriteRenderer renderer = flying.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.sprite = landedSprite;
            }
            Transform amount = flying.transform.Find("Amount");
            if (amount != null)
            {
                amount.gameObject.SetActive(true);
            }
            betMarkers[index] = flying;
        }
        // The flight entry is removed only if it is still this marker, so a newer flight for the
        // same index is kept.
        if (betMarkerFlights.TryGetValue(index, out GameObject activeFlight) && activeFlight == flying)
        {
            betMarkerFlights.Remove(index);
        }
        betMarkerMoves.Remove(index);
    }

    /// <summary>
    /// Lowers the marker below the target's centre by 0.18 for side bets, 0.32 for card bets and
    /// 0.42 for indices 15 to 23, and moves it 0.08 closer in z.
    /// </summary>
    private Vector3 BetMarkerAnchor(int index, GameObject target)
    {
        Vector3 anchor = target.transform.position;
        anchor.y -= IsSideBet(index)
            ? 0.18f
            : index <= 14
                ? 0.32f
                : 0.42f;
        anchor.z -= 0.08f;
        return anchor;
    }

    /// <summary>
    /// Removes both the flight and the landed marker of one index.
    /// </summary>
    private void RemoveBetMarker(int index)
    {
        CancelBetMarkerFlight(index);
        if (betMarkers.TryGetValue(index, out GameObject marker) && marker != null)
        {
            DestroyVisual(marker);
        }
        betMarkers.Remove(index);
    }

    private void CancelBetMarkerFlight(int index)
    {
        if (betMarkerMoves.TryGetValue(index, out Coroutine move) && move != null)
        {
            StopCoroutine(move);
        }
        betMarkerMoves.Remove(index);
        if (betMarkerFlights.TryGetValue(index, out GameObject flight) && flight != null)
        {
            DestroyVisual(flight);
        }
        betMarkerFlights.Remove(index);
    }

    /// <summary>
    /// Stops every flight and destroys all markers, then any child still under the marker root, so
    /// markers missing from the dictionaries go too.
    /// </summary>
    private void ClearBetMarkers()
    {
        foreach (Coroutine move in betMarkerMoves.Values)
        {
            if (move != null)
            {
                StopCoroutine(move);
            }
        }
        betMarkerMoves.Clear();
        foreach (GameObject flight in betMarkerFlights.Values)
        {
            if (flight != null)
            {
                DestroyVisual(flight);
            }
        }
        betMarkerFlights.Clear();
        foreach (GameObject marker in betMarkers.Values)
        {
            if (marker != null)
            {
                DestroyVisual(marker);
            }
        }
        betMarkers.Clear();
        if (betMarkerRoot != null)
        {
            for (int child = betMarkerRoot.childCount - 1; child >= 0; child--)
            {
                DestroyVisual(betMarkerRoot.GetChild(child).gameObject);
            }
        }
    }

    /// <summary>
    /// Deactivates first because Destroy takes effect only at the end of the frame, so the object
    /// disappears from this frame on.
    /// </summary>
    private static void DestroyVisual(GameObject visual)
    {
        if (visual == null)
        {
            return;
        }
        visual.SetActive(false);
        Destroy(visual);
    }

    /// <summary>
    /// Per-frame highlights: the selected or hovered chip is swapped for its pulsing glow, bet
    /// glows follow hover and stakes, the result card's glow blinks, bet targets are pinned to
    /// their authored scale, and the Take and Bet Ok glows blink in the same rhythm.
    /// </summary>
    private void UpdateInteractionAnimations()
    {
        // The pulse swings ±3.5% at 7 radians per second, one cycle in about 0.9 s.
        float pulse = 1f + Mathf.Sin(Time.unscaledTime * 7f) *
            0.035f;
        for (int index = 0; index < ChipValues.Length; index++)
        {
            int value = ChipValues[index];
            if (!chipTargets.TryGetValue(value, out GameObject chip) || !chipGlows.TryGetValue(value, out SpriteRenderer glow))
            {
                continue;
            }
            bool selected = IsSelectedChip(chip.name) || hoveredTarget == chip;
            SpriteRenderer chipRenderer = chip.GetComponent<SpriteRenderer>();
            if (chipRenderer != null)
            {
                chipRenderer.enabled = !selected;
            }
            glow.enabled = selected;
            if (selected)
            {
                glow.transform.localScale = Vector3.one * pulse;
            }
        }
        foreach (KeyValuePair<int, GameObject> item in betGlows)
        {
            bool resultBlink = resultCardBlinking && item.Key == resultCardBetIndex;
            // The result card blinks on and off every 0.25 s, overriding its hover or stake state.
            bool active = !IsSideBet(item.Key) &&
                          (resultBlink
                               ? Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0
                               : item.Key == hoveredBetIndex || bets.ContainsKey(item.Key));
            SetBetGlowActive(item.Value, active);
        }
        // Resetting bet targets every frame means no press or hover scale on a bet marker lasts
        // beyond one frame.
        foreach (KeyValuePair<int, GameObject> item in betTargets)
        {
            if (item.Value != null && authoredScales.TryGetValue(item.Value.transform, out Vector3 scale))
            {
                item.Value.transform.localScale = scale;
            }
        }
        if (takeButtonGlowRenderer != null)
        {
            takeButtonGlowRenderer.enabled = takeWinBlinking &&
                Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0;
        }
        if (betOkButtonGlowRenderer != null)
        {
            betOkButtonGlowRenderer.enabled = betOkBlinking &&
                Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0;
        }
    }

    /// <summary>
    /// Immediate version of the glow rules; the result card is lit steadily until the next frame's
    /// blink takes over, and bet targets return to white.
    /// </summary>
    private void RefreshBetGlows()
    {
        foreach (KeyValuePair<int, GameObject> item in betGlows)
        {
            bool active = !IsSideBet(item.Key) && (item.Key == hoveredBetIndex || bets.ContainsKey(item.Key) || (resultCardBlinking && item.Key == resultCardBetIndex));
            SetBetGlowActive(item.Value, active);
        }
        foreach (KeyValuePair<int, GameObject> item in betTargets)
        {
            if (item.Value != null)
            {
                SetColor(item.Value, Color.white);
            }
        }
    }

    private void RestoreBetTargetScales()
    {
        foreach (KeyValuePair<int, GameObject> item in betTargets)
        {
            if (item.Value != null && authoredScales.TryGetValue(item.Value.transform, out Vector3 scale))
            {
                item.Value.transform.localScale = scale;
            }
        }
    }

    private static void SetBetGlowActive(GameObject glow, bool active)
    {
        if (glow == null)
        {
            return;
        }
        glow.SetActive(active);
        SpriteRenderer renderer = glow.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.enabled = active;
        }
    }

    /// <summary>
    /// Blinks only card indices 2 to 14 that have a highlight; side bets never blink.
    /// </summary>
    private void StartResultCardBlink()
    {
        if (resultCardBetIndex < 2 || resultCardBetIndex > 14 || !betGlows.ContainsKey(resultCardBetIndex))
        {
            return;
        }
        resultCardBlinking = true;
        RefreshBetGlows();
    }

    private void StopResultCardBlink()
    {
        resultCardBlinking = false;
        resultCardBetIndex = -1;
        RefreshBetGlows();
    }

    private static int BetIndexFromName(string objectName)
    {
        return AndarBaharInputMap.BetIndexFromName(objectName);
    }

    /// <summary>
    /// Indices 0 and 1 are the two sides, sent as "Andhar" and "Bahar" in the payload.
    /// </summary>
    private static bool IsSideBet(int index)
    {
        return index == 0 || index == 1;
    }

    /// <summary>
    /// Returns the first match with an enabled SpriteRenderer; otherwise the first match, or for
    /// side bets the lowest match by world y.
    /// </summary>
    private static GameObject FindInteractiveBetTarget(int index)
    {
        string objectName = $"BetButton_{index}";
        GameObject fallback = null;
        foreach (GameObject rootObject in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            foreach (Transform transform in rootObject.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name != objectName)
                {
                    continue;
                }
                if (fallback == null || (IsSideBet(index) && transform.position.y < fallback.transform.position.y))
                {
                    fallback = transform.gameObject;
                }
                SpriteRenderer renderer = transform.GetComponent<SpriteRenderer>();
                if (renderer != null && renderer.enabled)
                {
                    return transform.gameObject;
                }
            }
        }
        return fallback;
    }

    private bool IsSelectedChip(string name)
    {
        return TryTrailingNumber(name, out int value) && Math.Abs(selectedChip - value) < 0.001d;
    }

    /// <summary>
    /// Summed on every read, so it always agrees with bets.
    /// </summary>
    private double TotalBet
    {
        get
        {
            double total = 0d;
            foreach (double value in bets.Values) total += value;
            return total;
        }
    }

    /// <summary>
    /// Blanks all 24 BetText_ labels; staked amounts are shown on each marker's own Amount label.
    /// </summary>
    private void RefreshBetAmounts()
    {
        for (int index = 0; index < 24; index++)
        {
            SetBetAmount(index, bets.TryGetValue(index, out double value) ? value : 0d);
        }
    }

    private static void SetBetAmount(int index, double amount)
    {
        SetText($"BetText_{index}", string.Empty);
    }

    /// <summary>
    /// Caches the message mesh and looks it up again while missing; every message is also logged.
    /// </summary>
    private void SetMessage(string value)
    {
        if (gameMessageMesh == null)
        {
            GameObject gameMessage = Find("GameMsg");
            if (gameMessage != null)
            {
                gameMessageMesh = gameMessage.GetComponent<TextMesh>();
            }
        }
        if (gameMessageMesh != null)
        {
            gameMessageMesh.text = value;
        }
        else
        {
            SetText("GameMsg", value);
        }
        Debug.Log($"[AndarBahar] UI message -> {value}");
    }

    private static string FormatTimer(float seconds)
    {
        return RoundClockFormatter.Format(seconds, false);
    }

    private static void SetColor(GameObject target, Color color)
    {
        SpriteRenderer renderer = target.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.color = color;
        }
        Image image = target.GetComponent<Image>();
        if (image != null)
        {
            image.color = color;
        }
    }

    private static JObject Parse(SocketIOEvent e)
    {
        return GamePacketReader.ParseOrEmpty(e);
    }

    private static long ReadLong(JToken token, long fallback)
    {
        return GamePacketReader.ReadLong(token, fallback);
    }

    /// <summary>
    /// Anything that is not an object, or lacks the key, reads as 0.
    /// </summary>
    private static double ReadNestedDouble(JToken token, string key)
    {
        return token is JObject obj ? obj.Value<double?>(key) ?? 0d : 0d;
    }

    private static bool TryTrailingNumber(string value, out int number)
    {
        return AndarBaharInputMap.TryTrailingNumber(value, out number);
    }

    /// <summary>
    /// Depth-first walk over the active scene's roots, inactive objects included, returning the
    /// first exact name match. SetText walks it on every call, including Update's per-frame timer
    /// text.
    /// </summary>
    private static GameObject Find(string objectName)
    {
        foreach (GameObject rootObject in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            foreach (Transform transform in rootObject.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == objectName)
                {
                    return transform.gameObject;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Writes to the first text component found, in the same order as SetTimerTextColor; a missing
    /// object is ignored.
    /// </summary>
    private static void SetText(string objectName, string value)
    {
        GameObject target = Find(objectName);
        if (target == null)
        {
            return;
        }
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
        TextMesh textMesh = target.GetComponent<TextMesh>();
        if (textMesh != null)
        {
            textMesh.text = value;
        }
    }
}
