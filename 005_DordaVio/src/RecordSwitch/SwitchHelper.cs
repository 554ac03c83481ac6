/*
 * Toggles manual recording for one register entry. The current RecordMode decides between stopping
 * and starting. Entries that are not IP devices, and fqdns the register does not know, are logged
 * and left alone.
 */
using System.Threading.Tasks;
using DordaVio.StreamsWrapper;
using LoggerLib;

namespace DordaVio.RecordSwitch
{
    public static class SwitchHelper
    {
        /// <summary>
        /// Stops manual recording of a place that records manually, starts it otherwise.
        /// </summary>
        public static async Task InvertRecordingStateAsync(string placeId)
        {
            var cameraInfo = StreamsWrapper.StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
            if (cameraInfo?.CameraType != CameraDescription.DeviceType.Ip)
            {
                LoggerCorewrap._LogDebug("Recording switch is not available for camera {0}", placeId);
                return;
            }

            // Any mode other than Manual leads to a start.
            if (cameraInfo.IsRecorded == CameraDescription.RecordMode.Manual)
            {
                await SwitchHelperIpPak.StopRecordingAsync(cameraInfo);
            }
            else
            {
                await SwitchHelperIpPak.StartRecordingAsync(cameraInfo);
            }
        }
    }
}
