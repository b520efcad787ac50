/*
 * Pulls identifiers and small subtrees out of XML text with LINQ to XML. Each public method parses
 * its string with XElement.Parse, so malformed input surfaces as the parser's exception. The one
 * exception is ExtractRootAttributes, which swallows every failure and returns an empty
 * dictionary. The recursive helpers share one rule: an element whose local name is "Object"
 * (compared with the current culture, ignoring case) is a leaf for ID collection, so a nested
 * object is never reported on its own. Freeze detection walks the whole subtree of an object but
 * skips any element named in ExcludedNames, together with everything under it.
 */
using System.Xml.Linq;

namespace Utilities
{
    public class XmlExtractor
    {
        /// <summary>
        /// Elements with these local names, matched ordinally without regard to case, are cut off
        /// from the Freeze search along with their entire subtree.
        /// </summary>
        private static readonly HashSet<string> ExcludedNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Origins",
            "Hist",
            "Key"
        };

        /// <summary>
        /// Returns IDs in document order; ExtractIdsRecursive decides which elements contribute and
        /// where the walk stops.
        /// </summary>
        public static List<string> ExtractIds(string xmlString)
        {
            List<string> ids = new List<string>();
            XElement root = XElement.Parse(xmlString);
            ExtractIdsRecursive(root, ids);
            return ids;
        }

        /// <summary>
        /// Returns the Id of each Object element that carries a truthy Freeze flag on itself or on
        /// a descendant that is not excluded.
        /// </summary>
        public static List<string> ExtractFreezedObjectIds(string xmlString)
        {
            List<string> ids = new List<string>();
            XElement root = XElement.Parse(xmlString);
            ExtractFreezedObjectIds(root, ids);
            return ids;
        }

        public static List<string> ExtractObjectIds(string xmlString)
        {
            List<string> ids = new List<string>();
            XElement root = XElement.Parse(xmlString);
            ExtractObjectIds(root, ids);
            return ids;
        }

        /// <summary>
        /// Returns null when the root is not an Object with a non-blank Id. For a Metadata root,
        /// the same applies to its first child.
        /// </summary>
        public static string ExtractObjectId(string xmlString)
        {
            XElement root = XElement.Parse(xmlString);
            return ExtractObjectId(root);
        }

        /// <summary>
        /// Like ExtractObjectId, but an element of any name with a non-blank Id qualifies.
        /// </summary>
        public static string ExtractId(string xmlString)
        {
            XElement root = XElement.Parse(xmlString);
            return ExtractId(root);
        }

        public static XElement? ExtractElementWithChildren(string xmlString, string searchId)
        {
            // DescendantsAndSelf walks in document order, so the first match wins, and that may be
            // the root itself. The attribute name goes through AttributeIgnoreCase, while the Id
            // value is compared with ==, which is ordinal and case-sensitive.
            XElement root = XElement.Parse(xmlString);

            // Suche nach dem Element mit der Id, ignoriere dabei den Groß- und Kleinschreibung.
            var targetElement = root.DescendantsAndSelf()
                                   .FirstOrDefault(e => (string?)e.AttributeIgnoreCase("Id") == searchId);

            if (targetElement == null)
                return null;

            // Erstelle ein neues Wurzelelement basierend auf dem gefundenen Element.
            XElement rootWithId = new XElement(targetElement.Name, targetElement.Attributes());

            // Für jedes "Object"-Kindelement des Zielelements:
            foreach (var child in targetElement.Elements("Object"))
            {
                // Kopiere nur den Namen und alle Attribute des Kindelements.
                XElement newChild = new XElement(child.Name, child.Attributes());

                // Zusätzliche Verarbeitung: Bei "Object"-Elementen werden nun "Column"-Elemente übernommen.
                foreach (var grandChild in child.Elements("Column"))
                {
                    // Only attributes are copied at each level. Text, other child elements and
                    // anything below a Column are dropped. Elements("Object") and
                    // Elements("Column") match the exact name without a namespace.
                    newChild.Add(new XElement(grandChild.Name, grandChild.Attributes()));
                }
                rootWithId.Add(newChild);
            }

            // The result is a new, unparented tree of at most three levels: the target, its Object
            // children, and their Column children.
            return rootWithId;
        }

