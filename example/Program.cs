// The example host: plays the loader's and the game's part for the plugin in FOLDER, then runs the
// engine's frames of 1/50 s up to SECONDS, pressing each KEY at its second.
// dotnet run --project example -- FOLDER [SECONDS] [KEY@SECOND ...] [--master]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CartRadio;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Strobotnik.Klattersynth;
using UnityEngine;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- FOLDER [SECONDS] [KEY@SECOND ...] [--master]");
    return 1;
}
string folder = Path.GetFullPath(args[0]);
float seconds = args.Length > 1 && float.TryParse(args[1], System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 60;
var keys = args.Where(a => a.Contains('@')).Select(a => a.Split('@'))
    .Select(k => (key: Enum.Parse<KeyCode>(k[0], true), frame: (int)Math.Round(float.Parse(k[1], System.Globalization.CultureInfo.InvariantCulture) * 50)))
    .ToList();
Directory.CreateDirectory(folder);
Paths.PluginPath = Paths.ConfigPath = folder;

// The scene the plugin looks for
new GameObject("Audio Manager").AddComponent<AudioManager>();
TTSVoice tts = new GameObject("TTS Voice").AddComponent<TTSVoice>();
Speech voice = tts.gameObject.AddComponent<Speech>();
voice.voiceBaseFrequency = 200;
tts.voices = new[] { voice };
new GameObject("Cart 1").AddComponent<PhysGrabCart>();
new GameObject("Cart 2").AddComponent<PhysGrabCart>();
if (args.Contains("--master"))
{
    // A multiplayer room where this player is the master client, with voice chat
    PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
    PhotonNetwork.MasterClient = new Player { ActorNumber = 1 };
    new GameObject("Player Voice Chat").AddComponent<PlayerVoiceChat>();
}

// The loader
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

for (int frame = 0; frame < Math.Round(seconds * 50); frame++)
{
    foreach (var key in keys.Where(k => k.frame == frame)) Input.Press(key.key);
    Engine.RunFrame(1 / 50f);
}

// What the other players heard
Recorder recorder = PlayerVoiceChat.instance == null ? null : Traverse.Create(PlayerVoiceChat.instance).Field<Recorder>("recorder").Value;
if (recorder == null || recorder.Sent.Count == 0) return 0;
float[] sent = recorder.Sent.SelectMany(b => b).ToArray();
string wav = Path.Combine(folder, "onair.wav");
using (var writer = new BinaryWriter(File.Create(wav)))
{
    writer.Write("RIFF"u8);
    writer.Write(36 + sent.Length * 2);
    writer.Write("WAVEfmt "u8);
    writer.Write(16);
    writer.Write((short)1);
    writer.Write((short)1);
    writer.Write(recorder.SentRate);
    writer.Write(recorder.SentRate * 2);
    writer.Write((short)2);
    writer.Write((short)16);
    writer.Write("data"u8);
    writer.Write(sent.Length * 2);
    foreach (float sample in sent) writer.Write((short)Math.Round(Math.Clamp(sample, -1, 1) * 32767));
}
Console.WriteLine($"What the other players heard ({sent.Length / (float)recorder.SentRate:0.0} s): {wav}");
return 0;
