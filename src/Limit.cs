/*
 * The soft limiter that Microphone.Boost and VoiceGain run every sample through. Up to Knee a sample
 * passes unchanged; above it the sample is bent along a tanh curve that leaves the knee at the same
 * slope and flattens toward Ceiling, so a boosted peak is rounded off instead of clipping at 1.
 */
using System;

namespace TalmeTia
{
    /// <summary>
    /// Keeps boosted audio inside ±1 without a hard clip.
    /// </summary>
    static class Limit
    {
        /// <summary>
        /// Samples up to this size pass unchanged.
        /// </summary>
        internal const float Knee = 0.5f;
        /// <summary>
        /// What the curve flattens toward, below 1 so that even a huge sample stays short of it.
        /// </summary>
        const float Ceiling = 0.98f;

        /// <summary>
        /// A quiet sample as it is, a loud one bent smoothly toward ±Ceiling: 0.6 gives about 0.6, 2 gives
        /// about 0.98.
        /// </summary>
        internal static float Soft(float sample)
        {
            var size = Math.Abs(sample);
            if (size <= Knee) return sample;
            // The room above the knee, so the bend starts at slope 1 and never passes Ceiling.
            const float room = Ceiling - Knee;
            var bent = Knee + room * MathF.Tanh((size - Knee) / room);
            return sample < 0f ? -bent : bent;
        }
    }
}
