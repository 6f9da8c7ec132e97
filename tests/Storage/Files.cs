/*
 * Sample content for the storage tests: a minimal report definition with one integer parameter
 * named Year, a theme, a style sheet and a PNG image, plus a helper that turns text into a stream.
 */
using System.IO;
using System.Text;

namespace QuaveRen.Tests.Storage
{
    internal static class Files
    {
        /// <summary>
        /// The export test looks for ReportParameter in the stored content, so that element must
        /// stay.
        /// </summary>
        public const string Report =
            "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\">" +
            "<ReportParameters><ReportParameter Name=\"Year\"><DataType>Integer</DataType><Prompt>Year</Prompt></ReportParameter></ReportParameters>" +
            "<Body><ReportItems /><Height>1in</Height></Body><Width>6.5in</Width><Page><PageHeight>11in</PageHeight><PageWidth>8.5in</PageWidth></Page></Report>";

        public const string Theme =
            "<Theme xmlns=\"http://www.datadynamics.com/sidewinder/theme\"><Colors><Dark1>#000000</Dark1><Light1>#FFFFFF</Light1>" +
            "<Dark2>#1F497D</Dark2><Light2>#EEECE1</Light2><Accent1>#4F81BD</Accent1><Accent2>#C0504D</Accent2><Accent3>#9BBB59</Accent3>" +
            "<Accent4>#8064A2</Accent4><Accent5>#4BACC6</Accent5><Accent6>#F79646</Accent6></Colors>" +
            "<Fonts><MajorFont><Family>Arial</Family><Size>12pt</Size><Style>Normal</Style><Weight>Bold</Weight></MajorFont>" +
            "<MinorFont><Family>Arial</Family><Size>10pt</Size><Style>Normal</Style><Weight>Normal</Weight></MinorFont></Fonts></Theme>";

        public const string Style = "<StyleSheet xmlns=\"urn:xmlns:com:datadynamics:data:ieData:StyleSheet1\"><Style StyleId=\"Heading\" FontWeight=\"Bold\" /></StyleSheet>";

        /// <summary>A 1x1 PNG.</summary>
        public static readonly byte[] Png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        /// <summary>
        /// Returns a new MemoryStream over the UTF-8 bytes, positioned at the start; nothing here
        /// keeps a reference to it.
        /// </summary>
        public static Stream Of(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
}
