// A stand-in for Photon Voice: the local player's recorder. It takes the microphone in frames
// (20 ms at its sampling rate) as real time passes, runs voice detection on them, then the
// voice's post-processors, and keeps the frames it transmits, which the host and tests read.
// The microphone is whatever the host feeds it; silence when nothing does.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable
    {
        T[] Process(T[] buf);
    }

    public class LocalVoice { }

    public class LocalVoiceAudio<T> : LocalVoice
    {
        readonly List<IProcessor<T>> post = new List<IProcessor<T>>();

        public void AddPostProcessor(params IProcessor<T>[] processors) { lock (post) post.AddRange(processors); }

        internal T[] Process(T[] buf)
        {
            lock (post) foreach (var p in post) buf = p.Process(buf);
            return buf;
        }
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled { get; set; }
        public bool VoiceDetection { get; set; }
        public float VoiceDetectionThreshold { get; set; } = 0.01f;
        public int SamplingRate { get; set; } = 24000;
        public LocalVoice Voice { get; } = new LocalVoiceAudio<float>();
        public bool IsCurrentlyTransmitting { get; private set; }

        /// <summary>Stand-in: fills each frame with what the microphone hears.</summary>
        public Action<float[]> Microphone;
        /// <summary>Stand-in: the frames sent, the last five seconds of them.</summary>
        public readonly List<float[]> Sent = new List<float[]>();

        double taken;

        void Update()
        {
            int frame = SamplingRate / 50;
            double due = Time.unscaledDeltaTime * (double)SamplingRate;
            for (taken += due; taken >= frame; taken -= frame)
            {
                var buf = new float[frame];
                Microphone?.Invoke(buf);
                float level = 0f;
                foreach (var s in buf) level = Mathf.Max(level, Mathf.Abs(s));
                IsCurrentlyTransmitting = TransmitEnabled && (!VoiceDetection || level >= VoiceDetectionThreshold);
                if (!IsCurrentlyTransmitting) continue;
                buf = ((LocalVoiceAudio<float>)Voice).Process(buf);
                Sent.Add(buf);
                if (Sent.Count > 250) Sent.RemoveAt(0);
            }
        }
    }
}
