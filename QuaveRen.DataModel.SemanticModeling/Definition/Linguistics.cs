using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents localizable names for bindable items.
	/// </summary>
	/// <remarks>
	/// This class describes singular and plural names for bindable items used by clients.
	/// </remarks>
	public class Linguistics
	{
		private string _singularName;
		private string _pluralName;

		/// <summary>
		/// Initializes a new instance of <see cref="Linguistics"/>.
		/// </summary>
		public Linguistics()
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="Linguistics"/> with a specified singular and plural name.
		/// </summary>
		/// <param name="singularName">The singular name of the bindable item to use in clients.</param>
		/// <param name="pluralName">The plural name of the bindable item to use in clients.</param>
        public Linguistics(string singularName, string pluralName)
        {
            // The constructor requires both names to be non-empty, but the property setters accept
            // null or empty, and the parameterless constructor leaves both null.
            if (String.IsNullOrEmpty(singularName)) throw new ArgumentNullException("singularName");
            if (String.IsNullOrEmpty(pluralName)) throw new ArgumentNullException("pluralName");

            _singularName = singularName;
            _pluralName = pluralName;
        }

#region Properties

		/// <summary>
		/// Gets or sets the singular name of the bindable item to use in clients.
		/// </summary>
		public string SingularName
		{
			get
			{
				return _singularName;
			}

			set
			{
				_singularName = value;
			}
		}

		/// <summary>
		/// Gets or sets the plural name of the bindable item to use in clients.
		/// </summary>
		public string PluralName
		{
			get
			{
				return _pluralName;
			}

			set
			{
				_pluralName = value;
			}
		}

#endregion

	}
}
