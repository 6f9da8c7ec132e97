/*
 * Renders a page report to PDF in two stages. The report is first rendered to the RDF format into
 * in-memory streams. That output is then loaded into a section document and exported by the PDF
 * export extension. The finished bytes are copied into a new primary stream of the caller's
 * provider.
 */
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Export;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Rendering.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    class PdfThroughRdfRenderingExtension : IRenderingExtension
    {
        public void Render(IReport report, StreamProvider streams)
        {
            // Delegates with a null settings collection.
            Render(report, streams, null);
        }

        public void Render(IReport report, StreamProvider streams, NameValueCollection settings)
        {
            var rdfExtension = new DdrExtensionProvider().FetchExtension("RDF");
            var arPdfExtension = new ArExtensionProvider(new ExtensionConfiguration()).FetchExtension("PDF");

            var msp = new MemoryStreamProvider();
            // Pagination is set to True for the intermediate RDF render, whatever the caller
            // passed.
            rdfExtension.Instance.Render(report, msp, new NameValueCollection
            {
                {"Pagination", "True"}
            });

            using (var pdfMemoryStream = new MemoryStream())
            {
                using (var sectionDocument = new SectionDocument())
                {
                    sectionDocument.Load(msp.GetPrimaryStream().OpenStream());
                    arPdfExtension.Instance.Export(sectionDocument, pdfMemoryStream);
                }

                // The PDF is fully buffered in memory first, then written in one call to a new
                // primary stream with MIME type application/pdf and extension pdf.
                streams.CreatePrimaryStream("application/pdf", "pdf")
                       .OpenStream()
                       .Write(pdfMemoryStream.ToArray(), 0, (int)pdfMemoryStream.Length);
            }
        }
    }
}
