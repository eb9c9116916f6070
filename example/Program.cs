/*
 * The example: dotnet run --project example -- <mic.wav>. Loads the plug-ins and hosts a lobby with
 * one crewmate under the current folder, lands on a moon with a Masked 40 m off walking toward you,
 * and plays the WAV a frame at a time as your microphone and as the crewmate's voice, then runs on
 * to 61 s and quits. All output is the log; at the end it lists the clips the monsters hold and
 * the lines they said.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Example;
using LethalMimics;
using NAudio.Wave;
using TalmeTia;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <mic.wav>");
    return 2;
}
var log = new ManualLogSource("Example");
float[] audio;
WaveFormat format;
using (var reader = new WaveFileReader(args[0]))
{
    format = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
    var samples = reader.ToSampleProvider();
    var read = new List<float>();
    var buffer = new float[format.SampleRate * format.Channels];
    for (int count; (count = samples.Read(buffer, 0, buffer.Length)) > 0;) read.AddRange(buffer.AsSpan(0, count));
    audio = read.ToArray();
}
log.LogInfo($"{args[0]}: {audio.Length / format.Channels / (float)format.SampleRate:0.0} s at {format.SampleRate} Hz, {format.Channels} channel(s)");

var lobby = new Lobby(Directory.GetCurrentDirectory());
lobby.Join(lobby.Crewmate);
// You turn the crewmate all the way up.
lobby.Menu.playerListSlots[lobby.Crewmate.playerClientId].volumeSlider.value = 1f;
lobby.Round.inShipPhase = false;
var masked = lobby.Spawn("Masked", new Vector3(40, 0, 0), outside: true);

const float Walk = 2f;   // m/s, until it stands 2 m from you
var chunk = format.SampleRate / 50 * format.Channels;
for (var at = 0; Time.time < 61f; at += chunk)
{
    var toYou = lobby.You.transform.position - masked.transform.position;
    if (toYou.magnitude > 2f) masked.transform.position += toYou * (Walk * Lobby.Frame / toYou.magnitude);
    if (at < audio.Length) lobby.Step(new ArraySegment<float>(audio, at, Math.Min(chunk, audio.Length - at)), format);
    else lobby.Step();
}
Application.Quit();

foreach (var (owner, held) in MimicManager.Instance!.clips)
    foreach (var clip in held.Values)
        log.LogInfo($"Clip {clip.id} in player {owner}'s voice, {clip.Seconds:0.0} s");
if (masked.TryGetComponent(out MimicEmitter emitter))
    foreach (var (owner, volume) in emitter.played)
        log.LogInfo($"The Masked said a line in {owner.playerUsername}'s voice at volume {volume:0.00}, " +
                    $"gain {emitter.source.GetComponent<VoiceGain>()?.Gain ?? 1f:0.00}");
return 0;
