// Stand-in for Accord.Video.FFMPEG.VideoFileWriter (the Accord.Video.FFMPEG package is not served).
// It hands the frames, as raw BGR24 pixels, to the ffmpeg program (Debian's package) on its standard
// input; ffmpeg writes the video file (H.264, yuv420p) named in Open.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Accord.Video.FFMPEG
{
    public class VideoFileWriter : IDisposable
    {
        private Process ffmpeg;
        private int width;
        private int height;

        public void Open(string fileName, int width, int height, int frameRate)
        {
            Close();
            this.width = width;
            this.height = height;
            var info = new ProcessStartInfo("ffmpeg",
                string.Format("-y -loglevel error -f rawvideo -pix_fmt bgr24 -s {0}x{1} -r {2} -i - -c:v libx264 -pix_fmt yuv420p \"{3}\"",
                    width, height, frameRate, fileName))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };
            ffmpeg = Process.Start(info);
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            if (ffmpeg == null)
                throw new InvalidOperationException("The video file is not opened.");
            if (frame.Width != width || frame.Height != height)
                throw new ArgumentException("The frame size must be " + width + "x" + height + ".");
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[width * 3];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    ffmpeg.StandardInput.BaseStream.Write(row, 0, row.Length);
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        public void Close()
        {
            if (ffmpeg == null)
                return;
            ffmpeg.StandardInput.Close();
            ffmpeg.WaitForExit();
            ffmpeg.Dispose();
            ffmpeg = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
