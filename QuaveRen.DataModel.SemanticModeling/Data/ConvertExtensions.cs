using System;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
	/// <summary>
	/// Defines convert methods for <see cref="ConnectionState"/>.
	/// </summary>
	public static class ConvertExtensions
	{
		/// <summary>
		/// Converts the value of a specified instance of a <see cref="System.Data.ConnectionState"/> to its equivalent
		/// <see cref="ConnectionState"/> value.
		/// </summary>
		/// <param name="connectionState">The specified instance.</param>
		/// <returns>The equivalent value of a specified instance.</returns>
		public static ConnectionState Convert(this System.Data.ConnectionState connectionState)
		{
			// Transitional states fold into the nearest stable one: Connecting counts as Closed,
			// while Executing and Fetching count as Open because the connection is already usable.
			switch (connectionState)
			{
				case System.Data.ConnectionState.Closed:
					return ConnectionState.Closed;
				case System.Data.ConnectionState.Open:
					return ConnectionState.Open;
				case System.Data.ConnectionState.Connecting:
					return ConnectionState.Closed;
				case System.Data.ConnectionState.Executing:
					return ConnectionState.Open;
				case System.Data.ConnectionState.Fetching:
					return ConnectionState.Open;
				case System.Data.ConnectionState.Broken:
					return ConnectionState.Broken;
				default:
					// Any value outside the six listed states, including a combination of flags,
					// throws rather than guessing a mapping.
					throw new ArgumentOutOfRangeException("connectionState");
			}
		}

		/// <summary>
		/// Converts the value of a specified instance of a <see cref="CommandType"/> to its equivalent
		/// <see cref="System.Data.CommandType"/> value.
		/// </summary>
		/// <param name="commandType">The specified instance.</param>
		/// <returns>The equivalent value of a specified instance.</returns>
		public static System.Data.CommandType Convert(this CommandType commandType)
		{
			// Only the three listed values map across; any other value throws
			// ArgumentOutOfRangeException.
			switch (commandType)
			{
				case CommandType.StoredProcedure:
					return System.Data.CommandType.StoredProcedure;
				case CommandType.TableDirect:
					return System.Data.CommandType.TableDirect;
				case CommandType.Text:
					return System.Data.CommandType.Text;
				default:
					throw new ArgumentOutOfRangeException("commandType");
			}
		}

		/// <summary>
		/// Converts the value of a specified instance of a <see cref="System.Data.CommandType"/> to its equivalent
		/// <see cref="CommandType"/> value.
		/// </summary>
		/// <param name="commandType">The specified instance.</param>
		/// <returns>The equivalent value of a specified instance.</returns>
		public static CommandType Convert(this System.Data.CommandType commandType)
		{
			// This is the reverse of the mapping above, so a round trip returns the same value for
			// the three supported kinds.
			switch (commandType)
			{
				case System.Data.CommandType.StoredProcedure:
					return CommandType.StoredProcedure;
				case System.Data.CommandType.TableDirect:
					return CommandType.TableDirect;
				case System.Data.CommandType.Text:
					return CommandType.Text;
				default:
					throw new ArgumentOutOfRangeException("commandType");
			}
		}

		/// <summary>
		/// Each flag is copied one at a time, so flags this library's CommandBehavior does not test
		/// never reach the result.
		/// </summary>
		public static System.Data.CommandBehavior Convert(this CommandBehavior commandBehavior)
		{
			// With no flags set the result stays Default, the zero value.
			var ret = System.Data.CommandBehavior.Default;
			// A flag counts only when all of its bits are present, so multi-bit values need every
			// bit set to map.
			if ((commandBehavior & CommandBehavior.SchemaOnly) == CommandBehavior.SchemaOnly)
				ret |= System.Data.CommandBehavior.SchemaOnly;

			if ((commandBehavior & CommandBehavior.KeyInfo) == CommandBehavior.KeyInfo)
				ret |= System.Data.CommandBehavior.KeyInfo;

			if ((commandBehavior & CommandBehavior.SingleResult) == CommandBehavior.SingleResult)
				ret |= System.Data.CommandBehavior.SingleResult;

			if ((commandBehavior & CommandBehavior.SingleRow) == CommandBehavior.SingleRow)
				ret |= System.Data.CommandBehavior.SingleRow;

			if ((commandBehavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection)
				ret |= System.Data.CommandBehavior.CloseConnection;

			if ((commandBehavior & CommandBehavior.SequentialAccess) == CommandBehavior.SequentialAccess)
				ret |= System.Data.CommandBehavior.SequentialAccess;

			return ret;
		}
	}
}
