// Stand-in for the Klattersynth speech synth component: a line is printed with its frequency, and
// the voice talks for a time that grows with the text, through the AudioSource beside it.
using System.Linq;
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public enum VoicingSource { natural }

    public class Speech : MonoBehaviour
    {
        public int voiceBaseFrequency, msPerSpeechFrame = 10;
        public VoicingSource voicingSource;
        public float flutter, flutterSpeed;
        private float talkingUntil;

        public void speak(int voiceFrequency, VoicingSource voicingSource, string text, bool bakeWaveform, object unused)
        {
            bool muted = FindObjectsOfType<AudioSource>().Any(a => a.gameObject == gameObject && a.mute);
            Engine.Print($"{gameObject.path} says ({voiceFrequency} Hz): {text}{(muted ? " (muted)" : "")}");
            talkingUntil = Time.time + 0.3f + text.Length * 6 * msPerSpeechFrame / 1000f;
        }

        public bool isTalking() => Time.time < talkingUntil;

        public void stop(bool immediately) { talkingUntil = 0; }
    }
}
