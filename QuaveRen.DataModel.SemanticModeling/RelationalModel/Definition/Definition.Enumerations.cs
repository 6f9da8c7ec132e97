using System;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
	/// <summary>
	/// Defines SQL parameter mode types.
	/// </summary>
	[Flags]
	public enum ParameterMode
	{
		/// <summary>
		/// Paramterer is an input argument.
		/// </summary>
		Input = 0x1,

		/// <summary>
		/// Paramterer is an output argument.
		/// </summary>
		Output = 0x2,

		/// <summary>
		/// Paramterer is both input and output argument.
		/// </summary>
		InOut = Input | Output,

		/// <summary>
		/// Paramterer is a result set.
		/// </summary>
		Result = 0x4,

		// The names the providers and the management pages use for the same modes.
		In = Input,
		IN = Input,
		Out = Output,
		ReturnValue = Result,
		ResultReturn = Result,
	}

	/// <summary>
	/// Defines the type of a table.
	/// </summary>
	public enum TableType
	{
		/// <summary>A database table.</summary>
		Table,
		/// <summary>A user view of a table (a virtual table).</summary>
		View,
		/// <summary>A SELECT query whose result serves as a table for other queries. Subquery result tables have no schemas.</summary>
		Query,
		/// <summary>An internal system table such as the standard INFORMATION_SCHEMA tables, or a user-defined table that acts as system table.</summary>
		SystemTable,
		/// <summary>A virtual system table, e.g., produced by a function.</summary>
		SystemView,
		/// <summary>A function.</summary>
		Function,
		/// <summary>A stored procedure.</summary>
        StoredProcedure,
		/// <summary>A view built by the business-view designer.</summary>
		BusinessView,
		/// <summary>A view built by the model wizard.</summary>
		WizardView,

		// The name the management pages use for a stored procedure.
		Procedure = StoredProcedure,
	}
}
