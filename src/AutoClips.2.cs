using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using Dissonance.Audio.Capture;
using HarmonyLib;
using NAudio.Wave;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace TalmeTia;

/// <summary>
/// Turns what comes out of your microphone into the monsters' fake voices: each of your
/// sentences is cut into pieces, encoded with LethalMimics' own codec and handed to
/// LethalMimics to give out and say.
/// 
/// LethalMimics has no public interface for this, so its pieces are found by name at runtime;
/// if any of them is missing, auto clips are switched off.
/// </summary>
internal sealed class AutoClips : IMicrophoneSubscriber
{
    /// <summary>
    /// The plugin GUID looked up in BepInEx's Chainloader. ContactLines checks the same string.
    /// </summary>
    internal const string MimicsGuid = "brant.LethalMimics";

    // the longest recording before it is cut off
    private const float MaxSeconds = 8.0f;
    private const float Tail = 0.35f;           // how long a pause has to be to end a sentence
    /// <summary>
    /// Runs are joined from the first one while the padded stretch fits in this. At 48 kHz that is
    /// 216000 samples.
    /// </summary>
    private const float SentenceSeconds = 4.5f;
    private const float WordMin = 0.25f;        // a one-word line is at least this long
    private const float WordMax = 1.4f;         // and no longer than this
    /// <summary>
    /// This is the shortest recording or piece that is given out. It is checked before and after
    /// TrimSilence.
    /// </summary>
    private const float PieceMin = 0.3f;
    private const float RefillSeconds = 8.0f;   // one new clip at most, on average
    /// <summary>
    /// Tokens start at this value and never exceed it. After a quiet spell, two clips can go out
    /// back to back, and each later one waits about RefillSeconds.
    /// </summary>
    private const float Burst = 2.0f;
    private const int PerMoon = 30;             // how many of your lines are kept at once
    private const int KeepFromLastMoon = 6;     // what a new moon still carries from the last one
    private const uint FirstId = 0x40000000;    // a range of their own for these clips' ids

    private static AutoClips _instance;
    private static bool _ready;
    private static bool _failed;

    private static MethodInfo _downmix, _trim, _resample, _normalize, _fades, _encode;
    private static MethodInfo _hostAdd, _send, _remove;
    private static PropertyInfo _manager, _isServer, _localId;
    private static FieldInfo _registered;
    private static ConstructorInfo _clip;

    private readonly object _gate = new();
    /// <summary>
    /// The capacity covers the 8.5 s kept by ReceiveMicrophoneData at 48 kHz mono: 8.5 × 48000 =
    /// 408000 samples.
    /// </summary>
    private readonly List<float> _buffer = new(408000);
    private readonly List<uint> _lines = new();
    private uint _nextId = FirstId;

    /// <summary>
    /// Written on the main thread and read on the voice chat's thread. The buffer itself is only
    /// touched under _gate.
    /// </summary>
    private volatile bool _capturing;
    private int _rate;
    private int _channels;
    private int _made;

    private DissonanceComms _comms;
    private object _session;       // the LethalMimics session the last ones were given to
    private bool _wasInOrbit = true;
    private float _quietSince = -1f;
    private float _tokens = Burst;
    private float _tokensAt;

    internal static void Tick()
    {
        if (_failed) return;
        try
        {
            // Turning the setting off only stops buffering. The subscription stays, so capture
            // resumes when the setting is turned back on.
            if (!Settings.AutoClips.Value)
            {
                if (_instance != null) _instance._capturing = false;
                return;
            }
            if (!_ready && !Prepare()) return;
            (_instance ??= new AutoClips()).Update();
        }
        catch (Exception e)
        {
            // this stops at the first real error rather than logging the same one every Update
            _failed = true;
            Plugin.Log.LogError($"Auto clips stopped: {e}");
        }
    }

