using System;
using System.Diagnostics.CodeAnalysis;

namespace QuaveRen.Server.ReportServices.Contracts
{
	/// <summary>
	/// Extension methods to the <see cref="DescriptionType"/> enumeration.
	/// </summary>
	internal static class DescriptionTypeExtensions
	{
		/// <summary>
		/// Converts the enumeration to a value of the <see cref="StorageType"/> value.
		/// </summary>
		/// <param name="value">Initial value of the <see cref="DescriptionType"/> type.</param>
		/// <returns>An element of the <see cref="StorageType"/> enumerator.</returns>
		/// <exception cref="System.NotSupportedException">The value has no corresponding <see cref="StorageType"/> element.</exception>
		public static StorageType ToStorageType(this DescriptionType value)
		{
			// Assembly maps to StorageType.Resource, not to StorageType.Assembly. Any value not
			// listed here throws NotSupportedException, and that includes members added to
			// DescriptionType later.
			switch (value)
			{
				case DescriptionType.Model:
					return StorageType.Smdl;
				case DescriptionType.Report:
					return StorageType.Report;
				case DescriptionType.Style:
					return StorageType.Style;
				case DescriptionType.Theme:
					return StorageType.Theme;
				case DescriptionType.Assembly:
					return StorageType.Resource;
				default:
					throw new NotSupportedException(string.Format("Description type {0} is not supported.", value));
			}
		}
	}
}
