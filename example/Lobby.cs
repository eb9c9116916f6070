/*
 * The loader's and the game's part, and no more, for the example and the tests: the config and data
 * folders, MoreCompany, LethalMimics and TalmeTia loaded through the chainloader, and a lobby you
 * host with one crewmate, each with a voice AudioSource. Step hands one frame of audio to the
 * voice chat as your microphone, plays the same as the crewmate's voice, and runs the frame.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using LethalMimics;
using MoreCompany;
using NAudio.Wave;
using TalmeTia;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    public sealed class Lobby
    {
        /// <summary>Seconds a frame.</summary>
        public const float Frame = 0.02f;

        public readonly StartOfRound Round;
        public readonly DissonanceComms Comms;
        public readonly SoundManager Sound;
        public readonly QuickMenuManager Menu;
        public readonly PlayerControllerB You, Crewmate;

        /// <summary>Loads the plug-ins with their files under the folder, then builds the lobby, in orbit.</summary>
        public Lobby(string folder)
        {
            Paths.ConfigPath = Path.Combine(folder, "config");
            Application.persistentDataPath = Path.Combine(folder, "data");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Application.persistentDataPath);
            Chainloader.Load(typeof(MoreCompanyPlugin), typeof(LethalMimicsPlugin), typeof(Plugin));

            new GameObject("NetworkManager").AddComponent<NetworkManager>().IsServer = true;
            Sound = new GameObject("SoundManager").AddComponent<SoundManager>();
            Menu = new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();
            You = Player("You", 0, 76561198000000001, new Vector3(0, 0, 0));
            Crewmate = Player("Crewmate", 1, 76561198000000002, new Vector3(0, 0, -20));
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Comms = Round.gameObject.AddComponent<DissonanceComms>();
            Comms.LocalPlayerName = You.playerUsername;
            Round.voiceChatModule = Comms;
            Round.allPlayerScripts = [You, Crewmate];
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = You;
            new GameObject("RoundManager").AddComponent<RoundManager>();
        }

        static PlayerControllerB Player(string name, ulong id, ulong steamId, Vector3 at)
        {
            var player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = id;
            player.playerSteamId = steamId;
            player.playerUsername = name;
            player.isPlayerControlled = true;
            player.transform.position = at;
            var voice = new GameObject(name + "'s voice").AddComponent<AudioSource>();
            voice.gameObject.AddComponent<OccludeAudio>();
            player.currentVoiceChatAudioSource = voice;
            return player;
        }

        /// <summary>The player joins: the game adds them to the player list.</summary>
        public void Join(PlayerControllerB player) =>
            Menu.AddUserToPlayerList(player.playerSteamId, player.playerUsername, (int)player.playerClientId);

        public EnemyAI Spawn(string name, Vector3 at, bool outside)
        {
            var enemy = new GameObject(name).AddComponent<EnemyAI>();
            enemy.enemyType = new EnemyType { enemyName = name };
            enemy.isOutside = outside;
            enemy.transform.position = at;
            RoundManager.Instance!.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        /// <summary>One frame: the audio, if any, as your microphone and as the crewmate's voice.</summary>
        public void Step(ArraySegment<float> audio = default, WaveFormat? format = null)
        {
            if (audio.Count > 0 && format != null)
            {
                // A copy for the crewmate's voice, since the voice chat works on the microphone's in place.
                Crewmate.currentVoiceChatAudioSource!.Play(audio.ToArray(), format.Channels, format.SampleRate);
                Comms.CaptureMicrophone(audio, format);
            }
            Engine.Step(Frame);
        }
    }
}