    private static bool Prepare()
    {
        _ready = true; // decided, whatever follows: this runs on every Update until it has been
        if (!Chainloader.PluginInfos.TryGetValue(MimicsGuid, out var info) || info.Instance == null)
        {
            _failed = true;
            Plugin.Log.LogInfo("Auto clips: LethalMimics isn't installed, so they're off");
            return false;
        }
        var assembly = info.Instance.GetType().Assembly;
        var codec = assembly.GetType("LethalMimics.AudioCodec");
        var manager = assembly.GetType("LethalMimics.MimicManager");
        var clipType = assembly.GetType("LethalMimics.MimicClip");

        _downmix = AccessTools.Method(codec, "Downmix");
        _trim = AccessTools.Method(codec, "TrimSilence");
        _resample = AccessTools.Method(codec, "Resample");
        _normalize = AccessTools.Method(codec, "Normalize");
        _fades = AccessTools.Method(codec, "ApplyFades");
        _encode = AccessTools.Method(codec, "EncodeMuLaw");
        _hostAdd = AccessTools.Method(manager, "HostAddClip");
        _send = AccessTools.Method(manager, "SendTransfer");
        _remove = AccessTools.Method(manager, "RemoveOwnClip");
        _manager = AccessTools.Property(manager, "Instance");
        _isServer = AccessTools.Property(manager, "IsServer");
        _localId = AccessTools.Property(manager, "LocalId");
        _registered = AccessTools.Field(manager, "registered");
        _clip = clipType != null
            ? AccessTools.Constructor(clipType, new[] { typeof(ulong), typeof(uint), typeof(int), typeof(byte[]) })
            : null;

        if (_downmix == null || _trim == null || _resample == null || _normalize == null ||
            _fades == null || _encode == null || _hostAdd == null || _send == null || _remove == null ||
            _manager == null || _isServer == null || _localId == null || _registered == null || _clip == null)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Auto clips: this LethalMimics ({info.Metadata.Version}) works differently from 1.0.1, so they're off");
            return false;
        }
        return true;
    }

    private void Update()
    {
        var round = StartOfRound.Instance;
        var comms = round != null ? round.voiceChatModule : null;
        var manager = _manager.GetValue(null);
        if (comms == null || manager == null || !(bool)_registered.GetValue(manager))
        {
            _capturing = false;
            if (_comms != null) _comms.UnsubscribeFromRecordedAudio(this);
            _comms = null;
            return;
        }
        // A different manager instance is a new session. Its ids are forgotten here, not removed
        // from the old manager.
        if (manager != _session)
        {
            _session = manager;
            _lines.Clear();
        }
        // Subscribes to a DissonanceComms instance it isn't listening to, after dropping any partial
        // recording from before.
        if (comms != _comms)
        {
            _comms = comms;
            lock (_gate) _buffer.Clear();
            comms.SubscribeToRecordedAudio(this);
            Plugin.Log.LogInfo("Auto clips: listening to your voice chat for the monsters' lines");
        }

        // leaving for a new moon: only the newest lines are kept
        if (_wasInOrbit && !round.inShipPhase) NewMoon(manager);
        _wasInOrbit = round.inShipPhase;

        var player = comms.FindPlayer(comms.LocalPlayerName);
        var speaking = player != null && player.IsSpeaking && !comms.IsMuted;
        var now = Time.realtimeSinceStartup;
        if (speaking)
        {
            _quietSince = -1f;
            _capturing = true;
            // A longer stretch is cut here. Audio arriving before the next Update is dropped, and
            // then a new recording starts.
            if (Seconds() >= MaxSeconds) Finish(manager, now);
        }
        else if (_capturing)
        {
            // The first quiet Update only marks the time. The recording ends once Tail seconds
            // pass without speech.
            if (_quietSince < 0f) { _quietSince = now; return; }
            if (now - _quietSince >= Tail) Finish(manager, now);
        }
    }

    /// <summary>
    /// Removes the oldest of your lines until only KeepFromLastMoon are left.
    /// </summary>
    private void NewMoon(object manager)
    {
        var removed = 0;
        while (_lines.Count > KeepFromLastMoon)
        {
            _remove.Invoke(manager, new object[] { _lines[0] });
            _lines.RemoveAt(0);
            removed++;
        }
        if (removed > 0)
            Plugin.Log.LogInfo($"Auto clips: a new moon, so {removed} older lines went and {_lines.Count} stay");
    }

    private float Seconds()
    {
        // The buffer holds interleaved samples: 96000 stereo samples at 48 kHz is 1 s.
        lock (_gate) return _rate > 0 ? _buffer.Count / (float)(_rate * Math.Max(1, _channels)) : 0f;
    }

    private void Finish(object manager, float now)
    {
        _capturing = false;
        _quietSince = -1f;
        float[] samples;
        int rate, channels;
        lock (_gate)
        {
            samples = _buffer.ToArray();
            _buffer.Clear();
            rate = _rate;
            channels = Math.Max(1, _channels);
        }
        // Example: with 0 tokens, 4 s later there is 0.5 and nothing goes out. After 8 s there is
        // 1.
        _tokens = Mathf.Min(Burst, _tokens + (now - _tokensAt) / RefillSeconds);
        _tokensAt = now;
        // A recording that finishes without a token, or is shorter than PieceMin, is dropped, not
        // kept for later.
        if (rate <= 0 || _tokens < 1f || samples.Length < PieceMin * rate * channels) return;

        var watch = Stopwatch.StartNew();
        var mono = (float[])_downmix.Invoke(null, new object[] { samples, channels });
        foreach (var piece in Pieces(mono, rate))
        {
            if (_tokens < 1f) break;
            if (!Submit(manager, mono, piece.start, piece.length, rate)) continue;
            _tokens--;   // only what was actually given out takes a token
            if (++_made <= 4)
                Plugin.Log.LogInfo($"Auto clips: a {(float)piece.length / rate:0.0} s {piece.kind} for the monsters, made in {watch.Elapsed.TotalMilliseconds:0.0} ms");
        }
    }

    /// <summary>
    /// What to cut out of one recording, in samples: first the sentence (or as much of it as
    /// fits in SentenceSeconds), then, when there are several runs of sound, one word picked
    /// at random among those of a word's length.
    /// </summary>
    internal static List<(int start, int length, string kind)> Pieces(float[] mono, int rate)
    {
        var pieces = new List<(int, int, string)>();

        var runs = Runs(mono, rate);
        if (runs.Count == 0) return pieces;

        // a few samples either side, so the start and end of a word aren't lost
        var pad = rate / 12;
        int Start(int run) => Math.Max(0, runs[run].from - pad);
        int End(int run) => Math.Min(mono.Length, runs[run].to + pad);

        var span = 0;
        while (span + 1 < runs.Count && End(span + 1) - Start(0) <= SentenceSeconds * rate) span++;
        if (End(span) - Start(0) >= PieceMin * rate)
            pieces.Add((Start(0), End(span) - Start(0), span == runs.Count - 1 ? "sentence" : "phrase"));

        // one word of the sentence as its own take
        if (runs.Count > 1)
        {
            var words = new List<int>();
            for (var i = 0; i < runs.Count; i++)
            {
                // The word length is measured without the padding.
                var length = (runs[i].to - runs[i].from) / (float)rate;
                if (length >= WordMin && length <= WordMax) words.Add(i);
            }
            if (words.Count > 0)
            {
                var pick = words[Random.Range(0, words.Count)];
                pieces.Add((Start(pick), End(pick) - Start(pick), "word"));
            }
        }
        return pieces;
    }

    // {from, to} of each run of loud-enough sound, in 20 ms frames, continuing across a gap of
    // up to 9 quiet frames
    private static List<(int from, int to)> Runs(float[] mono, int rate)
    {
        var runs = new List<(int, int)>();
        // A frame at 48 kHz is 960 samples. A trailing part shorter than a frame is ignored, and
        // fewer than three frames yield no runs.
        var frame = Math.Max(1, rate / 50);
        var frames = mono.Length / frame;
        if (frames < 3) return runs;
        var rms = new float[frames];
        var loudest = 0f;
        for (var f = 0; f < frames; f++)
        {
            var sum = 0f;
            var begin = f * frame;
            for (var i = begin; i < begin + frame; i++) sum += mono[i] * mono[i];
            rms[f] = Mathf.Sqrt(sum / frame);
            if (rms[f] > loudest) loudest = rms[f];
        }
        // Example: a loudest frame of 0.2 gives a floor of 0.024. Near-silent input still needs
        // 0.006.
        var floor = Mathf.Max(0.006f, loudest * 0.12f); // relative to the line's own loudest moment
        const int merge = 9;
        var from = -1;
        // quiet holds the index of the last loud frame. from is -1 while no run is open.
        var quiet = -100;
        for (var f = 0; f < frames; f++)
        {
            if (rms[f] < floor) continue;
            // Once f - quiet exceeds merge, the open run ends just after the last loud frame. Run
            // ends are exclusive indices.
            if (from >= 0 && f - quiet > merge)
            {
                runs.Add((from * frame, (quiet + 1) * frame));
                from = -1;
            }
            if (from < 0) from = f;
            quiet = f;
        }
        if (from >= 0) runs.Add((from * frame, (quiet + 1) * frame));
        return runs;
    }

    private bool Submit(object manager, float[] mono, int start, int length, int rate)
    {
        var chunk = new float[length];
        Array.Copy(mono, start, chunk, 0, length);
        // Trimming can shrink the chunk below PieceMin. It is then skipped without using a token.
        chunk = (float[])_trim.Invoke(null, new object[] { chunk, rate, 0.012f, 0.12f });
        if (chunk.Length < PieceMin * rate) return false;

        // From here on everything is at 16000 Hz, the rate given with the clip.
        var to16 = (float[])_resample.Invoke(null, new object[] { chunk, rate, 16000 });
        _normalize.Invoke(null, new object[] { to16, 0.9f, 4f });
        _fades.Invoke(null, new object[] { to16, 80 });
        var data = (byte[])_encode.Invoke(null, new object[] { to16 });

        var npcId = (ulong)_localId.GetValue(null);
        var id = _nextId++;
        // The host adds the clip itself, while a client sends it through LethalMimics' transfer.
        if ((bool)_isServer.GetValue(manager))
        {
            var clip = _clip.Invoke(new object[] { npcId, id, 16000, data });
            _hostAdd.Invoke(manager, new object[] { clip });
        }
        else
        {
            _send.Invoke(manager, new object[] { "LethalMimics.Clip", npcId, id, 16000, data, new ulong[1] });
        }

        // At most PerMoon ids are kept, and the oldest is removed from LethalMimics first.
        _lines.Add(id);
        while (_lines.Count > PerMoon)
        {
            _remove.Invoke(manager, new object[] { _lines[0] });
            _lines.RemoveAt(0);
        }
        return true;
    }

    // called by the voice chat on its own thread, at the microphone's own rate
    void IMicrophoneSubscriber.ReceiveMicrophoneData(ArraySegment<float> data, WaveFormat format)
    {
        // Frames are buffered only between the start of speech and Finish.
        if (!_capturing || data.Array == null) return;
        lock (_gate)
        {
            _rate = format.SampleRate;
            _channels = format.Channels;
            // Keeps up to 8.5 s, past MaxSeconds, since Finish is checked only once per Update. If
            // keep goes negative, nothing is added.
            var keep = (int)(8.5f * _rate * Math.Max(1, _channels)) - _buffer.Count;
            var n = Math.Min(data.Count, keep);
            for (var i = 0; i < n; i++) _buffer.Add(data.Array[data.Offset + i]);
        }
    }

    void IMicrophoneSubscriber.Reset()
    {
        lock (_gate) _buffer.Clear();
    }
}
