using UnityEngine;

namespace UnityFramework
{
    /// <summary>
    /// 路径定义: the paths are read from Application when used, so a changed current directory is seen.
    /// </summary>
    public class Define_Path
    {
        //配置文件名
        public const string config_name = "config.json";

        //平台目录名
        public static string Platform
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.Android:
                        return "Android";
                    case RuntimePlatform.IPhonePlayer:
                        return "iOS";
                    default:
                        return "Standalone";
                }
            }
        }

        public static string StreamingAssetsPath
        {
            get { return Application.streamingAssetsPath; }
        }

        public static string PersistentDataPath
        {
            get { return Application.persistentDataPath; }
        }
    }
}
