// Stand-in for Unity's engine: a bundle that gives back the asset names it was made with,
// and a request whose result the caller sets.
namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly string[] m_assetNames;

        public AssetBundle(params string[] assetNames)
        {
            m_assetNames = assetNames;
        }

        public string[] GetAllAssetNames()
        {
            return m_assetNames;
        }
    }

    public class AssetBundleRequest
    {
        public bool isDone { get; set; }
        public Object asset { get; set; }
        public Object[] allAssets { get; set; }
    }
}
