/*
 * Runs the client side of a server-driven card round. It finds its UI objects by name, subscribes
 * to the game's socket channels, and turns each state snapshot or event into card sprites,
 * amounts, status text, button states and sounds. Snapshots pass through ApplyState, which drops
 * those the guard rejects by server time, keeps a clone in latestState and resets per-round values
 * when the round id changes; most helpers then read availability, play status and pending amount
 * from latestState. Chip, bet, gamble and take presses reserve balance through BalanceService and
 * send commands, and commandPending blocks new input until an event, a failed acknowledgement, an
 * error or a disconnect clears it. Coroutines animate card flips and the payout count, while
 * Update drives the clock, overlays, loader, layout and button glow every frame.
 */
using System;
using System.Collections;
using System.Globalization;
using RalraVik.Networking;
using Newtonsoft.Json.Linq;
using SocketIO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RalraVik.Games.Runtime;

namespace RalraVik.Games.SevenUpDownCards {
    /// <summary>
    /// Sprite fields can come from the inspector or from ConfigureVisualAssets; the controller
    /// itself is usually added at runtime by InstallForSevenUpDownScene.
    /// </summary>
    public sealed class SudCardGameController : MonoBehaviour {
        private const string GameId = "1";
        private const double DefaultMinimumBet = 5;
        private const double DefaultMaximumBet = 5000;
        private const string BettingPrompt = "Please Bet to Start Game. Minimum Bet = 5 and Maximum Bet = 1000";
        private const string PendingWinPrompt = "Please take your winning amount.";
        private const string LossPrompt = "You lost Try again - Please wait... Round is in progress";
        private const string IntermissionPrompt = "FOR AMUSEMENT ONLY NO CASH VALUE";
        /// <summary>
        /// Each index lines up with chipButtons and chipImages and with the button name "bet_" plus
        /// the value; ChipIndexForAmount maps a wager back to one of these indices.
        /// </summary>
        private static readonly int[] ChipValues = { 1, 5, 50, 100, 500, 1000 };
        /// <summary>
        /// UpdateLoader steps through these eight frames in array order, wrapping at the end; each
        /// entry is built by LoaderUv from pixel coordinates on the loader sheet.
        /// </summary>
        private static readonly Rect[] LoaderFrameUvs = { LoaderUv(178, 13), LoaderUv(119, 13), LoaderUv(178, 71), LoaderUv(119, 71), LoaderUv(60, 13), LoaderUv(1, 13), LoaderUv(60, 71), LoaderUv(1, 71) };
        [SerializeField] private Sprite cardBackSprite;
        [SerializeField] private Sprite jokerSprite;
        /// <summary>
        /// SpriteForCard indexes this array as suit * 13 + rank - 1, with suits ordered S, H, D, C
        /// as in SuitIndex, so it must hold 52 faces in that order.
        /// </summary>
        [SerializeField] private Sprite[] cardFaceSprites = new Sprite[52];
        [SerializeField] private Sprite chipNormalSprite, chipGlowSprite, chipDisabledSprite;
        [SerializeField] private Sprite actionNormalSprite, actionGlowSprite, actionSelectedSprite, actionDisabledSprite;
        [SerializeField] private Sprite cancelNormalSprite, cancelGlowSprite, cancelDisabledSprite;
        [SerializeField] private Sprite timerNormalSprite, timerGlowSprite, timerRedSprite;
        [SerializeField] private Texture2D loaderSheet;
        /// <summary>
        /// handCards are the "active-card-N" objects and show cardHistory; gambleCards are the
        /// "card-back-N" objects and show the hand. After sorting in Awake, index 0 is the
        /// rightmost card of each row.
        /// </summary>
        private readonly Image[] handCards = new Image[10], gambleCards = new Image[10];
        private readonly Button[] chipButtons = new Button[6];
        private readonly Image[] chipImages = new Image[6];
        /// <summary>
        /// ApplyState asks this guard, with each snapshot's server time, whether to accept the
        /// snapshot; a rejected snapshot changes nothing.
        /// </summary>
        private readonly ServerSnapshotGuard snapshotGuard = new ServerSnapshotGuard(250L);
        /// <summary>
        /// Win and lose sounds are played only when this gate's TryMarkVisibleRoundPlayed returns
        /// true for a round and outcome key.
        /// </summary>
        private readonly RoundOutcomeAudioGate outcomeAudioGate = new RoundOutcomeAudioGate();
        private RalraVikSocketSession session;
        private Button downButton, upButton, takeButton, zoomDownButton, zoomUpButton, cancelBetButton, exitButton;
        private Image downImage, upImage, takeImage, zoomDownImage, zoomUpImage, cancelBetImage, timerArt, timerGlow;
        private RectTransform wagerContainer, zoomedActionsRect, connectionPopupRect, loaderRect, overlayTextRect;
        private GameObject zoomedActionsContainer;
        private TMP_Text betText, winningText, statusText, scoreText, timerText, overlayText;
        private GameObject connectionOverlay;
        private RawImage loaderImage;
        /// <summary>
        /// Deep clone of the last accepted snapshot; null until the first accepted state, and most
        /// read helpers treat null as "nothing available".
        /// </summary>
        private JObject latestState;
        private Coroutine visualRoutine, connectionRecoveryRoutine;
        /// <summary>
        /// registered is set by a registration reply or by any incoming state or event and cleared
        /// on disconnect; commandPending is set when a command is sent and cleared by the next
        /// event, a non-200 acknowledgement, a session error or a disconnect.
        /// </summary>
        private bool registered, commandPending, leavingToLobby, bettingOpen, firstStateReceived;
        /// <summary>
        /// wagerAccepted stops RenderAmounts from subtracting the wager from the balance once the
        /// server has confirmed the bet; takeTransferActive is true while AnimateTake counts the
        /// payout and pauses balance syncing and amount rendering.
        /// </summary>
        private bool wagerAccepted, takeTransferActive;
        private double minimumBet = DefaultMinimumBet, maximumBet = DefaultMaximumBet;
        private double wager, balance;
        /// <summary>
        /// Update compares this with the global balance revision to detect outside balance changes.
        /// </summary>
        private long observedBalanceRevision;
        /// <summary>
        /// Server clock minus local clock in milliseconds; adding it to the local time estimates
        /// the server's current time for deadline countdowns.
        /// </summary>
        private long serverOffsetMs;
        private long phaseDeadlineMs;
        /// <summary>
        /// "connecting" matches none of the betting, drawing or intermission phases, so the action
        /// window, clock colouring and intermission overlay stay off until a state arrives.
        /// </summary>
        private string phase = "connecting", roundId = string.Empty, previousRoundId = string.Empty;
        /// <summary>
        /// Index 1 is the 5 chip in ChipValues.
        /// </summary>
        private int selectedChipIndex = 1;
        /// <summary>
        /// Holds "up", "down", "take" or empty; the sprite helpers use it to highlight the button
        /// whose command is in flight.
        /// </summary>
        private string pressedAction = string.Empty;
        /// <summary>
        /// int.MinValue serves as a sentinel so the first whole second seen always differs and
        /// plays a tick.
        /// </summary>
        private int lastCountdownSecond = int.MinValue;
        private int lastIntermissionCountdownSecond = int.MinValue;
        private string announcedIntermissionRoundId = string.Empty;
        private float nextLoaderFrame, nextGlowFrame;
        private int loaderFrame = -1;
        /// <summary>
        /// Awake sets this two seconds ahead, so the connecting overlay stays up at least that long
        /// even when the first state arrives sooner.
        /// </summary>
        private float initialOverlayReleaseTime;
        /// <summary>
        /// Anchored position captured in Awake; AnimateZoomedActions moves the zoomed buttons
        /// towards it when shown and 190 units below it when hidden.
        /// </summary>
        private Vector2 zoomedActionsHome;
        private bool initialOverlayHoldComplete;

