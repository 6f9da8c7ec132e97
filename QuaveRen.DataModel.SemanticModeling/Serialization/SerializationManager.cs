/*
 * Generic base for surrogate-driven XML serialization of TElement. Derived managers fill one
 * Hashtable with surrogates keyed by element name and by CLR type; Read picks the surrogate for
 * the first element's name, Write the one for the object's runtime type. File and stream overloads
 * open an XmlTextReader or XmlTextWriter and call the protected internal Read or Write, which hold
 * a per-instance lock and rethrow any failure as SerializationException.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public abstract class SerializationManager<TElement>
	{
		/// <summary>
		/// An object to synchronize access to the current manager
		/// between several threads.
		/// </summary>
		private readonly object _sysLock = new object();
		/// <summary>
		/// String and Type keys never compare equal, so one table holds both kinds of key without
		/// clashes.
		/// </summary>
		private readonly Hashtable _surrogates = new Hashtable();

		protected SerializationManager()
		{
		}

		#region Protected methods
		protected void AddSurrogateByElementName(Surrogate<TElement> surrogate)
		{
			if (surrogate == null)
				throw new ArgumentNullException("surrogate");

			// Hashtable.Add throws ArgumentException if this name is already registered.
			_surrogates.Add(surrogate.ElementName, surrogate);
		}

		protected void AddSurrogateByObjectType(Surrogate<TElement> surrogate)
		{
			if (surrogate == null)
				throw new ArgumentNullException("surrogate");

			_surrogates.Add(surrogate.ObjectType, surrogate);
		}
		#endregion

		#region Public methods

		public Surrogate<TElement> GetSurrogate(string elementName)
		{
			// The Hashtable indexer yields null for an absent key, which is turned into a
			// LancerException naming the element.
			var surrogate = (Surrogate<TElement>)this._surrogates[elementName];
			
			if( surrogate == null )
				throw new LancerException(string.Format("The requested surrogate for the '{0}' element was not found.", elementName));

			return surrogate;
		}

		public Surrogate<TElement> GetSurrogate(Type type)
		{
			var surrogate = (Surrogate<TElement>)this._surrogates[type];

			// The exact runtime type is looked up, not its base types, so each subclass needs its
			// own registration.
			if( surrogate == null )
				throw new LancerException(string.Format("The requested surrogate for the '{0}' type was not found.", type.Name));

			return surrogate;
		}

		public TElement Read(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");

			var file = new FileInfo(fileName);

			using (var xmlReader = new XmlTextReader(file.FullName))
			{
				// No resolver: external DTDs and entities are not fetched.
				xmlReader.XmlResolver = null;
				return this.Read(new LancerXmlReader(xmlReader));
			}
		}

		public TElement Read(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (!stream.CanRead)
				throw new ArgumentException("The stream is not readable.");
			using(var xmlReader = new XmlTextReader(stream))
			{
				xmlReader.XmlResolver = null;
				return this.Read(new LancerXmlReader(xmlReader));
			}
		}

		protected internal TElement Read(LancerXmlReader reader)
		{
			// One lock per manager instance, so concurrent reads and writes on the same instance
			// run one at a time.
			lock (this._sysLock)
			{
				try
				{
					// Only the first element is dispatched, its name picking the surrogate; input
					// with no element returns default(TElement).
					if (reader.MoveToNextElement())
					{
						var surrogate = this.GetSurrogate(reader.CurrentNodeName);
						return (TElement)surrogate.Read(reader);
					}
				}
				catch (LancerException ex)
				{
					// LancerException, including an unregistered root element, is caught before
					// the general case to get its own message; a SerializationException is itself
					// a LancerException and is wrapped again here.
					throw WrapException("Read operation has fault.", ex, reader);
				}
				catch (XmlException xmlEx)
				{
					throw WrapException("Invalid file format.", xmlEx, reader);
				}
				catch (Exception ex)
				{
					throw WrapException("There was an error during deserializing the object.", ex, reader);
				}
			}

			return default(TElement);
		}

		public void Write(TElement element, string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");
			// For a reference type this rejects null; for a value type it rejects the type's
			// default value.
			if (Equals(element, default(TElement)))
				throw new ArgumentNullException("element");

			var file = new FileInfo(fileName);

			var xmlWriter = new XmlTextWriter(file.FullName, System.Text.Encoding.Default);

			try
			{
				// Indented output for files only; the stream overload writes without formatting.
				xmlWriter.Formatting = Formatting.Indented;
				this.Write(element, new LancerXmlWriter(xmlWriter));
			}
			finally
			{
			    if (xmlWriter != null)
			    {
			        xmlWriter.Dispose();
			    }
			}
		}

		public void Write(TElement element, Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (Equals(element, default(TElement)))
				throw new ArgumentNullException("element");
			if (!stream.CanWrite)
				throw new ArgumentException("The stream is not writable.");
			var xmlWriter = new XmlTextWriter(stream, System.Text.Encoding.Default);
			try
			{
				this.Write(element, new LancerXmlWriter(xmlWriter));
			}
			finally
			{
			    if (xmlWriter != null)
			    {
			        xmlWriter.Dispose();
			    }
			}
		}

		protected internal void Write(TElement element, LancerXmlWriter writer)
		{
			lock (this._sysLock)
			{
				try
				{
					// Dispatch uses the exact runtime type; a null element throws
					// NullReferenceException here, which the last catch wraps.
					var surrogate = this.GetSurrogate(element.GetType());
					surrogate.Write(element, writer);
				}
				catch (LancerException ex)
				{
					// No reader exists while writing, so the wrapped exception keeps line and
					// position at -1.
					throw WrapException("Write operation has fault.", ex, null);
				}
				catch (XmlException xmlEx)
				{
					throw WrapException("Serialization of the object results invalid xml.", xmlEx, null);
				}
				catch (Exception ex)
				{
					throw WrapException("There was an error during serializing the object.", ex, null);
				}
			}
		}
		#endregion

		#region Private methods

		private static SerializationException WrapException(string message, Exception innerException, LancerXmlReader reader)
		{
			var result = new SerializationException(message, innerException);
			if (reader != null)
			{
				result.LineNumber = reader.LineNumber;
				result.LinePosition = reader.LinePosition;
			}
			
			return result;
		}
		#endregion

	}
}
