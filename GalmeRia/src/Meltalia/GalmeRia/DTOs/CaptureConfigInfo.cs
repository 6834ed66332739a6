/*
 * Groups a device description and a sensor description under the JSON keys deviceInfo and
 * sensorInfo.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs
{
    class CaptureConfigInfo
    {
        [JsonPropertyName("deviceInfo")]
        public MelretraDeviceInfo DeviceInfo { get; set; }

        [JsonPropertyName("sensorInfo")]
        public SensorInfo SensorInfo { get; set; }

    }
}
