/*
 * Wraps an XmlWriter with namespace-aware helpers that surrogates use to write the semantic model
 * as XML. Before writing an element or attribute, each helper asks IsDeclared whether the
 * namespace's prefix is already bound to its URI in the writer's current scope. If it is, the
 * helper writes without a URI and the existing binding applies; if not, it passes both prefix and
 * URI so the XmlWriter declares the namespace itself. The IfNotDefault overloads drop null, empty,
 * false, zero, Guid.Empty and lowest enum values, and the non-string ones funnel into the string
 * form. Text uses the invariant culture, enums their names and doubles round-trip form, so output
 * never follows the thread's culture.
 */
using System;
using System.Globalization;
using System.Xml;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    /// <summary>
    /// The teminal-level object that serialize a semantic model.
    /// </summary>
    public sealed class LancerXmlWriter
    {
        /// <summary>
        /// Underlying writer that receives all output; its WriteState and in-scope namespace
        /// bindings decide what WriteNamespace allows and what IsDeclared returns.
        /// </summary>
        private readonly XmlWriter _writer;

        /// <summary>
        /// Initializes a new instance of the <see cref="LancerXmlWriter"/> class.
        /// </summary>
        /// <param name="writer">A xml writer implementation.</param>
        internal LancerXmlWriter(XmlWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            _writer = writer;
        }

        /// <summary>
        /// Gives callers the raw writer for output this class has no helper for; writes made
        /// through it skip the prefix checks done here.
        /// </summary>
        public XmlWriter XmlWriter
        {
            get { return _writer; }
        }

        /// <summary>
        /// Emits xmlns:prefix="uri" on the element that is open. It must come straight after
        /// WriteStartElement, before any content or child, while the writer is still inside the
        /// start tag; at any other point it throws InvalidOperationException and writes nothing.
        /// </summary>
        public void WriteNamespace(XmlNamespace xmlNamespace)
        {
            if (xmlNamespace == null)
                throw new ArgumentNullException("xmlNamespace");

            if (_writer.WriteState == WriteState.Element)
                _writer.WriteAttributeString("xmlns", xmlNamespace.Prefix, null, xmlNamespace.Uri);
            else
                throw new InvalidOperationException("Definition of the xml namespace is allowed only while declaring the element.");
        }

        /// <summary>
        /// If the prefix is already bound to the URI, only the local name and URI are passed, so
        /// the existing binding is reused and no new xmlns attribute appears. Otherwise the prefix
        /// is passed too and the XmlWriter adds the declaration on this element. A null namespace
        /// throws from IsDeclared.
        /// </summary>
        public void WriteStartElement(XmlNamespace xmlNamespace, string elementName)
        {
            if (IsDeclared(xmlNamespace))
            {
                _writer.WriteStartElement(elementName, xmlNamespace.Uri);
            }
            else
            {
                _writer.WriteStartElement(xmlNamespace.Prefix, elementName, xmlNamespace.Uri);
            }
        }

        public void WriteComment(string comment)
        {
            _writer.WriteComment(comment);
        }

        public void WriteEndElement()
        {
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Null and "" both produce no element at all, so a reader sees the property as absent
        /// rather than empty.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                WriteElement(xmlNamespace, elementName, value);
            }
        }

        /// <summary>
        /// Null is skipped; anything else is converted with the invariant culture and handed to the
        /// string overload, so a value whose text comes out empty is skipped as well.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, object value)
        {
            if (value != null)
            {
                WriteElementIfNotDefault(xmlNamespace, elementName, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Only true is written, as "true"; false, the default, produces no element.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, bool value)
        {
            if (value != default(bool))
            {
                WriteElementIfNotDefault(xmlNamespace, elementName, XmlConvert.ToString(value));
            }
        }

        /// <summary>
        /// Zero is skipped; for example 42 is written as "42" and -5 as "-5", with no
        /// culture-specific signs or grouping.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, int value)
        {
            if (value != default(int))
            {
                WriteElementIfNotDefault(xmlNamespace, elementName, value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Guid.Empty is skipped; other values are written in the standard hyphenated form, without
        /// the leading G that WriteGuidStartsWithGElement adds.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, Guid value)
        {
            if (value != Guid.Empty)
            {
                WriteElementIfNotDefault(xmlNamespace, elementName, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Null throws ArgumentNullException rather than being skipped like the other
        /// reference-type overloads.
        /// </summary>
        public void WriteElementIfNotDefault(XmlNamespace xmlNamespace, string elementName, Enum value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // Enum.GetValues sorts members by unsigned underlying value, so element 0 is the
            // smallest such value, which for an enum starting at zero is its zero member. That
            // value is skipped; any other is written under the name ToText finds.
            if (!value.Equals(Enum.GetValues(value.GetType()).GetValue(0)))
            {
                WriteElement(xmlNamespace, elementName, ToText(value));
            }
        }

        /// <summary>
        /// WriteValue throws ArgumentNullException for a null string, by which point the start tag
        /// has already been written.
        /// </summary>
        public void WriteElement(XmlNamespace xmlNamespace, string elementName, string value)
        {
            WriteStartElement(xmlNamespace, elementName);
            WriteValue(value);
            WriteEndElement();
        }

        /// <summary>
        /// The double goes through WriteValue(double), so it is written in round-trip form and
        /// parses back to the same value.
        /// </summary>
        public void WriteElement(XmlNamespace xmlNamespace, string elementName, double value)
        {
            WriteStartElement(xmlNamespace, elementName);
            WriteValue(value);
            WriteEndElement();
        }

        /// <summary>
        /// The bytes are written base64-encoded as the element's text; a null array throws after
        /// the start tag has been written.
        /// </summary>
        public void WriteElement(XmlNamespace xmlNamespace, string elementName, byte[] value)
        {
            WriteStartElement(xmlNamespace, elementName);
            WriteValue(value);
            WriteEndElement();
        }

        /// <summary>
        /// Goes through WriteValue(object): null becomes an xsi:nil="true" attribute on an empty
        /// element instead of an exception, a bool becomes "true" or "false", and an enum becomes
        /// its name.
        /// </summary>
        public void WriteElement(XmlNamespace xmlNamespace, string elementName, object value)
        {
            WriteStartElement(xmlNamespace, elementName);
            WriteValue(value);
            WriteEndElement();
        }

        /// <summary>
        /// The Guid is written as text prefixed with G, e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301
        /// becomes "G3f2504e0-4f89-11d3-9a0c-0305e82c3301"; unlike WriteElementIfNotDefault,
        /// Guid.Empty is written too.
        /// </summary>
        public void WriteGuidStartsWithGElement(XmlNamespace xmlNamespace, string elementName, Guid value)
        {
            WriteStartElement(xmlNamespace, elementName);
            WriteValue('G' + Convert.ToString(value, CultureInfo.InvariantCulture));
            WriteEndElement();
        }

        /// <summary>
        /// When the prefix is bound to the URI, a null namespace is passed and the writer resolves
        /// the prefix from scope; otherwise the URI is passed and the XmlWriter declares it. Like
        /// any attribute, this needs the start tag to be open.
        /// </summary>
        public void WriteAttribute(XmlNamespace xmlNamespace, string attributeName, string value)
        {
            if (IsDeclared(xmlNamespace))
            {
                _writer.WriteAttributeString(xmlNamespace.Prefix, attributeName, null, value);
            }
            else
            {
                _writer.WriteAttributeString(xmlNamespace.Prefix, attributeName, xmlNamespace.Uri, value);
            }
        }

        /// <summary>
        /// Writes an attribute whose value is a qualified name in a second namespace. If that
        /// namespace's prefix is bound, the value is "prefix:value", e.g. prefix "sm" and value
        /// "Measure" give "sm:Measure"; otherwise its URI takes the prefix's place as "uri:value".
        /// The attribute's own namespace is handled as in WriteAttribute.
        /// </summary>
        public void WriteAttributeWithAnotherNamespaceValue(XmlNamespace xmlNamespace, string attributeName, XmlNamespace valueXmlNamespace, string value)
        {
            string attributeValue;
            if (IsDeclared(valueXmlNamespace))
            {
                attributeValue = string.Join(":", valueXmlNamespace.Prefix, value);
            }
            else
            {
                attributeValue = string.Join(":", valueXmlNamespace.Uri, value);
            }

            if (IsDeclared(xmlNamespace))
            {
                _writer.WriteAttributeString(xmlNamespace.Prefix, attributeName, null, attributeValue);
            }
            else
            {
                _writer.WriteAttributeString(xmlNamespace.Prefix, attributeName, xmlNamespace.Uri, attributeValue);
            }
        }

        /// <summary>
        /// Null throws ArgumentNullException; other values are converted with the invariant culture
        /// and written through the string overload.
        /// </summary>
        public void WriteAttribute(XmlNamespace xmlNamespace, string attributeName, object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            WriteAttribute(xmlNamespace, attributeName, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void WriteAttributeWithAnotherNamespaceValue(XmlNamespace xmlNamespace, string attributeName, XmlNamespace valueXmlNamespace, object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            WriteAttributeWithAnotherNamespaceValue(xmlNamespace, attributeName, valueXmlNamespace, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void WriteAttributeIfNotDefault(XmlNamespace xmlNamespace, string attributeName, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                WriteAttribute(xmlNamespace, attributeName, value);
            }
        }

        /// <summary>
        /// Same G-prefixed Guid text as WriteGuidStartsWithGElement, but as an attribute value on
        /// the open start tag.
        /// </summary>
        public void WriteGuidStartsWithGAttribute(XmlNamespace xmlNamespace, string attributeName, Guid value)
        {
            WriteAttribute(xmlNamespace, attributeName, 'G' + Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// XmlConvert gives the lowercase "true" and "false" that XML Schema expects, not
        /// bool.ToString's "True" and "False".
        /// </summary>
        public void WriteValue(bool value)
        {
            _writer.WriteString(XmlConvert.ToString(value));
        }

        public void WriteValue(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            _writer.WriteString(value);
        }

        /// <summary>
        /// The "R" format with the invariant culture writes 0.1 as "0.1", always with '.' as the
        /// decimal separator, and the text parses back to the same double.
        /// </summary>
        public void WriteValue(double value)
        {
            _writer.WriteString(value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null throws ArgumentNullException; an empty array writes no content.
        /// </summary>
        public void WriteValue(byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // WriteBase64 do base64Encode and Escaping;
            _writer.WriteBase64(value, 0, value.Length);
        }

        /// <summary>
        /// The order of checks matters: null must be handled before GetType is called, and bool
        /// before ToText, because Convert.ToString(true) would give "True".
        /// </summary>
        public void WriteValue(object value)
        {
            if (value == null)
            {
                // The nil attribute can only be added while the start tag is still open, as it is
                // when WriteElement(object) calls here right after WriteStartElement; the writer
                // chooses a prefix for the XSI namespace.
                _writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                return;
            }

            if (value.GetType().IsPrimitive && value is bool)
            {
                WriteValue((bool)value);
                return;
            }

            _writer.WriteString(ToText(value));
        }

        /// <summary>
        /// An enum value is written under the first name declared for it: the enums also carry
        /// other names for some values (the names the management pages use), and Enum.ToString
        /// may pick any of them.
        /// </summary>
        private static string ToText(object value)
        {
            if (value is Enum)
            {
                foreach (var field in value.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    // GetValue(null) returns the member boxed as the enum type, so Equals matches
                    // on both type and value; if no member matches, as with a combination of
                    // flags, the loop ends and the fallback below is used.
                    if (field.GetValue(null).Equals(value))
                        return field.Name;
                }
            }
            // Non-enum values and unmatched enums are converted with the invariant culture, so
            // numbers and dates do not follow the thread's culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Check that namespace has the same prefix as declared
        // If yes, then returns True
        private bool IsDeclared(XmlNamespace xmlNamespace)
        {
            if (xmlNamespace == null)
                throw new ArgumentNullException("xmlNamespace");
            // LookupPrefix returns the prefix in scope for the URI, or null if none, so a URI
            // bound under a different prefix counts as not declared.
            if (xmlNamespace.Prefix == _writer.LookupPrefix(xmlNamespace.Uri))
                return true;
            return false;
        }
    }
}
