/*
 * Maps a solutions section of the application configuration onto typed classes through
 * System.Configuration. ConfigSolutionConfigSection exposes a collection of ConfigSolution
 * elements, each with a required Name and Path, and the collection keys its elements by Name.
 * SolutionRetriever.GetTheCollection reads the section named SolutionSection from
 * ConfigurationManager and returns its items.
 */
using System;
using System.Configuration;

namespace Dormetia.Core.Models
{
    public class ConfigSolution : ConfigurationElement
    {
        const string solutionname_ = "Name";
        const string path_ = "Path";

        /// <summary>
        /// IsKey marks Name as the element key, matching GetElementKey below.
        /// </summary>
        [ConfigurationProperty(solutionname_, DefaultValue = "", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this[solutionname_]; }
            set { this[solutionname_] = value; }
        }

        [ConfigurationProperty(path_, DefaultValue = "", IsRequired = true)]
        public string Path
        {
            get { return (string)this[path_]; }
            set { this[path_] = value; }
        }
    }

    [ConfigurationCollection(typeof(ConfigSolution))]
    public class ConfigSolutionCollection : ConfigurationElementCollection
    {
        internal const string PropertyName = "Solution";

        protected override ConfigurationElement CreateNewElement()
        {
            return new ConfigSolution();
        }

        /// <summary>
        /// Because the key is Name, Remove and the string indexer find elements by Name, not by
        /// position.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((ConfigSolution)element).Name;
        }

        protected override string ElementName
        {
            get { return PropertyName; }
        }

        protected override bool IsElementName(string elementName)
        {
            // Element name matching ignores case, so Solution and solution are both accepted.
            return elementName.Equals(PropertyName, StringComparison.InvariantCultureIgnoreCase);
        }

        public void Remove(ConfigSolution item)
        {
            BaseRemove(item.Name);
        }

        public void Add(ConfigSolution item)
        {
            BaseAdd(item);
        }

        public void Clear()
        {
            BaseClear();
        }

        /// <summary>
        /// new hides the base indexers so they return typed ConfigSolution elements instead of
        /// ConfigurationElement.
        /// </summary>
        public new ConfigSolution this[int idx]
        {
            get
            {
                return (ConfigSolution)BaseGet(idx);
            }
        }

        public new ConfigSolution this[string key]
        {
            get
            {
                return (ConfigSolution)BaseGet(key);
            }
        }
    }

    public class ConfigSolutionConfigSection : ConfigurationSection
    {
        const string configsolutions_ = "Solutions";

        [ConfigurationProperty(configsolutions_)]
        public ConfigSolutionCollection ConfigSolutionItems
        {
            get
            {
                return (ConfigSolutionCollection)this[configsolutions_];
            }
        }
    }

    public static class SolutionRetriever
    {
        public const string ConfigSolutionSectionName = "SolutionSection";

        /// <summary>
        /// Returns null when the section is absent or is not a ConfigSolutionConfigSection, since
        /// as yields null and ?. stops there.
        /// </summary>
        public static ConfigSolutionCollection GetTheCollection()
        {
            return (ConfigurationManager.GetSection(SolutionRetriever.ConfigSolutionSectionName) as ConfigSolutionConfigSection)?.ConfigSolutionItems;
        }
    }
}
