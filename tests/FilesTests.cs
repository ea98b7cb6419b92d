/*
 * Xunit tests of how the recorder saves, names, plays, describes, deletes, renames and keeps its
 * records. Each test starts the app through Phone, with an output writer and, where given, replies
 * one per line. It records takes with Take and drives the screens with text commands through Do.
 * The tests then check the printed output, the files in isolated storage, the speaker file and the
 * page's records collection. Commands run in the order written, so each assertion depends on the
 * state left by every earlier Do in the same test.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Xunit;

namespace FunnyRecorder.Tests
{
    public class FilesTests
    {
        [Fact]
        public void SaveStoresTheTakeByNameAndAsksBeforeOverwriting()
        {
            var output = new StringWriter();
            // The replies are used in order: cancel answers the second save as Hello and ok
            // answers the third, as the assertions below show.
            var host = Phone.Start(output, "cancel\nok\n");
            host.Take(500);
            byte[] first = host.Recorded();
            // The first tap on Save opens the name popup and the second confirms it. The screen
            // dump between them shows the name box filled with Record 1, and the stored file
            // equals the recorded bytes.
            host.Do("tap Save\nscreen\ntap Save");
            Assert.Contains("text box: Record 1", output.ToString());
            Assert.Equal(host.Recorded(), Phone.Stored("Record 1.wav"));
            host.Take(300);
            host.Do("tap Save\ntype Hello\ntap Save");
            byte[] hello = host.Recorded();

            host.Take(200);
            host.Do("tap Save\ntype Hello\ntap Save");
            // After cancel, Hello.wav still holds the earlier take, not the one just recorded.
            Assert.Equal(hello, Phone.Stored("Hello.wav"));
            host.Do("tap Save\ntype Hello\ntap Save\nselect pivot 1\nscreen");
            // After ok, the latest take replaces it, and the files pivot lists Record 1 and then
            // Hello, each with its shown duration.
            Assert.Equal(host.Recorded(), Phone.Stored("Hello.wav"));
            Assert.Contains("- Record 1.wav | " + Phone.Shown(first) + Environment.NewLine + "    - Hello.wav | " + Phone.Shown(host.Recorded()), output.ToString());
            var records = host.Page.Field<RecordsCollection>("records");
            // The record's Size is the byte length of the recording, read from the page's records
            // field.
            Assert.Equal(host.Recorded().Length, records.Single(r => r.Name == "Hello.wav").Size);

            // a name that the storage refuses is an error, and the list keeps its two records
            host.Do("select pivot 0\ntap Save\ntype a/b\ntap Save");
            Assert.Contains("[message box: Error]", output.ToString());
            Assert.Equal(2, records.Count);
        }

        [Fact]
        public void CancelAndBackCloseTheNamePopup()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(200);

            // Cancel and back each close the popup without saving, so nothing is stored and the
            // last screen dump has no popup in it.
            host.Do("tap Save\ntap Cancel\ntap Save\nback\nscreen");

            Assert.Empty(Phone.StoredNames());
            Assert.DoesNotContain("popup:", output.ToString().Split("[screen]").Last());
            Assert.Contains("app bar: Record [record2.png], Pause [play.png], Stop [stop.png] (disabled), Save [save.png]", output.ToString());
            host.Do("tap Save\ntap Save");
            Assert.Equal(new[] { "Record 1.wav", "records.xml" }, Phone.StoredNames());
        }

        [Fact]
        public void FilesPagePlaysTheSelectedRecord()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(400);
            host.Do("tap Save\ntap Save");
            host.Take(200);
            // The two takes become Record 1 and Record 2. On the files pivot, tapping Pause with
            // the first record selected plays it, and after the wait the second tap leaves the
            // state PlayingPause.
            host.Do("tap Save\ntap Save\nselect pivot 1\nselect listboxRecords 0\ntap Pause\nwait 100\ntap Pause");

            // Only the samples are compared, because both files are sliced past 44 bytes. That is
            // the size of the header Wav.Write puts first: 12 for RIFF, 24 for the fmt chunk and 8
            // for the data chunk's head.
            Assert.Equal(Phone.Stored("Record 1.wav")[44..], File.ReadAllBytes(Phone.Speaker)[44..]);
            Assert.Equal(RecorderState.PlayingPause, host.State());
            // Tapping Pause again, then Stop and selecting the second record makes the next Pause
            // play Record 2 and leave the state Playing.
            host.Do("tap Pause\ntap Stop\nselect listboxRecords 1\ntap Pause");
            Assert.Equal(Phone.Stored("Record 2.wav")[44..], File.ReadAllBytes(Phone.Speaker)[44..]);
            Assert.Equal(RecorderState.Playing, host.State());
        }

        [Fact]
        public void InfoShowsNameDurationCreationTimeAndSize()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(300);

            host.Do("tap Save\ntap Save\nselect pivot 1\nselect listboxRecords 0\ntap 信息");

            DateTime created;
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                created = store.GetCreationTime("Record 1.wav").DateTime;
            Assert.Contains("[message box: Informations]", output.ToString());
            Assert.Contains("Name: Record 1.wav", output.ToString());
            Assert.Contains("Duration: : " + Phone.Shown(host.Recorded()), output.ToString());
            Assert.Contains(created.ToString(), output.ToString());
            Assert.Contains(": " + Phone.Stored("Record 1.wav").Length + " B", output.ToString());
        }

        [Fact]
        public void DeleteRemovesTheRecordFromListAndStorage()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            for (int i = 0; i < 3; i++)
            {
                host.Take(100);
                host.Do("tap Save\ntap Save");
            }

            // With Record 1 to 3 saved, the app bar's Delete removes index 1 (Record 2), and the
            // context menu's Delete on index 0 removes Record 1, leaving Record 3. The screen dump
            // between the two shows info and Delete disabled.
            host.Do("select pivot 1\nselect listboxRecords 1\ntap Delete\nscreen\nhold listboxRecords 0 Delete");

            Assert.Contains("app bar: 信息 [info.png] (disabled), Pause [play.png], Stop [stop.png] (disabled), Delete [delete.png] (disabled)", output.ToString());
            Assert.Equal(new[] { "Record 3.wav", "records.xml" }, Phone.StoredNames());
            Assert.Equal("Record 3.wav", host.Page.Field<RecordsCollection>("records").Single().Name);

            // a delete while recording leaves the take recording, to be stopped
            host.Do("select pivot 0\ntap Record\nselect pivot 1\nselect listboxRecords 0\ntap Delete\ntap Stop");
            Assert.Equal(RecorderState.CanPlay, host.State());
            Assert.DoesNotContain("refused", output.ToString());
        }

        [Fact]
        public void RenameMovesTheFileAndAsksBeforeOverwriting()
        {
            var output = new StringWriter();
            var host = Phone.Start(output, "cancel\nok\n");
            host.Take(200);
            host.Do("tap Save\ntap Save");
            byte[] first = host.Recorded();
            host.Take(100);
            host.Do("tap Save\ntap Save\nselect pivot 1");

            // Renaming Record 1 to the taken name Record 2 meets the first reply, cancel, so both
            // files stay. The popup was filled with the name without .wav.
            host.Do("hold listboxRecords 0 Rename\nscreen\ntype Record 2\ntap ok");
            Assert.Contains("text box: Record 1" + Environment.NewLine, output.ToString());
            Assert.Equal(new[] { "Record 1.wav", "Record 2.wav", "records.xml" }, Phone.StoredNames());
            host.Do("hold listboxRecords 0 Rename\ntype New\ntap ok");
            Assert.Equal(first, Phone.Stored("New.wav"));
            // New is renamed to Record 2 and ok overwrites it, so Record 2.wav then holds the
            // first take. The name a/b is refused with an error box, and the two backs end with
            // the app closed.
            host.Do("hold listboxRecords 0 Rename\ntype Record 2\ntap ok\nhold listboxRecords 0 Rename\ntype a/b\ntap ok\nback\nback");
            Assert.Contains("[message box: Error]", output.ToString());

            Assert.Equal(new[] { "Record 2.wav", "records.xml" }, Phone.StoredNames());
            Assert.Equal(first, Phone.Stored("Record 2.wav"));
            Assert.Equal("Record 2.wav", host.Page.Field<RecordsCollection>("records").Single().Name);
            Assert.Contains("[phone] the app closed", output.ToString());
        }

        [Fact]
        public void ClosingSavesTheListAndTheNextStartShowsIt()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Do("select pivot 1\nscreen\nselect pivot 0");
            Assert.Contains("list listboxRecords: empty", output.ToString());
            host.Take(300);
            host.Do("tap Save\ntype Kept\ntap Save");
            host.Close();

            // The next start shows Kept on the files pivot, read from what closing saved.
            string next = Phone.Run("select pivot 1\nscreen");

            Assert.Contains("list listboxRecords:" + Environment.NewLine + "    - Kept.wav | " + Phone.Shown(host.Recorded()), next);
        }

        [Fact]
        public void RecordsCollectionKeepsNamesSizesAndTenthsOfDurations()
        {
            Phone.Start(new StringWriter());
            // Before any list is saved, loading throws FileNotFoundException instead of giving an
            // empty list.
            Assert.Throws<FileNotFoundException>(() => RecordsCollection.LoadFromStorage());

            RecordsCollection.SaveToStorage(new RecordsCollection { new RecordItem { Name = "a.wav", Duration = TimeSpan.FromSeconds(75.25), Size = 7 } });
            var loaded = RecordsCollection.LoadFromStorage().Single();

            // Durations are kept to tenths: 75.25 s comes back as 75.2 s and is shown as 01:15.2,
            // which is one minute and 15.2 seconds.
            Assert.Equal(("a.wav", TimeSpan.FromSeconds(75.2), 7), (loaded.Name, loaded.Duration, loaded.Size));
            Assert.Equal("01:15.2", loaded.DurationUI);
        }
    }
}
