using System;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
	/// <summary>
	/// Defines 'Select All' result.
	/// </summary>
	public class SelectAll : MarshalByRefObject
	{
		#region Public Static Methods

		/// <summary>
		/// Determines whether the specified object is of <see cref="SelectAll"/> type.
		/// </summary>
		/// <param name="obj">The <see cref="Object"/> to compare with.</param>
		/// <returns>true if the specified <see cref="Object"/> is an instance of the type <see cref="SelectAll"/>; otherwise, false.</returns>
		public static bool IsSelectAll(object obj)
		{
			// The is-operator will take care of both obj being null or the wrong type.
			var array = obj as object[];
			// A one-element array that holds a SelectAll marker counts as Select All too, so a
			// multi-value parameter can carry it.
			if (array != null)
			{
				// An empty array or one with more than one element is never Select All, even if it
				// contains the marker.
				return array.Length == 1 && array[0] is SelectAll;
			}
			return obj is SelectAll;
		}

		#endregion
	}
}
