/*
 * DataSetQueryTask subtype with no members of its own; its separate type lets a separate formatter
 * handle it.
 */
using System;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class StoredProcedureParametersTask : DataSetQueryTask
	{
	}
}
