// Stand-in for the loader's folder paths, all under one root folder (own code, written from the plug-in's callers).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root = Directory.GetCurrentDirectory();

        public static void SetRoot(string folder) => root = Path.GetFullPath(folder);

        public static string BepInExRootPath => Path.Combine(root, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
