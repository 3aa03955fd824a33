/*
 * One persistent object plays game sounds through three child AudioSources: one for overlapping
 * one-shots, one for the looping round sound and one for background music. Each time a scene is
 * configured, ConfigureForScene removes the previous scene's button hooks and socket handlers,
 * stops playing sounds, and loads a clip profile from Resources chosen by keywords in the scene
 * name. If the profile asks for them, it then starts coroutines that attach click sounds to UI
 * controls and bind round events from the socket. The static methods create the object on demand,
 * so callers can play cues before any scene sets it up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SocketIO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RalraVik.Audio
{
    /// <summary>
    /// Loaded from Resources under "GameAudio/" plus the resolved profile name; any clip left empty
    /// makes its cue silent.
    /// </summary>
    [CreateAssetMenu(fileName = "RecoveredGameAudio", menuName = "RalraVik/Recovered Game Audio")]
    public sealed class RecoveredGameAudioProfile : ScriptableObject
    {
        /// <summary>
        /// When set, every Button and Toggle in the active scene plays the Button clip at volume
        /// 0.8.
        /// </summary>
        public bool autoHookButtons;
        /// <summary>
        /// Socket events are bound only if no scene behaviour derives directly from
        /// RecoveredCasinoSceneController and the profile is neither Roulette nor TripleFun.
        /// </summary>
        public bool useSocketRoundEvents;
        public AudioClip background;
        public AudioClip button;
        public AudioClip bet;
        public AudioClip chip;
        public AudioClip countdown;
        public AudioClip roundStart;
        public AudioClip roundLoop;
        public AudioClip roundEnd;
        public AudioClip win;
        public AudioClip lose;
        public AudioClip take;
        public AudioClip card;
        public AudioClip loading;
    }

    /// <summary>
    /// The alias names below share the numeric value of a base cue, so a switch on an alias reaches
    /// that base cue's case in GetClip.
    /// </summary>
    public enum GameAudioCue
    {
        Button,
        Bet,
        Chip,
        Countdown,
        RoundStart,
        RoundLoop,
        RoundEnd,
        Win,
        Lose,
        Take,
        Card,
        Loading,

        // The games' own names for the cues above; each plays that cue's clip.
        ButtonClick = Button,
        UIClick = Button,
        ButtonConfirm = Button,
        Cancel = Button,
        ChipPlace = Bet,
        BetPlaced = Bet,
        LocalBetPlaced = Bet,
        ChipSelect = Chip,
        ChipSelected = Chip,
        TimerTick = Countdown,
        SpinStart = RoundStart,
        Spin = RoundStart,
        Start = RoundStart,
        AndarBaharSlotRoll = RoundStart,
        WheelSpinLoop = RoundLoop,
        ReelStop = RoundEnd,
        Slow = RoundEnd,
        ChipWin = Win,
        WinStar = Win,
        AndarBaharResultWin = Win,
        Payout = Win,
        RoundResult = Win,
        BetFailed = Lose,
        LossStar = Lose,
        LossReaction = Lose,
        AndarBaharResultLose = Lose,
        Collect = Take,
        WinCollect = Take,
        Withdraw = Take,
        AndarBaharCardCenter = Card,
        AndarBaharCardDeal = Card,
        LobbyMusic = Loading,
        LobbyAmbience = Loading,
        Screen = Loading
    }

    public sealed class RecoveredGameAudio : MonoBehaviour
    {
        /// <summary>
        /// The single live instance across scenes; Bootstrap and Awake keep it unique, and a second
        /// copy destroys itself.
        /// </summary>
        private static RecoveredGameAudio instance;
        private AudioSource musicSource;
        private AudioSource oneShotSource;
        private AudioSource loopSource;
        private RecoveredGameAudioProfile profile;
        private SocketIOComponent socket;
        private Coroutine socketBinding;
        private Coroutine controlHooking;
        private bool socketEventsBound;
        private readonly List<Button> hookedButtons = new List<Button>();
        private readonly List<Toggle> hookedToggles = new List<Toggle>();

        /// <summary>
        /// Runs after the first scene loads and is also called by the static methods when no
        /// instance exists yet. AddComponent runs Awake at once, so the sources exist before this
        /// returns.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (instance != null) return;
            var go = new GameObject("Recovered Game Audio");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RecoveredGameAudio>();
        }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
            oneShotSource = CreateSource("Recovered One Shots");
            loopSource = CreateSource("Recovered Round Loop");
            loopSource.loop = true;
            musicSource = CreateSource("Recovered Background Music");
            musicSource.loop = true;
            // Music volume is fixed here, while the loop and one-shot volumes are set on each
            // play.
            musicSource.volume = 0.32f;
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Start()
        {
            // OnSceneLoaded handles later scenes. ConfigureForScene first undoes any earlier
            // setup, so a repeat call for the same scene replaces its hooks rather than doubling
            // them.
            ConfigureForScene(SceneManager.GetActiveScene());
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UnbindSocketEvents();
        }

        /// <summary>
        /// Plays nothing when no profile is loaded or the cue's clip is empty.
        /// </summary>
        public static void Play(GameAudioCue cue, float volume = 1f)
        {
            if (instance == null) Bootstrap();
            instance?.PlayCue(cue, volume);
        }

        /// <summary>
        /// Clearing the clip makes the "same clip already playing" check in PlayCue and
        /// PlayRoundLoop fail, so the next start really restarts the sound.
        /// </summary>
        public static void StopRoundLoop()
        {
            if (instance != null && instance.loopSource != null)
            {
                instance.loopSource.Stop();
                instance.loopSource.clip = null;
                instance.loopSource.loop = false;
                instance.loopSource.pitch = 1f;
            }
        }

        /// <summary>
        /// Unlike PlayCue, the caller chooses whether the sound repeats, and the volume is always
        /// 1. If the loop clip is already playing, the call returns early and leaves the existing
        /// loop flag unchanged.
        /// </summary>
        public static void PlayRoundLoop(bool loop)
        {
            if (instance == null) Bootstrap();
            if (instance == null) return;
            AudioClip clip = instance.GetClip(GameAudioCue.RoundLoop);
            if (clip == null || instance.loopSource == null) return;
            if (instance.loopSource.clip == clip && instance.loopSource.isPlaying) return;
            instance.loopSource.loop = loop;
            instance.loopSource.pitch = 1f;
            instance.loopSource.clip = clip;
            instance.loopSource.volume = 1f;
            instance.loopSource.Play();
        }

        /// <summary>
        /// Returns 0 when no profile is loaded or the clip is empty, so a caller waiting for this
        /// length does not wait at all.
        /// </summary>
        public static float GetCueDuration(GameAudioCue cue)
        {
            if (instance == null) Bootstrap();
            AudioClip clip = instance != null ? instance.GetClip(cue) : null;
            return clip != null ? clip.length : 0f;
        }

        public static void StopBackgroundMusic()
        {
            if (instance != null) instance.StopMusic();
        }

        /// <summary>
        /// Returns true only when the caller's own source had a clip. Otherwise it plays the cue
        /// here and returns false, even if that cue turns out to be silent.
        /// </summary>
        public static bool PlayOrFallback(AudioSource source, GameAudioCue cue)
        {
            if (source != null && source.clip != null)
            {
                source.Play();
                return true;
            }
            Play(cue);
            return false;
        }

        private AudioSource CreateSource(string sourceName)
        {
            // Parenting the source to this object keeps it alive across scene loads; a spatial
            // blend of 0 plays it in 2D, with no position effect.
            var child = new GameObject(sourceName);
            child.transform.SetParent(transform, false);
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            return source;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ConfigureForScene(scene);
        }

        /// <summary>
        /// Teardown comes first so handlers and sounds from the previous scene never carry over. If
        /// no profile is found, the profile stays null and GetClip returns null for every cue.
        /// </summary>
        private void ConfigureForScene(Scene scene)
        {
            UnhookControls();
            UnbindSocketEvents();
            StopRoundLoop();
            StopMusic();

            string profileName = ResolveProfileName(scene.name);
            // For example, a scene named "RouletteMain" resolves to "Roulette" and loads
            // GameAudio/Roulette.
            profile = string.IsNullOrEmpty(profileName) ? null : Resources.Load<RecoveredGameAudioProfile>("GameAudio/" + profileName);
            if (profile == null) return;

            if (profile.background != null)
            {
                musicSource.clip = profile.background;
                musicSource.Play();
            }

            if (profile.autoHookButtons)
                controlHooking = StartCoroutine(HookControlsAfterSceneSettles());

            // Only the immediate base class name is compared, so a class two levels below that
            // controller does not match.
            bool hasCasinoSceneController = false;
            MonoBehaviour[] behaviours = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null &&
                    behaviours[i].GetType().BaseType != null &&
                    behaviours[i].GetType().BaseType.Name == "RecoveredCasinoSceneController")
                {
                    hasCasinoSceneController = true;
                    break;
                }
            }

            // These two profiles never bind socket events, whatever useSocketRoundEvents says.
            bool playsOwnRoundCues = string.Equals(profileName, "Roulette", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(profileName, "TripleFun", StringComparison.OrdinalIgnoreCase);
            if (profile.useSocketRoundEvents && !hasCasinoSceneController && !playsOwnRoundCues)
                socketBinding = StartCoroutine(BindSocketWhenReady());
        }

        /// <summary>
        /// The first matching keyword wins, in this order. For example, "TripleTarget" gives
        /// "FunTarget" because "target" is tested before "triple", and any name containing
        /// "aviator" gets no profile. A null name becomes empty and also gets none.
        /// </summary>
        private static string ResolveProfileName(string sceneName)
        {
            string scene = (sceneName ?? string.Empty).ToLowerInvariant();
            if (scene.Contains("aviator")) return null;
            if (scene.Contains("bingo")) return "Bingo";
            if (scene.Contains("roulette")) return "Roulette";
            if (scene.Contains("target")) return "FunTarget";
            if (scene.Contains("triple")) return "TripleFun";
            if (scene.Contains("andar") || scene.Contains("bahar")) return "AndarBahar";
            if (scene.Contains("seven") || scene.Contains("7up") || scene.Contains("up-down")) return "SevenUpDown";
            if (scene.Contains("joker")) return "JokerBonus";
            if (scene.Contains("sorat")) return "Sorat";
            return null;
        }

        /// <summary>
        /// Waiting two frames lets controls created during the scene's first frames be found.
        /// Inactive controls are included, but controls outside the active scene, such as
        /// persistent objects, are skipped. Controls created later are never hooked.
        /// </summary>
        private IEnumerator HookControlsAfterSceneSettles()
        {
            yield return null;
            yield return null;
            Button[] buttons = FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || button.gameObject.scene != SceneManager.GetActiveScene()) continue;
                button.onClick.AddListener(PlayButtonCue);
                hookedButtons.Add(button);
            }
            Toggle[] toggles = FindObjectsByType<Toggle>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < toggles.Length; i++)
            {
                Toggle toggle = toggles[i];
                if (toggle == null || toggle.gameObject.scene != SceneManager.GetActiveScene()) continue;
                toggle.onValueChanged.AddListener(PlayToggleCue);
                hookedToggles.Add(toggle);
            }
        }

        /// <summary>
        /// Destroyed controls are skipped when removing listeners, and both lists are cleared so
        /// the next scene starts empty.
        /// </summary>
        private void UnhookControls()
        {
            // A hook still waiting from an earlier configuration would add the listeners twice.
            if (controlHooking != null) StopCoroutine(controlHooking);
            for (int i = 0; i < hookedButtons.Count; i++)
            {
                if (hookedButtons[i] != null) hookedButtons[i].onClick.RemoveListener(PlayButtonCue);
            }
            hookedButtons.Clear();
            for (int i = 0; i < hookedToggles.Count; i++)
            {
                if (hookedToggles[i] != null) hookedToggles[i].onValueChanged.RemoveListener(PlayToggleCue);
            }
            hookedToggles.Clear();
        }

        private void PlayButtonCue() { PlayCue(GameAudioCue.Button, 0.8f); }
        private void PlayToggleCue(bool _) { PlayCue(GameAudioCue.Button, 0.8f); }

        /// <summary>
        /// Polls every 0.25 s of real time, so a paused time scale does not stall it. After 8 s it
        /// gives up without binding anything.
        /// </summary>
        private IEnumerator BindSocketWhenReady()
        {
            float timeout = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < timeout)
            {
                socket = SocketIOComponent.instance;
                if (socket != null && socket.IsInitialized)
                {
                    socket.On("OnTimerStart", OnTimerStart);
                    socket.On("OnTimeUp", OnTimeUp);
                    socket.On("OnRoundEnd", OnRoundEnd);
                    socket.On("OnWinAmount", OnWinAmount);
                    socketEventsBound = true;
                    // Clearing the handle stops UnbindSocketEvents from trying to stop a coroutine
                    // that has already finished.
                    socketBinding = null;
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            socketBinding = null;
        }

        private void UnbindSocketEvents()
        {
            if (socketBinding != null)
            {
                StopCoroutine(socketBinding);
                socketBinding = null;
            }
            // Handlers are removed only if they were actually bound; the socket reference is
            // dropped in either case.
            if (socket != null && socketEventsBound)
            {
                socket.Off("OnTimerStart", OnTimerStart);
                socket.Off("OnTimeUp", OnTimeUp);
                socket.Off("OnRoundEnd", OnRoundEnd);
                socket.Off("OnWinAmount", OnWinAmount);
            }
            socketEventsBound = false;
            socket = null;
        }

        private void OnTimerStart(SocketIOEvent _) { PlayCue(GameAudioCue.Countdown, 0.7f); }
        /// <summary>
        /// Round start plays as a one-shot while the loop starts on its own source, so both sound
        /// together.
        /// </summary>
        private void OnTimeUp(SocketIOEvent _) { PlayCue(GameAudioCue.RoundStart, 1f); PlayCue(GameAudioCue.RoundLoop, 0.75f); }
        /// <summary>
        /// The loop is stopped before the end clip plays, so the two do not overlap.
        /// </summary>
        private void OnRoundEnd(SocketIOEvent _) { StopRoundLoop(); PlayCue(GameAudioCue.RoundEnd, 1f); }
        private void OnWinAmount(SocketIOEvent _) { PlayCue(GameAudioCue.Win, 1f); }

        /// <summary>
        /// RoundLoop goes to the dedicated loop source and is not restarted if the same clip is
        /// already playing. Every other cue overlaps on the one-shot source. Volume is clamped to
        /// 0–1, so 1.5 plays at 1.
        /// </summary>
        private void PlayCue(GameAudioCue cue, float volume = 1f)
        {
            AudioClip clip = GetClip(cue);
            if (clip == null) return;
            if (cue == GameAudioCue.RoundLoop)
            {
                if (loopSource.clip == clip && loopSource.isPlaying) return;
                loopSource.loop = true;
                loopSource.pitch = 1f;
                loopSource.clip = clip;
                loopSource.volume = Mathf.Clamp01(volume);
                loopSource.Play();
            }
            else
            {
                oneShotSource.PlayOneShot(clip, Mathf.Clamp01(volume));
            }
        }

        private AudioClip GetClip(GameAudioCue cue)
        {
            if (profile == null) return null;
            switch (cue)
            {
                case GameAudioCue.Button: return profile.button;
                case GameAudioCue.Bet: return profile.bet;
                case GameAudioCue.Chip: return profile.chip;
                case GameAudioCue.Countdown: return profile.countdown;
                case GameAudioCue.RoundStart: return profile.roundStart;
                case GameAudioCue.RoundLoop: return profile.roundLoop;
                case GameAudioCue.RoundEnd: return profile.roundEnd;
                case GameAudioCue.Win: return profile.win;
                case GameAudioCue.Lose: return profile.lose;
                case GameAudioCue.Take: return profile.take;
                case GameAudioCue.Card: return profile.card;
                case GameAudioCue.Loading: return profile.loading;
                // Any integer cast to the enum that is not a base cue value returns null, and that
                // cue stays silent.
                default: return null;
            }
        }

        private void StopMusic()
        {
            if (musicSource == null) return;
            musicSource.Stop();
            // Clearing the clip leaves nothing to resume until ConfigureForScene assigns a new
            // background clip.
            musicSource.clip = null;
        }
    }
}
