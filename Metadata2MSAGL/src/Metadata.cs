/*
 * Holds a loaded metadata model as four separate lists: objects, references, sources and folders,
 * each behind a plain get/set property. Nothing here creates the lists or links them to each
 * other. Every list stays null until a caller assigns one, so readers must check for null first.
 */
using System.Collections.Generic;

namespace Metadata2MSAGL
{
    internal class Metadata
    {
        /// <summary>
        /// These lists hold references to class instances, so an object stored here and in a source
        /// or folder list is one shared instance, and edits to it show in both places.
        /// </summary>
        private List<MetadataObject> _metadataObjects;
        private List<MetadataReference> _metadataReferences;
        private List<MetadataSource> _metadataSources;
        private List<MetadataFolder> _metadataFolder;

        internal List<MetadataObject> MetadataObjects
        {
            get
            {
                return _metadataObjects;
            }
            set
            {
                // The != on a List compares references, so a different list with identical
                // contents still replaces the old one; assigning the same list changes nothing.
                if(_metadataObjects != value)
                {
                    _metadataObjects = value;
                }
            }
        }
        internal List<MetadataReference> MetadataReferences
        {
            get
            {
                return _metadataReferences;
            }
            set
            {
                if(_metadataReferences != value)
                {
                    _metadataReferences = value;
                }
            }
        }

        internal List<MetadataSource> MetadataSources
        {
            get
            {
                return _metadataSources;
            }
            set
            {
                if(_metadataSources != value)
                {
                    _metadataSources = value;
                }
            }
        }

        internal List<MetadataFolder> MetadataFolder
        {
            get
            {
                return _metadataFolder;
            }
            set
            {
                if(_metadataFolder != value)
                {
                    _metadataFolder = value;
                }
            }
        }
    }
}
