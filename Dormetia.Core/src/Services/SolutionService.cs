/*
 * Keeps a registry of named solutions and their folders in a configuration section, re-opening the
 * configuration on every call so that each operation works on what is saved. Reads go through
 * GetAllSolutions. AddSolution, DeleteSolution and RenameSolution open the configuration, change
 * the section's collection, save with ConfigurationSaveMode.Modified, and create, delete or move
 * the folder. Names are compared ignoring case and paths ordinally. One lock per instance
 * serializes all of these calls, so a read never sees a half-done write made through the same
 * instance.
 */
using System.Configuration;
using Dormetia.Core.Models;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// The registry of solutions, kept in the "SolutionSection" configuration section that
    /// SolutionRetriever reads: of the given configuration file, or of the program's own.
    /// </summary>
    public class SolutionService
    {
        /// <summary>
        /// Null selects the running program's own configuration in Open; a non-null value is opened
        /// as a mapped configuration file.
        /// </summary>
        private readonly string? _configFilePath;
        /// <summary>
        /// Serializes calls on this instance only; other instances or processes editing the same
        /// file are not covered.
        /// </summary>
        private readonly object _lock = new();

        public SolutionService(string? configFilePath = null)
        {
            // Blank or whitespace paths are treated as null, so they fall back to the program's
            // own configuration.
            _configFilePath = string.IsNullOrWhiteSpace(configFilePath) ? null : configFilePath;
        }

        public IReadOnlyList<SolutionInfo> GetAllSolutions()
        {
            lock (_lock)
            {
                var (_, section) = Open();
                // The result is a sorted copy, so callers never hold a live view of the section.
                // For example, "beta" and "Alpha" come back as Alpha, beta.
                return section.ConfigSolutionItems.Cast<ConfigSolution>()
                    .Select(s => new SolutionInfo(s.Name, s.Path))
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// The registered solution of that name, compared ignoring case.
        /// </summary>
        public SolutionInfo ResolveSolution(string name)
        {
            // GetAllSolutions takes the lock, so this lookup works on a fresh, consistent read.
            // For example, "ALPHA" resolves an entry registered as "Alpha".
            return GetAllSolutions().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Solution '{name}' is not registered.");
        }

        /// <summary>
        /// Creates the folder &lt;basePath&gt;/&lt;name&gt; and registers it.
        /// </summary>
        public SolutionInfo AddSolution(string name, string basePath)
        {
            lock (_lock)
            {
                var (config, section) = Open();
                // The duplicate check ignores case, so "alpha" is refused once "Alpha" exists.
                if (Find(section, name) != null)
                    throw new InvalidOperationException($"Solution '{name}' is already registered.");
                // Relative bases resolve against the current directory. For example, base
                // "C:\Work" and name "Alpha" give "C:\Work\Alpha".
                var path = Path.GetFullPath(Path.Combine(basePath, name));
                // CreateDirectory does nothing when the folder already exists, so an existing
                // folder is registered as it stands; the folder is created before the entry is
                // saved.
                Directory.CreateDirectory(path);
                section.ConfigSolutionItems.Add(new ConfigSolution { Name = name, Path = path });
                config.Save(ConfigurationSaveMode.Modified);
                return new SolutionInfo(name, path);
            }
        }

        /// <summary>
        /// Unregisters the solution and, when asked, deletes its folder.
        /// </summary>
        public void DeleteSolution(string name, bool physicalDeletion)
        {
            lock (_lock)
            {
                var (config, section) = Open();
                // The stored path is read before the entry is removed, because the folder deletion
                // below needs it afterwards.
                var solution = Find(section, name) ?? throw new InvalidOperationException($"Solution '{name}' is not registered.");
                var path = solution.Path;
                section.ConfigSolutionItems.Remove(solution);
                // The entry is saved before the folder is deleted, so a failing delete throws with
                // the solution already unregistered.
                config.Save(ConfigurationSaveMode.Modified);
                if (physicalDeletion && Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
        }

        /// <summary>
        /// Registers the solution under its new name and moves its folder to
        /// &lt;newBasePath or its current parent&gt;/&lt;newName&gt;.
        /// </summary>
        public SolutionInfo RenameSolution(string oldName, string newName, string? newBasePath = null)
        {
            lock (_lock)
            {
                var (config, section) = Open();
                var solution = Find(section, oldName) ?? throw new InvalidOperationException($"Solution '{oldName}' is not registered.");
                // The new name is checked only when it differs beyond case, so renaming "alpha" to
                // "Alpha" does not collide with its own entry.
                if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase) && Find(section, newName) != null)
                    throw new InvalidOperationException($"Solution '{newName}' is already registered.");

                var oldPath = solution.Path;
                // Without a new base, the solution stays beside its old folder. For example,
                // "C:\Work\Alpha" renamed to "Beta" becomes "C:\Work\Beta".
                var parent = string.IsNullOrWhiteSpace(newBasePath) ? Path.GetDirectoryName(Path.GetFullPath(oldPath))! : newBasePath;
                var newPath = Path.GetFullPath(Path.Combine(parent, newName));
                // The folder moves only when the path really changes and the old folder exists;
                // otherwise only the registration is rewritten. A case-only rename differs
                // ordinally, so it still attempts a move.
                if (!string.Equals(oldPath, newPath, StringComparison.Ordinal) && Directory.Exists(oldPath))
                {
                    // The target parent may be a new base folder that does not exist yet;
                    // Directory.Move needs it present.
                    Directory.CreateDirectory(parent);
                    Directory.Move(oldPath, newPath);
                }

                // Removing and re-adding puts the entry at the end of the collection;
                // GetAllSolutions sorts, so the order is not visible to callers.
                section.ConfigSolutionItems.Remove(solution);
                section.ConfigSolutionItems.Add(new ConfigSolution { Name = newName, Path = newPath });
                config.Save(ConfigurationSaveMode.Modified);
                return new SolutionInfo(newName, newPath);
            }
        }

        /// <summary>
        /// Returns the live element of the section, which Remove needs in order to drop exactly
        /// that item.
        /// </summary>
        private static ConfigSolution? Find(ConfigSolutionConfigSection section, string name) =>
            section.ConfigSolutionItems.Cast<ConfigSolution>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Opens the configuration and its solutions section, adding the section when the file has
        /// none.
        /// </summary>
        private (System.Configuration.Configuration Config, ConfigSolutionConfigSection Section) Open()
        {
            var config = _configFilePath == null
                ? ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                : ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = _configFilePath }, ConfigurationUserLevel.None);
            // A missing section, or one of another type, is replaced by an empty one; it reaches
            // the file only when a later call saves.
            if (config.GetSection(SolutionRetriever.ConfigSolutionSectionName) is not ConfigSolutionConfigSection section)
            {
                section = new ConfigSolutionConfigSection();
                config.Sections.Add(SolutionRetriever.ConfigSolutionSectionName, section);
            }
            return (config, section);
        }
    }
}
