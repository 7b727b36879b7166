/*
 * Performs HTTP work with HttpWebRequest in three ways: a GET read as a string, a form POST, or a
 * file streamed to disk that can resume a partial download. HttpHandle holds the request settings
 * (headers, post fields, target folder and file name) and a State that moves from wait to loading
 * to success or fail. Every operation ends in Finish, which fires OnFinish once and then clears
 * it. LoadFile compares any local file with the remote length and then either marks it done, asks
 * for a byte range, or deletes it; after that it starts asynchronous reads, and ReadCallBack
 * writes each chunk through a LoadFileRequestState and issues the next read until the stream ends.
 * LoadFile, ReadCallBack and Abort take the same lock.
 */
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using System.Text;
using System.IO;

namespace UnityFramework
{
    /// <summary>
    /// 加载文件的请求状态类.
    /// 包含链接的实例，链接的响应对象和读取信息的缓存
    /// </summary>
    public class LoadFileRequestState
    {
        // Buffer to read the response into
        public const int buffetSize = 512;
        // Accumulate response data here
        public StringBuilder m_requestData;
        // 用来存放读取出的信息的缓存
        public byte[] m_bufferRead;
        // Request响应对象
        public HttpWebResponse response;
        // 响应流
        public Stream m_streamResponse;
        // 文件流
        public FileStream fileStream;

        /// <summary>
        /// Creates the target folder and opens the file. A nonzero continuePos keeps the existing
        /// bytes and places the write position after them, while 0 creates or truncates the file.
        /// For example, continuePos 1000 makes the first write land at byte 1000.
        /// </summary>
        public LoadFileRequestState(string path, string fileName, int continuePos = 0)
        {
            FileTool.CreateDirectory(path);
            // Each BeginRead fills this buffer, up to buffetSize bytes per chunk.
            m_bufferRead = new byte[buffetSize];
            m_requestData = new StringBuilder("");
            m_streamResponse = null;

            string fileFullName = FileTool.GetFullPath(path, fileName);
            if (continuePos != 0)
            {
                // File.OpenWrite does not truncate and starts at position 0, so seeking relative
                // to Current ends exactly at continuePos.
                fileStream = File.OpenWrite(fileFullName);
                fileStream.Seek(continuePos, SeekOrigin.Current);
            }
            else
            {
                fileStream = new FileStream(fileFullName, FileMode.Create);
            }
        }

    }


    /// <summary>
    /// 加载处理器状态
    /// </summary>
    public class HttpHandle
    {
        /// <summary>
        /// LoadFile, ReadCallBack and Abort all lock this object. They may run on the caller's
        /// thread or on a read-completion thread. Monitor locks are reentrant, so Abort called from
        /// inside ReadCallBack does not deadlock.
        /// </summary>
        private object locked = new object();  //锁线程.

        public EHTTPHANDLESTATE State;  //加载器状态
        private string _url;    //加载地址
        public string Path;     //存储文件路径
        public string FileName;  //存储文件名

        public EHTTPACTIONHANDLETYPE HandleType;    //处理类型

        private LoadFileRequestState _myRequestState;   //加载文件接受状态
        private HttpWebRequest _webRequest;     //http请求对象
        private Dictionary<string, string> _headerMessage;  //头消息
        private Dictionary<string, string> _postValue;      //post消息

        public string Result;   //存储结果
        /// <summary>
        /// Received invokes this and Finish invokes OnFinish. Each is cleared before it runs, so it
        /// fires at most once for each assignment.
        /// </summary>
        public Callback<HttpHandle> OnReceive = null;   //收到url请求的
        public Callback<HttpHandle> OnFinish = null;    //加载流程完成回调
        public object CustomParameter;  //附加参数 可以用来记录url.

        /// <summary>
        /// Only when this is true does LoadFile send a Range request for a local file shorter than
        /// the remote one.
        /// </summary>
        public bool isContinue = false;    //是否断点传输  
        /// <summary>
        /// After a resume this counts the bytes already on disk plus the bytes still to come.
        /// ReadLength starts at the local size and grows with each chunk.
        /// </summary>
        public long TotalLength = 0;    //文件总长度
        public long ReadLength = 0; //文件当前已读长度
        public float HandleTime;    //加载该文件消耗的时间

