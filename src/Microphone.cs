/*
 * Shapes the local microphone from the config in two places: a Harmony prefix that scales raw mic
 * samples by Mic boost before the voice chat processes them, and Apply, which writes noise
 * removal, noise suppression and voice detection into the game's VoiceSettings by reflection.
 * Register wires up both. It then hooks Apply to the voice chat's Start and to
 * Settings.MicChanged, so every later change or restart applies the settings again. The game's own
 * values are captured once, on the first Apply that finds a VoiceSettings instance, and are used
 * for any setting left on Game.
 */
using System;
using Dissonance;
using Dissonance.Config;
using HarmonyLib;

namespace TalmeTia
{
    /// <summary>
    /// The local mic as everyone else hears it: its level, its noise removal, its noise suppression and its voice
    /// detection, all set from the config.
    /// </summary>
    static class Microphone
    {
        /// <summary>
        /// Mic boost as a multiplier, kept in step with the config by Register: 150 percent becomes
        /// 1.5.
        /// </summary>
        static float _boost = 1f;

        // The game's own values, taken the first time Apply runs; a setting left on Game goes back to them.
        static bool _haveOriginal;
        static int _originalDenoise, _originalVad;
        static int _originalRemoval;
        static float _originalRemovalAmount;

        /// <summary>
        /// Settings must already be bound, since this reads Mic boost and subscribes to the mic
        /// settings.
        /// </summary>
        internal static void Register(Harmony harmony)
        {
            var processing = AccessTools.TypeByName("Dissonance.Audio.Capture.BasePreprocessingPipeline");
            // The method is an explicit interface implementation, so it is looked up by its
            // interface-qualified name.
            var preprocess = processing != null
                ? AccessTools.Method(processing, "Dissonance.Audio.Capture.IMicrophoneSubscriber.ReceiveMicrophoneData")
                : null;
            if (preprocess == null)
            {
                // No boost then, but noise removal and the rest don't need it.
                Plugin.Log.LogWarning("Microphone: the voice chat's mic input wasn't found, so Mic boost is off");
            }
            else
            {
                harmony.Patch(preprocess,
                    prefix: new HarmonyMethod(typeof(Microphone), nameof(Boost)));
            }

            // The voice chat brings its settings up when it starts: applying ours after that keeps them.
            var start = AccessTools.Method(typeof(DissonanceComms), "Start");
            if (start != null)
            {
                harmony.Patch(start,
                    postfix: new HarmonyMethod(typeof(Microphone), nameof(Apply)));
            }

            _boost = Settings.MicBoost.Value / 100f;
            // Only the multiplier is refreshed here; Boost reads it on every buffer, so nothing
            // needs to be applied again.
            Settings.MicBoost.SettingChanged += (_, __) => _boost = Settings.MicBoost.Value / 100f;
            Settings.MicChanged += Apply;
            Apply();                                              // for when the voice chat is already running
        }

        /// <summary>
        /// Before the voice chat's own processing: scales the mic's samples by Mic boost, limiting the peaks.
        /// </summary>
        static void Boost(ArraySegment<float> data)
        {
            var gain = _boost;
            var samples = data.Array;
            // A gain within 1 percent of 1 leaves the buffer untouched, so the default of 100
            // percent costs nothing per sample.
            if (samples is null || gain > 0.99f && gain < 1.01f) return;
            // A loud peak that clips sounds far worse to the others than a quiet voice does.
            for (int i = data.Offset, end = data.Offset + data.Count; i < end; i++)
            {
                // Each sample is scaled in place, and only inside the segment's Offset to Offset +
                // Count window of the shared array.
                samples[i] = Limit.Soft(samples[i] * gain);
            }
        }

