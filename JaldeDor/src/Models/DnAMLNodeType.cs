/*
 * Lists node kinds; Root, the first member, is the enum's default value.
 */
namespace JaldeDor.Models;
public enum DnAMLNodeType
{
    Root,
    Folder,
    Source,
    Schema,
    Catalog,
    Object,
    Glossary
}
