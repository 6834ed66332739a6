/*
 * Holds acquisition settings under camelCase JSON keys set by System.Text.Json attributes. Because
 * the deserializer runs the parameterless constructor first, keys absent from the input keep its
 * defaults.
 */
using System.Text.Json.Serialization;
using System;

namespace Meltalia.GalmeRia.DTOs
{
    class AcquisitionInfo
    {
        [JsonPropertyName("enable")]
        public Boolean Enable { get; set; }

        [JsonPropertyName("rotation")]
        public int? Rotation { get; set; }

        [JsonPropertyName("binning")]
        public string Binning { get; set; }

        [JsonPropertyName("applyLut")]
        public Boolean ApplyLut { get; set; }

        [JsonPropertyName("context")]
        public object context { get; set; }

        /// <summary>
        /// Defaults are disabled, rotation 0, "Unbinned" binning, LUT applied and no context.
        /// Rotation is nullable, so an explicit JSON null still replaces the 0.
        /// </summary>
        public AcquisitionInfo()
        {
            this.Enable = false;
            this.Rotation = 0;
            this.Binning = "Unbinned";
            this.ApplyLut = true;
            this.context = null;
        }

    }
}
