// Stand-in for BepInEx's paths, which it sets from the game's BepInEx folder, making the
// folders, as it starts.

using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void SetBepInExPath(string bepInExFolder)
        {
            PluginPath = Directory.CreateDirectory(Path.Combine(bepInExFolder, "plugins")).FullName;
            CachePath = Directory.CreateDirectory(Path.Combine(bepInExFolder, "cache")).FullName;
            ConfigPath = Directory.CreateDirectory(Path.Combine(bepInExFolder, "config")).FullName;
        }
    }
}
