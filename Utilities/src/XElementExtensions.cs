/*
 * Adds case-insensitive attribute lookup to XElement. It returns the first attribute in document
 * order whose local name matches, or null for a null element or when nothing matches.
 */
using System.Xml.Linq;

namespace Utilities
{
    public static class XElementExtensions
    {
        public static XAttribute AttributeIgnoreCase(this XElement element, string localName)
        {
            return element?.Attributes()
                .FirstOrDefault(a => string.Equals(a.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
        }

        public static XAttribute AttributeIgnoreCase(this XElement element, XNamespace ns, string localName)
        {
            // The namespace is compared exactly; a null ns matches only attributes without a
            // namespace.
            return element?.Attributes()
                .FirstOrDefault(a => string.Equals(a.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(a.Name.NamespaceName, ns?.NamespaceName ?? string.Empty, StringComparison.Ordinal));
        }
    }
}
