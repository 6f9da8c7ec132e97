/*
 * Holds an immutable prefix and URI pair that names an XML namespace. Shared instances cover XML
 * Schema, schema instance and the data source, data source view and semantic model schemas.
 * Equality and hashing use both parts, so two objects with the same URI but different prefixes are
 * unequal.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public sealed class XmlNamespace
	{
		private readonly string _prefix;
		private readonly string _uri;

		public static readonly XmlNamespace Xsi = new XmlNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
		public static readonly XmlNamespace Xsd = new XmlNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
		public static readonly XmlNamespace DataSourceNamespace = new XmlNamespace(string.Empty, "http://www.vendor.example/schemas/2008/9/datasource");
		public static readonly XmlNamespace DataSourceViewNamespace = new XmlNamespace(string.Empty, "http://www.vendor.example/schemas/2008/9/datasourceview");
		public static readonly XmlNamespace SemanticModelNamespace = new XmlNamespace(string.Empty, "http://www.vendor.example/schemas/2008/9/semanticmodeling");

		/// <summary>
		/// The URI must be non-null and non-empty. The prefix must be non-null and must not be the
		/// reserved xml or xmlns, but an empty prefix is allowed.
		/// </summary>
		public XmlNamespace(string prefix, string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			if (uri.Equals(string.Empty))
				throw new ArgumentOutOfRangeException("uri");

			if (prefix == null)
				throw new ArgumentNullException("prefix");

			if (prefix == "xml" || prefix == "xmlns")
				throw new ArgumentOutOfRangeException("prefix");

			this._uri = uri;
			this._prefix = prefix;
		}

		public XmlNamespace(string uri)
			: this(string.Empty, uri)
		{
		}

		public string Prefix
		{
			get { return this._prefix; }
		}

		public string Uri
		{
			get { return this._uri; }
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			XmlNamespace that = obj as XmlNamespace;
			if (that == null)
				return false;

			if (!object.Equals(this._prefix, that._prefix))
				return false;

			if (!object.Equals(this._uri, that._uri))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// Combines both field hashes, so equal objects, which match on both fields, hash
			// alike.
			return (this._prefix.GetHashCode() + (29 * this._uri.GetHashCode()));
		}
	}
}
