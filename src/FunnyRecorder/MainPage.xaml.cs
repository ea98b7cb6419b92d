/*
 * Runs a single-page voice recorder on the XNA Microphone and SoundEffect classes. Microphone
 * buffers are appended to an in-memory WAV stream, and when recording stops that stream becomes a
 * playable RecordInstance. The audio can then be saved to isolated storage, listed, renamed,
 * deleted, uploaded to SkyDrive, and played forwards or reversed. The recorderState field ties it
 * together: the record, play and stop handlers branch on it, move it to a new RecorderState and
 * call recorderSetControls so the app bar, tile buttons and status images match. memoryStream is
 * shared by recording, playback of saved files and saving, so whatever was last recorded or loaded
 * is what plays and what gets saved. A 30 ms DispatcherTimer keeps calling
 * FrameworkDispatcher.Update, which the XNA audio classes need in order to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Live;

namespace FunnyRecorder
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Shared default microphone. Its BufferReady handler is wired once in the constructor.
        /// Start and Stop are called only from the click handlers and from the time-limit branch of
        /// microphone_BufferReady.
        /// </summary>
        Microphone microphone = Microphone.Default;
        /// <summary>
        /// Current step of the record and play cycle. The transport handlers branch on it and throw
        /// InvalidOperationException in states where their button should be disabled.
        /// recorderSetControls must therefore run after each change, so the enabled buttons keep
        /// matching the state.
        /// </summary>
        RecorderState recorderState;
        /// <summary>
        /// App bar icon buttons. Record, PlayPause, Stop and Save are added in that order, so slots
        /// 0 and 3 are the ones pivot_SelectionChanged swaps for Info and Delete on the files page.
        /// </summary>
        ApplicationBarIconButton btnRecord;
        ApplicationBarIconButton btnPlayPause;
        ApplicationBarIconButton btnStop;
        ApplicationBarIconButton btnSave;
        ApplicationBarIconButton btnDelete;
        ApplicationBarIconButton btnInfo;
        /// <summary>
        /// Menu items. After a login or sign-out, btnSkyDrive and btnSkyDriveSignOut trade places
        /// in the menu, so only one of them is shown.
        /// </summary>
        ApplicationBarMenuItem btnAbout;
        ApplicationBarMenuItem btnReview;
        ApplicationBarMenuItem btnSkyDrive;
        ApplicationBarMenuItem btnSkyDriveSignOut;
        /// <summary>
        /// Writes and patches the WAV header at the start of memoryStream. Everywhere a forward
        /// SoundEffect is built, the first 44 bytes of the stream are skipped as that header.
        /// </summary>
        WavManager wavManager;
        /// <summary>
        /// Holds the current audio as a WAV image: a header followed by 16-bit mono samples.
        /// Recording appends to it, playing a saved file replaces it with that file, and saving
        /// writes it out whole.
        /// </summary>
        MemoryStream memoryStream;
        /// <summary>
        /// Headerless copy of memoryStream's samples in reverse order. A new stream is created each
        /// time backwards playback has to be rebuilt.
        /// </summary>
        MemoryStream backwardsMemoryStream;
        /// <summary>
        /// Receives one microphone buffer. It is sized in the constructor to exactly one
        /// BufferDuration of samples, so GetData fills it completely.
        /// </summary>
        byte[] audioBuffer;
        /// <summary>
        /// Playable wrapper around the current SoundEffect instance. It is null until the first
        /// take or file is turned into audio, and set back to null when a new take starts.
        /// </summary>
        RecordInstance recInstance;
        /// <summary>
        /// True when recInstance was built from the file selected in listboxRecords. It is cleared
        /// when the selection changes or a new take is stopped, so the next Play on the files page
        /// reloads the file from storage.
        /// </summary>
        bool actualRecInstance;
        /// <summary>
        /// True when recInstance plays the reversed samples. On each Play it is compared with the
        /// backwards toggle to decide whether the instance must be rebuilt.
        /// </summary>
        bool lastBackwards;
        /// <summary>
        /// Saved recordings shown in listboxRecords. Loaded in MainPage_Loaded and written back
        /// after deletes, saves and renames, and when the page is left.
        /// </summary>
        RecordsCollection records;
        /// <summary>
        /// These are milliseconds. recordingTimeLast counts down during recording and is reset to
        /// the maximum when the take stops, by Stop or at the time limit.
        /// </summary>
        double maxRecordingTime;
        /// <summary>
        /// Starts at 600000 ms (10 minutes) and drops by 100 per microphone buffer, so a take stops
        /// by itself after 6000 buffers.
        /// </summary>
        double recordingTimeLast;
        /// <summary>
        /// Live SDK objects. liveClient is created only in auth_LoginCompleted after a connected
        /// login and set to null on sign-out. Uploads go through it.
        /// </summary>
        LiveAuthClient liveAuth;
        LiveConnectClient liveClient;
        LiveConnectSession liveSession;
        /// <summary>
        /// Stays open during the asynchronous upload and is closed in liveClient_UploadCompleted.
        /// That is why it is a field and not a local.
        /// </summary>
        IsolatedStorageFileStream uploadingFileStream;
        /// <summary>
        /// Name box of the save popup, created together with the popup on first use and reused
        /// afterwards.
        /// </summary>
        TextBox recordName;
        /// <summary>
        /// Each popup is built the first time it opens and reused after that. Opening one dims
        /// LayoutRoot, blocks input to it and hides the app bar until a handler closes the popup
        /// and undoes all three.
        /// </summary>
        Popup savePopup, uploadingPopup, renamePopup;
        /// <summary>
        /// Name box of the rename popup; it is filled with the selected item's name without its
        /// extension each time the popup opens.
        /// </summary>
        TextBox newName;
        
        /// <summary>
        /// Builds the app bar in code, wires every control handler, starts the XNA update timer,
        /// and sizes the microphone buffer and streams. The record list itself is loaded later, in
        /// MainPage_Loaded.
        /// </summary>
        public MainPage()
        {
            // initializing
            InitializeComponent();
            // Loading the records waits for Loaded, where listboxRecords receives its DataContext.
            Loaded += MainPage_Loaded;
            // Init means nothing has been recorded or loaded yet; recorderSetControls leaves
            // Record as the only enabled transport button in that state.
            recorderState = RecorderState.Init;
            // creating the ApplicationBarMenuItems
            btnAbout = new ApplicationBarMenuItem(AppResources.txtAbout);
            btnReview = new ApplicationBarMenuItem(AppResources.btnReview);
            btnSkyDrive = new ApplicationBarMenuItem(AppResources.btnSkyDrive);
            btnSkyDriveSignOut = new ApplicationBarMenuItem(AppResources.btnSkyDriveSignOut);
            // adding to menu
            this.ApplicationBar.MenuItems.Add(btnAbout);
            this.ApplicationBar.MenuItems.Add(btnReview);
            // btnSkyDriveSignOut is not added here. It replaces btnSkyDrive only after a
            // successful login.
            this.ApplicationBar.MenuItems.Add(btnSkyDrive);
            // creating the ApplicationBarIconButtons
            btnRecord = new ApplicationBarIconButton(new Uri("/images/record2.png", UriKind.Relative));
            btnRecord.Text = AppResources.btnRecord;
            btnRecord.IsEnabled = true;
            btnPlayPause = new ApplicationBarIconButton(new Uri("/images/play.png", UriKind.Relative));
            btnPlayPause.Text = AppResources.btnPause;
            // PlayPause, Stop and Save start disabled. They are enabled later by
            // recorderSetControls, or for PlayPause by a list selection.
            btnPlayPause.IsEnabled = false;
            btnStop = new ApplicationBarIconButton(new Uri("/images/stop.png", UriKind.Relative));
            btnStop.Text = AppResources.btnStop;
            btnStop.IsEnabled = false;
            btnSave = new ApplicationBarIconButton(new Uri("/images/save.png", UriKind.Relative));
            btnSave.Text = AppResources.btnSave;
            btnSave.IsEnabled = false;
            btnDelete = new ApplicationBarIconButton(new Uri("/images/delete.png", UriKind.Relative));
            // Delete and Info are created but not added here. They take slots 0 and 3 on the files
            // page and are enabled only while a list item is selected.
            btnDelete.Text = AppResources.btnDelete;
            btnDelete.IsEnabled = false;
            btnInfo = new ApplicationBarIconButton(new Uri("/images/info.png", UriKind.Relative));
            btnInfo.Text = "信息";
            btnInfo.IsEnabled = false;
            // adding to menu
            this.ApplicationBar.Buttons.Add(btnRecord);
            this.ApplicationBar.Buttons.Add(btnPlayPause);
            this.ApplicationBar.Buttons.Add(btnStop);
            // The add order matters: pivot_SelectionChanged replaces Buttons[0] and Buttons[3] by
            // index, which only works if Record and Save sit in those slots.
            this.ApplicationBar.Buttons.Add(btnSave);
            // itemsControls Click event handlers
            // ApplicationBarIconButtons
            btnRecord.Click += new EventHandler(
                btnRecord_Click);
            btnPlayPause.Click += new EventHandler(
                btnPlayPause_Click);
            btnStop.Click += new EventHandler(
                btnStop_Click);
            btnSave.Click += new EventHandler(
                btnSave_Click);
            btnInfo.Click += new EventHandler(
                btnInfo_Click);
            btnDelete.Click += new EventHandler(
                btnDelete_Click);
            // buttons
            btnRecTile.Click += new RoutedEventHandler(btnRecord_Click);
            btnPlayTile.Click += new RoutedEventHandler(btnPlayPause_Click);
            btnStopTile.Click += new RoutedEventHandler(btnStop_Click);
            // ApplicationBarMenuItems
            btnAbout.Click += new EventHandler(
                btnAbout_Click);
            btnReview.Click += new EventHandler(
                btnReview_Click);
            btnSkyDrive.Click += new EventHandler(
                btnSkyDrive_Click);
            btnSkyDriveSignOut.Click += new EventHandler(
                btnSkyDriveSignOut_Click);
            // FrameworkDispatcher - through the DispatcherTimer
            DispatcherTimer frameworkDispatcherTimer = new DispatcherTimer();
            // XNA audio in a Silverlight app needs FrameworkDispatcher.Update to be called
            // regularly. Without it the microphone's BufferReady event and SoundEffect playback do
            // not advance. 30 ms is well under the 100 ms microphone buffer.
            frameworkDispatcherTimer.Interval = TimeSpan.FromMilliseconds(30);
            frameworkDispatcherTimer.Tick += (timerSender, timerArgs) =>
                {
                    // Any exception from Update is swallowed, so a failing tick does not escape
                    // the timer's Tick handler.
                    try
                    {
                        FrameworkDispatcher.Update();
                    }
                    catch { };
                };
            frameworkDispatcherTimer.Start();
            // mic buffer handler
            microphone.BufferReady +=
                new EventHandler<EventArgs>(microphone_BufferReady);
            // initializing the WavManager
            wavManager = new WavManager();
            // MemoryStream initialization
            memoryStream = new MemoryStream();
            backwardsMemoryStream = new MemoryStream();
            // mic intializing
            microphone.BufferDuration = TimeSpan.FromMilliseconds(100);
            // BufferDuration has to be set before this call. GetSampleSizeInBytes turns the 100 ms
            // duration into a byte count, so each BufferReady delivers exactly one full
            // audioBuffer. For example, at a 16000 Hz rate with 16-bit mono samples that is 1600
            // samples, or 3200 bytes.
            audioBuffer = new byte[microphone.GetSampleSizeInBytes(microphone.BufferDuration)];
            // Both streams start empty. btnRecord_Click writes the header before any microphone
            // data arrives.
            memoryStream.SetLength(0);
            backwardsMemoryStream.SetLength(0);
            // maxRecordingTime
            maxRecordingTime = TimeSpan.FromMinutes(10).TotalMilliseconds;
            // The countdown starts at the full 600000 ms and is reset to it whenever a take ends.
            recordingTimeLast = maxRecordingTime;
            // setting the duration label text
            txtDuration.Text = TimeSpan.FromMilliseconds(maxRecordingTime).ToString(@"mm\:ss\.f");
            
            // disabling backwards toggle button
            tglBackwards.Visibility = System.Windows.Visibility.Collapsed;
        }

        // microphone records to the buffer
        private void microphone_BufferReady(object sender,EventArgs e)
        {
            // GetData copies one BufferDuration of samples into audioBuffer, and the whole buffer
            // is appended after the header and the earlier buffers. The elapsed display and the
            // remaining-time countdown are then moved on by the same 100 ms.
            microphone.GetData(audioBuffer);
            memoryStream.Write(audioBuffer, 0, audioBuffer.Length);
            // The bar advances by one BufferDuration, as the countdown below does.
            pbDuration.Value += microphone.BufferDuration.TotalMilliseconds;
            // The position label follows the bar. For example, after 25 buffers the value is 2500
            // ms, shown as 00:02.5.
            txtPosition.Text = TimeSpan.FromMilliseconds(pbDuration.Value).ToString(@"mm\:ss\.f");
            // Each buffer takes 100 ms off the remaining time, so the 6000th buffer brings it to 0
            // and triggers the stop below.
            recordingTimeLast -= microphone.BufferDuration.TotalMilliseconds;
            // stopping the record if the time has run out
            if (recordingTimeLast <= 0)
            {
                // Time limit reached. This branch follows the recording branch of btnStop_Click,
                // except that the progress bar and position label stay at the end instead of being
                // reset to zero.
                recorderState = RecorderState.CanPlay;
                // Stopping the microphone first means no further buffer is appended to
                // memoryStream after its header is updated.
                microphone.Stop();
                recorderSetControls();
                // The header is updated before ToArray, so the copied bytes and any later save
                // carry the final header. SoundEffect itself is given only the bytes after it.
                wavManager.UpdateWavHeader(memoryStream);
                var recData = memoryStream.ToArray();
                // Offset 44 skips the header, and the count is everything after it. For example, a
                // 3244-byte stream gives 3200 bytes of samples, which is 100 ms at 16 kHz. The
                // rate must be the microphone's rate, or playback runs at the wrong speed.
                var sfx = new SoundEffect(recData, 44, recData.Length - 44,
                                            microphone.SampleRate, AudioChannels.Mono);
                // setting the RecordInstance
                recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                // A new instance takes the current slider values; later slider moves reach it
                // through the settings handlers.
                recInstance.Pitch = (float)sliderPitch.Value;
                recInstance.Volume = (float)sliderVolume.Value;
                // duration manual set
                pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                // handling the RecordInstance events
                recInstance.RecordEnded +=
                    new EventHandler(recInstance_RecordEnded);
                // Each new RecordInstance gets its own handlers, and the previous instance is
                // simply replaced in the field.
                recInstance.PositionChanged +=
                    new PositionChangedEventHandler(recInstance_PositionChanged);
                // setting the duration label text
                txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                // Future Record Instance is not actual
                actualRecInstance = false;
                // for record, start cound from the beginning
                recordingTimeLast = maxRecordingTime;
            }
        }

        // fires when the MainPage is loaded
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // A missing list file means nothing has been saved yet, so an empty collection is
            // used. Other exceptions are not caught here.
            try
            {
                records = RecordsCollection.LoadFromStorage();
            }
            catch (FileNotFoundException)
            {
                records = new RecordsCollection();
            }
            // The list box reads its items through this DataContext, so it shows the collection
            // loaded just above.
            listboxRecords.DataContext = records;
        }

        // after navigating from the MainPage
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // at the end saving the records collection ..
            RecordsCollection.SaveToStorage(records);
            // The list is saved on every navigation away from the page, not only after edits.
            base.OnNavigatedFrom(e);
        }

        // Pivot selection chanded event controler
        private void pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Pivot items are told apart by their names. Any name other than the two below throws
            // InvalidOperationException.
            string selPivotItemName = ((sender as Pivot).SelectedItem as PivotItem).Name;
            // recorder page
            if (selPivotItemName == "pitemRecorder")
            {
                // appBar adjust
                this.ApplicationBar.Buttons[0] = btnRecord;
                // The recorder page shows Record and Save in slots 0 and 3. recorderSetControls
                // then restores the enabled state for the current recorderState.
                this.ApplicationBar.Buttons[3] = btnSave;
                // recorder controls adjust
                recorderSetControls();
            }
            // files page
            else if (selPivotItemName == "pitemFiles")
            {
                // appBar adjust
                this.ApplicationBar.Buttons[0] = btnInfo;
                // The files page shows Info and Delete instead, whose enabled state follows the
                // list selection. Play is enabled here only from Init with an item selected.
                this.ApplicationBar.Buttons[3] = btnDelete;
                // recorder controls adjust
                if (recorderState == RecorderState.Init
                    && listboxRecords.SelectedItem != null)
                    btnPlayPause.IsEnabled = true;
            }
            else
                throw new InvalidOperationException("unknown PivotItem name!");
        }

        // adjusting the controls for RecorderState
        void recorderSetControls()
        {
            // Maps recorderState onto the visible controls: the app bar, the tile buttons, the
            // status text and images, and the duration and settings panels. Buttons a case does
            // not set keep their previous values. For example, PlayingPause leaves Stop enabled
            // from Playing, and Init leaves Save as it was.
            switch (recorderState)
            {
                // Init: only recording can start, so Play and Stop are disabled and only the
                // record tile is shown.
                case RecorderState.Init:
                    // appBar buttons
                    btnRecord.IsEnabled = true;
                    btnPlayPause.IsEnabled = false;
                    btnStop.IsEnabled = false;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Visible;
                    btnPlayTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnStopTile.Visibility = System.Windows.Visibility.Collapsed;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Collapsed;
                    txtRecorderState.Text = "";
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Visible;
                    imgPaused.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                // Recording: PlayPause becomes a pause button for the microphone, Stop ends the
                // take, and Save is disabled while the stream is still growing.
                case RecorderState.Recording:
                    // appBar buttons
                    btnRecord.IsEnabled = false;
                    btnStop.IsEnabled = true;
                    btnPlayPause.IconUri = new Uri("/images/pause.png", UriKind.Relative);
                    btnPlayPause.IsEnabled = true;
                    btnSave.IsEnabled = false;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnStopTile.Visibility = System.Windows.Visibility.Visible;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = AppResources.txtRecording;
                    imgRecording.Visibility = System.Windows.Visibility.Visible;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Visible;
                    imgPaused.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Collapsed;
                    // disabling backwards toggle button
                    tglBackwards.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                // RecordingPause: Record resumes the take and Stop, still enabled from Recording,
                // finishes it. PlayPause is disabled because resuming goes through Record.
                case RecorderState.RecordingPause:
                    // appBar buttons
                    btnRecord.IsEnabled = true;
                    btnPlayPause.IsEnabled = false;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnStopTile.Visibility = System.Windows.Visibility.Visible;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = AppResources.txtRecordingPaused;
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Visible;
                    imgPaused.Visibility = System.Windows.Visibility.Visible;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Collapsed;
                    // disabling backwards toggle button
                    tglBackwards.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                // CanPlay: a finished take or stopped playback. Everything except Stop is
                // available, and the pitch and volume settings are shown.
                case RecorderState.CanPlay:
                    // appBar buttons
                    btnPlayPause.IconUri = new Uri("/images/play.png", UriKind.Relative);
                    btnPlayPause.IsEnabled = true;
                    btnRecord.IsEnabled = true;
                    btnStop.IsEnabled = false;
                    btnSave.IsEnabled = true;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Visible;
                    btnStopTile.Visibility = System.Windows.Visibility.Collapsed;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = "";
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Collapsed;
                    imgPaused.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Visible;
                    break;
                // Playing: PlayPause pauses and Stop ends playback. Recording and saving are
                // blocked until playback ends or is stopped.
                case RecorderState.Playing:
                    // appBar buttons
                    btnPlayPause.IconUri = new Uri("/images/pause.png", UriKind.Relative);
                    btnStop.IsEnabled = true;
                    btnRecord.IsEnabled = false;
                    btnSave.IsEnabled = false;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnStopTile.Visibility = System.Windows.Visibility.Visible;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = AppResources.txtPlaying;
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Visible;
                    imgPaused.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Visible;
                    // disabling backwards toggle button
                    tglBackwards.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                // PlayingPause changes only the icon, the tiles and the status display. The
                // enabled state of the buttons stays as Playing left it.
                case RecorderState.PlayingPause:
                    // appBar buttons
                    btnPlayPause.IconUri = new Uri("/images/play.png", UriKind.Relative);
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Visible;
                    btnStopTile.Visibility = System.Windows.Visibility.Collapsed;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = AppResources.txtPlayingPaused;
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    imgPaused.Visibility = System.Windows.Visibility.Visible;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Visible;
                    // disabling backwards toggle button
                    tglBackwards.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                default:
                    // Any other state leaves the controls unchanged.
                    return;                    
            }
        }

        #region Controls_Click_events

        // appBar Record button click event handler
        void btnRecord_Click(object sender, EventArgs e)
        {
            // From Init or CanPlay, a new take starts in an emptied stream. From RecordingPause,
            // the microphone resumes and keeps appending to the same stream. In both cases the
            // microphone must be Stopped, or an exception is thrown. Any other state throws too,
            // because Record is disabled there.
            if (recorderState == RecorderState.Init || recorderState == RecorderState.CanPlay)
            {
                // changing the recorder state
                recorderState = RecorderState.Recording;
                // setting the memory stream length to 0
                memoryStream.SetLength(0);
                // starting recording
                if (microphone.State == MicrophoneState.Stopped)
                    microphone.Start();
                else
                    throw new InvalidOperationException("Microphone cannot be in started state!");
                // A null recInstance marks that no finished audio is loaded. Outside recording,
                // deleteRecord relies on this to decide whether to reset the page to Init.
                recInstance = null;
                // the new take is recorded forwards, so a backwards Play has to reverse it again
                lastBackwards = false;
                // writing the empty wav header in memory stream
                wavManager.WriteWavHeader(memoryStream, microphone.SampleRate);
                // adjusting controls
                recorderSetControls();
                // set the progress bar
                pbDuration.Value = 0;
                // The position starts at 00:00.0 for the new take.
                txtPosition.Text = TimeSpan.Zero.ToString(@"mm\:ss\.f");
                // Until Stop, the bar and duration label show the 10-minute limit. After Stop they
                // are replaced with the real take length.
                txtDuration.Text = TimeSpan.FromMilliseconds(maxRecordingTime).ToString(@"mm\:ss\.f");
                pbDuration.Maximum = maxRecordingTime;
            }
            else if (recorderState == RecorderState.RecordingPause)
            {
                // changing the recorder state
                recorderState = RecorderState.Recording;
                // starting record
                if (microphone.State == MicrophoneState.Stopped)
                    microphone.Start();
                else
                    throw new InvalidOperationException("Microphone cannot be in started state!");
                // adjusting controls
                recorderSetControls();
            }
            else
                throw new InvalidOperationException("Record button must be disabled in this state!");            
        }
        // appBar Play/Pause button click event handler
        void btnPlayPause_Click(object sender, EventArgs e)
        {
            // One button with four meanings, chosen by recorderState: pause recording, start
            // playback, pause playback, or resume it. Starting playback may first load a saved
            // file and rebuild the instance for the requested direction.
            if (recorderState == RecorderState.Recording)
            {
                // changing the recorder state
                recorderState = RecorderState.RecordingPause;

                // stopping the record
                microphone.Stop();

                // adjusting controls
                recorderSetControls();
            }
            else if (recorderState == RecorderState.CanPlay || recorderState == RecorderState.Init)
            {
                // changing the recorder state
                recorderState = RecorderState.Playing;
                // adjusting the controls
                recorderSetControls();
                // if recorded audio or a file in listboxRecords are not loaded,
                // recInstance has to be created
                // in case of a file, loading from isolated storage
                if (!actualRecInstance && (pivot.SelectedItem as PivotItem).Name == "pitemFiles" && listboxRecords.SelectedItem != null)
                {
                    // Loads the selected saved file into memoryStream, replacing whatever take was
                    // there, and builds recInstance forwards or reversed according to the toggle.
                    // This runs only on the files page, with an item selected, and after
                    // actualRecInstance was cleared by a selection change or a new take.
                    using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // The list item's name is also its file name in isolated storage.
                        RecordItem selRecItem = (RecordItem)listboxRecords.SelectedItem;
                        using (var fileStream = new IsolatedStorageFileStream(selRecItem.Name,
                            FileMode.Open, isoStore))
                        {
                            // setting the memory stream length to 0, because reusing the memoryStream
                            memoryStream.SetLength(0);
                            // The whole file is copied, header included, so the same offset-44
                            // handling as for a fresh recording applies.
                            fileStream.CopyTo(memoryStream);
                            // loading proper record into RecordInstance
                            if (!tglBackwards.IsChecked.Value)
                            {
                                // Forward case: the header is skipped exactly as in
                                // microphone_BufferReady.
                                var recData = memoryStream.ToArray();
                                var sfx = new SoundEffect(recData, 44, recData.Length - 44,
                                                            microphone.SampleRate, AudioChannels.Mono);
                                // setting the RecordInstance
                                recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                                recInstance.Pitch = (float)sliderPitch.Value;
                                recInstance.Volume = (float)sliderVolume.Value;
                                // duration manual set
                                pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                                // handling the RecordInstance events
                                recInstance.RecordEnded +=
                                    new EventHandler(recInstance_RecordEnded);
                                recInstance.PositionChanged +=
                                    new PositionChangedEventHandler(recInstance_PositionChanged);
                                // setting the duration label text
                                txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                                // Marks the instance as built from the selected file, so later
                                // Plays reuse it until the selection changes.
                                actualRecInstance = true;
                            }
                            else
                            {
                                // A new stream replaces the old reversed data instead of appending
                                // to it.
                                backwardsMemoryStream = new MemoryStream();
                                backwardsMemoryStream.SetLength(0);
                                var recData = memoryStream.ToArray();
                                // The 16-bit samples run from the last one down to index 44,
                                // each keeping its byte order, so the reversed buffer carries no
                                // header and is passed to SoundEffect from offset 0. For example,
                                // a 50-byte file yields 6 reversed bytes.
                                for (int i = recData.Length - 2; i >= 44; i -= 2)
                                {
                                    backwardsMemoryStream.WriteByte(recData[i]);
                                    backwardsMemoryStream.WriteByte(recData[i + 1]);
                                }
                                // The reversed bytes hold samples only, hence offset 0 and the
                                // full length below.
                                recData = backwardsMemoryStream.ToArray();
                                var sfx = new SoundEffect(recData, 0, recData.Length,
                                                            microphone.SampleRate, AudioChannels.Mono);
                                // setting the RecordInstance
                                recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                                recInstance.Pitch = (float)sliderPitch.Value;
                                recInstance.Volume = (float)sliderVolume.Value;
                                // duration manual set
                                pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                                // handling the RecordInstance events
                                recInstance.RecordEnded +=
                                    new EventHandler(recInstance_RecordEnded);
                                recInstance.PositionChanged +=
                                    new PositionChangedEventHandler(recInstance_PositionChanged);
                                // setting the duration label text
                                txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                                // Recording the direction here lets the check after this block see
                                // that the reversed instance is already in place.
                                actualRecInstance = true;
                                lastBackwards = true;
                            }
                        }
                    }
                }
                // there is audio in and player has not been updated
                {
                    // player resetting
                    if (!tglBackwards.IsChecked.Value)
                    {
                        // This check runs on every Play from Init or CanPlay, after any file load.
                        // When the toggle is off but the instance plays reversed, a forward
                        // instance is rebuilt from memoryStream, so the played direction matches
                        // the toggle.
                        if (lastBackwards)
                        {
                            // memoryStream still holds its header here, so offset 44 is used as
                            // for a fresh take.
                            var recData = memoryStream.ToArray();
                            var sfx = new SoundEffect(recData, 44, recData.Length - 44,
                                                        microphone.SampleRate, AudioChannels.Mono);
                            // setting the RecordInstance
                            recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                            recInstance.Pitch = (float)sliderPitch.Value;
                            recInstance.Volume = (float)sliderVolume.Value;
                            // duration manual set
                            pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                            // handling the RecordInstance events
                            recInstance.RecordEnded +=
                                new EventHandler(recInstance_RecordEnded);
                            recInstance.PositionChanged +=
                                new PositionChangedEventHandler(recInstance_PositionChanged);
                            // setting the duration label text
                            txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                            actualRecInstance = true;
                            // The rebuilt instance plays forwards, so a later Play with the toggle
                            // still off reuses it.
                            lastBackwards = false;
                        }
                    }
                    else
                    {
                        // Toggle on but the instance plays forwards: the samples in memoryStream
                        // are reversed into a fresh backwardsMemoryStream and a new instance is
                        // built.
                        if (!lastBackwards)
                        {
                            backwardsMemoryStream = new MemoryStream();
                            backwardsMemoryStream.SetLength(0);
                            var recData = memoryStream.ToArray();
                            // Worked example: a 44-byte header plus 3200 bytes of samples makes
                            // 3244 bytes. i runs 3242, 3240, … 44, which is 1600 steps writing
                            // 3200 bytes, with the last sample first.
                            for (int i = recData.Length - 2; i >= 44; i -= 2)
                            {
                                backwardsMemoryStream.WriteByte(recData[i]);
                                backwardsMemoryStream.WriteByte(recData[i + 1]);
                            }
                            recData = backwardsMemoryStream.ToArray();
                            // The array is headerless, so all of it is sample data.
                            var sfx = new SoundEffect(recData, 0, recData.Length,
                                                        microphone.SampleRate, AudioChannels.Mono);
                            // setting the RecordInstance
                            recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                            recInstance.Pitch = (float)sliderPitch.Value;
                            recInstance.Volume = (float)sliderVolume.Value;
                            // duration manual set
                            pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                            // handling the RecordInstance events
                            recInstance.RecordEnded +=
                                new EventHandler(recInstance_RecordEnded);
                            recInstance.PositionChanged +=
                                new PositionChangedEventHandler(recInstance_PositionChanged);
                            // setting the duration label text
                            txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                            actualRecInstance = true;
                            // From now on, Plays with the toggle on reuse this reversed instance
                            // until the toggle is turned off.
                            lastBackwards = true;
                        }
                    }
                }
                // playing
                recInstance.Play();
            }
            else if (recorderState == RecorderState.Playing)
            {
                // changing the recorder state
                recorderState = RecorderState.PlayingPause;
                // adjusting controls
                recorderSetControls();
                // pause
                recInstance.Pause();
            }
            else if (recorderState == RecorderState.PlayingPause)
            {
                // changing the recorder state
                recorderState = RecorderState.Playing;
                // adjusting controls
                recorderSetControls();
                // resume
                recInstance.Resume();
            }
            else
                throw new InvalidOperationException("Play button must be disabled in this state!");
        }

        // appBar Stop button click event handler
        void btnStop_Click(object sender, EventArgs e)
        {
            // Stopping a take, running or paused, turns it into a playable instance. Stopping
            // playback only stops the instance. In both cases the position display returns to zero
            // at the end of the method.
            if (recorderState == RecorderState.Recording ||
                recorderState == RecorderState.RecordingPause)
            {
                // changing the recorder state
                recorderState = RecorderState.CanPlay;
                
                // stopping the record
                microphone.Stop();

                // adjusting controls
                recorderSetControls();

                // loading wav header
                wavManager.UpdateWavHeader(memoryStream);
                // setting the RecordInstance - creating SoundEffect from recording
                var recData = memoryStream.ToArray();
                // Header skipped, samples passed at the microphone's rate in mono, as everywhere a
                // forward instance is built.
                var sfx = new SoundEffect(recData, 44, recData.Length - 44,
                                            microphone.SampleRate, AudioChannels.Mono);
                // setting the RecordInstance
                recInstance = new RecordInstance(sfx.CreateInstance(), sfx.Duration);
                // The sliders are read when the instance is created, so the new take plays with
                // the current settings.
                recInstance.Pitch = (float)sliderPitch.Value;
                recInstance.Volume = (float)sliderVolume.Value;
                // duration manual set
                pbDuration.Maximum = sfx.Duration.TotalMilliseconds;
                // handling the RecordInstance events
                recInstance.RecordEnded +=
                    new EventHandler(recInstance_RecordEnded);
                // RecordEnded later returns the page to CanPlay when playback runs to the end by
                // itself.
                recInstance.PositionChanged +=
                    new PositionChangedEventHandler(recInstance_PositionChanged);
                // setting the duration label text
                txtDuration.Text = sfx.Duration.ToString(@"mm\:ss\.f");
                // Future Record Instance is no more actual
                actualRecInstance = false;
                // for the next record, start count from the beginning
                recordingTimeLast = maxRecordingTime;
            }
            else if (recorderState == RecorderState.Playing || recorderState == RecorderState.PlayingPause)
            {
                // changing the recorder state
                recorderState = RecorderState.CanPlay;
                // adjusting controls
                recorderSetControls();
                // stopping the record
                recInstance.Stop();
            }
            else
                throw new InvalidOperationException("Stop button must be disabled in this state!");
            // set the progress bar
            txtPosition.Text = TimeSpan.Zero.ToString(@"mm\:ss\.f");
            // Reset for both branches. For a finished take the bar's maximum is already the take
            // length, so the next Play starts from an empty bar.
            pbDuration.Value = 0;
        }

        // appBar Save button click event
        void btnSave_Click(object sender, EventArgs e)
        {
            // Only opens the name popup. The write happens in btnSaveDialog_Click once a name is
            // confirmed.
            openSaveRecordDialog();
        }

        // appBar Info button click event
        void btnInfo_Click(object sender, EventArgs e)
        {
            // Info is enabled only while an item is selected, so the selection is expected to be
            // non-null here. Name and duration come from the list item.
            RecordItem selRecItem = (RecordItem)listboxRecords.SelectedItem;
            string message = Environment.NewLine + AppResources.txtName + ": " + selRecItem.Name + Environment.NewLine +
            AppResources.txtDuration + ": " + selRecItem.DurationUI + Environment.NewLine;
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // getting the record file details
                if (isoStore.FileExists(selRecItem.Name))
                {
                    // Creation time is read from storage and added only if the file still exists.
                    // Size is the byte count stored in the item at save time, header included, not
                    // read from the file.
                    message += AppResources.txtCreationTime + ":" + Environment.NewLine 
                        + isoStore.GetCreationTime(selRecItem.Name).DateTime.ToString() + Environment.NewLine
                        + AppResources.txtSize + ": " + selRecItem.Size + " B" + Environment.NewLine;
                }
            }
            // showing the message
            MessageBox.Show(message, AppResources.txtInformations, MessageBoxButton.OK);
        }

        // appBar AboutItem button click event
        void btnAbout_Click(object sender, EventArgs e)
        {
            // Built entirely from resource strings; no recorder state is read.
            string message = Environment.NewLine + 
                AppResources.txtTitle + Environment.NewLine +
                AppResources.txtVersion + Environment.NewLine +
                AppResources.txtAuthor + Environment.NewLine +
                AppResources.txtContact + Environment.NewLine +
                Environment.NewLine +
                AppResources.txtInfo;
            MessageBox.Show(message, AppResources.txtAbout, MessageBoxButton.OK);
        }

        // appBar DeleteItem button click event
        void btnDelete_Click(object sender, EventArgs e)
        {
            // Deletes whatever item is currently selected, the same as the context menu entry.
            deleteRecord();
        }

        // ContextMenu delete click event
        void contextMenuItemDelete_Click(object sender, RoutedEventArgs e)
        {
            // The context menu acts on listboxRecords.SelectedItem, not on the item the menu was
            // opened from.
            deleteRecord();
        }
        // deleting record
        void deleteRecord()
        {
            // Removes the list item first, then its file if present, and finally saves the list. A
            // selected item is expected.
            RecordItem selRecItem = (RecordItem)listboxRecords.SelectedItem;
            records.Remove(selRecItem);
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A missing file is not an error; in that case only the list entry goes away.
                if (isoStore.FileExists(selRecItem.Name))
                    isoStore.DeleteFile(selRecItem.Name);
            }
            // if the actual record was deleted, this have to be set like it wouldn't be anything;
            // a take being recorded keeps its state
            if (recInstance == null && recorderState != RecorderState.Recording
                && recorderState != RecorderState.RecordingPause)
            {
                // Back to Init with no audio loaded, so recorderSetControls disables Play and
                // Stop.
                recorderState = RecorderState.Init;
                recorderSetControls();
            }
            // saving the records list
            RecordsCollection.SaveToStorage(records);
        }
        // ContextMenu rename click event
        void contextMenuItemRename_Click(object sender, RoutedEventArgs e)
        {
            // The rename popup reads the selected item's name, so an item must be selected.
            openRenamePopup();    
        }
        // ContextMenu upload click event
        void contextMenuItemUpload_Click(object sender, RoutedEventArgs e)
        {
            // Uploads the selected file to "me/skydrive" under its list name. liveClient exists
            // only after a connected login, so this handler depends on the user having signed in
            // first.
            RecordItem selRecItem = (RecordItem)listboxRecords.SelectedItem;
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                uploadingFileStream = new IsolatedStorageFileStream(
                    selRecItem.Name, FileMode.Open, isoStore);
                // UploadAsync returns at once. Completion arrives through the handlers wired in
                // auth_LoginCompleted.
                liveClient.UploadAsync("me/skydrive", selRecItem.Name,
                    uploadingFileStream);
                // The blocking popup stays up until liveClient_UploadCompleted closes it.
                openUploadingPopup();
            }
        }

        // progress bar uploading events handlers
        void liveClient_UploadProgressChanged(object sender, LiveUploadProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Runs for both success and failure. It closes the file stream, undoes the dimming and
        /// hidden app bar from openUploadingPopup, and then reports success or e.Error's message.
        /// </summary>
        void liveClient_UploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            uploadingFileStream.Close();
            LayoutRoot.Opacity = 1;
            uploadingPopup.IsOpen = false;
            LayoutRoot.IsHitTestVisible = true;
            this.ApplicationBar.IsVisible = true;
            if (e.Error == null)
                MessageBox.Show(AppResources.msgUploadCompleted, AppResources.txtInformation, MessageBoxButton.OK);
            else
                MessageBox.Show(String.Format(AppResources.msgUploadFailed, e.Error.Message), AppResources.txtError, MessageBoxButton.OK);
        }

        // ApplicationBarMenuItem review click event
        void btnReview_Click(object sender, EventArgs e)
        {
            // Opens the store review page for this app.
            var marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        // ApplicationBarMenuItem skyDrive click event
        void btnSkyDrive_Click(object sender, EventArgs e)
        {
            // A new auth client is created on each click. The requested scopes cover sign-in and
            // SkyDrive write access, which the upload needs.
            liveAuth = new LiveAuthClient("YOUR_LIVE_CLIENT_ID", "http://oauth.live.com/desktop");
            liveAuth.LoginCompleted += new EventHandler<LoginCompletedEventArgs>(auth_LoginCompleted);
            // The result arrives asynchronously in auth_LoginCompleted.
            liveAuth.LoginAsync(new string[] { "wl.signin", "wl.skydrive_update" });
        }

        // ApplicationBarMenuItem skyDriveSignOut click event
        void btnSkyDriveSignOut_Click(object sender, EventArgs e)
        {
            // Sign-out only drops the Live objects. After that, uploads have no client until the
            // next login.
            liveClient = null;
            liveAuth = null;
            liveSession = null;
            // adjusting appBar menu item
            this.ApplicationBar.MenuItems.Remove(btnSkyDriveSignOut);
            this.ApplicationBar.MenuItems.Add(btnSkyDrive);
            // adjusting the list items
            var tempRecords = new RecordsCollection();
            foreach (var r in records)
            {
                tempRecords.Add(r);
            }
            records.Clear();
            // The template is switched between the clear and the re-adding, so the re-added rows
            // use the new template.
            listboxRecords.ItemTemplate = (DataTemplate)pitemFiles.Resources["templateSignOff"];
            foreach (var r in tempRecords)
            {
                records.Add(r);
            }
        }

        // login complete handler
        void auth_LoginCompleted(object sender, LoginCompletedEventArgs e)
        {
            // Only a Connected status creates the client. Any other status shows an error only
            // when e.Error is set; otherwise nothing happens.
            if (e.Status == LiveConnectSessionStatus.Connected)
            {
                liveSession = e.Session;
                liveClient = new LiveConnectClient(liveSession);
                // Upload handlers are wired on each new client, so they are in place before the
                // first UploadAsync.
                liveClient.UploadCompleted += new EventHandler<LiveOperationCompletedEventArgs>(liveClient_UploadCompleted);
                liveClient.UploadProgressChanged += new EventHandler<LiveUploadProgressChangedEventArgs>(liveClient_UploadProgressChanged);
                MessageBox.Show(AppResources.msgLogged, AppResources.txtInformation, MessageBoxButton.OK);
                // adjusting the list items
                var tempRecords = new RecordsCollection();
                foreach (var r in records)
                {
                    tempRecords.Add(r);
                }
                records.Clear();
                listboxRecords.ItemTemplate = (DataTemplate)pitemFiles.Resources["templateSignOn"];
                foreach (var r in tempRecords)
                {
                    records.Add(r);
                }
                // adjusting the appBar menu items
                this.ApplicationBar.MenuItems.Remove(btnSkyDrive);
                this.ApplicationBar.MenuItems.Add(btnSkyDriveSignOut);
            }
            else if (e.Error != null)
            {
                MessageBox.Show(AppResources.msgBadLog + 
                    Environment.NewLine + e.Error.ToString(), AppResources.txtError, MessageBoxButton.OK);
            }
        }

        #endregion

        #region Simple_popups_stuff

        // open the save-record popup
        void openSaveRecordDialog()
        {
            // ui reaction
            LayoutRoot.IsHitTestVisible = false;
            // The page is dimmed and blocked under the popup. Cancel, Save and Back each undo both
            // and show the app bar again.
            LayoutRoot.Opacity = 0.2;
            // create the popup
            if (savePopup == null)
            {
                // popup
                savePopup = new Popup();
                // textbox
                recordName = new TextBox();
                // Names are limited to 40 characters before the .wav extension is appended.
                recordName.MaxLength = 40;
                // Selecting all text on focus lets the user replace the suggested name in one go.
                recordName.GotFocus += new RoutedEventHandler(recordName_GotFocus);
                Border brd = new Border();
                // Brushes and styles come from the application resources, so the popup follows the
                // phone theme.
                brd.BorderBrush = (Brush)Application.Current.Resources["PhoneBorderBrush"];
                brd.BorderThickness = new Thickness(3);
                brd.Width = 430;
                StackPanel container = new StackPanel();
                container.Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"];
                Button btn = new Button();
                btn.Content = AppResources.btnSave;
                btn.Margin = new Thickness(5);
                btn.Click += new RoutedEventHandler(btnSaveDialog_Click);
                btn.Width = 150;
                Button btnCancel = new Button();
                btnCancel.Content = AppResources.btnCancel;
                btnCancel.Margin = new Thickness(5);
                btnCancel.Click += new RoutedEventHandler(btnCancelDialog_Click);
                btnCancel.Width = 150;
                TextBlock tbInfo = new TextBlock();
                tbInfo.Text = AppResources.txtEnterName;
                tbInfo.Style = (Style)Application.Current.Resources["PhoneTextTitle3Style"];
                tbInfo.Margin = new Thickness(10, 5, 0, 5);
                container.Children.Add(tbInfo);
                container.Children.Add(recordName);
                StackPanel btnContainer = new StackPanel();
                btnContainer.Orientation = System.Windows.Controls.Orientation.Horizontal;
                btnContainer.Children.Add(btn);
                btnContainer.Children.Add(btnCancel);
                container.Children.Add(btnContainer);
                brd.Child = container;
                savePopup.Child = brd;
                // Places the 430-pixel-wide popup 50 pixels down and 25 pixels in from the left.
                savePopup.VerticalOffset = 50;
                savePopup.HorizontalOffset = 25;
            }
            // setting default name
            recordName.Text = String.Format(AppResources.txtRecordNum, records.Count + 1);
            // hide appBar
            this.ApplicationBar.IsVisible = false;
            // showing the popup
            savePopup.IsOpen = true;
        }
        // open the uploading-in-progress popup
        void openUploadingPopup()
        {
            // ui reaction
            LayoutRoot.IsHitTestVisible = false;
            // The uploading popup has no buttons, and OnBackKeyPress does not close it, so only
            // liveClient_UploadCompleted ends it.
            LayoutRoot.Opacity = 0.2;
            if (uploadingPopup == null)
            {
                // popup
                uploadingPopup = new Popup();
                Border brd = new Border();
                brd.BorderBrush = (Brush)Application.Current.Resources["PhoneBorderBrush"];
                brd.BorderThickness = new Thickness(0);
                brd.Width = 480;
                StackPanel container = new StackPanel();
                container.Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"];
                TextBlock tbInfo = new TextBlock();
                tbInfo.Text = Environment.NewLine + AppResources.txtUploading + Environment.NewLine;
                tbInfo.Style = (Style)Application.Current.Resources["PhoneTextTitle2Style"];
                tbInfo.Margin = new Thickness(10, 5, 0, 5);
                tbInfo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                container.Children.Add(tbInfo);
                ProgressBar pb = new ProgressBar();
                pb.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                // The bar is indeterminate, so no progress value has to be supplied while the
                // upload runs.
                pb.IsIndeterminate = true;
                pb.Width = 240;
                container.Children.Add(pb);
                TextBlock tbInfoSpace = new TextBlock();
                tbInfoSpace.Text = Environment.NewLine + Environment.NewLine;
                container.Children.Add(tbInfoSpace);
                brd.Child = container;
                uploadingPopup.Child = brd;
                // Full 480-pixel width, placed 300 pixels down.
                uploadingPopup.VerticalOffset = 300;
                uploadingPopup.HorizontalOffset = 0;
            }
            // hide appBar
            this.ApplicationBar.IsVisible = false;
            // showing the popup
            uploadingPopup.IsOpen = true;
        }
        // open the rename popup
        void openRenamePopup()
        {
            // ui reaction
            LayoutRoot.IsHitTestVisible = false;
            // Same layout as the save popup, but its OK button goes to btnRenameDialog_Click and
            // the box starts with the current name.
            LayoutRoot.Opacity = 0.2;
            // create the popup
            if (renamePopup == null)
            {
                // popup
                renamePopup = new Popup();
                // textbox
                newName = new TextBox();
                // Same 40-character limit as the save dialog, before .wav is appended.
                newName.MaxLength = 40;
                newName.GotFocus += new RoutedEventHandler(newName_GotFocus);
                Border brd = new Border();
                brd.BorderBrush = (Brush)Application.Current.Resources["PhoneBorderBrush"];
                brd.BorderThickness = new Thickness(3);
                brd.Width = 430;
                StackPanel container = new StackPanel();
                container.Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"];
                Button btn = new Button();
                btn.Content = "ok";
                btn.Margin = new Thickness(5);
                btn.Click += new RoutedEventHandler(btnRenameDialog_Click);
                btn.Width = 150;
                Button btnCancel = new Button();
                btnCancel.Content = AppResources.btnCancel;
                btnCancel.Margin = new Thickness(5);
                btnCancel.Click += new RoutedEventHandler(btnCancelDialog_Click);
                btnCancel.Width = 150;
                TextBlock tbInfo = new TextBlock();
                tbInfo.Text = AppResources.txtEnterName;
                tbInfo.Style = (Style)Application.Current.Resources["PhoneTextTitle3Style"];
                tbInfo.Margin = new Thickness(10, 5, 0, 5);
                container.Children.Add(tbInfo);
                container.Children.Add(newName);
                StackPanel btnContainer = new StackPanel();
                btnContainer.Orientation = System.Windows.Controls.Orientation.Horizontal;
                btnContainer.Children.Add(btn);
                btnContainer.Children.Add(btnCancel);
                container.Children.Add(btnContainer);
                brd.Child = container;
                renamePopup.Child = brd;
                renamePopup.VerticalOffset = 50;
                renamePopup.HorizontalOffset = 25;
            }
            // setting default name without .wav
            string defaultName = (listboxRecords.SelectedItem as RecordItem).Name;
            // Drops the last four characters, the .wav suffix added on save. For example, "Take
            // 1.wav" becomes "Take 1".
            newName.Text = defaultName.Substring(0, defaultName.Length - 4);
            // hide appBar
            this.ApplicationBar.IsVisible = false;
            // showing the popup
            renamePopup.IsOpen = true;
        }

        // when recordName got focus - select text
        void recordName_GotFocus(object sender, RoutedEventArgs e)
        {
            recordName.SelectAll();
        }
        /// <summary>
        /// Same select-all on focus for the rename box.
        /// </summary>
        void newName_GotFocus(object sender, RoutedEventArgs e)
        {
            newName.SelectAll();
        }

        // cancel button in press event
        void btnCancelDialog_Click(object sender, RoutedEventArgs e)
        {
            // set visibility
            LayoutRoot.Opacity = 1;
            // Shared by both name popups. Whichever one is open is closed, and the page is
            // restored.
            if (savePopup != null)
                if (savePopup.IsOpen == true)
                    savePopup.IsOpen = false;
            if (renamePopup != null)
                if (renamePopup.IsOpen == true)
                    renamePopup.IsOpen = false;
            LayoutRoot.IsHitTestVisible = true;
            this.ApplicationBar.IsVisible = true;
        }
        // save button in press event
        void btnSaveDialog_Click(object sender, RoutedEventArgs e)
        {
            // set visibility
            LayoutRoot.Opacity = 1;
            // The popup closes before any checks, so declining the overwrite prompt also abandons
            // the save.
            savePopup.IsOpen = false;
            LayoutRoot.IsHitTestVisible = true;
            this.ApplicationBar.IsVisible = true;

            // saving in isolated storage
            string name = recordName.Text + ".wav";
            // overwrite?
            if (records.Count(r => r.Name == name) > 0)
            {
                // An existing name needs confirmation. The old list item is then removed, and
                // FileMode.Create below overwrites its file.
                if (MessageBox.Show(AppResources.msgOverwrite, AppResources.txtWarning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return;
                RecordItem oldFile = records.First(r => r.Name == name);
                records.Remove(oldFile);
            }
            // saving the memory stream in isolated storage with name; a name that the storage
            // refuses is shown as an error, and the list gains no item
            try
            {
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (var fileStream = new IsolatedStorageFileStream(
                        name, FileMode.Create, isoStore))
                    {
                        // memoryStream is written whole, header included, so a saved file starts
                        // with the same header that playback skips with offset 44.
                        byte[] data = memoryStream.ToArray();
                        fileStream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (IsolatedStorageException ex)
            {
                MessageBox.Show(ex.Message, AppResources.txtError, MessageBoxButton.OK);
                return;
            }
            // The item is added only after the write succeeds. Duration comes from recInstance,
            // the instance last built for playback, and Size is the stream length including the
            // header.
            records.Add(new RecordItem
            {
                Name = name,
                Duration = recInstance.Duration,
                Size = (int)memoryStream.Length
            });
            // saving the records list
            RecordsCollection.SaveToStorage(records);
        }

        // rename button click event
        void btnRenameDialog_Click(object sender, RoutedEventArgs e)
        {
            // set visibility
            LayoutRoot.Opacity = 1;
            // The popup closes first. Then the list item and the file are renamed, and the list is
            // saved.
            renamePopup.IsOpen = false;
            LayoutRoot.IsHitTestVisible = true;
            this.ApplicationBar.IsVisible = true;

            // saving in isolated storage
            string new_name = newName.Text + ".wav";
            // overwrite?
            RecordItem file = (listboxRecords.SelectedItem as RecordItem);
            string old_name = file.Name;
            // A clash with another item needs confirmation and removes that item from the list.
            // Keeping the same name skips the prompt and the file move.
            if ((records.Count(r => r.Name == new_name) > 0) && (new_name != file.Name))
            {
                if (MessageBox.Show(AppResources.msgOverwrite, AppResources.txtWarning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return;
                RecordItem oldFile = records.First(r => r.Name == new_name);
                records.Remove(oldFile);
                // The item is renamed before the file is moved; the catch below sets the old name
                // back if the move fails.
                file.Name = new_name;
            }
            else
            {
                file.Name = new_name;
            }
            // renaming in isolated storage
            if (new_name != old_name)
            {
                try
                {
                    // A file already stored under the new name is deleted first, so MoveFile can
                    // use that name.
                    using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // delete existed
                        if (isoStore.FileExists(new_name))
                            isoStore.DeleteFile(new_name);
                        // rename
                        isoStore.MoveFile(old_name, new_name);
                    }
                }
                catch (IsolatedStorageException ex)
                {
                    // a name that the storage refuses leaves the record as it was
                    file.Name = old_name;
                    MessageBox.Show(ex.Message, AppResources.txtError, MessageBoxButton.OK);
                    return;
                }
            }
            // saving the records list
            RecordsCollection.SaveToStorage(records);
        }

        // handling the back key while popup is open
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While the save or rename popup is open, Back closes it and cancels the page
            // navigation. Otherwise Back behaves normally.
            if (savePopup != null && savePopup.IsOpen == true)
            {
                savePopup.IsOpen = false;
                e.Cancel = true;
                LayoutRoot.IsHitTestVisible = true;
                LayoutRoot.Opacity = 1;
                this.ApplicationBar.IsVisible = true;
            }
            else if (renamePopup != null && renamePopup.IsOpen == true)
            {
                renamePopup.IsOpen = false;
                e.Cancel = true;
                LayoutRoot.IsHitTestVisible = true;
                LayoutRoot.Opacity = 1;
                this.ApplicationBar.IsVisible = true;
            }
            // Called in every case, with e.Cancel already set when a popup was closed.
            base.OnBackKeyPress(e);
        }

        #endregion

        #region RecordInstance_events

        // RecordEnded
        private void recInstance_RecordEnded(object sender, EventArgs e)
        {
            // setting the controls
            if (recorderState == RecorderState.Playing)
            {
                // The state changes at once. The control updates repeat the CanPlay case of
                // recorderSetControls, plus a reset of the progress display, and run later on the
                // UI thread through the dispatcher.
                recorderState = RecorderState.CanPlay;
                Dispatcher.BeginInvoke(delegate
                {
                    // appBar buttons
                    btnPlayPause.IconUri = new Uri("/images/play.png", UriKind.Relative);
                    btnPlayPause.IsEnabled = true;
                    btnRecord.IsEnabled = true;
                    btnStop.IsEnabled = false;
                    btnSave.IsEnabled = true;
                    // tiles buttons
                    btnRecTile.Visibility = System.Windows.Visibility.Collapsed;
                    btnPlayTile.Visibility = System.Windows.Visibility.Visible;
                    btnStopTile.Visibility = System.Windows.Visibility.Collapsed;
                    // info text and image
                    txtRecorderState.Visibility = System.Windows.Visibility.Visible;
                    txtRecorderState.Text = "";
                    imgRecording.Visibility = System.Windows.Visibility.Collapsed;
                    imgRecordingMic.Visibility = System.Windows.Visibility.Collapsed;
                    imgPaused.Visibility = System.Windows.Visibility.Collapsed;
                    imgPlaying.Visibility = System.Windows.Visibility.Collapsed;
                    // progress bar
                    containerDuration.Visibility = System.Windows.Visibility.Visible;
                    // settings
                    containerSettings.Visibility = System.Windows.Visibility.Visible;
                    // set the progress bar
                    pbDuration.Value = 0;
                    txtPosition.Text = TimeSpan.Zero.ToString(@"mm\:ss\.f");
                });
            }
            else
                new InvalidOperationException("RecondEnded event cannot be raised in actual recorder state");
        }

        // PositionChanged
        private void recInstance_PositionChanged(object sender, PositionChangedEventArgs e)
        {
            // Positions up to the duration move the bar. Anything past it pins the bar at its
            // maximum and copies the duration label, so the display stops at the end.
            if (e.Position <= recInstance.Duration)
                this.Dispatcher.BeginInvoke(delegate
                {
                    // BeginInvoke runs these updates on the UI thread, whichever thread raised the
                    // event.
                    pbDuration.Value = e.Position.TotalMilliseconds;
                    txtPosition.Text = e.Position.ToString(@"mm\:ss\.f");
                });
            else
                this.Dispatcher.BeginInvoke(delegate
                {
                    pbDuration.Value = pbDuration.Maximum;
                    txtPosition.Text = txtDuration.Text;
                });
        }


        #endregion

        #region Settings

        // volume slider in settings
        private void sliderVolumeValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes apply to the current instance immediately. With no instance yet, the slider
            // value is read when one is built.
            if (recInstance != null)
                recInstance.Volume = (float)sliderVolume.Value;
        }
        // pitch slider in settings
        private void sliderPitchValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same as volume: the current instance is updated, and later instances read the slider
            // at creation.
            if (recInstance != null)
                recInstance.Pitch = (float)sliderPitch.Value;
        }

        #endregion

        // listboxRecords SelectionChanged events handler
        private void listboxRecords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a file clears actualRecInstance, so the next Play loads that file. Play is
            // enabled only from Init or CanPlay, not while recording or playing.
            if (listboxRecords.SelectedItem != null)
            {
                if (recorderState == RecorderState.Init ||
                    recorderState == RecorderState.CanPlay)
                    btnPlayPause.IsEnabled = true;
                actualRecInstance = false;
                btnDelete.IsEnabled = true;
                btnInfo.IsEnabled = true;
            }
            else
            {
                // With no selection, Info and Delete are disabled, because their handlers read
                // SelectedItem.
                btnDelete.IsEnabled = false;
                btnInfo.IsEnabled = false;
            }
        }
    }
}
