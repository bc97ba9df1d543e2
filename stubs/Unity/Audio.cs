// A stand-in for the Unity engine's audio: clips hold real samples, a source keeps a real play clock
// and computes its spectrum from the clip at the play head. No sound is output.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded }
    public enum AudioType { MPEG = 13 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning }

    public class AudioClip : Object
    {
        // Interleaved samples, all channels.
        internal float[] data;

        public int frequency { get; private set; }
        public int channels { get; private set; }
        public int samples => data.Length / channels;
        public float length => (float)samples / frequency;
        /// <summary>
        /// In this stub the state is always Loaded and LoadAudioData always returns true, because
        /// every clip already holds its samples in memory. In Unity a clip can be Unloaded or
        /// Loading until its data is loaded.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        /// <summary>
        /// The stream argument is ignored here, and the clip always gets a zeroed in-memory buffer
        /// of lengthSamples * channels floats. Unity uses the flag to decide whether the clip is
        /// streamed.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        // An MP3 file decoded to samples; null when it holds no audio.
        internal static AudioClip Decode(byte[] mp3)
        {
            try
            {
                using (var f = new NLayer.MpegFile(new System.IO.MemoryStream(mp3)))
                {
                    var all = new List<float>();
                    var buf = new float[16384];
                    int n;
                    while ((n = f.ReadSamples(buf, 0, buf.Length)) > 0) all.AddRange(buf.Take(n));
                    if (all.Count == 0 || f.SampleRate <= 0) return null;
                    return new AudioClip { channels = f.Channels, frequency = f.SampleRate, data = all.ToArray() };
                }
            }
            catch (Exception) { return null; }
        }

        public bool GetData(float[] into, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, into, 0, Math.Min(into.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private AudioClip clipV;
        private bool playing, paused;
        private double at, since;

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private static double Now => Time.realtimeSinceStartupAsDouble;

        public AudioClip clip
        {
            get => clipV;
            set { Stop(); clipV = value; }
        }

        // The play head in seconds; reaching the end stops a clip that doesn't loop.
        public float time
        {
            get
            {
                if (clipV == null) return 0f;
                double t = at + (playing && !paused ? (Now - since) * pitch : 0);
                if (t >= clipV.length)
                {
                    if (loop) t %= clipV.length;
                    else if (playing) { playing = paused = false; at = t = 0; }
                }
                return (float)t;
            }
            set { at = clipV == null ? 0 : Mathf.Clamp(value, 0f, clipV.length); since = Now; }
        }
        public int timeSamples
        {
            get => clipV == null ? 0 : Math.Min((int)(time * clipV.frequency), clipV.samples);
            set => time = clipV == null ? 0f : (float)value / clipV.frequency;
        }
        public bool isPlaying { get { var _ = time; return playing && !paused; } }

        public void Play()
        {
            if (clipV == null) return;
            if (playing && !paused) at = 0;
            playing = true;
            paused = false;
            since = Now;
        }
        public void Stop() { playing = paused = false; at = 0; }
        public void Pause()
        {
            if (!playing || paused) return;
            at = time;
            paused = true;
        }
        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            since = Now;
        }

        // Magnitudes of the clip's spectrum at the play head: a window of 2 * samples.Length samples of
        // the channel, weighted, as DFT bins 0 .. samples.Length - 1.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples, 0, samples.Length);
            if (clipV == null || !isPlaying) return;
            // This stub accepts any buffer length. Unity requires a power of two between 64 and
            // 8192.
            int n = samples.Length * 2, start = timeSamples, ch = clipV.channels;
            var x = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                int s = start + i;
                // Every window except Rectangular is weighted as Hanning here, so Triangle and
                // Hamming give the same result as Hanning. Unity applies the window that is named.
                double w = window == FFTWindow.Rectangular ? 1 : 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
                x[i] = (s < clipV.samples ? clipV.data[s * ch + Math.Min(channel, ch - 1)] : 0) * w;
                sum += w;
            }
            for (int k = 0; k < samples.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * k * i / n;
                    re += x[i] * Math.Cos(a);
                    im -= x[i] * Math.Sin(a);
                }
                samples[k] = (float)(Math.Sqrt(re * re + im * im) / sum);
            }
        }
    }

    public class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name)
        {
            this.name = name;
            Resources.Register(this);
        }
    }
}
