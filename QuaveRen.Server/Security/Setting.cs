using System;

namespace QuaveRen.Server.Security
{
	/// <summary>
	/// Contains handler configuration parameters.
	/// </summary>
	public sealed class Setting
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Setting"/> class.
		/// </summary>
		/// <param name="name">The setting name.</param>
		/// <param name="value">The setting value.</param>
		public Setting(string name, string value, string displayName, string description, bool isPassword, Type type)
		{
			// Values are stored exactly as passed. Nothing is checked, so null or empty strings
			// and a null Type are all accepted. The setter is private, so a Setting cannot change
			// after it is built.
			Name = name;
			Value = value;
			DisplayName = displayName;
			Description = description;
			IsPassword = isPassword;
			Type = type;
		}

		/// <summary>
		/// Get the setting name.
		/// </summary>
		public string Name { get; private set; }
		
		/// <summary>
		/// Get the setting value.
		/// </summary>
		public string Value { get; private set; }
		
		/// <summary>
		/// Get the setting display name.
		/// </summary>
		public string DisplayName { get; private set; }
		
		/// <summary>
		/// Get the setting description.
		/// </summary>
		public string Description { get; private set; }
		
		/// <summary>
		/// Get if the setting is password.
		/// </summary>
		public bool IsPassword { get; private set; }
		
		/// <summary>
		/// Get the setting type.
		/// </summary>
		public Type Type { get; private set; }
	}
}
