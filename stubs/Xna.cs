// Stand-in of the phone's XNA audio, not the real one. The microphone hands out the samples of the WAV
// file named by PHONE_MICROPHONE (16-bit mono, taken as 16000 Hz), then silence, in real time; the
// speaker plays for the sound's duration scaled by its pitch and writes what it plays to PHONE_SPEAKER.
using System;
using System.IO;
using System.Text;
using PhoneStandIn;

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        /// <summary>Raises the microphone's BufferReady for each buffer of real time that has passed.</summary>
        public static void Update() => Audio.Microphone.Default?.Pump();
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public enum MicrophoneState { Started, Stopped }

    public enum SoundState { Playing, Paused, Stopped }

    public enum AudioChannels { Mono = 1, Stereo = 2 }

    public sealed class Microphone
    {
        private byte[] samples;
        private int read;
        private DateTime started;
        private long buffersRaised;

        public static Microphone Default { get; internal set; }

        public int SampleRate => 16000;

        public TimeSpan BufferDuration { get; set; } = TimeSpan.FromSeconds(1);

        public MicrophoneState State { get; private set; } = MicrophoneState.Stopped;

        public event EventHandler<EventArgs> BufferReady;

        public int GetSampleSizeInBytes(TimeSpan duration) => (int)(duration.TotalSeconds * SampleRate) * 2;

        public void Start()
        {
            if (samples == null)
            {
                string path = Environment.GetEnvironmentVariable("PHONE_MICROPHONE");
                samples = string.IsNullOrEmpty(path) ? new byte[0] : Wav.ReadPcm(path);
            }
            State = MicrophoneState.Started;
            started = DateTime.UtcNow;
            buffersRaised = 0;
        }

        public void Stop() => State = MicrophoneState.Stopped;

        /// <summary>Fills the buffer with the next samples, silence when they are used up.</summary>
        public int GetData(byte[] buffer)
        {
            int count = Math.Max(0, Math.Min(buffer.Length, samples.Length - read));
            Array.Copy(samples, read, buffer, 0, count);
            Array.Clear(buffer, count, buffer.Length - count);
            read += count;
            // On the phone, GetData returns how many bytes of captured audio it copied. This stub
            // always fills the whole buffer and reports its full length, padding with zeros once
            // the file's samples run out.
            return buffer.Length;
        }

        internal void Pump()
        {
            while (State == MicrophoneState.Started && DateTime.UtcNow - started >= BufferDuration * (buffersRaised + 1))
            {
                buffersRaised++;
                BufferReady?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class SoundEffect
    {
        internal readonly byte[] pcm;
        internal readonly int sampleRate;
        internal readonly AudioChannels channels;

        /// <summary>
        /// XNA's constructor checks the sample rate (8000 to 48000 Hz) and the buffer's length and
        /// alignment, and throws on bad values; this stub checks none of them.
        /// </summary>
        public SoundEffect(byte[] buffer, int offset, int count, int sampleRate, AudioChannels channels)
        {
            pcm = new byte[count];
            Array.Copy(buffer, offset, pcm, 0, count);
            this.sampleRate = sampleRate;
            this.channels = channels;
            Duration = TimeSpan.FromSeconds((double)count / (2 * sampleRate * (int)channels));
        }

        public TimeSpan Duration { get; }

        public SoundEffectInstance CreateInstance() => new SoundEffectInstance(this);
    }

    /// <summary>Plays for Duration / 2^Pitch of real time, pauses excluded; then it is Stopped.</summary>
    public class SoundEffectInstance
    {
        private readonly SoundEffect effect;
        private readonly object gate = new object();
        private SoundState state = SoundState.Stopped;
        private double played;   // seconds of the sound played before the current run
        private DateTime runStart;
        private float pitch, volume = 1;

        internal SoundEffectInstance(SoundEffect effect) { this.effect = effect; }

        public SoundState State
        {
            get { lock (gate) { Advance(); return state; } }
        }

        /// <summary>
        /// XNA throws for a Pitch outside -1 to 1 and a Volume outside 0 to 1, but this stub takes
        /// any value. A pitch of 1 doubles the rate at which Advance counts played time, so it
        /// halves the playing time.
        /// </summary>
        public float Pitch
        {
            get => pitch;
            set { lock (gate) { Advance(); pitch = value; } Report("pitch " + value); }
        }

        public float Volume
        {
            get => volume;
            set { volume = value; Report("volume " + value); }
        }

        public void Play()
        {
            lock (gate)
            {
                Advance();
                if (state == SoundState.Stopped)
                    played = 0;
                state = SoundState.Playing;
                runStart = DateTime.UtcNow;
            }
            string path = Environment.GetEnvironmentVariable("PHONE_SPEAKER");
            if (!string.IsNullOrEmpty(path))
                Wav.Write(path, effect.pcm, effect.sampleRate, (int)effect.channels);
            Host.Current.Print(string.Format("[speaker] plays {0:mm\\:ss\\.f} of sound (volume {1}, pitch {2})", effect.Duration, volume, pitch));
        }

        public void Pause()
        {
            lock (gate)
            {
                Advance();
                if (state == SoundState.Playing)
                    state = SoundState.Paused;
            }
            Report("paused");
        }

        public void Resume()
        {
            lock (gate)
            {
                if (state != SoundState.Paused)
                    return;
                state = SoundState.Playing;
                runStart = DateTime.UtcNow;
            }
            Report("resumed");
        }

        public void Stop()
        {
            lock (gate)
            {
                state = SoundState.Stopped;
                played = 0;
            }
            Host.Current.Print("[speaker] stopped");
        }

        private void Advance()
        {
            if (state != SoundState.Playing)
                return;
            var now = DateTime.UtcNow;
            played += (now - runStart).TotalSeconds * Math.Pow(2, pitch);
            runStart = now;
            if (played >= effect.Duration.TotalSeconds)
                state = SoundState.Stopped;
        }

        // what the speaker does is printed while a sound is on
        private void Report(string what)
        {
            if (State != SoundState.Stopped)
                Host.Current.Print("[speaker] " + what);
        }
    }

    internal static class Wav
    {
        internal static byte[] ReadPcm(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            for (long i = 12; i + 8 <= file.Length; )
            {
                long size = BitConverter.ToUInt32(file, (int)i + 4);
                if (Encoding.ASCII.GetString(file, (int)i, 4) == "data")
                    return file[(int)(i + 8)..(int)Math.Min(file.Length, i + 8 + size)];
                i += 8 + size + (size & 1);
            }
            return new byte[0];
        }

        internal static void Write(string path, byte[] pcm, int sampleRate, int channels)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF"u8);
                w.Write(36 + pcm.Length);
                w.Write("WAVEfmt "u8);
                w.Write(16);
                w.Write((short)1);
                w.Write((short)channels);
                w.Write(sampleRate);
                w.Write(sampleRate * channels * 2);
                w.Write((short)(channels * 2));
                w.Write((short)16);
                w.Write("data"u8);
                w.Write(pcm.Length);
                w.Write(pcm);
            }
        }
    }
}
