/*
 * Collects device facts at startup and keeps track of the network state. The lazily created
 * singleton records the screen size and takes a Device record from DeviceEventHandle. It derives a
 * quality tier from that record's RAM and CPU figures, then starts a network check. A check
 * classifies Unity's reachability value and confirms a connection with a ping coroutine whose
 * callback stores the result. SendNetworkState is where the stored state changes and where a
 * change is broadcast with its old and new values.
 */
using UnityEngine;
using System.Collections;

namespace UnityFramework
{
    public class DeviceManager : ISingleton
    {
        /// <summary>
        /// Creates the instance and runs OnSingletonInit within the same first access, so later
        /// reads see initialized fields.
        /// </summary>
        public static DeviceManager Instance
        {
            get {
                if (_instance == null)
                {
                    _instance = new DeviceManager();
                    _instance.OnSingletonInit();
                }
                return _instance;
            }
        }
        public Device CurrentDevice
        {
            get { return _currentDevice; }
        }
        public int ScreenWidth
        {
            get { return _screenWidth; }
        }
        public int ScreenHeight
        {
            get { return _screenHeight; }
        }
        public QualitySettingCustom QualitySetting
        {
            get { return _qualitySetting; }
        }
        public string PingIPAddress { get; set; }
        /// <summary>
        /// Runs a fresh check on every read but returns the stored _networkState. When reachability
        /// reports a connection, the stored value changes only after the ping coroutine finishes,
        /// so a read can return the previous state.
        /// </summary>
        public ENETWORKTYPE NetworkState
        {
            get {
                ENETWORKTYPE newType = CheckNetworkState();
                if (newType == ENETWORKTYPE.None)
                {
                    SendNetworkState(newType);
                }
                return _networkState;
            }
        }

        private static DeviceManager _instance;
        private Device _currentDevice;
        private int _screenWidth;
        private int _screenHeight;
        private QualitySettingCustom _qualitySetting;
        /// <summary>
        /// Starts as Unknow, so the first SendNetworkState call stores a different value and
        /// broadcasts it.
        /// </summary>
        private ENETWORKTYPE _networkState = ENETWORKTYPE.Unknow;
        /// <summary>
        /// Keeps ping coroutines from overlapping. It is set when one starts and cleared at the end
        /// of IE_CheckNetState.
        /// </summary>
        private bool _checkingNetState = false;
        /// <summary>
        /// Cache for GetDeviceUUID, where null or empty means not fetched yet.
        /// </summary>
        private string _deviceUUID;

        public DeviceManager()
        {
        }

        public void OnSingletonInit()
        {            
            // Default ping target, replaced when ConfigManager supplies a non-empty address. It
            // has to be set before CheckNetworkState starts a ping.
            PingIPAddress = "203.0.113.50";
            if (!string.IsNullOrEmpty(ConfigManager.Instance.PingIPAddress))
            {
                PingIPAddress = ConfigManager.Instance.PingIPAddress;
            }
            // Screen size is read once here, so later resolution changes do not show in
            // ScreenWidth and ScreenHeight.
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
            // Must run before InitQualitySetting, which reads _currentDevice.
            _currentDevice = DeviceEventHandle.Instance.GetDeviceInformation();
            // The return value is discarded, because the result reaches _networkState through
            // SendNetworkState.
            CheckNetworkState();
            InitQualitySetting();
        }

        /// <summary>
        /// Example: TotalRam 512 gives FAST whatever the CPU value, and 4096 with 2400000 gives
        /// GOOD. Both 2048 with 1800000 and 4096 with 1500000 give NORMAL. The FAST test runs
        /// first, so a device low on either figure never reaches GOOD.
        /// </summary>
        void InitQualitySetting()
        {
            if (_currentDevice != null)
            {                
                if (_currentDevice.TotalRam <= 1024 || _currentDevice.CPUMaxFreq <= 1000000)
                {
                    _qualitySetting = QualitySettingCustom.FAST;
                }
                else if (_currentDevice.TotalRam >= 3072 && _currentDevice.CPUMaxFreq >= 2000000)
                {
                    _qualitySetting = QualitySettingCustom.GOOD;
                }
                else
                {
                    _qualitySetting = QualitySettingCustom.NORMAL;
                }
            }
            else
            {
                // Without a device record the middle tier is used.
                _qualitySetting = QualitySettingCustom.NORMAL;
            }
        }

        public void Log()
        {
           
        }

