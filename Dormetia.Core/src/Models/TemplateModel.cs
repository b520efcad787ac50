/*
 * Describes a local or downloadable template, its metadata and a shortened preview.
 */
namespace Dormetia.Core.Models;

public class TemplateModel
{
    public int? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    public string DownloadUrl { get; set; } = string.Empty;
    public int Downloads { get; set; } = 0;
    public string LocalFolderPath { get; set; } = string.Empty;
    public bool IsLocal { get; set; } = false;
    public bool Partial { get; set; } = false;

    public string? Preview
    {
        get
        {
            // A description over 200 characters becomes its first 200 plus "...", 203 in all; a
            // shorter or null description passes through unchanged.
            return (Description?.Length > 200) ? Description.Substring(0, 200) + "..." : Description;
        }
    }
}
