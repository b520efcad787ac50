/*
 * Holds string constants: a remote version file address, a config file name, two executable names
 * and an updater subfolder name.
 */
namespace IxsaNex.Core
{
    public static class UpdateConstants
    {
        public const string VersionFileUrl = "https://updates.example/wp-content/uploads/version.json";
        public const string ConfigFileName = "JaldeDor.dll.config";
        public const string MainExeName = "JaldeDor.exe";
        public const string UpdaterSubFolder = "Updater";
        public const string UpdaterExeName = "IxsaNex.exe";
    }
}
