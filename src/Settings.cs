/*
 * Binds every config entry in one place, grouped into Voices, Microphone and Mimic voices. When
 * any of the three filter settings changes, it raises MicChanged so Microphone can apply them
 * again. Mic boost takes no part in that event, because Microphone follows it on its own.
 */
using System;
using BepInEx.Configuration;

namespace TalmeTia
{
    /// <summary>
    /// The mod's config entries.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// The order is part of the mapping: Microphone writes (int)value - 2, so Game and Off must
        /// stay first and the rest must keep their order.
        /// </summary>
        internal enum Level { Game, Off, Low, Moderate, High, VeryHigh }
        internal enum NoiseRemoval { Off, Low, Medium, High }
        /// <summary>
        /// Microphone writes (int)value - 1 for anything but Game, so Low must stay at 1.
        /// </summary>
        internal enum Detection { Game, Low, Medium, High, VeryHigh }

        /// <summary>
        /// Every entry stays null until Bind runs, so nothing may read them before that.
        /// </summary>
        internal static ConfigEntry<int> LoudestVoice = null!;
        internal static ConfigEntry<bool> RememberVolumes = null!;
        internal static ConfigEntry<NoiseRemoval> Removal = null!;
        internal static ConfigEntry<Level> Suppression = null!;
        internal static ConfigEntry<Detection> VoiceDetection = null!;
        internal static ConfigEntry<int> MicBoost = null!;
        internal static ConfigEntry<bool> AutoClips = null!;
        internal static ConfigEntry<bool> ContactLines = null!;

        /// <summary>
        /// Raised only by the three filter entries below; Microphone subscribes Apply to it.
        /// </summary>
        internal static event Action? MicChanged;

        internal static void Bind(ConfigFile config)
        {
            // Read as a percentage: 300 means a slider at the top gives three times the game's
            // loudest.
            LoudestVoice = config.Bind("Voices", "Loudest voice", 300,
                new ConfigDescription("How loud a crewmate gets with their volume slider all the way up, in " +
                    "percent of the game's own loudest. From the slider's middle up, voices get louder step by step up to " +
                    "this. 100 keeps the game's own. It helps most with quiet and far-away crewmates: a voice that's " +
                    "already loud has little room left, and its peaks get rounded off. The log shows each crewmate's " +
                    "level before and after, every 30 seconds they talk.",
                    new AcceptableValueRange<int>(100, 600)));
            RememberVolumes = config.Bind("Voices", "Remember volumes", true,
                "Keep the volume you set for each crewmate, by their Steam account, for every lobby and save.");

            Removal = config.Bind("Microphone", "Noise removal", NoiseRemoval.Medium,
                "Takes background sounds out of your mic, such as fans, keyboards and traffic, with the AI noise removal built into the game's voice chat. Higher removes more, but can make your voice sound thinner.");
            Suppression = config.Bind("Microphone", "Noise suppression", Level.Game,
                "The voice chat's older, simpler noise filter. Game leaves it as the game has it.");
            VoiceDetection = config.Bind("Microphone", "Voice detection", Detection.Game,
                "How readily voice activation opens your mic: higher catches quieter speech, and more noise too. Game leaves it as the game has it. Push-to-talk doesn't use it.");
            // Once divided by 100, the range keeps the boost between 0.5x and 4x.
            MicBoost = config.Bind("Microphone", "Mic boost", 100,
                new ConfigDescription("How loud your mic is for everyone, in percent, before noise removal. Raise it if your crew says you're quiet; very high values can sound rough.",
                    new AcceptableValueRange<int>(50, 400)));

            AutoClips = config.Bind("Mimic voices", "Auto clips", true,
                "With LethalMimics: what you say in voice chat becomes the monsters' lines, the way Mirage took them: " +
                "each sentence, and short bits of a word or two, on average one every 8 seconds at most. A moon keeps up to " +
                "30 of your lines, and the next moon starts over but for the newest 6. They stay in memory, never on disk, you're " +
                "never muted, and clips recorded with LethalMimics' own key are left alone.");
            ContactLines = config.Bind("Mimic voices", "Lines on contact", true,
                "With LethalMimics, when you host: a Masked that comes within 15 m of a player tries a line right away, " +
                "as with Mirage, instead of waiting for LethalMimics' timer. LethalMimics still picks the voice and rolls its chance.");

            // Each filter setting runs Microphone.Apply again through MicChanged.
            Removal.SettingChanged += (_, __) => MicChanged?.Invoke();
            Suppression.SettingChanged += (_, __) => MicChanged?.Invoke();
            VoiceDetection.SettingChanged += (_, __) => MicChanged?.Invoke();
        }
    }
}
