/*
 * Loads AssetBundles from disk with reference counting, and keeps each bundle's dependencies
 * loaded while the bundle is in use. OnSingletonInit first reads the platform manifest bundle.
 * Every later load asks that manifest for dependencies, loads them before the bundle itself and
 * records them. A repeat load only raises the bundle's count. UnloadAssetBundle lowers it, and at
 * zero the bundle is unloaded and dropped, and each recorded dependency is unloaded once in turn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityFramework;

namespace UnityFramework
{
    [MonoSingletonPath("[Resources]/AssetBundleManager")]
    public class AssetBundleManager : ManagerBase, ISingleton
    {
        #region MonoSingleton
        public static AssetBundleManager Instance { get { return MonoSingletonProperty<AssetBundleManager>.Instance; } }
        #endregion

        public void Log()
        {
        }

        //主资源描述文件
        public AssetBundleManifest AssetBundleManifest { get; set; }

        //加载完成的AssetBundle文件集合
        Dictionary<string, LoadedAssetBundle> m_LoadedAssetBundles;
        //依赖列表集合
        Dictionary<string, string[]> m_Dependencies;

        #region Constructed Function
        AssetBundleManager() { }
        #endregion

        public void OnSingletonInit()
        {
            // The dictionaries must exist before the manifest load below reads
            // m_LoadedAssetBundles; the true flag lets that load run while AssetBundleManifest is
            // still unset.
            m_LoadedAssetBundles = new Dictionary<string, LoadedAssetBundle>();
            m_Dependencies = new Dictionary<string, string[]>();

            LoadAssetBundle(Define_Path.StreamingAssetsPath + "/" + Define_Path.Platform, Define_Path.Platform, true);
        }

        public UnityEngine.AssetBundle LoadAssetBundle(AssetItem assetItem)
        {
            // The manifest must already be loaded, since without it the inner call returns null.
            return LoadAssetBundle(assetItem.Path, assetItem.AssetBundleName).m_AssetBundle;
        }

        public bool IsAssetBundleDownloaded(string assetBundleName)
        {
            return m_LoadedAssetBundles.ContainsKey(assetBundleName);
        }

        /// <summary>
        /// Returns the bundle only when it and every recorded dependency are in the loaded set,
        /// otherwise null; UnloadAssetBundleInternal goes through here, so a bundle with a missing
        /// dependency is not decremented.
        /// </summary>
        public LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName)
        {
            LoadedAssetBundle bundle = null;
            m_LoadedAssetBundles.TryGetValue(assetBundleName, out bundle);
            if (bundle == null)
                return null;

            string[] dependencies = null;
            if (!m_Dependencies.TryGetValue(assetBundleName, out dependencies))
                return bundle;

            foreach (var dependency in dependencies)
            {
                m_LoadedAssetBundles.TryGetValue(dependency, out LoadedAssetBundle dependentBundle);
                if (dependentBundle == null)
                    return null;
            }

            return bundle;
        }

        /// <summary>
        /// Load assetBundle and its dependencies.
        /// </summary>
        /// <param name="assetBundleName"></param>
        /// <returns></returns>
        protected LoadedAssetBundle LoadAssetBundle(string path, string assetBundleName)
        {
            return LoadAssetBundle(path, assetBundleName, false);
        }

        /// <summary>
        /// Load assetBundle and its dependencies.
        /// </summary>
        /// <param name="assetBundleName"></param>
        /// <returns></returns>
        protected LoadedAssetBundle LoadAssetBundle(string path, string assetBundleName, bool isLoadingAssetBundleManifest)
        {
            if (!isLoadingAssetBundleManifest)
            {
                if (AssetBundleManifest == null)
                {
                    Debug.LogError("Please initialize AssetBundleManifest by calling AssetBundleManager.Initialize()");
                    return null;
                }
            }

            // Load dependencies, only with the bundle's first load: they are released once, when
            // the bundle's count reaches zero.
            if (!isLoadingAssetBundleManifest && !m_LoadedAssetBundles.ContainsKey(assetBundleName))
                LoadDependencies(path, assetBundleName);

            // Check if the assetBundle has already been processed.
            LoadedAssetBundle bundle = null;
            m_LoadedAssetBundles.TryGetValue(assetBundleName, out bundle);
            // Load assetBundle.
            if (bundle != null)
            {
                // LoadedAssetBundle starts at 1, so two loads of A followed by two unloads bring
                // it to 0.
                bundle.m_ReferencedCount++;
                return bundle;
            }
            UnityEngine.AssetBundle lbundle = UnityEngine.AssetBundle.LoadFromFile(path + "/" + assetBundleName);
            // In manifest mode nothing is recorded and bundle stays null, so the call returns null
            // and nothing in this class unloads the manifest bundle.
            if (isLoadingAssetBundleManifest)
            {
                AssetBundleManifest = (AssetBundleManifest)lbundle.LoadAsset("AssetBundleManifest");
            }
            else
            {
                bundle = new LoadedAssetBundle(lbundle);
                m_LoadedAssetBundles.Add(assetBundleName, bundle);
            }
            return bundle;
        }

        protected void LoadDependencies(string path, string assetBundleName)
        {
            if (AssetBundleManifest == null)
            {
                Debug.LogError("Please initialize AssetBundleManifest by calling AssetBundleManager.Initialize()");
                return;
            }

            // Get dependecies from the AssetBundleManifest object..
            string[] dependencies = AssetBundleManifest.GetAllDependencies(assetBundleName);
            if (dependencies.Length == 0)
                return;

            if (!m_Dependencies.ContainsKey(assetBundleName))
            {
                m_Dependencies.Add(assetBundleName, dependencies);
            }

            // Record and load all dependencies.
            for (int i = 0; i < dependencies.Length; i++)
                LoadAssetBundle(path, dependencies[i], false);
        }

        public void UnloadAssetBundle(string assetBundleName)
        {
            UnloadAssetBundleInternal(assetBundleName);
        }

        protected void UnloadDependencies(string assetBundleName)
        {
            string[] dependencies = null;
            if (!m_Dependencies.TryGetValue(assetBundleName, out dependencies))
                return;

            // Loop dependencies.
            foreach (var dependency in dependencies)
            {
                UnloadAssetBundleInternal(dependency);
            }
            m_Dependencies.Remove(assetBundleName);
        }

        protected void UnloadAssetBundleInternal(string assetBundleName)
        {
            LoadedAssetBundle bundle = GetLoadedAssetBundle(assetBundleName);
            if (bundle == null)
                return;

            // Only the drop to zero releases anything, and the bundle itself is unloaded before
            // its dependencies.
            if (--bundle.m_ReferencedCount == 0)
            {
                bundle.OnUnload();
                m_LoadedAssetBundles.Remove(assetBundleName);
                UnloadDependencies(assetBundleName);
            }
        }
    }
}
