// Stand-in for the Unity engine: audio without a sound device. Nothing is heard; clips keep their
// samples and sources keep time against game time (Time.time), which is what the game waits on.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>How a 3D source fades with distance. Kept, not applied.</summary>
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    /// <summary>Reverb presets of AudioReverbFilter. Kept, not applied.</summary>
    public enum AudioReverbPreset
    {
        Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave,
        Arena, Hangar, CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry,
        Plain, ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User,
    }

    /// <summary>
    /// Sound data: interleaved float samples, either made in memory (Create/SetData) or read
    /// from a WAV file the first time they are asked for.
    /// </summary>
    public sealed class AudioClip : Object
    {
        private float[] data;
        private string wavPath;
        private long wavOffset;
        private int wavFormat;
        private int wavBits;

        private AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
        }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; }

        public int channels { get; }

        /// <summary>Sample frames per second.</summary>
        public int frequency { get; }

        /// <summary>Seconds: samples / frequency.</summary>
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        /// <summary>An empty clip of lengthSamples frames. Streaming makes no difference here.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            AudioClip clip = new AudioClip(name, lengthSamples, channels, frequency);
            clip.data = new float[lengthSamples * channels];
            return clip;
        }

        /// <summary>
        /// Fills buffer with interleaved samples from frame offsetSamples on, wrapping round to the
        /// start when the clip ends first.
        /// </summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            float[] all = Samples();
            if (buffer == null || all == null || all.Length == 0) return false;
            int start = Wrap(offsetSamples) * channels;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = all[(start + i) % all.Length];
            return true;
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping like GetData.</summary>
        public bool SetData(float[] buffer, int offsetSamples)
        {
            float[] all = Samples();
            if (buffer == null || all == null || all.Length == 0) return false;
            int start = Wrap(offsetSamples) * channels;
            for (int i = 0; i < buffer.Length; i++) all[(start + i) % all.Length] = buffer[i];
            return true;
        }

        private int Wrap(int frame)
        {
            return samples > 0 ? ((frame % samples) + samples) % samples : 0;
        }

        /// <summary>A clip whose samples stay in the file until asked for.</summary>
        internal static AudioClip FromWav(string name, string path, int samples, int channels, int frequency, long offset, int format, int bits)
        {
            AudioClip clip = new AudioClip(name, samples, channels, frequency);
            clip.wavPath = path;
            clip.wavOffset = offset;
            clip.wavFormat = format;
            clip.wavBits = bits;
            return clip;
        }

        private float[] Samples()
        {
            if (data == null && wavPath != null)
            {
                data = Wav.Decode(wavPath, wavOffset, samples * channels, wavFormat, wavBits);
                wavPath = null;
            }
            return data;
        }
    }

    /// <summary>Reads the header and samples of a RIFF/WAVE file: PCM 8/16/24/32-bit and 32/64-bit float.</summary>
    internal static class Wav
    {
        private const int Pcm = 1;
        private const int Float = 3;
        private const int Extensible = 0xFFFE;

        /// <summary>The clip described by the file's header, or null when it is no WAV this can read.</summary>
        public static AudioClip Open(string path, string name)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader r = new BinaryReader(fs))
                {
                    if (fs.Length < 12 || Tag(r) != "RIFF") return null;
                    r.ReadUInt32();
                    if (Tag(r) != "WAVE") return null;
                    int format = 0, channels = 0, rate = 0, block = 0, bits = 0;
                    while (fs.Position + 8 <= fs.Length)
                    {
                        string id = Tag(r);
                        long size = r.ReadUInt32();
                        long body = fs.Position;
                        if (id == "fmt ")
                        {
                            format = r.ReadUInt16();
                            channels = r.ReadUInt16();
                            rate = r.ReadInt32();
                            r.ReadInt32();
                            block = r.ReadUInt16();
                            bits = r.ReadUInt16();
                            if (format == Extensible && size >= 26)
                            {
                                r.ReadUInt16();
                                r.ReadUInt16();
                                r.ReadUInt32();
                                format = r.ReadUInt16();
                            }
                        }
                        else if (id == "data")
                        {
                            if (!Readable(format, bits) || channels <= 0 || rate <= 0) return null;
                            if (block <= 0) block = channels * bits / 8;
                            long bytes = Math.Min(size, fs.Length - body);
                            int frames = (int)(bytes / block);
                            return AudioClip.FromWav(name, path, frames, channels, rate, body, format, bits);
                        }
                        fs.Position = body + size + (size & 1);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return null;
        }

        private static bool Readable(int format, int bits)
        {
            if (format == Pcm) return bits == 8 || bits == 16 || bits == 24 || bits == 32;
            if (format == Float) return bits == 32 || bits == 64;
            return false;
        }

        private static string Tag(BinaryReader r)
        {
            byte[] b = r.ReadBytes(4);
            return b.Length == 4 ? System.Text.Encoding.ASCII.GetString(b) : "";
        }

        /// <summary>count interleaved samples from offset, as floats in [-1, 1].</summary>
        public static float[] Decode(string path, long offset, int count, int format, int bits)
        {
            float[] result = new float[count];
            int width = bits / 8;
            byte[] raw = new byte[(long)count * width];
            using (FileStream fs = File.OpenRead(path))
            {
                fs.Position = offset;
                int read = 0;
                while (read < raw.Length)
                {
                    int n = fs.Read(raw, read, raw.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            for (int i = 0; i < count; i++)
            {
                int at = i * width;
                if (format == Float)
                {
                    result[i] = bits == 32 ? BitConverter.ToSingle(raw, at) : (float)BitConverter.ToDouble(raw, at);
                    continue;
                }
                switch (bits)
                {
                    case 8: result[i] = (raw[at] - 128) / 128f; break;
                    case 16: result[i] = BitConverter.ToInt16(raw, at) / 32768f; break;
                    case 24: result[i] = ((raw[at] | (raw[at + 1] << 8) | (raw[at + 2] << 16)) << 8 >> 8) / 8388608f; break;
                    default: result[i] = BitConverter.ToInt32(raw, at) / 2147483648f; break;
                }
            }
            return result;
        }
    }

    /// <summary>The ears. AudioListener.pause holds every source that does not ignore it.</summary>
    public class AudioListener : Behaviour
    {
        private static bool paused;
        private static float pausedSince;
        private static float pausedTotal;
        private static float lastSeen;

        /// <summary>While true, sources that do not ignore the pause stand still.</summary>
        public static bool pause
        {
            get { return paused; }
            set
            {
                float now = Now();
                if (value == paused) return;
                if (value) pausedSince = now;
                else pausedTotal += now - pausedSince;
                paused = value;
            }
        }

        /// <summary>Game time with the paused stretches taken out.</summary>
        internal static float Clock
        {
            get
            {
                float now = Now();
                return now - pausedTotal - (paused ? now - pausedSince : 0f);
            }
        }

        /// <summary>Time.time; when it went back (a new world), the paused stretches start again.</summary>
        private static float Now()
        {
            float now = Time.time;
            if (now < lastSeen)
            {
                pausedTotal = 0f;
                pausedSince = now;
            }
            lastSeen = now;
            return now;
        }
    }

    /// <summary>
    /// Plays clips with no device: it only keeps the play position against game time. A clip
    /// plays for its length (forever when looping); one-shots keep isPlaying true until the
    /// longest of them ends.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private AudioClip current;
        private bool playing;
        private float position;
        private float anchor;
        private float oneShotsEnd = float.NegativeInfinity;
        private float pausedOneShots;
        private bool ignorePause;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>Setting a different clip stops what was playing.</summary>
        public AudioClip clip
        {
            get { return current; }
            set
            {
                if (ReferenceEquals(value, current)) return;
                current = value;
                playing = false;
                position = 0f;
            }
        }

        /// <summary>True when AudioListener.pause should not hold this source.</summary>
        public bool ignoreListenerPause
        {
            get { return ignorePause; }
            set
            {
                if (value == ignorePause) return;
                float at = time;
                float shotsLeft = oneShotsEnd - Clock();
                ignorePause = value;
                position = at;
                anchor = Clock();
                oneShotsEnd = anchor + shotsLeft;
            }
        }

        /// <summary>True while the clip is playing or a one-shot is still sounding.</summary>
        public bool isPlaying
        {
            get
            {
                Advance();
                return playing || Clock() < oneShotsEnd;
            }
        }

        /// <summary>Seconds into the clip; setting it seeks, also before Play.</summary>
        public float time
        {
            get
            {
                Advance();
                return playing ? position + (Clock() - anchor) : position;
            }
            set
            {
                float length = current != null ? current.length : 0f;
                position = Math.Max(0f, length > 0f ? Math.Min(value, length) : 0f);
                anchor = Clock();
            }
        }

        /// <summary>time in sample frames of the clip.</summary>
        public int timeSamples
        {
            get { return current != null ? (int)(time * current.frequency) : 0; }
            set { time = current != null && current.frequency > 0 ? (float)value / current.frequency : 0f; }
        }

        /// <summary>Plays the clip from the current position (0 after Stop or after it ended).</summary>
        public void Play()
        {
            if (current == null) return;
            if (pausedOneShots > 0f)
            {
                oneShotsEnd = Clock() + pausedOneShots;
                pausedOneShots = 0f;
            }
            if (playing) position = 0f;
            playing = true;
            anchor = Clock();
        }

        /// <summary>Plays clip once over whatever is playing; volumeScale changes nothing here.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            oneShotsEnd = Math.Max(oneShotsEnd, Clock() + clip.length);
        }

        /// <summary>Holds the clip and one-shots where they are; Play goes on from there.</summary>
        public void Pause()
        {
            float at = time;
            if (playing)
            {
                playing = false;
                position = at;
            }
            float left = oneShotsEnd - Clock();
            if (left > 0f)
            {
                pausedOneShots = left;
                oneShotsEnd = float.NegativeInfinity;
            }
        }

        /// <summary>Stops the clip and every one-shot; the next Play starts at 0.</summary>
        public void Stop()
        {
            playing = false;
            position = 0f;
            oneShotsEnd = float.NegativeInfinity;
            pausedOneShots = 0f;
        }

        private float Clock()
        {
            return ignorePause ? Time.time : AudioListener.Clock;
        }

        /// <summary>Ends a clip that has run its length, or wraps a looping one.</summary>
        private void Advance()
        {
            if (!playing) return;
            float length = current != null ? current.length : 0f;
            float now = Clock();
            float at = position + (now - anchor);
            if (loop)
            {
                if (length > 0f && at >= length)
                {
                    position = at % length;
                    anchor = now;
                }
                return;
            }
            if (at >= length)
            {
                playing = false;
                position = 0f;
            }
        }
    }

    /// <summary>Low-pass filter on a source. Values are kept, not applied.</summary>
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    /// <summary>Echo on a source. Values are kept, not applied.</summary>
    public class AudioEchoFilter : Behaviour
    {
        /// <summary>Milliseconds between repeats.</summary>
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    /// <summary>Reverb on a source. The preset is kept, not applied.</summary>
    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
    }
}
