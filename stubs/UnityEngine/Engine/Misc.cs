// Stand-in for UnityEngine.Networking (engine): web requests with no network; file:// URLs are read from disk.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public void Dispose() { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioType Type;
        internal AudioClip Clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.Clip;
    }

    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequest Request;
    }

    // A request runs over the next frame. Only local files are served; any other URL fails to connect.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        int _sentFrame = -1;
        Result _result;
        string _error;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>
        /// Completion is tied to the frame counter alone: a request always finishes on the frame
        /// after it was sent, whatever the file's size, where Unity's timing depends on the
        /// transfer.
        /// </summary>
        public bool isDone => _sentFrame >= 0 && Time.frameCount > _sentFrame;
        public Result result => isDone ? _result : Result.InProgress;
        public string error => isDone ? _error : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_sentFrame >= 0) throw new InvalidOperationException("UnityWebRequest has already been sent");
            _sentFrame = Time.frameCount;
            (_result, _error) = Fetch();
            return new UnityWebRequestAsyncOperation { Request = this };
        }

        (Result, string) Fetch()
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile) return (Result.ConnectionError, "Cannot connect to destination host");
            if (!File.Exists(uri.LocalPath)) return (Result.ConnectionError, "Cannot connect to destination host");
            var bytes = File.ReadAllBytes(uri.LocalPath);
            var handler = downloadHandler ??= new DownloadHandler();
            handler.data = bytes;
            if (handler is DownloadHandlerAudioClip a)
            {
                // Only WAV data is decoded here. Any other audio type, such as OGG or MP3, which
                // Unity decodes, ends as a data processing error with a null clip.
                a.Clip = a.Type == AudioType.WAV ? Wav.Decode(Path.GetFileNameWithoutExtension(uri.LocalPath), bytes) : null;
                if (a.Clip == null) return (Result.DataProcessingError, "Unsupported file or audio format");
            }
            return (Result.Success, null);
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip { Type = audioType } };
    }

    // Uncompressed PCM WAV (8, 16, 24 or 32 bit integer, or 32-bit float) into a clip; anything else gives null.
    static class Wav
    {
        internal static AudioClip Decode(string name, byte[] b)
        {
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952 || BitConverter.ToUInt32(b, 8) != 0x45564157) return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4), at = p + 8;
                if (size < 0 || at + size > b.Length) size = b.Length - at;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, at); channels = BitConverter.ToUInt16(b, at + 2);
                    rate = BitConverter.ToInt32(b, at + 4); bits = BitConverter.ToUInt16(b, at + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, at + 24);
                }
                else if (id == "data")
                {
                    int width = bits / 8;
                    if (channels <= 0 || rate <= 0 || width <= 0 || (format != 1 && !(format == 3 && bits == 32))) return null;
                    int frames = size / (width * channels);
                    if (frames <= 0) return null;
                    var d = new float[frames * channels];
                    for (int i = 0; i < d.Length; i++)
                    {
                        int o = at + i * width;
                        d[i] = format == 3 ? BitConverter.ToSingle(b, o) : bits switch
                        {
                            8 => (b[o] - 128) / 128f,
                            16 => BitConverter.ToInt16(b, o) / 32768f,
                            24 => ((b[o] | b[o + 1] << 8 | b[o + 2] << 16) << 8 >> 8) / 8388608f,
                            _ => BitConverter.ToInt32(b, o) / 2147483648f,
                        };
                    }
                    var clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(d, 0);
                    return clip;
                }
                p = at + size + (size & 1);
            }
            return null;
        }
    }
}
