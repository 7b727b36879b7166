/*
 * Describes a request for named assets from one bundle and collects the callbacks to run when it
 * finishes. Each callback carries two optional values of its own, which CallFinishCallBack exposes
 * through CurrentCustomParameter1 and CurrentCustomParameter2 only while that callback runs. The
 * stage moves from init to success or fail through LoadSuccess and LoadFail. The setters return
 * the item so calls can be chained.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityFramework
{
    public class AssetItem
    {
        public List<Callback<AssetItem>> FinishCallBack;
        public EASSETSTAGE AssetStage;

        public string Path { get; private set; }
        public int ReferencedCount;
        public Dictionary<string, UnityEngine.Object> AssetObjectDic;
        public List<string> AssetNameList { get; private set; }
        //每个回调单独保存的参数如果需要再调用时区分不同的相同对象 则使用该字典结构
        public Dictionary<Callback<AssetItem>, object> CustomParameter1;
        private object _currentCustomParameter1;

        public Dictionary<Callback<AssetItem>, object> CustomParameter2;
        private object _currentCustomParameter2;

        public string AssetBundleName;
        /// <summary>
        /// Wraps the single name in an array for the main constructor.
        /// </summary>
        public AssetItem(string assetBundleName, string assetName) : this(assetBundleName, new string[] { assetName })
        {
        }
        public bool HotUpdate = true;
        public AssetItem(string assetBundleName, string[] assetNames)
        {
            AssetBundleName = assetBundleName;
            AssetStage = EASSETSTAGE.init;

            FinishCallBack = new List<Callback<AssetItem>>();
            AssetObjectDic = new Dictionary<string, UnityEngine.Object>();
            AssetNameList = new List<string>();
            CustomParameter1 = new Dictionary<Callback<AssetItem>, object>();
            CustomParameter2 = new Dictionary<Callback<AssetItem>, object>();

            // A null array leaves the name list empty.
            if (assetNames != null)
            {
                AssetNameList.AddRange(assetNames);
            }
            // Path is the platform folder under streaming assets, which AssetBundleManager joins
            // with AssetBundleName.
            Path = Define_Path.StreamingAssetsPath + "/" + Define_Path.Platform;
        }

        public AssetItem SetFinishCallBack(Callback<AssetItem> callback, object CustomPar1 = null, object CustomPar2 = null)
        {
            // Null or already added callbacks are ignored, so repeating a callback does not change
            // its stored values.
            if (callback != null && !FinishCallBack.Contains(callback))
            {
                FinishCallBack.Add(callback);
                // Add-then-assign also overwrites keys already present in these public
                // dictionaries instead of throwing.
                if (!CustomParameter1.ContainsKey(callback))
                {
                    CustomParameter1.Add(callback, null);
                }
                CustomParameter1[callback] = CustomPar1;

                if (!CustomParameter2.ContainsKey(callback))
                {
                    CustomParameter2.Add(callback, null);
                }
                CustomParameter2[callback] = CustomPar2;
            }
            return this;
        }

        public AssetItem SetHotUpdate(bool setValue)
        {
            HotUpdate = setValue;
            return this;
        }

        public void LoadSuccess()
        {
            AssetStage = EASSETSTAGE.success;
        }

        public void LoadFail()
        {
            AssetStage = EASSETSTAGE.fail;
        }

        public void CallFinishCallBack()
        {
            // Count is read on every pass, so a callback added during the loop also runs; each
            // listed callback needs entries in both dictionaries, as SetFinishCallBack provides.
            for (int i = 0; i < FinishCallBack.Count; i++)
            {
                Callback<AssetItem> item = FinishCallBack[i];
                _currentCustomParameter1 = CustomParameter1[item];
                _currentCustomParameter2 = CustomParameter2[item];
                item(this);
                _currentCustomParameter1 = null;
                _currentCustomParameter2 = null;
            }
        }

        public object CurrentCustomParameter1()
        {
            return _currentCustomParameter1;
        }

        public object CurrentCustomParameter2()
        {
            return _currentCustomParameter2;
        }
    }
}
