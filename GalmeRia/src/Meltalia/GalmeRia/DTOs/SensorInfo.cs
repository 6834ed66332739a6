/*
 * DTO for one device's sensor, fetched before each capture.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs
{
    class SensorInfo
    {
        [JsonPropertyName("modelName")]
        public string ModelName { get; set; }

        [JsonPropertyName("serialNumber")]
        public string SerialNumber { get; set; }
    }
}
