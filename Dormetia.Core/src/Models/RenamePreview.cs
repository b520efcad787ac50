/*
 * Describes the effect of renaming a file: the old and new file, optional old and new ids, and for
 * each referencing file its number of occurrences.
 */
using System.Collections.Generic;

namespace Dormetia.Core.Models
{
    /// <summary>
    /// Beschreibt die Vorkommen in einer referenzierenden Datei.
    /// </summary>
    public sealed class RenameReference
    {
        public string File { get; set; }
        public int OccurrenceCount { get; set; }
        public bool ExcatMatch { get; set; }
    }

    /// <summary>
    /// Ergebnisliste zum Umbenennungsrisiko inkl. alter/neuer Datei-ID.
    /// </summary>
    public sealed class RenamePreview
    {
        public RenamePreview(string oldFile, string newFile, IReadOnlyList<RenameReference> references, string oldId = null, string newId = null)
        {
            OldFile = oldFile;
            NewFile = newFile;
            // A null list becomes empty, so References is never null and can be enumerated
            // directly.
            References = references ?? new List<RenameReference>();
            OldId = oldId;
            NewId = newId;
        }

        public string OldFile { get; }
        public string NewFile { get; }
        public IReadOnlyList<RenameReference> References { get; }
        /// <summary>
        /// Unlike the other properties, the ids can be changed after construction.
        /// </summary>
        public string OldId { get; set; }
        public string NewId { get; set; }
    }
}
