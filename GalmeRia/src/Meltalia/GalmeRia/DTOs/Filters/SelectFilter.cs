/*
 * Carries a single enhancement mode string, written to JSON as enhancementMode.
 */
using System.Text.Json.Serialization;

namespace Meltalia.GalmeRia.DTOs.Filters
{
    class SelectFilter
    {
        [JsonPropertyName("enhancementMode")]
        public string EnhancementMode { get; set; }
    }
}
