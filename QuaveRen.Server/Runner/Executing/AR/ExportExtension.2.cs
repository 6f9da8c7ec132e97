namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>Simple holder for extension info.</summary>
    internal class ExportExtension
    {
        /// <summary>Extension name.</summary>
        private readonly string _name;

        /// <summary>Default extension for generated files.</summary>
        private readonly string _extension;

        /// <summary>Mime type of extension.</summary>
        private readonly string _mimeType;

        /// <summary>Extension type.</summary>
        private readonly string _type;

        /// <summary>Flag determines is extension uses HTML output stream.</summary>
        private readonly bool _useHtmlOutput;

        /// <summary>Provider specific settings.</summary>
        private readonly ReadOnlyCollection<PropertyElement> _settings;

        /// <summary>Initializes new instance of <see cref="ExportExtension"/> class.</summary>
        /// <param name="name">Extension name.</param>
        /// <param name="extension">Default extension.</param>
        /// <param name="mimeType">Mime type.</param>
        /// <param name="type">Extension type.</param>
        /// <param name="useHtmlOutput">Determines is extension uses HTML output stream.</param>
        /// <param name="settings">Provider specific settings.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name"/> is null or empty.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="extension"/> is null or empty.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="mimeType"/> is null or empty.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="type"/> is null or empty.</exception>
        public ExportExtension(
            string name, string extension, string mimeType, string type, bool useHtmlOutput, IEnumerable<PropertyElement> settings)
        {
            // Only the four string arguments are checked; settings must be non-null, or ToList
            // throws ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (string.IsNullOrEmpty(extension))
            {
                throw new ArgumentNullException("extension");
            }

            if (string.IsNullOrEmpty(mimeType))
            {
                throw new ArgumentNullException("mimeType");
            }

            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentNullException("type");
            }

            this._name = name;
            this._extension = extension;
            this._mimeType = mimeType;
            this._type = type;

            // This flag only holds the value; nothing in this class acts on it.
            this._useHtmlOutput = useHtmlOutput;
            // Settings are copied into a list, so later changes to the source sequence do not show
            // through this instance.
            this._settings = settings.ToList().AsReadOnly();
        }

        /// <summary>Extension name.</summary>
        public string Name
        {
            get { return this._name; }
        }

        /// <summary>Default extension for generated files.</summary>
        public string Extension
        {
            get { return this._extension; }
        }

        /// <summary>Mime type of extension.</summary>
        public string MIMEType
        {
            get { return this._mimeType; }
        }

        /// <summary>Extension type.</summary>
        public string Type
        {
            get { return this._type; }
        }

        /// <summary>Determines is extension uses HTML output stream.</summary>
        public bool UseHtmlOutput
        {
            get { return this._useHtmlOutput; }
        }
        
        /// <summary>Provider specific settings.</summary>
        public ReadOnlyCollection<PropertyElement> Settings
        {
            get { return this._settings; }
        }
    }
}
