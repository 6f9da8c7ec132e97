using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
	/// <summary>
	/// Defines methods for <see cref="IDataRecord"/>.
	/// </summary>
	public static class DataExtensions
	{
		#region Static Methods

		/// <summary>
		/// Returns the collection of <see cref="IDataRecord"/> objects.
		/// </summary>
		/// <param name="reader">The specified <see cref="IDataReader"/>.</param>
		/// <returns><see cref="IEnumerable{T}"/> of <see cref="IDataRecord"/> objects.</returns>
		public static IEnumerable<System.Data.IDataRecord> ReadAll(this System.Data.IDataReader reader)
		{
			// The same reader instance is yielded for every row, so a caller that stores the
			// records and reads them after the loop advances sees only the current row.
			while (reader.Read())
			{
				yield return reader;
			}
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="String"/>.
		/// </summary>
		/// <param name="record">The specified <see cref="IDataRecord"/>.</param>
		/// <param name="name">The name of the column.</param>
		/// <returns>The value of the specified column.</returns>
		public static string GetString(this System.Data.IDataRecord record, string name)
		{
			// GetOrdinal throws when the column name does not exist; nothing here turns that into
			// a default.
			var value = record.GetValue(record.GetOrdinal(name));
			// Convert.ToString returns an empty string for DBNull, so a null column is not told
			// apart from a blank one here.
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Gets the value of the specified column as a 32-bit signed integer.
		/// </summary>
		/// <param name="record">The specified <see cref="IDataRecord"/>.</param>
		/// <param name="name">The name of the column.</param>
		/// <returns>The value of the specified column.</returns>
		public static int GetInt32(this System.Data.IDataRecord record, string name)
		{
			var value = record.GetValue(record.GetOrdinal(name));
			// DBNull cannot be converted and throws, so callers should check IsDBNull first on
			// nullable columns.
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Gets the value of the specified column as a Boolean.
		/// </summary>
		/// <param name="record">The specified <see cref="IDataRecord"/>.</param>
		/// <param name="name">The name of the column.</param>
		/// <returns>The value of the specified column.</returns>
		public static bool GetBoolean(this System.Data.IDataRecord record, string name)
		{
			var value = record.GetValue(record.GetOrdinal(name));
			// String columns must hold "True" or "False"; numeric columns convert with zero as
			// false and any other value as true.
			return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Gets a Boolean value that indicates whether the column contains nonexistent or missing values.
		/// </summary>
		/// <param name="record">The specified <see cref="IDataRecord"/>.</param>
		/// <param name="name">The name of the column.</param>
		/// <returns>true if the specified column value is equivalent to DBNull; otherwise false.</returns>
		public static bool IsDBNull(this System.Data.IDataRecord record, string name)
		{
			var value = record.GetValue(record.GetOrdinal(name));
			// DBNull.Value is a singleton, so a reference comparison is enough to detect it.
			return value == DBNull.Value;
		}

		#endregion
	}
}
