/*
 * Drives the recorder page through the phone host and checks the WAV data it records and plays,
 * plus the WAV header writer and the timed playback instance on their own. Page tests start a
 * fresh host, issue taps and waits, and read the page's private fields through the Phone helpers.
 * The microphone hands out a fixed sawtooth at 16000 Hz, 16-bit mono, so a take's data can be
 * compared byte for byte with a prefix of it, and the speaker file shows what was played.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace FunnyRecorder.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void StartShowsTheRecorderPageInItsInitState()
        {
            // After one screen and a refused Stop the script ends, so the app closes and the
            // output ends with the close line.
            string output = Phone.Run("screen\ntap Stop\n");

            Assert.Contains("pivot pivot: FunSong | [Recorder] Files", output);
            Assert.Contains("image imgRecordingMic: /images/mic.png", output);
            Assert.Contains("button btnRecTile: Record", output);
            Assert.DoesNotContain("slider", output);
            Assert.Contains("app bar: Record [record2.png], Pause [play.png] (disabled), Stop [stop.png] (disabled), Save [save.png] (disabled)", output);
            Assert.Contains("menu: About, Review, Upload to Skydrive", output);
            Assert.Contains("refused: Stop is disabled", output);
            Assert.EndsWith("[phone] the app closed" + Environment.NewLine, output);
        }

        [Fact]
        public void RecordPauseResumeAndStopMakeOneWav()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);

            // The tiles act as Record and Stop; 500 ms recorded, 400 ms paused and 300 ms more
            // give about 0.8 s of sound.
            host.Do("tap btnRecTile\nwait 500\ntap Pause\nscreen\nwait 400\ntap Record\nwait 300\ntap btnStopTile\nscreen");

            byte[] take = host.Recorded();
            // Offset 4 holds the RIFF size, the length less 8, and offset 40 the data size, the
            // length less the 44-byte header.
            Assert.Equal(take.Length - 8, BitConverter.ToInt32(take, 4));
            Assert.Equal(take.Length - 44, BitConverter.ToInt32(take, 40));
            // the resumed part follows the first without a second header
            Assert.Equal(Phone.MicrophonePcm[..(take.Length - 44)], take[44..]);
            // 16000 samples of 2 bytes make 32000 bytes a second, so 25600 data bytes are 0.8 s.
            var duration = TimeSpan.FromSeconds((take.Length - 44) / 32000.0);
            Assert.InRange(duration.TotalSeconds, 0.6, 0.85);
            Assert.Contains("text txtRecorderState: Recording Paused", output.ToString());
            Assert.Contains("text txtDuration: " + duration.ToString(@"mm\:ss\.f"), output.ToString());
            Assert.Equal(RecorderState.CanPlay, host.State());
        }

        [Fact]
        public void RecordingStopsByItselfAtTheTimeLimit()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Execute("tap Record");
            // the limit is ten minutes: only 300 ms of it are left here
            typeof(MainPage).GetField("recordingTimeLast", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(host.Page, 300.0);

            host.Do("wait 600\nscreen");

            Assert.Equal(RecorderState.CanPlay, host.State());
            // 0.3 s at 32000 bytes a second is exactly 9600 bytes, although the wait ran 600 ms.
            Assert.Equal(44 + 9600, host.Recorded().Length);
            Assert.Equal(9600, BitConverter.ToInt32(host.Recorded(), 40));
            Assert.Contains("text txtDuration: 00:00.3", output.ToString());
            Assert.Contains("button btnPlayTile: Play", output.ToString());

            // a take stopped by hand leaves the next one the whole limit, here 1 s
            foreach (string field in new[] { "maxRecordingTime", "recordingTimeLast" })
                typeof(MainPage).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(host.Page, 1000.0);
            // 600 ms then 700 ms more run past the 1 s limit, so still Recording shows the limit
            // was restored after the manual stop.
            host.Take(600);
            host.Do("tap Record\nwait 700");
            Assert.Equal(RecorderState.Recording, host.State());
        }

        [Fact]
        public void PlayPausesResumesStopsAndEndsByItself()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(1000);

            // In CanPlay the Pause button, with its play icon, starts playback and a second tap
            // pauses it.
            host.Do("tap Pause\nwait 300\ntap Pause");
            Assert.Equal(host.Recorded()[44..], File.ReadAllBytes(Phone.Speaker)[44..]);
            Assert.Equal(RecorderState.PlayingPause, host.State());
            double paused = host.Page.Field<System.Windows.Controls.ProgressBar>("pbDuration").Value;
            Assert.InRange(paused, 100, 500);
            // btnPlayTile resumes, so the bar must pass its paused value.
            host.Do("wait 300\nslide sliderVolume 0.5\ntap btnPlayTile\nwait 200");
            Assert.Contains("[speaker] volume 0.5", output.ToString());
            Assert.True(host.Page.Field<System.Windows.Controls.ProgressBar>("pbDuration").Value > paused);
            host.Do("tap Stop\nscreen");
            Assert.Equal(RecorderState.CanPlay, host.State());
            Assert.Contains("progress pbDuration: 0 of", output.ToString());

            // pitch 1 plays the take in half its time, then the page goes back to CanPlay
            host.Do("slide sliderPitch 1\ntap Pause\nwait 300");
            // The take lasts about 1 s, so at pitch 1 it plays in about 500 ms: running after 300
            // ms, done after 800 ms.
            Assert.Equal(RecorderState.Playing, host.State());
            host.Do("wait 500\nscreen");
            Assert.Equal(RecorderState.CanPlay, host.State());
            Assert.EndsWith("menu: About, Review, Upload to Skydrive" + Environment.NewLine, output.ToString());
            Assert.Contains("app bar: Record [record2.png], Pause [play.png], Stop [stop.png] (disabled), Save [save.png]", output.ToString());

            // backwards (its toggle is hidden on the page) plays the samples from the last one, a new take too
            host.Page.Field<System.Windows.Controls.Primitives.ToggleButton>("tglBackwards").IsChecked = true;
            // Each round plays and stops at once, compares the speaker with the take reversed,
            // then records a new 300 ms take for the next round.
            for (int take = 0; take < 2; take++)
            {
                host.Do("tap Pause\ntap Stop");
                Assert.Equal(Samples(host.Recorded()).Reverse(), Samples(File.ReadAllBytes(Phone.Speaker)));
                host.Take(300);
            }
        }

        /// <summary>
        /// Skips the 44-byte header and reads the data as little-endian 16-bit samples.
        /// </summary>
        static short[] Samples(byte[] wav) => Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();

        [Fact]
        public void WavManagerWritesAHeaderOf16BitMonoAndFillsItsSizes()
        {
            var stream = new MemoryStream();
            var wavManager = new WavManager();

            wavManager.WriteWavHeader(stream, 16000);
            byte[] header = stream.ToArray();
            Assert.Equal(44, header.Length);
            // Both size fields start as zero.
            Assert.Equal("RIFF\0\0\0\0WAVEfmt ", Encoding.ASCII.GetString(header, 0, 16));
            // Offsets 20 and 32 each pack two 16-bit fields: 0x10001 is format 1 with 1 channel,
            // 0x100002 is block align 2 with 16 bits; 28 holds 16000 × 2 = 32000 bytes a second.
            Assert.Equal(new[] { 16, 0x10001, 16000, 32000, 0x100002 }, new[] { 16, 20, 24, 28, 32 }.Select(i => BitConverter.ToInt32(header, i)));
            Assert.Equal("data\0\0\0\0", Encoding.ASCII.GetString(header, 36, 8));

            stream.Write(new byte[100]);
            // After 100 data bytes the sizes become 144 − 8 = 136 and 100, and the stream is left
            // at its end.
            wavManager.UpdateWavHeader(stream);
            Assert.Equal(144, stream.Position);
            Assert.Equal(136, BitConverter.ToInt32(stream.ToArray(), 4));
            Assert.Equal(100, BitConverter.ToInt32(stream.ToArray(), 40));
        }

        [Fact]
        public void RecordInstanceStepsByPitchAndEndsOnceButNotWhenStopped()
        {
            Phone.Start(new StringWriter());
            // 9600 bytes at 16000 Hz mono last 0.3 s.
            var sound = new SoundEffect(new byte[9600], 0, 9600, 16000, AudioChannels.Mono);
            var positions = new List<TimeSpan>();
            int ended = 0, endedAfterStop = 0;
            var record = new RecordInstance(sound.CreateInstance(), sound.Duration) { Pitch = 1 };
            // The handlers run on the sound's timer threads, hence the lock and Interlocked.
            record.PositionChanged += (s, e) => { lock (positions) positions.Add(e.Position); };
            record.RecordEnded += (s, e) => Interlocked.Increment(ref ended);
            var stopped = new RecordInstance(sound.CreateInstance(), sound.Duration);
            stopped.RecordEnded += (s, e) => Interlocked.Increment(ref endedAfterStop);

            record.Play();
            stopped.Play();
            Thread.Sleep(120);
            stopped.Stop();
            // 600 ms is well past the 0.3 s sound; the instance stopped at 120 ms must not report
            // an end.
            Thread.Sleep(600);

            Assert.Equal(1, ended);
            Assert.Equal(0, endedAfterStop);
            // An ended instance goes back to zero, and with pitch 1 its first reported position is
            // already 200 ms.
            Assert.Equal(TimeSpan.Zero, record.Position);
            lock (positions)
                Assert.Equal(TimeSpan.FromMilliseconds(200), positions[0]);
        }
    }
}
