using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using DMXRecorder.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// Encodes videos with ffmpeg, which must be on the PATH.
    /// </summary>
    public class VideoTranscoder
    {
        private const int CHUNK_SIZE = 64 * 1024;
        private const int NB_ERROR_LINES_KEPT = 5;

        /// <summary>
        /// Encodes the PNG images stored one after another in sourceFile, shown at fps, into
        /// destFile with H.264 in the container its extension names. Frames are scaled to width x
        /// height with nearest-neighbour so each DMX channel stays one sharp pixel, and yuv444p
        /// takes odd heights. Progress is the share of sourceFile fed to ffmpeg; on cancel ffmpeg
        /// is ended and its unfinished video removed.
        /// </summary>
        public void createSlideshow(string sourceFile, double fps, string destFile, string preset, int width, int height, WorkProgress progress)
        {
            var startInfo = new ProcessStartInfo("ffmpeg", String.Format(CultureInfo.InvariantCulture,
                "-y -loglevel error -f image2pipe -framerate {0} -vcodec png -i - -vf scale={1}:{2}:flags=neighbor -c:v libx264 -preset {3} -pix_fmt yuv444p \"{4}\"",
                fps, width, height, preset, destFile));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardError = true;

            var errorLines = new Queue<string>();
            using (var source = File.OpenRead(sourceFile))
            using (var ffmpeg = new Process())
            {
                ffmpeg.StartInfo = startInfo;
                ffmpeg.ErrorDataReceived += (sender, e) =>
                {
                    if (String.IsNullOrWhiteSpace(e.Data))
                        return;
                    lock (errorLines)
                    {
                        errorLines.Enqueue(e.Data.Trim());
                        if (errorLines.Count > NB_ERROR_LINES_KEPT)
                            errorLines.Dequeue();
                    }
                };
                try
                {
                    ffmpeg.Start();
                }
                catch (Win32Exception e)
                {
                    throw new Exception("ffmpeg could not be started. Please install ffmpeg and make sure it is on the PATH.", e);
                }
                ffmpeg.BeginErrorReadLine();

                Stream input = ffmpeg.StandardInput.BaseStream;
                bool isCancelled = !feed(source, input, progress);
                if (isCancelled && !ffmpeg.HasExited)
                    ffmpeg.Kill();
                try
                {
                    input.Close();
                }
                catch (IOException)
                {
                    // ffmpeg closed its input early: its exit code tells why.
                }
                ffmpeg.WaitForExit();

                if (isCancelled)
                {
                    File.Delete(destFile);
                    return;
                }
                if (ffmpeg.ExitCode != 0)
                {
                    lock (errorLines)
                        throw new Exception("ffmpeg failed to create the video: " + String.Join(" ", errorLines));
                }
            }
        }

        /// <summary>
        /// Returns false when the progress is cancelled before all is fed. Feeding stops when
        /// ffmpeg closes its input early.
        /// </summary>
        private bool feed(FileStream source, Stream ffmpegInput, WorkProgress progress)
        {
            var buffer = new byte[CHUNK_SIZE];
            int nbRead;
            try
            {
                while ((nbRead = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (progress.IsCancelled)
                        return false;
                    ffmpegInput.Write(buffer, 0, nbRead);
                    progress.Progress = (double)source.Position / source.Length;
                }
            }
            catch (IOException)
            {
            }
            return !progress.IsCancelled;
        }
    }
}