        /// <summary>
        /// State starts at wait. The constructor sets only OnReceive, so callers must assign
        /// OnFinish before starting an operation if they want the completion callback.
        /// </summary>
        public HttpHandle(string url, Callback<HttpHandle> onReceive, EHTTPACTIONHANDLETYPE handleType)
        {
            _headerMessage = new Dictionary<string, string>();
            _postValue = new Dictionary<string, string>();
            State = EHTTPHANDLESTATE.wait;
            _url = url;
            OnReceive += onReceive;
            HandleType = handleType;
        }

        /// <summary>
        /// 设置http协议的头信息
        /// </summary>
        /// <param name="msg"></param>
        public void SetHeader(Dictionary<string, string> msg)
        {
            // Merges the given headers into the stored ones: existing keys are overwritten, new
            // keys are added, and a null msg is ignored. The headers are applied on the next
            // CreateWebRequest.
            if (_headerMessage == null)
            {
                _headerMessage = new Dictionary<string, string>();
            }
            if (msg != null)
            {
                List<string> keys = new List<string>(msg.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (_headerMessage.ContainsKey(keys[i]))
                    {
                        _headerMessage[keys[i]] = msg[keys[i]];
                    }
                    else
                    {
                        _headerMessage.Add(keys[i], msg[keys[i]]);
                    }
                }
            }
        }

        /// <summary>
        /// 设置post协议方式要发送的数据
        /// </summary>
        /// <param name="value"></param>
        public void SetPostValue(Dictionary<string, string> value)
        {
            // Same merge rules as SetHeader. Post reads these fields to build the request body.
            if (_postValue == null)
            {
                _postValue = new Dictionary<string, string>();
            }
            if (value != null)
            {
                List<string> keys = new List<string>(value.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (_postValue.ContainsKey(keys[i]))
                    {
                        _postValue[keys[i]] = value[keys[i]];
                    }
                    else
                    {
                        _postValue.Add(keys[i], value[keys[i]]);
                    }
                }
            }
        }

        /// <summary>
        /// 以字符串形式加载
        /// </summary>
        public string LoadStringValue()
        {
            // Synchronous GET that blocks until the whole body has been read as text. If anything
            // throws, the error is logged, State becomes fail and an empty string is returned.
            string _resultString = "";
            try
            {
                _webRequest = CreateWebRequest(_url);
                WebResponse _response = _webRequest.GetResponse();
                Stream _streamResponse = _response.GetResponseStream();
                State = EHTTPHANDLESTATE.loading;

                using (StreamReader _streamRead = new StreamReader(_streamResponse))
                {
                    _resultString = _streamRead.ReadToEnd();
                    _streamRead.Close();
                }

                Result = _resultString;
                _response.Close();
                _streamResponse.Close();
                State = EHTTPHANDLESTATE.success;
            }
            catch (System.Exception err)
            {
                Debug.LogError("LoadStringValue Fail URL = " + _url);
                Debug.LogError("HttpHandle error = " + err);
                State = EHTTPHANDLESTATE.fail;
            }

            // Finish runs on both success and failure, so OnFinish sees the final State.
            Finish();

            return _resultString;
        }

