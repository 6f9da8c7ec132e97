/*
 * Carries the inputs that Utils.PreparePageDocument reads to load a page report, bind it to a
 * model, apply parameters and register the user and data contexts.
 */
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using System.Collections.Generic;
using System.IO;

namespace QuaveRen.Server.Runner
{
    internal sealed class PreparePageDocumentParams
    {
        public string AuthToken { get; set; }

        public StreamReader ReportReader { get; set; }

        public string ReportName { get; set; }

        public string ModelId { get; set; }

        public int? ModelVersion { get; set; }

        public bool DrawEvaluationBanner { get; set; }

        /// <summary>
        /// PreparePageDocument calls Any and FirstOrDefault on this list, so it must not be null.
        /// </summary>
        public List<ReportParameter> TaskParameters { get; set; }

        public UserContext UserContext { get; set; }

        public IUserContext DataContext { get; set; }
    }
}
