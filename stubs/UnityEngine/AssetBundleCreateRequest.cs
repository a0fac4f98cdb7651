// Stand-in for Unity's AssetBundleCreateRequest: the bundle opens on a background thread, and
// reading assetBundle waits for it.

using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class AssetBundleCreateRequest
    {
        private readonly Task<AssetBundle> m_open;

        internal AssetBundleCreateRequest(Task<AssetBundle> open) { m_open = open; }

        public AssetBundle assetBundle { get { return m_open.Result; } }
    }
}
