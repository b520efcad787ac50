/*
 * Represents one metadata object with an id, a schema name, an object name, a color and its list
 * of columns. Columns are reached only through MetadataColumns, which is null until assigned. The
 * order of the list is not tied to each column's Ordinal, so callers that need ordinal order must
 * sort.
 */
using System.Collections.Generic;

namespace Metadata2MSAGL
{
    internal class MetadataObject
    {
        private string _objectId;
        private string _schemaName;
        private string _objectName;
        private string _color;
        private List<MetadataColumn> _metadataColumns;

        internal string ObjectId
        {
            get
            {
                return _objectId;
            }
            set
            {
                if(_objectId != value)
                {
                    _objectId = value;
                }
            }
        }
        internal string SchemaName
        {
            get
            {
                return _schemaName;
            }
            set
            {
                if(_schemaName != value)
                {
                    _schemaName = value;
                }
            }
        }
        internal string ObjectName
        {
            get
            {
                return _objectName;
            }
            set
            {
                // String != compares contents, so assigning an equal name keeps the existing
                // string. Since there is no other side effect, the result is the same as a plain
                // assignment.
                if(_objectName!= value)
                {
                    _objectName= value;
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
        internal List<MetadataColumn>MetadataColumns
        {
            get
            {
                return _metadataColumns;
            }
            set
            {
                if(_metadataColumns != value)
                {
                    _metadataColumns = value;
                }
            }
        }
    }
}
