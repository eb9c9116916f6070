/*
 * Stand-in for the LethalMimics mod 1.0.1, with the members the plug-in reaches by reflection or
 * patches, doing their work for real. The mod keeps its players' voice clips in a manager that
 * lives while a lobby does; on the host, each frame, every spawned mimic whose time in
 * nextMimicTime has come picks a living player who has clips, by OwnerWeight, plays one of their
 * clips through its MimicEmitter and waits some seconds for its next line. Clips are µ-law (G.711)
 * bytes. With no network here, a client's transfers to the host are only kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMimics
{
    [BepInPlugin("brant.LethalMimics", "LethalMimics", "1.0.1")]
    public class LethalMimicsPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<float> HearingRange = null!;

        void Awake()
        {
            Log = Logger;
            HearingRange = Config.Bind("Mimics (host only)", "HearingRange", 35f,
                "How far away, in m, a mimic hears players, for whose voice it takes.");
        }

        // The manager is made once a lobby is there.
        void Update()
        {
            if (MimicManager.Instance == null && StartOfRound.Instance != null)
                new GameObject("MimicManager").AddComponent<MimicManager>();
        }
    }

    public static class AudioCodec
    {
        /// <summary>The channels of each frame averaged into one.</summary>
        public static float[] Downmix(float[] interleaved, int channels)
        {
            if (channels <= 1) return interleaved;
            var mono = new float[interleaved.Length / channels];
            for (var i = 0; i < mono.Length; i++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += interleaved[i * channels + c];
                mono[i] = sum / channels;
            }
            return mono;
        }

        /// <summary>Cuts the ends quieter than the threshold, keeping padSeconds of them on each side.</summary>
        public static float[] TrimSilence(float[] samples, int rate, float threshold, float padSeconds)
        {
            var first = Array.FindIndex(samples, sample => Math.Abs(sample) >= threshold);
            if (first < 0) return [];
            var last = Array.FindLastIndex(samples, sample => Math.Abs(sample) >= threshold);
            var pad = (int)(padSeconds * rate);
            var from = Math.Max(0, first - pad);
            var to = Math.Min(samples.Length, last + 1 + pad);
            return samples[from..to];
        }

        /// <summary>To another rate, by straight lines between the samples.</summary>
        public static float[] Resample(float[] samples, int from, int to)
        {
            if (from == to || samples.Length == 0) return samples;
            var result = new float[(int)((long)samples.Length * to / from)];
            for (var i = 0; i < result.Length; i++)
            {
                var at = (double)i * from / to;
                var left = (int)at;
                var right = Math.Min(left + 1, samples.Length - 1);
                var part = (float)(at - left);
                result[i] = samples[left] + (samples[right] - samples[left]) * part;
            }
            return result;
        }

        /// <summary>Fades the first and last length samples in and out, in place.</summary>
        public static void ApplyFades(float[] samples, int length)
        {
            length = Math.Min(length, samples.Length / 2);
            for (var i = 0; i < length; i++)
            {
                var gain = (float)i / length;
                samples[i] *= gain;
                samples[samples.Length - 1 - i] *= gain;
            }
        }

        /// <summary>G.711 µ-law: each sample as one byte.</summary>
        public static byte[] EncodeMuLaw(float[] samples)
        {
            var bytes = new byte[samples.Length];
            for (var i = 0; i < samples.Length; i++)
            {
                var pcm = (int)(Math.Clamp(samples[i], -1f, 1f) * 32767f);
                var sign = pcm < 0 ? 0x80 : 0;
                var size = Math.Min(Math.Abs(pcm), 32635) + 0x84;
                var exponent = 7;
                for (var mask = 0x4000; (size & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
                var mantissa = (size >> (exponent + 3)) & 0x0F;
                bytes[i] = (byte)~(sign | (exponent << 4) | mantissa);
            }
            return bytes;
        }

        public static float[] DecodeMuLaw(byte[] data)
        {
            var samples = new float[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                var code = ~data[i] & 0xFF;
                var size = ((((code & 0x0F) << 3) + 0x84) << ((code >> 4) & 0x07)) - 0x84;
                samples[i] = ((code & 0x80) != 0 ? -size : size) / 32768f;
            }
            return samples;
        }
    }

    public class MimicClip
    {
        public readonly ulong owner;
        public readonly uint id;
        public readonly int rate;
        public readonly byte[] data;

        public MimicClip(ulong owner, uint id, int rate, byte[] data)
        {
            this.owner = owner;
            this.id = id;
            this.rate = rate;
            this.data = data;
        }

        public float Seconds => (float)data.Length / rate;
    }

    public class MimicManager : MonoBehaviour
    {
        const float MinWait = 10f, MaxWait = 25f;   // s between a mimic's lines

        public static MimicManager? Instance { get; private set; }
        public static ulong LocalId => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>Set once the manager is set up in the lobby.</summary>
        public bool registered;
        public Dictionary<EnemyAI, float> nextMimicTime = new();
        /// <summary>The clips held, by owner and id.</summary>
        public readonly Dictionary<ulong, Dictionary<uint, MimicClip>> clips = new();
        /// <summary>The clips this client sent to the host.</summary>
        public readonly List<MimicClip> sent = new();

        void Awake() => Instance = this;

        void Start() => registered = true;

        public void HostAddClip(MimicClip clip)
        {
            if (!clips.TryGetValue(clip.owner, out var own)) clips[clip.owner] = own = new();
            own[clip.id] = clip;
        }

        public void RemoveOwnClip(uint id)
        {
            if (clips.TryGetValue(LocalId, out var own)) own.Remove(id);
        }

        public void SendTransfer(string channel, ulong owner, uint id, int rate, byte[] data, ulong[] targets) =>
            sent.Add(new MimicClip(owner, id, rate, data));

        public bool IsMimic(EnemyAI enemy) => enemy.enemyType?.enemyName == "Masked";

        /// <summary>How likely a mimic is to take this owner's voice: 1 for a living player, 0 otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float OwnerWeight(EnemyAI enemy, ulong owner, List<PlayerControllerB> alive) =>
            alive.Exists(player => player.actualClientId == owner) ? 1f : 0f;

        void Update()
        {
            var round = StartOfRound.Instance;
            if (!registered || !IsServer || round == null || RoundManager.Instance == null) return;
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                if (enemy == null || enemy.isEnemyDead || !IsMimic(enemy)) continue;
                var known = nextMimicTime.TryGetValue(enemy, out var due);
                if (known && Time.time < due) continue;
                nextMimicTime[enemy] = Time.time + UnityEngine.Random.Range(MinWait, MaxWait);
                // A mimic seen for the first time only starts its wait.
                if (!known) continue;
                Speak(enemy, round.allPlayerScripts.Where(player => player != null && player.isPlayerControlled && !player.isPlayerDead).ToList());
            }
        }

        void Speak(EnemyAI enemy, List<PlayerControllerB> alive)
        {
            var weighed = new List<(PlayerControllerB player, float weight)>();
            foreach (var player in alive)
            {
                if (!clips.TryGetValue(player.actualClientId, out var own) || own.Count == 0) continue;
                var weight = OwnerWeight(enemy, player.actualClientId, alive);
                if (weight > 0f) weighed.Add((player, weight));
            }
            var name = enemy.enemyType?.enemyName ?? "mimic";
            if (weighed.Count == 0)
            {
                LethalMimicsPlugin.Log.LogInfo($"A {name} has no voice to take");
                return;
            }
            var roll = UnityEngine.Random.Range(0f, weighed.Sum(each => each.weight));
            var (owner, _) = weighed.FirstOrDefault(each => (roll -= each.weight) <= 0f, weighed[^1]);
            var held = clips[owner.actualClientId].Values.ToArray();
            var clip = held[UnityEngine.Random.Range(0, held.Length)];
            if (!enemy.TryGetComponent(out MimicEmitter emitter)) emitter = enemy.gameObject.AddComponent<MimicEmitter>();
            LethalMimicsPlugin.Log.LogInfo($"A {name} says a {clip.Seconds:0.0} s line in {owner.playerUsername}'s voice");
            emitter.Play(clip, 1f, owner);
        }
    }

    public class MimicEmitter : MonoBehaviour
    {
        public AudioSource source = null!;
        /// <summary>Each line played: whose voice, at what volume.</summary>
        public readonly List<(PlayerControllerB owner, float volume)> played = new();

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            gameObject.AddComponent<OccludeAudio>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(MimicClip clip, float volume, PlayerControllerB owner)
        {
            source.volume = volume;
            source.Play(AudioCodec.DecodeMuLaw(clip.data), 1, clip.rate);
            played.Add((owner, volume));
        }
    }
}