        /**
         * \brief 检查当前网络状态
         */
        public ENETWORKTYPE CheckNetworkState()
        {
            // Starts as None, so any reachability value other than the two connected ones is
            // treated as no network.
            ENETWORKTYPE newType = ENETWORKTYPE.None;
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                newType = ENETWORKTYPE.Wifi;
            }
            else if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                newType = ENETWORKTYPE.MobileNetwork;
            }
            else if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                newType = ENETWORKTYPE.None;
            }

            if (newType != ENETWORKTYPE.None)
            {
                // Only one ping runs at a time. A call arriving while one is running still returns
                // its own classification but sends nothing, and the running check reports the type
                // it captured.
                if (!_checkingNetState)
                {
                    _checkingNetState = true;
                    // The delegate captures newType from this call. A successful ping stores that
                    // type, and a failed one stores None.
                    CoroutineManager.Instance.StartCoroutine(IE_CheckNetState(delegate (bool suc)
                    {
                        if (suc)
                        {
                            SendNetworkState(newType);
                        }
                        else
                        {
                            SendNetworkState(ENETWORKTYPE.None);
                        }
                    }));
                }
            }
            else
            {
                // With no reachability no ping is started: None is stored at once and broadcast if
                // it changed.
                SendNetworkState(newType);
            }
            // Returns the reachability classification, not the state confirmed by the ping.
            return newType;
        }

        /// <summary>
        /// Each loop pass waits 0.1 s. nTime reaches 31 after 31 passes and the 32nd pass breaks,
        /// so the ping gets about 3.2 s. Status is true whenever the ping has finished by the time
        /// the loop ends.
        /// </summary>
        IEnumerator IE_CheckNetState(Callback<bool> checkCb)
        {
            bool status = false;
            Ping ping = new Ping(PingIPAddress);
            int nTime = 0;
            if (ping != null)
            {
                while (!ping.isDone)
                {
                    yield return new WaitForSeconds(0.1f);
                    if (nTime > 30)
                    {
                        nTime = 0;
                        status = false;
                        break;
                    }
                    nTime++;
                }
                if (ping.isDone)
                {
                    status = true;
                }
                // Releases the ping in both outcomes before reporting.
                ping.DestroyPing();
            }
            // The callback runs before the guard is cleared, so a CheckNetworkState reached from
            // inside it would not start a new ping.
            checkCb(status);
            _checkingNetState = false;
        }

        /// <summary>
        /// Stores every value, but broadcasts BROADCAST_NETWORK_STATE_CHANGED with (previous, new)
        /// only when they differ. Repeated identical results stay silent.
        /// </summary>
        void SendNetworkState(ENETWORKTYPE nstage)
        {
            ENETWORKTYPE prevType = _networkState;
            _networkState = nstage;
            //网络类型是否发生变化
            if (_networkState != prevType)
            {
                BroadcastManager.Broadcast(ConstBroadcast.BROADCAST_NETWORK_STATE_CHANGED, prevType, _networkState);
            }
        }

        /// <summary>
        /// Caches the handle's result. A null or empty result, from no activity or a failed Java
        /// call, is not kept, so the next call asks again.
        /// </summary>
        public string GetDeviceUUID()
        {
            if (string.IsNullOrEmpty(_deviceUUID))
            {
                _deviceUUID = DeviceEventHandle.Instance.GetDeviceUUID();
                return _deviceUUID;
            }
            else
            {                
                return _deviceUUID;
            }
        }

        /// <summary>
        /// Plain record of device facts with public, writable fields. DeviceModel is derived once
        /// in the constructor, so changing Model later does not update it.
        /// </summary>
        public class Device
        {
            public string Brand;
            public string Model;
            public string OSVersion;
            public int TotalRam;
            public int CPUMaxFreq;

            public DeviceModel DeviceModel = DeviceModel.UNKNOW;

            public Device(string brand, string model, string version)
            {
                Brand = brand;
                Model = model;
                OSVersion = version;
                DeviceModel = InitDeviceModel();
            }

            DeviceModel InitDeviceModel()
            {
                DeviceModel deviceModel;
                // Exact, case-sensitive match on the model string. Several iPad Pro names share
                // one enum value, and any unlisted string falls to UNKNOW.
                switch(Model)
                {
                    // The "Editor" default from DeviceEventHandle.GetDeviceInformation lands here.
                    case "Editor":
                        deviceModel = DeviceModel.EDITOR;
                        break;
                    case "UnKnow":
                        deviceModel = DeviceModel.UNKNOW;
                        break;
                    case "DefaultAndroid":
                        deviceModel = DeviceModel.DEFAULTANDROID;
                        break;
                    case "iPhone 1G":
                        deviceModel = DeviceModel.IPHONE1G;
                        break;
                    case "iPhone 3G":
                        deviceModel = DeviceModel.IPHONE3G;
                        break;
                    case "iPhone 3GS":
                        deviceModel = DeviceModel.IPHONE3GS;
                        break;
                    case "iPhone 4":
                        deviceModel = DeviceModel.IPHONE4;
                        break;
                    case "iPhone 4S":
                        deviceModel = DeviceModel.IPHONE4S;
                        break;
                    case "iPhone 5":
                        deviceModel = DeviceModel.IPHONE5;
                        break;
                    case "iPhone 5C":
                        deviceModel = DeviceModel.IPHONE5C;
                        break;
                    case "iPhone 5S":
                        deviceModel = DeviceModel.IPHONE5S;
                        break;
                    case "iPhone 6":
                        deviceModel = DeviceModel.IPHONE6;
                        break;
                    case "iPhone 6 Plus":
                        deviceModel = DeviceModel.IPHONE6PLUS;
                        break;
                    case "iPhone 6S":
                        deviceModel = DeviceModel.IPHONE6S;
                        break;
                    case "iPhone 6S Plus":
                        deviceModel = DeviceModel.IPHONE6PLUS;
                        break;
                    case "iPhone SE":
                        deviceModel = DeviceModel.IPHONESE;
                        break;
                    case "iPhone 7":
                        deviceModel = DeviceModel.IPHONE7;
                        break;
                    case "iPhone 7 Plus":
                        deviceModel = DeviceModel.IPHONE7PLUS;
                        break;
                    case "iPhone 8":
                        deviceModel = DeviceModel.IPHONE8;
                        break;
                    case "iPhone 8 Plus":
                        deviceModel = DeviceModel.IPHONE8PLUS;
                        break;
                    case "iPhone X":
                        deviceModel = DeviceModel.IPHONEX;
                        break;                    
                    case "iPhone XR":
                        deviceModel = DeviceModel.IPHONEXR;
                        break;
                    case "iPhone XS":
                        deviceModel = DeviceModel.IPHONEXS;
                        break;
                    case "iPhone XS Max":
                        deviceModel = DeviceModel.IPHONEXSMax;
                        break;
                    case "iPhone 11":
                        deviceModel = DeviceModel.IPHONE11;
                        break;
                    case "iPhone 11 Pro":
                        deviceModel = DeviceModel.IPHONE11Pro;
                        break;
                    case "iPhone 11 Pro Max":
                        deviceModel = DeviceModel.IPHONE11ProMax;
                        break;
                    case "iTouch":
                        deviceModel = DeviceModel.IPODTOUCH1G;
                        break;
                    case "iTouch2":
                        deviceModel = DeviceModel.IPODTOUCH2G;
                        break;
                    case "iTouch3":
                        deviceModel = DeviceModel.IPODTOUCH3G;
                        break;
                    case "iTouch4":
                        deviceModel = DeviceModel.IPODTOUCH4G;
                        break;
                    case "iTouch5":
                        deviceModel = DeviceModel.IPODTOUCH5G;
                        break;
                    case "iTouch6":
                        deviceModel = DeviceModel.IPODTOUCH6G;
                        break;
                    case "iPad":
                        deviceModel = DeviceModel.IPAD;
                        break;
                    case "iPad 3G":
                        deviceModel = DeviceModel.IPAD3G;
                        break;
                    case "iPad 2":
                        deviceModel = DeviceModel.IPAD2;
                        break;
                    case "iPad Mini":
                        deviceModel = DeviceModel.IPADMINI;
                        break;
                    case "iPad 3":
                        deviceModel = DeviceModel.IPAD3;
                        break;
                    case "iPad 4":
                        deviceModel = DeviceModel.IPAD4;
                        break;
                    case "iPad Air":
                        deviceModel = DeviceModel.IPADAIR;
                        break;
                    case "iPad Mini 2":
                        deviceModel = DeviceModel.IPADMINI2;
                        break;
                    case "iPad Mini 3":
                        deviceModel = DeviceModel.IPADMINI3;
                        break;
                    case "iPad Mini 4":
                        deviceModel = DeviceModel.IPADMINI4;
                        break;
                    case "iPad Air 2":
                        deviceModel = DeviceModel.IPADAIR2;
                        break;
                    case "iPad Pro 9.7-inch":
                    case "iPad Pro 12.9-inch":
                        deviceModel = DeviceModel.IPADPRO;
                        break;
                    case "iPad 5":
                        deviceModel = DeviceModel.IPAD5;
                        break;
                    case "iPad Pro 12.9-inch 2":
                    case "iPad Pro 10.5-inch":
                        deviceModel = DeviceModel.IPADPRO2;
                        break;
                    case "iPad 6":
                        deviceModel = DeviceModel.IPAD6;
                        break;
                    case "iPad Pro (11-inch)":
                    case "iPad Pro (12.9-inch) (3rd generation)":
                        deviceModel = DeviceModel.IPADPRO3;
                        break;
                    case "iPad Air (3rd generation)":
                        deviceModel = DeviceModel.IPADAIR3;
                        break;
                    case "iPad mini (5th generation)":
                        deviceModel = DeviceModel.IPADMINI5;
                        break;
                    default:
                        deviceModel = DeviceModel.UNKNOW;
                        break;

                }
                return deviceModel;
            }
        }
    }
}
