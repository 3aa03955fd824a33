/*
 * Runs a timed betting round for a game scene. It turns server socket events (timer snapshots,
 * timer start, time-up, bet acknowledgements, winning numbers, win amounts and profile pushes)
 * into round flags, a local countdown, animations and audio. The events arrive either through the
 * shared session's per-game subscriptions or directly on the socket. Each Update raycasts the
 * pointer, walks up to an object with a known name prefix and dispatches on that name. Bets build
 * up in Bets, are reserved against BalanceService as they grow and are sent on confirmation; a win
 * is collected with a take request whose reply drives an animated transfer into the balance.
 * Subclasses supply object names, bet index mapping and the bet payload, and tune behaviour
 * through virtual flags and hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RalraVik.Audio;
using RalraVik.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public abstract class RecoveredCasinoSceneController : MonoBehaviour
{
    /// <summary>
    /// Resolved in Start from the SocketIOComponent singleton or from an object named
    /// "SocketIOComponents". While it is null, ConfirmBets and TakePendingWinnings return early and
    /// no listeners are bound.
    /// </summary>
    protected SocketIOComponent Socket;
    private RalraVikSocketSession session;
    /// <summary>
    /// Local balance, clamped to zero or more. It is shown as-is while a bet is confirmed and is
    /// the base of the preview when BalanceService is absent.
    /// </summary>
    protected double Balance;
    /// <summary>
    /// Set only by the server's OnBetsPlaced reply. While true, adding, clearing and cancelling
    /// bets do nothing, and Update stops pulling BalanceService revisions. A new round or a
    /// finished take transfer clears it.
    /// </summary>
    protected bool BetConfirmed;
    bool registeredForRoom;
    bool roundStarted;
    bool roundVisualsRunning;
    /// <summary>
    /// Unlike roundVisualsRunning, this stays true after a result stops the visuals, so a late zero
    /// timer or time-up in the same round cannot restart them; both are reset when a new round
    /// begins.
    /// </summary>
    bool roundVisualsStartedThisRound;
    bool directResultListenerBound;
    /// <summary>
    /// Unscaled time at which UpdateLocalTimer next takes a second off displayedTimer; SyncTimer
    /// pushes it one second past the latest sync.
    /// </summary>
    float nextTimerTick;
    /// <summary>
    /// ConfirmBets ignores a total below this without any message.
    /// </summary>
    private const double MinimumTotalBet = 5.0;
    /// <summary>
    /// AddBet silently drops a chip that would push one marker above this, e.g. 4995 already on a
    /// marker plus a 10 chip.
    /// </summary>
    private const double MaximumBetPerMarker = 5000.0;
    private GameObject runtimeChipGlow;
    private SpriteRenderer runtimeChipGlowRenderer;
    /// <summary>
    /// Win waiting to be collected, never negative. The Take button, the winner text kept across a
    /// new round and AnimateTakeTransfer all read it.
    /// </summary>
    private double pendingTakePayout;
    /// <summary>
    /// True between emitting OnWinAmount and its reply. It makes OnWinAmount treat the reply as a
    /// take response instead of a win announcement.
    /// </summary>
    private bool takeRequestPending;
    private Coroutine takeTransferRoutine;
    private Coroutine balanceRefreshRoutine;
    /// <summary>
    /// While false, Update calls RequestFreshBalance again every two seconds.
    /// </summary>
    private bool hasAuthoritativeBalance;
    /// <summary>
    /// Compared each Update with BalanceService.Instance.Revision, so the displayed balance is
    /// refreshed once per revision change.
    /// </summary>
    private long observedGlobalBalanceRevision;
    private bool profileListenerBound;
    private float nextBalanceRefreshAt;
    /// <summary>
    /// Non-null while the HTTP result poll is running, so at most one poll runs at a time;
    /// PollRoundResult clears it when it exits.
    /// </summary>
    private Coroutine roundResultFallbackRoutine;
    // A stopped coroutine skips its using block, so whoever stops the poll disposes its request.
    private UnityWebRequest roundResultRequest;
    protected abstract string GameId { get; }

    /// <summary>
    /// Marker index to accumulated stake. CreateBetPayload turns it into the outgoing packet, for
    /// example through PutNumberedAmounts.
    /// </summary>
    protected readonly Dictionary<int, double> Bets = new Dictionary<int, double>();
    /// <summary>
    /// The marker CancelSpecificBet removes; -1 means there is nothing to undo. It is reset after
    /// one undo, so only a single step can be undone.
    /// </summary>
    protected int LastBetIndex { get; private set; } = -1;
    protected double SelectedChip = 10.0;
    protected bool BettingOpen = true;
    /// <summary>
    /// Latest round id seen from the server; -1 means unknown, and IsStaleRound then accepts every
    /// packet.
    /// </summary>
    int activeRoundId = -1;
    /// <summary>
    /// When timer packets carry no round id, OnTimerStart treats a start after a time-up as a new
    /// round.
    /// </summary>
    bool timeUpSeen = true;
    /// <summary>
    /// Starts below any real round id, so the first result for any round id is accepted.
    /// </summary>
    int lastSettledRoundId = int.MinValue;
    /// <summary>
    /// Countdown seconds on screen; at zero or below (-1 before any sync) UpdateLocalTimer does
    /// nothing.
    /// </summary>
    int displayedTimer = -1;
    protected abstract string BalanceObject { get; }
    protected abstract string TotalBetObject { get; }
    protected abstract string TimerObject { get; }
    protected abstract string WinnerObject { get; }
    protected abstract string MessageObject { get; }
    protected abstract bool TryGetBetIndex(string objectName, out int index);
    protected abstract JObject CreateBetPayload();
    protected virtual bool UseGenericWheelAnimation { get { return true; } }
    /// <summary>
    /// When true, Start also binds OnWinNo and "FunTargetResult" straight on the socket in addition
    /// to the session route; the roundId check in ApplyWinningResultPacket drops a repeated result
    /// for a known round.
    /// </summary>
    protected virtual bool RequireDirectResultListener { get { return false; } }
    protected virtual bool LoopRoundAudio { get { return true; } }
    protected virtual bool AnimateWinningPointer { get { return true; } }
    /// <summary>
    /// When true, closed phases keep the server's remaining time and UpdateLocalTimer keeps
    /// counting down while betting is closed; otherwise the timer is forced to 0:00.
    /// </summary>
    protected virtual bool PreserveServerTimerDuringClosedPhases { get { return false; } }
    protected virtual bool PlayTimerStartCountdownCue { get { return true; } }
    protected virtual bool PlayButtonAudio { get { return true; } }
    protected virtual bool PlayBetAudio { get { return true; } }
    protected virtual bool PlayTakeAudio { get { return true; } }
    protected virtual bool PlayBetConfirmationAudio { get { return true; } }
    protected virtual bool PlayRoundEndAudio { get { return true; } }
    /// <summary>
    /// When true, a result skips the base stop of animations and audio and leaves
    /// roundVisualsRunning set, leaving that presentation to OnWinningResult.
    /// </summary>
    protected virtual bool DeferResultPresentationUntilGameHandler { get { return false; } }
    protected virtual bool ShowWinningValueOnResult { get { return true; } }
    protected virtual bool AcceptGamePacket(JObject packet) { return true; }
    /// <summary>
    /// Defaults to the same filter as timer packets; a subclass can accept result packets on
    /// different terms.
    /// </summary>
    protected virtual bool AcceptWinningResultPacket(JObject packet)
    {
        return AcceptGamePacket(packet);
    }

    /// <summary>
    /// When true, each round that starts visuals also polls the REST endpoint for its result until
    /// a socket or HTTP result settles it.
    /// </summary>
    protected virtual bool UseHttpRoundResultFallback { get { return false; } }

    /// <summary>
    /// Text written into every BetText_ marker when bets are cleared, cancelled or reset for a new
    /// round.
    /// </summary>
    protected virtual string EmptyBetMarkerText { get { return "0"; } }
    /// <summary>
    /// Amounts at or below 0.000001, negatives included, show as "0"; others get two invariant
    /// decimals, e.g. 12.5 gives "12.50".
    /// </summary>
    protected static string FormatWinnerAmount(double amount)
    {
        return amount <= 0.000001 ? "0" : amount.ToString("0.00", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// When true, the countdown reaching zero starts the round visuals without waiting for
    /// OnTimeUp.
    /// </summary>
    protected virtual bool StartRoundVisualsWhenTimerExpires { get { return true; } }
    /// <summary>
    /// First-seen local scale of each chip. Selection scales from this base, so repeated selections
    /// do not compound the 1.08 factor.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> chipScales = new Dictionary<Transform, Vector3>();

    /// <summary>
    /// Fills the display from the global balance before Start runs, so the scene shows a number
    /// before any socket or BalanceService data arrives.
    /// </summary>
    protected virtual void Awake()
    {
        Balance = Math.Max(0d, RalraVikGlobals.Balance);
        hasAuthoritativeBalance = BalanceService.Instance != null && BalanceService.Instance.IsReady;
        observedGlobalBalanceRevision = RalraVikGlobals.BalanceRevision;
        SetText(BalanceObject, Balance.ToString("0.00", CultureInfo.InvariantCulture));
        SetText(TotalBetObject, "0");
        SetText(WinnerObject, "0");
        SetText(MessageObject, "Place your bets");
        ClearDisplayedBetAmounts();
    }

    /// <summary>
    /// Looks up the socket, binds the round events and then asks for a fresh balance. Without a
    /// socket it shows "Connecting..." and returns before any listener, registration or balance
    /// refresh is set up.
    /// </summary>
    protected virtual void Start()
    {
        Socket = SocketIOComponent.instance;
        if (Socket == null)
        {
            var host = GameObject.Find("SocketIOComponents");
            if (host != null) Socket = host.GetComponent<SocketIOComponent>();
        }

        if (Socket == null)
        {
            SetText(MessageObject, "Connecting...");
            Debug.LogError("[" + GetType().Name + "] SocketIOComponents was not found.");
            return;
        }

        // With a session, events are scoped to GameId through Subscribe; without one they are
        // bound directly on the socket. OnDestroy undoes whichever route was taken here.
        session = RalraVikSocketSession.Instance;
        if (session != null)
        {
            session.Authenticated += OnSessionAuthenticated;
            session.Subscribe(GameId, "OnCurrentTimer", OnCurrentTimer);
            session.Subscribe(GameId, "OnTimerStart", OnTimerStart);
            session.Subscribe(GameId, "OnTimeUp", OnTimeUp);
            session.Subscribe(GameId, "OnBetsPlaced", OnBetsPlaced);
            session.Subscribe(GameId, "OnWinNo", OnWinNo);
            session.Subscribe(GameId, "OnWinAmount", OnWinAmount);
        }
        else
        {
            Socket.On("OnCurrentTimer", OnCurrentTimer);
            Socket.On("OnTimerStart", OnTimerStart);
            Socket.On("OnTimeUp", OnTimeUp);
            Socket.On("OnBetsPlaced", OnBetsPlaced);
            Socket.On("OnWinNo", OnWinNo);
            Socket.On("OnWinAmount", OnWinAmount);
        }

        if (RequireDirectResultListener)
        {
            Socket.On("OnWinNo", OnWinNo);
            Socket.On("FunTargetResult", OnWinNo);
            directResultListenerBound = true;
        }

        // Profile events are bound directly on the socket on both routes; the flag tells OnDestroy
        // to unbind them.
        Socket.On("OnUserProfile", OnUserProfile);
        Socket.On("OnAccountDataChanged", OnAccountDataChanged);
        profileListenerBound = true;
        // Also retried every Update, so registration happens once the session is authenticated and
        // the socket is connected, whichever comes last.
        TryRegisterScopedSession();
        RequestFreshBalance();
        PlayAnimationsContaining("Title");
        PlaySceneAnimation("FunTargetTitleAnimation", true);
    }

    /// <summary>
    /// Releases every reservation held under GameId, stops the take, balance and poll coroutines,
    /// and removes the runtime glow. It then unbinds listeners along the route chosen in Start.
    /// </summary>
    protected virtual void OnDestroy()
    {
        BalanceService.Instance?.ReleaseGameReservations(GameId);
        if (takeTransferRoutine != null) StopCoroutine(takeTransferRoutine);
        if (balanceRefreshRoutine != null) StopCoroutine(balanceRefreshRoutine);
        if (roundResultFallbackRoutine != null) StopCoroutine(roundResultFallbackRoutine);
        roundResultRequest?.Dispose();
        if (runtimeChipGlow != null) Destroy(runtimeChipGlow);
        if (session != null)
        {
            session.Authenticated -= OnSessionAuthenticated;
        }
        // A missing socket means Start returned before binding anything, so nothing is left to
        // unbind.
        if (Socket == null) return;
        if (profileListenerBound)
        {
            Socket.Off("OnUserProfile", OnUserProfile);
            Socket.Off("OnAccountDataChanged", OnAccountDataChanged);
            profileListenerBound = false;
        }
        if (directResultListenerBound)
        {
            Socket.Off("OnWinNo", OnWinNo);
            Socket.Off("FunTargetResult", OnWinNo);
            directResultListenerBound = false;
        }
        if (session == null)
        {
            Socket.Off("OnCurrentTimer", OnCurrentTimer);
            Socket.Off("OnTimerStart", OnTimerStart);
            Socket.Off("OnTimeUp", OnTimeUp);
            Socket.Off("OnBetsPlaced", OnBetsPlaced);
            Socket.Off("OnWinNo", OnWinNo);
            Socket.Off("OnWinAmount", OnWinAmount);
        }
        else
        {
            session.UnsubscribeGame(GameId);
        }
        // Deregisters only while the session still names this GameId, so a game that another scene
        // registered meanwhile is left alone.
        if (session != null && string.Equals(session.CurrentGameId, GameId, StringComparison.Ordinal))
            session.DeregisterGame("scene-unload");
    }

    /// <summary>
    /// Runs once per frame: it pulls a new BalanceService revision into the display, ticks the
    /// countdown, retries registration and balance refresh, and turns touch or mouse input into
    /// clicks and releases.
    /// </summary>
    protected virtual void Update()
    {
        // Skipped while a bet is confirmed, so the balance set by ApplyAuthoritativeBalance is not
        // replaced by the service preview during the round.
        if (BalanceService.Instance != null &&
            BalanceService.Instance.IsReady &&
            observedGlobalBalanceRevision != BalanceService.Instance.Revision &&
            !BetConfirmed)
        {
            observedGlobalBalanceRevision = BalanceService.Instance.Revision;
            Balance = Math.Max(0d, BalanceService.Instance.AvailablePreviewBalance);
            hasAuthoritativeBalance = true;
            RefreshBalancePreview();
        }

        UpdateLocalTimer();
        TryRegisterScopedSession();
        if (!hasAuthoritativeBalance && Time.unscaledTime >= nextBalanceRefreshAt)
        {
            nextBalanceRefreshAt = Time.unscaledTime + 2f;
            RequestFreshBalance();
        }

        // Touch takes priority over the mouse and only the first touch is read; Began presses and
        // Ended or Canceled releases.
        if (Input.touchCount > 0)
        {
            var touch = Input.GetTouch(0);
            if (touch.phase == TouchPhase.Began) HandlePointer(touch.position);
            else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                OnRecoveredPointerReleased();
        }
        else
        {
            if (Input.GetMouseButtonDown(0)) HandlePointer(Input.mousePosition);
            if (Input.GetMouseButtonUp(0)) OnRecoveredPointerReleased();
        }
    }

    /// <summary>
    /// Tries a 2D physics hit, then a 3D raycast, then the first UI raycast result. It then climbs
    /// the hierarchy from the hit object to the first name IsInteractiveName accepts, so a child
    /// sprite under "Chip_100" dispatches "Chip_100".
    /// </summary>
    void HandlePointer(Vector2 screenPosition)
    {
        var camera = Camera.main;
        if (camera == null) return;
        GameObject target = null;
        var ray = camera.ScreenPointToRay(screenPosition);
        var hit = Physics2D.GetRayIntersection(ray);
        if (hit.collider != null)
        {
            target = hit.collider.gameObject;
        }
        else if (Physics.Raycast(ray, out var hit3d))
        {
            target = hit3d.collider.gameObject;
        }
        else if (EventSystem.current != null)
        {
            var eventData = new PointerEventData(EventSystem.current);
            eventData.position = screenPosition;
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, results);
            if (results.Count > 0)
                target = results[0].gameObject;
        }
        // Objects carrying RouletteBetButtonDetails or BetColliderDetails are left without any
        // action here, even when a parent has an interactive name.
        if (target != null && (target.GetComponent<RouletteBetButtonDetails>() != null || target.GetComponent<BetColliderDetails>() != null))
            return;
        for (var current = target != null ? target.transform : null; current != null; current = current.parent)
        {
            if (IsInteractiveName(current.name))
            {
                HandleRecoveredClick(current.name);
                // The click is dispatched before the press hook, so a subclass sees state after
                // the bet or chip change.
                OnRecoveredPointerPressed(current.name);
                return;
            }
        }
    }

    protected virtual void OnRecoveredPointerPressed(string objectName)
    {
    }

    protected virtual void OnRecoveredPointerReleased()
    {
    }

    /// <summary>
    /// Decides which names count as clickable. C# binds &amp;&amp; tighter than ||, so the Glow
    /// exclusion applies only to the BetButton_ prefix: "BetButton_3" passes, "BetButton_3Glow"
    /// fails. The button checks match anywhere in the name, ignoring case.
    /// </summary>
    private static bool IsInteractiveName(string objectName)
    {
        return objectName.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("betNumber_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("BetTextBg_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("SingleBetChart_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("DoubleBoard_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("TripleBoard_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("BetButton_", StringComparison.OrdinalIgnoreCase) && objectName.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) < 0
            || objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0
            || objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0
            || objectName.IndexOf("CancelBetButton", StringComparison.OrdinalIgnoreCase) >= 0
            || objectName.IndexOf("CancelSpecificBet", StringComparison.OrdinalIgnoreCase) >= 0
            || objectName.IndexOf("ExitButton", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The first matching branch wins. Chip names set the chip from their trailing number, e.g.
    /// "Coin_500" selects 500; chip names without digits do nothing. Control buttons follow, and
    /// any other name goes to the subclass's TryGetBetIndex and, if mapped, to AddBet.
    /// </summary>
    protected virtual void HandleRecoveredClick(string objectName)
    {
        if (objectName.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase)
            || objectName.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase))
        {
            int chipValue;
            if (TryTrailingNumber(objectName, out chipValue))
            {
                SelectedChip = chipValue;
                UpdateChipSelection(objectName);
                SetText(MessageObject, "Selected " + chipValue);
                if (PlayButtonAudio) RecoveredGameAudio.Play(GameAudioCue.ButtonClick);
            }
        }
        else if (objectName.IndexOf("ExitButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Without a session, the exit loads the lobby scene by name directly.
            if (session != null) session.LeaveToLobby();
            else SceneManager.LoadScene("02_MainLobby");
        }
        else if (objectName.IndexOf("CancelSpecificBet", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            CancelSpecificBet();
        }
        else if (objectName.IndexOf("CancelBet", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ClearBets();
        }
        else if (objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ConfirmBets();
        }
        else if (objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            TakePendingWinnings();
        }
        else
        {
            int betIndex;
            if (TryGetBetIndex(objectName, out betIndex)) AddBet(betIndex);
        }
    }
    /// <summary>
    /// Lets other components run the same name-based dispatch without going through the pointer
    /// raycast.
    /// </summary>
    public void HandleRecoveredObject(string objectName)
    {
        HandleRecoveredClick(objectName);
    }

    /// <summary>
    /// Checks run in order: betting open and not confirmed, then the per-marker cap, then a ready
    /// balance. It then reserves the new running total, not just the chip; e.g. 40 staked plus a 10
    /// chip reserves 50. Bets change only after the reservation succeeds, so a refusal leaves them
    /// as they were.
    /// </summary>
    protected void AddBet(int index)
    {
        if (!BettingOpen || BetConfirmed)
        {
            SetText(MessageObject, "Betting is closed");
            return;
        }
        double existing;
        // existing is 0 for an empty marker, so one chip above the cap is also refused, with no
        // message shown.
        if ((Bets.TryGetValue(index, out existing) ? existing : 0d) + SelectedChip > MaximumBetPerMarker) return;
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetText(MessageObject, "Loading balance…");
            return;
        }
        var proposedTotal = TotalBet + SelectedChip;
        string error;
        if (!BalanceService.Instance.TryReserve(GameId, "round", proposedTotal, out error))
        {
            SetText(MessageObject, string.IsNullOrWhiteSpace(error) ? "Bet amount exceeds available balance." : error);
            return;
        }
        Bets[index] = Bets.TryGetValue(index, out existing) ? existing + SelectedChip : SelectedChip;
        LastBetIndex = index;
        SetText(TotalBetObject, TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        // Marker text objects follow the "BetText_" + index pattern, e.g. index 7 updates
        // "BetText_7"; "0.##" shows 12.5 as "12.5".
        SetText("BetText_" + index, Bets[index].ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        if (PlayBetAudio) RecoveredGameAudio.Play(GameAudioCue.ChipPlace);
    }

    /// <summary>
    /// Does nothing once confirmed. Otherwise it empties every stake, releases the round
    /// reservation and resets each BetText_ object in the active scene, inactive ones included.
    /// </summary>
    protected void ClearBets()
    {
        if (BetConfirmed) return;
        Bets.Clear();
        BalanceService.Instance?.ReleaseReservation(GameId, "round");
        LastBetIndex = -1;
        SetText(TotalBetObject, "0");
        RefreshBalancePreview();
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name.StartsWith("BetText_", StringComparison.OrdinalIgnoreCase))
                    SetText(transform.gameObject, EmptyBetMarkerText);
        SetText(MessageObject, "Bets cleared");
    }

    /// <summary>
    /// Removes the whole stake on the last marker, not just the last chip: three 10 chips on marker
    /// 4 all go. It then reserves the remaining total under the same key, so the reservation
    /// shrinks to match.
    /// </summary>
    protected void CancelSpecificBet()
    {
        if (BetConfirmed || LastBetIndex < 0 || !Bets.Remove(LastBetIndex)) return;
        if (BalanceService.Instance != null)
        {
            string reservationError;
            BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out reservationError);
        }
        SetText("BetText_" + LastBetIndex, EmptyBetMarkerText);
        LastBetIndex = -1;
        SetText(TotalBetObject, TotalBet.ToString("0.##", CultureInfo.InvariantCulture));
        RefreshBalancePreview();
        SetText(MessageObject, "Last bet cancelled");
    }

    /// <summary>
    /// Returns silently on no socket, closed betting, an existing confirmation or a total under 5.
    /// It reserves the full total once more before emitting the subclass payload with playerId
    /// added. BetConfirmed waits for the server's OnBetsPlaced reply.
    /// </summary>
    protected void ConfirmBets()
    {
        if (Socket == null || !BettingOpen || BetConfirmed || TotalBet < MinimumTotalBet) return;
        if (BalanceService.Instance == null || !BalanceService.Instance.IsReady)
        {
            SetText(MessageObject, "Loading balance…");
            RequestFreshBalance();
            return;
        }
        string error;
        if (!BalanceService.Instance.TryReserve(GameId, "round", TotalBet, out error))
        {
            SetText(MessageObject, string.IsNullOrWhiteSpace(error) ? "Bet amount exceeds available balance." : error);
            return;
        }
        var payload = CreateBetPayload();
        payload["playerId"] = PlayerId;
        Socket.Emit("OnBetsPlaced", new JSONObject(payload.ToString(Formatting.None)));
        SetText(MessageObject, "Confirming bet...");
    }

    /// <summary>
    /// Summed from Bets on every read; empty bets give 0.
    /// </summary>
    protected double TotalBet
    {
        get { double t = 0; foreach (var bet in Bets.Values) t += bet; return t; }
    }
    protected string PlayerId { get { return RalraVikGlobals.ServerPlayerId; } }

    void RegisterPlayer()
    {
        if (Socket == null) return;
        var p = new JObject();
        p["playerId"] = PlayerId;
        p["gameId"] = GameId;
        Socket.Emit("RegisterPlayer", new JSONObject(p.ToString(Formatting.None)));
    }

    /// <summary>
    /// Takes the session lazily, since it may appear after Start. It needs an authenticated session
    /// and a connected socket, and registers GameId unless the session already holds it as the
    /// registered game.
    /// </summary>
    private void TryRegisterScopedSession()
    {
        if (session == null) session = RalraVikSocketSession.Instance;
        if (session == null || !session.IsAuthenticated || Socket == null || !Socket.IsConnected) return;
        if (string.Equals(session.CurrentGameId, GameId, StringComparison.Ordinal)
            && session.IsGameRegistered)
        {
            registeredForRoom = true;
            return;
        }
        session.RegisterGame(GameId);
        registeredForRoom = true;
    }

    void OnSocketOpen(SocketIOEvent e)
    {
        if (Socket == null) return;
        TryRegisterScopedSession();
    }
    void OnSocketClose(SocketIOEvent e)
    {
        registeredForRoom = false;
        InvalidateLocalBalance();
    }
    private void OnSessionAuthenticated()
    {
        RequestFreshBalance();
    }

    /// <summary>
    /// Shows the best balance available right away: the BalanceService preview, or the committed
    /// global balance. Only when that is not authoritative and the player is authenticated does it
    /// start the refresh coroutine, and at most one runs at a time.
    /// </summary>
    private void RequestFreshBalance()
    {
        if (BalanceService.Instance != null)
        {
            Balance = Math.Max(0d, BalanceService.Instance.AvailablePreviewBalance);
            hasAuthoritativeBalance = BalanceService.Instance.IsReady;
        }
        else
        {
            // Use the committed value until the authenticated profile response arrives.
            Balance = Math.Max(0d, RalraVikGlobals.Balance);
            hasAuthoritativeBalance = false;
        }
        observedGlobalBalanceRevision = RalraVikGlobals.BalanceRevision;
        RefreshBalancePreview();
        if (!hasAuthoritativeBalance && balanceRefreshRoutine == null && RalraVikGlobals.IsAuthenticated)
            balanceRefreshRoutine = StartCoroutine(RefreshSharedBalance());
    }

    /// <summary>
    /// The callback applies the authoritative value and marks the balance authoritative. The handle
    /// is cleared afterwards so a later RequestFreshBalance can start another refresh.
    /// </summary>
    private IEnumerator RefreshSharedBalance()
    {
        yield return RalraVikGlobals.RefreshAuthoritativeBalance(delegate(double value)
        {
            Balance = Math.Max(0d, value);
            hasAuthoritativeBalance = true;
            observedGlobalBalanceRevision = RalraVikGlobals.BalanceRevision;
            RefreshBalancePreview();
        }, null);
        balanceRefreshRoutine = null;
    }

    /// <summary>
    /// A status of 400 or above is ignored; a missing status reads as -1 and is accepted. The
    /// balance is the first of coins, balance, point or chip_balance found anywhere in the packet.
    /// </summary>
    void OnUserProfile(SocketIOEvent e)
    {
        var json = Parse(e);
        if (ReadInt(json, "status") >= 400) return;
        double value;
        if (!TryReadDouble(json, out value, "coins", "balance", "point", "chip_balance")) return;
        ApplyAuthoritativeBalance(value);
    }

    void OnAccountDataChanged(SocketIOEvent _)
    {
        InvalidateLocalBalance();
        RequestFreshBalance();
    }

    void InvalidateLocalBalance()
    {
        RequestFreshBalance();
    }

    /// <summary>
    /// With BalanceService, shows its available preview. Without it, shows Balance minus the
    /// current stake, floored at zero, e.g. 100 with 30 staked shows "70.00".
    /// </summary>
    void RefreshBalancePreview()
    {
        var preview = BalanceService.Instance != null
            ? BalanceService.Instance.AvailablePreviewBalance
            : Math.Max(0d, Balance - TotalBet);
        SetText(BalanceObject, preview.ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Stores the server value, writes it through to BalanceService as a server snapshot (or to the
    /// globals when there is no service) and re-reads the revision so Update does not reapply it.
    /// </summary>
    void ApplyAuthoritativeBalance(double authoritativeBalance)
    {
        Balance = Math.Max(0d, authoritativeBalance);
        hasAuthoritativeBalance = true;
        if (BalanceService.Instance != null)
        {
            BalanceService.Instance.ApplyAuthoritativeBalance(
                Balance,
                BalanceWriteSource.ServerSnapshot);
        }
        else
        {
            RalraVikGlobals.SetBalance(Balance, synchronizePlayerPrefs: true);
        }
        observedGlobalBalanceRevision = RalraVikGlobals.BalanceRevision;
        // After a confirmed bet, Balance itself is shown instead of a preview that would subtract
        // the stake again from local bets.
        if (BetConfirmed) SetText(BalanceObject, Balance.ToString("0.00", CultureInfo.InvariantCulture));
        else RefreshBalancePreview();
    }

    /// <summary>
    /// Handles a timer snapshot: stale rounds are dropped, a pending win is synced and a
    /// betting-phase packet for a new round id resets the visual flags. It then branches on phase:
    /// "result" starts visuals, "wait" shows completion, and any other phase is driven by the timer
    /// value.
    /// </summary>
    void OnCurrentTimer(SocketIOEvent e)
    {
        var json = Parse(e);
        if (!AcceptGamePacket(json)) return;
        var timer = ReadInt(json, "gametimer", "timer", "result");
        var roundId = ReadInt(json, "roundId", "RoundCount", "roundCount");
        if (IsStaleRound(roundId)) return;
        SyncAuthoritativeAccountState(json);
        var phase = ReadString(json, "phase");
        // ReadString returns an empty string for a missing phase, so the reset happens only when
        // the phase is named "betting".
        if (roundId >= 0 && roundId != activeRoundId && phase.Equals("betting", StringComparison.OrdinalIgnoreCase))
        {
            roundVisualsRunning = false;
            roundVisualsStartedThisRound = false;
        }
        if (roundId >= 0) activeRoundId = roundId;
        UpdateHistoryDisplay(json);
        OnCurrentRoundInfo(json);
        if (phase.Equals("result", StringComparison.OrdinalIgnoreCase))
        {
            BettingOpen = false;
            roundStarted = true;
            timeUpSeen = true;
            if (PreserveServerTimerDuringClosedPhases) SyncTimer(ResolveTimerSeconds(json, timer));
            else { displayedTimer = 0; SetText(TimerObject, "0:00"); OnDisplayedTimerChanged(displayedTimer); }
            StartRoundVisualsOnce();
            SetText(MessageObject, "Round in progress");
        }
        else if (phase.Equals("wait", StringComparison.OrdinalIgnoreCase))
        {
            BettingOpen = false;
            roundStarted = true;
            timeUpSeen = true;
            if (PreserveServerTimerDuringClosedPhases) SyncTimer(ResolveTimerSeconds(json, timer));
            else { displayedTimer = 0; SetText(TimerObject, "0:00"); OnDisplayedTimerChanged(displayedTimer); }
            SetText(MessageObject, "Round complete");
        }
        else
        {
            // In the timer branch, a positive timer opens betting and zero starts visuals. A
            // missing timer (-1) closes betting without visuals, and SyncTimer ignores the -1
            // unless the packet carries a deadline.
            SyncTimer(ResolveTimerSeconds(json, timer));
            BettingOpen = timer > 0;
            roundStarted = true;
            timeUpSeen = !BettingOpen;
            if (timer == 0) StartRoundVisualsOnce();
            SetText(MessageObject, BettingOpen ? "Place your bets" : "Round in progress");
        }
    }

    /// <summary>
    /// Begins a round. The timer keys are read with "result" first, and a missing timer falls back
    /// to 50 seconds. The round is new when the round id differs from the active one, or, with no
    /// id, when no round has started or time-up was seen. A repeated start for the same round id
    /// keeps the current bets.
    /// </summary>
    void OnTimerStart(SocketIOEvent e)
    {
        var json = Parse(e);
        if (!AcceptGamePacket(json)) return;
        var timer = ReadInt(json, "result", "gametimer", "timer");
        var roundId = ReadInt(json, "roundId", "RoundCount", "roundCount");
        if (IsStaleRound(roundId)) return;
        var newRound = roundId >= 0 ? roundId != activeRoundId : (!roundStarted || timeUpSeen);
        if (roundId >= 0) activeRoundId = roundId;
        OnRoundStarted(json);
        SyncTimer(ResolveTimerSeconds(json, timer >= 0 ? timer : 50));
        BettingOpen = true; roundStarted = true; timeUpSeen = false;
        if (newRound)
        {
            // Ends the previous round's HTTP poll; the request is disposed here because the
            // stopped coroutine will not dispose it.
            if (roundResultFallbackRoutine != null)
            {
                StopCoroutine(roundResultFallbackRoutine);
                roundResultFallbackRoutine = null;
                roundResultRequest?.Dispose();
            }
            roundVisualsRunning = false;
            roundVisualsStartedThisRound = false;
            BetConfirmed = false;
            Bets.Clear();
            BalanceService.Instance?.ReleaseReservation(GameId, "round");
            LastBetIndex = -1;
            ClearDisplayedBetAmounts();
            SetText(TotalBetObject, "0");
            // The winner text is kept while a win is still waiting to be collected, so the Take
            // amount stays visible.
            if (pendingTakePayout <= 0.0) SetText(WinnerObject, "0");
        }
        SetText(MessageObject, "Place your bets");
        if (newRound)
        {
            if (UseGenericWheelAnimation) StopAnimationsContaining("Wheel");
            StopAnimationsContaining("Ball");
            OnRoundVisualsStopped();
            RecoveredGameAudio.StopRoundLoop();
            if (PlayTimerStartCountdownCue) RecoveredGameAudio.Play(GameAudioCue.Countdown);
        }
        PlayAnimationsContaining("Title");
        PlaySceneAnimation("FunTargetTitleAnimation", true);
    }

    /// <summary>
    /// Closes betting when the server says time is up. The timer is zeroed unless the subclass
    /// keeps the server time and the packet still carries a positive value. Visuals then start once
    /// for the round.
    /// </summary>
    void OnTimeUp(SocketIOEvent e)
    {
        var json = Parse(e);
        var roundId = ReadInt(json, "roundId", "RoundCount", "roundCount");
        if (IsStaleRound(roundId)) return;
        if (roundId >= 0) activeRoundId = roundId;
        var timer = ReadInt(json, "gametimer", "timer", "result");
        BettingOpen = false;
        timeUpSeen = true;
        if (PreserveServerTimerDuringClosedPhases && timer > 0) SyncTimer(ResolveTimerSeconds(json, timer));
        else { displayedTimer = 0; SetText(TimerObject, "0:00"); OnDisplayedTimerChanged(displayedTimer); }
        StartRoundVisualsOnce();
    }

    /// <summary>
    /// Ensures the result poll before the once-guard, so the poll can still start when visuals
    /// already ran. Then, once per round, it closes betting and plays every animation whose name
    /// contains Wheel, Ball, Card, Slot, Dice or Character, plus the start audio and loop.
    /// </summary>
    void StartRoundVisualsOnce()
    {
        EnsureRoundResultFallback();
        if (roundVisualsRunning || roundVisualsStartedThisRound) return;
        roundVisualsRunning = true;
        roundVisualsStartedThisRound = true;
        BettingOpen = false; timeUpSeen = true;
        SetText(MessageObject, "Round in progress");
        if (UseGenericWheelAnimation) PlayAnimationsContaining("Wheel");
        PlayAnimationsContaining("Ball");
        if (UseGenericWheelAnimation)
        {
            PlaySceneAnimation("WheelClockWise", true);
        }
        if (AnimateWinningPointer)
        {
            PlaySceneAnimation("WiningNumberDisplayArrow", true);
        }
        PlayAnimationsContaining("Card");
        PlayAnimationsContaining("Slot");
        PlayAnimationsContaining("Dice");
        PlayAnimationsContaining("Character");
        RecoveredGameAudio.Play(GameAudioCue.RoundStart);
        RecoveredGameAudio.PlayRoundLoop(LoopRoundAudio);
        OnRoundVisualsStarted();
    }

    /// <summary>
    /// Negative values mean the server sent no usable timer and are ignored. The next tick is set a
    /// full second after the sync, and reaching zero can start the visuals.
    /// </summary>
    protected void SyncTimer(int seconds)
    {
        if (seconds < 0) return;
        displayedTimer = seconds;
        nextTimerTick = Time.unscaledTime + 1f;
        SetText(TimerObject, FormatGameTimer(displayedTimer));
        OnDisplayedTimerChanged(displayedTimer);
        if (displayedTimer == 0 && StartRoundVisualsWhenTimerExpires) StartRoundVisualsOnce();
    }
    /// <summary>
    /// Prefers the packet's deadline over its raw timer, both read as milliseconds: serverTime
    /// 1000000 and deadline 1012300 leave 12.3 s, rounded up to 13. If either value is missing or
    /// the deadline is not later than the server time, the fallback is returned unchanged.
    /// </summary>
    protected virtual int ResolveTimerSeconds(JObject packet, int fallbackSeconds)
    {
        double serverTime, deadline = 0;
        if (packet == null || !TryReadDouble(packet, out serverTime, "serverTime", "serverTimeMs")
            || !TryReadDouble(packet, out deadline, "phaseDeadline", "phaseDeadlineMs") || deadline <= serverTime)
            return fallbackSeconds;
        return Mathf.Max(0, Mathf.CeilToInt((float)((deadline - serverTime) / 1000d)));
    }

    /// <summary>
    /// Runs while betting is open, or in closed phases when the subclass keeps server time, and
    /// only while the countdown is positive and a tick is due. With nextTimerTick 10.0 and the time
    /// now 12.4, floor(2.4)+1 gives 3 ticks: 20 drops to 17 and the next tick moves to 13.0.
    /// </summary>
    void UpdateLocalTimer()
    {
        if ((!BettingOpen && !PreserveServerTimerDuringClosedPhases) || displayedTimer <= 0 || Time.unscaledTime < nextTimerTick) return;
        // Multiple overdue ticks are consumed without leaving an intermediate value on the display.
        var elapsedTicks = Mathf.Max(1, Mathf.FloorToInt(Time.unscaledTime - nextTimerTick) + 1);
        displayedTimer = Mathf.Max(0, displayedTimer - elapsedTicks);
        nextTimerTick += elapsedTicks;
        SetText(TimerObject, FormatGameTimer(displayedTimer));
        OnDisplayedTimerChanged(displayedTimer);
        if (displayedTimer == 0 && StartRoundVisualsWhenTimerExpires) StartRoundVisualsOnce();
    }

    /// <summary>
    /// The server's reply to ConfirmBets. It counts as accepted only for status 200 with no
    /// "insufficient" in the message. Acceptance commits the round reservation, using the server
    /// balance when one is sent; rejection releases it. The server message is shown when present.
    /// </summary>
    void OnBetsPlaced(SocketIOEvent e)
    {
        var json = Parse(e);
        var status = ReadInt(json, "status");
        var message = ReadString(json, "message");
        BetConfirmed = status == 200 && message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) < 0;
        double balance;
        if (TryReadDouble(json, out balance, "balance"))
        {
            if (BetConfirmed)
            {
                BalanceService.Instance?.CommitReservation(
                    GameId,
                    "round",
                    balance,
                    BalanceWriteSource.BetMutation);
            }
            else
            {
                BalanceService.Instance?.ReleaseReservation(GameId, "round");
            }
            ApplyAuthoritativeBalance(balance);
        }
        else if (BetConfirmed)
        {
            BalanceService.Instance?.CommitReservation(
                GameId,
                "round",
                null,
                BalanceWriteSource.BetMutation);
        }
        else
        {
            BalanceService.Instance?.ReleaseReservation(GameId, "round");
        }
        SetText(MessageObject, string.IsNullOrEmpty(message)
            ? (BetConfirmed ? "Bet confirmed" : "Bet failed") : message);
        if (PlayBetConfirmationAudio) RecoveredGameAudio.Play(BetConfirmed ? GameAudioCue.ChipPlace : GameAudioCue.BetFailed);
    }

    /// <summary>
    /// Parses a socket result and hands it to the same path the HTTP poll uses.
    /// </summary>
    void OnWinNo(SocketIOEvent e)
    {
        var json = Parse(e);
        ApplyWinningResultPacket(json);
    }

    /// <summary>
    /// Shared by the socket and the HTTP poll. Stale rounds and rounds already settled are dropped;
    /// a packet without a round id is processed every time. The winner is the first non-empty of
    /// several keys. Visuals and the loop audio stop here unless the subclass defers them, and
    /// OnWinningResult runs in either case.
    /// </summary>
    private void ApplyWinningResultPacket(JObject json)
    {
        if (!AcceptWinningResultPacket(json)) return;
        var roundId = ReadInt(json, "roundId", "RoundCount", "roundCount");
        if (IsStaleRound(roundId)) return;
        if (roundId >= 0 && roundId == lastSettledRoundId) return;
        UpdateHistoryDisplay(json);
        var winner = FirstValue(json, "Win_singleNo", "winNo", "winner", "result", "W");
        // A packet without a winner is logged and ignored before the round is marked settled, so a
        // later packet can still settle it.
        if (string.IsNullOrEmpty(winner))
        {
            Debug.LogWarning("[" + GetType().Name + "] Ignored OnWinNo without a winning number: " + json);
            return;
        }
        if (roundId >= 0) lastSettledRoundId = roundId;
        if (ShowWinningValueOnResult && !string.IsNullOrEmpty(winner)) SetText(WinnerObject, winner);
        SetText(MessageObject, string.IsNullOrEmpty(winner) ? "Round complete" : "Winner: " + winner);
        if (!DeferResultPresentationUntilGameHandler)
        {
            if (UseGenericWheelAnimation) StopAnimationsContaining("Wheel");
            StopAnimationsContaining("Ball");
            if (UseGenericWheelAnimation) PlaySceneAnimation("WheelClockWise", false);
            if (AnimateWinningPointer) PlaySceneAnimation("WiningNumberDisplayArrow", false);
            StopAnimationsContaining("Card");
            StopAnimationsContaining("Slot");
            StopAnimationsContaining("Dice");
            RecoveredGameAudio.StopRoundLoop();
            roundVisualsRunning = false;
            OnRoundVisualsStopped();
        }
        OnWinningResult(winner, json);
        if (!DeferResultPresentationUntilGameHandler && PlayRoundEndAudio) RecoveredGameAudio.Play(GameAudioCue.RoundEnd);
    }

    /// <summary>
    /// Starts a poll only when the subclass enables it, the round id is known and not yet settled,
    /// and no poll is running.
    /// </summary>
    private void EnsureRoundResultFallback()
    {
        if (!UseHttpRoundResultFallback || activeRoundId < 0
            || activeRoundId == lastSettledRoundId || roundResultFallbackRoutine != null) return;
        roundResultFallbackRoutine = StartCoroutine(PollRoundResult(activeRoundId));
    }

    /// <summary>
    /// Polls GameId's result for one round every 0.65 s, for up to 45 s of real time. It stops when
    /// the component is disabled, the round changes or the round is settled. Each request waits at
    /// most 5 s, and a poll without an auth token just waits for the next pass.
    /// </summary>
    private IEnumerator PollRoundResult(int requestedRoundId)
    {
        var deadline = Time.realtimeSinceStartup + 45f;
        while (isActiveAndEnabled && requestedRoundId == activeRoundId
            && requestedRoundId != lastSettledRoundId && Time.realtimeSinceStartup < deadline)
        {
            var token = RalraVikGlobals.AuthToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                var url = RalraVikGlobals.ApiBaseUrl + "/user/game-results/"
                    + UnityWebRequest.EscapeURL(GameId) + "/rounds/" + requestedRoundId;
                using (var request = roundResultRequest = UnityWebRequest.Get(url))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                    request.timeout = 5;
                    yield return request.SendWebRequest();
                    // The round may have moved on during the request, so the check is repeated
                    // before a late response is applied.
                    if (request.responseCode == 200 && requestedRoundId == activeRoundId
                        && requestedRoundId != lastSettledRoundId)
                    {
                        try
                        {
                            // Only data.result is used; a missing path gives null and is ignored,
                            // and malformed JSON is logged through the catch.
                            var result = JObject.Parse(request.downloadHandler.text)["data"]?["result"] as JObject;
                            if (result != null) ApplyWinningResultPacket(result);
                        }
                        catch (Exception exception)
                        {
                            Debug.LogWarning("[" + GetType().Name + "] Invalid HTTP round result: "
                                + exception.Message);
                        }
                    }
                }
            }
            // Checked before waiting, so a poll that has just settled its round exits at once.
            if (requestedRoundId == lastSettledRoundId) break;
            yield return new WaitForSecondsRealtime(0.65f);
        }
        // Clearing the handle lets EnsureRoundResultFallback start a new poll for the next round.
        roundResultFallbackRoutine = null;
    }

    /// <summary>
    /// The same event serves two purposes: while a take is pending it is the take reply, otherwise
    /// it announces the round's win amount. For a take, a non-200 status shows the server message.
    /// A reply without a balance triggers a refresh instead of an animation. A good reply stores
    /// the new balance and animates the transfer.
    /// </summary>
    void OnWinAmount(SocketIOEvent e)
    {
        var json = Parse(e);
        double amount;
        if (takeRequestPending)
        {
            if (ReadInt(json, "status") != 200)
            {
                takeRequestPending = false;
                SetText(MessageObject, ReadString(json, "message"));
                return;
            }

            // Captured before any change: the animation runs from the old Balance to the server
            // value, and pendingTakePayout stays set until the animation clears it.
            var transferredAmount = pendingTakePayout;
            var startBalance = Balance;
            double updatedBalance;
            if (!TryReadDouble(json, out updatedBalance, "Balance", "balance", "point"))
            {
                takeRequestPending = false;
                InvalidateLocalBalance();
                RequestFreshBalance();
                SetText(MessageObject, "Refreshing balance...");
                return;
            }
            takeRequestPending = false;

            Balance = Math.Max(0d, updatedBalance);
            hasAuthoritativeBalance = true;
            RalraVikGlobals.SetBalance(Balance, synchronizePlayerPrefs: true);
            // The same balance is also written to the "points" PlayerPrefs key as a float.
            PlayerPrefs.SetFloat("points", (float)Balance);
            if (takeTransferRoutine != null) StopCoroutine(takeTransferRoutine);
            takeTransferRoutine = StartCoroutine(AnimateTakeTransfer(transferredAmount, startBalance, Balance));
            return;
        }
        // Not a take reply: shows the win amount and plays the win cue only for a positive amount.
        if (TryReadDouble(json, out amount, "Winamount", "winAmount", "amount"))
        {
            SetText(WinnerObject, amount.ToString("0.##", CultureInfo.InvariantCulture));
            RecoveredGameAudio.Play(amount > 0.0 ? GameAudioCue.ChipWin : GameAudioCue.BetFailed);
        }
    }

    /// <summary>
    /// Negative payouts are stored as zero; the subclass hook hears each change.
    /// </summary>
    protected void SetPendingTakePayout(double payout)
    {
        pendingTakePayout = Math.Max(0d, payout);
        OnPendingTakePayoutChanged(pendingTakePayout);
    }

    protected bool HasPendingTakePayout
    {
        get { return pendingTakePayout > 0d; }
    }

    protected double PendingTakePayout
    {
        get { return pendingTakePayout; }
    }

    /// <summary>
    /// Ignored while a take request or transfer is running, so a double tap sends one request. With
    /// no payout or no socket it only shows a message.
    /// </summary>
    void TakePendingWinnings()
    {
        if (takeRequestPending || takeTransferRoutine != null) return;
        if (pendingTakePayout <= 0.0 || Socket == null)
        {
            SetText(MessageObject, "Nothing to take");
            return;
        }
        if (PlayTakeAudio) RecoveredGameAudio.Play(GameAudioCue.Collect);
        takeRequestPending = true;
        SetText(MessageObject, "Collecting win amount...");
        var payload = new JObject();
        payload["playerId"] = PlayerId;
        Socket.Emit("OnWinAmount", new JSONObject(payload.ToString(Formatting.None)));
    }

    /// <summary>
    /// Moves the payout from the winner text into the balance in ceil(payout) steps, clamped to 1
    /// to 120: 37.5 takes 38 steps and 500 takes 120. Each step floors the amount moved to cents,
    /// and the last step moves the exact remainder. At the end the server's balance is shown, the
    /// payout is cleared and BetConfirmed is reset.
    /// </summary>
    private IEnumerator AnimateTakeTransfer(double payout, double startBalance, double targetBalance)
    {
        payout = Math.Max(0d, payout);
        startBalance = Math.Max(0d, startBalance);
        var tickCount = Mathf.Clamp(Mathf.CeilToInt((float)payout), 1, 120);
        SetText(BalanceObject, startBalance.ToString("0.00", CultureInfo.InvariantCulture));
        SetText(WinnerObject, FormatWinnerAmount(payout));

        for (var tick = 1; tick <= tickCount; tick++)
        {
            var elapsed = (float)tick / tickCount;
            var transferred = tick == tickCount
                ? payout
                : Math.Floor(payout * elapsed * 100d) / 100d;
            SetText(WinnerObject, FormatWinnerAmount(Math.Max(0d, payout - transferred)));
            SetText(BalanceObject, (startBalance + transferred).ToString("0.00", CultureInfo.InvariantCulture));
            // The delay falls from about 0.127 s on the first of 38 steps toward about 0.020 s at
            // the end, as 1 - e^(-4.2 × elapsed) nears 0.985.
            var delay = Mathf.Lerp(0.14f, 0.018f, 1f - Mathf.Exp(-4.2f * elapsed));
            yield return new WaitForSecondsRealtime(delay);
        }

        SetText(WinnerObject, "0");
        SetText(BalanceObject, targetBalance.ToString("0.00", CultureInfo.InvariantCulture));
        SetText(MessageObject, "Amount added to balance");
        pendingTakePayout = 0d;
        OnPendingTakePayoutChanged(0d);
        OnWinningsCollected();
        BetConfirmed = false;
        takeTransferRoutine = null;
    }

    /// <summary>
    /// Adopts a pendingWin or pendingPayout value from a timer snapshot. It is skipped during a
    /// take so the amount being transferred is not restored. A zero or missing value leaves the
    /// local payout as it is.
    /// </summary>
    private void SyncAuthoritativeAccountState(JObject json)
    {
        if (takeRequestPending || takeTransferRoutine != null) return;
        double pendingWin;
        if (!TryReadDouble(json, out pendingWin, "pendingWin", "pendingPayout")) return;
        if (pendingWin <= 0d) return;
        SetPendingTakePayout(pendingWin);
        SetText(WinnerObject, pendingWin.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the last run of digits anywhere in the string: "Coin_100" gives 100 and "Chip_5x"
    /// gives 5. With no digit, or a run too long for int, it returns false with 0.
    /// </summary>
    protected static bool TryTrailingNumber(string value, out int number)
    {
        number = 0;
        if (string.IsNullOrEmpty(value)) return false;
        var end = value.Length - 1;
        while (end >= 0 && !char.IsDigit(value[end])) end--;
        if (end < 0) return false;
        var start = end;
        while (start > 0 && char.IsDigit(value[start - 1])) start--;
        return int.TryParse(value.Substring(start, end - start + 1), out number);
    }

    /// <summary>
    /// Writes prefix0 to prefix(count-1), using 0 for empty markers: prefix "b", count 3 and bets
    /// {1: 20} give b0 0, b1 20, b2 0. Indices outside that range are not written.
    /// </summary>
    protected static void PutNumberedAmounts(JObject payload, string prefix, int count, IDictionary<int, double> bets)
    {
        for (var i = 0; i < count; i++)
        {
            double amount;
            payload[prefix + i] = bets.TryGetValue(i, out amount) ? amount : 0d;
        }
    }

    /// <summary>
    /// Subclass hooks. Started runs at the end of StartRoundVisualsOnce. Stopped runs on a new
    /// round and on a result that is not deferred. The result hook gets the winner text and the
    /// full packet.
    /// </summary>
    protected virtual void OnRoundVisualsStarted() { }
    protected virtual void OnRoundVisualsStopped() { }
    protected virtual void OnWinningResult(string winner, JObject packet) { }
    protected virtual void OnCurrentRoundInfo(JObject packet) { }
    protected virtual void OnRoundStarted(JObject packet) { }
    protected virtual void OnDisplayedTimerChanged(int seconds) { }
    protected virtual void OnPendingTakePayoutChanged(double payout) { }
    protected virtual void OnWinningsCollected() { }
    /// <summary>
    /// Applied only by the name-based SetText, and only when the target is MessageObject.
    /// </summary>
    protected virtual string FilterMessageText(string requested) { return requested; }
    /// <summary>
    /// A packet is stale only when both ids are known and the packet's is lower; the same id is not
    /// stale.
    /// </summary>
    bool IsStaleRound(int roundId) { return roundId >= 0 && activeRoundId >= 0 && roundId < activeRoundId; }

    /// <summary>
    /// Pads seconds to two digits after "0:": 7 gives "0:07", and negatives show "0:00".
    /// </summary>
    private static string FormatGameTimer(int seconds)
    {
        return "0:" + Mathf.Max(0, seconds).ToString("00");
    }

    /// <summary>
    /// Looks for last10, previousWin_single or previousWins anywhere in the packet and keeps the
    /// last ten entries. Only values 0 to 9 are shown, separated by three spaces. Nothing changes
    /// when the HistoryValues object, the array or every valid digit is missing.
    /// </summary>
    private void UpdateHistoryDisplay(JObject json)
    {
        var target = Find("HistoryValues");
        if (target == null) return;

        var values = FindToken(json, "last10")
            ?? FindToken(json, "previousWin_single")
            ?? FindToken(json, "previousWins");
        var history = values as JArray;
        if (history == null) return;

        var firstIndex = Mathf.Max(0, history.Count - 10);
        var digits = new List<string>(10);
        for (var i = firstIndex; i < history.Count; i++)
        {
            int digit;
            if (TryReadHistoryDigit(history[i], out digit))
                digits.Add(digit.ToString(CultureInfo.InvariantCulture));
        }
        if (digits.Count == 0) return;
        SetText(target, string.Join("   ", digits));
    }

    /// <summary>
    /// Accepts integer tokens, or strings of bare digits (NumberStyles.None rejects signs), and
    /// passes only values 0 to 9: "7" passes, "12" and "-1" fail.
    /// </summary>
    private static bool TryReadHistoryDigit(JToken token, out int digit)
    {
        digit = -1;
        if (token == null) return false;
        if (token.Type == JTokenType.Integer) digit = token.Value<int>();
        else
        {
            int parsed;
            if (token.Type == JTokenType.String
                && int.TryParse(token.ToString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
                digit = parsed;
        }
        return digit >= 0 && digit <= 9;
    }

    /// <summary>
    /// Uses a scene glow object when one exists, moving it onto the chip at its own z and stopping
    /// there, so chips are not rescaled. Otherwise it copies the chip sprite into one reused glow
    /// at 45% alpha, one sorting order behind and 12% larger. The selected chip is then scaled to
    /// 1.08 of its recorded base, and every other chip goes back to its base.
    /// </summary>
    private void UpdateChipSelection(string selectedObjectName)
    {
        var selected = Find(selectedObjectName);
        if (selected == null) return;

        var highlight = Find("CoinGlow") ?? Find("ChipGlow") ?? Find("ChipSelectionGlow");
        if (highlight != null)
        {
            var highlightPosition = selected.transform.position;
            highlightPosition.z = highlight.transform.position.z;
            highlight.transform.position = highlightPosition;
            highlight.SetActive(true);
            return;
        }

        var selectedRenderer = selected.GetComponent<SpriteRenderer>();
        if (selectedRenderer != null && selectedRenderer.sprite != null)
        {
            if (runtimeChipGlow == null)
            {
                runtimeChipGlow = new GameObject("RuntimeChipSelectionGlow");
                runtimeChipGlowRenderer = runtimeChipGlow.AddComponent<SpriteRenderer>();
                runtimeChipGlowRenderer.color = new Color(1f, 1f, 1f, 0.45f);
            }
            runtimeChipGlowRenderer.sprite = selectedRenderer.sprite;
            runtimeChipGlowRenderer.sortingLayerID = selectedRenderer.sortingLayerID;
            runtimeChipGlowRenderer.sortingOrder = selectedRenderer.sortingOrder - 1;
            runtimeChipGlow.transform.position = selected.transform.position;
            runtimeChipGlow.transform.rotation = selected.transform.rotation;
            // The glow has no parent, so lossyScale copied into localScale matches the chip's size
            // in the world.
            runtimeChipGlow.transform.localScale = selected.transform.lossyScale * 1.12f;
            runtimeChipGlow.SetActive(true);
        }

        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name.StartsWith("Coin_", StringComparison.OrdinalIgnoreCase)
                    || transform.name.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase))
                {
                    if (!chipScales.ContainsKey(transform)) chipScales[transform] = transform.localScale;
                    var baseScale = chipScales[transform];
                    transform.localScale = transform.gameObject == selected ? baseScale * 1.08f : baseScale;
                }
    }

    /// <summary>
    /// Resets both BetText_ and BetTextMesh_ objects, inactive ones included, to the empty marker
    /// text.
    /// </summary>
    protected void ClearDisplayedBetAmounts()
    {
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name.StartsWith("BetText_", StringComparison.OrdinalIgnoreCase)
                    || transform.name.StartsWith("BetTextMesh_", StringComparison.OrdinalIgnoreCase))
                    SetText(transform.gameObject, EmptyBetMarkerText);
    }

    /// <summary>
    /// Name-based writes to MessageObject pass through FilterMessageText; a name with no scene
    /// object is ignored.
    /// </summary>
    protected void SetText(string objectName, string value)
    {
        if (objectName == MessageObject) value = FilterMessageText(value);
        var target = Find(objectName);
        if (target != null) SetText(target, value);
    }

    /// <summary>
    /// Writes to the first text component found, in the order TextMeshPro, UI Text, TextMesh; an
    /// object with none is left unchanged.
    /// </summary>
    static void SetText(GameObject target, string value)
    {
        var tmp = target.GetComponent<TMP_Text>();
        if (tmp != null) { tmp.text = value; return; }
        var text = target.GetComponent<Text>();
        if (text != null) { text.text = value; return; }
        var legacyMesh = target.GetComponent<TextMesh>();
        if (legacyMesh != null) legacyMesh.text = value;
    }

    /// <summary>
    /// Exact, case-sensitive name match over every object in the active scene, inactive ones
    /// included, returning the first found in hierarchy order. It walks the whole scene on every
    /// call.
    /// </summary>
    protected static GameObject Find(string objectName)
    {
        if (string.IsNullOrEmpty(objectName)) return null;
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == objectName) return transform.gameObject;
        return null;
    }

    void PlayAnimationsContaining(string token) { SetAnimations(token, true); }
    void StopAnimationsContaining(string token) { SetAnimations(token, false); }

    /// <summary>
    /// Activates the object even when stopping. Legacy clips are set to loop before playing. An
    /// Animator is turned on or off, and when turned on with a controller it restarts at normalized
    /// time zero on layer 0.
    /// </summary>
    static void PlaySceneAnimation(string objectName, bool play)
    {
        var target = Find(objectName);
        if (target == null) return;
        target.SetActive(true);
        var legacy = target.GetComponent<Animation>();
        if (legacy != null)
        {
            if (play)
            {
                foreach (AnimationState state in legacy) state.wrapMode = WrapMode.Loop;
                legacy.Play();
            }
            else legacy.Stop();
        }
        var animator = target.GetComponent<Animator>();
        if (animator != null)
        {
            animator.enabled = play;
            if (play && animator.runtimeAnimatorController != null) animator.Play(0, 0, 0f);
        }
    }

    /// <summary>
    /// Matches any Animation or Animator whose object name contains the token, ignoring case and
    /// including inactive objects. Animators are paused by disabling them. "AnimatedCard" is left
    /// out of the Card token so it keeps its own state.
    /// </summary>
    void SetAnimations(string token, bool play)
    {
        foreach (var animation in FindObjectsByType<Animation>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (animation.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (token.Equals("Card", StringComparison.OrdinalIgnoreCase) && animation.name.Equals("AnimatedCard", StringComparison.OrdinalIgnoreCase)) continue;
                if (play) animation.Play(); else animation.Stop();
            }
        foreach (var animator in FindObjectsByType<Animator>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (animator.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) animator.enabled = play;
    }

    /// <summary>
    /// Malformed data gives an empty object, so the readers see every key as missing (-1 or an
    /// empty string).
    /// </summary>
    static JObject Parse(SocketIOEvent e)
    {
        try { return JObject.Parse(e.data.ToString()); }
        catch { return new JObject(); }
    }

    /// <summary>
    /// Depth-first, case-insensitive search that returns the first match in document order. A
    /// property's own name is checked before its value, so {"data":{"roundId":5}} gives 5 for
    /// roundId.
    /// </summary>
    static JToken FindToken(JToken token, string key)
    {
        var obj = token as JObject;
        if (obj != null)
        {
            foreach (var property in obj.Properties())
            {
                if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) return property.Value;
                var nested = FindToken(property.Value, key);
                if (nested != null) return nested;
            }
        }
        else
        {
            var array = token as JArray;
            if (array != null) foreach (var item in array) { var nested = FindToken(item, key); if (nested != null) return nested; }
        }
        return null;
    }

    /// <summary>
    /// Keys are tried in the order given, and the first one that parses as an int wins. -1 means
    /// none parsed, which callers treat as unknown.
    /// </summary>
    static int ReadInt(JObject json, params string[] keys)
    {
        foreach (var key in keys)
        {
            var token = FindToken(json, key);
            int value;
            if (token != null && int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
        }
        return -1;
    }

    /// <summary>
    /// A missing key gives an empty string; an object or array token comes back as its JSON text.
    /// </summary>
    static string ReadString(JObject json, string key)
    {
        var token = FindToken(json, key);
        return token == null ? string.Empty : token.ToString();
    }

    /// <summary>
    /// Returns the first key with a non-empty value, so "Win_singleNo" wins over later keys when
    /// both are present.
    /// </summary>
    static string FirstValue(JObject json, params string[] keys)
    {
        foreach (var key in keys) { var value = ReadString(json, key); if (!string.IsNullOrEmpty(value)) return value; }
        return string.Empty;
    }

    /// <summary>
    /// Same key priority as ReadInt, but parsed as a double; on failure result is 0 and false is
    /// returned.
    /// </summary>
    static bool TryReadDouble(JObject json, out double result, params string[] keys)
    {
        foreach (var key in keys)
        {
            var token = FindToken(json, key);
            if (token != null && double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return true;
        }
        result = 0; return false;
    }
}
