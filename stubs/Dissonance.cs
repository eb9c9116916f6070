/*
 * Stand-in for the Dissonance voice chat, for the local microphone only. The host hands each piece of
 * microphone audio to DissonanceComms.CaptureMicrophone; from the moment the comms start, every piece
 * goes through the preprocessing pipeline, which sets the local player's IsSpeaking from the piece's
 * level against a threshold that follows VoiceSettings' voice detection sensitivity, then hands the
 * piece on to the recorded-audio subscribers. VoiceSettings.Instance is made on first use, with the
 * game's own values in the fields that the properties read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsSpeaking { get; internal set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        readonly List<IMicrophoneSubscriber> _subscribers = new();
        readonly VoicePlayerState _local = new();
        IMicrophoneSubscriber? _pipeline;

        public string LocalPlayerName { get; set; } = "Player";
        public bool IsMuted { get; set; }

        void Start()
        {
            // The voice chat brings up its settings and its microphone pipeline.
            _ = VoiceSettings.Instance;
            _pipeline = new WebRtcPreprocessingPipeline(_local, _subscribers);
        }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => _subscribers.Add(listener);

        public bool UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => _subscribers.Remove(listener);

        public VoicePlayerState? FindPlayer(string playerId) => playerId == LocalPlayerName ? _local : null;

        /// <summary>The stand-in's microphone: the host hands it each piece of audio as it is recorded.</summary>
        public void CaptureMicrophone(ArraySegment<float> data, WaveFormat format) => _pipeline?.ReceiveMicrophoneData(data, format);
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> data, WaveFormat format);
        void Reset();
    }

    public abstract class BasePreprocessingPipeline : IMicrophoneSubscriber
    {
        readonly VoicePlayerState _speaker;
        readonly List<IMicrophoneSubscriber> _subscribers;

        protected BasePreprocessingPipeline(VoicePlayerState speaker, List<IMicrophoneSubscriber> subscribers)
        {
            _speaker = speaker;
            _subscribers = subscribers;
        }

        /// <summary>The level a piece must reach to count as speech: each step up in sensitivity halves it.</summary>
        static float Threshold(VadSensitivityLevels sensitivity) => 0.04f / (1 << (int)sensitivity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IMicrophoneSubscriber.ReceiveMicrophoneData(ArraySegment<float> data, WaveFormat format)
        {
            double sum = 0;
            foreach (var sample in data) sum += sample * sample;
            var level = data.Count > 0 ? Math.Sqrt(sum / data.Count) : 0;
            _speaker.IsSpeaking = level >= Threshold(VoiceSettings.Instance.VadSensitivity);
            foreach (var subscriber in _subscribers.ToArray()) subscriber.ReceiveMicrophoneData(data, format);
        }

        void IMicrophoneSubscriber.Reset()
        {
            foreach (var subscriber in _subscribers.ToArray()) subscriber.Reset();
        }
    }

    public class WebRtcPreprocessingPipeline : BasePreprocessingPipeline
    {
        public enum FilterState { NotRunning, Running }

        static bool _running;

        public WebRtcPreprocessingPipeline(VoicePlayerState speaker, List<IMicrophoneSubscriber> subscribers)
            : base(speaker, subscribers) => _running = true;

        /// <summary>The echo filter runs once a pipeline has been made.</summary>
        public static FilterState GetAecFilterState() => _running ? FilterState.Running : FilterState.NotRunning;
    }
}

namespace Dissonance.Config
{
    public enum NoiseSuppressionLevels { Disabled = -1, Low, Moderate, High, VeryHigh }
    public enum VadSensitivityLevels { LowSensitivity, MediumSensitivity, HighSensitivity, VeryHighSensitivity }

    public sealed class VoiceSettings : INotifyPropertyChanged
    {
        static VoiceSettings? _instance;
        public static VoiceSettings Instance => _instance ??= new VoiceSettings();

        int _denoiseAmount = (int)NoiseSuppressionLevels.High;
        int _vadSensitivity = (int)VadSensitivityLevels.MediumSensitivity;
        int _bgSoundRemovalEnabled;
        float _bgSoundRemovalAmount = 0.65f;

        public NoiseSuppressionLevels DenoiseAmount => (NoiseSuppressionLevels)_denoiseAmount;
        public VadSensitivityLevels VadSensitivity => (VadSensitivityLevels)_vadSensitivity;
        public bool BackgroundSoundRemovalEnabled => _bgSoundRemovalEnabled != 0;
        public float BackgroundSoundRemovalAmount => _bgSoundRemovalAmount;

        public event PropertyChangedEventHandler? PropertyChanged;

        void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
