/*
 * Holds a theme's name and path as a configuration element.
 */
using System.Configuration;

namespace Dormetia.Core.Models;

public class Theme : ConfigurationElement
{
    public string? Name { get; set; }
    public string? Path { get; set; }
}
