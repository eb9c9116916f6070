/*
 * Stand-in for the game's own classes, with only the fields and methods that the plug-in, the other
 * stand-ins and the example use. SoundManager sets each player's voice volume from its Update, as
 * the game does; QuickMenuManager fills a player list slot when a player joins, and a slot's slider
 * sets that player's volume. The methods the plug-in patches are kept from being inlined into
 * their callers, so the patches take hold.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound? Instance;
    public DissonanceComms? voiceChatModule;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = [];

    void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager? Instance;
    /// <summary>By player, from 0 to 1; a player's slider starts in the middle.</summary>
    public float[] playerVoiceVolumes = [0.5f, 0.5f, 0.5f, 0.5f];

    void Awake() => Instance = this;

    void Update() => SetPlayerVoiceFilters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerVoiceFilters()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : [];
        for (var i = 0; i < players.Length && i < playerVoiceVolumes.Length; i++)
        {
            var source = players[i] != null ? players[i].currentVoiceChatAudioSource : null;
            if (source != null) source.volume = playerVoiceVolumes[i];
        }
    }
}

public class PlayerListSlot
{
    public Slider volumeSlider = new();
    public bool isConnected;
    public ulong playerSteamId;
}

public class QuickMenuManager : MonoBehaviour
{
    public PlayerListSlot[] playerListSlots = [new(), new(), new(), new()];

    void Awake()
    {
        for (var i = 0; i < playerListSlots.Length; i++)
        {
            var index = i;
            var slider = playerListSlots[i].volumeSlider;
            slider.onValueChanged = value =>
            {
                var volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : [];
                if (index < volumes.Length) volumes[index] = value / slider.maxValue;
            };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= playerListSlots.Length) return;
        var slot = playerListSlots[playerObjectId];
        slot.isConnected = true;
        slot.playerSteamId = steamId;
        var volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : [];
        if (playerObjectId < volumes.Length)
            slot.volumeSlider.SetValueWithoutNotify(volumes[playerObjectId] * slot.volumeSlider.maxValue);
    }

    void Update()
    {
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager? Instance;
    public PlayerControllerB? localPlayerController;

    void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager? Instance;
    public List<EnemyAI> SpawnedEnemies = new();

    void Awake() => Instance = this;
}

public class EnemyType
{
    public string enemyName = "";
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType? enemyType;
    public bool isEnemyDead;
    public bool isOutside;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    AudioSource? thisAudio;

    void Start() => thisAudio = GetComponent<AudioSource>();
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public AudioSource? currentVoiceChatAudioSource;
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled, isInsideFactory;
    }
}
