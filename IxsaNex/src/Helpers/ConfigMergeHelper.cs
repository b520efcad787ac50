/*
 * Carries user settings across a config replacement: MergeConfigs copies the SolutionSection and
 * AppConfig elements of an existing XML config into a newly installed one and rewrites the new
 * file. ValidateConfig checks that a file loads as XML with a root, and BackupConfig copies a file
 * beside itself. All three report failure through their return values instead of exceptions, so
 * callers must check the bool or the empty string.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace IxsaNex.Helpers
{
    public static class ConfigMergeHelper
    {
        public static bool MergeConfigs(string oldConfigPath, string newConfigPath)
        {
            try
            {
                if (!File.Exists(oldConfigPath))
                {
                    // With no old config there is nothing to preserve, so this counts as success
                    // and the new file is left untouched.
                    return true;
                }

                if (!File.Exists(newConfigPath))
                {
                    // Thrown only to reach the catch below, so a missing new file yields false
                    // like any other failure.
                    throw new FileNotFoundException("New config file not found.", newConfigPath);
                }

                var oldDoc = XDocument.Load(oldConfigPath);
                var newDoc = XDocument.Load(newConfigPath);

                if (oldDoc.Root == null || newDoc.Root == null)
                {
                    throw new InvalidOperationException("Config file structure is invalid.");
                }

                var oldSolutionSection = oldDoc.Root.Element("SolutionSection");
                var oldAppConfig = oldDoc.Root.Element("AppConfig");

                var newRoot = newDoc.Root;
                // The new file's copies are removed first so the result holds at most one of each
                // section. If the old file lacks a section, the new file ends up without it rather
                // than keeping its own default.
                newRoot.Element("SolutionSection")?.Remove();
                newRoot.Element("AppConfig")?.Remove();

                if (oldSolutionSection != null)
                {
                    // The XElement copy constructor takes a deep copy, so the element can be added
                    // to newDoc without moving it out of oldDoc. The re-added sections go to the
                    // end of the root.
                    newRoot.Add(new XElement(oldSolutionSection));
                }

                if (oldAppConfig != null)
                {
                    newRoot.Add(new XElement(oldAppConfig));
                }

                newDoc.Save(newConfigPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool ValidateConfig(string configPath, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                if (!File.Exists(configPath))
                {
                    errorMessage = $"Config file not found: {configPath}";
                    return false;
                }

                // Only well-formed XML and a root element are checked; the sections MergeConfigs
                // uses are not looked for.
                var doc = XDocument.Load(configPath);
                if (doc.Root == null)
                {
                    errorMessage = "Config file has invalid structure.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Config validation error: {ex.Message}";
                return false;
            }
        }

        public static string BackupConfig(string configPath)
        {
            try
            {
                if (!File.Exists(configPath))
                {
                    return string.Empty;
                }

                // The fixed suffix means each backup overwrites the previous one. An empty return
                // means no backup exists, either because the file was missing or because the copy
                // failed.
                var backupPath = configPath + ".backup";
                File.Copy(configPath, backupPath, true);
                return backupPath;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
