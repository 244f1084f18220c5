/*
 * Runs VideoTranscoder.createSlideshow on PNG streams made by ffmpeg and checks the result with
 * ffprobe, so both programs must be on the PATH. Each test instance works in its own uniquely
 * named temp directory, which is deleted with its contents afterwards. The cases are a full
 * conversion checked for frame count and size, cancellation through the progress object, and input
 * that is not PNG.
 */
using System;
using System.Diagnostics;
using System.IO;
using DMXRecorder.Model;
using LE2.Model.Media;
using Xunit;

namespace DMXRecorder.Tests
{
    public sealed class VideoTranscoderTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "dmxrecorder-tests-" + Guid.NewGuid().ToString("N"));

        public VideoTranscoderTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Output is read to the end before WaitForExit so a full pipe cannot block the child; a
        /// nonzero exit code fails the test.
        /// </summary>
        private static string run(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>
        /// A take as Recorder stores it: PNG images one after another.
        /// </summary>
        private string pngStream(int nbFrames)
        {
            string path = Path.Combine(m_dir, "capture.data");
            // ffmpeg's built-in test pattern at 512 by 3 pixels, written as PNG images back to
            // back in one file.
            run("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=512x3:rate=10 -frames:v " + nbFrames + " -f image2pipe -vcodec png \"" + path + "\"");
            return path;
        }

        [Fact]
        public void CreatesAVideoOfEveryFrameAtTheGivenSize()
        {
            string video = Path.Combine(m_dir, "take.mp4");
            var progress = new WorkProgress();

            // The frame rate 43.5 need not be whole, and progress goes to a child whose parent
            // must reach 1.0.
            new VideoTranscoder().createSlideshow(pngStream(5), 43.5, video, "ultrafast", 512, 3, new WorkProgress { Parent = progress });

            Assert.Equal(1.0, progress.Progress);
            // ffprobe decodes the video and prints width, height and frame count, so all 5 input
            // frames must be present at 512 by 3.
            Assert.Equal("512,3,5", run("ffprobe", "-v error -count_frames -select_streams v:0 -show_entries stream=width,height,nb_read_frames -of csv=p=0 \"" + video + "\""));
        }

        [Fact]
        public void CancellingLeavesNoVideo()
        {
            // 200 frames give the cancellation time to act before the video is finished.
            string source = pngStream(200);
            string video = Path.Combine(m_dir, "take.mp4");
            var progress = new WorkProgress();
            // Cancels at the first progress change; the IsCancelled check keeps cancel from being
            // called again on later changes.
            progress.Change += p => { if (!p.IsCancelled) p.cancel(); };

            new VideoTranscoder().createSlideshow(source, 44, video, "ultrafast", 512, 3, progress);

            Assert.True(progress.Progress < 1.0);
            // A cancelled run must leave no output file behind.
            Assert.False(File.Exists(video));
        }

        [Fact]
        public void DataThatIsNotPngThrowsWithFfmpegsReason()
        {
            string source = Path.Combine(m_dir, "capture.data");
            File.WriteAllText(source, "not a picture");

            var e = Assert.Throws<Exception>(() => new VideoTranscoder().createSlideshow(source, 44, Path.Combine(m_dir, "take.mp4"), "ultrafast", 512, 3, new WorkProgress()));

            Assert.StartsWith("ffmpeg failed to create the video: ", e.Message);
            // The message carries ffmpeg's own error text after the fixed prefix.
            Assert.Contains("Invalid", e.Message);
        }
    }
}
