/*
 * Tests three rules. Joke pause directions are timed by reading times back from a running
 * Station's log. RadioMixer and RadioPusher are driven directly, checking how the mixer plays,
 * ends and clamps clips and when the pusher passes samples on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CartRadio.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void JokeDirections_NeedTheirSpace_ClampTheirNumbers_AndFallBack()
        {
            using var station = new Station("One.\n(pause 99)\nTwo.\n(pause soon)\nThree.\n(pauses 2)\n", "", "a.wav");
            station.Cart();
            station.Start();
            station.Run(18);

            // Each line talks 0.54 s and is followed by 0.7 s: 99 becomes 10 s, "soon" 1.5 s.
            Assert.InRange(station.Times("two.")[0] - station.Times("one.")[0], 11.2, 11.3);
            // Each gap is 0.54 + 0.7 s plus the pause: 11.24 s for the clamped 99 and 2.74 s for
            // the fallback "soon", each inside its range.
            Assert.InRange(station.Times("three.")[0] - station.Times("two.")[0], 2.7, 2.8);
            // "(pauses 2)" lacks the space after "pause", so it is not a direction and the 200 Hz
            // voice says it once.
            Assert.Single(station.Lines("says (200 Hz): (pauses 2)"));
        }

        private static AudioClip Tone(int rate, float hz, float seconds, float level = 1) =>
            new AudioClip("tone", Enumerable.Range(0, (int)(rate * seconds)).Select(i => level * MathF.Sin(2 * MathF.PI * hz * i / rate)).ToArray(), 1, rate);

        [Fact]
        public void RadioMixer_KeepsPitch_DropsWhatPlaysOut_AndClamps()
        {
            var mixer = new RadioMixer { Volume = 1 };
            mixer.PlayMusic(Tone(12000, 1000, 1), 0);
            float[] mix = mixer.Render(12000);
            // About 500 rising zero crossings of a 1000 Hz tone means these 12000 samples span 0.5
            // s. The 12000 Hz clip therefore kept its pitch at 24000 samples per second.
            Assert.InRange(Enumerable.Range(1, 11999).Count(i => mix[i - 1] < 0 && mix[i] >= 0), 499, 501);

            mixer.PlayMusic(Tone(48000, 1000, 0.1f), 0);
            mixer.Render(12000);
            // The first 12000 samples cover 0.5 s, well past this 0.1 s clip, so the following
            // block must be silent.
            Assert.All(mixer.Render(2400), sample => Assert.Equal(0, sample));

            mixer.PlayShot(Tone(24000, 50, 0.1f), 1.5f);
            mixer.PlayShot(Tone(24000, 50, 0.1f), 1.5f);
            // Two full-scale shots at 1.5 each would peak near 3, but the mix is held to exactly
            // 1.
            Assert.Equal(1f, mixer.Render(2400).Max());
        }

        [Fact]
        public void RadioPusher_DropsPushesBeforeSetCallbackAndAfterDispose_AndHandsOnACopy()
        {
            var pusher = new RadioPusher();
            var received = new List<float[]>();
            float[] samples = { 0.1f, 0.2f, 0.3f };
            // Dropped, since no callback is set yet.
            pusher.Push(samples, 3);
            pusher.SetCallback(received.Add, new Photon.Voice.ObjectFactory<float[], int>(n => new float[n]));
            pusher.Push(samples, 2);
            // Changing the array after the push must not reach the received buffer.
            samples[0] = 9;
            pusher.Dispose();
            pusher.Push(samples, 3);

            Assert.Equal(new[] { 0.1f, 0.2f }, Assert.Single(received));
        }
    }
}
