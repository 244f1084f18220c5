/*
 * Records incoming Art-Net DMX as a series of 8-bit grayscale frames, 512 pixels wide with one row
 * per universe. The frames are PNG-encoded back to back into one temporary capture file. start
 * opens the file and starts a periodic timer. Each tick copies the universes from the ArtnetServer
 * under its buffer lock, can stop recording when the frame sequence loops, and appends a frame.
 * stop closes the file, and createVideo converts it to video at a frame rate derived from the
 * frames written and the measured time. A lock shares the capture stream between the tick, start
 * and stop.
 */
using System;
using System.Linq;
using JalromexLED.Model;
using System.Diagnostics;
using Multimedia;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Media;
using LE2.Model.Media;
using LE2.Model.Artnet;

namespace DMXRecorder.Model
{
    public class Recorder
    {
        private bool m_stopOnLoop;
        /// <summary>
        /// Reference frame for loop detection. It is cleared on start and when StopOnLoop is
        /// enabled, and filled by the next checked frame.
        /// </summary>
        private byte[] m_firstLoopData;
        /// <summary>
        /// Becomes true once any frame differs from the reference, so a loop is only reported after
        /// the data has actually changed.
        /// </summary>
        private bool m_differentDataDetectedInLoop;
        private const string DATA_FILE = "capture.data";

        public delegate void RecordingStoppedHandler(Recorder r);
        public event RecordingStoppedHandler RecordingStopped;

        private SubsystemStatus m_status = new SubsystemStatus();
        private string m_destDir = Path.Combine(Path.GetTempPath(), "LJ-MAGIC-REC");
        private Stopwatch m_stopWatch = new Stopwatch();
        private long m_frameCounter = 0;
        /// <summary>
        /// Stopwatch time of the last written frame. It serves as the recording duration in
        /// createVideo and as ElapsedMs after stopping.
        /// </summary>
        private long m_lastFrameElapsedMs = 0;
        private int m_desiredFPS = 44;
        private object m_capturedImagesStreamLock = new object();
        private int m_nbUniverses;
        private MyWriteableBitmap m_bitmap;
        private FileStream m_capturedImagesStream;
        private ArtnetServer m_server;

        public Recorder(ArtnetServer server)
        {
            m_server = server;
        }

        public bool IsRecording {
            get;
            private set;
        }

        /// <summary>
        /// Resets the counters and drops the bitmap so the next tick rebuilds it with the new
        /// universe count. FileMode.Create truncates any earlier capture. Errors are stored in
        /// Status rather than thrown, and leave IsRecording false.
        /// </summary>
        public void start(int desiredFps, int nbUniverses)
        {
            m_desiredFPS = desiredFps;
            m_nbUniverses = nbUniverses;
            m_frameCounter = 0;
            m_bitmap = null;
            try
            {
                if (!Directory.Exists(m_destDir))
                    Directory.CreateDirectory(m_destDir);

                lock (m_capturedImagesStreamLock)
                {
                    if (m_capturedImagesStream != null)
                        m_capturedImagesStream.Close();
                    m_capturedImagesStream = new FileStream(Path.Combine(m_destDir, DATA_FILE), FileMode.Create, FileAccess.Write);
                    m_firstLoopData = null;
                }

                // The period is whole milliseconds: 44 fps gives floor(22.7) = 22 ms, or about 45
                // ticks per second. This is why createVideo measures the real rate instead of
                // using desiredFps.
                int timingResolutionMs = (int)Math.Floor(1000.0 / desiredFps);

                if (m_timer == null)
                {
                    // Created on the first start only and reused afterwards, so the Tick handler
                    // is attached just once.
                    m_timer = new Timer();
                    m_timer.Resolution = 0;
                    m_timer.Mode = TimerMode.Periodic;
                    m_timer.Tick += M_timer_Tick;
                }

                m_lastFrameElapsedMs = 0;
                // Reset without starting. The first written frame starts it, so time spent waiting
                // for the first DMX packet is not counted.
                m_stopWatch.Reset();

                m_timer.Period = timingResolutionMs;
                m_timer.Start();
                IsRecording = true;
                m_status.clear();
            }
            catch (Exception e)
            {
                IsRecording = false;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONNECTION_ERROR, "Error starting capture", e);
            }
        }

        /// <summary>
        /// Returns false until any DMX has arrived, which makes the tick skip the frame. Universe
        /// FirstInputUniverse + n is copied into row n at offset 512 * n. For example, with first
        /// universe 3 and height 4, universes 3–6 go to rows 0–3. The range is capped at
        /// MAX_UNIVERSES - 1, and rows past the cap are left unchanged.
        /// </summary>
        public bool getDMXValues(MyWriteableBitmap bitmap)
        {
            lock(m_server.InputUniverseBuffersLock) {                
                if(!m_server.HasReceivedDMX) {
                    return false;
                }
                int n = 0;
                int lastUniverse = Math.Min(ArtnetServer.MAX_UNIVERSES, m_server.FirstInputUniverse + bitmap.Height) - 1;
                for(int i = m_server.FirstInputUniverse; i <= lastUniverse; i++) {
                    Buffer.BlockCopy(m_server.getUniverseStats(i).data, 0, bitmap.Data, 512 * n, 512);
                    n++;
                }
                return true;
            }
        }

