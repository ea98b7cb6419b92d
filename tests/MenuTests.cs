/*
 * Drives the app's menus through the phone host and checks the printed output: the About box, the
 * store review link, signing in and out of the cloud, and uploading saved records. Stateful tests
 * start a fresh host, record and save takes, then feed commands and sign-in answers (cancel, fail,
 * ok) through Do, asserting on the whole accumulated output. Signing in swaps the page menu's
 * upload entry for Sign out and adds Upload to each record's context menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FunnyRecorder.Tests
{
    public class MenuTests
    {
        [Fact]
        public void AboutShowsTheAboutBox()
        {
            // Run feeds the script to a new host on whatever storage is there and fails unless the
            // app exits with 0.
            string output = Phone.Run("tap About");

            // The lines are joined with the platform newline, so the expected text also pins their
            // order, including the blank line printed as two spaces.
            Assert.Contains(string.Join(Environment.NewLine, "[message box: About]", "  FunSong", "  Version 1.0.0.1", "  Author:", "  Contact", "  ", "  Info", "[OK]"), output);
        }

        [Fact]
        public void ReviewOpensTheStoresReviewPage()
        {
            Assert.Contains("[store] the review page of FunnyRecorder opened", Phone.Run("tap Review"));
        }

        [Fact]
        public void SignInIsCancelledRefusedOrConnectedAndSignOutUndoesIt()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(100);
            // The recorded and saved take gives the Files pivot, selected as pivot 1, a record at
            // index 0 to hold.
            host.Do("tap Save\ntap Save\nselect pivot 1");

            // Cancel ends sign-in quietly: no message box, and the screen's last line is still the
            // menu with the upload entry.
            host.Do("tap Upload to Skydrive\ncancel\nscreen");
            Assert.DoesNotContain("[message box", output.ToString());
            Assert.EndsWith("menu: About, Review, Upload to Skydrive" + Environment.NewLine, output.ToString());
            host.Do("tap Upload to Skydrive\nfail");
            Assert.Contains("[message box: Error]" + Environment.NewLine + "  Bad Username or Password" + Environment.NewLine + "  Microsoft.Live.LiveAuthException: ", output.ToString());
            // Asking for an Info item that the context menu lacks makes the phone print the menu's
            // items, which after ok include Upload.
            host.Do("tap Upload to Skydrive\nok\nscreen\nhold listboxRecords 0 Info");
            Assert.Contains("[message box: Information]" + Environment.NewLine + "  Log in success.", output.ToString());
            Assert.Contains("menu: About, Review, Sign out", output.ToString());
            Assert.EndsWith("[context menu] Rename, Delete, Upload" + Environment.NewLine + "[phone] the context menu has no Info" + Environment.NewLine, output.ToString());

            host.Do("tap Sign out\nscreen\nhold listboxRecords 0 Info");
            // The menu line must come straight before the echoed hold, so it is the screen printed
            // after sign-out, not an earlier one.
            Assert.Contains("menu: About, Review, Upload to Skydrive" + Environment.NewLine + "> hold", output.ToString());
            Assert.Contains("[context menu] Rename, Delete" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void UploadCopiesEachRecordToTheCloudAndReportsOnce()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            // Each round saves one take, so storage ends with Record 1.wav and Record 2.wav.
            for (int i = 0; i < 2; i++)
            {
                host.Take(100);
                host.Do("tap Save\ntap Save");
            }
            host.Do("tap Upload to Skydrive\nok\nselect pivot 1\nhold listboxRecords 0 Upload\nhold listboxRecords 1 Upload\nscreen");

            // Exactly two reports, one per upload.
            Assert.Equal(2, Regex.Matches(output.ToString(), "Upload completed!").Count);
            Assert.Equal(Phone.Stored("Record 1.wav"), File.ReadAllBytes(Path.Combine(Phone.Cloud, "Record 1.wav")));
            Assert.Equal(Phone.Stored("Record 2.wav"), File.ReadAllBytes(Path.Combine(Phone.Cloud, "Record 2.wav")));
            Assert.DoesNotContain("popup", output.ToString());
            Assert.Contains("app bar: 信息 [info.png]", output.ToString());
        }

        [Fact]
        public void UploadFailureShowsItsReason()
        {
            var output = new StringWriter();
            var host = Phone.Start(output);
            host.Take(100);
            host.Do("tap Save\ntap Save\ntap Upload to Skydrive\nok\nselect pivot 1");
            // A plain file at the cloud path makes the upload fail; finally removes it because
            // Start only deletes a directory there.
            File.WriteAllText(Phone.Cloud, "a file, not a folder");
            try
            {
                host.Do("hold listboxRecords 0 Upload");
            }
            finally
            {
                File.Delete(Phone.Cloud);
            }

            Assert.Contains("[message box: Error]" + Environment.NewLine + "  Upload Failed: ", output.ToString());
            // The text after the prefix comes from the failure and names the cloud path.
            Assert.Contains(Phone.Cloud, output.ToString().Split("Upload Failed: ").Last());
            Assert.DoesNotContain("Upload completed!", output.ToString());
        }
    }
}
