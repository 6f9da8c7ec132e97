/*
 * Holds an immutable description of an export format: its name, file extension, MIME type, type
 * string, HTML-output flag and property settings. The constructor rejects a null or empty name,
 * extension, MIME type or type, and throws ArgumentNullException even when the string is only
 * empty. The settings are copied into a read-only list when the object is built, so later changes
 * to the source sequence are not seen. Passing null for settings makes ToList throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal class ExportExtension
	{
		private readonly string _name;
		private readonly string _extension;
		private readonly string _mimeType;
		private readonly string _type;
		private readonly bool _useHtmlOutput;
		private readonly ReadOnlyCollection<PropertyElement> _settings;

		public ExportExtension(string name, string extension, string mimeType, string type, bool useHtmlOutput, IEnumerable<PropertyElement> settings)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			if (string.IsNullOrEmpty(extension))
				throw new ArgumentNullException("extension");
			if (string.IsNullOrEmpty(mimeType))
				throw new ArgumentNullException("mimeType");
			if (string.IsNullOrEmpty(type))
				throw new ArgumentNullException("type");

			_name = name;
			_extension = extension;
			_mimeType = mimeType;
			_type = type;
			_useHtmlOutput = useHtmlOutput;
			_settings = settings.ToList().AsReadOnly();
		}

		public string Name
		{
			get { return _name; }
		}

		public string Extension
		{
			get { return _extension; }
		}

		public string MIMEType
		{
			get { return _mimeType; }
		}

		public string Type
		{
			get { return _type; }
		}

		public bool UseHtmlOutput
		{
			get { return _useHtmlOutput; }
		}

		public ReadOnlyCollection<PropertyElement> Settings
		{
			get { return _settings; }
		}
	}
}
