using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;

namespace TalmeTia;

/// <summary>
/// Asks LethalMimics for a line as soon as a mimic comes near a player, rather than only when
/// its own timer has run out. Only the host does this, four times a second, and at most once
/// every 20 s per monster. LethalMimics still does all the deciding: which voice, and whether
/// a line is said at all.
/// </summary>
internal static class ContactLines
{
    private const float Range = 15f;
    private const float Again = 20f;   // at most once per 20 s per monster
    private const float Every = 0.25f; // how often this checks

    private static bool _ready;
    private static bool _failed;
    private static PropertyInfo _manager;
    private static FieldInfo _next;
    private static MethodInfo _isMimic;

    // monsters already inside Range, so one approach is one ask even while several players pass close
    private static readonly HashSet<EnemyAI> Near = new();
    /// <summary>
    /// Stored in Time.time, the same clock as the values written into LethalMimics' timer.
    /// </summary>
    private static readonly Dictionary<EnemyAI, float> Last = new();
    private static float _nextCheck;

    internal static void Tick()
    {
        // Throttled on real time. _nextCheck moves on even when the checks below end early.
        if (_failed || !Settings.ContactLines.Value || Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + Every;
        try
        {
            var network = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            // Runs only on the host and only on a moon. Otherwise both sets are emptied, so the
            // next landing starts fresh.
            if (network == null || !network.IsServer || round == null || round.inShipPhase
                || RoundManager.Instance == null)
            {
                Near.Clear();
                Last.Clear();
                return;
            }
            if (!_ready && !Prepare()) return;
            var manager = _manager.GetValue(null);
            if (manager == null) return;
            // Prepare checked this field's exact type, so the cast holds.
            var next = (Dictionary<EnemyAI, float>)_next.GetValue(manager);

            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                var close = Close(round, enemy);
                // A line is asked for only when a monster enters Range, not while it stays there.
                if (close && !Near.Contains(enemy))
                {
                    if (!Last.TryGetValue(enemy, out var last) || Time.time - last >= Again)
                    {
                        if ((bool)_isMimic.Invoke(manager, new object[] { enemy }))
                        {
                            // LethalMimics only rolls once its own timer is due; this makes it due now
                            next[enemy] = Time.time;
                            Last[enemy] = Time.time;
                            Plugin.Log.LogInfo($"Mimic voices: a {enemy.enemyType?.enemyName ?? "monster"} came within {Range:0} m of a player, so it tries a line now");
                        }
                    }
                }
                // Dead monsters are skipped before this, so they stay in Near until the sets are
                // cleared.
                if (close) Near.Add(enemy); else Near.Remove(enemy);
            }
        }
        catch (System.Exception e)
        {
            _failed = true;
            Plugin.Log.LogError($"Mimic voices: lines on contact stopped: {e}");
        }
    }

    // a living, controlled player within Range, on the same side of the facility's walls
    private static bool Close(StartOfRound round, EnemyAI enemy)
    {
        var place = enemy.transform.position;
        foreach (var player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            // Skips a player who is inside while the monster is outside, or the other way round.
            if (player.isInsideFactory != !enemy.isOutside) continue;
            // Squared distances avoid a square root: 15 m gives 225.
            if ((player.transform.position - place).sqrMagnitude <= Range * Range) return true;
        }
        return false;
    }

    private static bool Prepare()
    {
        _ready = true;
        // If LethalMimics is not installed, this is off for good, without a log line.
        if (!Chainloader.PluginInfos.TryGetValue("brant.LethalMimics", out var info) || info.Instance == null)
        {
            _failed = true;
            return false;
        }
        var manager = info.Instance.GetType().Assembly.GetType("LethalMimics.MimicManager");
        _manager = manager != null ? AccessTools.Property(manager, "Instance") : null;
        _next = manager != null ? AccessTools.Field(manager, "nextMimicTime") : null;
        _isMimic = manager != null ? AccessTools.Method(manager, "IsMimic", new[] { typeof(EnemyAI) }) : null;
        // The exact dictionary type is required, since Tick writes into it directly.
        if (_manager == null || _next == null || _next.FieldType != typeof(Dictionary<EnemyAI, float>) || _isMimic == null)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Mimic voices: this LethalMimics ({info.Metadata.Version}) works differently from 1.0.1, so lines on contact are off");
            return false;
        }
        return true;
    }
}
