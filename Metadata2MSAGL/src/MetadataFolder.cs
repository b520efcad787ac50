/*
 * Groups metadata objects under a folder with an id, a name and a color. The object list starts
 * null and changes only by assignment. Items are added through the returned List itself, so a
 * change made by one holder of that list is seen by every other holder.
 */
using System.Collections.Generic;

namespace Metadata2MSAGL
{
    internal class MetadataFolder
    {
        private string _folderId;
        private string _folderName;
        private string _color;
        /// <summary>
        /// This list holds references to MetadataObject instances. Nothing here stops the same
        /// object from sitting in several folder or source lists at once.
        /// </summary>
        private List<MetadataObject> _metadataObjects;

        internal string FolderId
        {
            get
            {
                return _folderId;
            }
            set
            {
                if(_folderId != value)
                {
                    _folderId = value;
                }
            }
        }
        internal string FolderName
        {
            get
            {
                return _folderName;
            }
            set
            {
                if(_folderName != value)
                {
                    _folderName = value;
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
