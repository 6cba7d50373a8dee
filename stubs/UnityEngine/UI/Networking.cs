// Stand-in for UnityEngine.Networking: a request reads local file:// URLs for real (other schemes
// fail as unreachable, there is no network here); an audio download makes a silent clip of the
// file's length, read from its WAV or MPEG header.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Done at once: the file is read before the operation is handed back.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            try
            {
                Uri uri = new Uri(url);
                if (!uri.IsFile) Fail(Result.ConnectionError, "Cannot resolve destination host");
                else if (!File.Exists(uri.LocalPath)) Fail(Result.ConnectionError, "Cannot connect to destination host");
                else
                {
                    byte[] data = File.ReadAllBytes(uri.LocalPath);
                    string problem = downloadHandler?.Receive(data, Path.GetFileNameWithoutExtension(uri.LocalPath));
                    if (problem != null) Fail(Result.DataProcessingError, problem);
                    else result = Result.Success;
                }
            }
            catch (Exception e) when (e is UriFormatException || e is IOException || e is UnauthorizedAccessException)
            {
                Fail(Result.ConnectionError, e.Message);
            }
            operation.Finish();
            return operation;
        }

        private void Fail(Result failure, string message) { result = failure; error = message; }

        public void Dispose() { downloadHandler?.Dispose(); }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { isDone = false; }
        internal void Finish() => Complete();
    }

    public abstract partial class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }

        /// <summary>Keeps the bytes; a handler that decodes them returns what went wrong, or null.</summary>
        internal virtual string Receive(byte[] bytes, string name) { data = bytes; return null; }
        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { _type = audioType; }
        public AudioClip audioClip { get; private set; }

        /// <summary>
        /// A null request, or one whose handler is not an audio one, gives null here, whereas Unity
        /// throws.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override string Receive(byte[] bytes, string name)
        {
            base.Receive(bytes, name);
            bool read = _type == AudioType.WAV ? AudioHeaders.Wav(bytes, out int samples, out int channels, out int frequency)
                : _type == AudioType.MPEG ? AudioHeaders.Mpeg(bytes, out samples, out channels, out frequency)
                : AudioHeaders.Wav(bytes, out samples, out channels, out frequency) || AudioHeaders.Mpeg(bytes, out samples, out channels, out frequency);
            if (!read) return "Error: Cannot create FMOD::Sound instance for clip \"" + name + "\"";
            audioClip = AudioClip.Create(name, Math.Max(samples, 1), channels, frequency, false);
            return null;
        }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    /// <summary>Reads a sound file's length and format from its header (no samples are decoded).</summary>
    internal static class AudioHeaders
    {
        internal static bool Wav(byte[] b, out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            if (b.Length < 12 || Ascii(b, 0) != "RIFF" || Ascii(b, 8) != "WAVE") return false;
            int bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Ascii(b, at);
                int size = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt " && at + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, at + 10);
                    frequency = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                else if (id == "data" && channels > 0 && bits > 0)
                {
                    samples = Math.Min(size, b.Length - at - 8) / (channels * bits / 8);
                    return true;
                }
                if (size < 0) return false;
                at += 8 + size + (size & 1);
            }
            return false;
        }

        private static readonly int[] Mpeg1Layer3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] Mpeg2Layer3 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        private static readonly int[] Rates = { 44100, 48000, 32000 };

        /// <summary>The first MPEG audio frame gives rate, channels and bit rate; the length follows from the file size.</summary>
        internal static bool Mpeg(byte[] b, out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            int at = 0;
            // An ID3v2 tag before the audio: its size is kept in 4 bytes of 7 bits.
            if (b.Length >= 10 && Ascii(b, 0).StartsWith("ID3")) at = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
            for (; at + 4 <= b.Length; at++)
            {
                if (b[at] != 0xFF || (b[at + 1] & 0xE0) != 0xE0) continue;
                int version = (b[at + 1] >> 3) & 3; // 3: MPEG 1, 2: MPEG 2, 0: MPEG 2.5
                int layer = (b[at + 1] >> 1) & 3;   // 1: layer III
                int bitrate = (b[at + 2] >> 4) & 15, rate = (b[at + 2] >> 2) & 3;
                if (version == 1 || layer != 1 || bitrate == 0 || bitrate == 15 || rate == 3) continue;
                int kbps = version == 3 ? Mpeg1Layer3[bitrate] : Mpeg2Layer3[bitrate];
                frequency = Rates[rate] / (version == 3 ? 1 : version == 2 ? 2 : 4);
                channels = ((b[at + 3] >> 6) & 3) == 3 ? 1 : 2;
                double seconds = (b.Length - at) * 8.0 / (kbps * 1000.0);
                samples = (int)(seconds * frequency);
                return true;
            }
            return false;
        }

        private static string Ascii(byte[] b, int at) => at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
    }
}
