/*
 * Reads a file's product version and compares version strings. IsNewerVersion normalizes both
 * inputs through CleanVersionString, parses them with System.Version and reports whether the
 * online one is greater. Every failure path yields false or an empty string rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxsaNex.Core
{
    public static class VersionHelper
    {
        /// <summary>
        /// Returns "" when the file is missing or reading its version info throws.
        /// </summary>
        public static string GetAssemblyVersion(string exePath)
        {
            try
            {
                if (!File.Exists(exePath)) return "";
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                return $"{versionInfo.ProductMajorPart}.{versionInfo.ProductMinorPart}.{versionInfo.ProductBuildPart}" ?? 
                       $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}" ?? 
                       "";
            }
            catch
            {
                return "";
            }
        }

        public static bool IsNewerVersion(string onlineVersion, string localVersion)
        {
            if (string.IsNullOrWhiteSpace(onlineVersion) || string.IsNullOrWhiteSpace(localVersion))
                return false;

            try
            {
                string cleanedOnline = CleanVersionString(onlineVersion);
                string cleanedLocal = CleanVersionString(localVersion);

                if (string.IsNullOrWhiteSpace(cleanedOnline) || string.IsNullOrWhiteSpace(cleanedLocal))
                    return false;

                // A single number such as "5" passes cleaning but makes the Version constructor
                // throw, and the catch turns that into false.
                Version vOnline = new Version(cleanedOnline);
                Version vLocal = new Version(cleanedLocal);
                return vOnline > vLocal;
            }
            catch
            {
                return false;
            }
        }

        private static string CleanVersionString(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
                return "";

            try
            {
                // Cuts build metadata, then a prerelease tag, so "1.2.3-beta+abc" becomes "1.2.3";
                // a sign at index 0 is left in place.
                int plusIndex = versionString.IndexOf('+');
                if (plusIndex > 0)
                    versionString = versionString.Substring(0, plusIndex);

                int dashIndex = versionString.IndexOf('-');
                if (dashIndex > 0)
                    versionString = versionString.Substring(0, dashIndex);

                // Accepts a string made wholly of one to four dot-separated numbers.
                Match match = Regex.Match(versionString, @"^(\d+\.)?(\d+\.)?(\d+\.)?(\d+)$");
                if (match.Success)
                    return match.Value;

                // Otherwise takes the first embedded run of two to four numbers, so "v1.2.3"
                // yields "1.2.3".
                Match match2 = Regex.Match(versionString, @"(\d+)\.(\d+)\.?(\d+)?\.?(\d+)?");
                if (match2.Success)
                {
                    var parts = new System.Collections.Generic.List<string>();
                    for (int i = 1; i <= 4; i++)
                    {
                        if (match2.Groups[i].Success && !string.IsNullOrWhiteSpace(match2.Groups[i].Value))
                        {
                            parts.Add(match2.Groups[i].Value);
                        }
                    }
                    if (parts.Count >= 2)
                    {
                        return string.Join(".", parts);
                    }
                }

                return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
