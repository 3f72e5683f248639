// Stand-in for Unity's web request for audio clips: it reads the file behind a file URI and
// decodes it at once, WAV in own code (16-bit PCM, 32-bit float), OGG with NVorbis and MP3 with
// NLayer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AsyncOperation { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's ConnectionError and ProtocolError are absent, so a missing file and any decode
        /// failure both give DataProcessingError.
        /// </summary>
        public enum Result { InProgress, Success, DataProcessingError }

        private readonly string uri;
        private readonly AudioType type;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType type)
        {
            this.uri = uri;
            this.type = type;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public AsyncOperation SendWebRequest()
        {
            try
            {
                string file = new Uri(uri).LocalPath;
                (float[] data, int channels, int rate) = type == AudioType.WAV ? DecodeWav(File.ReadAllBytes(file))
                    : type == AudioType.OGGVORBIS ? DecodeOgg(file)
                    : DecodeMp3(file);
                if (data.Length == 0 || channels == 0) throw new InvalidDataException("no audio in the file");
                clip = new AudioClip(Path.GetFileNameWithoutExtension(file), data, channels, rate);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        /// <summary>
        /// Nothing is released here, unlike Unity, whose Dispose frees the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }

        private static (float[], int, int) DecodeWav(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int size = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, at + 8);
                    channels = BitConverter.ToUInt16(bytes, at + 10);
                    rate = BitConverter.ToInt32(bytes, at + 12);
                    bits = BitConverter.ToUInt16(bytes, at + 22);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format at the start of its sub-format.
                    if (format == 0xFFFE) format = BitConverter.ToUInt16(bytes, at + 32);
                }
                else if (id == "data")
                {
                    int start = at + 8;
                    float[] data = format == 1 && bits == 16 ? Enumerable.Range(0, size / 2).Select(i => BitConverter.ToInt16(bytes, start + 2 * i) / 32768f).ToArray()
                        : format == 3 && bits == 32 ? Enumerable.Range(0, size / 4).Select(i => BitConverter.ToSingle(bytes, start + 4 * i)).ToArray()
                        : throw new InvalidDataException($"unsupported WAV encoding (format {format}, {bits} bit)");
                    return (data, channels, rate);
                }
                at += 8 + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk in the WAV file");
        }

        private static (float[], int, int) DecodeOgg(string file)
        {
            using (var vorbis = new NVorbis.VorbisReader(file))
                return (ReadAll(vorbis.ReadSamples), vorbis.Channels, vorbis.SampleRate);
        }

        private static (float[], int, int) DecodeMp3(string file)
        {
            using (var mpeg = new NLayer.MpegFile(file))
                return (ReadAll(mpeg.ReadSamples), mpeg.Channels, mpeg.SampleRate);
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[8192];
            int count;
            while ((count = read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.Take(count));
            return all.ToArray();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.clip;
    }
}
