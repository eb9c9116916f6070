/*
 * The first issue's jobs, through the plug-in as the chainloader loaded it: loading, the loudest
 * voice, remembered volumes, the mic boost and the mic filters; then the rules they rest on.
 */
using System;
using System.IO;
using System.Linq;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using NAudio.Wave;
using TalmeTia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another against the same Game, so each test that
    /// changes a setting puts it back in a finally block for the tests that follow.
    /// </summary>
    [Collection("Game")]
    public class VoiceTests(Game game)
    {
        readonly Example.Lobby _lobby = game.Lobby;

        [Fact]
        public void LoadsWithItsConfigAndLogsTheEchoFilterAMinuteLater()
        {
            // The loaded line names a version, so this check must change with each release.
            Assert.Contains("TalmeTia 1.1.3 loaded", game.Log);
            var config = File.ReadAllLines(Path.Combine(game.Folder, "config", "talmetia.cfg"));
            // The three section headers must appear in this order, and only lines starting with a
            // bracket are counted as headers.
            Assert.Equal(["[Voices]", "[Microphone]", "[Mimic voices]"], config.Where(line => line.StartsWith('[')));
            Assert.Equal(8, config.Count(line => line.Contains(" = ")));
            // This waits until 60.1 seconds of game time have passed, so it waits 15.1 seconds
            // when Time.time is 45; Math.Max keeps the wait at zero if more than that has already
            // gone by.
            game.Quiet(Math.Max(0f, 60.1f - Time.time));
            Assert.Contains("Microphone: the voice chat's echo filter is Running", game.Log);
        }

        [Fact]
        public void CrewmatesVoiceIsRaisedOnceByTheirSliderAndLimited()
        {
            _lobby.Menu.playerListSlots[1].volumeSlider.value = 1f;
            // Counting the log line before and after lets the check pass even when an earlier test
            // already logged the same line.
            var lines = game.Count("Voices: Crewmate: slider 1.00, boost 3.0x");
            game.Say(Game.Words(31f, (0f, 31f)));
            Assert.True(game.Count("Voices: Crewmate: slider 1.00, boost 3.0x") > lines);

            var frame = Game.Words(0.02f, (0f, 0.02f));
            // One 20 ms frame goes through a lobby step, and the crewmate's audio source keeps
            // what it put out.
            _lobby.Step(new ArraySegment<float>(frame.ToArray()), Game.Format);
            var heard = _lobby.Crewmate.currentVoiceChatAudioSource!.output;
            // Each sample is expected to be raised three times and then soft-limited, so the raise
            // happens once and not again per slider change.
            Assert.Equal(frame.Select(sample => Limit.Soft(sample * 3f)), heard);
            // The loudest sample comes out louder than it went in but still under 1.
            Assert.True(heard.Max() > frame.Max() && heard.Max() < 1f);
        }

        [Fact]
        public void KeepsEachCrewmatesVolumeAndWritesChangesTwoSecondsAfterTheLast()
        {
            // The kept file, written before loading, stands for the last start's: its bad lines are skipped.
            Assert.Contains("Voices: 2 crewmates' volumes kept", game.Log);
            // The 0.8 read from the kept file is the volume the crewmate joins at.
            Assert.Equal(0.8f, game.JoinedAt);
            Assert.Contains("Voices: Crewmate starts at the volume you set, 0.8 on the slider", game.Log);

            // With MoreCompany, a newcomer at the slider's top comes down to as loud as the game's loudest.
            _lobby.Sound.playerVoiceVolumes[2] = 1f;
            _lobby.Menu.AddUserToPlayerList(1000, "Newcomer", 2);
            // The newcomer's slider at 1 is pulled down to SameAsTop, and both the game's volume
            // table and the slider show it.
            Assert.Equal(VoiceVolumes.SameAsTop(), _lobby.Sound.playerVoiceVolumes[2]);
            Assert.Equal(VoiceVolumes.SameAsTop(), _lobby.Menu.playerListSlots[2].volumeSlider.value);

            var file = Game.VolumesFile(game.Folder);
            _lobby.Menu.playerListSlots[1].volumeSlider.value = 0.3f;
            // The first change is at 0 s and the second at 1 s. At 2.5 s, 1.5 s after the last
            // change, nothing is written yet; at 3.1 s, 2.1 s after it, the file holds 0.35.
            game.Quiet(1f);
            _lobby.Menu.playerListSlots[1].volumeSlider.value = 0.35f;
            game.Quiet(1.5f);
            Assert.DoesNotContain($"{Game.CrewmateSteam}=0.35", File.ReadAllLines(file));
            game.Quiet(0.6f);
            Assert.Contains($"{Game.CrewmateSteam}=0.35", File.ReadAllLines(file));

            _lobby.Menu.playerListSlots[1].volumeSlider.value = 0.9f;
            _lobby.Step();
            // Quitting writes a pending change at once rather than waiting out the two seconds.
            Application.Quit();
            Assert.Contains($"{Game.CrewmateSteam}=0.9", File.ReadAllLines(file));
        }

        /// <summary>
        /// Keeps a copy of the last block of microphone samples handed to subscribers.
        /// </summary>
        sealed class Heard : IMicrophoneSubscriber
        {
            public float[] Last = [];
            public void ReceiveMicrophoneData(ArraySegment<float> data, WaveFormat format) => Last = data.ToArray();
            public void Reset() { }
        }

        [Fact]
        public void MicBoostScalesAndLimitsYourMicrophoneFollowingTheSetting()
        {
            var heard = new Heard();
            _lobby.Comms.SubscribeToRecordedAudio(heard);
            float[] Say(params float[] samples)
            {
                _lobby.Comms.CaptureMicrophone(new ArraySegment<float>(samples), Game.Format);
                return heard.Last;
            }
            try
            {
                // At 100 samples pass through unchanged, even 0.8.
                Assert.Equal([0.1f, -0.2f, 0.8f], Say(0.1f, -0.2f, 0.8f));
                Settings.MicBoost.Value = 200;
                Assert.Equal([0.2f, -0.4f, Limit.Soft(1.6f)], Say(0.1f, -0.2f, 0.8f));
                Settings.MicBoost.Value = 400;
                // At 400, 0.4 passes while -0.8 is bent, so the limit's knee lies between 0.4 and
                // 0.8 once the boost is above 100.
                Assert.Equal([0.4f, Limit.Soft(-0.8f), Limit.Soft(3.2f)], Say(0.1f, -0.2f, 0.8f));
            }
            finally
            {
                // 100 is put back so later tests hear the microphone unchanged.
                Settings.MicBoost.Value = 100;
            }
        }

        [Fact]
        public void MicFiltersAreWrittenWhenLoadedWhenTheVoiceChatStartsAndOnChange()
        {
            var voice = VoiceSettings.Instance;
            // Loaded: the stand-in's game has noise removal off, the config Medium.
            Assert.True(voice.BackgroundSoundRemovalEnabled);
            try
            {
                Settings.Removal.Value = Settings.NoiseRemoval.High;
                // High sets the removal amount to 1.
                Assert.Equal(1f, voice.BackgroundSoundRemovalAmount);
                Settings.Removal.Value = Settings.NoiseRemoval.Off;
                Assert.False(voice.BackgroundSoundRemovalEnabled);
                // Turning removal Off also rewrites the amount, from High's 1 to 0.65.
                Assert.Equal(0.65f, voice.BackgroundSoundRemovalAmount);

                Settings.Suppression.Value = Settings.Level.Off;
                Assert.Equal(NoiseSuppressionLevels.Disabled, voice.DenoiseAmount);
                Settings.VoiceDetection.Value = Settings.Detection.VeryHigh;
                Assert.Equal(VadSensitivityLevels.VeryHighSensitivity, voice.VadSensitivity);

                // The voice chat starting again with its own values gets ours back.
                typeof(VoiceSettings).GetField("_denoiseAmount", Game.Private)!.SetValue(voice, 3);
                // The private field is set by reflection, skipping the property. After one step
                // the new voice chat has started, and the plug-in has written Disabled back.
                new GameObject("Voice chat").AddComponent<Dissonance.DissonanceComms>();
                _lobby.Step();
                Assert.Equal(NoiseSuppressionLevels.Disabled, voice.DenoiseAmount);

                // Game gives back the game's own.
                Settings.Suppression.Value = Settings.Level.Game;
                Settings.VoiceDetection.Value = Settings.Detection.Game;
                // Game restores the game's own levels, which are High suppression and medium
                // detection.
                Assert.Equal(NoiseSuppressionLevels.High, voice.DenoiseAmount);
                Assert.Equal(VadSensitivityLevels.MediumSensitivity, voice.VadSensitivity);
            }
            finally
            {
                // These values are the ones the other tests expect to find.
                Settings.Removal.Value = Settings.NoiseRemoval.Medium;
                Settings.Suppression.Value = Settings.Level.Game;
                Settings.VoiceDetection.Value = Settings.Detection.Game;
            }
        }

        [Fact]
        public void SoftLimitPassesQuietSamplesAndBendsLoudOnesSmoothlyShortOfOne()
        {
            Assert.Equal(0.3f, Limit.Soft(0.3f));
            Assert.Equal(-Limit.Knee, Limit.Soft(-Limit.Knee));
            // Just above the knee the result is still the knee to three places, so the bend starts
            // without a jump.
            Assert.Equal(Limit.Knee, Limit.Soft(Limit.Knee + 1e-4f), 3);
            float last = 0;
            foreach (var sample in new[] { 0.6f, 1f, 2f, 10f, 1e9f })
            {
                var bent = Limit.Soft(sample);
                // Louder input never gives quieter output, and every result stays below both its
                // input and 1, even at 1e9.
                Assert.True(bent >= last && bent < sample && bent < 1f, $"{sample} gave {bent}");
                // Negative samples bend like positive ones with the sign flipped.
                Assert.Equal(-bent, Limit.Soft(-sample));
                last = bent;
            }
        }

        [Fact]
        public void VoiceGainHandsBackItsLevelsOnceAndStartsAgain()
        {
            var source = new GameObject("Voice").AddComponent<AudioSource>();
            var gain = source.gameObject.AddComponent<VoiceGain>();
            gain.Gain = 2f;
            // Three mono samples at 150 Hz last exactly the 0.02 s step.
            source.Play([0.1f, -0.2f, 0.6f], 1, 150);
            Engine.Step(0.02f);
            var levels = gain.TakeLevels();
            Assert.Equal(3, levels.Samples);
            // In sums the squares of the input samples: 0.01 + 0.04 + 0.36 = 0.41.
            Assert.Equal(0.41, levels.In, 5);
            // Doubled, 0.2 and -0.4 stay under the knee, while 1.2 is limited, which makes it the
            // one Limited sample.
            Assert.Equal(0.04 + 0.16 + Math.Pow(Limit.Soft(1.2f), 2), levels.Out, 5);
            Assert.Equal(0.6f, levels.InPeak);
            Assert.Equal(Limit.Soft(1.2f), levels.OutPeak);
            Assert.Equal(1, levels.Limited);
            // Taking the levels clears them, so a second take right after finds no samples.
            Assert.Equal(0, gain.TakeLevels().Samples);
        }

        [Fact]
        public void GainRisesFromTheSlidersMiddleToLoudestVoiceAndSameAsTopMatchesTheGamesLoudest()
        {
            Assert.Equal(1f, VoiceVolumes.GainFor(0.3f));
            Assert.Equal(2f, VoiceVolumes.GainFor(0.75f), 5);
            Assert.Equal(3f, VoiceVolumes.GainFor(1.5f), 5);
            var top = VoiceVolumes.SameAsTop();
            // SameAsTop is the slider value whose raised level comes out at 1, matching the game's
            // loudest.
            Assert.Equal(1f, top * VoiceVolumes.GainFor(top), 4);
            try
            {
                Settings.LoudestVoice.Value = 100;
                Assert.Equal(1f, VoiceVolumes.GainFor(1f));
                // With LoudestVoice at 100 nothing is raised, so the slider's top itself is
                // SameAsTop.
                Assert.Equal(1f, VoiceVolumes.SameAsTop());
            }
            finally
            {
                // 300 is put back for the tests that expect a threefold raise.
                Settings.LoudestVoice.Value = 300;
            }
        }
    }
}
