/*
 * Serializes data-set query validation tasks under the name ValidateDataSetQuery, reusing the
 * data-set query formatter's property handling in full.
 */
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;
using QuaveRen.Server.Data;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Implementation
{
	internal class ValidateDataSetQueryTaskFormatter : DataSetQueryTaskFormatter<ValidateDataSetQueryTask>
	{
		public override string TaskTypeName
		{
			get { return "ValidateDataSetQuery"; }
		}
	}
}