        /// <summary>
        /// Post
        /// </summary>
        public string Post()
        {
            // Synchronous form POST. It returns the response text, or an empty string on failure,
            // and in both cases it calls Finish first.
            string _resultString = "";
            try
            {
                _webRequest = CreateWebRequest(_url);
                _webRequest.Method = "POST";
                _webRequest.ContentType = "application/x-www-form-urlencoded";
                State = EHTTPHANDLESTATE.loading;

                if (_postValue != null)
                {
                    StringBuilder param = new StringBuilder();
                    List<string> keys = new List<string>(_postValue.Keys);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (i > 0) param.Append("&");
                        // Pairs are joined as key=value with & and inserted exactly as given. For
                        // example, {a:1, b:2} becomes "a=1&b=2".
                        param.AppendFormat("{0}={1}", keys[i], _postValue[keys[i]]);
                    }

                    byte[] bin = Encoding.UTF8.GetBytes(param.ToString());

                    // ContentLength uses the UTF-8 byte count, not the character count.
                    // HttpWebRequest requires it to be set before GetRequestStream is called.
                    _webRequest.ContentLength = bin.Length;

                    using (var stream = _webRequest.GetRequestStream())
                    {
                        stream.Write(bin, 0, bin.Length);
                        stream.Close();
                    }
                }

                WebResponse _response = _webRequest.GetResponse();

                Stream _streamResponse = _response.GetResponseStream();

                State = EHTTPHANDLESTATE.loading;

                using (StreamReader _streamRead = new StreamReader(_streamResponse))
                {
                    _resultString = _streamRead.ReadToEnd();
                    _streamRead.Close();
                }

                Result = _resultString;
                _response.Close();
                _streamResponse.Close();
                State = EHTTPHANDLESTATE.success;
            }
            catch (System.Exception err)
            {
                // Unlike LoadStringValue, this failure is logged with Debug.Log, not LogError.
                Debug.Log("HttpHandle error = " + err);
                State = EHTTPHANDLESTATE.fail;
            }
            Finish();
            return _resultString;
        }

