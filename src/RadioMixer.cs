using System;
using System.Collections.Generic;
using UnityEngine;

namespace CartRadio
{
    // Voice audio source: mono float frames at a fixed rate, pushed to the
    // callback supplied by the voice sender.
    internal class RadioPusher : Photon.Voice.IAudioPusher<float>
    {
        public const int Rate = 24000;

        private Action<float[]> callback;
        private Photon.Voice.ObjectFactory<float[], int> bufferFactory;

        public int SamplingRate => Rate;
        public int Channels => 1;
        public string Error => null;

        public void SetCallback(Action<float[]> callback, Photon.Voice.ObjectFactory<float[], int> bufferFactory)
        {
            this.callback = callback;
            this.bufferFactory = bufferFactory;
        }

        // Hand off a copy in a buffer from the factory rather than the
        // caller's reused buffer.
        public void Push(float[] samples, int count)
        {
            // A push before SetCallback, or after Dispose, is dropped.
            if (callback == null || count <= 0) return;
            var buffer = bufferFactory.New(count);
            Array.Copy(samples, buffer, count);
            callback(buffer);
        }

        public void Dispose() { callback = null; }
    }

    internal class RadioMixer
    {
        private class Track
        {
            public float[] data;
            public int channels;
            public int frequency;
            public double position;
            public float gain;
        }

        private readonly Dictionary<AudioClip, float[]> cache = new Dictionary<AudioClip, float[]>();
        private readonly List<Track> shots = new List<Track>();
        private Track music;
        private float[] mix = new float[RadioPusher.Rate];

        // The background music has its own level; shots use the gain they
        // are played with.
        public const float MusicGain = 0.55f;

        // Overall level, applied to the mix before clamping.
        public float Volume = 0.35f;

        private Track MakeTrack(AudioClip clip, float gain)
        {
            // Sample data is read once per clip and shared by every track that plays it, so tracks
            // must not write to it.
            if (!cache.TryGetValue(clip, out var data))
            {
                data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);
                cache[clip] = data;
            }
            return new Track { data = data, channels = clip.channels, frequency = clip.frequency, gain = gain };
        }

        public void PlayMusic(AudioClip clip, float offset)
        {
            music = MakeTrack(clip, MusicGain);
            // Position is counted in source frames, so seconds times the clip's rate; 2.5 s at
            // 44100 Hz starts at frame 110250.
            music.position = offset * clip.frequency;
        }

        public void StopMusic() { music = null; }

        public void PlayShot(AudioClip clip, float gain)
        {
            shots.Add(MakeTrack(clip, gain));
        }

        public void Clear()
        {
            music = null;
            shots.Clear();
        }

        public float[] Render(int count)
        {
            // The buffer grows and is never shrunk. The returned array is reused by the next call,
            // so callers must copy it before rendering again.
            if (mix.Length < count) mix = new float[count];
            Array.Clear(mix, 0, count);

            // Music that plays out is dropped rather than looped.
            if (music != null && !AddTrack(music, count)) music = null;
            // Walk backwards so RemoveAt does not skip the shot that slides into the freed slot.
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                if (!AddTrack(shots[i], count)) shots.RemoveAt(i);
            }

            for (int i = 0; i < count; i++)
                mix[i] = Mathf.Clamp(mix[i] * Volume, -1f, 1f);
            return mix;
        }

        // Adds one track to the mix with linear resampling, taking the first
        // channel of each frame. Returns false once the track has played out.
        private bool AddTrack(Track track, int count)
        {
            int frames = track.data.Length / track.channels;
            // Source frames advanced per output sample. A 48000 Hz clip steps 2.0 and a 12000 Hz
            // clip steps 0.5, so pitch is kept whatever the clip's rate.
            double step = (double)track.frequency / RadioPusher.Rate;
            for (int i = 0; i < count; i++)
            {
                // A track ends when its integer index reaches the last frame, because
                // interpolation reads one frame ahead. A clip with one frame ends at once, and the
                // last frame itself is never played.
                int index = (int)track.position;
                if (index >= frames - 1) return false;

                float t = (float)(track.position - index);
                float a = track.data[index * track.channels];
                float b = track.data[(index + 1) * track.channels];
                mix[i] += (a + (b - a) * t) * track.gain;
                track.position += step;
            }
            return true;
        }
    }
}
