/*
 * Starts and stops manual recording on a camera through its Api2 client, then records the change
 * in the camera's meta info. A start reads the device clock first, asks the camera to record for
 * the fixed interval, and then patches meta info with the begin and end of that window. A stop
 * turns recording off and clears the same meta field. Both then force an immediate meta poll on
 * the shared streams wrapper. Failures are shown in a message box, or rethrown when the caller
 * passes showMessage as false.
 */
using LoggerLib;
using DordaVio.StreamsWrapper;
using System;
using System.Threading.Tasks;
using DordaVio.Api2;
using Newtonsoft.Json.Linq;
using ZalneTo;
using System.Windows.Forms;

namespace DordaVio.RecordSwitch
{
    public static class SwitchHelperIpPak
    {
        /// <summary>
        /// Length of one manual recording window; the start request sends it in seconds, so 12
        /// hours becomes a Duration of 43200.
        /// </summary>
        private static readonly TimeSpan RECORD_INTERVAL = TimeSpan.FromHours(12);
        /// <summary>
        /// The same 12 hours as a public constant for callers, so it must be kept equal to
        /// RECORD_INTERVAL.
        /// </summary>
        public const int RECORD_INTERVAL_IN_HOURS = 12;

        /// <summary>
        /// Does nothing when the device reports no time. With showMessage set, errors end in a
        /// dialog and the returned task completes normally.
        /// </summary>
        public static async Task StartRecordingAsync(CameraDescription cameraInfo, bool showMessage = true)
        {
            try
            {
                // The client taken from cameraInfo is disposed when this block ends, whether the
                // calls succeed or throw.
                using (Api2Client apiClient = cameraInfo.Api2Client)
                {
                    var time_resp = await apiClient.GetSystemTimeAsync();
                    if (time_resp.Time != null)
                    {
                        // The window is based on the camera's own clock, not the local one. For
                        // example, a device time of 1700000000 gives begin 1700000000 and end
                        // 1700043200 in the meta patch.
                        DateTime start = Timestamps.UnixTimeToDateTime((double)time_resp.Time);
                        DateTime end = start + RECORD_INTERVAL;

                        var response = await apiClient.SetRecordingManualAsync(null, new Manual_body
                        {
                            Enabled = true,
                            Duration = (int)RECORD_INTERVAL.TotalSeconds
                        });

                        // A null response and any status other than Ok are both treated as a
                        // refusal.
                        if (response != null && response.Status == Status_respStatus.Ok)
                        {
                            var manual = new JObject
                            {
                                ["begin"] = (int)Timestamps.DateTimeToUnixTime(start),
                                ["end"] = (int)Timestamps.DateTimeToUnixTime(end)
                            };

                            var metaInfo = new JObject
                            {
                                ["manualRecording"] = manual
                            };

                            // The result of this patch replaces response but is not checked, so
                            // the success log below follows any patch outcome that does not throw.
                            response = await apiClient.PatchMetaInfoAsync(metaInfo);
                            // NOTE: Форсируем повторный запрос состояния устройства, чтобы не ждать,
                            // пока произойдёт запрос по таймеру. Иначе состояние устройства будет устаревшим.
                            StreamsWrapper.StreamsWrapper.Instance().ForceMetaPoll();
                            LoggerCorewrap._LogDebug("Manual recording for camera {0} was successfully started", cameraInfo.Fqdn);
                        }
                        else
                        {
                            LoggerCorewrap._LogDebug("Manual start recording for camera {0} was failed", cameraInfo.Fqdn);
                            // A refusal becomes a ClientException, which the catch below shows or
                            // rethrows to the caller.
                            throw new ClientException($"Ошибка старта записи: {response?.Errmsg ?? "Неизвестно"}");
                        }
                    }
                }
            }
            catch (ClientException exc)
            {
                if (showMessage)
                    MessageBox.Show(exc.Message, "Ошибка старта записи", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    throw;
            }
            catch (Exception exc)
            {
                // Other failures, such as transport errors, are logged with the inner exception's
                // message and stack trace when there is one, because that usually names the real
                // cause.
                LoggerCorewrap._LogDebug(
                    "Unable to start recording for VC camera: {0} {1}",
                    exc.InnerException?.Message ?? exc.Message,
                    exc.InnerException?.StackTrace ?? exc.StackTrace);
                if (showMessage)
                    MessageBox.Show($"Ошибка старта записи: {exc.InnerException?.Message ?? exc.Message}", "Ошибка старта записи", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    throw;
            }
        }

        /// <summary>
        /// Mirrors StartRecordingAsync without reading the device time. It sends Enabled false with
        /// a zero duration.
        /// </summary>
        public static async Task StopRecordingAsync(CameraDescription cameraInfo, bool showMessage = true)
        {
            try
            {
                using (var apiClient = cameraInfo.Api2Client)
                {
                    var response = await apiClient.SetRecordingManualAsync(null, new Manual_body
                    {
                        Enabled = false,
                        Duration = 0
                    });

                    if (response != null && response.Status == Status_respStatus.Ok)
                    {
                        var manual = new JObject
                        {
                            ["manual_recording"] = null
                        };

                        // Sets manualRecording to null, which clears the window written by the
                        // start path. It also writes advertisement as an object whose
                        // manual_recording entry is null.
                        var metaInfo = new JObject
                        {
                            ["manualRecording"] = null,
                            ["advertisement"] = manual
                        };

                        response = await apiClient.PatchMetaInfoAsync(metaInfo);
                        // NOTE: Форсируем повторный запрос состояния устройства, чтобы не ждать,
                        // пока произойдёт запрос по таймеру. Иначе состояние устройства будет устаревшим.
                        StreamsWrapper.StreamsWrapper.Instance().ForceMetaPoll();
                        LoggerCorewrap._LogDebug("Manual recording for camera {0} was successfully stoped", cameraInfo.Fqdn);
                    }
                    else
                    {
                        LoggerCorewrap._LogDebug("Manual stop recording for camera {0} was failed", cameraInfo.Fqdn);
                        // Errmsg is used when the device supplied one. Otherwise the message falls
                        // back to the fixed text "Неизвестно".
                        throw new ClientException($"Ошибка остановки записи: {response?.Errmsg ?? "Неизвестно"}");
                    }
                }
            }
            catch (ClientException exc)
            {
                // Messages from ClientException are already user-facing, so they are shown as they
                // are and skip the debug log used for other exceptions.
                if (showMessage)
                    MessageBox.Show(exc.Message, "Ошибка остановки записи", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    throw;
            }
            catch (Exception exc)
            {
                LoggerCorewrap._LogDebug(
                    "Unable to stop recording for VC camera: {0} {1}",
                    exc.InnerException?.Message ?? exc.Message,
                    exc.InnerException?.StackTrace ?? exc.StackTrace);
                if (showMessage)
                    MessageBox.Show($"Ошибка остановки записи: {exc.InnerException?.Message ?? exc.Message}", "Ошибка остановки записи", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    throw;
            }
        }

        /// <summary>
        /// Private marker type that separates refusals reported by the device from unexpected
        /// exceptions, so the two catch blocks can handle them differently.
        /// </summary>
        private class ClientException : Exception
        {
            public ClientException(string message) : base (message)
            {
            }
        }
    }
}
