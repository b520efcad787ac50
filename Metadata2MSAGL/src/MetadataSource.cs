/*
 * Groups metadata objects under a source with an id, a name and a color. It has the same shape as
 * MetadataFolder: the object list is null until assigned and is shared by reference with whoever
 * supplied it.
 */
using System.Collections.Generic;

namespace Metadata2MSAGL
{
    internal class MetadataSource
    {
        private string _sourceId;
        private string _sourceName;
        private string _color;
        /// <summary>
        /// An object in this list can also be in a folder's list, and nothing here limits an object
        /// to a single source.
        /// </summary>
        private List<MetadataObject> _metadataObjects;

        internal string SourceId
        {
            get
            {
                return _sourceId;
            }
            set
            {
                if(_sourceId != value)
                {
                    _sourceId = value;
                }
            }
        }
        internal string SourceName
        {
            get
            {
                return _sourceName;
            }
            set
            {
                if(_sourceName != value)
                {
                    _sourceName = value;
                }
            }
        }
        internal string Color
        {
            get
            {
                return _color;
            }
            set
            {
                if(_color != value)
                {
                    _color = value;
                }
            }
        }
        internal List<MetadataObject> MetadataObjects
        {
            get
            {
                return _metadataObjects;
            }
            set
            {
                if(_metadataObjects != value)
                {
                    _metadataObjects = value;
                }
            }
        }
    }
}