        /// <summary>
        /// 创建请求
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private HttpWebRequest CreateWebRequest(string url)
        {
            // The returned request has keep-alive off, caching off, and a fresh header collection
            // built from the stored headers. The "as" cast yields null for a scheme that does not
            // create an HttpWebRequest; those settings are then skipped and null is returned.
            HttpWebRequest _webRequest = null;
            if (url.StartsWith("https", System.StringComparison.OrdinalIgnoreCase))
            {
                // This callback is set on ServicePointManager, so it applies to every later TLS
                // connection in the process, not only this request.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                _webRequest = WebRequest.Create(_url) as HttpWebRequest;
                _webRequest.ProtocolVersion = System.Net.HttpVersion.Version11;
            }
            else
            {
                _webRequest = WebRequest.Create(_url) as HttpWebRequest;
            }
            if(_webRequest != null)
            {
                _webRequest.KeepAlive = false;
                // With NoCacheNoStore, the length check in LoadFile sees the server's current
                // response and not a cached copy.
                _webRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                if (_headerMessage != null)
                {
                    var collection = new WebHeaderCollection();
                    List<string> keys = new List<string>(_headerMessage.Keys);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        collection.Add(keys[i], _headerMessage[keys[i]]);
                    }
                    _webRequest.Headers = collection;
                }
            }
            return _webRequest;
        }

        /// <summary>
        /// 以流的方式去加载文件.
        /// </summary>
        public void LoadFile()
        {
            // The whole setup runs under the lock. If BeginRead completes synchronously and calls
            // ReadCallBack on this thread, the reentrant lock lets it through.
            lock (locked)
            {
                try
                {
                    int localLength = 0;
                    _webRequest = CreateWebRequest(_url);
                    string fileName = this.Path + "/" + this.FileName;
                    bool isOver = false;

                    // When a file already exists, a first full request is sent only to read its
                    // ContentLength and compare it with the local size.
                    if (System.IO.File.Exists(fileName))
                    {
                        FileStream file = File.OpenRead(fileName);
                        int size = (int)file.Length;
                        file.Close();

                        localLength = size;
                        HttpWebResponse checkResponse = (HttpWebResponse)_webRequest.GetResponse();
                        long remoteLength = checkResponse.ContentLength;
                        checkResponse.Close();
                        checkResponse = null;

                        // Equal sizes mean the file counts as complete and nothing is downloaded.
                        // For example, local 2048 and remote 2048 give isOver.
                        if (remoteLength == localLength)
                        {
                            isOver = true;
                        }
                        else
                        {
                            // The check request has already been sent, so a new request is made; a
                            // Range header can be added only before sending.
                            _webRequest.Abort();
                            _webRequest = CreateWebRequest(_url);
                            /*目前就算大小不一致重头下载. 也不会有什么问题. 但是增大流量和下载时间*/
                            if (isContinue && remoteLength > localLength)
                            {
                                // For example, local 1000 with remote 5000 and isContinue true
                                // asks for bytes 1000 onward. remoteLength comes from the unranged
                                // check, so it is the full size.
                                _webRequest.AddRange(size);
                            }
                            else
                            {
                                // Here the local file is shorter without resume, or longer than
                                // the remote one, so it is discarded. localLength 0 makes the state
                                // object create a new file.
                                FileTool.DeleteFile(fileName);
                                localLength = 0;
                            }
                        }
                    }

                    // When the file is complete, both lengths are set to its size, Close releases
                    // the check request, and OnFinish fires with success.
                    if (isOver)
                    {
                        TotalLength = localLength;
                        ReadLength = localLength;
                        State = EHTTPHANDLESTATE.success;
                        Close();
                        Finish();
                    }
                    else
                    {
                        /*从服务器发出read请求.*/
                        HttpWebResponse response = (HttpWebResponse)_webRequest.GetResponse();
                        State = EHTTPHANDLESTATE.loading;
                        // A server that ignores the range sends the whole file, which then
                        // replaces the local part.
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            localLength = 0;
                        }
                        // For example, a 206 response with ContentLength 4000 after 1000 local
                        // bytes gives TotalLength 5000 and ReadLength 1000. With a 200 response
                        // localLength is 0, so the totals match the full body.
                        TotalLength = response.ContentLength + localLength;
                        ReadLength = localLength;

                        // The state object owns the file stream, the response and its stream until
                        // Close disposes them. localLength 0 makes it truncate the file.
                        _myRequestState = new LoadFileRequestState(this.Path, this.FileName, localLength);
                        _myRequestState.response = response;
                        Stream responseStream = response.GetResponseStream();
                        _myRequestState.m_streamResponse = responseStream;

                        // Begin reading contents of the response data
                        responseStream.BeginRead(_myRequestState.m_bufferRead, 0, LoadFileRequestState.buffetSize, new System.AsyncCallback(ReadCallBack), _myRequestState);
                    }
                }
                catch (WebException webex)
                {
                    // Only WebException is handled here. Abort releases everything, sets fail and
                    // fires OnFinish, and then the exception is rethrown to the caller.
                    Debug.Log(webex.ToString());
                    System.GC.Collect();
                    Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// 收到请求回调
        /// </summary>
        public void Received()
        {
            // Taking the delegate and clearing the field before the call makes OnReceive fire only
            // once, even if the callback calls Received again.
            if (OnReceive != null)
            {
                Callback<HttpHandle> temp = OnReceive;
                OnReceive = null;
                temp(this);
            }
        }

        /// <summary>
        /// 加载流程完成
        /// </summary>
        private void Finish()
        {
            // OnFinish is cleared before it is called. A nested Finish, for example from Abort,
            // does not invoke it a second time.
            if (OnFinish != null)
            {
                Callback<HttpHandle> temp = OnFinish;
                OnFinish = null;
                temp(this);
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            // Releases the stream, the file and the response, then drops the state object. A
            // second call does nothing for what is already null. Close does not change State or
            // call Finish; its callers do.
            if(_myRequestState != null)
            {
                _myRequestState.m_streamResponse.Close();
                _myRequestState.m_streamResponse.Dispose();
                _myRequestState.fileStream.Close();
                _myRequestState.fileStream.Dispose();
                _myRequestState.response.Close();
                _myRequestState = null;
            }
            if(_webRequest != null)
            {
                // When a response has already arrived, GetResponse returns that same response,
                // which is closed before the request is aborted.
                if(_webRequest.HaveResponse)
                    _webRequest.GetResponse().Close();
                _webRequest.Abort();
                _webRequest = null;
            }
        }

        /// <summary>
        /// 终止接收.
        /// </summary>
        public void Abort()
        {
            // Used after errors and by callers: it closes, marks the handle as fail and notifies
            // OnFinish, all under the shared lock.
            lock(locked)
            {
                this.Close();
                State = EHTTPHANDLESTATE.fail;
                Finish();
            }
        }

        /// <summary>
        /// 每次读取完指定长度后，继续读取，直到读取完整文件
        /// </summary>
        /// <param name="IAresult"></param>
        private void ReadCallBack(System.IAsyncResult IAresult)
        {
            // Handles one finished asynchronous read. A positive count is written and flushed, and
            // the next read is chained with another callback. A count of 0 means the body has
            // ended, so the handle closes, becomes success and calls Finish. For example, a
            // 1300-byte body arrives as reads of up to 512 bytes each, followed by a final read of
            // 0.
            lock(locked)
            {
                try
                {
                    LoadFileRequestState myRequestState = (LoadFileRequestState)IAresult.AsyncState;
                    Stream responseStream = myRequestState.m_streamResponse;
                    int read = responseStream.EndRead(IAresult);
                    // ReadLength grows before the zero check, but a read of 0 adds nothing.
                    ReadLength += read;

                    if (read > 0)
                    {
                        //write stream
                        myRequestState.fileStream.Write(myRequestState.m_bufferRead, 0, read);
                        myRequestState.fileStream.Flush();
                        // Each chained read gets a fresh buffer of the same size.
                        myRequestState.m_bufferRead = new byte[LoadFileRequestState.buffetSize];
                        responseStream.BeginRead(myRequestState.m_bufferRead, 0, LoadFileRequestState.buffetSize, new System.AsyncCallback(ReadCallBack), myRequestState);
                    }
                    else
                    {
                        this.Close();
                        State = EHTTPHANDLESTATE.success;
                        Finish();
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure in reading or writing ends the download through Abort, which
                    // sets fail and fires OnFinish.
                    Abort();
                    Debug.Log(e.ToString());
                }
            }
        }

        /// <summary>
        /// 输出日志.
        /// </summary>
        public void Log()
        {
            Debug.Log("/****************HttpHandle begin ****************/");
            Debug.Log("URl = " + _url);
            // The constructor always creates _headerMessage, so it is non-null here.
            List<string> keys = new List<string>(_headerMessage.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                Debug.Log("heard  " + keys[i] + "  "+ _headerMessage[keys[i]]);
            }
            
            Debug.Log("PATH = " + Path);
            Debug.Log("FILENAME = " + FileName);
            Debug.Log("STATE = " + State.ToString());
            // The percentage is ReadLength over TotalLength. For example, 256 of 1024 prints
            // "25.00% 256/1024". When TotalLength is 0, the float division gives NaN or infinity
            // instead of a number.
            Debug.Log("READ/TOTAL = " + (ReadLength / (float)TotalLength * 100f).ToString("f2") + "% " + ReadLength.ToString() + "/" + TotalLength.ToString());
            Debug.Log("HandleType = " + HandleType.ToString());
            Debug.Log("/****************HttpHandle end ****************/");
        }

        /// <summary>
        /// 验证信任ssl地址.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // A server certificate is accepted only when validation reported no policy errors at
            // all.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Appends "&amp;v=" and the configured version, so the URL is expected to carry a query
        /// part already. For example, "p?x=1" becomes "p?x=1&amp;v=" followed by the version.
        /// </summary>
        public static string AddVersionSuffix(string url)
        {
            return new StringBuilder(url).Append("&v=").Append(ConfigManager.Instance.Version).ToString();
        }

        /// <summary>
        /// Removes one trailing &amp; and then appends "&amp;key=value" for each entry, with values
        /// inserted as given. For example, "p?a=1&amp;" with {b:2} gives "p?a=1&amp;b=2". A null
        /// head returns null.
        /// </summary>
        public static string SpliceUrl(string head, IDictionary<string,string> values)
        {
            if(head != null)
            {
                if (head.EndsWith("&"))
                {
                    head = head.Substring(0, head.Length - 1);
                }
                StringBuilder url = new StringBuilder(head);

                var keys = new List<string>(values.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    url.Append("&");
                    url.Append(keys[i]);
                    url.Append("=");
                    url.Append(values[keys[i]]);
                }
                return url.ToString();
            }
            else
            {
                return null;
            }
        }
    }

}