        private Timer m_timer;

        private void M_timer_Tick(object sender, EventArgs e)
        {
            if (!IsRecording)
                return;

            try
            {
                // Created lazily, so its height follows the m_nbUniverses given to the latest
                // start.
                if (m_bitmap == null)
                    m_bitmap = new MyWriteableBitmap(512, m_nbUniverses, PixelFormats.Gray8);

                if (!getDMXValues(m_bitmap))
                    return;

                m_bitmap.commit();

                // Checked before writing, so the frame that closes the loop is not saved. stop()
                // is called from within the tick here.
                if (StopOnLoop && detectLoop())
                {
                    stop();
                    return;
                }

                lock (m_capturedImagesStreamLock)
                {
                    if (m_capturedImagesStream != null)
                    {
                        // Starting on the first written frame makes that frame time 0. Elapsed
                        // time is read before encoding.
                        if (!m_stopWatch.IsRunning)
                            m_stopWatch.Restart();
                        m_lastFrameElapsedMs = m_stopWatch.ElapsedMilliseconds;

                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(m_bitmap.Bitmap));
                        // Each PNG is appended directly after the previous one, so the capture
                        // file is a concatenation of PNG images.
                        encoder.Save(m_capturedImagesStream);

                        m_frameCounter ++;
                    }
                }
            }
            catch (Exception x)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONNECTION_ERROR, "Error capturing frame", x);
            }
        }

        /// <summary>
        /// The first call copies the current frame as the reference. A loop is reported when a
        /// later frame equals the reference again, some earlier frame differed, and more than
        /// m_desiredFPS frames (about a second) have been written. A scene that never changes is
        /// therefore never treated as a loop.
        /// </summary>
        private bool detectLoop()
        {
            byte[] firstLoopData = m_firstLoopData;
            if (firstLoopData == null)
            {
                firstLoopData = m_firstLoopData = m_bitmap.Data.Clone() as byte[];
                m_differentDataDetectedInLoop = false;
            }
            else
            {
                bool identical = true;
                byte[] curData = m_bitmap.Data;
                for (int i = 0; i < firstLoopData.Length; i++)
                {
                    if (curData[i] != firstLoopData[i])
                    {
                        m_differentDataDetectedInLoop = true;
                        identical = false;
                        break;
                    }
                }

                if (identical && m_frameCounter > m_desiredFPS && m_differentDataDetectedInLoop)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns early when not recording, so repeated calls are harmless. RecordingStopped runs
        /// on the caller's thread, which may be the timer tick.
        /// </summary>
        public void stop()
        {
            if (!IsRecording)
                return;

            IsRecording = false;
            m_timer.Stop();

            lock (m_capturedImagesStreamLock)
            {
                if (m_capturedImagesStream != null)
                    m_capturedImagesStream.Close();
                m_capturedImagesStream = null;
            }
            if (RecordingStopped != null)
                RecordingStopped(this);
        }

        /// <summary>
        /// Needs at least two frames and a non-zero duration. The rate is frames / ms * 1000, so
        /// 450 frames over 10,000 ms gives 45 fps. A single-universe capture is given height 2.
        /// Failures are logged as warnings, progress.end always runs, and temporary files are kept
        /// if the work was cancelled.
        /// </summary>
        public void createVideo(string destFile, string preset, WorkProgress progress)
        {
            try
            {
                if (m_frameCounter < 2 || m_lastFrameElapsedMs == 0)
                {
                    throw new Exception("Not enough frames recorded. Please record again, but a little bit longer.");
                }

                progress.SubTitle = "Compressing like there's no tomorrow...";

                VideoTranscoder transcoder = new VideoTranscoder();
                var durationMs = m_lastFrameElapsedMs;
                var compressionFps = (double)m_frameCounter / durationMs * 1000;
                WorkProgress vp = new WorkProgress() { Parent = progress, ParentScale = 1.0 };
                var width = m_bitmap.Width;
                var height = Math.Max(2, m_bitmap.Height);
                transcoder.createSlideshow(Path.Combine(m_destDir, DATA_FILE), compressionFps, destFile, preset, width, height, vp);
                if(!progress.IsCancelled)
                    deleteTempFiles();
            }
            catch (Exception e)
            {
                progress.logWarning(e.Message);
            }
            finally {
                progress.end();
            }
        }

        public void deleteTempFiles()
        {
            if(Directory.Exists(m_destDir))
                Directory.Delete(m_destDir, true);
        }

        public bool StopOnLoop {
            get { return m_stopOnLoop; }
            // Enabling clears the reference, so loop detection restarts from the next frame.
            // Setting the current value changes nothing.
            set {
                if (value == m_stopOnLoop)
                    return;

                if (value)
                    m_firstLoopData = null;

                m_stopOnLoop = value;
            }
        }

        /// <summary>
        /// Shows live time while recording. After stopping it shows the time of the last written
        /// frame.
        /// </summary>
        public long ElapsedMs {
            get {
                if (!IsRecording)
                    return m_lastFrameElapsedMs;
                else
                    return m_stopWatch.ElapsedMilliseconds;
            }
        }

        public MyWriteableBitmap Bitmap {
            get {
                return m_bitmap;
            }
        }

        public SubsystemStatus Status {
            get {
                return m_status;
            }
        }
    }
}
