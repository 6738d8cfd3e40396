// Stand-in for the Unity engine's audio and local file requests (UnityEngine,
// UnityEngine.Networking). Clips hold their samples; a source plays in engine time and is heard by
// no one. An MP3 request decodes the file with NLayer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            data = new float[lengthSamples * channels],
        };

        public bool SetData(float[] source, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + source.Length > data.Length) return false;
            Array.Copy(source, 0, data, offsetSamples * channels, source.Length);
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
        public AudioRolloffMode rolloffMode;
        private bool playing;
        private int offset;
        private float startedAt;

        /// <summary>True after Play until Stop, or until a non-looping clip has run out.</summary>
        public bool isPlaying => playing && clip && (loop || Time.time - startedAt < clip.length - offset / (float)clip.frequency);
        public int timeSamples
        {
            get => !isPlaying ? offset : offset + (int)((Time.time - startedAt) * clip.frequency) % Math.Max(1, clip.samples);
            set => offset = value;
        }
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() { playing = false; offset = 0; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal Uri Uri;
        internal AudioClip Clip;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Reads and decodes the local file at once; the operation is done when yielded.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using var mpeg = new NLayer.MpegFile(Uri.LocalPath);
                var samples = new List<float>();
                var buffer = new float[4608];
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                Clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(Uri.LocalPath),
                    samples.Count / mpeg.Channels, mpeg.Channels, mpeg.SampleRate, false);
                Clip.SetData(samples.ToArray(), 0);
                result = Result.Success;
            }
            catch (Exception exception)
            {
                result = exception is System.IO.IOException or UnauthorizedAccessException ? Result.ConnectionError : Result.DataProcessingError;
                error = exception.Message;
            }
            // Unity finishes a request over later frames, but here the file is read and decoded
            // before this returns, so isDone is already true and no frame passes.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored, so every file is decoded as MP3; Unity decodes by the type it
        /// is given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => new() { Uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.Clip;
    }
}