        /// <summary>
        /// Anything at or below 0.000001 prints as "0", so tiny leftovers from the payout count
        /// don't show as "0.00"; for example 0.0000004 gives "0" and 12.5 gives "12.50".
        /// </summary>
        private static string FormatWinnerAmount(double amount) {
            return amount <= 0.000001 ? "0" : amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removing the sceneLoaded handler before adding it keeps exactly one subscription, even
        /// though this method is reached both from the load hook and from that handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForSevenUpDownScene() {
            // The controller installs itself only in the scene with this name, and only when none
            // exists yet. It attaches to "Main" when that object is present.
            // The hook runs only after the first scene, so a later load of the scene (from the lobby)
            // installs through sceneLoaded.
            SceneManager.sceneLoaded -= InstallOnSceneLoaded; SceneManager.sceneLoaded += InstallOnSceneLoaded;
            // The scene name is compared without regard to case.
            if (!string.Equals(SceneManager.GetActiveScene().name, "seven-up-down-sc", StringComparison.OrdinalIgnoreCase)) return;
            // Guards against a second controller when this method runs more than once for the same
            // scene.
            if (FindFirstObjectByType<SudCardGameController>() != null) return;
            // If no "Main" object exists, a new object is created to host the component.
            GameObject owner = GameObject.Find("Main") ?? new GameObject("SUD Runtime");
            owner.AddComponent<SudCardGameController>();
        }
        private static void InstallOnSceneLoaded(Scene scene, LoadSceneMode mode) { InstallForSevenUpDownScene(); }
        /// <summary>
        /// Replaces every sprite and the loader texture; a null faces array becomes an empty
        /// 52-slot array, so SpriteForCard returns null and cards fall back to the back sprite.
        /// Cards drawn before this call keep their sprites until the next render.
        /// </summary>
        public void ConfigureVisualAssets(Sprite back, Sprite joker, Sprite[] faces, Sprite chipNormal, Sprite chipGlow, Sprite chipDisabled, Sprite actionNormal, Sprite actionGlow, Sprite actionSelected, Sprite actionDisabled, Sprite cancelNormal, Sprite cancelGlow, Sprite cancelDisabled, Sprite timerNormal, Sprite timerGlowValue, Sprite timerRed, Texture2D loader) {
            cardBackSprite=back; jokerSprite=joker; cardFaceSprites=faces??new Sprite[52];
            chipNormalSprite=chipNormal; chipGlowSprite=chipGlow; chipDisabledSprite=chipDisabled;
            actionNormalSprite=actionNormal; actionGlowSprite=actionGlow; actionSelectedSprite=actionSelected; actionDisabledSprite=actionDisabled;
            cancelNormalSprite=cancelNormal; cancelGlowSprite=cancelGlow; cancelDisabledSprite=cancelDisabled;
            timerNormalSprite=timerNormal; timerGlowSprite=timerGlowValue; timerRedSprite=timerRed; loaderSheet=loader;
        }

