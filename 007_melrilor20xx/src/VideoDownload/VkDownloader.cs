/*
 * Downloads a stream's stored one-minute recordings for a time range from a camera's HTTP storage,
 * writing each minute to its own file. The range arrives packed in a "|" separated string; the
 * minute URLs come from the camera's Api2 client, and each minute is fetched with digest
 * credentials of the place's account and retried a few times.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DordaVio;
using DordaVio.Api2;
using DordaVio.StreamsWrapper;
using LoggerLib;

namespace melrilor20xx.VideoDownload
{
    class VkDownloader
    {
        private const int DownloadErrorTimeoutMs = 3000;

        /// <summary>
        /// downloadUrl is "placeId|streamId|start|end", e.g. "p1|s0|1000|1600", with integer start
        /// and end; targetFileName is a template whose "[from]" and "[to]" are replaced per minute.
        /// </summary>
        public static async Task DownloadPeriod(string downloadUrl, string targetFileName)
        {
            var downloadUrlParts = downloadUrl.Split('|');
            var placeId = downloadUrlParts[0];
            var streamId = downloadUrlParts[1];
            var startTime = int.Parse(downloadUrlParts[2]);
            var endTime = int.Parse(downloadUrlParts[3]);

            var minutes = await GetMinutesList(placeId, streamId, startTime, endTime);

            var account = StreamsWrapper.Instance().GetFqdnAccount(placeId);

            foreach (var minute in minutes)
            {
                int repeatCount = 0;
                // Up to three attempts per minute; after the third failure that minute is skipped
                // and the loop moves on.
                while (repeatCount++ < 3)
                {
                    try
                    {
                        var data = HttpHelper.GetBytesDigest(minute, account);
                        var uri = new Uri(minute);
                        // The minute file name (without extension) must be its start in seconds:
                        // "1020" gives a file for 1020 to 1079; an empty name skips the minute
                        // without writing.
                        var clearFileName = Path.GetFileNameWithoutExtension(uri.PathAndQuery);
                        if (string.IsNullOrEmpty(clearFileName))
                        {
                            break;
                        }

                        var secondsFrom = int.Parse(clearFileName);
                        var secondsTo = secondsFrom + 59;

                        // FileMode.Create truncates an existing file, so the minute's bytes
                        // replace any earlier content.
                        using (var outStream = File.Open(targetFileName.
                                                                 Replace("[from]", secondsFrom.ToString(CultureInfo.InvariantCulture)).
                                                                 Replace("[to]", secondsTo.ToString(CultureInfo.InvariantCulture)), FileMode.Create))
                        {
                            outStream.Seek(0, SeekOrigin.End);
                            outStream.Write(data, 0, data.Length);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerCorewrap._LogDebug(@"Error while downloading minute {0}: {1}", minute, e.Message);

                        // Происходит разрыв соединения, выждем какое-то время перед следующей попыткой загрузки
                        // Иногда соединение не просто падает, а долго ждет ответа
                        // Если мы бросим таймаут, то под нагрузкой который при этом используется можно наделать много бед
                        // Сейчас при кратковременном пропадании связи загрузка автоматически восстанавливается
                        System.Threading.Thread.Sleep(DownloadErrorTimeoutMs);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the camera's Api2 client for the minutes stored in the range, honoring the global
        /// shutdown token, drops entries without a path, and builds full URLs as BaseUrl +
        /// "/storage/minutes/" + streamId + "/" + path.
        /// </summary>
        private static async Task<System.Collections.Generic.IEnumerable<string>> GetMinutesList(string placeId, string streamId, int startTime, int endTime)
        {
            var pakClient = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId).Api2Client;

            LoggerCorewrap._LogDebug(@"Requesting minutes list to download for IP PAK {0}", pakClient.BaseUrl);

            var getStorageMinutesInRange = await pakClient.GetStorageMinutesInRange(streamId,
                startTime, endTime, StreamsWrapper.Instance().GlobalShutdownToken);
            var minutes = getStorageMinutesInRange.Where((minute) => !string.IsNullOrEmpty(minute.Path)).Select(
                    (minute) => pakClient.BaseUrl
                          + @"/storage/minutes/" + streamId + "/"
                          + minute.Path).ToList();
            return minutes;
        }
    }
}
