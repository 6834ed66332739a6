/*
 * Two-property DTO for one device as the service lists it; the same shape arrives inside device
 * events.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs
{
    class MelretraDeviceInfo
    {
        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("serialNumber")]
        public string SerialNumber { get; set; }
    }
}
