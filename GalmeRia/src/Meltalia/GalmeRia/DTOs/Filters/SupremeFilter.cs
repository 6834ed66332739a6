/*
 * Same shape as AeFilter: a task string and a float sharpness under matching JSON keys.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs.Filters
{
    class SupremeFilter
    {
        [JsonPropertyName("task")]
        public string Task { get; set; }

        [JsonPropertyName("sharpness")]
        public float Sharpness { get; set; }
    }
}
