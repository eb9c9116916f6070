/*
 * When LethalMimics is loaded, this patches its owner-weighing method. A player whose voice a
 * monster might borrow then drops out whenever another living player, close enough for the monster
 * to hear, stands within 8 m of them. Register checks the method's exact shape before patching. It
 * also looks up LethalMimics' own HearingRange entry once, so the postfix can read its live value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TalmeTia
{
    /// <summary>
    /// With LethalMimics: a monster doesn't speak in a player's voice while another player within its hearing
    /// range stands beside that player.
    /// </summary>
    static class MimicPick
    {
        /// <summary>
        /// Compared as squared distances, so 8 becomes 64.
        /// </summary>
        const float Beside = 8f;        // how close to the voice's owner counts as beside them
        const float Hearing = 35f;      // used when LethalMimics' HearingRange isn't found
        /// <summary>
        /// Read through its Value on every call, so a change to LethalMimics' HearingRange takes
        /// effect without registering again.
        /// </summary>
        static ConfigEntry<float>? _range;

        internal static void Register(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(AutoClips.MimicsGuid, out var info) || info.Instance == null) return;
            var manager = info.Instance.GetType().Assembly.GetType("LethalMimics.MimicManager");
            var ownerWeight = manager != null
                ? AccessTools.Method(manager, "OwnerWeight", new[] { typeof(EnemyAI), typeof(ulong), typeof(List<PlayerControllerB>) }) : null;
            var parameters = ownerWeight?.GetParameters();
            // Harmony hands postfix arguments over by parameter name, so the names must be enemy,
            // owner and alive for NotBeside to receive them.
            if (ownerWeight is null || ownerWeight.ReturnType != typeof(float) ||
                parameters![0].Name != "enemy" || parameters[1].Name != "owner" || parameters[2].Name != "alive")
            {
                Plugin.Log.LogWarning($"Mimic voices: this LethalMimics ({info.Metadata.Version}) works " +
                    "differently from 1.0.1, so it picks voices by itself");
                return;
            }
            info.Instance.Config.TryGetEntry("Mimics (host only)", "HearingRange", out _range);
            harmony.Patch(ownerWeight, postfix: new HarmonyMethod(typeof(MimicPick), nameof(NotBeside)));
        }

        /// <summary>
        /// After LethalMimics weighs a voice's owner: the weight goes to 0 when another living player, within the
        /// monster's hearing range, is beside the owner.
        /// </summary>
        static void NotBeside(EnemyAI enemy, ulong owner, List<PlayerControllerB> alive, ref float __result)
        {
            if (__result <= 0f || enemy == null || alive is null) return;

            PlayerControllerB? chosen = null;
            foreach (var player in alive)
            {
                // There is no break: if two entries share the client id, the last one wins.
                if (player != null && player.actualClientId == owner) chosen = player;
            }
            if (chosen == null) return;                   // the owner isn't among the living: leave it as it is

            var hearing = _range?.Value ?? Hearing;
            var at = enemy.transform.position;
            var with = chosen.transform.position;
            foreach (var other in alive)
            {
                if (other == null || other == chosen) continue;
                // Example with the default 35 m: a player 20 m from the monster and 5 m from the
                // owner passes both tests and sets the weight to 0; a player 40 m from the monster
                // is skipped however close they stand to the owner.
                if ((other.transform.position - at).sqrMagnitude > hearing * hearing) continue;   // out of the monster's hearing
                if ((other.transform.position - with).sqrMagnitude >= Beside * Beside) continue;  // not beside the owner
                __result = 0f;
                return;
            }
        }
    }
}
