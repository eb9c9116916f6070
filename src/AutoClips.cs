/*
 * Records the local player's microphone through Dissonance while the game says they are speaking,
 * and when they stop, or a take reaches eight seconds, splits the take into speaking runs and
 * picks a sentence or phrase plus one word from it. Tick drives everything on the game thread:
 * Prepare binds LethalMimics members once, Update subscribes to voice chat, tracks speaking and
 * landings, and calls Finish, which hands pieces to worker tasks. Workers trim, resample,
 * level-check and encode each piece and put it on a concurrent queue, which Drain empties on the
 * next Update and passes to the manager. The sample buffer is shared with the capture callback
 * under a lock, and a token bucket limits how many pieces are made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Dissonance;
using Dissonance.Audio.Capture;
using GameNetcodeStuff;
using HarmonyLib;
using NAudio.Wave;
using Unity.Netcode;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace TalmeTia;

/// Records what you say over voice chat, cuts it into sentence and word clips and hands them to
/// LethalMimics as your own clips for the monsters to use. The host adds them directly; a client
/// sends them over. At most 30 are kept, and when a new moon is landed on only the last 6 stay.
///
/// It needs LethalMimics 1.0.1, whose codec and manager it reaches by reflection. Without it this
/// is off.
internal sealed class AutoClips : IMicrophoneSubscriber
{
    /// <summary>
    /// LethalMimics' plugin GUID, shared with the other classes that look it up.
    /// </summary>
    internal const string MimicsGuid = "brant.LethalMimics";
    private const float MaxSeconds = 8f;
    /// <summary>
    /// Seconds of quiet after speaking before a take is finished.
    /// </summary>
    private const float Tail = 0.35f;
    private const float SentenceSeconds = 4.5f;
    /// <summary>
    /// Seconds, measured on the unpadded run, that a run must fall between to be picked as a word.
    /// </summary>
    private const float WordMin = 0.25f;
    private const float WordMax = 1.4f;
    /// <summary>
    /// Seconds: the least a trimmed take or a trimmed piece may last.
    /// </summary>
    private const float PieceMin = 0.3f;
    private const float RefillSeconds = 8f;
    private const float Burst = 2f;
    private const int PerMoon = 30;
    private const int KeepFromLastMoon = 6;
    /// <summary>
    /// Counted in 20ms frames: in Runs more than this many frames between loud frames ends a run,
    /// and in Finish a run ending within this many frames of a cut counts as still going.
    /// </summary>
    private const int Gap = 9;
    private const int LineRate = 16000;
    private const float MinLoud = 0.25f;
    /// <summary>
    /// Line ids count up from here for the whole session.
    /// </summary>
    private const uint FirstId = 1073741824u;

    private static AutoClips _instance;
    /// <summary>
    /// _ready is set on the first Prepare whatever its result; _failed then keeps every later Tick
    /// a no-op.
    /// </summary>
    private static bool _ready, _failed;

    private static MethodInfo _downmix, _trim, _resample, _fades, _encode, _hostAdd, _send, _remove;
    private static PropertyInfo _isServer, _localId;
    private static Func<object> _getManager;
    private static Func<object, bool> _isRegistered;
    private static ConstructorInfo _clip;

    /// <summary>
    /// Any exception from Update, including a worker error rethrown by Drain, sets _failed and
    /// turns auto clips off for the rest of the session.
    /// </summary>
    internal static void Tick()
    {
        if (_failed) return;
        try
        {
            if (!Settings.AutoClips.Value)
            {
                // Stops the callback from buffering; the voice chat subscription itself stays.
                if (_instance != null) _instance._capturing = false;
                return;
            }
            if (!_ready && !Prepare()) return;
            (_instance ??= new AutoClips()).Update();
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError($"Auto clips stopped: {ex}");
        }
    }

    private static bool Prepare()
    {
        _ready = true;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(MimicsGuid, out var info) || info.Instance == null)
        {
            _failed = true;
            Plugin.Log.LogInfo("Auto clips: LethalMimics isn't installed, so they're off");
            return false;
        }
        var asm = info.Instance.GetType().Assembly;
        var codec = asm.GetType("LethalMimics.AudioCodec");
        var mgr = asm.GetType("LethalMimics.MimicManager");
        var clip = asm.GetType("LethalMimics.MimicClip");
        _downmix = AccessTools.Method(codec, "Downmix");
        _trim = AccessTools.Method(codec, "TrimSilence");
        _resample = AccessTools.Method(codec, "Resample");
        _fades = AccessTools.Method(codec, "ApplyFades");
        _encode = AccessTools.Method(codec, "EncodeMuLaw");
        _hostAdd = AccessTools.Method(mgr, "HostAddClip");
        _send = AccessTools.Method(mgr, "SendTransfer");
        _remove = AccessTools.Method(mgr, "RemoveOwnClip");
        var inst = AccessTools.Property(mgr, "Instance");
        _isServer = AccessTools.Property(mgr, "IsServer");
        _localId = AccessTools.Property(mgr, "LocalId");
        var registered = AccessTools.Field(mgr, "registered");
        // The (ulong, uint, int, byte[]) signature matches what Drain passes: peer id, line id,
        // rate and encoded bytes.
        _clip = clip != null
            ? AccessTools.Constructor(clip, [typeof(ulong), typeof(uint), typeof(int), typeof(byte[])])
            : null;
        if (_downmix == null || _trim == null || _resample == null || _fades == null || _encode == null
            || _hostAdd == null || _send == null || _remove == null || inst == null || _isServer == null
            || _localId == null || registered == null || _clip == null)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Auto clips: this LethalMimics ({info.Metadata.Version}) works differently " +
                                  "from 1.0.1, so they're off");
            return false;
        }
        // Compiled once so Update can read the static Instance property every frame without
        // reflection.
        _getManager = Expression.Lambda<Func<object>>(Expression.Convert(Expression.Property(null, inst), typeof(object))).Compile();
        var m = Expression.Parameter(typeof(object), "m");
        // Reads the manager's bool field, casting the boxed manager back to its own type.
        _isRegistered = Expression.Lambda<Func<object, bool>>(
            Expression.Field(Expression.Convert(m, mgr), registered), m).Compile();
        return true;
    }

    /// <summary>
    /// Guards _buffer, _rate and _channels, which the capture thread writes and the game thread
    /// reads.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<float> _buffer = new(408000);
    /// <summary>
    /// Ids this player has added to the current manager, oldest first.
    /// </summary>
    private readonly List<uint> _lines = [];
    private readonly List<(float seconds, float level)> _since = [];
    private uint _nextId = FirstId;
    /// <summary>
    /// Starts true so that a first Update already on a moon counts as a landing.
    /// </summary>
    private bool _wasInOrbit = true;
    /// <summary>
    /// Below zero means no quiet tail is being timed.
    /// </summary>
    private float _quietSince = -1f;

    private void Update()
    {
        var round = StartOfRound.Instance;
        var comms = round != null ? round.voiceChatModule : null;
        var manager = _getManager();
        // Unsubscribing and clearing _comms makes the next valid Update subscribe again, once, and
        // clear the buffer.
        if (comms == null || manager == null || !_isRegistered(manager))
        {
            _capturing = false;
            if (_comms != null) _comms.UnsubscribeFromRecordedAudio(this);
            _comms = null;
            return;
        }
        if (!ReferenceEquals(manager, _session))
        {
            _session = manager;
            // Ids from an earlier manager are forgotten without being removed from it.
            _lines.Clear();
        }
        if (!ReferenceEquals(comms, _comms))
        {
            _comms = comms;
            lock (_gate) _buffer.Clear();
            comms.SubscribeToRecordedAudio(this);
            Plugin.Log.LogInfo("Auto clips: listening to your voice chat for the monsters' lines");
        }
        Drain(manager);

        // The step from ship phase to not is taken as a landing.
        if (_wasInOrbit && !round.inShipPhase) NewMoon(manager);
        _wasInOrbit = round.inShipPhase;

        var talking = comms.FindPlayer(comms.LocalPlayerName);
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var recording = talking is { IsSpeaking: true } && !comms.IsMuted
            && (player == null || !player.isPlayerDead);
        // Copied to a volatile field so the capture callback knows whether to store real samples
        // or silence.
        _recording = recording;
        var now = Time.realtimeSinceStartup;
        if (recording)
        {
            _quietSince = -1f;
            _capturing = true;
            // A take at the cap is finished with cut set, so capturing goes on and the
            // still-running word can carry over.
            if (Seconds() >= MaxSeconds)
            {
                Finish(manager, now, cut: true);
                return;
            }
        }
        else if (_capturing)
        {
            // The first quiet Update only starts the timer.
            if (_quietSince < 0f) { _quietSince = now; return; }
            if (now - _quietSince >= Tail) Finish(manager, now, cut: false);
        }
    }

    /// On landing, keeps only the last few of your lines, and prints the lengths and levels of the
    /// lines made since the last landing.
    private void NewMoon(object manager)
    {
        var gone = 0;
        while (_lines.Count > KeepFromLastMoon)
        {
            // Removes from the front, so the oldest lines go first.
            _remove.Invoke(manager, [_lines[0]]);
            _lines.RemoveAt(0);
            gone++;
        }
        if (gone > 0) Plugin.Log.LogInfo($"Auto clips: a new moon, so {gone} older lines went and {_lines.Count} stay");

        if (_since.Count == 0) return;
        var lengths = new List<float>();
        var levels = new List<float>();
        foreach (var (seconds, level) in _since) { lengths.Add(seconds); levels.Add(level); }
        lengths.Sort();
        levels.Sort();
        // The middle values are the sorted lists at Count/2; for lengths 1, 2, 3, 4, 5 s it
        // reports 3 s.
        Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Auto clips: {_since.Count} lines since the last landing, {lengths[0]:0.0} to {lengths[^1]:0.0} s " +
            $"long (half under {lengths[lengths.Count / 2]:0.0} s), speech at {levels[0]:0} to " +
            $"{levels[^1]:0} dB (half under {levels[levels.Count / 2]:0} dB)"));
        _since.Clear();
    }

    /// How loud something is, in dB: the speech is the 10ms frames within about 18 dB of the
    /// strongest one, measured as power rather than by averaging dB.
    private static float Level(float[] clip, int rate, out float share)
    {
        // One frame is 10ms of samples, e.g. 160 at 16 kHz.
        var frame = Math.Max(1, rate / 100);
        var frames = clip.Length / frame;
        share = 0;
        // Less than one frame gives -99 dB and a share of 0, which Make treats as too quiet.
        if (frames == 0) return -99f;
        var powers = new double[frames];
        double strongest = 0;
        for (var f = 0; f < frames; f++)
        {
            double total = 0;
            var end = (f + 1) * frame;
            for (var i = f * frame; i < end; i++) total += clip[i] * clip[i];
            powers[f] = total;
            if (total > strongest) strongest = total;
        }
        double sum = 0;
        var speaking = 0;
        for (var f = 0; f < frames; f++)
        {
            // Compared as summed power against the strongest frame's power; quieter frames count
            // toward neither the sum nor the share.
            if (powers[f] < strongest * 0.0144) continue;
            sum += powers[f];
            speaking++;
        }
        share = (float)speaking / frames;
        // Mean power per sample over the speaking frames, in dB: samples all at 0.1 give a mean
        // square of 0.01 and so -20 dB.
        return sum > 0 ? (float)(10 * Math.Log10(sum / ((double)speaking * frame))) : -99f;
    }

    private readonly ConcurrentQueue<Line> _done = new();

    private float Seconds()
    {
        // Interleaved samples over rate times channels, e.g. 768000 samples at 48 kHz stereo is 8
        // s; 0 before the callback has set a rate.
        lock (_gate) return _rate > 0 ? (float)_buffer.Count / (_rate * Math.Max(1, _channels)) : 0f;
    }

    private void Finish(object manager, float now, bool cut)
    {
        // A cut take keeps capturing; only a take ended by quiet stops.
        if (!cut) _capturing = false;
        _quietSince = -1f;
        float[] audio;
        int rate, channels;
        lock (_gate)
        {
            // Snapshots and clears under the lock so the callback goes on filling a fresh buffer.
            audio = _buffer.ToArray();
            _buffer.Clear();
            rate = _rate;
            channels = Math.Max(1, _channels);
        }
        // No callback has reported a format yet, so the take is dropped.
        if (rate <= 0) return;
        var mono = (float[])_downmix.Invoke(null, [audio, channels]);
        var runs = Runs(mono, rate);
        // One 20ms frame in samples, e.g. 960 at 48 kHz.
        var allowance = Math.Max(1, rate / 50);
        var cutFrom = 0;
        var cutTo = mono.Length;
        // When the last cut stopped inside a single run, the first run of this take, if it starts
        // within one frame, is that word's remainder and is skipped.
        if (_midWord && runs.Count > 0 && runs[0].from <= allowance) cutFrom = runs[0].to;
        _midWord = false;
        if (cut && runs.Count > 0 && runs[^1].to >= mono.Length - Gap * allowance)
        {
            // A run that reaches the end of the cut was still going when it stopped, so it goes back
            // into the buffer to start the next take.
            var last = runs[^1].from;
            if (runs.Count > 1 && last > cutFrom)
            {
                // Keeps up to the later of the previous run's end or a twelfth of a second before
                // the last run; the rest, rescaled to interleaved indices by channels, goes ahead
                // of whatever the callback has added since.
                cutTo = Math.Max(runs[^2].to, last - rate / 12);
                lock (_gate) _buffer.InsertRange(0,
                    new ArraySegment<float>(audio, cutTo * channels, audio.Length - cutTo * channels));
            }
            else
            {
                // With only one run, or one starting before cutFrom, nothing of this take is kept
                // and the next take's opening run is marked for skipping.
                cutTo = cutFrom;
                _midWord = true;
            }
        }
        if (cutFrom > 0 || cutTo < mono.Length)
        {
            // Math.Max keeps the length at zero when cutTo fell below cutFrom.
            var kept = new float[Math.Max(0, cutTo - cutFrom)];
            Array.Copy(mono, cutFrom, kept, 0, kept.Length);
            mono = kept;
        }
        // Refills one token per 8 s up to 2, e.g. 0.5 tokens and 4 s later gives 1.0, enough for
        // one piece.
        _tokens = Mathf.Min(Burst, _tokens + (now - _tokensAt) / RefillSeconds);
        _tokensAt = now;
        // A take too short, or with no whole token, makes nothing and spends nothing.
        if (_tokens < 1f || mono.Length < PieceMin * rate) return;
        foreach (var piece in Pieces(mono, rate))
        {
            // Each piece costs a whole token, so with one left only the sentence or phrase is
            // made.
            if (_tokens < 1f) return;
            _tokens--;
            var samples = new float[piece.length];
            Array.Copy(mono, piece.from, samples, 0, samples.Length);
            // Recording the manager lets Drain discard lines that finish after the session has
            // changed.
            var item = new Line { Session = manager, Kind = piece.kind };
            Interlocked.Increment(ref _pending);
            // Off the game's thread.
            Task.Run(() =>
            {
                // Errors are kept on the line and rethrown on the game thread by Drain.
                try { Make(samples, rate, item); }
                catch (Exception ex) { item.Error = ex; }
                _done.Enqueue(item);
                Interlocked.Decrement(ref _pending);
            });
        }
    }

    private void Drain(object manager)
    {
        while (_done.TryDequeue(out var line))
        {
            // Rethrown so Tick turns the feature off.
            if (line.Error != null) throw new InvalidOperationException("a line couldn't be made", line.Error);
            if (!ReferenceEquals(line.Session, manager)) continue;
            // Make leaves Encoded null for a piece too short after trimming or too quiet.
            if (line.Encoded == null)
            {
                // A line that came out too short or too quiet gives its token back.
                _tokens = Mathf.Min(Burst, _tokens + 1f);
                continue;
            }
            var peer = (ulong)_localId.GetValue(null);
            var id = _nextId++;
            // The host builds the clip and adds it itself; a client sends the same id, rate and
            // bytes as a transfer.
            if ((bool)_isServer.GetValue(manager))
            {
                var made = _clip.Invoke([peer, id, LineRate, line.Encoded]);
                _hostAdd.Invoke(manager, [made]);
            }
            else _send.Invoke(manager, ["LethalMimics.Clip", peer, id, LineRate, line.Encoded, new ulong[1]]);
            _lines.Add(id);
            // Beyond 30 lines the oldest are removed through the manager as well as from the list.
            while (_lines.Count > PerMoon)
            {
                _remove.Invoke(manager, [_lines[0]]);
                _lines.RemoveAt(0);
            }
            _since.Add((line.Seconds, line.Level));
            // Only the first four lines are logged.
            if (++_made <= 4)
                Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Auto clips: a {line.Seconds:0.0} s {line.Kind} for the monsters, speech at {line.Level:0} dB, " +
                    $"made in {line.Ms:0.0} ms beside the game"));
        }
    }

    /// What's to be said from what was said: the start of it, up to a sentence's length, plus one
    /// word-length run picked at random. Each is padded a twelfth of a second either side, and is
    /// given as its start, its length and its kind.
    internal static List<(int from, int length, string kind)> Pieces(float[] mono, int rate)
    {
        var result = new List<(int from, int length, string kind)>();
        var runs = Runs(mono, rate);
        if (runs.Count == 0) return result;
        // A twelfth of a second of samples, e.g. 4000 at 48 kHz; starts and ends are clamped to
        // the clip.
        var pad = rate / 12;
        int Start(int run) => Math.Max(0, runs[run].from - pad);
        int End(int run) => Math.Min(mono.Length, runs[run].to + pad);
        // The "sentence" is what was said from the start, for as many runs as fit in its length; if
        // they didn't all fit, it's a "phrase".
        var last = 0;
        while (last + 1 < runs.Count && End(last + 1) - Start(0) <= SentenceSeconds * rate) last++;
        if (End(last) - Start(0) >= PieceMin * rate)
            result.Add((Start(0), End(last) - Start(0), last == runs.Count - 1 ? "sentence" : "phrase"));

        // A single run gives no word, as it would repeat the sentence.
        if (runs.Count > 1)
        {
            var words = new List<int>();
            for (var i = 0; i < runs.Count; i++)
            {
                var length = (float)(runs[i].to - runs[i].from) / rate;
                if (length >= WordMin && length <= WordMax) words.Add(i);
            }
            if (words.Count > 0)
            {
                // The upper bound of Random.Range for ints is exclusive, so any listed run can be
                // chosen; the word may also lie inside the sentence.
                var pick = words[UnityEngine.Random.Range(0, words.Count)];
                result.Add((Start(pick), End(pick) - Start(pick), "word"));
            }
        }
        return result;
    }

    // Where the speaking is, in 20ms steps: a run ends when it's been over 180ms of silence.
    private static List<(int from, int to)> Runs(float[] mono, int rate)
    {
        var result = new List<(int from, int to)>();
        var frame = Math.Max(1, rate / 50);
        var frames = mono.Length / frame;
        // Under three frames gives no runs, and so no pieces.
        if (frames < 3) return result;
        var levels = new float[frames];
        float peak = 0;
        for (var f = 0; f < frames; f++)
        {
            float sum = 0;
            var end = (f + 1) * frame;
            for (var i = f * frame; i < end; i++) sum += mono[i] * mono[i];
            // The frame's RMS level.
            levels[f] = Mathf.Sqrt(sum / frame);
            if (levels[f] > peak) peak = levels[f];
        }
        // A frame counts as speaking when it's at least 12% of the loudest frame's level, and never
        // below a fixed floor.
        var floor = Mathf.Max(0.006f, peak * 0.12f);
        var runFrom = -1;
        // A placeholder until the first loud frame sets it.
        var lastLoud = -100;
        void Close()
        {
            // A run ends at the end of its last loud frame, not after the quiet frames that
            // followed.
            result.Add((runFrom * frame, (lastLoud + 1) * frame));
            runFrom = -1;
        }
        for (var f = 0; f < frames; f++)
        {
            if (levels[f] < floor) continue;
            // Loud frames at 10 and 20 have nine quiet frames between and split; loud frames at 10
            // and 19 stay in one run.
            if (runFrom >= 0 && f - lastLoud > Gap) Close();
            if (runFrom < 0) runFrom = f;
            lastLoud = f;
        }
        if (runFrom >= 0) Close();
        return result;
    }

    /// One clip: the piece trimmed around its speaking, down to 16kHz, faded off the ends, and
    /// muLaw'ed - on a worker thread, timed.
    private static void Make(float[] piece, int rate, Line line)
    {
        var stopwatch = Stopwatch.StartNew();
        piece = (float[])_trim.Invoke(null, [piece, rate, 0.012f, 0.12f]);
        // Returning here leaves Encoded null, which gives the token back in Drain.
        if (piece.Length < PieceMin * rate) return;
        var audio = Resample(piece, rate, LineRate);
        // Measured at the clip rate, after resampling.
        var level = Level(audio, LineRate, out var share);
        // How much of it is speech: a clip that's mostly quiet is dropped.
        if (share < MinLoud) return;
        _fades.Invoke(null, [audio, 80]); // onto silence rather than a click where the speech got cut
        line.Encoded = (byte[])_encode.Invoke(null, [audio]);
        // The length is taken from the resampled audio, so it is in clip-rate seconds.
        line.Seconds = audio.Length / (float)LineRate;
        line.Level = level;
        line.Ms = stopwatch.Elapsed.TotalMilliseconds;
    }

    // The windowed-sinc taps, kept for the last ratio they were made for.
    private static float[] _taps;

    /// Down to the clips' rate. A whole-number ratio gets a low-pass windowed-sinc filter before
    /// decimating rather than every n-th sample; any other ratio goes to LethalMimics' resampler.
    private static float[] Resample(float[] source, int from, int to)
    {
        // The same array comes back, not a copy.
        if (from == to) return source;
        // Rising rates and uneven ratios such as 44100 to 16000 go to LethalMimics; 48000 to 16000
        // decimates by 3.
        if (from < to || from % to != 0) return (float[])_resample.Invoke(null, [source, from, to]);
        var decimate = from / to;
        // For a ratio of 3, half is 16 and there are 33 taps.
        var half = 5 * decimate + 1;
        // The tap count, 10 times the ratio plus 3, differs for each ratio, so length alone tells
        // whether the cache fits.
        if (_taps == null || _taps.Length != 2 * half + 1)
        {
            var made = new float[2 * half + 1];
            // The cutoff in cycles per input sample, e.g. 0.15 of 48 kHz is 7200 Hz, below the 8
            // kHz limit of 16 kHz output.
            double cutoff = 0.45 / decimate;
            double sum = 0;
            for (var i = -half; i <= half; i++)
            {
                var v = (i == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * i) / (Math.PI * i))
                      * (0.54 + 0.46 * Math.Cos(Math.PI * i / half)); // a Hamming window over the whole reach
                made[i + half] = (float)v;
                sum += v;
            }
            // Normalised to unity gain, or the clip comes out quieter or louder depending on the ratio.
            for (var i = 0; i < made.Length; i++) made[i] = (float)(made[i] / sum);
            _taps = made;
        }
        // Read once, so the loop uses a single array even if another worker replaces the cache.
        var taps = _taps;
        // Any leftover samples under one ratio are dropped, e.g. 48001 samples by 3 give 16000.
        var result = new float[source.Length / decimate];
        for (var i = 0; i < result.Length; i++)
        {
            var at = i * decimate;
            // The taps are symmetric, so each pair of neighbours is summed and multiplied once.
            float sum = source[at] * taps[half];
            if (at >= half && at + half < source.Length) // the middle of the clip, so no checks at all
                for (var t = 1; t <= half; t++) sum += (source[at - t] + source[at + t]) * taps[half + t];
            else // the ends - counting past them as silence
                for (var t = 1; t <= half; t++) sum += ((at - t >= 0 ? source[at - t] : 0f) + (at + t < source.Length ? source[at + t] : 0f)) * taps[half + t];
            result[i] = sum;
        }
        return result;
    }

    /// <summary>
    /// Made on a worker and read back on the game thread; Encoded null means the piece was dropped.
    /// </summary>
    private sealed class Line
    {
        internal object Session;
        internal string Kind;
        internal byte[] Encoded;
        internal float Seconds, Level;
        internal double Ms;
        internal Exception Error;
    }

    // Volatile because the capture thread reads these while the game thread sets them.
    private volatile bool _capturing, _recording;
    /// <summary>
    /// Set by the capture callback under _gate from each packet's format.
    /// </summary>
    private int _rate, _channels;
    private int _made;
    private DissonanceComms _comms;
    private object _session;
    // Tokens for new lines: up to two, one back every eight seconds.
    private float _tokensAt;
    private float _tokens = Burst;
    /// <summary>
    /// Set when a cut took away a run that was still going, so the next take skips its remainder.
    /// </summary>
    private bool _midWord;
    private int _pending;

    void IMicrophoneSubscriber.ReceiveMicrophoneData(ArraySegment<float> data, WaveFormat format)
    {
        // Audio arriving while no take is open is thrown away.
        if (!_capturing || data.Array == null) return;
        lock (_gate)
        {
            _rate = format.SampleRate;
            _channels = format.Channels;
            // Half a second past the longest take, so the quiet tail fits beside it.
            var room = (int)((MaxSeconds + 0.5f) * _rate * Math.Max(1, _channels)) - _buffer.Count;
            var take = Math.Min(data.Count, room);
            if (_recording)
            {
                for (var i = 0; i < take; i++) _buffer.Add(data.Array[data.Offset + i]);
            }
            else
            {
                // The tail, while you're quiet, goes in as silence.
                for (var i = 0; i < take; i++) _buffer.Add(0f);
            }
        }
    }

    void IMicrophoneSubscriber.Reset()
    {
        // Only the samples go; the last known rate and channels stay.
        lock (_gate) _buffer.Clear();
    }
}
