// Stand-in for Unity's audio types: AudioClip (from WAV headers or Create), AudioSource playback state on the clock, AudioListener, AudioSettings; nothing is heard.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream flag is ignored in this stub.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }

        // the RIFF header of a PCM WAV: fmt gives channels, rate and sample size; data gives the sample count
        internal static AudioClip FromWav(string name, byte[] b)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException(name + " is not a WAV file");
            var clip = new AudioClip { name = name };
            int bits = 16;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4); int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { clip.channels = BitConverter.ToInt16(b, p + 10); clip.frequency = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") clip.samples = Math.Min(len, b.Length - p - 8) / Math.Max(1, clip.channels * bits / 8);
                p += 8 + len + (len & 1);
            }
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        float started, offset, oneShotUntil;
        bool playing, paused;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>
        /// Elapsed time follows Time.unscaledTime whatever pitch is set, while in Unity playback
        /// time runs faster or slower with pitch.
        /// </summary>
        float Elapsed => offset + (playing && !paused ? Time.unscaledTime - started : 0f);
        public float time
        {
            get { float len = clip != null ? clip.length : 0f; return len <= 0f ? 0f : loop ? Elapsed % len : Math.Min(Elapsed, len); }
            set { offset = value; started = Time.unscaledTime; }
        }
        public bool isPlaying =>
            (playing && !paused && clip != null && (loop || Elapsed < clip.length)) || Time.unscaledTime < oneShotUntil;

        public void Play() { playing = true; paused = false; offset = 0f; started = Time.unscaledTime; }
        public void Pause() { if (playing && !paused) { offset = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; started = Time.unscaledTime; } }
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c != null) oneShotUntil = Math.Max(oneShotUntil, Time.unscaledTime + c.length / Math.Max(0.01f, Math.Abs(pitch)));
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int sampleRate;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This always gives stereo at 48000 Hz in this stub, whereas Unity reports the
        /// configuration of the actual output device.
        /// </summary>
        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, sampleRate = 48000 };
    }
}
