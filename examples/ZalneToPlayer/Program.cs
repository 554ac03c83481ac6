// Example: plays a URI with ZalneTo (ApiUnbuffered.StartLoader -> OnRenderFrame) and reports the
// frames it rendered (count, size, timestamps); saves the first one as a PNG.
// Usage: mono-sgen ZalneToPlayer.exe URI [SECONDS=10] [FROM=-1 (live) | Unix seconds] [OUT.png]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using ZalneTo;

namespace ZalneToPlayer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ZalneToPlayer.exe URI [SECONDS=10] [FROM=-1] [OUT.png]");
                return 2;
            }
            // Both numbers are parsed with the invariant culture, so a dot is the decimal
            // separator on any system locale, as in "2.5".
            var seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 10;
            var from = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : -1;
            var png = args.Length > 3 ? args[3] : "frame.png";
            // These are written by the OnRenderFrame handler and read only after the api is
            // disposed, so the summary reports the first and the last frame seen.
            int count = 0, width = 0, height = 0;
            double first = 0, last = 0;
            using (var api = new ApiUnbuffered())
            {
                api.OnLoaderFailed += (s, message) => Console.WriteLine("loader failed: {0}", message);
                api.OnRenderFrame += (s, ts, bgr, w, h) =>
                {
                    // The post-increment makes this true only for the first frame; its timestamp
                    // is kept and, when its width is positive, its pixels are saved while the
                    // buffer is still valid.
                    if (count++ == 0)
                    {
                        first = ts;
                        if (w > 0)
                            Save(bgr, w, h, png);
                    }
                    last = ts;
                    width = w;
                    height = h;
                };
                api.StartLoader(args[0], from);
                // A wall-clock wait: frames keep arriving through the handler while this loop only
                // sleeps in 100 ms steps until the given number of seconds has passed.
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until)
                    Thread.Sleep(100);
                // The stream state and timestamps are read here, inside the using block, before
                // the api is disposed.
                Console.WriteLine("state {0}, retries {1}, first requested {2:0.000}, last rendered {3:0.000}",
                    api.GetStreamState(), api.GetRetryCount(), api.GetFirstTimestamp(), api.GetLastTimestamp());
            }
            Console.WriteLine("frames rendered: {0}, size {1}x{2}, timestamps {3:0.000} .. {4:0.000} ({5:u} .. {6:u})",
                count, width, height, first, last, Timestamps.UnixTimeToDateTime(first), Timestamps.UnixTimeToDateTime(last));
            if (count > 0 && width > 0)
                Console.WriteLine("first frame saved as {0}", png);
            // The exit code is 0 when at least one frame was rendered, 1 when none was, and 2 for
            // a usage error.
            return count > 0 ? 0 : 1;
        }

        /// <summary>The callback's buffer is packed BGR24 (stride width*3), valid only during the call.</summary>
        private static void Save(IntPtr bgr, int width, int height, string path)
        {
            // In memory, GDI+ 24bpp pixels are in blue, green, red byte order, so the packed BGR24
            // input is copied without swapping channels.
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // The copy goes row by row because the bitmap's Stride is rounded up to a multiple
                // of 4 bytes, while the source rows are packed: for a width of 641, a source row
                // is 1923 bytes and a bitmap row 1924.
                var row = new byte[width * 3];
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(bgr + y * row.Length, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                bitmap.UnlockBits(data);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
