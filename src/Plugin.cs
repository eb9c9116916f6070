/*
 * BepInEx entry point: binds the config, registers each feature through its own guarded call, and
 * calls AutoClips.Tick and ContactLines.Tick every frame. The soft dependencies make BepInEx load
 * MoreCompany and LethalMimics first when present. The registrations need that, since they look
 * those plugins up during Awake.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TalmeTia
{
    [BepInPlugin(Guid, "TalmeTia", Version)]
    [BepInDependency(MoreCompanyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(AutoClips.MimicsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "talmetia", Version = "1.1.3", MoreCompanyGuid = "me.swipez.melonloader.morecompany";
        internal static ManualLogSource Log = null!;

        void Awake()
        {
            Log = Logger;
            // Comes first because the registrations read config values such as Mic boost.
            Settings.Bind(Config);
            var harmony = new Harmony(Guid);
            // Each feature stands on its own: one that doesn't take hold switches itself off with a log line
            // instead of taking the others with it.
            Apply("VoiceVolumes", () => harmony.PatchAll(typeof(VoiceVolumes)));
            Apply("Microphone", () => Microphone.Register(harmony));
            Apply("MimicVoice", () => MimicVoice.Register(harmony));
            Apply("MimicPick", () => MimicPick.Register(harmony));
            Log.LogInfo($"TalmeTia {Version} loaded");
            // Logs the echo filter's state once, 60 seconds after loading.
            Invoke(nameof(LogEchoFilter), 60);
        }

        void LogEchoFilter()
        {
            Log.LogInfo($"Microphone: the voice chat's echo filter is {Microphone.EchoFilterState()}");
        }

        static void Apply(string name, Action patch)
        {
            try
            {
                patch();
            }
            catch (Exception e)
            {
                Log.LogError($"{name} couldn't be set up, so it's off: {e}");
            }
        }

        void Update()
        {
            AutoClips.Tick();
            ContactLines.Tick();
        }

        /// <summary>
        /// Writes any volume changes still waiting out the two-second delay in Remember.
        /// </summary>
        void OnApplicationQuit() => VoiceVolumes.SaveNow();
    }
}
