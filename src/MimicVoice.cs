/*
 * Hooks LethalMimics' emitter Play so a monster's copy of a voice sounds like the player it came
 * from. When MoreCompany is present, a prefix scales the requested volume by that player's slider.
 * A postfix puts a VoiceGain at GainFor(slider) on the emitter's audio source, copies the owner's
 * spread and turns on reverb where the owner's voice uses it. Any exception in the postfix sets
 * _failed, which switches off both halves for the rest of the session.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TalmeTia
{
    /// <summary>
    /// LethalMimics speaks a monster's line from a clip of someone's voice. This matches that line to the person:
    /// with MoreCompany at their volume slider, with the same gain their voice gets, with their voice's spread, and
    /// with reverb where their voice has it.
    /// </summary>
    static class MimicVoice
    {
        /// <summary>
        /// The emitter's AudioSource field, read from each instance in Match.
        /// </summary>
        static FieldInfo? _source;
        static FieldInfo? _occludeSource;  // OccludeAudio's own, non-public audio source
        static bool _failed;               // set once matching has failed: it stops from then on

        internal static void Register(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(AutoClips.MimicsGuid, out var info) || info.Instance == null) return;
            var emitter = info.Instance.GetType().Assembly.GetType("LethalMimics.MimicEmitter");
            var play = emitter != null
                ? AccessTools.Method(emitter, "Play") : null;
            var parameters = play?.GetParameters();
            _source = emitter != null ? AccessTools.Field(emitter, "source") : null;   // AudioSource
            _occludeSource = AccessTools.Field(typeof(OccludeAudio), "thisAudio");
            // Slider takes volume by ref and owner by name, so both must exist with these types;
            // the fields are checked too because Match reads them by reflection.
            if (play is null || _source is null || _source.FieldType != typeof(AudioSource) || _occludeSource is null ||
                !Array.Exists(parameters!, parameter => parameter.Name == "volume" && parameter.ParameterType == typeof(float)) ||
                !Array.Exists(parameters, parameter => parameter.Name == "owner" && parameter.ParameterType == typeof(PlayerControllerB)))
            {
                // A patch on the right name but the wrong signature would not fail loudly, so none of it is patched.
                Plugin.Log.LogWarning(
                    $"Mimic voices: this LethalMimics ({info.Metadata.Version}) works differently from 1.0.1, so " +
                    $"a monster's copy of a voice isn't matched to the real one");
                return;
            }
            harmony.Patch(play,
                prefix: new HarmonyMethod(typeof(MimicVoice), nameof(Slider)),
                postfix: new HarmonyMethod(typeof(MimicVoice), nameof(Match)));
        }

        /// <summary>What the game's volumes say <paramref name="owner"/>'s voice should be heard at, if that's known.</summary>
        static bool Volume(PlayerControllerB? owner, out float slider)
        {
            // On any false return, slider stays 1.
            slider = 1f;
            var volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            if (owner == null || volumes is null) return false;
            // The game's voice volumes are indexed by playerClientId.
            var client = (int)owner.playerClientId;
            // An id outside the array returns false rather than throwing.
            if (!(client >= 0 && client < volumes.Length)) return false;
            slider = volumes[client];
            return true;
        }

        static void Slider(ref float volume, PlayerControllerB owner)
        {
            // Without MoreCompany the volume passes through unchanged. With it, a slider of 0.8
            // turns volume 1 into 0.8, and a slider above 1 is clamped so the volume stays as it
            // was.
            if (!_failed && VoiceVolumes.MoreCompany && Volume(owner, out var slider))
                volume *= Mathf.Clamp01(slider);
        }

        static void Match(object __instance, PlayerControllerB owner)
        {
            if (_failed) return;
            try
            {
                // The monster's source gets the same gain the owner's voice gets.
                var source = (AudioSource?)_source!.GetValue(__instance);
                if (source == null || !Volume(owner, out var slider)) return;
                if (!source.TryGetComponent(out VoiceGain loudness)) loudness = source.gameObject.AddComponent<VoiceGain>();
                // Uses the same curve as the real voice, so with Loudest voice at 300 a slider at
                // 0.75 gives 2x.
                loudness.Gain = VoiceVolumes.GainFor(slider);

                var voice = owner.currentVoiceChatAudioSource;
                if (voice == null) return;         // no voice source to match

                // Their spread, so the line carries like their voice did.
                source.spread = voice.spread;
                // Reverb is only ever switched on, never off, and only while the monster's
                // OccludeAudio still has no audio source in its non-public field.
                if (voice.TryGetComponent<OccludeAudio>(out var voiceOcclude) && voiceOcclude.useReverb &&
                    source.TryGetComponent<OccludeAudio>(out var sourceOcclude) && !sourceOcclude.useReverb &&
                    (AudioSource)_occludeSource!.GetValue(sourceOcclude)! == null)
                    sourceOcclude.useReverb = true;   // reverb, as their voice has it
            }
            catch (Exception e)
            {
                // From here on, Slider and Match both return at once, so the error is logged just
                // once.
                _failed = true;
                Plugin.Log.LogError($"Mimic voices: matching a monster's copy to the real voice stopped: {e}");
            }
        }
    }
}
