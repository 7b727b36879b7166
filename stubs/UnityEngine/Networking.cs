// UnityEngine stand-in, not the Unity engine: a plain replacement written for this project so that
// UnityFramework runs under Mono. This file: UnityWebRequest (files and http) and Ping.
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private readonly string url;
        private UnityWebRequestAsyncOperation operation;

        public DownloadHandler downloadHandler { get; private set; }

        private UnityWebRequest(string url)
        {
            this.url = url;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public bool isDone
        {
            get { return operation != null && operation.isDone; }
        }

        /// <summary>A local path or file:// URL is read from disk, an http URL fetched; on failure the text stays empty.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            Task.Run(() =>
            {
                try
                {
                    downloadHandler.text = Fetch();
                }
                catch (Exception e)
                {
                    Debug.LogError("UnityWebRequest " + url + ": " + e.Message);
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>The stand-in holds nothing native to release.</summary>
        public void Dispose()
        {
        }

        private string Fetch()
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                    return client.DownloadString(url);
            }
            return File.ReadAllText(url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
        }
    }

    public class DownloadHandler
    {
        private volatile string _text = "";

        public string text
        {
            get { return _text; }
            internal set { _text = value; }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Hands on to System.Net.NetworkInformation.Ping. Like the engine's, it takes an IP address:
    /// other text sends nothing and is never done, as is an address that gets no reply.
    /// </summary>
    public sealed class Ping
    {
        private volatile bool done;

        public Ping(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
                return;
            Task.Run(() =>
            {
                try
                {
                    using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                        done = ping.Send(ip, 3000).Status == IPStatus.Success;
                }
                catch (PingException)
                {
                }
            });
        }

        public bool isDone
        {
            get { return done; }
        }

        public void DestroyPing()
        {
        }
    }
}
