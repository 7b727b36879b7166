/*
 * Loads startup settings from a JSON config file. Init reads the package channel, then reads the
 * file from persistent data if it is present, otherwise from StreamingAssets through
 * UnityWebRequest. It passes the text to SerializeConfig, which fills the read-only properties.
 * The instance is created on first access.
 */
namespace UnityFramework
{
	using UnityEngine;
	using System.Collections;
	using System.Collections.Generic;
	using System;

	public class ConfigManager : ISingleton 
	{

		private static ConfigManager _instance;
		public static ConfigManager Instance 
		{
			get 
			{
				if( _instance == null ) 
				{
					_instance = new ConfigManager();
					_instance.OnSingletonInit();
				}
				return _instance;
			}
		}

		//版本号
		public string Version
		{
			get;
			private set;
		}

		private string _channel;
		//渠道号
		public string Channel {
			get;
			set;
		}
        
        //窗口宽度
        public float BuildWidth
		{
			get;
			set;
		}

		//窗口高度
		public float BuildHeight
		{
			get;
			set;
		}

		//Http地址前缀
		public string HttpURLHead
		{
			get;
			private set;
		}
        
		public string HttpURLHead_Test_Internal{
			get;
			private set;
		}

		public string HttpURLHead_Test_External{
			get;
			private set;
		}
        
		public string PingIPAddress
		{
			get;
			private set;
		}

		private ConfigManager()
		{

		}

		public void OnSingletonInit(){
			_channel = null;
		}

        /// <summary>
        /// Must run as a coroutine and finish before the settings are read; until then they keep
        /// their defaults.
        /// </summary>
        public IEnumerator Init()
        {
            Channel = DeviceEventHandle.Instance.GetPackageChannel();

            string path = Define_Path.PersistentDataPath + "/" + Define_Path.Platform + "/" + Define_Path.config_name;
            string config;
            if (FileTool.ExistsFile(path))
            {
                config = FileTool.LoadTxtFile(path);
            }
            else
            {
                path = Define_Path.StreamingAssetsPath + "/" + Define_Path.Platform + "/" + Define_Path.config_name;
                UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(path);
                yield return request.SendWebRequest();
                // Polls at most 101 times at 0.01 s of real time, about one second, before giving
                // up with an empty string.
                int timeout = 0;
                while (!request.isDone)
                {
                    if (timeout > 100)
                    {
                        break;
                    }
                    timeout += 1;

                    yield return new WaitForSecondsRealtime(0.01f);
                }
                if (request.isDone)
                {
                    config = request.downloadHandler.text;
                }
                else
                {
                    config = "";
                }
                request.Dispose();
            }

            SerializeConfig(config);
            yield return null;
		}

		private void SerializeConfig(string value){
			try {
                Debug.Log("Get Config value = " + value);
                Hashtable configValues = MiniJSON.jsonDecode(value) as Hashtable;
                // Version comes from the application, not from the config file.
                Version = UnityEngine.Application.version;

				// buildWidth, buildHeight and HttpURLHead must be present, and the sizes must be
				// JSON strings of integers such as "1280"; otherwise the cast or parse throws, and
				// the catch logs the error and quits the application.
				BuildWidth = int.Parse ((string)configValues ["buildWidth"]);
				BuildHeight = int.Parse ((string)configValues ["buildHeight"]);

				HttpURLHead = (string)configValues ["HttpURLHead"];

                // Each optional key leaves its property null when it is absent.
                if (configValues.ContainsKey("URLTestInternal")) {
					HttpURLHead_Test_Internal = configValues ["URLTestInternal"] as string;
				}
				if (configValues.ContainsKey ("URLTestExternal")) {
					HttpURLHead_Test_External = configValues ["URLTestExternal"] as string;
				}
				if (configValues.ContainsKey ("pingIPAddress")) {
					PingIPAddress = configValues ["pingIPAddress"] as string;
				}

			} catch (Exception e) {
				Debug.LogError ("ConfigManager Init Faile");
                Debug.LogError ("Exception = " + e);
				Application.Quit ();
			}
		}
    }
}
