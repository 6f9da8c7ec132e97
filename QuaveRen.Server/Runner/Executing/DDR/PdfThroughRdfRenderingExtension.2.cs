/*
 * Produces PDF in two passes. The report is first rendered to RDF with pagination forced on, into
 * memory, through the DDR extension provider. That output is loaded as a SectionDocument and
 * exported by the AR PDF extension into a memory buffer. The buffered bytes are then written to a
 * new primary stream of type application/pdf.
 */
using System.Collections.Specialized;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Export;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Rendering.IO;
using System.ComponentModel;
using System.IO;
using QuaveRen.Server.Runner.Executing.AR;
using GrapeCity.QuaveRen.Document;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class PdfThroughRdfRenderingExtension : IRenderingExtension
    {
        public void Render(IReport report, StreamProvider streams)
        {
            // Delegates with null settings; the intermediate RDF pass supplies its own fixed
            // settings in any case.
            Render(report, streams, null);
        }

        public void Render(IReport report, StreamProvider streams, NameValueCollection settings)
        {
            var rdfExtension = new DdrExtensionProvider().FetchExtension("RDF");
            var arExtension = new ArExtensionProvider(new ExtensionConfiguration()).FetchExtension("PDF");

            var memoryStreamProvider = new MemoryStreamProvider();
            rdfExtension.Instance.Render(report, memoryStreamProvider, new NameValueCollection { { "Pagination", "True" } });
            using (var output = new MemoryStream())
            {
                using (var document = new SectionDocument())
                {
                    document.Load(memoryStreamProvider.GetPrimaryStream().OpenStream());
                    arExtension.Instance.Export(document, output);
                }
                // The whole PDF is held in memory before being copied in one write to the caller's
                // primary stream.
                streams.CreatePrimaryStream("application/pdf", "pdf")
                    .OpenStream().Write(output.ToArray(), 0, (int)output.Length);
            }
        }
    }
}
