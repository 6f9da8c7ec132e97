/*
 * Adapts a string dictionary into property descriptions, reporting edits through a callback rather
 * than writing to the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
	internal sealed class DictionaryPropertyProvider : IPropertyProvider
	{
		private readonly IDictionary<string, string> _settings;
		private readonly Action<string, string> _updateProperty;

		public DictionaryPropertyProvider(IDictionary<string, string> settings, Action<string, string> updateProperty)
		{
			if (settings == null) {
				throw new ArgumentNullException("settings");
			}
			_settings = settings;
			// A null callback becomes a no-op, so edits are then silently ignored.
			_updateProperty = updateProperty ?? ((_, __) => { });
		}

		public IEnumerable<IPropertyDescription> Properties
		{
			get
			{
				// Rebuilt on every enumeration. Each getter returns the value copied when its
				// description was created, not later dictionary changes.
				return _settings
					.Select(setting => new ModelEditorImpl.CallbackablePropertyDescription(
						setting.Key,
						typeof(string),
						() => setting.Value,
						value => _updateProperty(setting.Key, value)))
					.Cast<IPropertyDescription>();
			}
		}
	}
}
