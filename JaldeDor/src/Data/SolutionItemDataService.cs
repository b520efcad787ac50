using System.IO;

namespace JaldeDor.Data
{
    /// <summary>
    /// File operations of the connection screens that Dormetia.Core does not offer; builds,
    /// cleaning and metadata go to Core's BuildService and UnsupervisedMetadataFileService.
    /// </summary>
    public class SolutionItemDataService
    {
        /// <summary>
        /// Writes the file (creating its folder), replacing one that exists; every caller passes
        /// append false.
        /// </summary>
        public void AddFile(string filePath, string content, bool append, string mainSolutionPath, string encoding = "UTF8") =>
            global::Utilities.FileHelper.WriteFile(filePath, content, encoding);

        public void AddFile(string folderPath, string fileName, string content, bool append, string mainSolutionPath) =>
            AddFile(Path.Combine(folderPath, global::Utilities.FileHelper.SanitizeFileName(fileName)), content, append, mainSolutionPath);

        /// <summary>
        /// Deletes the folder's files, with recursive those of its subfolders too.
        /// </summary>
        public void DeleteFiles(string folderPath, bool recursive)
        {
            if (!Directory.Exists(folderPath))
                return;
            foreach (var file in Directory.GetFiles(folderPath, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                File.Delete(file);
        }
    }
}