        /// <summary>
        /// Sets the game's own VoiceSettings from our config. Runs at startup, whenever the voice chat starts and
        /// whenever one of the mic settings changes.
        /// </summary>
        internal static void Apply()
        {
            try
            {
                var voice = VoiceSettings.Instance;
                // With no instance yet, nothing is captured either, so the originals come from the
                // first pass that does find one.
                if (voice == null) return;

                if (!_haveOriginal)
                {
                    // The game's own values are remembered on the first pass, and a setting left on Game restores
                    // them; anything else, the effect is ours.
                    _haveOriginal = true;
                    _originalDenoise = (int)voice.DenoiseAmount;
                    _originalVad = (int)voice.VadSensitivity;
                    _originalRemoval = voice.BackgroundSoundRemovalEnabled ? 1 : 0;
                    _originalRemovalAmount = voice.BackgroundSoundRemovalAmount;
                    Plugin.Log.LogInfo($"Microphone: the game's own settings are noise removal " +
                        $"{(_originalRemoval == 1 ? _originalRemovalAmount.ToString("0.##") : "off")}, noise " +
                        $"suppression {voice.DenoiseAmount}, voice detection {voice.VadSensitivity}");
                }

                var removal = Settings.Removal.Value;
                Set(voice, "_bgSoundRemovalEnabled",
                    removal == Settings.NoiseRemoval.Off ? 0 : 1, nameof(VoiceSettings.BackgroundSoundRemovalEnabled));
                // Off keeps the game's amount but turns removal off through the flag above; Low,
                // Medium and High write 0.35, 0.65 and 1.
                Set(voice, "_bgSoundRemovalAmount", removal switch
                {
                    Settings.NoiseRemoval.Low => 0.35f,
                    Settings.NoiseRemoval.Medium => 0.65f,
                    Settings.NoiseRemoval.High => 1f,
                    _ => _originalRemovalAmount,
                }, nameof(VoiceSettings.BackgroundSoundRemovalAmount));

                var denoise = Settings.Suppression.Value;
                // Relies on the Level enum's order: Off is 1, so Off writes -1, Low 0, Moderate 1,
                // High 2 and VeryHigh 3.
                Set(voice, "_denoiseAmount",
                    denoise == Settings.Level.Game ? _originalDenoise : (int)denoise - 2,
                    nameof(VoiceSettings.DenoiseAmount));

                var detection = Settings.VoiceDetection.Value;
                // Relies on the Detection enum's order: Low writes 0, Medium 1, High 2 and
                // VeryHigh 3.
                Set(voice, "_vadSensitivity", detection == Settings.Detection.Game ? _originalVad : (int)detection - 1,
                    nameof(VoiceSettings.VadSensitivity));

                Plugin.Log.LogInfo($"Microphone: noise removal {removal}, noise suppression {voice.DenoiseAmount}, " +
                    $"voice detection {voice.VadSensitivity}, mic boost {Settings.MicBoost.Value}%");
            }
            catch (Exception e)
            {
                // A failure is only logged, so the voice chat keeps whatever values were written
                // before the throw.
                Plugin.Log.LogWarning($"Microphone: couldn't set the voice chat's filters: {e.Message}");
            }
        }

        static void Set(VoiceSettings settings, string field, object value, string? property)
        {
            var f = AccessTools.Field(typeof(VoiceSettings), field);
            // Comparing the boxed values means an unchanged setting neither writes the field nor
            // raises a property change.
            if (f is null || Equals(f.GetValue(settings), value)) return;   // only a change is written
            f.SetValue(settings, value);
            // The backing field is written directly, so the property-changed notification is
            // raised by hand to let listeners see the new value; if no such method is found, only
            // the field changes.
            AccessTools.Method(typeof(VoiceSettings), "OnPropertyChanged")?.Invoke(settings, new object[] { property! });
        }

        /// <summary>
        /// Which state the voice chat's built-in echo filter is in, for the log.
        /// </summary>
        internal static string EchoFilterState()
        {
            try
            {
                var type = AccessTools.TypeByName("Dissonance.Audio.Capture.WebRtcPreprocessingPipeline");
                var method = AccessTools.Method(type, "GetAecFilterState");
                // If the method isn't found, the state reads unknown, and an exception reads
                // unknown with the exception's type name.
                return method != null ? method.Invoke(null, null)?.ToString()! : "unknown";
            }
            catch (Exception e)
            {
                return "unknown (" + e.GetType().Name + ")";
            }
        }
    }
}
