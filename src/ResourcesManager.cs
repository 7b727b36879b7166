/*
 * Queues asset load requests and runs them as coroutines, at most LoadingCountMax (two) at a time.
 * Items load from Resources, or from asset bundles through AssetBundleManager when HotUpdate is
 * set. Each Update first fires finish callbacks for items completed since the last Update, then
 * moves queued items into the loading list while slots are free. A coroutine fills the item's
 * AssetObjectDic, adds the item to the done list and removes it from the loading list, which frees
 * its slot. UnLoad releases the bundle loads counted in ReferencedCount and empties the item.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityFramework;

namespace UnityFramework
{
    /// <summary>
    /// 资源管理对外接口
    /// </summary>
    [MonoSingletonPath("[Resources]/ResourcesManager")]
    public class ResourcesManager : ManagerBase, ISingleton
    {
        /// <summary>
        /// Comes from MonoSingletonProperty, which is why the constructor can stay private.
        /// </summary>
        public static ResourcesManager Instance
        {
            get { return MonoSingletonProperty<ResourcesManager>.Instance; }
        }

        //一帧可以加载的最大数
        private int LoadingCountMax = 2;

        //等待队列
        private Dictionary<string, AssetItem> _waitLoadDic;
        private Queue<AssetItem> _waitLoadQue;
        //加载中队列
        private List<AssetItem> _loadingList;
        //加载完成队列
        private List<AssetItem> _loadDoneList;

        //=============================================================

        //外部不可实例化
        private ResourcesManager()
        { }

        /// <summary>
        /// Creates the queues that Load and Update use, so it must run before either of them.
        /// </summary>
        public void OnSingletonInit()
        {
            _waitLoadQue = new Queue<AssetItem>();
            _waitLoadDic = new Dictionary<string, AssetItem>();
            _loadingList = new List<AssetItem>();
            _loadDoneList = new List<AssetItem>();

            //启动AB包资源管理器
            AssetBundleManager.Instance.Log();
        }

        #region 接口
        /// <summary>
        /// The body is empty, but calling it through Instance is enough to create the manager, as
        /// OnSingletonInit does for AssetBundleManager.
        /// </summary>
        public void Log()
        { }
        #region 资源加载相关(外界调用)
        // 加载资源AssetItem
        public void Load(AssetItem assItem)
        {
            // A null item is only logged and never queued. The same item queued twice is called
            // back twice; nothing here filters duplicates.
            if (assItem != null)
            {
                //初始化资源状态
                assItem.AssetStage = EASSETSTAGE.wait;

                _waitLoadQue.Enqueue(assItem);
            }
            else
            {
                Debug.LogError("AssetItem should be load is null");
            }
        }
        /// <summary>
        /// A null list throws; null entries are only logged, one by one.
        /// </summary>
        public void Load(List<AssetItem> assItem)
        {
            for (int i = 0; i < assItem.Count; i++)
            {
                Load(assItem[i]);
            }
        }

        // 卸载assetbundle资源 resName：assetbundle包名
        public void UnLoad(string resName)
        {
            // Forwards the bundle name only, leaving every AssetItem's ReferencedCount and
            // dictionary untouched.
            AssetBundleManager.Instance.UnloadAssetBundle(resName);
        }
        public void UnLoad(AssetItem assItem)
        {
            if (assItem != null)
            {
                // ReferencedCount grows once per successful bundle load, so an item loaded three
                // times gets three unload calls here.
                if (assItem.HotUpdate)
                {
                    //卸载多少次
                    for (int i = 0; i < assItem.ReferencedCount; i++)
                    {
                        AssetBundleManager.Instance.UnloadAssetBundle(assItem.AssetBundleName);
                    }
                    //清空counter
                    assItem.ReferencedCount = 0;
                }
                //重置状态
                assItem.AssetStage = EASSETSTAGE.init;

                //清空
                assItem.AssetObjectDic.Clear();

                //卸载不再使用的资源
                Resources.UnloadUnusedAssets();
            }
        }

        #endregion
        #endregion

        #region 资源加载update更新
        /// <summary>
        /// Callbacks run before new loads start. A load started last frame is therefore reported
        /// here at the earliest.
        /// </summary>
        private void Update()
        {
            //执行完成回调
            for (int i = 0; i < _loadDoneList.Count; i++)
            {
                _loadDoneList[i].CallFinishCallBack();
            }
            // Cleared after the loop, so each completed item is called back once per load.
            _loadDoneList.Clear();

            //空闲队列是否需要出战
            while (_loadingList.Count < LoadingCountMax && _waitLoadQue.Count > 0)
            {
                // With LoadingCountMax 2 and five items queued, two start and three wait until
                // loads finish.
                AssetItem assitem = _waitLoadQue.Dequeue();
                //准备上战场
                _loadingList.Add(assitem);
                LoadResources(assitem);
            }
        }

        private void LoadResources(AssetItem assItem)
        {
            // The HotUpdate flag alone chooses between asset bundles and Resources.
            if (assItem.HotUpdate)
            {
                StartCoroutine(AssetBundleAsync(assItem));
            }
            else
            {
                StartCoroutine(ResourcesAsync(assItem));
            }
        }
        #endregion

        #region 资源加载 

        /// <summary>
        /// 异步加载Resources下资源
        /// 异步加载的资源需要注意：如果是池化异步加载的资源，无论是中间 Async 状态还是加载完毕 Ready 状态，状态变化期间如果进行了对象池 UnloadUnused 操作 
        /// 会导致资源在加载一部分或者准备好资源之后失败。所以要禁止这个过程中进行对象池的 UnloadUnused 操作
        /// </summary>
        /// <param name="assItem"></param>
        /// <returns></returns>
        IEnumerator ResourcesAsync(AssetItem assItem)
        {
            // Unlike the bundle path, the stage is not set to loading here. Items in any other
            // stage skip loading and are reported as successful with whatever their dictionary
            // already holds.
            if (assItem.AssetStage == EASSETSTAGE.wait || assItem.AssetStage == EASSETSTAGE.fail)
            {
                for (int i = 0; i < assItem.AssetNameList.Count; i++)
                {
                    // The path is relative to a Resources folder: bundle name "UI" and asset
                    // "Login" give "UI/Login".
                    ResourceRequest resRequest = Resources.LoadAsync(assItem.AssetBundleName + "/" + assItem.AssetNameList[i]);
                    yield return resRequest;
                    // A name loaded before is replaced, so a repeated load does not throw. A
                    // missing asset is stored as null and still counts as success.
                    assItem.AssetObjectDic[assItem.AssetNameList[i]] = resRequest.asset;
                }
            }

            // Adding to the done list queues the callback; removing from the loading list frees a
            // slot for the next Update.
            assItem.LoadSuccess();
            _loadDoneList.Add(assItem);
            _loadingList.Remove(assItem);
            yield return null;
        }

        IEnumerator AssetBundleAsync(AssetItem assItem)
        {
            if (assItem.AssetStage == EASSETSTAGE.wait || assItem.AssetStage == EASSETSTAGE.fail)
            {
                // Marking loading makes a second queued copy of this item take the waiting branch
                // below.
                assItem.AssetStage = EASSETSTAGE.loading;

                AssetBundle ab = AssetBundleManager.Instance.LoadAssetBundle(assItem);
                // This branch has no yield before it, so a failure completes inside
                // StartCoroutine. Its slot is then free for the same Update loop.
                if (ab == null)
                {
                    assItem.LoadFail();
                    _loadDoneList.Add(assItem);
                    _loadingList.Remove(assItem);
                }
                else
                {
                    assItem.ReferencedCount++;

                    //资源名称解析 COmmon/TTT/ABC/UI_FENGLUE_2C.prefab
                    if (assItem.AssetNameList.Count == 0)
                    {
                        // Runs only when no names were given. The list it fills is reused by later
                        // loads.
                        string[] names = ab.GetAllAssetNames();
                        for (int i = 0; i < names.Length; i++)
                        {
                            // Example: "assets/ui/login.prefab" becomes "login". A name whose last
                            // slash sits at index 0, or that has no slash, is kept whole.
                            int index = names[i].LastIndexOf("/");
                            if (index > 0)
                            {
                                string tempName = names[i].Substring(names[i].LastIndexOf("/") + 1);
                                string fileName = tempName.Substring(0, tempName.LastIndexOf("."));
                                names[i] = fileName;
                            }
                        }
                        assItem.AssetNameList.AddRange(names);
                    }

                    for (int i = 0; i < assItem.AssetNameList.Count; i++)
                    {
                        // Names already loaded are skipped, so a repeated name or a reload loads
                        // only what is missing. UnLoad empties the dictionary, so loads after it
                        // fetch everything again.
                        if (!assItem.AssetObjectDic.ContainsKey(assItem.AssetNameList[i]))
                        {
                            AssetBundleRequest abReq = ab.LoadAssetAsync(assItem.AssetNameList[i]);
                            yield return abReq;
                            if (abReq.isDone)
                            {
                                assItem.AssetObjectDic.Add(assItem.AssetNameList[i], abReq.asset);
                            }
                        }
                    }

                    assItem.LoadSuccess();
                    _loadDoneList.Add(assItem);
                    _loadingList.Remove(assItem);
                }
            }
            else
            {
                // Queued again: waits for a load of the same item still running, then reports
                // like it and frees its slot.
                while (assItem.AssetStage == EASSETSTAGE.loading)
                    yield return null;
                // A stage other than loading passes straight through, so such an item is reported
                // without loading.
                _loadDoneList.Add(assItem);
                _loadingList.Remove(assItem);
            }
            yield return null;
        }
        #endregion
    }
}
