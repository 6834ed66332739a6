/*
 * Carries a task name and a float sharpness, serialized under the JSON keys task and sharpness.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs.Filters
{
    class AeFilter
    {
        [JsonPropertyName("task")]
        public string Task { get; set; }

        [JsonPropertyName("sharpness")]
        public float Sharpness { get; set; }
    }
}
