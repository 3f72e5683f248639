/*
 * Runs each job of the plugin end to end: each fact builds a Station, starts it, runs it for some
 * simulated seconds, sometimes with a key, and then checks the outcome. Most assertions read what
 * the stubs print, so a fact depends on the exact wording and the simulated timestamps of
 * Engine.Print and the plugin's log. Others inspect the scene's audio sources, PhotonNetwork.Sent
 * or the voice Recorder directly. Network facts set PhotonNetwork's static flags themselves and
 * push events in through NetworkingClient.Deliver, the way a room would.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Strobotnik.Klattersynth;
using UnityEngine;
using Xunit;

namespace CartRadio.Tests
{
    // One test a job of jobs.md, through Plugin as the loader and the engine drive it.
    public class JobTests
    {
        [Fact]
        public void Start_LoadsBitsEffectsAndSongs_AndBothCartsPlayOneSong()
        {
            // The '#' line and the blank line must not become bits, so exactly 2 are counted;
            // broken.wav checks that an unreadable song is reported, and notes.txt that it is kept
            // out of the 2 songs.
            using var station = new Station("One.\n# not a line\n\nTwo.\n", "", "alpha.wav", "beta.wav");
            station.Wav("sfx/horn.wav", 0.5f);
            File.WriteAllText(Path.Combine(station.Folder, "music", "broken.wav"), "not audio");
            File.WriteAllText(Path.Combine(station.Folder, "music", "notes.txt"), "not a song");
            station.Cart("Cart 1");
            station.Cart("Cart 2");
            station.Start();
            station.Run(4);

            Assert.Single(station.Lines("loaded 2 joke(s) and bit(s)"));
            Assert.Single(station.Lines("loaded 1 sound effect(s)"));
            Assert.Single(station.Lines("Couldn't load broken.wav"));
            Assert.Single(station.Lines("loaded 2 song(s): alpha, beta."));
            Assert.Empty(station.Lines("not a line"));
            // The text after " plays " holds the clip name and its start time, so equal strings
            // mean both carts run the same song from the same second.
            var playing = station.Lines("Cart Radio plays").Select(l => l.Split(" plays ")[1]).ToList();
            Assert.Equal(2, playing.Count);
            Assert.Equal(playing[0], playing[1]);
        }

        [Fact]
        public void Start_WithNothingInTheFolder_WarnsAndPlaysNothing()
        {
            using var station = new Station();
            station.Cart();
            station.Start();
            station.Run(3);

            // The sfx folder is made even when there is nothing to load.
            Assert.True(Directory.Exists(Path.Combine(station.Folder, "sfx")));
            Assert.Single(station.Lines("No jokes.txt found"));
            Assert.Single(station.Lines("No songs found"));
            Assert.Empty(station.Sources("Cart Radio"));
            Assert.Empty(station.Lines(" plays "));
        }

        [Fact]
        public void CartRadios_JoinTheRunningSong_WithTheDJPitch_AndGoWithTheirCart()
        {
            using var station = new Station("(sfx horn)", "[DJ]\nPitch = 150", "alpha.wav");
            station.Wav("music/alpha.wav", 1.8f);
            station.Wav("sfx/horn.wav", 0.5f);
            PhysGrabCart first = station.Cart("Cart 1");
            station.Start();
            station.Run(1.5f);
            station.Cart("Cart 2");
            station.Run(1);

            // The opening bit ends and the song starts at 1.02 s; the second cart is found at 2.02 s.
            AudioSource[] music = station.Sources("Cart Radio");
            Assert.Equal(2, music.Length);
            Assert.Same(music[0].clip, music[1].clip);
            // The song started at 1.02 s and the second cart is found at 2.02 s, so its radio
            // should join about 1.0 s in, allowing a frame or so either way.
            Assert.InRange(music[1].time, 0.9f, 1.1f);
            // The Pitch of 150 from the [DJ] section must reach every DJ voice, not only the first
            // cart's.
            Assert.All(UnityEngine.Object.FindObjectsOfType<Speech>().Where(s => s.name == "Cart Radio DJ"),
                dj => Assert.Equal(150, dj.voiceBaseFrequency));

            // The song ends at 2.82 s, before the next scan drops the first cart's radio.
            UnityEngine.Object.Destroy(first.gameObject);
            // Only the log written after the first cart is destroyed is checked, so its earlier
            // lines can't match "Cart 1/".
            int before = station.Log.Length;
            station.Run(2);
            string after = station.Log.Substring(before);
            // The 1.8 s song ends, the remaining radio stops, and the bit with the horn follows on
            // the second cart alone.
            Assert.Contains("Cart 2/Cart Radio stops", after);
            Assert.Contains("Cart 2/Cart Radio plays horn", after);
            Assert.DoesNotContain("Cart 1/", after);
        }

        [Fact]
        public void Playlist_PlaysTheNextSongWhenOneEnds_NeverTheSameTwiceRunning()
        {
            using var station = new Station("Hi.", "[DJ]\nOn = false", "a.wav", "b.wav", "c.wav");
            station.Cart();
            station.Start();
            station.Run(12);

            // Index 0 keeps the first letter of the clip name, so songs a, b and c are compared by
            // letter.
            var songs = station.Lines("Cart Radio plays").Select(l => l.Split(" plays ")[1][0]).ToList();
            Assert.InRange(songs.Count, 11, 13);
            // Zip pairs each song with the next, so no song may follow itself, while all three
            // must still come up.
            Assert.All(songs.Zip(songs.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
            Assert.Equal(3, songs.Distinct().Count());
            // With On = false in [DJ] no bit is read between songs.
            Assert.Empty(station.Lines(" says "));
        }

        [Fact]
        public void ToggleKey_MutesAndUnmutesEveryCart()
        {
            using var station = new Station(null, "", "a.wav");
            station.Cart("Cart 1");
            station.Cart("Cart 2");
            station.Start();
            station.Run(0.5f, KeyCode.Y);

            Assert.Single(station.Lines("Cart Radio off."));
            // Two carts with two sources each (music and DJ) give 4 muted sources.
            Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(s => s.mute));
            station.Run(0.5f, KeyCode.Y);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.mute);
        }

        [Fact]
        public void VolumeKeys_StepThePersonalVolume_WithinOneAndShowIt()
        {
            using var station = new Station(null, "[Radio]\nVolume = 0.98\nDJVolume = 0.5\nHearingDistance = 20", "a.wav");
            station.Cart();
            station.Start();
            station.Run(0.5f, KeyCode.Equals);

            // Volume 0.98 plus one step is capped at 1, which the screen shows as 100%.
            Assert.Equal(1f, station.Sources("Cart Radio")[0].volume);
            Assert.Equal(0.8f, station.Sources("Cart Radio DJ")[0].volume, 3);
            // HearingDistance of 20 must reach the music and DJ sources alike.
            Assert.All(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => Assert.Equal(20, s.maxDistance));
            Assert.Single(station.Lines("screen: Cart FM volume (just for you): 100%"));
            station.Run(0.5f, KeyCode.Minus);
            // One step down from 1 gives 0.95, so each key press moves the volume by 0.05.
            Assert.Equal(0.95f, station.Sources("Cart Radio")[0].volume, 3);
        }

        [Fact]
        public void DJBit_StopsTheMusic_ReadsEachDirection_ThenPlaysTheNextSong()
        {
            // Each direction gets checked: plain lines at 200 Hz, BOT at 110 Hz, PANIC at 320 Hz,
            // a 5 s pause, a found and a missing sound effect, and (songs 2) before the next bit.
            using var station = new Station("Hello carts.\nBOT: Beep.\n(pause 5)\nPANIC: Fire!\n(sfx horn)\n(sfx nothing)\nDJ: Back to music.\n(songs 2)\n",
                "", "alpha.wav");
            station.Wav("sfx/horn.wav", 0.5f);
            station.Cart();
            station.Start();
            station.Run(16);

            Assert.True(station.Times("Cart Radio stops")[0] < station.Times("says (200 Hz): hello carts.")[0]);
            Assert.Single(station.Lines("says (110 Hz): beep."));
            // The gap is the 5 s pause plus the time the robot voice spends on beep., with room
            // for frame steps.
            Assert.InRange(station.Times("(320 Hz): fire!")[0] - station.Times("beep.")[0], 5, 7);
            Assert.Single(station.Lines("Cart 1/Cart Radio plays horn once at volume 0.15"));
            Assert.Single(station.Lines("Sound effect 'nothing' not found"));
            float end = station.Times("says (200 Hz): back to music.")[0], next = station.Times("hello carts.")[1];
            // After the bit's last line and before the bit comes round again, exactly 2 songs must
            // start.
            Assert.Equal(2, station.Times("plays alpha from").Count(t => t > end && t < next));
        }

        [Fact]
        public void DJBits_ComeFromAShuffledDeck_EachOnceBeforeAnyRepeats()
        {
            using var station = new Station("A.\n\nB.\n\nC.\n", "", "a.wav");
            station.Cart();
            station.Start();
            station.Run(16);

            var said = station.Lines(" says ").Select(l => l.Split(": ")[1]).ToList();
            // With three bits, the first three said are all different and so are the next three,
            // which shows a fresh deck after each pass.
            Assert.True(said.Count >= 6);
            Assert.Equal(3, said.Take(3).Distinct().Count());
            Assert.Equal(3, said.Skip(3).Take(3).Distinct().Count());
        }

        [Fact]
        public void RecordedLine_PlaysInsteadOfTheRobotVoice_AndTheBitWaitsForIt()
        {
            // The recording is named by the first 16 lowercase hex digits of the SHA-1 of the
            // speaker tag and the lowered line, joined by '|'.
            string key = System.Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("BOT|beep."))).Substring(0, 16).ToLowerInvariant();
            using var station = new Station("BOT: Beep.\nAfter.", "", "a.wav");
            station.Wav($"voice/{key}.wav", 3);
            station.Cart();
            station.Start();
            station.Run(6);

            Assert.Single(station.Lines("loaded 1 recorded DJ line(s)"));
            Assert.Empty(station.Lines("beep."));
            // The recorded line lasts 3 s, so the next line comes between 3 and 4 s after the
            // recording starts instead of after a spoken beep.
            Assert.InRange(station.Times("after.")[0] - station.Times($"Cart Radio DJ plays {key} once")[0], 3, 4);
        }

        [Fact]
        public void Episodes_PlayFirst_InNumberOrder_EachOnce()
        {
            using var station = new Station("Plain.\n\n(episode 3)\nThird.\n\n(episode 1)\nFirst.\n\n(episode 2)\nSecond.\n",
                "[DJ]\nEpisodesInOrder = true", "a.wav");
            station.Cart();
            station.Start();
            station.Run(12);

            var said = station.Lines(" says ").Select(l => l.Split(": ")[1]).Take(4);
            // The episodes are written as 3, 1, 2 but must be said as 1, 2, 3, and only then the
            // plain bit.
            Assert.Equal(new[] { "first.", "second.", "third.", "plain." }, said);
        }

        [Fact]
        public void Master_SendsItsTimelineToTheOthers()
        {
            using var station = new Station("Hi.\n(sfx horn)", "", "alpha.wav");
            station.Wav("sfx/horn.wav", 0.5f);
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
            station.Cart();
            station.Start();
            station.Run(6);

            var sent = PhotonNetwork.Sent.Select(s => (object[])s.content).ToList();
            Assert.All(PhotonNetwork.Sent, s => Assert.Equal(ReceiverGroup.Others, s.receivers));
            // Distinct and Order reduce the sent kinds to one sorted list, so each of the five
            // kinds must occur and no other.
            Assert.Equal(new[] { "hb", "say", "sfx", "song", "stop" }, sent.Select(d => (string)d[0]).Distinct().Order());
            Assert.Contains(sent, d => (string)d[0] == "say" && (string)d[1] == "Hi.");
            Assert.Contains(sent, d => (string)d[0] == "song" && (string)d[1] == "alpha");
        }

        [Fact]
        public void Client_FollowsOnlyTheMaster_UntilItFallsSilent()
        {
            using var station = new Station(null, "", "alpha.wav", "beta.wav");
            station.Wav("music/alpha.wav", 40);
            station.Wav("music/beta.wav", 40);
            station.Wav("sfx/horn.wav", 0.5f);
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = new Player { ActorNumber = 1 };
            station.Cart();
            station.Start();
            station.Run(0.1f);
            void Hear(int sender, string kind, string text, float number)
            {
                // Each event is an object array of kind, text and number under code 177, and half
                // a second is run after it so the plugin can react.
                PhotonNetwork.NetworkingClient.Deliver(new ExitGames.Client.Photon.EventData { Code = 177, Sender = sender, CustomData = new object[] { kind, text, number } });
                station.Run(0.5f);
            }

            // Actor 2 is not the master client (actor 1), so its song at 20 s must be ignored.
            Hear(2, "song", "beta", 20);
            Assert.Empty(station.Lines("from 20.0 s"));
            Hear(1, "song", "beta", 5);
            // A second song event for the running song at 6 s must not restart it, so only the
            // start at 5.0 s is printed.
            Hear(1, "song", "beta", 6);
            Assert.Single(station.Lines("plays beta from 5.0 s"));
            Assert.Empty(station.Lines("from 6.0 s"));
            Hear(1, "say", "Hi there", 1);
            Assert.Single(station.Lines("says (110 Hz): hi there"));
            Hear(1, "sfx", "horn", 0);
            Assert.Single(station.Lines("plays horn once"));
            Hear(1, "stop", "", 0);
            Assert.Single(station.Lines("Cart Radio stops"));
            // The stop is heard at about 2.6 s (0.1 plus five runs of 0.5); 13.5 s later nothing
            // new has started, but within 1.5 s more the client plays on its own.
            station.Run(13.5f);
            Assert.Equal(2, station.Lines(" from ").Count);
            station.Run(1.5f);
            Assert.Equal(3, station.Lines(" from ").Count);
            // A client that is not master must never send events.
            Assert.Empty(PhotonNetwork.Sent);
        }

        [Fact]
        public void OnAir_FeedsTheRadioToVoiceChat_At24kHz_UntilTheMicComesBack()
        {
            using var station = new Station("(sfx horn)", "", "tone.wav");
            // A 10 s, 440 Hz tone at 22050 Hz, so the sent audio shows both the resampling to 24
            // kHz and the pitch kept.
            station.Wav("music/tone.wav", 10, 22050, 440);
            station.Wav("sfx/horn.wav", 0.5f);
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.MasterClient = new Player { ActorNumber = 1 };
            var voice = new GameObject("Player Voice Chat").AddComponent<PlayerVoiceChat>();
            Recorder recorder = Traverse.Create(voice).Field<Recorder>("recorder").Value;
            station.Cart();
            station.Start();
            // The opening bit plays the horn before going on air, and the song starts at 1.02 s.
            station.Run(1.5f);
            station.Run(0.5f, KeyCode.O);
            station.Run(0.5f, KeyCode.RightBracket);
            station.Run(1, KeyCode.P);

            Assert.Equal(Recorder.InputSourceType.Factory, recorder.SourceType);
            Assert.True(recorder.DebugEchoMode);
            Assert.Contains("ON AIR  40%", station.Log);
            float[] sent = recorder.Sent.SelectMany(b => b).ToArray();
            Assert.Equal(24000, recorder.SentRate);
            // On air from the O press at about 1.5 s until 3.5 s gives about 2 s, or 48000 samples
            // at 24 kHz.
            Assert.InRange(sent.Length, 1.9 * 24000, 2.1 * 24000);
            // Upward zero crossings per second count the cycles, which should stay near the tone's
            // 440 Hz.
            int rises = Enumerable.Range(1, sent.Length - 1).Count(i => sent[i - 1] < 0 && sent[i] >= 0);
            Assert.InRange(rises / (sent.Length / 24000f), 430, 450);
            // The expected peak is 0.4 × 0.55 × 0.5 = 0.11, within 0.01, the first factor matching
            // the 40% shown on screen.
            Assert.InRange(sent.Max(), 0.4 * 0.55 * 0.5 - 0.01, 0.4 * 0.55 * 0.5 + 0.01);

            station.Run(0.5f, KeyCode.O);
            // Pressing O a second time goes off air and hands the recorder back to the microphone.
            Assert.Equal(Recorder.InputSourceType.Microphone, recorder.SourceType);
            Assert.Single(station.Lines("Cart FM off air (mic back on)"));
        }

        [Fact]
        public void OnAir_WithoutVoiceChat_SaysItIsWaiting()
        {
            using var station = new Station(null, "", "a.wav");
            station.Cart();
            station.Start();
            station.Run(0.5f, KeyCode.O);

            Assert.Single(station.Lines("waiting for voice chat"));
        }
    }
}
