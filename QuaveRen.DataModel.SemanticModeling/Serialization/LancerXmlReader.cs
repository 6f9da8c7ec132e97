using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    /// <summary>
    /// The terminal-level object that deserializes a semantic model; the read-side twin of
    /// <see cref="LancerXmlWriter"/>.
    /// </summary>
    /// <remarks>
    /// Every Read...Element method consumes the whole element, end tag included, and leaves the
    /// reader on the node that follows it. An element opened by ReadStartElement (or whose
    /// attributes were walked) is entered: MoveToNextDescendant then steps into its content and
    /// returns false on its end tag, which ReadEndElement consumes.
    /// </remarks>
    public sealed class LancerXmlReader : IDisposable
    {
        private const string XmlnsNamespaceUri = "http://www.w3.org/2000/xmlns/";
        private const string NilAttribute = "nil";

        private readonly XmlReader _reader;
        private readonly bool _ownsReader;

        /// <summary>
        /// The current element's start tag is consumed; its content has not been entered yet.
        /// </summary>
        private bool _entered;

        /// <summary>
        /// The current element is an entered empty element, so the reader stands at its end.
        /// </summary>
        private bool _atEmptyEnd;

        /// <summary>
        /// Initializes a new instance of the <see cref="LancerXmlReader"/> class.
        /// </summary>
        /// <param name="reader">A xml reader implementation; it is used as it stands.</param>
        internal LancerXmlReader(XmlReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            _reader = reader;
        }

        /// <summary>
        /// Opens the stream and moves to its root element. The schemas the documents were
        /// validated against are lost, so the document is read without schema validation whatever
        /// <paramref name="settings"/> asks for.
        /// </summary>
        public LancerXmlReader(Stream stream, LancerXmlReaderSettings settings)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            _reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null });
            _ownsReader = true;
            _reader.MoveToContent();
        }

        public XmlReader XmlReader
        {
            get { return _reader; }
        }

        /// <summary>
        /// Local name of the current element or attribute.
        /// </summary>
        public string CurrentNodeName
        {
            get { return _reader.LocalName; }
        }

        public bool IsEmptyElement
        {
            get { return _reader.IsEmptyElement; }
        }

        /// <summary>
        /// True when the current node is an xmlns or xmlns:prefix declaration.
        /// </summary>
        public bool IsCurrentNodeNamespaceAttribute
        {
            get { return _reader.NodeType == XmlNodeType.Attribute && _reader.NamespaceURI == XmlnsNamespaceUri; }
        }

        public int LineNumber
        {
            get
            {
                var info = _reader as IXmlLineInfo;
                return info != null && info.HasLineInfo() ? info.LineNumber : -1;
            }
        }

        public int LinePosition
        {
            get
            {
                var info = _reader as IXmlLineInfo;
                return info != null && info.HasLineInfo() ? info.LinePosition : -1;
            }
        }

        public bool CheckCurrentNodeNamespace(XmlNamespace xmlNamespace)
        {
            if (xmlNamespace == null)
                throw new ArgumentNullException("xmlNamespace");

            return _reader.NamespaceURI == xmlNamespace.Uri;
        }

        #region Navigation

        /// <summary>
        /// Enters the current element when it has the given name and namespace; otherwise the
        /// reader stays where it is and false is returned.
        /// </summary>
        public bool ReadStartElement(XmlNamespace xmlNamespace, string elementName)
        {
            _reader.MoveToElement();
            if (!_entered && !_atEmptyEnd)
                _reader.MoveToContent();

            if (_reader.NodeType == XmlNodeType.Element && IsCurrentElement(xmlNamespace, elementName))
            {
                _entered = true;
                _atEmptyEnd = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumes the end tag of the entered element (or the entered empty element itself).
        /// </summary>
        public void ReadEndElement()
        {
            _reader.MoveToElement();
            if (_atEmptyEnd || (_entered && _reader.IsEmptyElement))
            {
                Reset();
                _reader.Read();
                return;
            }

            if (_entered)
            {
                Reset();
                _reader.Read();
            }

            // Throws an XmlException with the position when the next content node is not an end
            // tag.
            _reader.ReadEndElement();
        }

        /// <summary>
        /// Moves to the next child element of the entered element; returns false on reaching the
        /// entered element's end.
        /// </summary>
        public bool MoveToNextDescendant()
        {
            _reader.MoveToElement();
            if (_atEmptyEnd)
                return false;

            if (_entered)
            {
                _entered = false;
                if (_reader.IsEmptyElement)
                {
                    _atEmptyEnd = true;
                    return false;
                }
                _reader.Read();
            }

            while (!_reader.EOF)
            {
                switch (_reader.NodeType)
                {
                    case XmlNodeType.Element:
                        return true;
                    case XmlNodeType.EndElement:
                        return false;
                    default:
                        _reader.Read();
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves to the next element in document order: the current one when it is not entered yet
        /// (e.g. the root of a new document), else the first element after the entered start tag.
        /// </summary>
        public bool MoveToNextElement()
        {
            bool onAttribute = _reader.NodeType == XmlNodeType.Attribute;
            _reader.MoveToElement();

            if (_entered || _atEmptyEnd || onAttribute)
            {
                Reset();
                if (!_reader.Read())
                    return false;
            }

            while (_reader.NodeType != XmlNodeType.Element)
            {
                if (!_reader.Read())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Moves to the next attribute of the current element; walking the attributes enters the
        /// element.
        /// </summary>
        public bool MoveToNextAttribute()
        {
            if (_reader.NodeType == XmlNodeType.Element || _reader.NodeType == XmlNodeType.Attribute)
                _entered = !_atEmptyEnd;

            return _reader.MoveToNextAttribute();
        }

        /// <summary>
        /// Moves over white space and comments to the next content node; false at the end of the
        /// document.
        /// </summary>
        public bool MoveToNextNode()
        {
            _reader.MoveToElement();
            if (_entered || _atEmptyEnd)
                return true;

            return _reader.MoveToContent() != XmlNodeType.None;
        }

        /// <summary>
        /// Moves past the whole current element, its content included.
        /// </summary>
        public void Skip()
        {
            _reader.MoveToElement();
            Reset();
            _reader.Skip();
        }

        #endregion

        #region Attribute values

        /// <summary>
        /// The namespace declared by the current xmlns attribute; an empty prefix for the default
        /// namespace.
        /// </summary>
        public XmlNamespace ReadNamespace()
        {
            if (!IsCurrentNodeNamespaceAttribute)
                throw new SerializationException(string.Format(CultureInfo.InvariantCulture, "The '{0}' node is not a namespace declaration.", _reader.Name));

            string prefix = _reader.Prefix == "xmlns" ? _reader.LocalName : string.Empty;
            return new XmlNamespace(prefix, _reader.Value);
        }

        /// <summary>
        /// Value of the current attribute.
        /// </summary>
        public string ReadStringValue(XmlNamespace xmlNamespace)
        {
            return _reader.Value;
        }

        public Guid ReadGuidStartsWithGValue(XmlNamespace xmlNamespace)
        {
            return ParseGuidStartsWithG(_reader.Value);
        }

        /// <summary>
        /// Value of the named attribute of the current element, or null; the reader does not move.
        /// </summary>
        public string ReadStringAttribute(XmlNamespace xmlNamespace, string attributeName)
        {
            return _reader.GetAttribute(attributeName) ?? _reader.GetAttribute(attributeName, xmlNamespace.Uri);
        }

        /// <summary>
        /// Value of the current attribute. A "prefix:name" value whose prefix is in scope gives the
        /// name and that namespace; any other value is returned whole with a null namespace.
        /// </summary>
        public string ReadStringAttributeValueLookupNamespace(out XmlNamespace xmlNamespace)
        {
            string value = _reader.Value;
            xmlNamespace = null;

            int colon = value.IndexOf(':');
            if (colon > 0)
            {
                string prefix = value.Substring(0, colon);
                string uri = _reader.LookupNamespace(prefix);
                if (!string.IsNullOrEmpty(uri))
                {
                    xmlNamespace = new XmlNamespace(prefix, uri);
                    return value.Substring(colon + 1);
                }
            }

            return value;
        }

        /// <summary>
        /// Reads what <see cref="LancerXmlWriter.WriteAttributeWithAnotherNamespaceValue(XmlNamespace, string, XmlNamespace, string)"/>
        /// wrote: "prefix:value" with the prefix bound to <paramref name="valueXmlNamespace"/>, or
        /// "uri:value"; the value part is returned.
        /// </summary>
        public string ReadAnotherNamespaceStringValue(XmlNamespace xmlNamespace, XmlNamespace valueXmlNamespace)
        {
            string value = _reader.Value;

            if (value.StartsWith(valueXmlNamespace.Uri + ":", StringComparison.Ordinal))
                return value.Substring(valueXmlNamespace.Uri.Length + 1);

            int colon = value.IndexOf(':');
            if (colon > 0 && _reader.LookupNamespace(value.Substring(0, colon)) == valueXmlNamespace.Uri)
                return value.Substring(colon + 1);

            throw new SerializationException(string.Format(CultureInfo.InvariantCulture,
                "The value '{0}' of the '{1}' attribute is not in the '{2}' namespace.", value, _reader.Name, valueXmlNamespace.Uri));
        }

        #endregion

        #region Element values

        /// <summary>
        /// Text of the element; null when it is xsi:nil.
        /// </summary>
        public string ReadStringElement(XmlNamespace xmlNamespace, string elementName)
        {
            return ReadElementText(xmlNamespace, elementName);
        }

        public bool? ReadBooleanElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (bool?)null : XmlConvert.ToBoolean(text);
        }

        /// <summary>
        /// An empty or nil element reads as false.
        /// </summary>
        public bool ReadBooleanElementWithDefault(XmlNamespace xmlNamespace, string elementName)
        {
            return ReadBooleanElement(xmlNamespace, elementName) ?? false;
        }

        public Guid ReadGuidStartsWithGElement(XmlNamespace xmlNamespace, string elementName)
        {
            return ParseGuidStartsWithG(ReadElementText(xmlNamespace, elementName));
        }

        /// <summary>
        /// Parses the enum member name(s) written by the writer; an empty or nil element gives the
        /// enum's default.
        /// </summary>
        public T ReadEnumElement<T>(XmlNamespace xmlNamespace, string elementName) where T : struct
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? default(T) : (T)Enum.Parse(typeof(T), text);
        }

        public byte? ReadByteElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (byte?)null : byte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public short? ReadInt16Element(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (short?)null : short.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public int? ReadInt32Element(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (int?)null : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public long? ReadInt64Element(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (long?)null : long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts the invariant text the writer produces ("Infinity") and the XML forms ("INF").
        /// </summary>
        public float? ReadFloatElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            if (text == null)
                return null;

            float value;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : XmlConvert.ToSingle(text);
        }

        public double? ReadDoubleElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            if (text == null)
                return null;

            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : XmlConvert.ToDouble(text);
        }

        public decimal? ReadDecimalElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (decimal?)null : decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts the invariant text the writer produces and ISO 8601 (xsd:dateTime).
        /// </summary>
        public DateTime? ReadDateTimeElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Accepts the invariant text the writer produces ("1.02:03:04") and xsd:duration ("P1D").
        /// </summary>
        public TimeSpan? ReadTimeSpanElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            if (text == null)
                return null;

            TimeSpan value;
            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value) ? value : XmlConvert.ToTimeSpan(text);
        }

        public CultureInfo ReadCultureInfoElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? null : CultureInfo.GetCultureInfo(text);
        }

        /// <summary>
        /// Base64 content; an empty element gives an empty array, a nil one null.
        /// </summary>
        public byte[] ReadBinaryElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadElementText(xmlNamespace, elementName);
            return text == null ? null : Convert.FromBase64String(text);
        }

        public Uri ReadUriElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            return text == null ? null : new Uri(text, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// Reads the "namespace:name" text of XmlQualifiedName.ToString().
        /// </summary>
        public XmlQualifiedName ReadXmlQualifiedNameElement(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadValueText(xmlNamespace, elementName);
            if (text == null)
                return null;

            int colon = text.LastIndexOf(':');
            return colon < 0 ? new XmlQualifiedName(text) : new XmlQualifiedName(text.Substring(colon + 1), text.Substring(0, colon));
        }

        #endregion

        public void Dispose()
        {
            if (_ownsReader)
                _reader.Close();
        }

        #region Private methods

        private void Reset()
        {
            _entered = false;
            _atEmptyEnd = false;
        }

        private bool IsCurrentElement(XmlNamespace xmlNamespace, string elementName)
        {
            if (xmlNamespace == null)
                throw new ArgumentNullException("xmlNamespace");

            return _reader.LocalName == elementName && _reader.NamespaceURI == xmlNamespace.Uri;
        }

        /// <summary>
        /// Consumes the current element, which must be the named one, and returns its text; null
        /// when it is xsi:nil.
        /// </summary>
        private string ReadElementText(XmlNamespace xmlNamespace, string elementName)
        {
            _reader.MoveToElement();
            if (!_entered && !_atEmptyEnd)
                _reader.MoveToContent();

            if (_reader.NodeType != XmlNodeType.Element || !IsCurrentElement(xmlNamespace, elementName))
                throw new SerializationException(string.Format(CultureInfo.InvariantCulture,
                    "The '{0}' element was expected, but '{1}' was found.", elementName, _reader.Name));

            Reset();
            string nil = _reader.GetAttribute(NilAttribute, XmlNamespace.Xsi.Uri);
            if (nil != null && XmlConvert.ToBoolean(nil))
            {
                _reader.Skip();
                return null;
            }

            return _reader.ReadElementContentAsString();
        }

        /// <summary>
        /// Like ReadElementText, but an empty element gives null too.
        /// </summary>
        private string ReadValueText(XmlNamespace xmlNamespace, string elementName)
        {
            string text = ReadElementText(xmlNamespace, elementName);
            if (text == null)
                return null;

            text = text.Trim();
            return text.Length == 0 ? null : text;
        }

        private static Guid ParseGuidStartsWithG(string text)
        {
            if (text == null)
                throw new SerializationException("A guid value is missing.");

            text = text.Trim();
            if (text.StartsWith("G", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(1);

            return new Guid(text);
        }

        #endregion
    }
}
