/*
 * Bridges Unity code to the Android activity and turns events from the native side into
 * broadcasts. A lazily cached Java activity is the one target for every CallFunction overload and
 * for InstallApk. When that activity is absent, as on any platform other than Android, those calls
 * do nothing and typed calls return default(T). OnSingletonInit must run to hook the per-frame
 * Escape check onto CoroutineManager, and the destroy event later unhooks it. The private handlers
 * relay strings from the native side to BroadcastManager under fixed message ids.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UnityFramework
{
    [MonoSingletonPath("[Device]/DeviceEventHandle")]
    public class DeviceEventHandle : MonoBehaviour, ISingleton
    {
        /// <summary>
        /// Shared across calls and filled on the first Android lookup. It stays null elsewhere,
        /// which is what turns the wrapper methods into no-ops.
        /// </summary>
        private static AndroidJavaObject mainActivity;

        /// <summary>
        /// Native entry points are resolved from the statically linked iOS plugin ("__Internal"),
        /// so each EntryPoint string must match the exported symbol exactly.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "_GetIOSDeviceModel")]
        private static extern string _GetIOSDeviceModel();

        [DllImport("__Internal", EntryPoint = "_GetSystemVersion")]
        private static extern string _GetSystemVersion();

        [DllImport("__Internal", EntryPoint = "_GetTotalRam")]
        private static extern string _GetTotalRam();

        [DllImport("__Internal", EntryPoint = "_GetMaxCPUFreq")]
        private static extern string _GetMaxCPUFreq();

        [DllImport("__Internal", EntryPoint = "_GetDeviceUuid")]
        private static extern string _GetDeviceUuid();

        [DllImport("__Internal", EntryPoint = "_GetRecordGranted")]
        private static extern bool _GetRecordGranted();

        [DllImport("__Internal", EntryPoint = "_CopyTextToClipboard")]
        private static extern bool _CopyTextToClipboard(string value);

        [DllImport("__Internal", EntryPoint = "_AchievePlatFormIOS")]
        private static extern void _AchievePlatFormIOS(string methodName, string paramstr);

        [DllImport("__Internal", EntryPoint = "_IsInstalledPackage")]
        private static extern bool _IsInstalledPackage(string packageName);

        [DllImport("__Internal", EntryPoint = "_GetCameraPermission")]
        private static extern bool _GetCameraPermission();

        /// <summary>
        /// Public, unlike the other imports, and bound by its own method name because no EntryPoint
        /// is given.
        /// </summary>
        [DllImport("__Internal")]
        public static extern string _GetIOSDeviceIDFA();

        /// <summary>
        /// Delegates to MonoSingletonProperty. With the constructor private, this property is how
        /// other classes get the component.
        /// </summary>
        public static DeviceEventHandle Instance
        {
            get {
                return MonoSingletonProperty<DeviceEventHandle>.Instance;
            }
        }

        private DeviceEventHandle() { }


        /// <summary>
        /// Hooks CoroutineManager's frame and destroy events instead of this component's own
        /// Update. OnClientDestroy removes both handlers so the manager keeps no stale delegates.
        /// </summary>
        public void OnSingletonInit()
        {
            CoroutineManager.Instance.onUpdate += OnUpdate;
            CoroutineManager.Instance.onDestroy += OnClientDestroy;
        }

        private void OnUpdate()
        {
			// On Android the system back button arrives as KeyCode.Escape, so one check covers
			// both the key and the back button.
			if(Input.GetKeyDown(KeyCode.Escape))
			{
				BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_ON_ANDROID_BACK_BUTTON);
			}
        }

        private void OnClientDestroy()
        {
            CoroutineManager.Instance.onUpdate -= OnUpdate;
            CoroutineManager.Instance.onDestroy -= OnClientDestroy;
        }

        /// <summary>
        /// Parameterless call on the activity, skipped silently when there is no activity.
        /// </summary>
        public void CallFunction(string methodName)
        {
            AndroidJavaObject currentActivity = GetCurrentActivity();
            if (currentActivity != null)
            {
                currentActivity.Call(methodName);
            }
        }

        /// <summary>
        /// Goes through CallFunction&lt;bool&gt;, so the result is false whenever no activity is
        /// available. A false value therefore does not show the package is absent.
        /// </summary>
        public bool IsInstalledPackage(string packageName)
        {
            return CallFunction<bool>("IsInstalledPackage", packageName);
        }

        public bool CopyTextToClipboard(string value)
        {
            return CallFunction<bool>("CopyTextToClipboard", value);
        }

        /// <summary>
        /// Exceptions from the Java call are turned into an empty string. Off Android no exception
        /// occurs and CallFunction&lt;string&gt; returns null instead, so callers should test with
        /// string.IsNullOrEmpty.
        /// </summary>
        public string GetPackageChannel()
        {
            string value = "";
                
            try
            {
                value = CallFunction<string>("GetApkChannel");
            }
            catch (Exception ex)
            {
                return "";
            }

            return value;
        }

        /// <summary>
        /// Same pattern as GetPackageChannel: a Java failure gives "", and a missing activity gives
        /// null.
        /// </summary>
        public string GetDeviceUUID()
        {
            try
            {
                return CallFunction<string>("GetDeviceUuid");
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public void FinishApplication()
        {
            CallFunction("FinishApplication");
        }

        public string GetIDFAId()
        {
            return "";
        }

        /// <summary>
        /// Caches the object read from UnityPlayer.currentActivity on first use. After that the
        /// cached object is returned even if the Java static field changes.
        /// </summary>
        AndroidJavaObject GetCurrentActivity()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                if (mainActivity == null)
                {
                    var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    mainActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
                }
            }
            return mainActivity;
        }

        /// <summary>
        /// Passes apkName as the single argument of the activity's InstallApk method.
        /// </summary>
        public void InstallApk(string apkName)
        {
            AndroidJavaObject currentActivity = GetCurrentActivity();
            if (currentActivity != null)
            {
                currentActivity.Call("InstallApk", apkName);
            }
        }

        public void CallFunction(string methodName, params object[] args)
        {
            AndroidJavaObject currentActivity = GetCurrentActivity();
            if (currentActivity != null)
            {
                currentActivity.Call(methodName, args);
            }
        }

        /// <summary>
        /// With no activity, CallFunction&lt;bool&gt; returns false and CallFunction&lt;int&gt;
        /// returns 0. The Java method's return type must match T for the call to succeed.
        /// </summary>
        public T CallFunction<T>(string methodName)
        {
            AndroidJavaObject currentActivity = GetCurrentActivity();
            if (currentActivity != null)
            {
                return currentActivity.Call<T>(methodName);
            }
            else
            {
                return default(T);
            }
        }

        public T CallFunction<T>(string methodName, params object[] args)
        {
            AndroidJavaObject currentActivity = GetCurrentActivity();
            if (currentActivity != null)
            {
                return currentActivity.Call<T>(methodName, args);
            }
            else
            {
                return default(T);
            }
        }

        /// <summary>
        /// Builds the record from fixed defaults. Model "Editor" makes the Device constructor pick
        /// DeviceModel.EDITOR. TotalRam and CPUMaxFreq of 0 then put DeviceManager's quality rule
        /// into its FAST branch.
        /// </summary>
        public DeviceManager.Device GetDeviceInformation()
        {
            string brand = "Editor";
            string model = "Editor";
            string version = "1.0.0";
            int totalRam = 0;
            int cpuMaxFreq = 0;
            if (Application.platform == RuntimePlatform.Android)
            {
                AndroidJavaObject currentActivity = GetCurrentActivity();
                if (currentActivity != null)
                {
                }
            }
            DeviceManager.Device device = new DeviceManager.Device(brand, model, version);
            device.TotalRam = totalRam;
            device.CPUMaxFreq = cpuMaxFreq;
            return device;
        }

        /// <summary>
        /// 接收android回调
        /// </summary>
        void DeviceCallback(string strResult)
        {
            // Forwards the native result string unchanged as the broadcast payload. The handlers
            // below follow the same pattern with their own message ids.
            BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_DEVICE_CALLBACK, strResult);
        }

        /// <summary>
        /// URL关闭
        /// </summary>
        void DeviceWebViewClosed()
        {
            BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_DEVICE_WEBVIEWCLOSED);
        }

        /// <summary>
		/// 斗牛头像上传完成
		/// </summary>
		void OnAvaterCallBack(string strResult)
		{
			BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_ON_AVATER_CALLBACK, strResult);
		}

        /// <summary>
        /// 已保存图片路径KEY
        /// </summary>
        void ReceiveSavedPicKey(string picName)
        {
            BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_ON_SAVEDPIC_CONFIRM, picName);
        }

        /// <summary>
        /// Unity Log
        /// </summary>
        void ReceiveShowUnityLog(string log)
        {
            // Writes text from the native side into the Unity log and broadcasts nothing.
            Debug.Log(log);
        }

        /// <summary>
        /// uuid回调
        /// </summary>
        void ReceiveDeviceUuid(string uuid)
        {
            // Uses the generic Broadcast<string>, so listeners receive the uuid typed as string.
            BroadcastManager.Broadcast<string>(ConstBroadcast.BROADCAST_ANDROID_ON_GET_UUID, uuid);
        }

        /// <summary>
        /// 接收Android分享图片回调
        /// </summary>
        void ReceivShareResultLog(string strResult)
        {
            BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_ANDROID_SHARE_CALLBACK, strResult);
        }
        /// <summary>
        /// 接收慢反馈临时Logo连接获取完成
        /// </summary>
        void ReceiveLogoInfoFinish()
        {
            BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_ANDROID_GET_LOGOINFO_FINISH);
        }
    }
}
