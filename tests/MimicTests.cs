/*
 * The second issue's jobs, through the plug-ins as the chainloader loaded them with LethalMimics'
 * stand-in: auto clips, lines on contact, the mimic's voice pick and match; then the rules they rest
 * on: Pieces, the cut in Finish, Level, Resample, the token bucket and ContactLines' rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalMimics;
using TalmeTia;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class MimicTests(Game game)
    {
        const string Contact = "Mimic voices: a Masked came within 15 m of a player, so it tries a line now";
        const BindingFlags Private = Game.Private;
        readonly Example.Lobby _lobby = game.Lobby;
        static MimicManager Manager => MimicManager.Instance!;
        /// <summary>A take of two words, which makes a sentence and a word.</summary>
        static readonly float[] Take = Game.Words(1.6f, (0.1f, 0.5f), (0.9f, 0.6f));

        static Dictionary<uint, MimicClip> Yours => Manager.clips.TryGetValue(0, out var own) ? own : new();
        static uint Newest() => Yours.Keys.DefaultIfEmpty(0u).Max();
        static int MadeAfter(uint id) => Yours.Keys.Count(each => each > id);

        [Fact]
        public void AutoClipsMakeASentenceAndAWordAsHostATransferAsClientAndNothingWhenOff()
        {
            game.Quiet(16f);
            var first = Newest();
            game.Say(Take);
            Assert.Equal(2, MadeAfter(first));
            var made = Yours.Values.OrderBy(clip => clip.id).TakeLast(2).ToList();
            Assert.All(made, clip => Assert.Equal(16000, clip.rate));
            Assert.Contains(made, clip => clip.Seconds > 1.4f);
            Assert.Contains(made, clip => clip.Seconds is > 0.5f and < 0.8f);

            // The manager gone for a moment and back: the same voice chat is heard once, not twice.
            Manager.registered = false;
            _lobby.Step();
            Manager.registered = true;
            game.Quiet(16f);
            first = Newest();
            game.Say(Take);
            Assert.Equal(2, MadeAfter(first));
            Assert.All(Yours.Values.Where(clip => clip.id > first), clip => Assert.True(clip.Seconds < 1.8f));

            NetworkManager.Singleton!.IsServer = false;
            try
            {
                game.Quiet(16f);
                var sent = Manager.sent.Count;
                game.Say(Take);
                Assert.Equal(sent + 2, Manager.sent.Count);
                Assert.Equal(0ul, Manager.sent[^1].owner);
            }
            finally
            {
                NetworkManager.Singleton.IsServer = true;
            }

            Settings.AutoClips.Value = false;
            try
            {
                game.Quiet(16f);
                first = Newest();
                game.Say(Take);
                Assert.Equal(0, MadeAfter(first));
            }
            finally
            {
                Settings.AutoClips.Value = true;
            }
        }

        [Fact]
        public void AutoClipsKeepThirtyAndANewMoonKeepsTheNewestSix()
        {
            var first = Newest();
            var made = new HashSet<uint>();
            for (var i = 0; i < 60 && made.Count < 31; i++)
            {
                game.Say(Take);
                game.Quiet(8f);
                made.UnionWith(Yours.Keys.Where(id => id > first));
            }
            Assert.True(made.Count >= 31);
            Assert.Equal(30, Yours.Count);
            var newest = Yours.Keys.Order().TakeLast(6).ToList();
            _lobby.Round.inShipPhase = true;
            _lobby.Step();
            _lobby.Round.inShipPhase = false;
            _lobby.Step();
            Assert.Equal(newest, Yours.Keys.Order());
            Assert.Contains("Auto clips: a new moon, so 24 older lines went and 6 stay", game.Log);
        }

        [Fact]
        public void TokensAllowTwoThenOneEveryEightSecondsAndComeBackFromATooQuietPiece()
        {
            game.Quiet(16f);
            var first = Newest();
            game.Say(Take);
            Assert.Equal(2, MadeAfter(first));
            game.Say(Take);
            Assert.Equal(2, MadeAfter(first));
            // With one token the sentence is made, and not the word.
            game.Quiet(8f);
            game.Say(Take);
            Assert.Equal(3, MadeAfter(first));

            // Bursts of 40 ms every 200 ms make one run, but too little of it is speech.
            game.Quiet(16f);
            first = Newest();
            game.Say(Game.Words(1.6f, Enumerable.Range(0, 8).Select(i => (0.2f * i, 0.04f)).ToArray()));
            Assert.Equal(0, MadeAfter(first));
            game.Say(Take);
            Assert.Equal(2, MadeAfter(first));
        }

        [Fact]
        public void PiecesAreTheSentenceOrPhraseFromTheStartAndOneWordLongRun()
        {
            const int rate = Game.Rate;
            List<string> Kinds(float[] mono) => AutoClips.Pieces(mono, rate).Select(piece => piece.kind).ToList();
            var pieces = AutoClips.Pieces(Game.Words(2f, (0.2f, 0.5f), (1f, 0.5f)), rate);
            Assert.Equal((rate / 5 - rate / 12, rate * 3 / 2 - rate / 5 + 2 * (rate / 12), "sentence"), pieces[0]);
            Assert.Equal("word", pieces[1].kind);
            Assert.Equal(rate / 2 + 2 * (rate / 12), pieces[1].length);

            // Past 4.5 s it's a phrase; one run is a sentence alone; runs too long for a word give none.
            Assert.Equal(["phrase", "word"], Kinds(Game.Words(7f, (0f, 0.5f), (1f, 0.5f), (2f, 0.5f), (3f, 0.5f), (4f, 0.5f), (5f, 0.5f))));
            Assert.Equal(["sentence"], Kinds(Game.Words(2f, (0.2f, 1f))));
            Assert.Equal(["sentence"], Kinds(Game.Words(4f, (0.2f, 1.6f), (2.2f, 1.6f))));
            Assert.Empty(Kinds(new float[rate]));
        }

        [Fact]
        public void ATakeCutAtEightSecondsCarriesTheRunStillGoingIntoTheNext()
        {
            game.Quiet(1f);
            var buffer = (List<float>)typeof(AutoClips).GetField("_buffer", Private)!.GetValue(Game.AutoClipsInstance)!;
            // Words of 0.6 s every 0.85 s: the tenth is still going at 8 s.
            var speech = Game.Words(9f, Enumerable.Range(0, 11).Select(i => (0.85f * i, 0.6f)).ToArray());
            var carried = -1;
            for (int at = 0, before = 0; at < speech.Length && carried < 0; at += Game.Rate / 50, before = buffer.Count)
            {
                _lobby.Step(new ArraySegment<float>(speech, at, Game.Rate / 50), Game.Format);
                if (buffer.Count < before) carried = buffer.Count;
            }
            game.Quiet(0.5f);
            // From a twelfth of a second before the tenth word, at 7.65 s, to the cut at 8.02 s.
            Assert.InRange(carried, 0.4f * Game.Rate, 0.5f * Game.Rate);
        }

        [Fact]
        public void LevelIsTheMeanPowerOfTheFramesWithinEighteenDecibelsOfTheStrongest()
        {
            var level = typeof(AutoClips).GetMethod("Level", Private)!;
            (float, float) Measure(params float[][] parts)
            {
                object[] arguments = [parts.SelectMany(part => part).ToArray(), 16000, 0f];
                return ((float)level.Invoke(null, arguments)!, (float)arguments[2]);
            }
            float[] Frames(float value, int count) => Enumerable.Repeat(value, 160 * count).ToArray();
            Assert.Equal((-20f, 1f), Measure(Frames(0.1f, 4)), Near);
            // A frame 20 dB down counts for nothing; one 6 dB down counts in the mean.
            Assert.Equal((-20f, 0.5f), Measure(Frames(0.1f, 2), Frames(0.01f, 2)), Near);
            Assert.Equal((-22.04f, 1f), Measure(Frames(0.1f, 2), Frames(0.05f, 2)), Near);
            Assert.Equal((-99f, 0f), Measure(new float[100]));
        }

        static readonly IEqualityComparer<(float, float)> Near =
            EqualityComparer<(float, float)>.Create((a, b) => Math.Abs(a.Item1 - b.Item1) < 0.01f && Math.Abs(a.Item2 - b.Item2) < 0.001f);

        [Fact]
        public void ResampleFiltersBeforeDecimatingWholeRatiosAndHandsOtherRatiosToLethalMimics()
        {
            var resample = typeof(AutoClips).GetMethod("Resample", Private)!;
            float[] Resample(float[] samples, int from) => (float[])resample.Invoke(null, [samples, from, 16000])!;
            float[] Tone(float hertz, int rate) => Enumerable.Range(0, rate).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * hertz * i / rate)).ToArray();
            float Rms(float[] samples) => MathF.Sqrt(samples[100..^100].Average(sample => sample * sample));

            var same = Tone(1000, 16000);
            Assert.Same(same, Resample(same, 16000));
            var kept = Resample(Tone(1000, 48000), 48000);
            Assert.Equal(16000, kept.Length);
            Assert.Equal(0.5f / MathF.Sqrt(2), Rms(kept), 0.01f);
            // Above the clips' 8 kHz it is filtered out, not folded down to 4 kHz.
            Assert.True(Rms(Resample(Tone(12000, 48000), 48000)) < 0.03f);
            Assert.Equal(16000, Resample(Tone(1000, 44100), 44100).Length);
        }

        [Fact]
        public void AMimicComingWithinFifteenMetresTriesALineNowThenNotAgainForTwentySeconds()
        {
            var masked = _lobby.Spawn("Masked", new Vector3(30, 0, 0), outside: true);
            try
            {
                game.Quiet(0.5f);
                var asked = game.Count(Contact);
                var tried = game.Count("[Info: LethalMimics] A Masked ");
                masked.transform.position = new Vector3(10, 0, 0);
                game.Quiet(0.5f);
                Assert.Equal(asked + 1, game.Count(Contact));
                Assert.Equal(tried + 1, game.Count("[Info: LethalMimics] A Masked "));

                masked.transform.position = new Vector3(30, 0, 0);
                game.Quiet(0.5f);
                masked.transform.position = new Vector3(10, 0, 0);
                game.Quiet(0.5f);
                Assert.Equal(asked + 1, game.Count(Contact));
                masked.transform.position = new Vector3(30, 0, 0);
                game.Quiet(20f);
                masked.transform.position = new Vector3(10, 0, 0);
                game.Quiet(0.5f);
                Assert.Equal(asked + 2, game.Count(Contact));
            }
            finally
            {
                masked.isEnemyDead = true;
            }
        }

        [Fact]
        public void NoLineOnAClientInOrbitForANonMimicOrAcrossTheEntrance()
        {
            var asked = game.Count("came within 15 m");
            var enemies = new[]
            {
                _lobby.Spawn("Masked", new Vector3(10, 0, 0), outside: false),
                _lobby.Spawn("Bracken", new Vector3(10, 0, 0), outside: true),
                _lobby.Spawn("Masked", new Vector3(30, 0, 0), outside: true),
            };
            var masked = enemies[2];
            try
            {
                game.Quiet(0.5f);
                NetworkManager.Singleton!.IsServer = false;
                masked.transform.position = new Vector3(10, 0, 0);
                game.Quiet(0.5f);
                masked.transform.position = new Vector3(30, 0, 0);
                NetworkManager.Singleton.IsServer = true;
                game.Quiet(0.5f);
                _lobby.Round.inShipPhase = true;
                masked.transform.position = new Vector3(10, 0, 0);
                game.Quiet(0.5f);
                Assert.Equal(asked, game.Count("came within 15 m"));
            }
            finally
            {
                NetworkManager.Singleton!.IsServer = true;
                _lobby.Round.inShipPhase = false;
                foreach (var enemy in enemies) enemy.isEnemyDead = true;
            }
        }

        [Fact]
        public void AVoiceWeighsNothingWhileAnotherPlayerTheMimicHearsStandsBesideItsOwner()
        {
            var masked = new GameObject("Masked").AddComponent<EnemyAI>();
            var alive = new List<PlayerControllerB> { _lobby.You, _lobby.Crewmate };
            var crewmate = _lobby.Crewmate.transform;
            var was = crewmate.position;
            Chainloader.PluginInfos["brant.LethalMimics"].Instance.Config.TryGetEntry("Mimics (host only)", "HearingRange", out BepInEx.Configuration.ConfigEntry<float> range);
            float Weight() => Manager.OwnerWeight(masked, _lobby.You.actualClientId, alive);
            try
            {
                masked.transform.position = new Vector3(20, 0, 0);
                crewmate.position = new Vector3(0, 0, 5);
                Assert.Equal(0f, Weight());
                crewmate.position = new Vector3(0, 0, 9);
                Assert.Equal(1f, Weight());
                // Beside you but out of the mimic's hearing, until its range grows.
                crewmate.position = new Vector3(0, 0, 5);
                masked.transform.position = new Vector3(50, 0, 0);
                Assert.Equal(1f, Weight());
                range.Value = 60f;
                Assert.Equal(0f, Weight());
            }
            finally
            {
                crewmate.position = was;
                range.Value = 35f;
            }
        }

        [Fact]
        public void AMimicsLineMatchesItsOwnersSliderGainSpreadAndReverb()
        {
            var owner = _lobby.Crewmate;
            var voice = owner.currentVoiceChatAudioSource!;
            _lobby.Menu.playerListSlots[1].volumeSlider.value = 0.8f;
            voice.spread = 90f;
            voice.GetComponent<OccludeAudio>()!.useReverb = true;
            try
            {
                var emitter = new GameObject("Masked").AddComponent<MimicEmitter>();
                emitter.Play(new MimicClip(owner.actualClientId, 1, 16000, new byte[320]), 1f, owner);
                Assert.Equal(0.8f, emitter.source.volume);
                Assert.Equal(VoiceVolumes.GainFor(0.8f), emitter.source.GetComponent<VoiceGain>()!.Gain);
                Assert.Equal(90f, emitter.source.spread);
                Assert.True(emitter.GetComponent<OccludeAudio>()!.useReverb);
            }
            finally
            {
                voice.spread = 0f;
                voice.GetComponent<OccludeAudio>()!.useReverb = false;
            }
        }
    }
}
