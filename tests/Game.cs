/*
 * The shared fixture: the plug-ins loaded once through the chainloader into the example's lobby,
 * with a kept volumes file written first, the crewmate joined and the ship landed, as the
 * example does. Harmony patches and the plug-ins' state last for the process, so every test
 * class shares it and the tests run one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Example;
using NAudio.Wave;
using TalmeTia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game>
    {
    }

    public sealed class Game
    {
        public const int Rate = 48000;
        public const ulong CrewmateSteam = 76561198000000002;
        public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

        public readonly Lobby Lobby;
        public readonly string Folder;
        /// <summary>The crewmate's volume right after they joined.</summary>
        public readonly float JoinedAt;
        readonly StringWriter _log = new();

        public Game()
        {
            Folder = Path.Combine(Path.GetTempPath(), "talmetia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "data", "TalmeTia"));
            File.WriteAllLines(VolumesFile(Folder), [$"{CrewmateSteam}=0.8", "no volume here", "=0.3", "42=loud", "43=0.25"]);
            Console.SetOut(TextWriter.Synchronized(_log));
            Lobby = new Lobby(Folder);
            Lobby.Join(Lobby.Crewmate);
            JoinedAt = Lobby.Sound.playerVoiceVolumes[1];
            Lobby.Round.inShipPhase = false;
            Lobby.Step();
        }

        /// <summary>The plug-in's AutoClips, once it has started listening.</summary>
        public static object? AutoClipsInstance => typeof(AutoClips).GetField("_instance", Private)!.GetValue(null);

        public static string VolumesFile(string folder) => Path.Combine(folder, "data", "TalmeTia", "volumes.txt");

        public string Log => _log.ToString();

        public int Count(string text) => Log.Split(text).Length - 1;

        /// <summary>Frames of silence from your microphone.</summary>
        public void Quiet(float seconds)
        {
            for (var end = Time.time + seconds; Time.time < end;) Lobby.Step(new float[Rate / 50], Format);
        }

        /// <summary>Says the audio a frame at a time, is quiet long enough for the take to end, then lets the clips it made in.</summary>
        public void Say(float[] audio)
        {
            for (var at = 0; at < audio.Length; at += Rate / 50)
                Lobby.Step(new ArraySegment<float>(audio, at, Math.Min(Rate / 50, audio.Length - at)), Format);
            Quiet(0.5f);
            // The clips are made beside the game, which runs far faster than real time here.
            var clips = AutoClipsInstance;
            while (clips != null && (int)typeof(AutoClips).GetField("_pending", Private)!.GetValue(clips)! > 0) Thread.Sleep(1);
            Quiet(Lobby.Frame);
        }

        /// <summary>Words of a voice-like tone, each given as its start and length in seconds, within a take of that many seconds.</summary>
        public static float[] Words(float seconds, params (float start, float length)[] words)
        {
            var audio = new float[(int)(seconds * Rate)];
            foreach (var (start, length) in words)
                for (var i = (int)(start * Rate); i < Math.Min(audio.Length, (int)((start + length) * Rate)); i++)
                    audio[i] = 0.2f * MathF.Sin(2 * MathF.PI * 180 * i / Rate) + 0.1f * MathF.Sin(2 * MathF.PI * 540 * i / Rate);
            return audio;
        }
    }
}
