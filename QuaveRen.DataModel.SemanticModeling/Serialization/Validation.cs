/*
 * Wraps an XmlReader in a schema-validating reader and routes its validation events through a
 * listener. Warnings and errors are traced, with line and position when the sender provides them.
 * Each event is then passed to a caller-supplied handler if one exists. Without a handler, errors
 * become SerializationExceptions and warnings are only traced.
 */
using System;
using System.Xml;
using System.Xml.Schema;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class Validation
	{
		private const string LineInfoFormat = "In Line {0} at Position {1}: {2}";
		private const string TraceWarningFormat = "Warning: {0}";
		private const string TraceErrorFormat = "Error: {0}";

		/// <summary>
		/// Starts from a clone of the source reader's settings, then applies the caller's
		/// validation type, the given schemas and warning reporting. The listener is created here
		/// and handed back through the out parameter.
		/// </summary>
		public static XmlReader Wrap(XmlReader source, LancerXmlReaderSettings settings, XmlSchemaSet schemas, out ValidationEventListener listener)
		{
			XmlReaderSettings readerSettings = source.Settings.Clone();

			if (settings != null)
				readerSettings.ValidationType = settings.ValidationType;
			readerSettings.Schemas = schemas;
			readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

			listener = new ValidationEventListener();
			listener.Handler = (settings != null) ? settings.ValidationEventHandler : null;
			readerSettings.ValidationEventHandler += new ValidationEventHandler(listener.OnValidationEvent);
	
			return XmlReader.Create(source, readerSettings);
		}
		
		private static SerializationException WrapException(string message, Exception exception)
		{
			return new SerializationException(message, exception);
		}

		private static string FormatMessage(IXmlLineInfo lineInfo, string baseMessage)
		{
			if (lineInfo == null)
			{
				return baseMessage;
			}

			return string.Format(LineInfoFormat, lineInfo.LineNumber, lineInfo.LinePosition, baseMessage);
		}

		public class ValidationEventListener
		{
			public ValidationEventHandler Handler;

			public bool SuppressWarnings;

			public void OnValidationEvent(Object sender, ValidationEventArgs args)
			{
				IXmlLineInfo lineInfo = sender as IXmlLineInfo;
				string message;
				switch (args.Severity)
				{
					case XmlSeverityType.Warning:
						message = FormatMessage(lineInfo, string.Format("Loading Warning: {0}", args.Message));
						Diagnostics.DiagContext.SemanticModeling.TraceWarning(message);
						// When this is set, a warning stops after tracing and never reaches
						// Handler.
						if (this.SuppressWarnings)
							return; 
						
						break;
					case XmlSeverityType.Error:
						message = FormatMessage(lineInfo, string.Format("Loading Error: {0}", args.Message));
						Diagnostics.DiagContext.SemanticModeling.TraceError(message);
						break;
					default:
						// Only warnings and errors are handled, so any other severity throws.
						throw new ArgumentOutOfRangeException("args", args.Severity, "Specified XmlSeveretyType is not supported.");
				}

				if (this.Handler != null)
				{
					Handler(sender, args);
				}
				else if (args.Severity == XmlSeverityType.Error)
				{
					throw Validation.WrapException(message, args.Exception);
				}
			}
		}
	}
}