        /// <summary>
        /// Extrahiert die Namen und Werte aller Attribute vom Root-Element.
        /// Rückgabe ist ein IDictionary&lt;string, string&gt;.
        /// </summary>
        public static IDictionary<string, string> ExtractRootAttributes(string xml)
        {
            // Attributes are keyed by LocalName, so p:Name and Name collide and the later one in
            // attribute order wins. Namespace declarations also appear here, xmlns:p under the key
            // "p".
            var dictionary = new Dictionary<string, string>();

            // Any failure, including null or malformed input, is swallowed and leaves the
            // dictionary empty.
            try
            {
                // XML parsen
                var xDoc = XDocument.Parse(xml);

                // Wurzelelement
                var root = xDoc.Root;
                if (root != null)
                {
                    // Alle Attribute durchsuchen
                    foreach (var attr in root.Attributes())
                    {
                        dictionary[attr.Name.LocalName] = attr.Value ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return dictionary;
        }

        /// <summary>
        /// Preorder walk. An element with an Id contributes its value. One without an Id but named
        /// Metadata contributes that literal name instead. An Object contributes its own Id and
        /// then stops the descent. Example: &lt;Metadata&gt;&lt;Object Id="A"&gt;&lt;Object
        /// Id="B"/&gt;&lt;/Object&gt;&lt;Group Id="G"/&gt;&lt;/Metadata&gt; yields "Metadata", "A",
        /// "G".
        /// </summary>
        private static void ExtractIdsRecursive(XElement element, List<string> ids)
        {
            // Prüfe, ob das aktuelle Element eine "Id" hat
            var idAttribute = element.AttributeIgnoreCase("Id");
            if (idAttribute != null)
            {
                ids.Add(idAttribute.Value);
            }
            // Wenn der Name des Elements "Metadata" ist, hole seinen Namen
            else if (element.Name.LocalName.Equals("Metadata", System.StringComparison.CurrentCultureIgnoreCase))
            {
                ids.Add(element.Name.LocalName); // Fügt z. B. "Metadata" hinzu
            }

            // Wenn das Element "Object" ist, stoppe hier (keine Unterknoten anschauen)
            if (element.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            // Durchlaufe alle Kinder des Elements
            foreach (var child in element.Elements())
            {
                ExtractIdsRecursive(child, ids);
            }
        }

        /// <summary>
        /// Extrahiert die Ids aller Object-Elemente mit Freeze-Attribut
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ids"></param>
        private static void ExtractFreezedObjectIds(XElement element, List<string> ids)
        {
            // Prüfe, ob das aktuelle Element eine "Id" hat und "Object" ist
            var idAttribute = element.AttributeIgnoreCase("Id");
            // The Freeze check runs only for Objects that also carry an Id. An Object without an
            // Id is neither listed nor descended into.
            if (idAttribute != null && element.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                // Prüfe auf Freeze-Attribut im Element oder seinen Unterelementen
                if (HasFreezeAttribute(element))
                {
                    ids.Add(idAttribute.Value);
                }
            }

            // Wenn das aktuelle Element nicht "Object" ist, durchlaufe alle Kinder
            if (!element.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                // Non-Object elements, with or without an Id, are only traversed, so an Object
                // nested under any depth of plain containers is still found.
                foreach (var child in element.Elements())
                {
                    ExtractFreezedObjectIds(child, ids);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns at the first truthy Freeze flag found on the element or
        /// any descendant.
        /// </summary>
        private static bool HasFreezeAttribute(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            // Unterknoten in der Prüfung ignorieren
            if (ExcludedNames.Contains(element.Name.LocalName))
            {
                // An excluded element ends the search for its whole branch, so a Freeze flag
                // inside it never counts.
                return false;
            }

            // Prüfe das Freeze-Attribut – Value muss "1"/"true"/"yes" sein
            var freezeAttribute = element.AttributeIgnoreCase("Freeze");
            if (freezeAttribute != null)
            {
                // Trim lets values such as " True " match. Any other value, such as "0" or
                // "false", lets the search go on to the children.
                var value = freezeAttribute.Value?.Trim();
                if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Prüfe die Unterelemente
            foreach (var child in element.Elements())
            {
                if (HasFreezeAttribute(child))
                {
                    return true;
                }
            }

            return false;
        }

        private static string ExtractObjectId(XElement element)
        {
            string objectName = null;

            XElement node = element;
            // When the root is Metadata, the check moves to its first child node. For
            // <Metadata><Object Id="A"/></Metadata> the node checked is the Object, and the result
            // is "A".
            if (node != null && node.Name.LocalName.Equals("Metadata", System.StringComparison.OrdinalIgnoreCase))
            {
                node = element.FirstNode as XElement;
            }

            // Prüfe, ob das Element ein "Object"-Element ist
            var idAttribute = node.AttributeIgnoreCase("Id");
            if (idAttribute != null && node.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                // A blank or whitespace-only Id yields null rather than the blank string.
                objectName = !string.IsNullOrWhiteSpace(idAttribute.Value)
                    ? idAttribute.Value
                    : null;
            }

            return objectName;
        }

        private static string ExtractId(XElement element)
        {
            string objectName = null;
            XElement node = element;
            // Uses the same Metadata unwrapping as ExtractObjectId but accepts any element name,
            // so <Metadata><Group Id="G"/></Metadata> yields "G".
            if (node != null && node.Name.LocalName.Equals("Metadata", System.StringComparison.OrdinalIgnoreCase))
            {
                node = element.FirstNode as XElement;
            }

            // Prüfe, ob das Element eine "Id" hat
            var idAttribute = node.AttributeIgnoreCase("Id");
            if (idAttribute != null)
            {
                objectName = !string.IsNullOrWhiteSpace(idAttribute.Value)
                    ? idAttribute.Value
                    : null;
            }

            return objectName;
        }

        /// <summary>
        /// Same traversal as ExtractFreezedObjectIds without the Freeze test: every Object with an
        /// Id is listed, and Objects nested inside it are skipped.
        /// </summary>
        private static void ExtractObjectIds(XElement element, List<string> ids)
        {
            // Prüfe, ob das aktuelle Element eine "Id" hat und es ein "Object" ist
            var idAttribute = element.AttributeIgnoreCase("Id");
            if (idAttribute != null && element.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                ids.Add(idAttribute.Value);
            }

            // Wenn das aktuelle Element nicht "Object" ist, durchlaufe alle Kinder
            if (!element.Name.LocalName.Equals("Object", System.StringComparison.CurrentCultureIgnoreCase))
            {
                foreach (var child in element.Elements())
                {
                    ExtractObjectIds(child, ids);
                }
            }
        }
    }
}
