/*
 * Input bag for Utils.PreparePageDocument: the storage auth token, the report definition reader, a
 * report name override, the semantic model id and version, a banner flag, task parameters, and the
 * user and data contexts.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using System.Collections.Generic;
using System.IO;

namespace QuaveRen.Server.Runner {
    internal sealed class PreparePageDocumentParams {
        public string AuthToken { get; set; }
        public StreamReader ReportReader { get; set; }
        public string ReportName { get; set; }
        public string ModelId { get; set; }
        public int? ModelVersion { get; set; }
        public bool DrawEvaluationBanner { get; set; }
        public List<ReportParameter> TaskParameters { get; set; }
        public UserContext UserContext { get; set; }
        public IUserContext DataContext { get; set; }
    }
}
