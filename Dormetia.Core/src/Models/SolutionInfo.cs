namespace Dormetia.Core.Models
{
    /// <summary>
    /// A registered solution: its name and the folder that holds it.
    /// </summary>
    public sealed record SolutionInfo(string Name, string MainSolutionPath);
}
