// Stand-in for Unity's audio API: mono clips, sources whose playback advances with the frames, and a
// microphone that hears a 16-bit PCM WAV file set by the host (silence when none).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Mono samples at a frequency; reads and writes wrap around the end.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples => data.Length;

        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Channels and stream are ignored, so the clip is always mono, unlike Unity, which
            // interleaves the given number of channels.
            return new AudioClip { name = name, data = new float[lengthSamples], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                this.data[(offsetSamples + i) % samples] = data[i];
            }
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = this.data[(offsetSamples + i) % samples];
            }
            return true;
        }

        internal float Sample(int index) => data[((index % samples) + samples) % samples];
    }

    public sealed class AudioSource : Component
    {
        private static readonly List<AudioSource> playing = new List<AudioSource>();
        private int position;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => this && playing.Contains(this);

        public void Play()
        {
            position = 0;
            if (clip && !playing.Contains(this))
            {
                playing.Add(this);
            }
        }

        public void Stop() => playing.Remove(this);

        /// <summary>The last samples.Length samples played, times volume; zeros when nothing plays.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                int index = position - samples.Length + i;
                samples[i] = isPlaying && clip && (index >= 0 || loop) ? clip.Sample(index) * volume : 0f;
            }
        }

        internal static void Advance()
        {
            foreach (AudioSource source in playing.ToArray())
            {
                if (!source || !source.clip || !source.gameObject.activeInHierarchy)
                {
                    playing.Remove(source);
                    continue;
                }
                source.position += (int)Math.Round(source.clip.frequency * Time.deltaTime);
                if (source.position >= source.clip.samples)
                {
                    if (source.loop)
                    {
                        source.position %= source.clip.samples;
                    }
                    else
                    {
                        playing.Remove(source);
                    }
                }
            }
        }
    }

    /// <summary>One default device. It records into a looping clip as the frames pass.</summary>
    public static class Microphone
    {
        private static AudioClip recording;
        private static int position;
        private static float[] heard = new float[0];
        private static int heardFrequency = 1;
        private static double heardCursor;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            // The device name and loop are ignored, so recording always wraps round, whereas Unity
            // with loop false stops at the end of the clip.
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            position = 0;
            return recording;
        }

        public static int GetPosition(string deviceName) => recording ? position : 0;

        public static void End(string deviceName) => recording = null;

        public static bool IsRecording(string deviceName) => recording;

        // Stand-in only: what the device hears from now on, a 16-bit PCM WAV file (first channel)
        // played over and over; null for silence.
        public static void Hear(string wavPath)
        {
            heard = new float[0];
            heardCursor = 0;
            if (wavPath == null)
            {
                return;
            }
            using var reader = new BinaryReader(File.OpenRead(wavPath));
            reader.ReadBytes(12);
            int channels = 1;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = reader.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                    heardFrequency = BitConverter.ToInt32(fmt, 4);
                }
                else if (id == "data")
                {
                    byte[] pcm = reader.ReadBytes(size);
                    heard = new float[pcm.Length / 2 / channels];
                    for (int i = 0; i < heard.Length; i++)
                    {
                        heard[i] = BitConverter.ToInt16(pcm, i * 2 * channels) / 32768f;
                    }
                    return;
                }
                else
                {
                    reader.ReadBytes(size + (size & 1));
                }
            }
        }

        internal static void Advance()
        {
            if (!recording)
            {
                return;
            }
            int count = (int)Math.Round(recording.frequency * Time.deltaTime);
            var chunk = new float[count];
            for (int i = 0; i < count && heard.Length > 0; i++)
            {
                chunk[i] = heard[(int)heardCursor % heard.Length];
                heardCursor = (heardCursor + (double)heardFrequency / recording.frequency) % heard.Length;
            }
            recording.SetData(chunk, position);
            position = (position + count) % recording.samples;
        }
    }
}
