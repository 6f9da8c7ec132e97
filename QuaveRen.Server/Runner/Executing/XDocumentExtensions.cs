/*
 * XDocumentExtensions walks a path of element names from a container. One method creates any
 * missing elements along the path; the other returns null when any step is missing.
 */
using System.Linq;
using System.Xml.Linq;

namespace QuaveRen.Server.Runner.Executing
{
    internal static class XDocumentExtensions
    {
        public static XContainer GetOrCreateElement(this XContainer xdoc, params XName[] pathElement)
        {
            // An empty path returns the container itself, which also ends the recursion.
            if (pathElement.Length == 0)
                return xdoc;

            // Only the first matching child is followed, so with <r><a/><a/></r> and path a, b,
            // the element b is created under the first a.
            var elem = xdoc.Elements(pathElement[0]).FirstOrDefault();
            if (elem == null)
                xdoc.Add(elem = new XElement(pathElement[0]));

            return GetOrCreateElement(elem, pathElement.Skip(1).ToArray());
        }

        public static XContainer GetElement(this XContainer xdoc, params XName[] pathElements)
        {
            if (pathElements == null)
                throw new System.ArgumentNullException(nameof(pathElements));

            // An empty path returns xdoc, and the null-conditional call carries a null result
            // through the remaining steps.
            return pathElements.Aggregate(xdoc, (current, name) => current?.Elements(name).FirstOrDefault());
        }
    }
}
