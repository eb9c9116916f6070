using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TalmeTia;

[BepInPlugin(Guid, "TalmeTia", Version)]
[BepInDependency(MoreCompanyGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "talmetia";
    internal const string Version = "1.1.0";
    internal const string MoreCompanyGuid = "me.swipez.melonloader.morecompany";

    internal static BepInEx.Logging.ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        // Settings are bound first, because both setups below read them.
        Settings.Bind(Config);

        var harmony = new Harmony(Guid);
        // each of these patches different parts of the game, so one failing (say, an update
        // renaming a method) shouldn't take the rest with it
        Apply("VoiceVolumes", () => harmony.PatchAll(typeof(VoiceVolumes)));
        Apply("Microphone", () => Microphone.Register(harmony));
        Log.LogInfo($"TalmeTia {Version} loaded");

        // MonoBehaviour.Invoke calls LogEchoFilter by name, once, 60 s after Awake.
        Invoke(nameof(LogEchoFilter), 60f);
    }

    private void LogEchoFilter()
    {
        Log.LogInfo($"Microphone: the voice chat's echo filter is {Microphone.EchoFilterState()}");
    }

    private static void Apply(string name, Action patch)
    {
        try { patch(); }
        catch (Exception e) { Log.LogError($"{name} couldn't be set up, so it's off: {e}"); }
    }

    /// <summary>
    /// Runs every frame. Each tick returns early when its setting is off and catches its own
    /// errors.
    /// </summary>
    private void Update()
    {
        AutoClips.Tick();     // LethalMimics' clips, made from your own voice
        ContactLines.Tick();  // and LethalMimics' lines, asked for when a mimic is within 15 m
    }

    /// <summary>
    /// The remembered volumes are also saved when the game closes.
    /// </summary>
    private void OnApplicationQuit() => VoiceVolumes.SaveNow();
}
