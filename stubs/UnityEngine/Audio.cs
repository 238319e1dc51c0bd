// Stand-in of Unity's audio and of UnityWebRequest's audio download (UnityEngine,
// UnityEngine.Networking): no sound is output. A request reads its file when the engine next
// polls it and fails for a missing file or bytes that are not of the audio type asked for.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object { }

    public enum AudioType { UNKNOWN, OGGVORBIS, WAV }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip? clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying becomes true when a live clip is set and stays true until Stop, because no
        /// sound runs here; in Unity it turns false once a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType type;
        internal AudioClip? clip;
        public Result result { get; private set; }
        public string? error { get; private set; }

        internal UnityWebRequest(string uri, AudioType type)
        {
            this.uri = uri;
            this.type = type;
        }

        public UnityWebRequestAsyncOperation SendWebRequest() => new(this);

        public void Abort() => Fail(Result.ConnectionError, "Request aborted");

        public void Dispose() { }

        internal bool Complete()
        {
            if (result != Result.InProgress) return true;
            // Any URI is read as a local file path, so an http address is looked up on disk where
            // Unity would download it, and only the first bytes' tags are checked rather than a
            // full decode.
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host: " + path);
                return true;
            }
            byte[] data = File.ReadAllBytes(path);
            string Tag(int at) => data.Length >= at + 4 ? Encoding.ASCII.GetString(data, at, 4) : "";
            bool valid = type switch
            {
                AudioType.WAV => Tag(0) == "RIFF" && Tag(8) == "WAVE",
                AudioType.OGGVORBIS => Tag(0) == "OggS",
                _ => false
            };
            if (!valid)
                Fail(Result.DataProcessingError, "Unable to decode " + type + " audio data");
            else
            {
                clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
                result = Result.Success;
            }
            return true;
        }

        private void Fail(Result failure, string message)
        {
            if (result != Result.InProgress) return;
            result = failure;
            error = message;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => this.request = request;
        public override bool isDone => request.Complete();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip ?? throw new InvalidOperationException(www.error);
    }
}
