using System;
using System.Collections.Generic;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a collection of ReportParameter objects. 
    /// </summary>
    [Serializable]
    public class ReportParameterCollection : List<ReportParameter>
    {
    }
}
