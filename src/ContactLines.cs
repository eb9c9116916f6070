/*
 * On the server, every quarter second during a round, walks the spawned enemies and, for one that
 * LethalMimics counts as a mimic and that has just come close to a living player on its side of
 * the entrance, writes the current time into the manager's next-line table so it speaks at once.
 * Near holds the enemies that were close on the last walk, so only the step from far to close
 * triggers; Last holds when each enemy was triggered, so it must wait before it can be triggered
 * again. Both are cleared whenever the host is not in a round, and any failure turns the feature
 * off for the session.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TalmeTia;

/// On the server, makes a mimic that comes within range of a living player on the same side of the
/// entrance try a line right away, by setting its next line time in LethalMimics' manager to now.
/// The same monster isn't asked again for a while.
internal static class ContactLines
{
    private const float Range = 15f;          // m, a straight-line check against players on the same side, inside or out
    private const float Again = 20f;          // s, before the same monster is asked again
    private const float Every = 0.25f;        // s, between walking the monsters

    private static bool _ready, _failed;
    private static PropertyInfo _manager;
    private static FieldInfo _next;
    private static MethodInfo _isMimic;
    private static float _nextCheck;

    internal static void Tick()
    {
        // Throttles the walk to every quarter second of real time.
        if (_failed || !Settings.ContactLines.Value || Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + Every;
        try
        {
            var net = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            // Clients, orbit and missing game objects clear the tracking so the next round starts
            // fresh.
            if (net == null || !net.IsServer || round == null || round.inShipPhase || RoundManager.Instance == null)
            {
                Near.Clear();
                Last.Clear();
                return;
            }
            if (!_ready && !Prepare()) return;

            var manager = _manager.GetValue(null);
            if (manager == null) return;
            // The manager's own dictionary, so writing to it changes that manager's schedule.
            var next = (Dictionary<EnemyAI, float>)_next.GetValue(manager);
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                var close = Close(round, enemy);
                // The reflected IsMimic call comes last, so it runs only for an enemy that has
                // just come close and is past its wait.
                if (close && !Near.Contains(enemy) && (!Last.TryGetValue(enemy, out var said) || Time.time - said >= Again) && (bool)_isMimic.Invoke(manager, [enemy]))
                {
                    next[enemy] = Time.time; // its next line is due now
                    Last[enemy] = Time.time;
                    Plugin.Log.LogInfo($"Mimic voices: a {enemy.enemyType?.enemyName ?? "monster"} came within " +
                        $"{Range:0} m of a player, so it tries a line now");
                }
                // Tracked for every live enemy, mimic or not, so an enemy must move out of range
                // before it can trigger again.
                if (close) Near.Add(enemy);
                else Near.Remove(enemy);
            }
        }
        catch (System.Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError($"Mimic voices: lines on contact stopped: {ex}");
        }
    }

    private static bool Close(StartOfRound round, EnemyAI enemy)
    {
        var position = enemy.transform.position;
        foreach (var player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            // Players on the other side of the entrance never count, however near in straight
            // line.
            if (player.isInsideFactory != !enemy.isOutside) continue;
            // Compares squared distances, 225 against the squared gap, to avoid a square root.
            if ((player.transform.position - position).sqrMagnitude <= Range * Range) return true;
        }
        return false;
    }

    private static bool Prepare()
    {
        _ready = true;
        if (!Chainloader.PluginInfos.TryGetValue(AutoClips.MimicsGuid, out var info) || info.Instance == null)
        {
            _failed = true;
            return false;
        }
        var type = info.Instance.GetType().Assembly.GetType("LethalMimics.MimicManager");
        _manager = type != null ? AccessTools.Property(type, "Instance") : null;
        _next = type != null ? AccessTools.Field(type, "nextMimicTime") : null;
        _isMimic = type != null ? AccessTools.Method(type, "IsMimic", [typeof(EnemyAI)]) : null;
        // The field type is checked so that the cast in Tick holds.
        if (_manager == null || _next == null || _next.FieldType != typeof(Dictionary<EnemyAI, float>) || _isMimic == null)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Mimic voices: this LethalMimics ({info.Metadata.Version}) works differently " +
                                  $"from 1.0.1, so lines on contact are off");
            return false;
        }
        return true;
    }

    private static readonly HashSet<EnemyAI> Near = new();
    private static readonly Dictionary<EnemyAI, float> Last = new();
}
