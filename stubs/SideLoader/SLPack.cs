// Stand-in for a SideLoader pack, which opens its asset bundles.

using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public class SLPack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssetBundle LoadAssetBundle(string directory, string file)
        {
            string path = Path.Combine(directory, file);
            return File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
        }
    }
}
