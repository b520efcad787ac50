/*
 * Records a link between two objects as a pair of id strings, one foreign and one primary. Both
 * are null until set, and nothing checks them against existing ids.
 */
namespace Metadata2MSAGL
{
    internal class MetadataReference
    {
        private string _foreignColumnId;
        private string _primaryColumnId;
        /// <summary>
        /// This property reads and writes the _foreignColumnId field.
        /// </summary>
        internal string ForeignObjectId
        {
            get
            {
                return _foreignColumnId;
            }
            set
            {
                if(_foreignColumnId != value)
                {
                    _foreignColumnId = value;
                }
            }
        }
        internal string PrimaryObjectId
        {
            get
            {
                return _primaryColumnId;
            }
            set
            {
                if(_primaryColumnId != value)
                {
                    _primaryColumnId = value;
                }
            }
        }
    }
}
