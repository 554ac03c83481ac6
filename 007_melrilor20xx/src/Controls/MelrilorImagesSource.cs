/*
 * Loads the status images a video control shows (default, connecting, reconnecting, no video, no
 * RTSP video) once, into shared static bitmaps, from paths read from the configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace melrilor20xx.Controls
{
    class MelrilorImagesSource
    {
        public static BitmapImage DefaultImage = new BitmapImage(GetPathName("DefaultImage"));
        public static BitmapImage ConnectingImage = new BitmapImage(GetPathName("ConnectingImage"));
        public static BitmapImage ReconnectImage = new BitmapImage(GetPathName("ReconnectingImage"));
        public static BitmapImage NoVideoImage = new BitmapImage(GetPathName("NoVideoImage"));
        public static BitmapImage NoRtspVideoImage = new BitmapImage(GetPathName("NoRtspVideoImage"));

        /// <summary>
        /// Reads the configured path and replaces "{root}" with the running executable's folder
        /// plus a slash, so "{root}img/a.png" becomes the app folder followed by "/img/a.png"; the
        /// result must be an absolute URI or the Uri constructor throws.
        /// </summary>
        private static Uri GetPathName(string configKey)
        {
            var uri = ConfigLib.ConfigCorewrap._CfgGet(configKey);
            var baseDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + @"/";

            return new Uri(uri.Replace(@"{root}", baseDirectory));
        }
    }
}
