/*
 * Builds a throwaway game world for each test: a temporary plugin folder with config, jokes and
 * generated songs, the audio manager and a 200 Hz robot voice. Console output is captured into a
 * string. Tests create carts, call Start to add Plugin, run frames, then read Log, Lines and
 * Times. Engine, Photon, Paths and Console are shared by the whole process, which is why parallel
 * test runs are switched off and Dispose resets them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using CartRadio;
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CartRadio.Tests
{
    // A plugin folder and the game's scene (audio manager, robot voice at 200 Hz), with Plugin
    // added as the loader does and the engine's frames run. Everything printed is kept in Log.
    public class Station : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("cartfm").FullName;
        /// <summary>
        /// Kept so Dispose can put the real console back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public Station(string jokes = null, string config = "", params string[] songs)
        {
            Engine.Reset();
            // Every Station starts offline, not master, with no sent messages left over from an
            // earlier test.
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.MasterClient = null;
            PhotonNetwork.Sent.Clear();
            Paths.PluginPath = Paths.ConfigPath = Folder;
            Console.SetOut(output);
            File.WriteAllText(Path.Combine(Folder, "CartFM.Radio.cfg"), config);
            if (jokes != null) File.WriteAllText(Path.Combine(Folder, "jokes.txt"), jokes);
            Directory.CreateDirectory(Path.Combine(Folder, "music"));
            // Each song is a 1 s tone.
            foreach (string song in songs) Wav("music/" + song, 1);
            new GameObject("Audio Manager").AddComponent<AudioManager>();
            TTSVoice tts = new GameObject("TTS Voice").AddComponent<TTSVoice>();
            tts.voices = new[] { tts.gameObject.AddComponent<Speech>() };
            tts.voices[0].voiceBaseFrequency = 200;
        }

        // A sine tone as a 32-bit float WAV file under Folder
        public void Wav(string file, float seconds, int rate = 8000, float hz = 440)
        {
            int n = (int)(seconds * rate);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, file)));
            using var w = new BinaryWriter(File.Create(Path.Combine(Folder, file)));
            w.Write("RIFF"u8);
            // RIFF size is 36 header bytes plus 4 bytes per sample: 1 s at 8000 Hz gives n = 8000
            // and 32036.
            w.Write(36 + n * 4);
            w.Write("WAVEfmt "u8);
            w.Write(new byte[] { 16, 0, 0, 0, 3, 0, 1, 0 });
            w.Write(rate);
            w.Write(rate * 4);
            w.Write(new byte[] { 4, 0, 32, 0 });
            w.Write("data"u8);
            w.Write(n * 4);
            // Samples are written at half amplitude, peaking at 0.5.
            for (int i = 0; i < n; i++) w.Write(MathF.Sin(2 * MathF.PI * hz * i / rate) / 2);
        }

        public PhysGrabCart Cart(string name = "Cart 1") => new GameObject(name).AddComponent<PhysGrabCart>();

        public void Start() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // Presses the key, then runs frames of 1/50 s for that long.
        public void Run(float seconds, KeyCode key = KeyCode.None)
        {
            Input.Press(key);
            // Rounding guards against float error in seconds * 50: Run(18) gives 900 frames of
            // 0.02 s.
            for (int i = 0; i < Math.Round(seconds * 50); i++) Engine.RunFrame(1 / 50f);
        }

        public string Log => output.ToString();
        public List<string> Lines(string text) => Log.Split('\n').Where(l => l.Contains(text)).ToList();
        /// <summary>
        /// Characters 1 to 7 of each matching line must parse as an invariant-culture number,
        /// otherwise float.Parse throws.
        /// </summary>
        public List<float> Times(string text) => Lines(text).Select(l => float.Parse(l.Substring(1, 7), CultureInfo.InvariantCulture)).ToList();
        /// <summary>
        /// Matches the object name exactly.
        /// </summary>
        public AudioSource[] Sources(string name) => UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.name == name).ToArray();

        public void Dispose()
        {
            // Engine is reset before the console is restored, so output from teardown is still
            // captured rather than printed.
            Engine.Reset();
            Console.SetOut(console);
            Directory.Delete(Folder, true);
        }
    }
}
