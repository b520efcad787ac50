/*
 * Attribute helpers for the XmlDocument DOM: lookups that compare local names without regard to
 * case, optionally together with the namespace, and copying of attributes from one element onto
 * another. The lookups scan attributes in order and return the first match. The copy methods add
 * or overwrite by exact local name plus namespace URI, which is stricter than the lookups, and
 * never remove attributes from the target.
 */
using System.Xml;

namespace Utilities
{
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// Versucht, ein Attribut anhand seines LocalName case-insensitiv zu finden (ohne Namespace).
        /// </summary>
        public static XmlAttribute? GetAttributeIgnoreCase(this XmlNode node, string localName)
        {
            // A null node, or a node without an attribute collection such as a text node, gives
            // null. The namespace is ignored, so with both p:id and Id present, whichever comes
            // first in attribute order is returned.
            if (node?.Attributes == null)
                return null;

            foreach (XmlAttribute attr in node.Attributes)
            {
                // Namespace-los, d. h. wir vergleichen nur den LocalName (z. B. "Id")
                if (string.Equals(attr.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                {
                    return attr;
                }
            }

            return null;
        }

        /// <summary>
        /// Prüft, ob ein Node (z. B. Element) ein bestimmtes Attribut (ohne Namespace, case-insensitiv) besitzt.
        /// </summary>
        public static bool HasAttributeIgnoreCase(this XmlNode node, string localName)
        {
            // A null node reports false, because the lookup it calls checks for null.
            return node.GetAttributeIgnoreCase(localName) != null;
        }

        /// <summary>
        /// Liefert den Wert des gesuchten Attributs, case-insensitiv (ohne Namespace).
        /// </summary>
        public static string? GetAttributeValueIgnoreCase(this XmlNode node, string localName)
        {
            // A missing attribute gives null; an attribute that is present but empty gives the
            // empty string.
            var attr = node.GetAttributeIgnoreCase(localName);
            return attr?.Value;
        }

        /// <summary>
        /// Variante, die Namespace-fähig ist; der LocalName wird case-insensitiv verglichen.
        /// </summary>
        public static XmlAttribute? GetAttributeIgnoreCase(this XmlNode node, string localName, string namespaceUri)
        {
            if (node?.Attributes == null)
                return null;

            foreach (XmlAttribute attr in node.Attributes)
            {
                // Prüfe LocalName (case-insensitiv) + Namespace
                if (string.Equals(attr.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                {
                    // A null namespace on either side counts as the empty string, so null and ""
                    // both match attributes without a namespace. The URI itself is compared
                    // exactly.
                    if (string.Equals(attr.NamespaceURI ?? string.Empty,
                                      namespaceUri ?? string.Empty,
                                      StringComparison.Ordinal))
                    {
                        return attr;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Kopiert/aktualisiert die Attribute von <paramref name="referenceNode"/> in <paramref name="node"/>.
        /// Existiert ein Attribut mit gleichem (NamespaceURI + LocalName) bereits in node, wird der Wert überschrieben.
        /// Andernfalls wird das Attribut neu angelegt.
        /// </summary>
        /// <param name="node">Zielknoten, dessen Attribute aktualisiert/erweitert werden.</param>
        /// <param name="referenceNode">Referenzknoten, aus dem die Attribute stammen.</param>
        public static void CopyAttributesAddOrUpdate(this XmlNode node, XmlNode referenceNode)
        {
            if (referenceNode == null || node == null)
                throw new ArgumentNullException("referenceNode/node darf nicht null sein.");

            XmlElement? referenceElem = referenceNode as XmlElement;
            XmlElement? objectElem = node as XmlElement;
            if (referenceElem == null || objectElem == null)
                throw new ArgumentException("Beide Nodes müssen vom Typ XmlElement sein.");

            foreach (XmlAttribute refAttr in referenceElem.Attributes)
            {
                // GetAttributeNode matches local name and namespace URI exactly, with case, unlike
                // the IgnoreCase lookups. A reference "Id" next to a target "id" therefore ends up
                // as a second attribute.
                var existingAttr = objectElem.GetAttributeNode(refAttr.LocalName, refAttr.NamespaceURI);

                if (existingAttr == null)
                {
                    // The attribute is created by the target's owner document, so it can be
                    // appended even when the reference element lives in another document. Prefix,
                    // local name and namespace are carried over.
                    XmlAttribute newAttr = objectElem.OwnerDocument!
                        .CreateAttribute(refAttr.Prefix, refAttr.LocalName, refAttr.NamespaceURI);

                    newAttr.Value = refAttr.Value;
                    objectElem.Attributes.Append(newAttr);
                }
                else if (existingAttr.Value != refAttr.Value)
                {
                    // Values are written only when they differ, which leaves equal attributes
                    // untouched.
                    existingAttr.Value = refAttr.Value;
                }
            }
        }

        public static void CopyAttributesAddOrUpdate(this XmlNode node, XmlNode referenceNode, IEnumerable<string>? excludeNames)
        {
            // Names are matched ordinally against each reference attribute's LocalName, and null
            // excludes nothing. Example: excluding "Id" skips both Id and x:Id.
            var set = excludeNames != null ? new HashSet<string>(excludeNames, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
            CopyAttributesAddOrUpdate(node, referenceNode, set, null);
        }

        /// <summary>
        /// Kopiert/aktualisiert alle Attribute von <paramref name="referenceNode"/> in <paramref name="node"/>.
        /// Existiert bereits ein Attribut mit gleichem LocalName+NamespaceURI, wird der Wert überschrieben,
        /// sonst neu angelegt.
        /// </summary>
        /// <param name="node">Zielknoten, dessen Attribute aktualisiert/erweitert werden.</param>
        /// <param name="referenceNode">Referenzknoten, aus dem die Attribute stammen.</param>
        public static void CopyAttributesAddOrUpdate(this XmlNode node, XmlNode referenceNode, ISet<string>? excludeLocalNames, ISet<string>? excludeQualifiedNames)
        {
            // Same flow as the two-argument overload, with the exclusion filter applied before
            // each lookup.
            if (referenceNode == null || node == null)
                throw new ArgumentNullException("referenceObject/objectNode darf nicht null sein.");

            // XmlElement casten, um direkt auf .Attributes zugreifen zu können
            XmlElement? referenceElem = referenceNode as XmlElement;
            XmlElement? objectElem = node as XmlElement;
            if (referenceElem == null || objectElem == null)
                throw new ArgumentException("Beide Nodes müssen vom Typ XmlElement sein.");

            // 1. Über alle Attribute des Reference-Elements iterieren
            foreach (XmlAttribute refAttr in referenceElem.Attributes)
            {
                // Prüfen, ob das Attribut ausgeschlossen werden soll
                bool excludeByLocalName = excludeLocalNames != null && excludeLocalNames.Contains(refAttr.LocalName);
                // The qualified set matches Name, prefix included, so "x:Id" excludes only that
                // prefixed form, while "Id" in the local-name set excludes every prefix. Either
                // set may be null.
                bool excludeByQualifiedName = excludeQualifiedNames != null && excludeQualifiedNames.Contains(refAttr.Name);
                if (excludeByLocalName || excludeByQualifiedName)
                    continue;

                // 2. Vorhandenes Attribut mit gleichem LocalName & NamespaceURI in objectNode holen
                var existingAttr = objectElem.GetAttributeNode(refAttr.LocalName, refAttr.NamespaceURI);

                // 3. Falls nicht vorhanden, ein neues erstellen
                if (existingAttr == null)
                {
                    // Achtung: Der Prefix muss korrekt sein, falls Namespaces im Spiel sind (XmlDocument arbeitet mit Prefix + Namespace).
                    XmlAttribute newAttr = objectElem.OwnerDocument!
                        .CreateAttribute(refAttr.Prefix, refAttr.LocalName, refAttr.NamespaceURI);

                    newAttr.Value = refAttr.Value;
                    objectElem.Attributes.Append(newAttr);
                }
                else
                {
                    // 4. Falls vorhanden, Wert überschreiben, falls der Wert verschieden ist
                    if (existingAttr.Value != refAttr.Value)
                    {
                        existingAttr.Value = refAttr.Value;
                    }
                }
            }
        }
    }
}
