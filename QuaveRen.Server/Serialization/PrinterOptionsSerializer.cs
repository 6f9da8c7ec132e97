/*
 * Converts PrintingOptions to and from XML bytes. Serialize wraps the element built by
 * CreatePrinterOptionsElement in a new document, and Deserialize loads the bytes and passes the
 * root to DeserializePrinterOptions. The two internal methods work on elements rather than bytes,
 * so a larger XML document can hold the options inside its own element. Both public methods throw
 * ArgumentNullException on null input.
 */
namespace QuaveRen.Server.Serialization
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;

    using QuaveRen.Server.Scheduling;

    /// <summary>
    /// Writes printer options as a PrinterOptions element with only the set values, and reads them
    /// back with bad values treated as unset.
    /// </summary>
    public sealed class PrinterOptionsSerializer : ScheduleSerializerBase
    {
        /// <summary>
        /// Element names are the on-disk format. Renaming one makes previously stored data read
        /// back with that option unset.
        /// </summary>
        private const string ElementName = "PrinterOptions";
        private const string PrinterIdElement = "PrinterId";
        private const string ColorElement = "Color";
        private const string TwoSidedElement = "TwoSided";
        private const string LandscapeElement = "Landscape";
        private const string CopiesElement = "Copies";
        private const string PaperNameElement = "PaperName";
        private const string PaperSourceNameElement = "PaperSourceName";

        /// <summary>
        /// Any non-null options object produces a PrinterOptions root. When no option is set, that
        /// element is simply empty.
        /// </summary>
        public static byte[] Serialize(PrintingOptions printerOptions)
        {
            if (printerOptions == null)
            {
                throw new ArgumentNullException("printerOptions");
            }

            using (var stream = new MemoryStream())
            using (var writer = XmlWriter.Create(stream))
            {
                var xDoc = new XDocument();
                xDoc.Add(CreatePrinterOptionsElement(printerOptions));

                xDoc.Save(writer);
                // Flushing before ToArray moves buffered XML into the stream. Without it, the
                // returned bytes could be cut short.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns null when the root is neither PrinterOptions nor a direct parent of it.
        /// Malformed bytes make XDocument.Load throw an XmlException, which is not caught here.
        /// </summary>
        public static PrintingOptions Deserialize(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (var stream = new MemoryStream(data))
            using (var reader = XmlReader.Create(stream))
            {
                var xDoc = XDocument.Load(reader);
                return DeserializePrinterOptions(xDoc.Root);
            }
        }

        internal static XElement CreatePrinterOptionsElement(PrintingOptions printerOptions)
        {
            // Values are added in a fixed order. The reader looks each child up by name, so the
            // order is not relied on when reading.
            var containerElement = new XElement(ElementName);
            containerElement.AddIfPermitted(printerOptions.PrinterId, PrinterIdElement);
            // Nullable values are written only when set, so unset options stay null after a round
            // trip.
            containerElement.AddIfPermitted(printerOptions.Color, ColorElement, x => x.HasValue);
            containerElement.AddIfPermitted(printerOptions.TwoSided, TwoSidedElement, x => x.HasValue);
            containerElement.AddIfPermitted(printerOptions.Landscape, LandscapeElement, x => x.HasValue);
            // Copies is written as a number and read back through int parsing before the cast to
            // short.
            containerElement.AddIfPermitted(printerOptions.Copies, CopiesElement, x => x.HasValue);
            containerElement.AddIfPermitted(printerOptions.PaperName, PaperNameElement);
            containerElement.AddIfPermitted(printerOptions.PaperSourceName, PaperSourceNameElement);
            return containerElement;
        }

        internal static PrintingOptions DeserializePrinterOptions(XElement container)
        {
            // Element searches only direct children, so a PrinterOptions element nested two or
            // more levels down is not found.
            var printerOptionsElement = container.Element(ElementName);
            // Like DeserializeDistribution, accepts either a parent holding PrinterOptions or the
            // PrinterOptions element itself; otherwise returns null.
            if (printerOptionsElement == null && container.Name == ElementName)
            {
                printerOptionsElement = container;
            }
            if (printerOptionsElement == null)
            {
                return null;
            }
            // TwoSided is parsed as a TwoSidedPrinting enum, while Color and Landscape are read as
            // nullable booleans. Each property is read independently, so a missing element leaves
            // only that property unset.
            return new PrintingOptions
            {
                PrinterId = printerOptionsElement.DeserializeIfExists(PrinterIdElement),
                Color = printerOptionsElement.DeserializeIfExists(ColorElement, ParseNullableBoolSafe),
                TwoSided = printerOptionsElement.DeserializeIfExists(TwoSidedElement, ParseNullableEnum<TwoSidedPrinting>),
                Landscape = printerOptionsElement.DeserializeIfExists(LandscapeElement, ParseNullableBoolSafe),
                Copies = (short?)printerOptionsElement.DeserializeIfExists(CopiesElement, ParseNullableIntSafe),
                PaperName = printerOptionsElement.DeserializeIfExists(PaperNameElement),
                PaperSourceName = printerOptionsElement.DeserializeIfExists(PaperSourceNameElement)
            };
        }
    }
}
