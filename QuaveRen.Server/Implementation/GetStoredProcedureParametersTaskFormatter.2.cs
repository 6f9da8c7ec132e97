/*
 * Serializes stored-procedure parameter tasks, taking all property handling from the data-set
 * query formatter and adding only the task type name.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
	internal class GetStoredProcedureParametersTaskFormatter : DataSetQueryTaskFormatter<StoredProcedureParametersTask>
	{
		public override string TaskTypeName
		{
			get { return "GetStoredProcedureParametersTask"; }
		}
	}
}
