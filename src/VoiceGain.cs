/*
 * The gain on one voice's AudioSource. Unity hands the source's audio to OnAudioFilterRead on the
 * audio thread, where every sample is multiplied by Gain and run through Limit.Soft. The same pass
 * sums what went in and what came out, which VoiceVolumes.Report takes on the game's thread
 * through TakeLevels, so the sums are guarded by a lock.
 */
using System;
using UnityEngine;

namespace TalmeTia
{
    /// <summary>
    /// Makes one voice louder than its AudioSource allows, limited so it doesn't clip, and measures it.
    /// </summary>
    class VoiceGain : MonoBehaviour
    {
        /// <summary>
        /// The multiplier, set by VoiceVolumes.Boost and MimicVoice.Match; 1 until then.
        /// </summary>
        internal volatile float Gain = 1f;

        /// <summary>
        /// Guards _levels, which the audio thread adds to and TakeLevels empties.
        /// </summary>
        readonly object _gate = new object();
        Levels _levels;

        /// <summary>
        /// What a voice did since the last TakeLevels: sums of squares before and after the gain, the
        /// largest magnitudes, and how many samples the limiter changed.
        /// </summary>
        internal struct Levels
        {
            internal int Samples, Limited;
            internal double In, Out;
            internal float InPeak, OutPeak;
        }

        // Unity's audio callback, with the source's samples, interleaved.
        void OnAudioFilterRead(float[] data, int channels)
        {
            var gain = Gain;
            var seen = new Levels { Samples = data.Length };
            for (var i = 0; i < data.Length; i++)
            {
                var before = data[i];
                var scaled = before * gain;
                var after = Limit.Soft(scaled);
                data[i] = after;
                seen.In += before * before;
                seen.Out += after * after;
                seen.InPeak = Math.Max(seen.InPeak, Math.Abs(before));
                seen.OutPeak = Math.Max(seen.OutPeak, Math.Abs(after));
                if (after != scaled) seen.Limited++;
            }
            lock (_gate)
            {
                _levels.Samples += seen.Samples;
                _levels.Limited += seen.Limited;
                _levels.In += seen.In;
                _levels.Out += seen.Out;
                _levels.InPeak = Math.Max(_levels.InPeak, seen.InPeak);
                _levels.OutPeak = Math.Max(_levels.OutPeak, seen.OutPeak);
            }
        }

        /// <summary>
        /// Hands back what was seen since the last call and starts again from nothing.
        /// </summary>
        internal Levels TakeLevels()
        {
            lock (_gate)
            {
                var taken = _levels;
                _levels = default;
                return taken;
            }
        }
    }
}
