namespace UnityFramework
{
    /// <summary>
    /// 广播消息的键
    /// </summary>
    public class ConstBroadcast
    {
        //网络状态变化 (ENETWORKTYPE 旧状态, ENETWORKTYPE 新状态)
        public const string BROADCAST_NETWORK_STATE_CHANGED = "BROADCAST_NETWORK_STATE_CHANGED";
        //返回键
        public const string BROADCAST_ON_ANDROID_BACK_BUTTON = "BROADCAST_ON_ANDROID_BACK_BUTTON";
        //设备回调 (string)
        public const string BROADCAST_DEVICE_CALLBACK = "BROADCAST_DEVICE_CALLBACK";
        //URL关闭
        public const string BROADCAST_DEVICE_WEBVIEWCLOSED = "BROADCAST_DEVICE_WEBVIEWCLOSED";
        //头像上传完成 (string)
        public const string BROADCAST_ON_AVATER_CALLBACK = "BROADCAST_ON_AVATER_CALLBACK";
        //已保存图片 (string)
        public const string BROADCAST_ON_SAVEDPIC_CONFIRM = "BROADCAST_ON_SAVEDPIC_CONFIRM";
        //uuid (string)
        public const string BROADCAST_ANDROID_ON_GET_UUID = "BROADCAST_ANDROID_ON_GET_UUID";
        //分享结果 (string)
        public const string BROADCAST_ANDROID_SHARE_CALLBACK = "BROADCAST_ANDROID_SHARE_CALLBACK";
        //Logo信息获取完成
        public const string BROADCAST_ANDROID_GET_LOGOINFO_FINISH = "BROADCAST_ANDROID_GET_LOGOINFO_FINISH";
    }
}
