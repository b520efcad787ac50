/*
 * Describes one column of a metadata object: its id, name, position, data type, nullability, key
 * flags and a color. Its only behavior is that setting IsPK or IsBK to true also sets IsKey to
 * true.
 */
namespace Metadata2MSAGL
{
    internal class MetadataColumn
    {
        /// <summary>
        /// Name and data type start as empty strings rather than null, so they can be concatenated
        /// or measured without a null check; ColumnId and Color start null.
        /// </summary>
        private string _columnName = "";
        private string _dataTypeName = "";
        private string _columnId;
        /// <summary>
        /// Ordinal defaults to 0 when never set, and no range or uniqueness is enforced on it.
        /// </summary>
        private int _ordinal;
        private bool _isNullable;
        private bool _isPK;
        private bool _isBK;
        private bool _isKey;
        private string _color;

        internal string ColumnId
        {
            get
            {
                return _columnId;
            }
            set
            {
                if(_columnId != value)
                {
                    _columnId = value;
                }
            }
        }
        internal string ColumnName
        {
            get
            {
                return _columnName;
            }
            set
            {
                if(_columnName != value)
                {
                    _columnName = value;
                }
            }
        }
        internal int Ordinal
        {
            get
            {
                return _ordinal;
            }
            set
            {
                if(_ordinal != value)
                {
                    _ordinal= value;
                }
            }
        }
        internal string DataTypeName
        {
            get
            {
                return _dataTypeName;
            }
            set
            {
                if(_dataTypeName != value)
                {
                    _dataTypeName = value;
                }
            }
        }
        internal bool IsNullable
        {
            get
            {
                return _isNullable;
            }
            set
            {
                if(_isNullable != value)
                {
                    _isNullable = value;
                }
            }
        }
        internal bool IsPK
        {
            get
            {
                return _isPK;
            }
            set
            {
                if(_isPK != value)
                {
                    _isPK = value;

                    // Only a false-to-true change reaches this point. Setting IsPK back to false
                    // leaves IsKey unchanged, so after IsPK=true then IsPK=false, IsKey is still
                    // true. Setting IsPK to true again while it is already true skips this block:
                    // after IsPK=true, IsKey=false, IsPK=true, IsKey stays false.
                    if(_isPK)
                    {
                        _isKey = true;
                    }
                }
            }
        }

        internal bool IsBK
        {
            get
            {
                return _isBK;
            }
            set
            {
                if(_isBK != value)
                {
                    _isBK = value;

                    // This follows the same rule as IsPK: a false-to-true change forces IsKey
                    // true, and clearing IsBK does not reset IsKey.
                    if(_isBK)
                        _isKey = true;
                }
            }
        }
        internal bool IsKey
        {
            get
            {
                return _isKey;
            }
            // IsKey can be written directly. It can be true while IsPK and IsBK are both false, or
            // false while one of them is true.
            set
            {
                if(_isKey != value)
                {
                    _isKey = value;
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
    }
}
