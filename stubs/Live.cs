// Stand-in of the Live SDK (sign-in and the cloud drive), not the real one. The sign-in page is the next
// input line: ok signs in, cancel cancels, fail refuses as a wrong password would. The cloud drive is
// the folder PHONE_SKYDRIVE (a temp folder when unset): an upload copies the file into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using PhoneStandIn;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus { Unknown, Connected, NotConnected }

    public class LiveConnectSession
    {
        internal LiveConnectSession() { }
    }

    public class LiveAuthException : Exception
    {
        internal LiveAuthException(string message) : base(message) { }
    }

    public class LoginCompletedEventArgs : EventArgs
    {
        internal LoginCompletedEventArgs(LiveConnectSessionStatus status, LiveConnectSession session, Exception error)
        {
            Status = status; Session = session; Error = error;
        }

        public LiveConnectSessionStatus Status { get; }

        public LiveConnectSession Session { get; }

        public Exception Error { get; }
    }

    public class LiveOperationCompletedEventArgs : EventArgs
    {
        internal LiveOperationCompletedEventArgs(Exception error) { Error = error; }

        public Exception Error { get; }
    }

    public class LiveUploadProgressChangedEventArgs : EventArgs { }

    public class LiveAuthClient
    {
        /// <summary>
        /// This stub ignores the client ID and the redirect URL, which the Live SDK needs to sign
        /// in.
        /// </summary>
        public LiveAuthClient(string clientId, string redirectUrl) { }

        public event EventHandler<LoginCompletedEventArgs> LoginCompleted;

        public void LoginAsync(IEnumerable<string> scopes)
        {
            Host.Current.Print("[sign-in page] sign in to the Microsoft account for " + string.Join(", ", scopes) + " (answer ok, cancel or fail)");
            Host.Current.Prompt(answer => LoginCompleted?.Invoke(this,
                answer == "ok" ? new LoginCompletedEventArgs(LiveConnectSessionStatus.Connected, new LiveConnectSession(), null)
                : answer == "cancel" ? new LoginCompletedEventArgs(LiveConnectSessionStatus.Unknown, null, null)
                : new LoginCompletedEventArgs(LiveConnectSessionStatus.Unknown, null, new LiveAuthException("The Microsoft account or password is incorrect."))),
                "ok", "cancel", "fail");
        }
    }

    public class LiveConnectClient
    {
        private readonly Dispatcher dispatcher = Dispatcher.Current;

        public LiveConnectClient(LiveConnectSession session) { }

        public event EventHandler<LiveOperationCompletedEventArgs> UploadCompleted;

        public event EventHandler<LiveUploadProgressChangedEventArgs> UploadProgressChanged;

        /// <summary>Copies the stream into the cloud folder; the events follow later on the UI thread.</summary>
        public void UploadAsync(string path, string fileName, Stream inputStream)
        {
            Exception error = null;
            try
            {
                // The path argument is ignored and the file goes straight into the drive folder.
                // Progress is reported once, after the copy ends, not while it runs.
                string folder = Environment.GetEnvironmentVariable("PHONE_SKYDRIVE");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "skydrive");
                Directory.CreateDirectory(folder);
                using (var file = File.Create(Path.Combine(folder, fileName)))
                    inputStream.CopyTo(file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                error = e;
            }
            dispatcher.BeginInvoke(() =>
            {
                if (error == null)
                    UploadProgressChanged?.Invoke(this, new LiveUploadProgressChangedEventArgs());
                UploadCompleted?.Invoke(this, new LiveOperationCompletedEventArgs(error));
            });
        }
    }
}
