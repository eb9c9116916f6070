/*
 * Adjusts the local microphone in two ways. A Harmony prefix on the voice chat's preprocessing
 * pipeline scales each raw mic frame in place before the pipeline reads it. Apply writes the noise
 * removal, noise suppression and voice detection choices into Dissonance's VoiceSettings. Register
 * reads the Settings entries and hooks their change events, so it has to run after Settings.Bind.
 * Apply then runs at once, after each DissonanceComms.Start, and on each microphone setting
 * change, and its first successful run records the game's own values so a "Game" choice can
 * restore them.
 */
using System;
using Dissonance;
using HarmonyLib;

namespace TalmeTia;

/// <summary>
/// The microphone side of the voice chat: a boost on the raw mic frames, and the voice chat's
/// own noise removal, noise suppression and voice detection set from this mod's settings.
/// </summary>
internal static class Microphone
{
    /// <summary>
    /// Gain factor that Boost reads on the voice chat's thread; 1.0 means no change, and it is
    /// replaced whenever Mic boost changes.
    /// </summary>
    private static float _boost = 1.0f;

    internal static void Register(Harmony harmony)
    {
        var pipeline = AccessTools.TypeByName("Dissonance.Audio.Capture.BasePreprocessingPipeline");
        // The pipeline implements ReceiveMicrophoneData explicitly, so the method is looked up by
        // its name including the interface.
        var method = pipeline != null
            ? AccessTools.Method(pipeline, "Dissonance.Audio.Capture.IMicrophoneSubscriber.ReceiveMicrophoneData")
            : null;
        if (method == null)
        {
            Plugin.Log.LogWarning("Microphone: the voice chat's mic input wasn't found, so Mic boost is off");
        }
        else
        {
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Microphone), nameof(Boost)));
        }

        // the settings are applied again once the voice chat starts
        var start = AccessTools.Method(typeof(DissonanceComms), "Start");
        if (start != null) harmony.Patch(start, postfix: new HarmonyMethod(typeof(Microphone), nameof(Apply)));

        // Percent to factor: a Mic boost of 150 gives 1.5, and the allowed 50 to 400 gives 0.5 to
        // 4.
        _boost = Settings.MicBoost.Value / 100f;
        Settings.MicBoost.SettingChanged += (_, _) => _boost = Settings.MicBoost.Value / 100f;
        Settings.MicChanged += Apply;
        Apply();
    }

    // manual mic boost, in the voice chat's own frames, through the soft limiter so it doesn't clip
    private static void Boost(ArraySegment<float> data)
    {
        var gain = _boost;
        var array = data.Array;
        // A gain within 1% of 1.0 counts as no boost and leaves the frame untouched.
        if (array == null || (gain > 0.99f && gain < 1.01f)) return;
        // Each sample is scaled and passed through Limit.Soft in place, so the pipeline reads the
        // boosted values; at gain 1.5 a sample of 0.4 becomes Limit.Soft(0.6).
        for (var i = data.Offset + data.Count; i-- > data.Offset;) array[i] = Limit.Soft(array[i] * gain);
    }

    // what the game held when this first ran, so "Game" can put it back
    private static bool _haveOriginal;
    private static int _originalDenoise;
    private static int _originalVad;
    private static int _originalRemoval;
    private static float _originalRemovalAmount;

    internal static void Apply()
    {
        try
        {
            var settings = Dissonance.Config.VoiceSettings.Instance;
            if (settings == null) return;
            // Only the first call that finds VoiceSettings records the originals, since later
            // calls would otherwise record this mod's own values.
            if (!_haveOriginal)
            {
                _haveOriginal = true;
                _originalDenoise = (int)settings.DenoiseAmount;
                _originalVad = (int)settings.VadSensitivity;
                _originalRemoval = settings.BackgroundSoundRemovalEnabled ? 1 : 0;
                _originalRemovalAmount = settings.BackgroundSoundRemovalAmount;
                Plugin.Log.LogInfo($"Microphone: the game's own settings are noise removal {(_originalRemoval == 1 ? _originalRemovalAmount.ToString("0.##") : "off")}, noise suppression {settings.DenoiseAmount}, voice detection {settings.VadSensitivity}");
            }

            var removal = Settings.Removal.Value;
            Set(settings, "_bgSoundRemovalEnabled", removal != Settings.NoiseRemoval.Off ? 1 : 0, nameof(Dissonance.Config.VoiceSettings.BackgroundSoundRemovalEnabled));
            // Off writes back the recorded original amount, while the enabled flag above is set to
            // 0.
            Set(settings, "_bgSoundRemovalAmount", removal switch
            {
                Settings.NoiseRemoval.High => 1f,
                Settings.NoiseRemoval.Medium => 0.65f,
                Settings.NoiseRemoval.Low => 0.35f,
                _ => _originalRemovalAmount,
            }, nameof(Dissonance.Config.VoiceSettings.BackgroundSoundRemovalAmount));

            var suppression = Settings.Suppression.Value;
            // Level maps to Dissonance's values by position: Off gives -1, Low 0, Moderate 1, High
            // 2, VeryHigh 3.
            Set(settings, "_denoiseAmount", suppression == Settings.Level.Game ? _originalDenoise : (int)suppression - 2,
                nameof(Dissonance.Config.VoiceSettings.DenoiseAmount));
            var detection = Settings.VoiceDetection.Value;
            // Detection works the same way: Low gives 0, Medium 1, High 2, VeryHigh 3.
            Set(settings, "_vadSensitivity", detection == Settings.Detection.Game ? _originalVad : (int)detection - 1,
                nameof(Dissonance.Config.VoiceSettings.VadSensitivity));
            Plugin.Log.LogInfo($"Microphone: noise removal {removal}, noise suppression {settings.DenoiseAmount}, voice detection {settings.VadSensitivity}, mic boost {Settings.MicBoost.Value}%");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Microphone: couldn't set the voice chat's filters: {e.Message}");
        }
    }

    // raw field plus OnPropertyChanged, so the change takes effect
    private static void Set(Dissonance.Config.VoiceSettings settings, string field, object value, string property)
    {
        var info = AccessTools.Field(typeof(Dissonance.Config.VoiceSettings), field);
        // An unchanged value returns early, so no change notification is raised.
        if (info == null || Equals(info.GetValue(settings), value)) return;
        info.SetValue(settings, value);
        // The value went straight into the field, so the change notification is raised by hand
        // with the property's public name for listeners on VoiceSettings to pick it up.
        AccessTools.Method(typeof(Dissonance.Config.VoiceSettings), "OnPropertyChanged")?.Invoke(settings, new object[] { property });
    }

    // the state of the voice chat's own echo filter; "unknown" if the method isn't there
    internal static string EchoFilterState()
    {
        try
        {
            var pipeline = AccessTools.TypeByName("Dissonance.Audio.Capture.WebRtcPreprocessingPipeline");
            var method = AccessTools.Method(pipeline, "GetAecFilterState");
            // GetAecFilterState is called as a static method with no arguments; a null result
            // comes back as null, not "unknown".
            return method != null ? method.Invoke(null, null)?.ToString() : "unknown";
        }
        catch (Exception e)
        {
            return "unknown (" + e.GetType().Name + ")";
        }
    }
}
