/*
 * Holds printer settings for JSON.NET. Every non-string setting is nullable, so an omitted value
 * stays null and stays distinct from false or zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuaveRen.Server.Scheduling
{
    [Serializable]
    public sealed class PrintingOptions
    {
        public string PrinterId { get; set; }
        public bool? Color { get; set; }
        /// <summary>
        /// StringEnumConverter writes TwoSided as its enum name rather than a number, and on
        /// reading it accepts either form.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification="JSON.NET needs a setter")]
#pragma warning disable 612
        [JsonConverter(typeof(StringEnumConverter))]
#pragma warning restore 612
        public TwoSidedPrinting? TwoSided { get; set; }
        public bool? Landscape { get; set; }
        public short? Copies { get; set; }
        public string PaperName { get; set; }
        public string PaperSourceName { get; set; }
    }
}
