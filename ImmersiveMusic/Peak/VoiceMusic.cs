using System;
using System.Collections.Generic;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// Music in the game's own voice chat, so teammates without the mod hear it too.
    ///
    /// While it is on and the in-game player plays, the song is read off the player's clip as it
    /// plays, made mono at the voice's rate, and mixed into what the local player's recorder sends,
    /// at Volume. The recorder then has to send all the time, so its own voice detection is turned
    /// off and the mixer lets the microphone through only while it is loud enough to be talking.
    /// Off, the recorder gets back what the game had set.
    ///
    /// No second AudioSource: the song comes from the player's own clip.
    /// </summary>
    internal class VoiceMusic : MonoBehaviour
    {
        internal Action<string> Log = s => { };
        internal bool On;
        internal float Volume = 0.6f;

        private Recorder rec;                       // the recorder the music goes into, null while not sharing
        private bool gameTransmit, gameDetect;      // how the game had it
        private readonly Mixer mixer = new Mixer();
        private LocalVoice hooked;
        private AudioClip readClip;
        private int readAt;

        private void Update()
        {
            var mp = Plugin.Instance != null ? Plugin.Instance.Player : null;
            var src = mp != null ? mp.GetComponent<AudioSource>() : null;
            bool want = On && mp != null && mp.IsPlaying && src != null && src.clip != null;
            var r = want ? LocalRecorder() : null;
            if (r != rec) { GiveBack(); if (r != null) Take(r); }
            if (rec == null) return;
            mixer.Volume = Volume;
            Feed(src);
        }

        private void OnDisable() { GiveBack(); }

        private static Recorder LocalRecorder()
        {
            var c = Character.localCharacter;
            return c != null ? c.GetComponentInChildren<Recorder>() : null;
        }

        private void Take(Recorder r)
        {
            rec = r;
            gameTransmit = r.TransmitEnabled;
            gameDetect = r.VoiceDetection;
            mixer.Start(r.SamplingRate, r.VoiceDetectionThreshold);
            // A voice made again by the recorder gets the mixer again.
            if (r.Voice != hooked && r.Voice is LocalVoiceAudio<float> v) { v.AddPostProcessor(mixer); hooked = v; }
            // The music goes out between words too; the mixer gates the microphone instead.
            r.VoiceDetection = false;
            r.TransmitEnabled = true;
            readClip = null;
            Log("voice chat: the music is mixed into your voice");
        }

        private void GiveBack()
        {
            mixer.Stop();
            if (ReferenceEquals(rec, null)) return;
            // A recorder destroyed with its character needs nothing back.
            if (rec != null) { rec.TransmitEnabled = gameTransmit; rec.VoiceDetection = gameDetect; }
            rec = null;
            Log("voice chat: your voice only");
        }

        /// <summary>
        /// Hands the mixer what played since the last frame. A new song, or a jump of more than a
        /// second either way, starts reading at the play head.
        /// </summary>
        private void Feed(AudioSource src)
        {
            var clip = src.clip;
            int now = src.timeSamples;
            if (clip != readClip || now < readAt || now - readAt > clip.frequency)
            {
                readClip = clip; readAt = now;
                return;
            }
            int n = now - readAt;
            if (n <= 0) return;
            var buf = new float[n * clip.channels];
            clip.GetData(buf, readAt);
            readAt = now;
            mixer.Add(buf, clip.channels, clip.frequency);
        }

        /// <summary>
        /// Runs on the voice's frames: the microphone when it is loud enough, plus the music queued
        /// from the main thread. At most a second of music waits, so it never drifts far behind.
        /// </summary>
        private sealed class Mixer : IProcessor<float>
        {
            internal float Volume;
            private readonly Queue<float> music = new Queue<float>();
            private bool active;
            private int rate;
            private float threshold;
            private double pos;         // where the next output sample falls in the incoming samples
            private float last;         // the last incoming sample, for blending across chunks

            internal void Start(int samplingRate, float gate)
            {
                lock (music) { music.Clear(); rate = samplingRate; threshold = gate; pos = 0; last = 0f; active = true; }
            }

            internal void Stop() { lock (music) { active = false; music.Clear(); } }

            /// <summary>Interleaved samples at their own rate, made mono and resampled linearly.</summary>
            internal void Add(float[] buf, int channels, int frequency)
            {
                int n = buf.Length / channels;
                double step = (double)frequency / rate;
                lock (music)
                {
                    if (!active) return;
                    for (; pos < n; pos += step)
                    {
                        int i = (int)pos;
                        float a = i == 0 ? last : Mono(buf, i - 1, channels), b = Mono(buf, i, channels);
                        music.Enqueue(a + (b - a) * (float)(pos - i));
                    }
                    pos -= n;
                    last = Mono(buf, n - 1, channels);
                    while (music.Count > rate) music.Dequeue();
                }
            }

            private static float Mono(float[] buf, int i, int channels)
            {
                float s = 0f;
                for (int c = 0; c < channels; c++) s += buf[i * channels + c];
                return s / channels;
            }

            public float[] Process(float[] buf)
            {
                lock (music)
                {
                    if (!active) return buf;
                    float level = 0f;
                    foreach (var s in buf) level = Math.Max(level, Math.Abs(s));
                    bool talking = level >= threshold;
                    for (int i = 0; i < buf.Length; i++)
                    {
                        float m = music.Count > 0 ? music.Dequeue() * Volume : 0f;
                        buf[i] = Mathf.Clamp((talking ? buf[i] : 0f) + m, -1f, 1f);
                    }
                }
                return buf;
            }

            public void Dispose() { Stop(); }
        }
    }
}
