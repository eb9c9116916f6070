/*
 * Raises crewmates' voices past the game's limit and remembers each crewmate's slider. After the
 * game sets voice filters, a postfix gives every player's voice source a VoiceGain from their
 * slider, and logs their levels every 30 seconds. When a crewmate joins the player list, Restore
 * sets their saved volume or lowers a MoreCompany top slider to SameAsTop. Remember then watches
 * the sliders, records changes by Steam id and writes them to a text file two seconds after the
 * last change. Load reads that file once, lazily, before either of them uses Saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalmeTia
{
    /// <summary>
    /// Lets crewmates' voices get louder than the game allows: a <see cref="VoiceGain"/> on each player's voice
    /// source follows their volume slider. Each crewmate's slider is also remembered by Steam account.
    /// </summary>
    [HarmonyPatch]
    static class VoiceVolumes
    {
        // The volumes set for crewmates, and the volume each had when they joined, by Steam id.
        static readonly Dictionary<ulong, float> Saved = new Dictionary<ulong, float>();
        /// <summary>
        /// Lets Remember tell a crewmate's starting volume apart from a change the local player
        /// made.
        /// </summary>
        static readonly Dictionary<ulong, float> Joined = new Dictionary<ulong, float>();
        /// <summary>
        /// _dirty marks unsaved changes in Saved; _changedAt is when the last change was seen, for
        /// the save delay.
        /// </summary>
        static bool _loaded, _dirty;
        static float _changedAt, _nextReport;
        const float ReportEvery = 30f;                // how often the crewmates' levels are logged

        static string FilePath => Path.Combine(Application.persistentDataPath, "TalmeTia", "volumes.txt");

        internal static bool MoreCompany =>
            Chainloader.PluginInfos.ContainsKey(Plugin.MoreCompanyGuid);

        /// <summary>
        /// The multiplier a slider at <paramref name="volume"/> gets: 1 up to the slider's middle, and from there
        /// up rising to the Loudest voice setting.
        /// </summary>
        internal static float GainFor(float volume)
        {
            // Example with Loudest voice at 300: a slider at 0.5 or below gives 1, 0.75 gives 2
            // and 1 gives 3; anything above 1 is clamped to 3.
            var top = Settings.LoudestVoice.Value / 100f;
            return 1f + (top - 1f) * Mathf.Clamp01((volume - 0.5f) / 0.5f);
        }

        /// <summary>The volume at which the slider times its multiplier is 1: as loud as the game's own loudest.</summary>
        internal static float SameAsTop()
        {
            // The result is the positive root of 2(top - 1)v² + (2 - top)v - 1 = 0. With top at 3
            // that is (1 + √17) / 8, about 0.64, and 0.64 × GainFor(0.64) = 0.64 × 1.56 ≈ 1.
            var top = Settings.LoudestVoice.Value / 100f;
            // At a Loudest voice of 100 the curve is flat and the formula would divide by zero, so
            // the slider's top already matches.
            if (top <= 1f + 0.001f) return 1f;
            // Solves volume * GainFor(volume) = 1 for volume.
            return (-(2f - top) + Mathf.Sqrt(((2f - top) * (2f - top)) + 8f * (top - 1f))) / (4f * (top - 1f));
        }

        // After the game sets each player's voice filters: each voice source's gain follows its slider.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SoundManager), "SetPlayerVoiceFilters")]
        static void Boost(SoundManager __instance)
        {
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            var volumes = __instance.playerVoiceVolumes;
            if (players is null || volumes is null) return;
            for (var i = 0; i < players.Length && i < volumes.Length; i++)
            {
                var source = players[i] != null ? players[i].currentVoiceChatAudioSource : null;
                if (source == null) continue;
                // The component is added the first time and reused afterwards, so each voice
                // source carries one VoiceGain.
                if (!source.TryGetComponent(out VoiceGain gain)) gain = source.gameObject.AddComponent<VoiceGain>();
                gain.Gain = GainFor(volumes[i]);
            }
            if (!(Time.realtimeSinceStartup >= _nextReport)) return;
            _nextReport = Time.realtimeSinceStartup + ReportEvery;
            Report(players, volumes);
        }

        /// <summary>Logs each crewmate's levels since the last report: going in, and after our gain and the limiting.</summary>
        static void Report(PlayerControllerB[] players, float[] volumes)
        {
            for (var i = 0; i < players.Length && i < volumes.Length; i++)
            {
                var source = players[i] != null ? players[i].currentVoiceChatAudioSource : null;
                if (source == null || !source.TryGetComponent(out VoiceGain gain)) continue;
                var levels = gain.TakeLevels();
                // Nobody talked: nothing to log.
                if (levels.Samples == 0) continue;
                var before = Math.Sqrt(levels.In / levels.Samples);
                var after = Math.Sqrt(levels.Out / levels.Samples);
                // The change in decibels is 20·log10(after / before): an after twice the before
                // logs +6.0 dB.
                Plugin.Log.LogInfo(FormattableString.Invariant($"Voices: {players[i].playerUsername}: slider {volumes[i]:0.00}, boost {gain.Gain:0.0}x; speech {before:0.000} -> {after:0.000} ({20.0 * Math.Log10(after / before):+0.0;-0.0;0.0} dB), peaks {levels.InPeak:0.00} -> {levels.OutPeak:0.00}, {100.0 * levels.Limited / levels.Samples:0}% limited"));
            }
        }

        // Runs last, after MoreCompany's own, so the volume set here stays.
        [HarmonyPostfix]
        [HarmonyAfter(Plugin.MoreCompanyGuid)]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(QuickMenuManager), "AddUserToPlayerList")]
        static void Restore(QuickMenuManager __instance, ulong steamId, string playerName, int playerObjectId)
        {
            var slots = __instance.playerListSlots;
            var volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            // A Steam id of 0 has nothing to look up, and the slot index must fit both arrays.
            if (steamId == 0 || slots is null || volumes is null) return;
            if (playerObjectId < 0 || playerObjectId >= slots.Length || playerObjectId >= volumes.Length) return;
            Load();
            float want;
            string reason;
            // A saved volume wins whenever remembering is on. Otherwise, only a MoreCompany slider
            // at its top is lowered, and only when Loudest voice is above 100.
            if (Settings.RememberVolumes.Value && Saved.TryGetValue(steamId, out want)) reason = "the volume you set";
            else if (MoreCompany && volumes[playerObjectId] > 0.99f && Settings.LoudestVoice.Value > 100)
            {
                // With no saved volume, a crewmate who joins at the slider's top is brought down to where they're
                // as loud as the game's loudest, so the Loudest voice setting has room to raise them from.
                want = SameAsTop();
                reason = "the game's loudest, with room above";
            }
            else
            {
                // The volume stays as the game set it, but is recorded so Remember treats it as
                // the baseline rather than as a change.
                Joined[steamId] = volumes[playerObjectId];
                return;
            }
            // The real volume and the baseline change together, so the next Remember pass finds no
            // difference and saves nothing.
            volumes[playerObjectId] = want;
            Joined[steamId] = want;
            var slider = slots[playerObjectId]?.volumeSlider;
            // Moves the slider to match without invoking its onValueChanged callback.
            if (slider != null) slider.SetValueWithoutNotify(SliderValue(slider, want));
            Plugin.Log.LogInfo($"Voices: {playerName} starts at {reason}, {(want <= 0f ? "muted" : want.ToString("0.##", CultureInfo.InvariantCulture))} on the slider");
        }

        // The slider position for a volume: with MoreCompany the slider spans 0..1 over its range, otherwise it's scaled by its maximum.
        static float SliderValue(Slider slider, float volume)
        {
            if (volume <= 0f) return slider.minValue;
            // Example: with MoreCompany and a slider from 0 to 2, a volume of 0.64 sits at 1.28;
            // without MoreCompany and a maximum of 1, it sits at 0.64.
            return MoreCompany ? Mathf.Lerp(slider.minValue, slider.maxValue, volume) : volume * slider.maxValue;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(QuickMenuManager), "Update")]
        static void Remember(QuickMenuManager __instance)
        {
            var slots = __instance.playerListSlots;
            var volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (!Settings.RememberVolumes.Value || slots is null || volumes is null || local == null) return;
            Load();
            for (var i = 0; i < slots.Length && i < volumes.Length; i++)
            {
                var slot = slots[i];
                if (slot is null || !slot.isConnected || slot.playerSteamId == 0 || slot.playerSteamId == local.playerSteamId) continue;
                var now = volumes[i];
                // With neither a saved nor a starting volume, 0.5 is taken as the starting point.
                var had = Saved.TryGetValue(slot.playerSteamId, out var recorded) ? recorded
                    : Joined.TryGetValue(slot.playerSteamId, out var starter) ? starter : 0.5f;
                // Differences below 0.005 are ignored, so tiny float differences don't mark the
                // file as changed.
                if (Mathf.Abs(had - now) < 0.005f) continue;
                Saved[slot.playerSteamId] = now;
                _dirty = true;
                _changedAt = Time.realtimeSinceStartup;
            }
            // Each change pushes _changedAt forward, so a slider being dragged is written once,
            // two seconds after it stops.
            if (_dirty && Time.realtimeSinceStartup - _changedAt > 2f) SaveNow();
        }

        static void Load()
        {
            if (_loaded) return;
            // Set before reading, so a failed read is not retried and Saved keeps whatever was
            // parsed.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var cut = line.IndexOf('=');
                    // Lines have the form id=volume; a line without '=' after its first character,
                    // or with either half unparsable, is skipped.
                    if (cut > 0 && ulong.TryParse(line.Substring(0, cut), out var steam) &&
                        float.TryParse(line.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var volume))
                        Saved[steam] = volume;
                }
                Plugin.Log.LogInfo($"Voices: {Saved.Count} crewmates' volumes kept");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Voices: couldn't read the kept volumes: {e.Message}"); }
        }

        internal static void SaveNow()
        {
            if (!_dirty) return;
            // Cleared before writing, so a failed write is only retried after another change marks
            // the volumes dirty again.
            _dirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var lines = new List<string>(Saved.Count);
                // Volumes are kept to three decimals in invariant culture, matching how Load
                // parses them.
                foreach (var pair in Saved) lines.Add(pair.Key + "=" + pair.Value.ToString("0.###", CultureInfo.InvariantCulture));
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Voices: couldn't keep the volumes: {e.Message}"); }
        }
    }
}
