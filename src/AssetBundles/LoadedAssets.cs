/*
 * Holds the state of asset bundle loads: LoadedAssetBundle wraps a bundle and the count of its
 * asset names, and LoadedAssets keeps a stored result, the async request and the callbacks for one
 * load.
 */
using UnityEngine;
using UnityEngine.Events;
namespace AssetBundles
{
	public class LoadedAssetBundle
	{
		public AssetBundle m_AssetBundle;
		public int loadedCont;
		
		public LoadedAssetBundle( AssetBundle assetBundle )
		{
			m_AssetBundle = assetBundle;
			loadedCont = m_AssetBundle.GetAllAssetNames().Length;
		}
	}
	/// <summary>
	/// 加载完成的资源信息
	/// </summary>
	public class LoadedAssets
	{
		public Object asset;
		public Object[] allAssets;
		public AssetBundleRequest request;
		public UnityAction<Object> assetCallback;
		public UnityAction<Object[]> allAssetCallback;
		public bool canLoad = true;
		public LoadedAssets()
		{
			
		}
		public Object GetAsset()
		{
			// A stored asset is returned first, and the request's result only once it has
			// finished; otherwise this returns null.
			if (this.asset != null)
			{
				return this.asset;
			}
			if (this.request != null && this.request.isDone)
			{
				return this.request.asset;
			}
			return null;
		}
		public Object[] GetAllAssets()
		{
			if (allAssets != null)
			{
				return allAssets;
			}
			if (this.request != null && this.request.isDone)
			{
				return this.request.allAssets;
			}
			return null;
		}
		
		
	}
	
}