        /// <summary>
        /// Resolves every UI element by name through Find, which also sees inactive objects, binds
        /// the button handlers and shows the connecting overlay. Each lookup may come back null,
        /// and later code checks for that before use.
        /// </summary>
        private void Awake() {
            // Adds an AudioListener to the main camera, or to this object, when the scene has
            // none, so the audio cues can be heard.
            if (FindFirstObjectByType<AudioListener>() == null) (Camera.main != null ? Camera.main.gameObject : gameObject).AddComponent<AudioListener>();
            betText = Text("bet-amt-txt"); winningText = Text("winner-txt"); statusText = Text("game-status-txt");
            scoreText = Text("score-txt"); timerText = Text("timer-txt"); overlayText = Text("connection-overlay-text");
            overlayTextRect = overlayText?.rectTransform;
            connectionOverlay = Find("connection-overlay");
            loaderImage = Find("connection-loader")?.GetComponent<RawImage>();
            loaderRect = loaderImage?.rectTransform;
            Image popupImage = Find("connection-popup")?.GetComponent<Image>();
            connectionPopupRect = popupImage?.rectTransform;
            // With aspect preservation off, the popup fills the exact size that ShowOverlay
            // assigns.
            if (popupImage != null) popupImage.preserveAspect = false;
            // The overlay keeps its current font when this resource can't be loaded.
            TMP_FontAsset overlayFont = Resources.Load<TMP_FontAsset>("fonts/Goldman Unity6 SDF");
            if (overlayText != null && overlayFont != null) overlayText.font = overlayFont;
            timerArt = Find("timer-art")?.GetComponent<Image>(); timerGlow = Find("timer-glow")?.GetComponent<Image>();
            // Aspect preservation is turned off so both timer images fill their rect.
            if (timerArt != null) timerArt.preserveAspect = false;
            if (timerGlow != null) timerGlow.preserveAspect = false;
            downButton=Button("down-wager-btn"); upButton=Button("up-wager-btn"); takeButton=Button("take-wager-btn");
            zoomDownButton=Button("down-wager-zoomed-btn"); zoomUpButton=Button("up-wager-zoomed-btn"); cancelBetButton=Button("cancel-wager-btn"); exitButton=Button("close-btn");
            downImage=downButton?.GetComponent<Image>(); upImage=upButton?.GetComponent<Image>(); takeImage=takeButton?.GetComponent<Image>();
            zoomDownImage=zoomDownButton?.GetComponent<Image>(); zoomUpImage=zoomUpButton?.GetComponent<Image>(); cancelBetImage=cancelBetButton?.GetComponent<Image>();
            TMP_Text cancelText = cancelBetButton?.GetComponentInChildren<TMP_Text>();
            if (cancelText != null) {
                // Moves the cancel label to an anchored y of 8.
                Vector2 p = cancelText.rectTransform.anchoredPosition;
                p.y = 8f;
                cancelText.rectTransform.anchoredPosition = p;
            }
            wagerContainer = Find("wager-btn-container")?.GetComponent<RectTransform>();
            zoomedActionsContainer = Find("zoomed-bets-btn-container");
            zoomedActionsRect = zoomedActionsContainer?.GetComponent<RectTransform>();
            // The zoomed buttons start shrunk to 0.62 and 170 units below their home. If the
            // container starts active, AnimateZoomedActions eases it from this pose; otherwise it
            // snaps to its own hidden pose on first show.
            if (zoomedActionsRect != null) {
                zoomedActionsHome = zoomedActionsRect.anchoredPosition;
                zoomedActionsRect.localScale = new Vector3(0.62f, 0.62f, 1f);
                zoomedActionsRect.anchoredPosition = zoomedActionsHome + new Vector2(0f, -170f);
            }
            // Ten slots per row; missing objects stay null and are skipped by the card helpers.
            for (int i=0;i<10;i++) { handCards[i]=Find("active-card-"+i)?.GetComponent<Image>(); gambleCards[i]=Find("card-back-"+i)?.GetComponent<Image>(); }
            // After sorting, cards are filled right to left as history and hand grow.
            SortCardsRightToLeft(handCards); SortCardsRightToLeft(gambleCards);
            // captured gives each lambda its own index, since i would otherwise be shared;
            // transitions are turned off because UpdateGlowVisuals swaps the chip sprites itself.
            for (int i=0;i<ChipValues.Length;i++) { int captured=i; chipButtons[i]=Button("bet_"+ChipValues[i]); chipImages[i]=chipButtons[i]?.GetComponent<Image>(); Bind(chipButtons[i],()=>AddChip(captured)); if(chipButtons[i]!=null)chipButtons[i].transition=Selectable.Transition.None; }
            // The main and zoomed up/down buttons route to the same Gamble handler.
            Bind(downButton,()=>Gamble("down")); Bind(upButton,()=>Gamble("up")); Bind(zoomDownButton,()=>Gamble("down")); Bind(zoomUpButton,()=>Gamble("up")); Bind(takeButton,TakeOrConfirm); Bind(cancelBetButton,CancelWager); Bind(exitButton,ExitToLobby);
            if(downButton!=null)downButton.transition=Selectable.Transition.None;
            if(upButton!=null)upButton.transition=Selectable.Transition.None;
            if(takeButton!=null)takeButton.transition=Selectable.Transition.None;
            if(zoomDownButton!=null)zoomDownButton.transition=Selectable.Transition.None;
            if(zoomUpButton!=null)zoomUpButton.transition=Selectable.Transition.None;
            if(cancelBetButton!=null)cancelBetButton.transition=Selectable.Transition.None;
            ShowOverlay("Connecting... please wait.", true);
            // Start of the minimum two-second hold that UpdateInitialOverlayHold and
            // RefreshRoundOverlay check.
            initialOverlayReleaseTime = Time.unscaledTime + 2f;
            // Balance is clamped at zero, and the current revision is recorded so Update doesn't
            // resync on the first frame.
            SetAllCardsToBack(); SetStatus("Connecting..."); balance = Math.Max(0, RalraVikGlobals.Balance); observedBalanceRevision = RalraVikGlobals.BalanceRevision; RenderAmounts(); RefreshControls();
        }
        /// <summary>
        /// Waits one frame, then polls up to 12 seconds of unscaled time for the socket session. If
        /// none appears, it shows a failure overlay without the loader and stops, leaving the
        /// controller idle.
        /// </summary>
        private IEnumerator Start() {
            yield return null;
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Screen, 1f);
            // waited grows by the unscaled frame time, so a paused timescale doesn't stretch the
            // 12-second wait.
            for (float waited=0f; waited<12f && RalraVikSocketSession.Instance==null; waited+=Time.unscaledDeltaTime) yield return null;
            session=RalraVikSocketSession.Instance;
            if(session==null){ShowOverlay("Connection unavailable",false);yield break;}
            // Handlers are attached before RegisterGame, so replies to the registration have
            // listeners waiting.
            session.Subscribe(GameId,"game:state",OnGameState);
            session.Subscribe(GameId,"game:event",OnGameEvent);
            session.Subscribe(GameId,"game:command:ack",OnCommandAcknowledged);
            session.GameRegistered+=OnGameRegistered;
            session.SessionError+=OnSessionError;
            session.Connected+=OnConnected;
            session.Disconnected+=OnDisconnected;
            session.RegisterGame(GameId);
            // Keeps retrying registration until the first state arrives.
            connectionRecoveryRoutine = StartCoroutine(ConnectionRecoveryRoutine());
            ShowOverlay("Connecting... please wait.",true);
        }
        /// <summary>
        /// Stops the animations and recovery loop and undoes everything Start attached, then
        /// releases this game's wager reservations and deregisters.
        /// </summary>
        private void OnDestroy() {
            StopVisualRoutine();
            if (connectionRecoveryRoutine != null) StopCoroutine(connectionRecoveryRoutine);
            // Without a session nothing was subscribed, so there is nothing left to undo.
            if(session==null)return; session.GameRegistered-=OnGameRegistered;
            session.SessionError-=OnSessionError; session.Connected-=OnConnected; session.Disconnected-=OnDisconnected;
            session.Unsubscribe(GameId,"game:state",OnGameState); session.Unsubscribe(GameId,"game:event",OnGameEvent); session.Unsubscribe(GameId,"game:command:ack",OnCommandAcknowledged);
            // Lets go of any balance held under this game id for wagers, so it isn't left reserved
            // once the screen closes.
            BalanceService.Instance?.ReleaseGameReservations(GameId);
            // Deregisters only when the session still points at this game, so a session that has
            // moved to another game is left alone.
            if(session.CurrentGameId==GameId) session.DeregisterGame("7up7down-scene-exit");
        }
        private void Update() {
            // Syncing is skipped while a command is pending or a payout is counting, so those
            // flows keep their values; the revision isn't recorded then, so the sync happens on
            // the first frame after they end.
            if(observedBalanceRevision!=RalraVikGlobals.BalanceRevision && !commandPending && !takeTransferActive){ observedBalanceRevision=RalraVikGlobals.BalanceRevision; balance=Math.Max(0, RalraVikGlobals.Balance); RenderAmounts(); RefreshControls(); }
            // Per-frame work: loader animation, overlay hold release, countdown, button layout
            // easing and throttled glow.
            UpdateLoader(); UpdateInitialOverlayHold(); UpdateClock(); UpdateBetLayout(); UpdateGlowVisuals(); }
        /// <summary>
        /// Acts only before the first state: after a connect it shows the connecting overlay again
        /// and re-registers.
        /// </summary>
        private void OnConnected() { if(!firstStateReceived){ ShowOverlay("Connecting... please wait.",true); session?.RegisterGame(GameId); } }
        /// <summary>
        /// Retries RegisterGame every three real-time seconds while connected and still waiting for
        /// a first state; it ends when a state arrives or the player leaves, and clears its handle
        /// so OnDestroy doesn't stop a finished coroutine.
        /// </summary>
        private IEnumerator ConnectionRecoveryRoutine() {
            while (!firstStateReceived && !leavingToLobby) {
                yield return new WaitForSecondsRealtime(3f);
                if (!firstStateReceived && session != null && session.IsConnected) session.RegisterGame(GameId);
            }
            connectionRecoveryRoutine = null;
        }
        /// <summary>
        /// Clearing commandPending keeps a command lost in the disconnect from locking input, and
        /// clearing registered disables the controls.
        /// </summary>
        private void OnDisconnected() { registered=false; commandPending=false; ShowOverlay("Reconnecting…",true); RefreshControls(); }
        /// <summary>
        /// Replies for other game ids are ignored; after registration a full snapshot is requested.
        /// </summary>
        private void OnGameRegistered(string gameId) { if (gameId != GameId) return; registered = true; session.RequestState(); }
        /// <summary>
        /// Before the first state, or while unregistered, the error goes to the overlay without a
        /// loader, with "Connection failed" for a blank message; afterwards it only replaces the
        /// status line.
        /// </summary>
        private void OnSessionError(string message) { commandPending=false; if(!firstStateReceived || !registered)ShowOverlay(string.IsNullOrWhiteSpace(message)?"Connection failed":message,false);else SetStatus(message); RefreshControls(); }
        /// <summary>
        /// The snapshot sits under "payload". Cards are redrawn only when no flip or payout
        /// animation is running, so a snapshot can't overwrite a card mid-flip. firstStateReceived
        /// is set even if the guard rejected the snapshot.
        /// </summary>
        private void OnGameState(SocketIOEvent socketEvent) { JObject root=Payload(socketEvent); if(root==null) return; registered=true; ApplyState(root, visualRoutine==null && !takeTransferActive); firstStateReceived=true; RefreshRoundOverlay(); }
        /// <summary>
        /// Packets carry "event" and "payload"; a missing payload becomes an empty object. Every
        /// parsed event clears commandPending, and amounts and controls are refreshed after every
        /// event, including unknown types.
        /// </summary>
        private void OnGameEvent(SocketIOEvent socketEvent) {
            JObject packet = Parse(socketEvent); if (packet == null) return; registered = true;
            string type = Read(packet, "event"); JObject payload = packet["payload"] as JObject ?? new JObject(); commandPending = false;
            switch (type) {
                // Round start and waiting events carry full state, so cards are redrawn and the
                // round overlay is updated.
                case "round-waiting": case "round-started": ApplyState(payload, true); firstStateReceived=true; RefreshRoundOverlay(); break;
                // The confirmed balance falls back to the current one. The reservation is
                // committed with the server's balance when the payload has one, and with null
                // otherwise.
                case "bet-confirmed": balance=ReadDouble(payload,"balance",balance); wagerAccepted=true;
                    if(payload["balance"]!=null) BalanceService.Instance?.CommitReservation(GameId,"wager",balance,BalanceWriteSource.Server); else BalanceService.Instance?.CommitReservation(GameId,"wager",null,BalanceWriteSource.Server);
                    SetStatus(AcceptedBetMessage(Read(payload,"choice"))); RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Start, 1f); break;
                // Both reveal events update state without a static redraw, then replace any
                // running animation with a flip of the current card.
                case "hand-result": ApplyState(payload,false); StopVisualRoutine(); visualRoutine=StartCoroutine(RevealCurrentCard(payload,true)); break;
                case "card-revealed": ApplyState(payload,false); StopVisualRoutine(); visualRoutine=StartCoroutine(RevealCurrentCard(payload,false)); break;
                // The gamble result doesn't pass through ApplyState; the animation works from the
                // event payload and latestState stays as it was.
                case "gamble-result": StopVisualRoutine(); visualRoutine=StartCoroutine(RevealGambleCard(payload)); break;
                case "choice-confirmed": SetStatus(AcceptedBetMessage(Read(payload,"choice"))); RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Start, 1f); break;
                case "win-taken": StopVisualRoutine(); visualRoutine=StartCoroutine(AnimateTake(payload)); break;
                // A rejection releases the wager reservation and clears the highlighted button;
                // the message falls back to "Command rejected".
                case "command-rejected": pressedAction = string.Empty; BalanceService.Instance?.ReleaseReservation(GameId,"wager"); SetStatus(Read(payload,"message","Command rejected")); RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Lose, 1f); break;
            }
            RenderAmounts(); RefreshControls();
        }
        /// <summary>
        /// A missing status reads as 400, so an acknowledgement without one counts as a failure. On
        /// 200, commandPending stays set until the matching game event arrives.
        /// </summary>
        private void OnCommandAcknowledged(SocketIOEvent socketEvent) {
            JObject packet=Parse(socketEvent); if(packet==null) return; int status=ReadInt(packet,"status",400);
            if(status==200) return;
            commandPending=false; pressedAction=string.Empty; SetStatus(Read(packet,"message","Command rejected")); RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Lose, 1f); RefreshControls();
        }

        /// <summary>
        /// Merges one snapshot into local fields. renderCards controls only the static card redraw;
        /// status and controls are refreshed either way.
        /// </summary>
        private void ApplyState(JObject state, bool renderCards) {
            long localNow = UtcNowMs();
            // A snapshot without serverTimeMs uses the local time, which makes the clock offset
            // zero.
            long serverNow = ReadLong(state, "serverTimeMs", localNow);
            if (!snapshotGuard.ShouldAccept(serverNow)) return;
            // The deep clone keeps the stored state apart from the incoming event object.
            latestState = (JObject)state.DeepClone();
            // Example: server time 1,000,500 and local time 1,000,000 give an offset of 500, which
            // UpdateClock adds to the local time before comparing with the deadline.
            serverOffsetMs = serverNow - localNow;
            phaseDeadlineMs = ReadLong(state, "phaseDeadlineMs", 0);
            minimumBet=ReadDouble(state,"minBet",DefaultMinimumBet);
            maximumBet=ReadDouble(state,"maxBet",DefaultMaximumBet);
            // A snapshot without "phase" keeps the previous phase.
            phase = Read(state, "phase", phase);
            string nextRound = Read(state,"roundId",roundId);
            // On a new round id: stop any animation, turn gamble cards to their backs, release
            // reservations and reset the wager, acceptance and countdown sentinel.
            if(!string.Equals(nextRound,roundId,StringComparison.Ordinal)) {
                StopVisualRoutine();
                foreach(Image gambleCard in gambleCards) SetCardBack(gambleCard,true);
                previousRoundId = roundId;
                roundId=nextRound;
                BalanceService.Instance?.ReleaseGameReservations(GameId);
                wager=0; wagerAccepted=false; lastCountdownSecond=int.MinValue;
            }
            // Betting opens only in the betting or drawing phase and only while the server offers
            // "bet"; UpdateClock closes it again when three seconds remain.
            bettingOpen=(string.Equals(phase,"betting",StringComparison.OrdinalIgnoreCase)||string.Equals(phase,"drawing",StringComparison.OrdinalIgnoreCase))&&Available("bet");
            // Balance comes from the shared global value, not from the snapshot.
            balance=Math.Max(0, RalraVikGlobals.Balance);
            JObject play=state["play"] as JObject;
            // A carried win takes its stake from actionStake, otherwise from wager, each falling
            // back to the current wager. A positive stake also picks the chip, for example a wager
            // of 50 selects index 2.
            if(play!=null) { wager=ReadBool(play,"carriedWin")?ReadDouble(play,"actionStake",wager):ReadDouble(play,"wager",wager); if(wager>0)selectedChipIndex=ChipIndexForAmount(wager); }
            else if(Available("bet")) wager=0;
            // Any accepted snapshot clears the highlighted button.
            pressedAction = string.Empty;
            if (!takeTransferActive) RenderAmounts();
            if(renderCards) RenderCardsStatic();
            UpdateStatusFromState(); RefreshControls();
        }
        /// <summary>
        /// Adds one chip's value and reserves the whole new total rather than the increment.
        /// Example: a wager of 5 plus the 50 chip reserves 55; if the reservation fails, the wager
        /// stays at 5.
        /// </summary>
        private void AddChip(int index) {
            if(!CanPlaceBet()||commandPending)return;
            int denomination=ChipValues[index]; double next=wager+denomination;
            // The upper bound is checked here; the balance check happens inside TryReserveWager.
            if(next>maximumBet)return;
            if(!TryReserveWager(next))return;
            selectedChipIndex=index; wager=next;
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Chip, 1f);
            // Below the minimum, the status keeps reminding the player of it.
            RenderAmounts(); SetStatus(wager>=minimumBet?"Choose 7 Up, Take or 7 Down":"Minimum Bet = 5"); RefreshControls();
        }
        /// <summary>
        /// Works only during an open betting window with a positive local wager and no pending
        /// command, and resets only the local wager and status.
        /// </summary>
        private void CancelWager() {
            if(commandPending||!CanPlaceBet()||wager<=0)return; wager=0; pressedAction=string.Empty;
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Cancel, 1f);
            RenderAmounts(); SetStatus(BettingPrompt); RefreshControls();
        }
        /// <summary>
        /// Sends take-win when the server offers "take". Otherwise a valid new wager, within the
        /// bet limits and the balance, is placed as a "combination" bet, shown on the Take button.
        /// </summary>
        private void TakeOrConfirm() {
            if(commandPending||!registered)return;
            if(Available("take")){commandPending=true;pressedAction="take";SetStatus("Taking win…");session.SendGameCommand("take-win",new JObject());}
            else if(CanPlaceBet()&&wager>=minimumBet&&wager<=maximumBet&&wager<=balance)SubmitInitialBet("combination","take");
            RefreshControls();
        }
        /// <summary>
        /// When the server offers this choice, sends a gamble command. Otherwise a valid new wager
        /// is placed as an initial bet on "up" or "down".
        /// </summary>
        private void Gamble(string choice) {
            if(!registered||commandPending)return;
            if(Available(choice)){commandPending=true;pressedAction=choice;SetStatus(choice=="up"?"7 Up selected…":"7 Down selected…");RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Start, 1f);session.SendGameCommand("gamble",new JObject{["choice"]=choice});}
            else if(CanPlaceBet()&&wager>=minimumBet&&wager<=maximumBet&&wager<=balance)SubmitInitialBet(choice,choice);
            RefreshControls();
        }
        /// <summary>
        /// Reserves the full wager again under the same "wager" key before sending; if that fails,
        /// nothing is sent and commandPending stays false.
        /// </summary>
        private void SubmitInitialBet(string choice,string action) {
            if(!TryReserveWager(wager))return;
            commandPending=true; pressedAction=action; SetStatus(choice=="combination"?"Card combination selected…":choice=="up"?"7 Up bet selected…":"7 Down bet selected…");
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Start, 1f);
            session.SendGameCommand("place-bet",new JObject{["amount"]=wager,["choice"]=choice});
        }
        /// <summary>
        /// Returns false without a message when the balance service is missing or not ready; a
        /// refused reservation shows its reason, or a default text when the reason is blank.
        /// </summary>
        private bool TryReserveWager(double amount) {
            if(BalanceService.Instance==null || !BalanceService.Instance.IsReady){ return false; }
            if(!BalanceService.Instance.TryReserve(GameId,"wager",amount,out string reason)){ SetStatus(string.IsNullOrWhiteSpace(reason)?"Bet amount exceeds available balance.":reason); return false; }
            return true;
        }
        /// <summary>
        /// The card position comes from cardPosition, falling back to the hand size, and maps to a
        /// clamped slot: position 3 gives index 2, 0 gives 0 and 15 gives 9.
        /// </summary>
        private IEnumerator RevealCurrentCard(JObject state,bool finalCard) {
            JArray hand=state?["hand"] as JArray;
            int position=ReadInt(state,"cardPosition",hand?.Count??0);
            int index=Mathf.Clamp(position-1,0,gambleCards.Length-1);
            // An explicit revealedCard wins over the hand entry at that slot.
            JObject card=state?["revealedCard"] as JObject ?? (hand!=null&&index<hand.Count?hand[index] as JObject:null);
            // With nothing to flip, it falls back to a static redraw; visualRoutine is cleared
            // because this coroutine is the one it holds.
            if(hand==null||hand.Count==0||card==null){visualRoutine=null;RenderCardsStatic();yield break;}
            RenderHistoryCards(state);
            // Every other slot shows its known face, and the revealed slot is reset to its back so
            // the flip starts from the back.
            for(int i=0;i<gambleCards.Length;i++){ JObject known=i<hand.Count?hand[i] as JObject:null; if(i==index||known==null)SetCardBack(gambleCards[i],true);else SetCardFace(gambleCards[i],known); }
            yield return FlipCard(gambleCards[index],card,.22f);
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Card, 0.86f);
            JObject play = state["play"] as JObject;
            string status = Read(play, "status");
            JArray gambleHistory = play?["gambleHistory"] as JArray;
            // The outcome belongs to this card only when the last gambleHistory entry has the same
            // cardPosition; a missing entry reads as -1.
            bool outcomeIsCurrentCard = ReadInt(gambleHistory?.Count > 0 ? gambleHistory[gambleHistory.Count - 1] as JObject : null, "cardPosition", -1) == position;
            // A "pending" status counts as a win and "hand-lost" or "lost" as a loss; the key, for
            // example "3|win", lets the gate play each outcome sound once.
            if (outcomeIsCurrentCard && status == "pending" && outcomeAudioGate.TryMarkVisibleRoundPlayed(roundId, roundId, previousRoundId, "card", position + "|win"))
                RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Win, 1f);
            else if (outcomeIsCurrentCard && (status == "hand-lost" || status == "lost") && outcomeAudioGate.TryMarkVisibleRoundPlayed(roundId, roundId, previousRoundId, "card", position + "|lose"))
                RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Lose, 1f);
            // After the flip, everything is redrawn from latestState.
            visualRoutine=null; RenderCardsStatic(); RenderAmounts(); UpdateStatusFromState(); RefreshControls();
        }
        /// <summary>
        /// The slot comes from historyIndex, falling back to the current gambleHistory count, and
        /// is clamped to 0..9 before the flip.
        /// </summary>
        private IEnumerator RevealGambleCard(JObject result) {
            JObject card=result["card"] as JObject; int index=ReadInt(result,"historyIndex",CurrentGambleHistoryCount()); string outcome=Read(result,"outcome");
            index=Mathf.Clamp(index,0,gambleCards.Length-1); yield return FlipCard(gambleCards[index],card,.22f);
            RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Card, 0.9f);
            // The pending amount falls back to the one in latestState when the payload lacks it.
            double pending=ReadDouble(result,"pendingAmount",CurrentPendingAmount()); SetText(winningText,pending.ToString("0.##",CultureInfo.InvariantCulture));
            if(outcome=="win") { SetStatus(PendingWinPrompt); if (outcomeAudioGate.TryMarkVisibleRoundPlayed(roundId, roundId, previousRoundId, "gamble", index + "|win")) RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Win, 1f); }
            else if(outcome=="lose") { SetStatus(LossPrompt); if (outcomeAudioGate.TryMarkVisibleRoundPlayed(roundId, roundId, previousRoundId, "gamble", index + "|lose")) RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Lose, 1f); }
            else SetStatus(PendingWinPrompt);
            // The 0.35-second pause keeps the flipped card and the outcome text up before the
            // static redraw from latestState.
            yield return new WaitForSecondsRealtime(.35f); visualRoutine=null; if(latestState!=null) RenderCardsStatic(); RenderAmounts(); RefreshControls();
        }
        /// <summary>
        /// Example: payout 40 and balance 140 give a start of 100, so the score counts up from 100
        /// to 140 while the winnings count down from 40.
        /// </summary>
        private IEnumerator AnimateTake(JObject result) {
            takeTransferActive = true;
            double payout=ReadDouble(result,"payout",CurrentPendingAmount());
            double authoritativeBalance=ReadDouble(result,"balance",balance+payout);
            // Balance and payout default so that, without them, the count starts from the current
            // balance and the pending amount.
            double startBalance=authoritativeBalance-payout;
            balance=authoritativeBalance;
            // A payload balance is applied as authoritative; without one, the balance service is
            // asked to refresh.
            if (result["balance"] != null)
                BalanceService.Instance?.ApplyAuthoritativeBalance(balance, BalanceWriteSource.Payout);
            else
                BalanceService.Instance?.Refresh("7up7down-take-missing-balance");
            // PayoutTransferPlan supplies the tick count and the amount moved per tick; the loop
            // stops early once its time budget runs out, and the lines after it set the final
            // values either way.
            int ticks=PayoutTransferPlan.TickCount(payout);
            float transferStartedAt = Time.realtimeSinceStartup;
            for(int i=1;i<=ticks;i++){
                if (!PayoutTransferPlan.HasTimeRemaining(transferStartedAt)) break;
                float t=i/(float)ticks; double transferred=PayoutTransferPlan.TransferredAmount(payout,i,ticks);
                SetText(winningText,FormatWinnerAmount(Math.Max(0d,payout-transferred))); SetText(scoreText,(startBalance+transferred).ToString("0.00",CultureInfo.InvariantCulture));
                // Each wait is the cascade delay for this fraction of the transfer, passed through
                // RemainingDelay with the start time.
                yield return new WaitForSecondsRealtime(PayoutTransferPlan.RemainingDelay(transferStartedAt,PayoutTransferPlan.CascadeDelaySeconds(t)));
            }
            // Final values, sound and status are applied once, then input is released by clearing
            // takeTransferActive and pressedAction.
            SetText(winningText,"0"); SetText(scoreText,balance.ToString("0.00",CultureInfo.InvariantCulture)); RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Payout, 1f); SetStatus("Amount added to balance"); takeTransferActive=false; pressedAction = string.Empty; visualRoutine=null; RefreshControls();
        }
        /// <summary>
        /// Squeezes the card's x scale to zero over half the duration, swaps the sprite, then
        /// widens it back over the other half; 0.22 seconds gives two 0.11-second halves. An
        /// unknown card shows the back sprite, and the original scale is restored at the end.
        /// </summary>
        private IEnumerator FlipCard(Image image,JObject card,float duration) {
            if(image==null)yield break; image.gameObject.SetActive(true);
            Vector3 original=image.rectTransform.localScale; float elapsed=0;
            while(elapsed<duration*0.5f){float t=Mathf.Lerp(1,0,elapsed/(duration*0.5f));image.rectTransform.localScale=new Vector3(original.x*t,original.y,original.z);yield return null;elapsed+=Time.unscaledDeltaTime;}
            image.sprite=SpriteForCard(card)??cardBackSprite;
            elapsed=0;while(elapsed<duration*0.5f){float t=Mathf.Lerp(0,1,elapsed/(duration*0.5f));image.rectTransform.localScale=new Vector3(original.x*t,original.y,original.z);yield return null;elapsed+=Time.unscaledDeltaTime;}
            image.rectTransform.localScale=original;
        }
        /// <summary>
        /// Does nothing until a state exists. History fills handCards and the hand fills
        /// gambleCards; empty slots show a visible card back.
        /// </summary>
        private void RenderCardsStatic() {
            if(latestState==null)return; RenderHistoryCards(latestState); JArray hand=latestState["hand"] as JArray;
            for(int i=0;i<gambleCards.Length;i++){JObject card=hand!=null&&i<hand.Count?hand[i] as JObject:null;if(card==null)SetCardBack(gambleCards[i],true);else SetCardFace(gambleCards[i],card);}
        }
        private void RenderHistoryCards(JObject state) {
            JArray history=state?["cardHistory"] as JArray;
            for(int i=0;i<handCards.Length;i++){JObject card=history!=null&&i<history.Count?history[i] as JObject:null;if(card==null)SetCardBack(handCards[i],true);else SetCardFace(handCards[i],card);}
        }
        private void SetAllCardsToBack(){foreach(Image card in handCards)SetCardBack(card,true);foreach(Image card in gambleCards)SetCardBack(card,true);}
        /// <summary>
        /// The current sprite is kept when no back sprite is set, and the colour is reset to white.
        /// </summary>
        private void SetCardBack(Image image,bool visible){if(image==null)return;image.gameObject.SetActive(visible);image.sprite=cardBackSprite!=null?cardBackSprite:image.sprite;image.color=Color.white;}
        private void SetCardFace(Image image,JObject card){if(image==null)return;image.gameObject.SetActive(true);image.sprite=SpriteForCard(card)??cardBackSprite??image.sprite;image.color=Color.white;}
        /// <summary>
        /// A joker flag or an id of "JOKER" gives the joker sprite. Otherwise, for example, H rank
        /// 1 gives index 13 and C rank 13 gives 51, and an out-of-range index returns null.
        /// </summary>
        private Sprite SpriteForCard(JObject card){
            if(card==null)return null; if(ReadBool(card,"joker")||Read(card,"id").Equals("JOKER",StringComparison.OrdinalIgnoreCase))return jokerSprite;
            int rank=ReadInt(card,"rank"); int suit=SuitIndex(Read(card,"suit")); int index=(suit*13)+(rank-1); if(index<0||index>=cardFaceSprites.Length)return null; return cardFaceSprites[index];
        }
        /// <summary>
        /// Suit letters are matched without regard to case; anything else returns -1.
        /// </summary>
        private static int SuitIndex(string suit) { switch((suit??string.Empty).ToUpperInvariant()){case "S":return 0;case "H":return 1;case "D":return 2;case "C":return 3;default:return -1;} }
        /// <summary>
        /// Remaining time is the deadline minus the estimated server time, rounded up to whole
        /// seconds: 4200 ms left shows "05". The timer turns red and its glow shows during the last
        /// five seconds of betting or drawing.
        /// </summary>
        private void UpdateClock() {
            if(phaseDeadlineMs<=0)return;double seconds=Math.Max(0,(phaseDeadlineMs-(UtcNowMs()+serverOffsetMs))/1000.0);int whole=(int)Math.Ceiling(seconds);
            SetText(timerText,whole.ToString("00",CultureInfo.InvariantCulture));
            bool visibleRound=string.Equals(phase,"betting",StringComparison.OrdinalIgnoreCase)||string.Equals(phase,"drawing",StringComparison.OrdinalIgnoreCase);
            bool intermission=string.Equals(phase,"intermission",StringComparison.OrdinalIgnoreCase);
            bool final5=visibleRound&&whole>0&&whole<=5;
            if(timerArt!=null)timerArt.sprite=final5&&timerRedSprite!=null?timerRedSprite:(timerNormalSprite??timerArt.sprite);
            if(timerGlow!=null)timerGlow.gameObject.SetActive(final5);
            // Ticks once for each new whole second of betting or drawing, while intermission ticks
            // only in its last five seconds.
            if(visibleRound&&whole>0&&whole!=lastCountdownSecond) { lastCountdownSecond = whole; RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.TimerTick, 0.8f); }
            // Resetting the sentinels lets the next countdown tick from its first second.
            if(!visibleRound||whole<=0)lastCountdownSecond=int.MinValue;
            if(intermission&&whole>0&&whole<=5&&whole!=lastIntermissionCountdownSecond) { lastIntermissionCountdownSecond = whole; RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.TimerTick, 0.8f); }
            if(!intermission||whole<=0)lastIntermissionCountdownSecond=int.MinValue;
            // During intermission, the overlay countdown is refreshed every frame with the
            // computed seconds.
            if(intermission)RefreshRoundOverlay(whole);
            // Betting closes at three seconds left, the same three-second cut-off
            // IsNextCardActionWindowOpen uses for the action buttons.
            if(bettingOpen&&seconds<=3){bettingOpen=false;RefreshControls();}}

        /// <summary>
        /// Runs only while the overlay is active and the loader exists; it advances about every
        /// 0.083 s and wraps after the eighth frame.
        /// </summary>
        private void UpdateLoader() {
            if(connectionOverlay==null||!connectionOverlay.activeSelf||loaderImage==null||loaderSheet==null)return;
            if(Time.unscaledTime<nextLoaderFrame)return;nextLoaderFrame=Time.unscaledTime+.083f;
            loaderFrame=(loaderFrame+1)%LoaderFrameUvs.Length;loaderImage.texture=loaderSheet;loaderImage.uvRect=LoaderFrameUvs[loaderFrame];
        }
        /// <summary>
        /// Runs at most every 0.32 s. bright follows the parity of the elapsed 0.32-second steps:
        /// at 1.0 s the step is 3, so the sprites are dim.
        /// </summary>
        private void UpdateGlowVisuals() {
            if (Time.unscaledTime < nextGlowFrame) return;
            nextGlowFrame = Time.unscaledTime + .32f;
            bool bright = Mathf.FloorToInt(Time.unscaledTime / .32f) % 2 == 0;
            // Chips pulse only when betting is open, nothing is pending, no wager is set, the chip
            // is enabled and the main row is fully expanded. With a wager, the selected chip shows
            // its disabled sprite and the others their normal one.
            for (int i = 0; i < chipImages.Length; i++) if (chipImages[i] != null) {
                bool enabled = chipButtons[i] != null && chipButtons[i].interactable;
                bool expanded = wagerContainer == null || wagerContainer.localScale.x >= .96f;
                bool canPulse = CanPlaceBet() && !commandPending && wager <= 0 && enabled && expanded;
                bool existingBet = wager > 0;
                chipImages[i].sprite = canPulse
                    ? bright ? chipGlowSprite ?? chipNormalSprite ?? chipImages[i].sprite : chipNormalSprite ?? chipImages[i].sprite
                    : existingBet
                        ? i == selectedChipIndex ? chipDisabledSprite ?? chipNormalSprite ?? chipImages[i].sprite : chipNormalSprite ?? chipImages[i].sprite
                        : chipDisabledSprite ?? chipNormalSprite ?? chipImages[i].sprite;
            }
            SetActionSprite(upImage, upButton, "up", bright);
            SetActionSprite(downImage, downButton, "down", bright);
            SetZoomActionSprite(zoomUpImage, zoomUpButton, "up", bright);
            SetZoomActionSprite(zoomDownImage, zoomDownButton, "down", bright);
            SetActionSprite(takeImage, takeButton, "take", bright);
            // Cancel pulses while interactable and shows its disabled sprite otherwise.
            if (cancelBetImage != null && cancelBetButton != null)
                cancelBetImage.sprite = cancelBetButton.interactable
                    ? bright ? cancelGlowSprite ?? cancelNormalSprite ?? cancelBetImage.sprite : cancelNormalSprite ?? cancelBetImage.sprite
                    : cancelDisabledSprite ?? cancelNormalSprite ?? cancelBetImage.sprite;
            // The timer glow blinks with the same bright phase.
            if (timerGlow != null && timerGlow.gameObject.activeSelf) timerGlow.enabled = bright;
        }

        /// <summary>
        /// Eases the main row between full and 0.62 scale using 1 - exp(-12·dt), which is
        /// frame-rate independent: at 60 fps each frame closes about 18% of the gap.
        /// </summary>
        private void UpdateBetLayout() {
            bool actionWindowOpen = IsNextCardActionWindowOpen();
            string playStatus = Read(latestState?["play"] as JObject, "status");
            // A confirmed or debit-pending initial bet counts as already placed, which keeps the
            // zoomed buttons and Cancel hidden.
            bool currentInitialBet = playStatus == "bet-confirmed" || playStatus == "debit-pending";
            bool existingBetActions = Available("take") && (Available("up") || Available("down"));
            // The zoomed row opens for an unconfirmed local wager, or when the server offers Take
            // together with up or down.
            bool expanded = actionWindowOpen && ((wager > 0 && (CanPlaceBet() || commandPending) && !currentInitialBet) || existingBetActions);
            bool expandMainRow = actionWindowOpen && (CanPlaceBet() || currentInitialBet || existingBetActions || (commandPending && wager > 0));
            if (wagerContainer != null) {
                float scale = expandMainRow ? 1f : .62f;
                wagerContainer.localScale = Vector3.Lerp(wagerContainer.localScale, new Vector3(scale, scale, 1f), 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            }
            AnimateZoomedActions(expanded);
            // Cancel shows only for a local wager that hasn't been accepted yet, within the action
            // window.
            bool showCancel = actionWindowOpen && CanPlaceBet() && wager > 0 && !currentInitialBet;
            if (cancelBetButton != null && cancelBetButton.gameObject.activeSelf != showCancel) cancelBetButton.gameObject.SetActive(showCancel);
            // The main up/down buttons hide while the zoomed container is active, so only one pair
            // shows.
            bool zoomVisible = zoomedActionsContainer != null && zoomedActionsContainer.activeSelf;
            if (upButton != null) upButton.gameObject.SetActive(!zoomVisible);
            if (downButton != null) downButton.gameObject.SetActive(!zoomVisible);
        }
        /// <summary>
        /// Showing from inactive first snaps to the hidden pose (0.9 scale, 190 units below home).
        /// Hiding eases back and deactivates once within 2 units of that pose, since the squared
        /// distance is below 4.
        /// </summary>
        private void AnimateZoomedActions(bool show) {
            if (zoomedActionsContainer == null || zoomedActionsRect == null) return;
            Vector3 hidden = new Vector3(.9f, .9f, 1f), visible = Vector3.one;
            Vector2 hiddenPosition = zoomedActionsHome + new Vector2(0f, -190f);
            float damping = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);
            if (show && !zoomedActionsContainer.activeSelf) {
                zoomedActionsRect.localScale = hidden;
                zoomedActionsRect.anchoredPosition = hiddenPosition;
                zoomedActionsContainer.SetActive(true);
            }
            if (!zoomedActionsContainer.activeSelf) return;
            zoomedActionsRect.localScale = Vector3.Lerp(zoomedActionsRect.localScale, show ? visible : hidden, damping);
            zoomedActionsRect.anchoredPosition = Vector2.Lerp(zoomedActionsRect.anchoredPosition, show ? zoomedActionsHome : hiddenPosition, damping);
            if (!show && (zoomedActionsRect.anchoredPosition - hiddenPosition).sqrMagnitude < 4f) zoomedActionsContainer.SetActive(false);
        }
        /// <summary>
        /// Priority: an accepted bet marks its button selected and the others normal; then
        /// disabled; then the pressed button of a pending command; otherwise the pulse.
        /// </summary>
        private void SetActionSprite(Image image, Button button, string action, bool bright) {
            if (image == null || button == null) return;
            string accepted = AcceptedBetChoice();
            if (!string.IsNullOrEmpty(accepted)) { image.sprite = accepted == action ? actionSelectedSprite ?? actionGlowSprite ?? image.sprite : actionNormalSprite ?? actionDisabledSprite ?? image.sprite; return; }
            if (!button.interactable) { image.sprite = actionDisabledSprite ?? actionNormalSprite ?? image.sprite; return; }
            if (commandPending && pressedAction == action) { image.sprite = actionSelectedSprite ?? actionGlowSprite ?? image.sprite; return; }
            image.sprite = bright ? actionGlowSprite ?? actionNormalSprite ?? image.sprite : actionNormalSprite ?? image.sprite;
        }
        /// <summary>
        /// Zoomed buttons stay normal while a bet is accepted, a command is pending or a button is
        /// pressed, and pulse whenever the container is active with a wager, even if not
        /// interactable.
        /// </summary>
        private void SetZoomActionSprite(Image image, Button button, string action, bool bright) {
            if (image == null || button == null) return;
            if (!string.IsNullOrEmpty(AcceptedBetChoice()) || commandPending || !string.IsNullOrEmpty(pressedAction)) { image.sprite = actionNormalSprite ?? actionDisabledSprite ?? image.sprite; return; }
            if (zoomedActionsContainer != null && zoomedActionsContainer.activeSelf && wager > 0) { image.sprite = bright ? actionGlowSprite ?? actionNormalSprite ?? image.sprite : actionNormalSprite ?? image.sprite; return; }
            if (!button.interactable) { image.sprite = actionDisabledSprite ?? actionNormalSprite ?? image.sprite; return; }
            image.sprite = bright ? actionGlowSprite ?? actionNormalSprite ?? image.sprite : actionNormalSprite ?? image.sprite;
        }

        /// <summary>
        /// Picks the status line from the play status, then the betting prompt, then the round
        /// result, for example "Up  •  1.5x".
        /// </summary>
        private void UpdateStatusFromState() {
            if(latestState==null)return;JObject play=latestState["play"] as JObject;
            string status=Read(play,"status");
            if(status=="pending")SetStatus(PendingWinPrompt);
            else if(status=="bet-confirmed" || status=="debit-pending")SetStatus(AcceptedBetMessage(Read(play,"betChoice")));
            else if(status=="hand-lost"||status=="lost")SetStatus(LossPrompt);
            else if(CanPlaceBet())SetStatus(BettingPrompt);
            else{JObject result=latestState["result"] as JObject;string winning=Read(result,"winningHand");double multiplier=ReadDouble(result,"multiplier",0);SetStatus(string.IsNullOrWhiteSpace(winning)?"Round in progress":$"{winning}  •  {multiplier:0.##}x");}
        }
        /// <summary>
        /// Until the server accepts the bet, the wager is shown as taken from the balance: a
        /// balance of 100 with a wager of 55 shows 45.00. After acceptance, the balance is shown as
        /// is.
        /// </summary>
        private void RenderAmounts() { if(takeTransferActive)return; SetText(betText,wager.ToString("0.##",CultureInfo.InvariantCulture)); double leftOver=wagerAccepted?balance:Math.Max(0,balance-wager); SetText(scoreText,leftOver.ToString("0.00",CultureInfo.InvariantCulture)); SetText(winningText,CurrentPendingAmount().ToString("0.##",CultureInfo.InvariantCulture)); }
        /// <summary>
        /// A chip is enabled only if adding it stays within both the maximum and the balance: with
        /// a balance of 120 and a wager of 100, the 5 chip is enabled and the 50 chip isn't.
        /// </summary>
        private void RefreshControls() {
            bool canBet=registered&&CanPlaceBet()&&!commandPending && BalanceService.Instance!=null && BalanceService.Instance.IsReady;
            for(int i=0;i<chipButtons.Length;i++)if(chipButtons[i]!=null){chipButtons[i].interactable=canBet&&wager+ChipValues[i]<=maximumBet&&wager+ChipValues[i]<=balance;}
            bool mainWagerReady=canBet&&wager>=minimumBet&&wager<=maximumBet;
            bool actionWindowOpen=IsNextCardActionWindowOpen();
            bool upEnabled=registered&&!commandPending&&actionWindowOpen&&(Available("up")||mainWagerReady);
            bool downEnabled=registered&&!commandPending&&actionWindowOpen&&(Available("down")||mainWagerReady);
            // && binds before ||, so Take is enabled either by the server offering take with
            // nothing pending, or by a ready wager alone.
            bool takeEnabled=registered&&!commandPending&&Available("take")||mainWagerReady;
            if(upButton!=null)upButton.interactable=upEnabled;
            if(downButton!=null)downButton.interactable=downEnabled;
            if(zoomUpButton!=null)zoomUpButton.interactable=upEnabled;
            if(zoomDownButton!=null)zoomDownButton.interactable=downEnabled;
            if(takeButton!=null)takeButton.interactable=takeEnabled;
            if(cancelBetButton!=null)cancelBetButton.interactable=canBet&&wager>0;
            if(exitButton!=null)exitButton.interactable=!leavingToLobby;
            // Layout and sprites follow the interactable flags just set.
            UpdateBetLayout();
            UpdateGlowVisuals();
        }
        private bool CanPlaceBet() { return latestState!=null&&bettingOpen&&!PendingWinActive()&&Available("bet"); }
        /// <summary>
        /// A take transfer in progress, a positive pending amount or a "pending" play status each
        /// count as an unclaimed win, which blocks new bets.
        /// </summary>
        private bool PendingWinActive() { if(takeTransferActive)return true; string status=Read(latestState?["play"] as JObject,"status");return CurrentPendingAmount()>0||status=="pending"; }
        /// <summary>
        /// Open only in the betting or drawing phase with a known deadline and more than 3000 ms
        /// left by the estimated server clock.
        /// </summary>
        private bool IsNextCardActionWindowOpen() {
            if(!string.Equals(phase,"betting",StringComparison.OrdinalIgnoreCase)&&!string.Equals(phase,"drawing",StringComparison.OrdinalIgnoreCase)) return false;
            if(phaseDeadlineMs<=0)return false; return phaseDeadlineMs-(UtcNowMs()+serverOffsetMs)>3000; }
        /// <summary>
        /// An action missing from availableActions, or a missing list, counts as unavailable.
        /// </summary>
        private bool Available(string action){JObject availability=latestState?["availableActions"] as JObject;return ReadBool(availability,action);}
        /// <summary>
        /// Returns a choice only for confirmed or debit-pending bets, mapping "combination" to
        /// "take" so it matches the button names.
        /// </summary>
        private string AcceptedBetChoice() { JObject play=latestState?["play"] as JObject; string status=Read(play,"status"); if(status!="bet-confirmed"&&status!="debit-pending")return string.Empty; string choice=Read(play,"betChoice").ToLowerInvariant(); return choice=="combination"?"take":choice; }
        /// <summary>
        /// Exact match on the rounded amount first, then the largest chip not above the amount,
        /// else index 0: 55 gives index 2, 3000 gives 5 and 0.4 gives 0.
        /// </summary>
        private static int ChipIndexForAmount(double amount){int roundedAmount=Mathf.RoundToInt((float)amount);for(int i=0;i<ChipValues.Length;i++)if(ChipValues[i]==roundedAmount)return i;int result=0;for(int i=0;i<ChipValues.Length;i++)if(ChipValues[i]<=amount)result=i;return result;}
        private double CurrentPendingAmount(){return ReadDouble(latestState?["play"] as JObject,"pendingAmount",0);}
        private int CurrentGambleHistoryCount(){JArray history=(latestState?["play"] as JObject)?["gambleHistory"] as JArray;return history?.Count??0;}
        /// <summary>
        /// A message containing a newline gets smaller, left-aligned text at a different offset;
        /// visible false hides the overlay, and the loader shows only when both visible and
        /// showLoader are true.
        /// </summary>
        private void ShowOverlay(string message,bool showLoader, bool visible = true){if(connectionOverlay==null)return;connectionOverlay.SetActive(visible);if(loaderImage!=null)loaderImage.gameObject.SetActive(visible && showLoader);if(overlayText!=null){bool multiline=!string.IsNullOrEmpty(message)&&message.IndexOf('\n')>=0; overlayText.fontSize=multiline?46f:54f; overlayText.lineSpacing=multiline?4f:0f; overlayText.horizontalAlignment=multiline?HorizontalAlignmentOptions.Left:HorizontalAlignmentOptions.Center; overlayText.verticalAlignment=VerticalAlignmentOptions.Middle; if(overlayTextRect!=null){overlayTextRect.anchorMin=overlayTextRect.anchorMax=new Vector2(.5f,.5f);overlayTextRect.anchoredPosition=multiline?new Vector2(105f,25f):new Vector2(35f,35f); overlayTextRect.sizeDelta=new Vector2(1100f,150f);}}if(connectionPopupRect!=null){connectionPopupRect.anchoredPosition=new Vector2(0f,25f);connectionPopupRect.sizeDelta=new Vector2(1280f,210f);} if(loaderRect!=null)loaderRect.anchoredPosition=new Vector2(-515f,25f);SetText(overlayText,message);}

        /// <summary>
        /// Releases the initial hold once: after the first state and the release time, the overlay
        /// is recomputed a single time.
        /// </summary>
        private void UpdateInitialOverlayHold() {
            if (initialOverlayHoldComplete || !firstStateReceived || Time.unscaledTime < initialOverlayReleaseTime) return;
            initialOverlayHoldComplete = true;
            RefreshRoundOverlay();
        }
        /// <summary>
        /// Shows connecting until the first state and registration and until the hold time passes;
        /// after that the overlay shows only during intermission.
        /// </summary>
        private void RefreshRoundOverlay(int knownSeconds = -1) {
            if (!firstStateReceived || !registered) { ShowOverlay("Connecting... please wait.", true); return; }
            if (!initialOverlayHoldComplete) {
                if (Time.unscaledTime < initialOverlayReleaseTime) { ShowOverlay("Connecting... please wait.", true); return; }
                initialOverlayHoldComplete = true;
            }
            bool intermission = string.Equals(phase, "intermission", StringComparison.OrdinalIgnoreCase);
            if (!intermission) { ShowOverlay(string.Empty, false, false); return; }
            // Uses the seconds from UpdateClock when given, otherwise computes them the same way.
            int seconds = knownSeconds < 0 ? (int)Math.Ceiling(Math.Max(0, (phaseDeadlineMs - (UtcNowMs() + serverOffsetMs)) / 1000.0)) : knownSeconds;
            // The round-end sound plays once per round id, on the first intermission refresh of
            // that round.
            if(!string.Equals(announcedIntermissionRoundId,roundId,StringComparison.Ordinal)) { announcedIntermissionRoundId = roundId; RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.RoundEnd, 1f); }
            // Seven seconds shows as "00:07s"; the newline makes ShowOverlay use its multiline
            // layout.
            ShowOverlay("Next round starts in 00:" + seconds.ToString("00") + "s\nCurrently game round is in progress...", true);
            SetStatus(IntermissionPrompt);
        }
        private static string AcceptedBetMessage(string choice) { return string.Equals(choice,"up",StringComparison.OrdinalIgnoreCase)?"Your Bet on '7Up' has been accepted.":string.Equals(choice,"down",StringComparison.OrdinalIgnoreCase)?"Your Bet on '7Down' has been accepted.":"Your Bet has been accepted."; }
        /// <summary>
        /// A blank value shows "Ready".
        /// </summary>
        private void SetStatus(string value){SetText(statusText,string.IsNullOrWhiteSpace(value)?"Ready":value);}
        /// <summary>
        /// Runs once: the session handles leaving when present, otherwise the lobby scene is loaded
        /// directly.
        /// </summary>
        private void ExitToLobby() {
            if(leavingToLobby)return; leavingToLobby=true; RalraVik.Audio.RecoveredGameAudio.Play(RalraVik.Audio.GameAudioCue.Cancel, 1f); if(exitButton!=null)exitButton.interactable=false;
            RalraVikSocketSession activeSession=session??RalraVikSocketSession.Instance;
            if(activeSession != null) activeSession.LeaveToLobby();
            else SceneManager.LoadScene("02_MainLobby");
        }
        /// <summary>
        /// Also clears takeTransferActive and resets every card's scale to one, since an
        /// interrupted flip can leave a card squeezed.
        /// </summary>
        private void StopVisualRoutine(){if(visualRoutine==null)return;StopCoroutine(visualRoutine);visualRoutine=null; takeTransferActive=false; foreach(Image card in handCards)if(card!=null)card.rectTransform.localScale=Vector3.one; foreach(Image card in gambleCards)if(card!=null)card.rectTransform.localScale=Vector3.one;}
        private static TMP_Text Text(string name){return Find(name)?.GetComponent<TMP_Text>();}
        private static Button Button(string name){return Find(name)?.GetComponent<Button>();}
        /// <summary>
        /// Sorts by the sum of the anchor x values in descending order, so the rightmost card comes
        /// first, and null entries go last.
        /// </summary>
        private static void SortCardsRightToLeft(Image[] cards){Array.Sort(cards,(left,right)=>{if(ReferenceEquals(left,right))return 0;if(left==null)return 1;if(right==null)return -1;float leftX=left.rectTransform.anchorMin.x+left.rectTransform.anchorMax.x;float rightX=right.rectTransform.anchorMin.x+right.rectTransform.anchorMax.x;return rightX.CompareTo(leftX);});}
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; the valid-scene check
        /// keeps only scene objects, and the first name match, ignoring case, wins.
        /// </summary>
        private static GameObject Find(string name){foreach(Transform item in Resources.FindObjectsOfTypeAll<Transform>())if(item.gameObject.scene.IsValid()&&string.Equals(item.name,name,StringComparison.OrdinalIgnoreCase))return item.gameObject;return null;}
        /// <summary>
        /// Drops earlier runtime listeners so that binding again doesn't stack handlers.
        /// </summary>
        private static void Bind(Button button,UnityAction action){if(button!=null){button.onClick.RemoveAllListeners();button.onClick.AddListener(action);}}
        private static void SetText(TMP_Text text,string value){if(text!=null)text.text=value??string.Empty;}
        private static JObject Parse(SocketIOEvent e){return GamePacketReader.ParseOrNull(e);}
        private static JObject Payload(SocketIOEvent e){return Parse(e)?["payload"] as JObject;}
        private static string Read(JObject data,string key,string fallback=""){return GamePacketReader.ReadString(data?[key],fallback);}
        private static int ReadInt(JObject data,string key,int fallback=0){return GamePacketReader.ReadInt(data?[key],fallback);}
        /// <summary>
        /// A null object or a missing key reads as false.
        /// </summary>
        private static bool ReadBool(JObject data,string key){return data?[key]?.Value<bool?>()??false;}
        /// <summary>
        /// Both readers take a fallback value used when the key is absent.
        /// </summary>
        private static long ReadLong(JObject data,string key,long fallback){return GamePacketReader.ReadLong(data?[key],fallback);}        private static double ReadDouble(JObject data,string key,double fallback){return GamePacketReader.ReadDouble(data?[key],fallback);}
        /// <summary>
        /// Converts pixel coordinates on a 256 by 128 sheet into a normalized 57 by 56 cell: (178,
        /// 13) becomes about (0.695, 0.102). UtcNowMs is the local clock used with serverOffsetMs.
        /// </summary>
        private static Rect LoaderUv(float x,float y){return new Rect(x/256f,y/128f,57f/256f,56f/128f);}        private static long UtcNowMs(){return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}
    }
}
