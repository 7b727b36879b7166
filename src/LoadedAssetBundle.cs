/*
 * Pairs a loaded AssetBundle with a reference count starting at one; OnUnload releases the bundle
 * but keeps already loaded assets.
 */
using UnityEngine;

namespace UnityFramework
{
    public class LoadedAssetBundle
    {
        public AssetBundle m_AssetBundle;
        public int m_ReferencedCount;

        internal void OnUnload()
        {
            m_AssetBundle.Unload(false);
        }

        public LoadedAssetBundle(AssetBundle assetBundle)
        {
            m_AssetBundle = assetBundle;
            m_ReferencedCount = 1;
        }
    }
}
