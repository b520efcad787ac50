using System;
using System.IO;
using System.Xml.Serialization;

namespace JaldeDor.Data
{
    /// <summary>
    /// Represents a metadata element in the search index.
    /// </summary>
    public class IndexElement
    {
        /// <summary>
        /// Unique ID of the element.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Path to the source metadata file.
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Path to the XML file with metadata definition.
        /// </summary>
        public string XmlFile { get; set; }

        /// <summary>
        /// Metadata folder.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// Database or file catalog.
        /// </summary>
        public string Catalog { get; set; }

        /// <summary>
        /// Database schema.
        /// </summary>
        public string Schema { get; set; }

        /// <summary>
        /// Object name.
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// Metadata file connector name.
        /// </summary>
        public string SourceName { get; set; }

        /// <summary>
        /// Name of the metadata element.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the metadata element.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Kind of the element.
        /// </summary>
        public string ElementKind { get; set; }
    }
}
