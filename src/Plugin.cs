/*
 * Plays a shuffled playlist from positional audio sources attached to each cart, and between songs
 * has a robot voice read scripted bits with pauses and sound effects. Update drives it all: it
 * scans for new carts once a second, advances the song and bit timeline through AdvanceTimeline
 * unless a host is being followed, and keeps the cart sources' volume, range and mute state in
 * line with the config. In a room the master client sends song, stop, say and sfx events plus a
 * heartbeat every few seconds, and other players replay them through OnEvent until the host goes
 * quiet. An on-air mode replaces the local voice-chat recorder's input with a RadioMixer and
 * RadioPusher feed so others hear the radio through voice chat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.Networking;

namespace CartRadio
{
    // Cart FM: every cart plays a shuffled playlist from "music/" through
    // positional speakers, and a robot DJ reads bits from jokes.txt between
    // songs with a Klattersynth voice. "sfx/" holds sound effects a bit can
    // play with a (sfx <name>) line; "voice/" holds recorded lines that are
    // played instead of the robot voice when one matches. In a multiplayer
    // game the host's timeline is sent to everyone else.
    [BepInPlugin("CartFM.Radio", "Cart FM", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so static helpers such as LoadClips can log.
        /// </summary>
        internal static ManualLogSource Log;
        static ConfigEntry<bool> radioOn;
        static ConfigEntry<float> volume;
        static ConfigEntry<float> hearingDistance;
        static ConfigEntry<KeyCode> toggleKey;

        static ConfigEntry<bool> djOn;
        static ConfigEntry<int> songsBetweenJokes;
        static ConfigEntry<int> djPitch;
        static ConfigEntry<float> botPitch;
        static ConfigEntry<bool> episodesInOrder;
        static ConfigEntry<KeyCode> onAirKey;
        static ConfigEntry<float> onAirVolume;
        static ConfigEntry<KeyCode> onAirLouderKey, onAirQuieterKey, echoTestKey;

        // instance of this mod
        private static Plugin instance;

        // Broadcast pipe
        private readonly RadioMixer mixer = new RadioMixer();
        /// <summary>
        /// Created on the first switch to on air and reused afterwards; the recorder gets it
        /// through its input factory.
        /// </summary>
        private RadioPusher pusher;
        /// <summary>
        /// Toggled by the on-air key; while true Update leaves only one cart source playing,
        /// non-positional, and OnAirTick feeds the voice chat.
        /// </summary>
        private bool onAir;
        /// <summary>
        /// The recorder whose input was switched to the pusher; null when off air or before voice
        /// chat exists, and StopOnAir uses it to restore the microphone.
        /// </summary>
        private Recorder onAirRecorder;
        /// <summary>
        /// DSP clock position up to which mixer output has been pushed; OnAirTick renders the gap
        /// between it and the current DSP time.
        /// </summary>
        private double lastDspTime;
        private float onAirMessageUntil;
        /// <summary>
        /// Reads PlayerVoiceChat's recorder field by name through Harmony; both OnAirTick and the
        /// postfix compare against the recorder it returns.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, Recorder> VoiceRecorder = AccessTools.FieldRefAccess<PlayerVoiceChat, Recorder>("recorder");

        // Volume
        private float volumeMessageUntil;
        static ConfigEntry<KeyCode> volumeDownKey, volumeUpKey;
        static ConfigEntry<float> djVolume, sfxVolume;
        /// <summary>
        /// Indexed by speaker number (0 DJ, 1 BOT, 2 PANIC): SayLocal clamps to this range and
        /// VoiceKey uses the name as the hash prefix.
        /// </summary>
        static readonly string[] SpeakerNames = { "DJ", "BOT", "PANIC" };

        // Timeline: playlist, jokes, then the lines spoken through the DJ's voice
        private readonly List<AudioClip> playlist = new List<AudioClip>();
        /// <summary>
        /// Every bit from jokes.txt in file order; bitDeck is refilled from it in shuffled order
        /// whenever it runs empty, so each bit is told once per deck.
        /// </summary>
        private readonly List<List<string>> bits = new List<List<string>>();
        private readonly List<List<string>> bitDeck = new List<List<string>>();
        /// <summary>
        /// Lines of the bit being told, taken one per step by SayNextLine.
        /// </summary>
        private readonly Queue<string> bitLines = new Queue<string>();
        /// <summary>
        /// Time before which the next line may not start; set by pauses, sound effects, recorded
        /// clips and the gap after spoken lines.
        /// </summary>
        private float lineWaitUntil;
        /// <summary>
        /// True while a synthesized line is being spoken; its end is found by polling the Speech
        /// components, since its length isn't known.
        /// </summary>
        private bool lineSpeaking;
        private const float PauseAfterLine = 0.7f;
        /// <summary>
        /// Set by the first TellJoke, so AddRadios opens the station with a bit only once.
        /// </summary>
        private bool stationOpened;
        /// <summary>
        /// One-off song count from a (songs n) direction; used instead of SongsBetweenJokes for the
        /// next gap, then reset to 0.
        /// </summary>
        private int songsUntilBit;
        private readonly Dictionary<string, AudioClip> sfx = new Dictionary<string, AudioClip>();
        private readonly Dictionary<string, AudioClip> voiceLines = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Episode number to bit, sorted so TellJoke takes the lowest number first; entries are
        /// removed as told, and the whole map is cleared at load when EpisodesInOrder is off.
        /// </summary>
        private readonly SortedDictionary<int, List<string>> episodes = new SortedDictionary<int, List<string>>();
        /// <summary>
        /// Index into playlist of the current song; NextSong avoids repeating it.
        /// </summary>
        private int song;
        private int songsSinceJoke;
        /// <summary>
        /// Time.time at which the current song would have started from offset 0, so Time.time -
        /// songStart is the playback position.
        /// </summary>
        private float songStart;
        /// <summary>
        /// Null when no song plays, for instance during a bit or after a stop from the host.
        /// </summary>
        private AudioClip currentClip;

        // What each cart currently plays
        private class Radio
        {
            public AudioSource music, djAudio;
            public Speech dj;
            public int djFrequency;
        }
        /// <summary>
        /// Keyed by cart; destroyed carts compare equal to null under Unity's equality and are
        /// dropped by AddRadios.
        /// </summary>
        private readonly Dictionary<PhysGrabCart, Radio> radios = new Dictionary<PhysGrabCart, Radio>();
        /// <summary>
        /// Counts down to the next cart scan, run once per second.
        /// </summary>
        private float scanTimer;
        private GUIStyle onAirStyle;

        // Host+clients: the master client's timeline is broadcast to
        // everyone else, as it would be in any live studio.
        private const byte SyncEvent = 177;
        /// <summary>
        /// After this long without a host message a client stops following and runs its own
        /// timeline; with the 4 s heartbeat that is about three missed beats.
        /// </summary>
        private const float HostTimeout = 15f;
        private const float HeartbeatInterval = 4f;
        /// <summary>
        /// Far in the past so FollowingHost is false until the first host event arrives.
        /// </summary>
        private float lastHostMessage = -999;
        private float heartbeatTimer;
        /// <summary>
        /// True from TellJoke until the bit's last line is done; no song plays meanwhile.
        /// </summary>
        private bool djTalking;
        /// <summary>
        /// Start time of the current synthesized line; AdvanceTimeline waits at least 0.4 s and at
        /// most 30 s from it.
        /// </summary>
        private float djStart;

        /// <summary>
        /// Binds the config, installs the voice-chat patch, creates the music and sfx folders,
        /// reads jokes.txt at once and starts loading audio as a coroutine, so songs exist only
        /// once that coroutine finishes.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            radioOn = Config.Bind("Radio", "On", true, "Carts play music.");
            volume = Config.Bind("Radio", "Volume", 0.3f, new ConfigDescription("Radio volume (also scaled by the game's Music volume).",
                new AcceptableValueRange<float>(0f, 1f)));
            hearingDistance = Config.Bind("Radio", "HearingDistance", 12f,
                new ConfigDescription("How far away (m) you can still hear a cart's radio.", new AcceptableValueRange<float>(3f, 40f)));
            toggleKey = Config.Bind("Radio", "ToggleKey", KeyCode.Y, "Turns the radio on or off.");
            volumeDownKey = Config.Bind("Radio", "VolumeDownKey", KeyCode.Minus, "Turns your radio down (music, DJ and sound effects together).");
            volumeUpKey = Config.Bind("Radio", "VolumeUpKey", KeyCode.Equals, "Turns your radio up (music, DJ and sound effects together).");
            djVolume = Config.Bind("Radio", "DJVolume", 1f, new ConfigDescription("DJ voice loudness compared to the music.",
                new AcceptableValueRange<float>(0f, 2f)));
            sfxVolume = Config.Bind("Radio", "EffectsVolume", 0.5f, new ConfigDescription("Sound effect loudness (air horns, crashes...) compared to the music. Lower it if they make you jump.",
                new AcceptableValueRange<float>(0f, 2f)));
            djOn = Config.Bind("DJ", "On", true, "A robot DJ reads a joke from jokes.txt between songs.");
            songsBetweenJokes = Config.Bind("DJ", "SongsBetweenJokes", 1,
                new ConfigDescription("How many songs play before each joke.", new AcceptableValueRange<int>(1, 20)));
            episodesInOrder = Config.Bind("DJ", "EpisodesInOrder", false,
                "Play the W-A-S-T-E FM episodes first, in order (1, 2, 3...). Off = everything is shuffled.");
            djPitch = Config.Bind("DJ", "Pitch", 0, new ConfigDescription("DJ voice pitch in Hz (0 = same as the players' robot voice).",
                new AcceptableValueRange<int>(0, 400)));
            botPitch = Config.Bind("DJ", "BotVoicePitch", 0.55f,
                new ConfigDescription("Pitch of the deep repo-bot voice (\"BOT:\" lines), relative to the DJ.",
                    new AcceptableValueRange<float>(0.2f, 2f)));
            onAirKey = Config.Bind("OnAir", "Key", KeyCode.O, "Puts the radio on air through your voice chat, or takes it off.");
            onAirVolume = Config.Bind("OnAir", "Volume", 0.35f, new ConfigDescription("Radio loudness in your voice chat.",
                new AcceptableValueRange<float>(0.05f, 1f)));
            onAirLouderKey = Config.Bind("OnAir", "LouderKey", KeyCode.RightBracket, "Turns the radio up in your voice chat.");
            onAirQuieterKey = Config.Bind("OnAir", "QuieterKey", KeyCode.LeftBracket, "Turns the radio down in your voice chat.");
            echoTestKey = Config.Bind("OnAir", "EchoTestKey", KeyCode.P, "Lets you hear what the others hear while on air.");
            // Set before the patch goes in because KeepTransmitting reads it.
            instance = this;
            // Voice chat turns transmitting off while the player isn't talking; on air keeps it on.
            new Harmony("CartFM.Radio").Patch(AccessTools.Method(typeof(PlayerVoiceChat), "Update"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(KeepTransmitting)));

            // Folder holding the plugin assembly; jokes.txt and the audio folders are resolved
            // relative to it.
            string root = Path.GetDirectoryName(Info.Location);
            Directory.CreateDirectory(Path.Combine(root, "music"));
            Directory.CreateDirectory(Path.Combine(root, "sfx"));
            LoadJokes(Path.Combine(root, "jokes.txt"));
            StartCoroutine(LoadSongs(Path.Combine(root, "music")));
        }

        /// <summary>
        /// Subscribed here and removed in OnDestroy so events stop reaching a destroyed plugin.
        /// </summary>
        private void Start()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }

        /// <summary>
        /// True only for a non-master player in a room who heard from the host within HostTimeout;
        /// the master and a player outside a room never follow.
        /// </summary>
        private bool FollowingHost => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                                      && Time.time - lastHostMessage < HostTimeout;
        private static bool Leading => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Packs kind, text and number into a three-item array sent reliably to everyone but the
        /// sender; OnEvent unpacks the same layout.
        /// </summary>
        private static void Send(string kind, string text = "", float number = 0)
        {
            if (Leading)
                PhotonNetwork.RaiseEvent(SyncEvent, new object[] { kind, text, number },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        private void OnEvent(EventData e)
        {
            // Ignores other event codes, anything not sent by the current master client, and
            // payloads that aren't an array of at least three items.
            if (e.Code != SyncEvent || PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                !(e.CustomData is object[] d) || d.Length < 3) return;
            // On the first message after not following (startup or a timeout), the local bit in
            // progress is dropped and the DJ voices stopped, so the host's timeline takes over.
            if (!FollowingHost)
            {
                bitLines.Clear();
                djTalking = false;
                foreach (Radio radio in radios.Values) if (radio.dj != null) radio.dj.stop(true);
            }
            lastHostMessage = Time.time;
            // Text and position fall back to empty and 0 when the payload holds other types.
            string text = d[1] as string ?? "";
            float position = d[2] is float p ? p : 0;

            // Kinds with no case, such as the heartbeat's "hb", only refresh lastHostMessage
            // above.
            switch (d[0] as string)
            {
                case "song":
                {
                    // Songs are matched by name, so a client needs a file of the same name in its
                    // music folder; without one it stays silent rather than playing something
                    // else.
                    AudioClip clip = playlist.FirstOrDefault(c => c.name == text);
                    if (clip == null) StopMusicLocal();
                    else if (clip != currentClip || Mathf.Abs(Time.time - songStart - position) > 1.5f)
                        PlaySongLocal(clip, position);
                    break;
                }
                case "stop":
                    StopMusicLocal();
                    break;
                case "say":
                    // The speaker index travels as the float number and is rounded back to an int.
                    SayLocal(text, Mathf.RoundToInt(position));
                    break;
                case "sfx":
                    SfxLocal(text);
                    break;
            }
        }

        // jokes.txt: a bit's lines run until the blank line that ends it, with
        // "(pause <seconds>)", "(sfx <name>)", "(songs <count>)" and
        // "(episode <number>)" directions in between. Lines starting with "#"
        // are skipped. The file is read once at startup.
        private void LoadJokes(string file)
        {
            if (!File.Exists(file)) { Log.LogWarning("No jokes.txt found; the DJ has nothing to say."); return; }
            var bit = new List<string>();
            // Appending an empty line flushes the last bit even when the file doesn't end with a
            // blank line.
            foreach (string raw in File.ReadAllLines(file).Append(""))
            {
                string line = raw.Trim();
                // Lines are trimmed first, so an indented "#" line is skipped too; a comment line
                // neither adds to nor ends the current bit.
                if (line.StartsWith("#")) continue;
                // An episode tag maps its number (clamped to 0–999, 1 if unreadable) to the list
                // being built, the same list later added to bits; a repeated number keeps the last
                // bit.
                if (line.Length > 0) { bit.Add(line); if (IsTag(line, "episode", out string episode)) episodes[(int)Number(episode, 1, 0, 999)] = bit; }
                else if (bit.Count > 0) { bits.Add(bit); bit = new List<string>(); }
            }
            // Episode bits stay in bits either way, so after their ordered run they can come up
            // again from the shuffled deck.
            if (!episodesInOrder.Value) episodes.Clear();
            Log.LogInfo($"Cart Radio DJ loaded {bits.Count} joke(s) and bit(s).");
        }

        /// <summary>
        /// Matches "(tag)" or "(tag argument)", the tag case-insensitively: "(pause 2)" gives inner
        /// " 2" and argument "2", while "(pauses 2)" fails because inner starts with 's'.
        /// </summary>
        private static bool IsTag(string line, string tag, out string argument)
        {
            argument = "";
            if (!line.StartsWith("(" + tag, StringComparison.OrdinalIgnoreCase) || !line.EndsWith(")"))
                return false;
            // Cuts off the opening parenthesis with the tag and the closing parenthesis.
            string inner = line.Substring(tag.Length + 1, line.Length - tag.Length - 2);
            if (inner.Length > 0 && inner[0] != ' ') return false;
            argument = inner.Trim();
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same under any system locale; an
        /// unparsable argument returns the fallback unclamped.
        /// </summary>
        private static float Number(string text, float fallback, float min, float max) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? Mathf.Clamp(value, min, max) : fallback;

        // Audio files load through Unity's decoders (wav/ogg/mp3): no native
        // libraries, works the same on Windows, Linux and Mac.
        private static IEnumerator LoadClips(string folder, Action<AudioClip> loaded)
        {
            // Files are filtered by extension and loaded in path order, one request at a time; a
            // file that fails is logged and skipped.
            foreach (string file in Directory.GetFiles(folder).Where(f => AudioTypeOf(f) != AudioType.UNKNOWN).OrderBy(f => f))
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioTypeOf(file)))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success) { Log.LogWarning($"Couldn't load {Path.GetFileName(file)}: {request.error}"); continue; }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = Path.GetFileNameWithoutExtension(file); // matching pays no attention to the extension
                    loaded(clip);
                }
        }

        private IEnumerator LoadSongs(string folder)
        {
            // Sound effects and recorded lines load before the songs; keys are lowercased so
            // lookups ignore case, and files sharing a name but not an extension leave only the
            // later one.
            yield return LoadClips(Path.Combine(Path.GetDirectoryName(folder), "sfx"),
                c => sfx[c.name.ToLowerInvariant()] = c);
            if (sfx.Count > 0) Log.LogInfo($"Cart Radio loaded {sfx.Count} sound effect(s).");
            string voice = Path.Combine(Path.GetDirectoryName(folder), "voice");
            // The voice folder is optional and, unlike music and sfx, isn't created by Awake.
            if (Directory.Exists(voice))
            {
                yield return LoadClips(voice, c => voiceLines[c.name.ToLowerInvariant()] = c);
                Log.LogInfo($"Cart Radio loaded {voiceLines.Count} recorded DJ line(s).");
            }

            yield return LoadClips(folder, playlist.Add);

            if (playlist.Count == 0)
                Log.LogWarning($"No songs found. Put .wav, .ogg or .mp3 files in {folder}");
            else
            {
                Log.LogInfo($"Cart Radio loaded {playlist.Count} song(s): {string.Join(", ", playlist.Select(c => c.name))}. Press {toggleKey.Value} to turn it on or off.");
                // The first song starts at a random index and only locally; a host reports it to
                // others with the next heartbeat.
                song = UnityEngine.Random.Range(0, playlist.Count);
                PlaySongLocal(playlist[song], 0);
            }
        }

        private static AudioType AudioTypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        private void Update()
        {
            if (Input.GetKeyDown(toggleKey.Value))
            {
                radioOn.Value = !radioOn.Value;
                Log.LogInfo("Cart Radio " + (radioOn.Value ? "on" : "off") + ".");
            }

            // Steps by 0.05 and snaps to that grid: 0.3 up gives round(7) / 20 = 0.35, and 0.33
            // set in the config goes up to round(7.6) / 20 = 0.4.
            if (Input.GetKeyDown(volumeUpKey.Value) || Input.GetKeyDown(volumeDownKey.Value))
            {
                float step = Input.GetKeyDown(volumeUpKey.Value) ? 0.05f : -0.05f;
                volume.Value = Mathf.Clamp(Mathf.Round((volume.Value + step) * 20) / 20, 0f, 1f);
                volumeMessageUntil = Time.time + 2f;
            }

            // Until songs have loaded nothing below runs: carts get no radios and on air can't
            // start.
            if (playlist.Count == 0) return;
            OnAirKeys();
            OnAirTick();

            if ((scanTimer -= Time.deltaTime) <= 0)
            {
                scanTimer = 1f;
                AddRadios();
            }

            // A following client only applies host events; its own timeline stands still.
            if (!FollowingHost) AdvanceTimeline();

            // The heartbeat repeats the current song and position so late joiners and drifting
            // clients resync; during a bit it only keeps clients following.
            if (Leading && (heartbeatTimer -= Time.deltaTime) <= 0)
            {
                heartbeatTimer = HeartbeatInterval;
                if (currentClip != null) Send("song", currentClip.name, Time.time - songStart);
                else Send("hb");
            }

            bool firstRadio = true;
            foreach (Radio radio in radios.Values)
            {
                if (radio.music == null) continue;
                radio.music.volume = volume.Value;
                // DJ loudness follows the radio volume: at 0.3 with DJVolume 1 it is min(1, 0.3 ×
                // 1.6) = 0.48.
                radio.djAudio.volume = Mathf.Min(1f, volume.Value * 1.6f * djVolume.Value);
                radio.music.maxDistance = radio.djAudio.maxDistance = hearingDistance.Value;
                // On air, the one cart left unmuted is made non-positional so the local player
                // hears it everywhere; the others are muted.
                radio.music.spatialBlend = radio.djAudio.spatialBlend = onAir ? 0f : 1f;
                radio.music.mute = radio.djAudio.mute = !radioOn.Value || onAir && !firstRadio;
                firstRadio = false;
            }
        }

        // One tick of the shared timeline, locally or driven by the host.
        private void AdvanceTimeline()
        {
            if (djTalking)
            {
                if (lineSpeaking)
                {
                    // Keeps waiting while any DJ reports talking, always for the first 0.4 s so
                    // speech that hasn't begun yet isn't taken as finished, and never past 30 s.
                    if ((radios.Values.Any(r => r.dj != null && r.dj.isTalking()) || Time.time - djStart < 0.4f)
                        && Time.time - djStart < 30f) return;
                    lineSpeaking = false;
                    lineWaitUntil = Time.time + PauseAfterLine;
                }
                if (Time.time < lineWaitUntil) return;
                // When the bit runs out the next song starts from its beginning.
                if (bitLines.Count > 0) SayNextLine();
                else { djTalking = false; StartSong(NextSong()); }
                return;
            }

            // With no current song, for instance after a host timeout during a stop, a new one
            // starts right away.
            if (currentClip == null) { StartSong(NextSong()); return; }
            if (Time.time - songStart < currentClip.length) return;

            // A (songs n) direction overrides the configured gap once: with n = 3, three more
            // songs end before the next bit.
            int interval = songsUntilBit > 0 ? songsUntilBit : songsBetweenJokes.Value;
            // No bit is told while no carts exist; songs keep advancing and songsSinceJoke keeps
            // counting, so the bit comes at the first song end after a cart appears.
            if (djOn.Value && bits.Count > 0 && ++songsSinceJoke >= interval && radios.Count > 0)
            {
                songsSinceJoke = 0;
                songsUntilBit = 0;
                TellJoke();
            }
            else StartSong(NextSong());
        }

        private int NextSong()
        {
            // With a single song the index is always 0.
            if (playlist.Count < 2) return 0;
            // Draws from one fewer slot and shifts draws at or above the current index up: with 4
            // songs and song 2, draws 0, 1, 2 become 0, 1, 3.
            int next = UnityEngine.Random.Range(0, playlist.Count - 1);
            return next < song ? next : next + 1; // never the same song twice running
        }

        private void StartSong(int index)
        {
            song = index;
            PlaySongLocal(playlist[song], 0);
            // Clients get the name with position 0 and start from the beginning too.
            Send("song", playlist[song].name);
        }

        private void PlaySongLocal(AudioClip clip, float offset)
        {
            currentClip = clip;
            // The 0.1 s margin keeps the seek inside the clip even for a stale or oversized
            // position.
            offset = Mathf.Clamp(offset, 0f, clip.length - 0.1f);
            // Back-dates songStart so Time.time - songStart equals the offset from now on.
            songStart = Time.time - offset;
            mixer.PlayMusic(clip, offset);
            foreach (Radio radio in radios.Values)
                if (radio.music != null) { radio.music.clip = clip; radio.music.Play(); radio.music.time = offset; }
        }

        private void StopMusicLocal()
        {
            currentClip = null;
            mixer.StopMusic();
            foreach (Radio radio in radios.Values) if (radio.music != null) radio.music.Stop();
        }

        // The DJ (or bot, or panic) says a line: recorded if a matching file
        // is in voice/, otherwise spelled out by a robot voice in that
        // speaker's own flavour. Returns the length of the clip that was
        // played (0 for a voice).
        private float SayLocal(string line, int speaker)
        {
            speaker = Mathf.Clamp(speaker, 0, SpeakerNames.Length - 1);
            // Recorded lines are looked up by a hash of speaker and text, so a file named after
            // VoiceKey's result replaces the synthesized voice for that exact line.
            if (voiceLines.TryGetValue(VoiceKey(speaker, line), out AudioClip clip))
            {
                foreach (Radio radio in radios.Values) if (radio.djAudio != null) radio.djAudio.PlayOneShot(clip);
                // The mixer gets the same clip so listeners on air hear it.
                mixer.PlayShot(clip, djVolume.Value);
                return clip.length;
            }
            // PANIC is fixed at 1.6 times the cart's base frequency and BOT uses BotVoicePitch: a
            // 200 Hz DJ with 0.55 speaks BOT lines at 110 Hz.
            float pitch = speaker == 2 ? 1.6f : speaker == 1 ? botPitch.Value : 1f;
            foreach (Radio radio in radios.Values)
            {
                if (radio.dj == null) continue;
                // Clamped to 40–600 Hz whatever the base and multiplier.
                int f = Mathf.Clamp(Mathf.RoundToInt(radio.djFrequency * pitch), 40, 600);
                radio.dj.speak(f, radio.dj.voicingSource, line.ToLowerInvariant(), false, null);
            }
            return 0;
        }

        private float SfxLocal(string name)
        {
            // Lookup ignores case; an unknown name is logged and returns 0, so the next line isn't
            // delayed.
            if (!sfx.TryGetValue(name.ToLowerInvariant(), out AudioClip clip))
            {
                Log.LogWarning($"Sound effect '{name}' not found in the sfx folder.");
                return 0;
            }
            // Played through each cart's music source at EffectsVolume scale, so it shares the
            // music's position and mute state.
            foreach (Radio radio in radios.Values) if (radio.music != null) radio.music.PlayOneShot(clip, sfxVolume.Value);
            mixer.PlayShot(clip, sfxVolume.Value);
            return clip.length;
        }

        // Episodes first, in number order; otherwise the next bit from a
        // shuffled deck.
        private void TellJoke()
        {
            // Reshuffles all bits when the deck is empty by sorting on random keys.
            if (bitDeck.Count == 0) bitDeck.AddRange(bits.OrderBy(_ => UnityEngine.Random.value));
            List<string> bit = bitDeck[0];
            // A pending episode replaces the deck's top bit, and removing it from the deck below
            // keeps it from repeating in the same deck.
            if (episodes.Count > 0)
            {
                int number = episodes.Keys.First();
                bit = episodes[number];
                episodes.Remove(number);
            }
            // Marks the station opened so AddRadios starts no other opening bit.
            stationOpened = true;
            bitDeck.Remove(bit);
            bitLines.Clear();
            foreach (string line in bit) bitLines.Enqueue(line);
            djTalking = true;
            lineSpeaking = false;
            // Half a second of silence before the first line.
            lineWaitUntil = Time.time + 0.5f;
            StopMusicLocal();
            // Clients stop their music too; the host's bit lines follow as say and sfx events.
            Send("stop");
        }

        private void SayNextLine()
        {
            string line = bitLines.Dequeue();
            // Directions take effect here and aren't spoken; "(pause 2)" holds the next line for 2
            // s, clamped to 0.1–10 s, or 1.5 s if unreadable.
            if (IsTag(line, "pause", out string pause)) { lineWaitUntil = Time.time + Number(pause, 1.5f, 0.1f, 10); return; }
            // Only sets the gap for after this bit; the next line isn't delayed.
            if (IsTag(line, "songs", out string songs)) { songsUntilBit = (int)Number(songs, 1, 1, 20); return; }
            if (IsTag(line, "episode", out _)) return; // numbers the episode, nothing to say
            if (IsTag(line, "sfx", out string sfxName))
            {
                // Waits out the effect's length before the next line; clients are told to play it
                // too.
                lineWaitUntil = Time.time + SfxLocal(sfxName);
                Send("sfx", sfxName);
                return;
            }
            int speaker = 0;
            // A prefix picks the speaker and is removed; lines without one, or with "DJ:", belong
            // to the DJ.
            if (TrimSpeaker(ref line, "BOT:")) speaker = 1;
            else if (TrimSpeaker(ref line, "PANIC:")) speaker = 2;
            else TrimSpeaker(ref line, "DJ:");
            float clipLength = SayLocal(line, speaker);
            Send("say", line, speaker);
            // A recorded clip has a known length, so its wait is fixed; a synthesized line sets
            // lineSpeaking and AdvanceTimeline polls the voices instead.
            if (clipLength > 0) lineWaitUntil = Time.time + clipLength + PauseAfterLine;
            else { lineSpeaking = true; djStart = Time.time; }
        }

        private static string VoiceKey(int speaker, string line)
        {
            // Hashes "SPEAKER|line", the line trimmed and lowercased, with SHA-1 and keeps the
            // first 16 hex digits in lowercase; files in voice/ must carry this name to match.
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    SpeakerNames[speaker] + "|" + line.Trim().ToLowerInvariant()))).Replace("-", "")
                    .Substring(0, 16).ToLowerInvariant();
        }

        private static bool TrimSpeaker(ref string line, string speaker)
        {
            // Ignores case, so "bot:" also counts; the text after the prefix is trimmed.
            if (!line.StartsWith(speaker, StringComparison.OrdinalIgnoreCase)) return false;
            line = line.Substring(speaker.Length).Trim();
            return true;
        }

        // On-air keys: toggle on air, toggle the recorder's echo test, and
        // step the background volume of the broadcast mix.
        private void OnAirKeys()
        {
            if (Input.GetKeyDown(onAirKey.Value))
            {
                // Turning on only sets the flag and OnAirTick switches the recorder once voice
                // chat exists; turning off restores the microphone at once.
                onAir = !onAir;
                if (!onAir) StopOnAir();
                Log.LogInfo("Cart FM on air: " + (onAir ? "yes" : "no") + ".");
                onAirMessageUntil = Time.time + 3f;
            }
            // Echo test is only available once a recorder has been switched over.
            if (Input.GetKeyDown(echoTestKey.Value) && onAirRecorder != null)
            {
                onAirRecorder.DebugEchoMode = !onAirRecorder.DebugEchoMode;
                Log.LogInfo("Cart FM echo test: " + (onAirRecorder.DebugEchoMode ? "on" : "off") + ".");
                onAirMessageUntil = Time.time + 3f;
            }
            float step = 0;
            if (Input.GetKeyDown(onAirLouderKey.Value)) step = 0.05f;
            else if (Input.GetKeyDown(onAirQuieterKey.Value)) step = -0.05f;
            if (step != 0)
            {
                // Same 0.05 snapping as the radio volume, but never below 0.05.
                onAirVolume.Value = Mathf.Clamp(Mathf.Round((onAirVolume.Value + step) * 20) / 20, 0.05f, 1f);
                onAirMessageUntil = Time.time + 3f;
            }
            // Applied every frame so config changes reach the mixer as well.
            mixer.Volume = onAirVolume.Value;
        }

        // While on air: switches the voice chat recorder to the pusher and
        // feeds it the mixer's output since the last call (24 kHz, at most
        // half a second at a time).
        private void OnAirTick()
        {
            if (!onAir) return;
            PlayerVoiceChat voice = PlayerVoiceChat.instance;
            // Without voice chat, as in single player, nothing is pushed and the GUI keeps showing
            // the waiting notice.
            Recorder recorder = voice != null ? VoiceRecorder(voice) : null;
            if (recorder == null) return;

            // Rewires when the recorder object changed, as with a new voice chat, or its source
            // type was set back from Factory.
            if (recorder != onAirRecorder || recorder.SourceType != Recorder.InputSourceType.Factory)
            {
                if (pusher == null) pusher = new RadioPusher();
                recorder.InputFactory = () => pusher;
                recorder.SourceType = Recorder.InputSourceType.Factory;
                recorder.RecordingEnabled = true;
                recorder.RestartRecording();
                onAirRecorder = recorder;
                lastDspTime = AudioSettings.dspTime;
                // The mix starts now, with the song where the carts are: effects and lines played
                // off air are dropped, not sent all at once.
                mixer.Clear();
                // Starts the song at the carts' current position; during a bit there is no clip
                // and the mix stays silent until the next song.
                if (currentClip != null) mixer.PlayMusic(currentClip, Time.time - songStart);
            }

            double now = AudioSettings.dspTime;
            // Renders the DSP time elapsed since the last push, capped at 12000 samples per call.
            int samples = Mathf.Min((int)((now - lastDspTime) * RadioPusher.Rate), 12000);
            if (samples > 0)
            {
                // Advances by exactly the samples rendered, so a fraction of a sample carries into
                // the next call.
                lastDspTime += (double)samples / RadioPusher.Rate;
                // Past half a second missed was a pause; never send the whole
                // backlog at once.
                if (now - lastDspTime > 0.5) lastDspTime = now;
                pusher.Push(mixer.Render(samples), samples);
            }
        }

        private void StopOnAir()
        {
            // Give the recorder its microphone back.
            if (onAirRecorder != null)
            {
                // Echo test goes off together with the factory input, and recording restarts on
                // the microphone.
                onAirRecorder.DebugEchoMode = false;
                onAirRecorder.SourceType = Recorder.InputSourceType.Microphone;
                onAirRecorder.InputFactory = null;
                onAirRecorder.RestartRecording();
            }
            onAirRecorder = null;
        }

        // Keeps the local player's voice chat transmitting while on air.
        private static void KeepTransmitting(PlayerVoiceChat __instance)
        {
            // Runs after every PlayerVoiceChat.Update but only acts on the local player's chat
            // whose recorder is the one switched to the pusher, leaving other players' voice
            // objects alone.
            if (instance != null && instance.onAir && __instance == PlayerVoiceChat.instance &&
                instance.onAirRecorder != null && VoiceRecorder(__instance) == instance.onAirRecorder)
                instance.onAirRecorder.TransmitEnabled = true;
        }

        private void OnGUI()
        {
            // Created lazily because GUI.skin can only be read inside OnGUI.
            if (onAirStyle == null) onAirStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16, fontStyle = FontStyle.Bold
            };
            // Volume indicator
            if (Time.time < volumeMessageUntil)
                GUI.Label(new Rect(16, 40, 500, 30),
                    $"Cart FM volume (just for you): {Mathf.RoundToInt(volume.Value * 100)}%   [{volumeDownKey.Value}] [{volumeUpKey.Value}]", onAirStyle);
            // On-air indicator
            if (!onAir && Time.time > onAirMessageUntil) return;
            // After going off air the off-air notice stays for 3 s.
            string message = onAir
                ? $"● CART FM ON AIR  {Mathf.RoundToInt(onAirVolume.Value * 100)}%   [{onAirQuieterKey.Value}] [{onAirLouderKey.Value}] volume, [{onAirKey.Value}] off"
                : "Cart FM off air (mic back on)";
            // Without a recorder the player is on air but nothing is sent yet.
            if (onAir && onAirRecorder != null)
                message += onAirRecorder.DebugEchoMode
                    ? $"   ECHO TEST ON: you hear what others hear [{echoTestKey.Value}]"
                    : $"   [{echoTestKey.Value}] echo test";
            else if (onAir) message += "   (waiting for voice chat: needs a multiplayer lobby)";
            GUI.color = onAir ? new Color(1f, 0.35f, 0.35f) : Color.white;
            GUI.Label(new Rect(16, 12, 700, 30), message, onAirStyle);
            GUI.color = Color.white;
        }

        // A source and a DJ for every cart that doesn't have them yet
        // (covers carts spawned later, e.g. in later rounds). The source
        // starts on the current song so every cart joins mid-song.
        private void AddRadios()
        {
            // Destroyed carts compare equal to null and are removed first, collected into a list
            // so the dictionary isn't changed while enumerated.
            foreach (PhysGrabCart cart in radios.Keys.Where(c => c == null).ToList()) radios.Remove(cart);
            foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            {
                if (radios.ContainsKey(cart)) continue;
                var holder = new GameObject("Cart Radio");
                // Parented to the cart so the sound moves with it.
                holder.transform.SetParent(cart.transform, false);
                var radio = new Radio { music = MakeSource(holder) };
                if (currentClip != null)
                {
                    radio.music.clip = currentClip;
                    radio.music.Play();
                    // Joins the song at the shared position, with the same 0.1 s margin as
                    // PlaySongLocal.
                    radio.music.time = Mathf.Clamp(Time.time - songStart, 0, currentClip.length - 0.1f);
                }
                radio.dj = MakeDJ(cart.transform, out radio.djAudio);
                // Keeps the base frequency so SayLocal can scale it per speaker from the same
                // starting value each time.
                radio.djFrequency = radio.dj.voiceBaseFrequency;
                radios[cart] = radio;
            }
            // Opens the station with a bit as soon as the first cart exists, once per session, but
            // not on a client following a host or while a bit is running.
            if (!stationOpened && !FollowingHost && bits.Count > 0 && djOn.Value && radios.Count > 0 && !djTalking) TellJoke();
        }

        private static AudioSource MakeSource(GameObject holder)
        {
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f; // positional, from the cart
            // Linear rolloff: full volume within 1.5 m, silent at HearingDistance.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = hearingDistance.Value;
            // No Doppler pitch shift as carts move.
            source.dopplerLevel = 0f;
            source.volume = volume.Value;
            source.mute = !radioOn.Value;
            // Routed through the game's music group when the audio manager exists, so the game's
            // music volume applies too.
            if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
            return source;
        }

        // The same robot voice the game uses for NPC voice lines.
        private static Speech MakeDJ(Transform cart, out AudioSource audio)
        {
            var holder = new GameObject("Cart Radio DJ");
            holder.SetActive(false); // stays inactive while the Speech component is set up
            holder.transform.SetParent(cart, false);
            audio = MakeSource(holder);
            var dj = holder.AddComponent<Speech>();
            // Copies voice settings from the first voice of a TTSVoice found in the scene; without
            // one the Speech keeps its defaults.
            TTSVoice reference = UnityEngine.Object.FindObjectOfType<TTSVoice>();
            Speech ai = reference != null && reference.voices != null && reference.voices.Length > 0 ? reference.voices[0] : null;
            if (ai != null)
            {
                dj.voiceBaseFrequency = ai.voiceBaseFrequency;
                dj.voicingSource = ai.voicingSource;
                dj.msPerSpeechFrame = ai.msPerSpeechFrame;
                dj.flutter = ai.flutter;
                dj.flutterSpeed = ai.flutterSpeed;
            }
            // A configured pitch overrides the copied base frequency.
            if (djPitch.Value > 0) dj.voiceBaseFrequency = djPitch.Value;
            holder.SetActive(true);
            return dj;
        }
    }
}
