using System;
using System.Xml.Linq;

namespace Custom
{
    /// <summary>
    /// Contains extension methods for XElement.
    /// </summary>
    internal static class XElementExtension
    {
        /// <summary>
        /// Gets the attribute of the XElement
        /// </summary>
        /// <param name="element">An XElement object</param>
        /// <param name="name">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static string GetAttribute(this XElement element, string name)
        {
            var attribute = element.Attribute(name);
            if (attribute == null)
            {
                // A missing attribute is treated as a malformed document and always throws.
                throw new Exception("Expected attribute was not found.");
            }

            return attribute.Value;
        }

        /// <summary>
        /// Gets a child element
        /// </summary>
        /// <param name="element">An XElement object</param>
        /// <param name="name">Element name</param>
        /// <returns>Child element</returns>
        public static XElement GetElement(this XElement element, string name)
        {
            // A missing child is created empty and appended, so this call changes the tree it
            // reads.
            XElement elem = element.Element(name);
            if (elem == null)
            {
                elem = new XElement(name);
                element.Add(elem);
            }

            return elem;
        }
    }
}
