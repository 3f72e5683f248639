// Stand-in for Photon Voice: the audio source types that a plugin implements, and the recorder that
// sends the local player's voice. With the Factory source it takes its audio from InputFactory;
// what it would send to the other players (each buffer pushed while TransmitEnabled) is kept in Sent.
using System;
using System.Collections.Generic;

namespace Photon.Voice
{
    public class ObjectFactory<TType, TInfo>
    {
        private readonly Func<TInfo, TType> make;

        public ObjectFactory(Func<TInfo, TType> make) { this.make = make; }

        public TType New(TInfo info) => make(info);
    }

    public interface IAudioPusher<T> : IDisposable
    {
        int SamplingRate { get; }
        int Channels { get; }
        string Error { get; }
        void SetCallback(Action<T[]> callback, ObjectFactory<T[], int> bufferFactory);
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder
    {
        public enum InputSourceType { Microphone, Factory }

        private IAudioPusher<float> source;

        public bool TransmitEnabled, RecordingEnabled, DebugEchoMode;
        public InputSourceType SourceType;
        public Func<IAudioPusher<float>> InputFactory;

        public readonly List<float[]> Sent = new List<float[]>();
        public int SentRate { get; private set; }

        public void RestartRecording()
        {
            source?.Dispose();
            source = SourceType == InputSourceType.Factory ? InputFactory() : null;
            source?.SetCallback(buffer => { if (TransmitEnabled) Sent.Add(buffer); }, new ObjectFactory<float[], int>(n => new float[n]));
            if (source != null) SentRate = source.SamplingRate;
        }
    }
}
