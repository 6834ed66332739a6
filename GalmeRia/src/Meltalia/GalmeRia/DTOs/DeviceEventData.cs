using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs
{
    /// <summary>
    /// One device event from the service: the action is "added" or "removed".
    /// </summary>
    class DeviceEventData
    {
        [JsonPropertyName("deviceInfo")]
        public MelretraDeviceInfo DeviceInfo { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }
    }
}
