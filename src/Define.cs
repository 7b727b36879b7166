/*
 * Enumerations shared across the framework for asset load stages, HTTP handler states and actions,
 * network type, quality level and device model. No member has an explicit value, so each value is
 * its position counted from zero, and inserting or reordering members changes the numbers.
 */
namespace UnityFramework
{
    //资源加载状态
    public enum EASSETSTAGE
    {
        init,
        wait,
        loading,
        /// <summary>
        /// The tests compare enum names as text, for example "ui:success:first", so renaming
        /// success or fail changes the strings they expect.
        /// </summary>
        success,
        fail,
    }

    //Http处理器状态
    public enum EHTTPHANDLESTATE
    {
        wait,
        prepare,
        loading,
        success,
        fail,
    }

    //Http处理类型
    public enum EHTTPACTIONHANDLETYPE
    {
        GetStringValue,
        Post,
        LoadFile,
    }

    //网络类型
    public enum ENETWORKTYPE
    {
        Unknow,
        None,
        /// <summary>
        /// DeviceTests expects this exact name to appear in the network-change text, for example
        /// "&gt;Wifi".
        /// </summary>
        Wifi,
        MobileNetwork,
    }

    //画质
    public enum QualitySettingCustom
    {
        FAST,
        NORMAL,
        GOOD,
    }

    //设备型号
    public enum DeviceModel
    {
        UNKNOW,
        EDITOR,
        DEFAULTANDROID,
        IPHONE1G,
        IPHONE3G,
        IPHONE3GS,
        IPHONE4,
        IPHONE4S,
        IPHONE5,
        IPHONE5C,
        IPHONE5S,
        IPHONE6,
        IPHONE6PLUS,
        IPHONE6S,
        IPHONESE,
        IPHONE7,
        IPHONE7PLUS,
        IPHONE8,
        IPHONE8PLUS,
        IPHONEX,
        IPHONEXR,
        IPHONEXS,
        IPHONEXSMax,
        IPHONE11,
        IPHONE11Pro,
        IPHONE11ProMax,
        IPODTOUCH1G,
        IPODTOUCH2G,
        IPODTOUCH3G,
        IPODTOUCH4G,
        IPODTOUCH5G,
        IPODTOUCH6G,
        IPAD,
        IPAD3G,
        IPAD2,
        IPADMINI,
        IPAD3,
        IPAD4,
        IPADAIR,
        IPADMINI2,
        IPADMINI3,
        IPADMINI4,
        IPADAIR2,
        IPADPRO,
        IPAD5,
        IPADPRO2,
        IPAD6,
        IPADPRO3,
        IPADAIR3,
        IPADMINI5,
    }
}
