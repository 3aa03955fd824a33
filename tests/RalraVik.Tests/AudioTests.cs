/*
 * Checks that each game scene plays its own audio profile, loaded from Resources under
 * "GameAudio/", through shared audio sources found by object name. Background music starts when a
 * game scene loads and stops when the lobby loads. Each cue sent to RecoveredGameAudio.Play
 * reaches the one-shot source as its profile clip, and the round loop starts and stops. A scene
 * with no profile plays nothing.
 */
using System.Linq;
using RalraVik.Audio;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    public class AudioTests
    {
        private static AudioSource Source(string name) { return Driver.Find(name).GetComponent<AudioSource>(); }

        /// <summary>
        /// Resources.Load returns null when no asset of that type is at the path.
        /// </summary>
        private static RecoveredGameAudioProfile Profile(string name) { return Resources.Load<RecoveredGameAudioProfile>("GameAudio/" + name); }

        [Fact]
        public void GameSceneStartsItsMusicAndTheLobbyStopsIt()
        {
            Driver driver = Play.Start("seven-up-down-sc");
            AudioSource music = Source("Recovered Background Music");
            Assert.Same(Profile("SevenUpDown").background, music.clip);
            Assert.True(music.isPlaying);

            SceneManager.LoadScene("02_MainLobby");
            driver.Wait(0.1f);
            // Loading the lobby stops the music and also clears its clip.
            Assert.False(music.isPlaying);
            Assert.Null(music.clip);
        }

        [Fact]
        public void ButtonPressPlaysTheButtonClip()
        {
            Driver driver = Play.Start("seven-up-down-sc");
            driver.Wait(0.2f);
            driver.Tap("close-btn");
            Assert.Same(Profile("SevenUpDown").button, Source("Recovered One Shots").Played.LastOrDefault());
        }

        [Theory]
        [InlineData("seven-up-down-sc", "SevenUpDown")]
        [InlineData("andar-bahar-sc", "AndarBahar")]
        [InlineData("triple-fun-sc", "TripleFun")]
        [InlineData("fun-roulette-sc", "Roulette")]
        [InlineData("fun-target-sc", "FunTarget")]
        [InlineData("bingo-sc", "Bingo")]
        public void GameCuesPlayTheirProfilesClips(string scene, string profileName)
        {
            Play.Start(scene);
            RecoveredGameAudioProfile profile = Profile(profileName);
            AudioSource oneShots = Source("Recovered One Shots");
            // Several cues share a clip, e.g. ChipPlace and LocalBetPlaced both play the bet clip,
            // and Start and SpinStart both play roundStart.
            var cues = new (GameAudioCue cue, AudioClip clip)[]
            {
                (GameAudioCue.ChipSelected, profile.chip), (GameAudioCue.ChipPlace, profile.bet), (GameAudioCue.LocalBetPlaced, profile.bet),
                (GameAudioCue.Start, profile.roundStart), (GameAudioCue.SpinStart, profile.roundStart), (GameAudioCue.ReelStop, profile.roundEnd),
                (GameAudioCue.Payout, profile.win), (GameAudioCue.AndarBaharResultWin, profile.win), (GameAudioCue.LossReaction, profile.lose),
                (GameAudioCue.Withdraw, profile.take), (GameAudioCue.AndarBaharCardDeal, profile.card), (GameAudioCue.TimerTick, profile.countdown),
                (GameAudioCue.UIClick, profile.button),
            };
            foreach (var (cue, clip) in cues)
            {
                RecoveredGameAudio.Play(cue);
                // NotNull makes sure the profile supplies every clip, so Same cannot pass by
                // comparing null with null.
                Assert.NotNull(clip);
                Assert.Same(clip, oneShots.Played.Last());
            }

            RecoveredGameAudio.PlayRoundLoop(true);
            AudioSource loop = Source("Recovered Round Loop");
            Assert.Same(profile.roundLoop, loop.clip);
            Assert.True(loop.isPlaying);
            // The WheelSpinLoop cue reports the length of the round loop clip as its duration.
            Assert.Equal(profile.roundLoop.length, RecoveredGameAudio.GetCueDuration(GameAudioCue.WheelSpinLoop));
            RecoveredGameAudio.StopRoundLoop();
            Assert.False(loop.isPlaying);
        }

        [Fact]
        public void SceneWithNoProfileStaysSilent()
        {
            // This scene has no profile, so cues and the loop play nothing and no music starts.
            Play.Start("no-hold-sc");
            RecoveredGameAudio.Play(GameAudioCue.Win);
            RecoveredGameAudio.PlayRoundLoop(true);
            Assert.Empty(Source("Recovered One Shots").Played);
            Assert.False(Source("Recovered Round Loop").isPlaying);
            Assert.False(Source("Recovered Background Music").isPlaying);
        }
    }
}
