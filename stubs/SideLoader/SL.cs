// Stand-in for SideLoader's start-up: it loads every pack, each a folder named SideLoader
// under the plug-in folder, then raises OnPacksLoaded.

using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace SideLoader
{
    public static class SL
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("SideLoader");

        public static event Action OnPacksLoaded;

        public static void LoadPacks()
        {
            foreach (string dir in Directory.GetDirectories(Paths.PluginPath, "SideLoader", SearchOption.AllDirectories))
            {
                SLPack pack = new SLPack();
                int textures = Files(dir, "Texture2D", "*.png").Concat(Files(dir, Path.Combine("Texture2D", "Local"), "*.png"))
                    .Count(png => CustomTextures.LoadTexture(png, false, false) != null);
                // Items and recipes are only deserialized and counted, unlike SideLoader, which
                // applies them to the game.
                int items = Deserialize(dir, "Items", typeof(SL_Item)), recipes = Deserialize(dir, "Recipes", typeof(SL_Recipe));
                int bundles = Files(dir, "AssetBundles", "*").Where(f => !f.EndsWith(".meta") && !f.EndsWith(".manifest"))
                    .Count(f => pack.LoadAssetBundle(Path.GetDirectoryName(f), Path.GetFileName(f)) != null);
                s_log.LogMessage(string.Format("Loaded {0}: {1} textures, {2} items, {3} recipes, {4} asset bundles", dir, textures, items, recipes, bundles));
            }
            OnPacksLoaded?.Invoke();
        }

        private static string[] Files(string pack, string folder, string pattern)
        {
            string dir = Path.Combine(pack, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : new string[0];
        }

        private static int Deserialize(string pack, string folder, Type type)
        {
            int count = 0;
            foreach (string file in Files(pack, folder, "*.xml"))
                using (FileStream stream = File.OpenRead(file))
                    if (Serializer.GetXmlSerializer(type).Deserialize(stream) != null) count++;
            return count;
        }
    }
}
