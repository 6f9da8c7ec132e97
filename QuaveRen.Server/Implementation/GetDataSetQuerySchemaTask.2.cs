using System;

namespace QuaveRen.Server.Implementation
{
    ///<summary>
    /// A task for the GetDataSetQuerySchema task type.
    ///</summary>
    [Serializable]
    public class GetDataSetQuerySchemaTask : DataSetQueryTask
    {
    }
}
