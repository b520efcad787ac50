/*
 * Holds a language name and file path as plain properties.
 */
using System.Configuration;

namespace Dormetia.Core.Models
{
    public class Language : ConfigurationElement
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
