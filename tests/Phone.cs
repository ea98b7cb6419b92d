using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FunnyRecorder.Tests
{
    /// <summary>
    /// Runs the app on the stand-in phone as a user would, with a storage, microphone, speaker and
    /// cloud folder of the tests' own.
    /// </summary>
    internal static class Phone
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "funnyrecorder-tests-" + Environment.ProcessId);
        internal static readonly string Speaker = Path.Combine(Folder, "speaker.wav");
        internal static readonly string Cloud = Path.Combine(Folder, "cloud");

        /// <summary>The samples that the microphone hands out: 3 s of a sawtooth.</summary>
        internal static readonly byte[] MicrophonePcm = Enumerable.Range(0, 48000)
            .SelectMany(i => BitConverter.GetBytes((short)(i * 37 % 30000 - 15000))).ToArray();

        [ModuleInitializer]
        internal static void Setup()
        {
            // the host waits on a thread of the pool, where the sound's timer needs threads too
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            Directory.CreateDirectory(Folder);
            string microphone = Path.Combine(Folder, "microphone.wav");
            var wav = new MemoryStream();
            new WavManager().WriteWavHeader(wav, 16000);
            wav.Write(MicrophonePcm);
            new WavManager().UpdateWavHeader(wav);
            File.WriteAllBytes(microphone, wav.ToArray());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            Environment.SetEnvironmentVariable("PHONE_MICROPHONE", microphone);
            Environment.SetEnvironmentVariable("PHONE_SPEAKER", Speaker);
            Environment.SetEnvironmentVariable("PHONE_SKYDRIVE", Cloud);
        }

        /// <summary>A new phone with empty storage; the answers are what message boxes and pages read.</summary>
        internal static Host Start(StringWriter output, string answers = "")
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (string name in store.GetFileNames())
                    store.DeleteFile(name);
            if (Directory.Exists(Cloud))
                Directory.Delete(Cloud, true);
            var host = new Host(new StringReader(answers), output);
            host.Start(() => new App());
            return host;
        }

        /// <summary>Runs the whole script from the start command's entry, on the storage as it is.</summary>
        internal static string Run(string script)
        {
            var output = new StringWriter();
            Assert.Equal(0, new Host(new StringReader(script), output).Run(() => new App()));
            return output.ToString();
        }

        internal static void Do(this Host host, string commands)
        {
            foreach (string command in commands.Split('\n'))
                host.Execute(command);
        }

        /// <summary>Records about the given milliseconds and stops.</summary>
        internal static void Take(this Host host, int milliseconds) => host.Do("tap Record\nwait " + milliseconds + "\ntap Stop");

        internal static T Field<T>(this object page, string name) =>
            (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);

        internal static byte[] Stored(string name)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile(name, FileMode.Open))
            {
                var copy = new MemoryStream();
                file.CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static string[] StoredNames()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                return store.GetFileNames().OrderBy(n => n).ToArray();
        }

        internal static byte[] Recorded(this Host host) => host.Page.Field<MemoryStream>("memoryStream").ToArray();

        /// <summary>The duration of a take as the page shows it.</summary>
        internal static string Shown(byte[] wav) => TimeSpan.FromSeconds((wav.Length - 44) / 32000.0).ToString(@"mm\:ss\.f");

        internal static RecorderState State(this Host host) => host.Page.Field<RecorderState>("recorderState");
    }
}
