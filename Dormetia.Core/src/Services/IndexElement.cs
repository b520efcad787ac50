/*
 * Carries a set of descriptive strings as plain settable properties, with no validation or
 * behaviour of its own.
 */
using System;


namespace Dormetia.Core.Services
{
    public class IndexElement
    {
        /// <summary>
        /// Each of these auto-properties starts as null until a caller assigns it, so readers must
        /// handle unset values.
        /// </summary>
        public string Id { get; set; }
        public string File { get; set; }
        public string XmlFile { get; set; }
        public string Folder { get; set; }
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string ObjectName { get; set; }
        public string SourceName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ElementKind { get; set; }
    }
}
