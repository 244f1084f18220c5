/*
 * Runs the main window of a tool that records incoming Art-Net DMX and saves it as a video. The
 * constructor wires the network adapter control, the Art-Net server and the recorder together and
 * attaches their status objects under one shared status that the timer displays. Two refresh paths
 * run while idle or recording: a 100 ms timer updates packet and universe statistics and the
 * elapsed time, and the per-frame rendering handler copies DMX values into a grayscale preview
 * bitmap. Start, stop, save and discard switch the window between its idle layout and its
 * recording layout. The window also handles the licence state and confirms before closing.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using DMXRecorder.Model;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace DMXRecorder
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Time of the last preview refresh, used to skip rendering frames that arrive less than 10
        /// ms apart.
        /// </summary>
        private TimeSpan m_lastRenderingTime = TimeSpan.Zero;

        /// <summary>
        /// Set once the user confirms exit, so the Close() call that follows is not cancelled again
        /// by MainWindow_Closing.
        /// </summary>
        private bool m_isClosingConfirmed = false;
        /// <summary>
        /// True while the exit dialog is open; a close request arriving meanwhile is not cancelled.
        /// </summary>
        private bool m_isWaitingForAskToClose = false;

        /// <summary>
        /// Created on first save and then reused, so later saves start from the previous choice.
        /// </summary>
        Microsoft.Win32.SaveFileDialog m_saveDlg = null;

        private JalromexLED.Model.SystemInfo m_systemInfo;

        private JalromexLED.Model.Licence.LicenceManager m_licenceManager;
        /// <summary>
        /// Recording length in milliseconds after which the timer stops a trial recording.
        /// </summary>
        private const int TRIAL_LIMIT_MS = 30000;
        /// <summary>
        /// Starts as trial; M_licenceManager_LicenceChange recomputes it whenever the licence
        /// manager reports a change.
        /// </summary>
        private bool m_isTrial = true;


        private Recorder m_recorder;
        private LE2.Model.Artnet.ArtnetServer m_server;
        private NetworkAdapterManager m_networkManager;

        /// <summary>
        /// Drives M_timer_Tick; the interval is set to 100 ms in the constructor.
        /// </summary>
        private DispatcherTimer m_timer = new DispatcherTimer(DispatcherPriority.Render);

        /// <summary>
        /// Root status that the server and recorder statuses are attached to; the timer shows its
        /// text when HasErrors is true.
        /// </summary>
        private JalromexLED.Model.SubsystemStatus m_status = new JalromexLED.Model.SubsystemStatus();

        /// <summary>
        /// One row per recorded universe and 512 columns; it is rebuilt whenever the universe count
        /// changes.
        /// </summary>
        private MyWriteableBitmap m_previewBitmap;

        public MainWindow()
        {
            try
            {
                // Width and height are reset to the minimum sizes defined in XAML, so the window
                // opens at its smallest allowed size.
                InitializeComponent();

                Width = MinWidth;
                Height = MinHeight;

                Title += " (v." + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";

                // Network setup
                m_networkManager = new NetworkAdapterManager();
                // Adapters are scanned before the server starts, because start() receives the
                // scanned list.
                m_networkManager.scanForAdapters();

                m_server = new LE2.Model.Artnet.ArtnetServer();
                m_server.Status.Parent = m_status;
                m_server.start(m_networkManager.NetworkAdapters);

                // The adapter control is filled from the running server's adapter, port and
                // preferred MAC before its change events are hooked, so setting these values does
                // not call back into the server.
                networkAdapter.init(m_networkManager);

                networkAdapter.Adapter = m_server.CurNetworkAdapter;
                networkAdapter.Port = m_server.Port;
                networkAdapter.PreferredMAC = m_server.PreferredNetworkAdapterMAC;

                networkAdapter.AdapterChange += NetworkAdapter_AdapterChange;
                networkAdapter.PortChange += NetworkAdapter_PortChange;

                // Recorder setup
                m_recorder = new Recorder(m_server);
                m_recorder.Status.Parent = m_status;
                m_recorder.RecordingStopped += M_recorder_RecordingStopped;

                // Set before the ValueChanged handler is attached; that handler is empty anyway.
                fpsBox.Value = 44;

                savePresetBox.ItemsSource = new string[] { "ultrafast", "fast", "slow", "veryslow" };
                // Index 2 selects "slow" as the default encoding preset.
                savePresetBox.SelectedIndex = 2;

                stopBtn.Visibility = saveBtn.Visibility = discardBtn.Visibility = Visibility.Hidden;
                elapsedTime.Visibility = Visibility.Hidden;

                syncActiveBox.Click += SyncActiveBox_Click;
                startBtn.Click += StartBtn_Click;
                stopBtn.Click += StopBtn_Click;
                saveBtn.Click += SaveBtn_Click;
                discardBtn.Click += DiscardBtn_Click;


                firstUniverseBox.ValueChanged += FirstUniverseBox_ValueChanged;
                nbUniversesBox.ValueChanged += NbUniversesBox_ValueChanged;
                fpsBox.ValueChanged += FpsBox_ValueChanged;
                loopBox.IsCheckedChanged += LoopBox_IsCheckedChanged;

                buyButton.Click += BuyButton_Click;
                importButton.Click += ImportButton_Click;


                // These values are assigned after the ValueChanged handlers are attached, so if
                // the control raises ValueChanged on assignment, the server ranges are set and the
                // preview bitmap is created here; m_previewBitmap is created only in
                // NbUniversesBox_ValueChanged.
                firstUniverseBox.Value = 0;
                nbUniversesBox.Value = 32;

                
                m_systemInfo = new JalromexLED.Model.SystemInfo();
                m_licenceManager = new JalromexLED.Model.Licence.LicenceManager(m_systemInfo, false);

                // Subscribed before load() so a licence found while loading already updates
                // m_isTrial and the trial panel.
                m_licenceManager.LicenceChange += M_licenceManager_LicenceChange;
                m_licenceManager.load();

                hardwareIDBox.Text = m_licenceManager.SystemInfo.UniqueID2;

                Closing += MainWindow_Closing;

                m_timer.Interval = TimeSpan.FromMilliseconds(100);
                m_timer.Tick += M_timer_Tick;

                startRefresh();
            }
            catch (Exception excpt)
            {
                // Any start-up failure is shown to the user and the window closes instead of
                // running half set up.
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Start-up Error");
                Close();
            }
        }
        private void startRefresh()
        {
            m_timer.Start();
            // Removing before adding keeps the rendering handler subscribed only once, even if
            // startRefresh is called twice in a row.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            CompositionTarget.Rendering += CompositionTarget_Rendering;
        }
        private void stopRefresh()
        {
            m_timer.Stop();
            CompositionTarget.Rendering -= CompositionTarget_Rendering;

        }

        private void M_recorder_RecordingStopped(Recorder r)
        {
            // stop() changes controls, which must happen on the window's dispatcher thread;
            // BeginInvoke queues it there whatever thread raises the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                stop();
            }));
        }


        #region LiveRecordPanel
        private void LoopBox_IsCheckedChanged(object sender, EventArgs e)
        {
            // Forwards the loop checkbox to the recorder's StopOnLoop setting.
            m_recorder.StopOnLoop = loopBox.IsChecked.Value;
        }
        
        #endregion
        


        #region DMX Preview
        private void updateDMXValueBitmap()
        {
            // Gray8 stores one byte per pixel, so each DMX channel value maps to one pixel and one
            // row holds a full 512-channel universe.
            m_previewBitmap = new MyWriteableBitmap(512, (int) nbUniversesBox.Value, PixelFormats.Gray8);
            preview.Source = m_previewBitmap.Bitmap;
        }
        #endregion

        private void FpsBox_ValueChanged(View.NumericEntryControl control)
        {
        }

        private void NbUniversesBox_ValueChanged(View.NumericEntryControl control)
        {
            // Keeps first + count within MAX_UNIVERSES by shrinking the count; for example, if the
            // sum is 5 over the limit, the count drops by 5.
            if (firstUniverseBox.Value + nbUniversesBox.Value > LE2.Model.Artnet.ArtnetServer.MAX_UNIVERSES)
            {
                nbUniversesBox.Value = LE2.Model.Artnet.ArtnetServer.MAX_UNIVERSES - firstUniverseBox.Value;
            }

            m_server.NbInputUniverses = (int)nbUniversesBox.Value;
            // Buffers are cleared after the range changes, and the preview is rebuilt to match the
            // new row count.
            m_server.clearBuffers();
            updateDMXValueBitmap();
        }

        private void FirstUniverseBox_ValueChanged(View.NumericEntryControl control)
        {
            // Moving the first universe up shrinks the count rather than refusing the new first
            // universe.
            if (firstUniverseBox.Value + nbUniversesBox.Value > LE2.Model.Artnet.ArtnetServer.MAX_UNIVERSES)
            {
                nbUniversesBox.Value = LE2.Model.Artnet.ArtnetServer.MAX_UNIVERSES - firstUniverseBox.Value;
            }

            m_server.FirstInputUniverse = (int)firstUniverseBox.Value;
            m_server.clearBuffers();
        }

        private void start()
        {
            // The adapter selector, start button and range boxes are hidden or locked for the
            // whole recording, so the settings cannot change mid-capture.
            networkAdapter.Visibility = Visibility.Hidden;
            startBtn.Visibility = Visibility.Hidden;

            firstUniverseBox.IsEnabled = nbUniversesBox.IsEnabled = fpsBox.IsEnabled = false;
            elapsedTime.Visibility = Visibility.Visible;
            stopBtn.Visibility = Visibility.Visible;
            try
            {
                // Recording uses the current FPS and universe count; any failure is reported in a
                // message box.
                m_recorder.start((int)fpsBox.Value, (int)nbUniversesBox.Value);
            } catch (Exception excpt)
            {
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Recording Error");
            }
        }

        private void stop()
        {
            m_recorder.stop();
            // After stopping, only save or discard is offered until one of them succeeds and
            // prepareForNewRecord restores the idle layout.
            saveBtn.Visibility = discardBtn.Visibility = Visibility.Visible;
            stopBtn.Visibility = Visibility.Hidden;
        }

        private void prepareForNewRecord()
        {
            elapsedTime.Visibility = Visibility.Hidden;
            networkAdapter.Visibility = Visibility.Visible;
            startBtn.Visibility = Visibility.Visible;
            saveBtn.Visibility = discardBtn.Visibility = Visibility.Hidden;

            firstUniverseBox.IsEnabled = nbUniversesBox.IsEnabled = fpsBox.IsEnabled = true;
        }

        private void NetworkAdapter_PortChange(int port)
        {
            try
            {
                // Server errors, for example a port that cannot be used, are shown to the user.
                m_server.Port = port;
            } catch (Exception excpt)
            {
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Network Error");
            }
        }


        private void NetworkAdapter_AdapterChange(NetworkAdapter adapter)
        {
            try
            {
                m_server.CurNetworkAdapter = adapter;
            }
            catch (Exception excpt)
            {
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Network Error");
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Lets the close go through once the user has confirmed, or if a second request
            // arrives while the dialog is still open.
            if (m_isClosingConfirmed || m_isWaitingForAskToClose)
            {
                return;
            }
            AskToClose();
            // The first close request is always cancelled because the async dialog cannot answer
            // before this handler returns.
            e.Cancel = true;
        }

        private async void AskToClose()
        {
            m_isWaitingForAskToClose = true;
            var exit = await showConfirmMessage("Exit", "Do you really want to get out?", "Exit");

            m_isWaitingForAskToClose = false;
            if (!exit)
            {
                return;
            }
            
            // Set before Close() so MainWindow_Closing lets this close through.
            m_isClosingConfirmed = true;
            Close();
        }

        private async void DiscardBtn_Click(object sender, RoutedEventArgs e) {

            var discard = await showConfirmMessage("Discard", "Delete the current recording?", "Delete");

            if (!discard)
            {
                return;
            }

            // Refresh is paused so the timer and rendering handlers do not poll the recorder while
            // its files are removed.
            stopRefresh();
            // The window returns to the idle layout only if deletion succeeded; otherwise save and
            // discard stay available.
            if (deleteTempFiles())
            {
                prepareForNewRecord();
            }
            startRefresh();
        }

        private bool deleteTempFiles()
        {
            try
            {
                m_recorder.deleteTempFiles();
                return true;
            }
            catch(Exception excpt)
            {
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Error removing temp files");
                return false;
            }
        }

        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            stop();
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The handler ignores Click events whose source is not a Button.
            if (!(e.Source is System.Windows.Controls.Button))
            {
                return;
            }

            if (m_saveDlg == null)
            {
                m_saveDlg = new Microsoft.Win32.SaveFileDialog();
                m_saveDlg.AddExtension = true;
                m_saveDlg.DefaultExt = ".mp4";
                m_saveDlg.Filter = "AVI (*.avi)|*.avi|MOV (*.mov)|*.mov|MP4 (*.mp4)|*.mp4|WMV (*.wmv)|*.wmv";
                // FilterIndex is one-based, so 3 selects MP4, matching DefaultExt.
                m_saveDlg.FilterIndex = 3;
                m_saveDlg.Title = "Save your DMX capture";
            }
            Nullable<bool> result = m_saveDlg.ShowDialog(this);
            // ShowDialog returns false when the dialog is cancelled, and then nothing is saved.
            if (!result.Value)
            {
                return;
            }

            // The preset is read here on the UI thread, because the encoding runs on a pool thread
            // that cannot access controls.
            string preset = savePresetBox.SelectedItem as string;

            stopRefresh();
            
            WorkProgress progress = new WorkProgress();
            progress.Title = "Meticulously crafting your precious DMX video. Please go take a coffee.";
            View.WorkProgressForm progressWindow = new View.WorkProgressForm(progress);

            // Encoding runs in the background and reports through progress, while the modal
            // progress window below keeps the UI responsive and blocks this handler until it
            // closes.
            Task.Run(() =>
            {
                m_recorder.createVideo(m_saveDlg.FileName, preset, progress);

            });
            progressWindow.ShowDialog();

            if (progress.Warnings.Count > 0)
            {
                View.WarningsWindow warningsWindow = new View.WarningsWindow("Saving Error", progress.Warnings);
                warningsWindow.ShowDialog();
            }

            // A cancelled save or one with warnings keeps the recording, so the user can try
            // saving again or discard it.
            if ( !progress.IsCancelled && progress.Warnings.Count == 0 )
            {
                prepareForNewRecord();
            }
            startRefresh();
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            start();
        }

        private void SyncActiveBox_Click(object sender, RoutedEventArgs e)
        {
            // Forwards the sync checkbox to the server's IsInputSynced setting.
            m_server.IsInputSynced = syncActiveBox.IsChecked.Value;
        }

        #region Timer and Preview
        private void M_timer_Tick(object sender, EventArgs e)
        {
            // Statistics are refreshed once, then read for each universe in the selected range.
            m_server.updateStats();
            uint nbPacketsPerSecond = 0;
            int nbActiveUniverses = 0;
            {
                int firstUniverse = (int) firstUniverseBox.Value;
                int nbUniverses = (int) nbUniversesBox.Value;
                // Loops over the selected universes only; for first 0 and count 32 these are
                // universes 0 to 31.
                for (int i = firstUniverse; i < firstUniverse + nbUniverses; ++i)
                {
                    var stats = m_server.getUniverseStats(i);
                    nbPacketsPerSecond += stats.packetsPerSecond;
                    if (stats.isActive)
                    {
                        ++nbActiveUniverses;
                    }
                }
                // The checkbox follows the server's sync flag when that flag changes without a
                // click.
                if (m_server.IsInputSynced != syncActiveBox.IsChecked.Value)
                {
                    syncActiveBox.IsChecked = m_server.IsInputSynced;
                }
            }
            nbPackets.Text = nbPacketsPerSecond.ToString() + " packets/s on " + nbActiveUniverses.ToString() + View.ViewConstants.pluralize(" universe", nbActiveUniverses);
            fps.Text = Math.Round(m_server.InputFPS).ToString() + " FPS";
            elapsedTime.Text = View.ViewConstants.formatTimeHoursMinutesSeconds(m_recorder.ElapsedMs);

            if ( m_status.HasErrors )
            {
                errorBox.Visibility = System.Windows.Visibility.Visible;
                errorBox.Text = m_status.ToString(" > ");
            } else if ( errorBox.Visibility != System.Windows.Visibility.Collapsed )
            {
                // Hidden rather than Collapsed keeps the error box's layout space once it has been
                // shown.
                errorBox.Visibility = System.Windows.Visibility.Hidden;
            }

            notReceivingBox.Visibility = m_server.HasReceivedDMX ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // Checked on each 100 ms tick, so a trial recording stops at the first tick after
            // 30000 ms have elapsed.
            if ( m_isTrial && m_recorder.IsRecording && m_recorder.ElapsedMs > TRIAL_LIMIT_MS)
            {
                stop();
            }
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            RenderingEventArgs args = (RenderingEventArgs)e;
            // Skips frames closer than 10 ms to the previous refresh.
            if ((args.RenderingTime - m_lastRenderingTime).TotalMilliseconds < 10)
            {
                return;
            }

            m_lastRenderingTime = args.RenderingTime;

            if ( m_recorder.IsRecording && m_recorder.Bitmap != null )
            {
                // While recording, the preview shows the recorder's own bitmap; the copy length is
                // the preview buffer's size.
                Array.Copy(m_recorder.Bitmap.Data, m_previewBitmap.Data, m_previewBitmap.Data.Length);
            } else {
                if (!m_recorder.getDMXValues(m_previewBitmap))
                {
                    // If no DMX values are returned, the preview is cleared to zero, which in
                    // Gray8 is black.
                    Array.Clear(m_previewBitmap.Data, 0, m_previewBitmap.Data.Length);
                }

                
            }
            // Pushes the filled byte buffer into the WPF bitmap so the preview image updates.
            m_previewBitmap.commit();
        }
        #endregion

        /*
         * UI Helper functions
        */
        #region UI Helper functions

        public async Task<bool> showConfirmMessage(string title, string question, string okText)
        {
            // The affirmative button gets the caller's label and default focus, so Enter confirms.
            var settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = okText,
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };

            // Awaiting the dialog frees the UI thread; the result is true only when the
            // affirmative button was chosen.
            var result = await DialogManager.ShowMessageAsync(this, title, question, MessageDialogStyle.AffirmativeAndNegative, settings);

            return result == MessageDialogResult.Affirmative;
        }
        /// <summary>
        /// Returns true for the affirmative button, false for the negative one and null for the
        /// Cancel button.
        /// </summary>
        public async Task<Nullable<bool>> showConfirmMessageWithCancel(string title, string question, string okText, string noText)
        {
            var settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = okText,
                NegativeButtonText = noText,
                FirstAuxiliaryButtonText = "Cancel",
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };

            var result = await DialogManager.ShowMessageAsync(this, title, question, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);

            switch(result)
            {
                // The auxiliary button is labelled Cancel and maps to null so callers can tell it
                // apart from "no".
                case MessageDialogResult.FirstAuxiliary:
                    return null;
                default:
                    return result == MessageDialogResult.Affirmative;
            }
        }

        #endregion

        

        #region licence handling
        /// <summary>
        /// Opens an XML licence file and passes it to the licence manager; import errors are shown
        /// in a message box.
        /// </summary>
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDlg = new Microsoft.Win32.OpenFileDialog();
            openFileDlg.Filter = "License file (*.xml)|*.xml";
            Nullable<bool> result = openFileDlg.ShowDialog();
            if (!result.Value)
            {
                return;
            }

            try
            {
                m_licenceManager.importFile(openFileDlg.FileName);
            } catch (Exception excpt)
            {
                MessageBox.Show(this, JalromexLED.Model.SubsystemStatus.formatException(excpt, " > "), "Error loading the license file");
            }
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            openBuyLicense();
        }
        /// <summary>
        /// Opens the URL through Process.Start; any failure shows a message instead of throwing.
        /// </summary>
        public void openWebLink(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception )
            {
                MessageBox.Show(this, "Oops! Can't show you the webpage. Do you have a working internet connection?", "Unable to open webpage");
            }
        }
        public void openBuyLicense()
        {
            try
            {
                // The page is opened with this machine's hardware ID as a query parameter, the
                // same ID shown in hardwareIDBox.
                var url = "http://www.vendor.example/recorder/paypal/index?hardwareID=" + m_licenceManager.SystemInfo.UniqueID2;
                openWebLink(url);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Oops! Can't show you the webpage. Do you have a working internet connection?", "Unable to open the license page");
            }
        }
        private void M_licenceManager_LicenceChange(JalromexLED.Model.Licence.Licence licence)
        {
            // Reads the manager's current licence rather than the argument; no licence, or a Trial
            // licence, counts as trial.
            m_isTrial = m_licenceManager.Licence == null || m_licenceManager.Licence.Type == JalromexLED.Model.Licence.Licence.LicenceType.Trial;
            trialContainer.Visibility = m_isTrial ? Visibility.Visible : Visibility.Collapsed;
        }


        #endregion

    }



    /// <summary>
    /// Pairs a WriteableBitmap with a plain byte buffer: callers fill Data and then call commit to
    /// copy it into the bitmap.
    /// </summary>
    public class MyWriteableBitmap
    {
        System.Windows.Int32Rect m_rect;
        int m_stride;
        byte[] m_data;
        System.Windows.Media.Imaging.WriteableBitmap m_bitmap;
 
        public MyWriteableBitmap(int width, int height, PixelFormat format)
        {
            // Uses 96 DPI in both directions and no palette.
            m_bitmap = new System.Windows.Media.Imaging.WriteableBitmap(width, height, 96, 96, format, null);

            // The buffer uses the bitmap's own row stride, so Data has the same row layout that
            // commit passes to WritePixels; with a 512-byte stride and 32 rows it holds 16384
            // bytes.
            m_stride = m_bitmap.BackBufferStride;
            int nbData = m_stride * m_bitmap.PixelHeight;
            //alloc a buffer to store converted data

            m_data = new byte[nbData];
            // Covers the whole bitmap, so commit always rewrites every pixel.
            m_rect = new System.Windows.Int32Rect(0, 0, width, height);
        }

        public int Width { get { return m_rect.Width; } }
        public int Height { get { return m_rect.Height; } }

        public System.Windows.Media.Imaging.WriteableBitmap Bitmap { get { return m_bitmap; } }
        public byte[] Data { get { return m_data; } }
        public int Stride { get { return m_stride; } }

        public void commit()
        {
            // Copies the entire buffer into the bitmap at offset 0 using the stored stride.
            m_bitmap.WritePixels(m_rect, m_data, m_stride, 0, 0);
        }
    }



}
