// Stand-in for Unity's AssetBundle: a file opens as a bundle when it starts with Unity's
// bundle signature; its contents are not read.

using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                return Encoding.ASCII.GetString(reader.ReadBytes(7)) == "UnityFS" ? new AssetBundle { name = Path.GetFileName(path) } : null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(Task.Run(() => LoadFromFile(path)));
        }

        // Frees the bundle's contents in Unity; none are held here.
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
