/*
 * Node kinds in a DnAML tree; Root stands for the solution.
 */
namespace Dormetia.Core.Models;

public enum DnAMLNodeType
{
    Root,       // Solution
    Folder,
    Source,
    Schema,
    Catalog,
    Object,
    Glossary
}
