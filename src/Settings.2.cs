/*
 * Holds the mod's configuration entries, which Bind ties to BepInEx's config file under the
 * Voices, Microphone and Mimic voices sections. It raises MicChanged when any of the three
 * microphone filter choices changes. Other code reads the static entries directly, so Bind has to
 * run before any of them is used.
 */
using System;
using BepInEx.Configuration;

namespace TalmeTia;

internal static class Settings
{
    internal static ConfigEntry<int> LoudestVoice;
    internal static ConfigEntry<bool> RememberVolumes;
    internal static ConfigEntry<NoiseRemoval> Removal;
    internal static ConfigEntry<Level> Suppression;
    internal static ConfigEntry<Detection> VoiceDetection;
    internal static ConfigEntry<int> MicBoost;
    internal static ConfigEntry<bool> AutoClips;
    internal static ConfigEntry<bool> ContactLines;

    // noise removal, noise suppression and voice detection are written into Dissonance's own
    // VoiceSettings.Instance
    internal enum NoiseRemoval { Off, Low, Medium, High }
    /// <summary>
    /// Microphone.Apply relies on the order of these members and subtracts 2 from the numeric
    /// value, so Off maps to -1 and VeryHigh to 3; reordering them changes what is written.
    /// </summary>
    internal enum Level { Game, Off, Low, Moderate, High, VeryHigh }
    /// <summary>
    /// Apply subtracts 1 here, so Low maps to 0 and VeryHigh to 3.
    /// </summary>
    internal enum Detection { Game, Low, Medium, High, VeryHigh }

    /// <summary>
    /// Raised after a noise removal, noise suppression or voice detection change, and
    /// Microphone.Apply subscribes to it; Mic boost doesn't raise it, since Microphone listens to
    /// that entry itself.
    /// </summary>
    internal static event Action MicChanged;

    internal static void Bind(ConfigFile config)
    {
        // AcceptableValueRange has BepInEx clamp any value outside 100 to 600.
        LoudestVoice = config.Bind("Voices", "Loudest voice", 300, new ConfigDescription(
            "How loud a crewmate gets with their volume slider all the way up, in percent of the game's own loudest. From the slider's middle up, voices get louder step by step up to this. 100 keeps the game's own. It helps most with quiet and far-away crewmates: a voice that's already loud has little room left, and its peaks get rounded off. The log shows each crewmate's level before and after, every 30 seconds they talk.",
            new AcceptableValueRange<int>(100, 600)));
        RememberVolumes = config.Bind("Voices", "Remember volumes", true, "Keep the volume you set for each crewmate, by their Steam account, for every lobby and save.");
        Removal = config.Bind("Microphone", "Noise removal", NoiseRemoval.Medium,
            "Takes background sounds out of your mic, such as fans, keyboards and traffic, with the AI noise removal built into the game's voice chat. Higher removes more, but can make your voice sound thinner.");
        Suppression = config.Bind("Microphone", "Noise suppression", Level.Game,
            "The voice chat's older, simpler noise filter. Game leaves it as the game has it.");
        VoiceDetection = config.Bind("Microphone", "Voice detection", Detection.Game,
            "How readily voice activation opens your mic: higher catches quieter speech, and more noise too. Game leaves it as the game has it. Push-to-talk doesn't use it.");
        // Kept to 50 to 400 percent, which Microphone divides by 100 into a gain of 0.5 to 4.
        MicBoost = config.Bind("Microphone", "Mic boost", 100, new ConfigDescription(
            "How loud your mic is for everyone, in percent, before noise removal. Raise it if your crew says you're quiet; very high values can sound rough.",
            new AcceptableValueRange<int>(50, 400)));
        // Read by AutoClips.Tick on every Update; turning it off stops capturing but keeps the
        // voice chat subscription.
        AutoClips = config.Bind("Mimic voices", "Auto clips", true,
            "With LethalMimics: what you say in voice chat becomes the monsters' lines, the way Mirage took them: each sentence, and short bits of a word or two, on average one every 8 seconds at most. A moon keeps up to 30 of your lines, and the next moon starts over but for the newest 6. They stay in memory, never on disk, you're never muted, and clips recorded with LethalMimics' own key are left alone.");
        // Read by ContactLines.Tick at each check, so it can be switched off or on while the game
        // runs.
        ContactLines = config.Bind("Mimic voices", "Lines on contact", true,
            "With LethalMimics, when you host: a Masked that comes within 15 m of a player tries a line right away, as with Mirage, instead of waiting for LethalMimics' timer. LethalMimics still picks the voice and rolls its chance.");

        // a change to one of these takes effect at once
        Removal.SettingChanged += (_, _) => MicChanged?.Invoke();
        Suppression.SettingChanged += (_, _) => MicChanged?.Invoke();
        VoiceDetection.SettingChanged += (_, _) => MicChanged?.Invoke();
    }
}
