/*
 * Queues HTTP handles and drives them through their life cycle. HttpAction puts a handle in the
 * wait queue. While fewer than threadsMaxCount run, Update starts one waiting handle per frame on
 * a new background thread. ThreadHttp subscribes HttpActionFinish to the handle's OnFinish, marks
 * it prepare and calls the request method for its type. HttpActionFinish moves the handle into the
 * finish queue and its thread into the dispose queue, and Update then delivers one finished handle
 * and aborts one queued thread per frame. _aliveThread maps each running handle to its thread and
 * is also the lock for the shared lists and queues.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net;
using System.Threading;
using System.Linq;
using System.Collections.Concurrent;
using UnityFramework;

namespace UnityFramework
{
    /// <summary>
    /// Runs queued HTTP handles on background threads, at most threadsMaxCount at a time. Finished
    /// results are handed back in Update, so their callbacks run on the main thread.
    /// </summary>
    [MonoSingletonPath("[NetWork]/NetWorkManager")]
    public class NetworkManager : ManagerBase, ISingleton
    {
        #region MonoSingleton
        public static NetworkManager Instance { get { return MonoSingletonProperty<NetworkManager>.Instance; } }
        #endregion

        List<HttpHandle> _httpHandles;
        Queue<HttpHandle> _waitHttpHandle;
        Queue<HttpHandle> _finishHttpHandle;
        ConcurrentDictionary<HttpHandle, Thread> _aliveThread;
        Queue<Thread> _waitDisposeThread;

        /// <summary>
        /// Seconds a handle may stay in the prepare state before Update aborts it.
        /// </summary>
        float reloadWaitTime = 15f;
        /// <summary>
        /// With 1, requests run strictly one at a time; a higher value allows that many request
        /// threads at once.
        /// </summary>
        int threadsMaxCount = 1;

        /// <summary>
        /// Number of running request threads, raised in ActivateHttpAction and lowered in
        /// HttpActionFinish.
        /// </summary>
        int _threadCount;
        /// <summary>
        /// Update starts no handle while this is false; OnSingletonInit sets it and
        /// CloseAllAliveAction clears it briefly.
        /// </summary>
        bool _allowStartAction = false;

        #region Constructed Function
        NetworkManager() { }
        #endregion

        public void OnSingletonInit()
        {
            // Allows up to 30 concurrent connections per host, and a DNS refresh timeout of 0
            // makes each resolved address expire at once.
            ServicePointManager.DefaultConnectionLimit = 30;
            ServicePointManager.DnsRefreshTimeout = 0;

            _httpHandles = new List<HttpHandle>();
            _waitHttpHandle = new Queue<HttpHandle>();
            _finishHttpHandle = new Queue<HttpHandle>();
            _aliveThread = new ConcurrentDictionary<HttpHandle, Thread>();
            _waitDisposeThread = new Queue<Thread>();

            _threadCount = 0;
            _allowStartAction = true;
        }

        void Update()
        {
            float deltaTime = Time.deltaTime;
            #region 检查正在处理的Http请求
            // Only handles in the prepare state accumulate time. At 60 frames per second, 15
            // seconds is about 900 frames before the abort. Request threads add and remove
            // handles under the lock, so the loop runs on a copy taken under it.
            HttpHandle[] httpHandles;
            lock (_aliveThread)
            {
                httpHandles = _httpHandles.ToArray();
            }
            for (int i = 0; i < httpHandles.Length; i++)
            {
                if (httpHandles[i].State == EHTTPHANDLESTATE.prepare)
                {
                    httpHandles[i].HandleTime += deltaTime;
                    if (httpHandles[i].HandleTime > reloadWaitTime)
                    {
                        httpHandles[i].Abort();
                    }
                }
            }
            #endregion

            #region 处理Action
            // At most one handle starts per frame, so with a limit above 1 the threads fill up
            // over several frames.
            if (_threadCount < threadsMaxCount && _allowStartAction)
            {
                ActivateHttpAction();
            }
            #endregion

            #region 处理完成的Action
            // One finished handle is delivered per frame. Received runs before Close, so callbacks
            // still see the handle's result. Request threads enqueue under the lock.
            if (_finishHttpHandle.Count > 0)
            {
                HttpHandle finishHandle;
                lock (_aliveThread)
                {
                    finishHandle = _finishHttpHandle.Dequeue();
                }
                if (finishHandle != null)
                {
                    finishHandle.Received();
                    finishHandle.Close();
                }
            }
            #endregion

            #region 销毁发生错误却没有被销毁的线程
            if (_waitDisposeThread.Count > 0)
            {
                Thread thread;
                lock (_aliveThread)
                {
                    thread = _waitDisposeThread.Dequeue();
                }
                if (thread != null)
                {
                    // Threads are aborted here on the main thread, only after HttpActionFinish has
                    // handed them over.
                    thread.Abort();
                }
            }
            #endregion
        }

        void OnDestroy()
        {
            #region Close正在处理的Http请求
            // Running handles are aborted first, then their threads. The threads are copied to a
            // list so the loop does not walk the concurrent dictionary while entries are removed.
            // The handles are copied under the lock for the same reason as in Update.
            HttpHandle[] httpHandles;
            lock (_aliveThread)
            {
                httpHandles = _httpHandles.ToArray();
            }
            for (int i = 0; i < httpHandles.Length; i++)
            {
                httpHandles[i].Abort();
            }

            List<Thread> threads = new List<Thread>(_aliveThread.Values);
            for (int i = 0; i < threads.Count; i++)
            {
                threads[i].Abort();
            }
            #endregion
        }

        /// <summary>
        /// Returns null for a null or empty URL; the handle is only built, not queued, until it is
        /// passed to HttpAction.
        /// </summary>
        public static HttpHandle HttpStrAction(string url, Callback<HttpHandle> callback)
        {
            HttpHandle handle = null;
            if (url != null && url.Length > 0)
            {
                handle = new HttpHandle(url, callback, EHTTPACTIONHANDLETYPE.GetStringValue);
            }
            return handle;
        }

        /// <summary>
        /// Same URL rule as HttpStrAction; path, fileName and isContinue are stored on the handle
        /// before it is queued.
        /// </summary>
        public static HttpHandle HttpLoadFileAction(string url, string path, string fileName, bool isContinue = false, Callback<HttpHandle> callback = null)
        {
            HttpHandle handle = null;
            if (url != null && url.Length > 0)
            {
                handle = new HttpHandle(url, callback, EHTTPACTIONHANDLETYPE.LoadFile);
                handle.Path = path;
                handle.FileName = fileName;
                handle.isContinue = isContinue;
            }
            return handle;
        }

        /// <summary>
        /// Null is ignored; otherwise the handle is marked wait and queued, and the same handle is
        /// returned so a factory call can be wrapped directly.
        /// </summary>
        public HttpHandle HttpAction(HttpHandle action)
        {
            if (action != null)
            {
                action.State = EHTTPHANDLESTATE.wait;
                _waitHttpHandle.Enqueue(action);
            }
            return action;
        }

        private void HttpActionFinish(HttpHandle action)
        {
            if (action != null)
            {
                // Runs on whichever thread raises OnFinish, hence the lock; the count is lowered
                // only if the handle was still registered, so it drops once per started thread.
                lock (_aliveThread)
                {
                    Thread thread = null;
                    if (_aliveThread.TryGetValue(action, out thread))
                    {
                        _aliveThread.TryRemove(action, out thread);
                        _threadCount--;
                    }

                    _httpHandles.Remove(action);
                    _finishHttpHandle.Enqueue(action);
                    if (thread != null)
                    {
                        //加入销毁列队由Update进行销毁
                        _waitDisposeThread.Enqueue(thread);
                    }
                }
            }
        }

        private void ActivateHttpAction()
        {
            if (_waitHttpHandle.Count > 0)
            {
                lock (_aliveThread)
                {
                    // A handle that is already running is logged and moved to the back of the
                    // queue, to be retried on a later frame rather than getting a second thread.
                    HttpHandle handle = _waitHttpHandle.Dequeue();
                    if (!_aliveThread.ContainsKey(handle))
                    {
                        _threadCount++;
                        Thread thread = new Thread(ThreadHttp);
                        // Background threads do not keep the process alive on exit.
                        thread.IsBackground = true;
                        if (_aliveThread.TryAdd(handle, thread))
                        {
                            // The handle is registered before its thread starts, so
                            // HttpActionFinish finds it even if the request finishes at once.
                            thread.Start(handle);
                        }
                        else
                        {
                            _waitHttpHandle.Enqueue(handle);
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("同时启动了两个相同Http的任务");
                        _waitHttpHandle.Enqueue(handle);
                    }
                }
            }
        }

        private void ThreadHttp(object objHandle)
        {
            HttpHandle handle = (HttpHandle)objHandle;
            handle.OnFinish += HttpActionFinish;
            // Runs on the request thread; the handle joins _httpHandles only now, so the timeout
            // clock in Update starts here, and a type other than the three listed issues no
            // request.
            handle.State = EHTTPHANDLESTATE.prepare;
            lock (_aliveThread)
            {
                _httpHandles.Add(handle);
            }
            if (handle.HandleType == EHTTPACTIONHANDLETYPE.GetStringValue)
            {
                handle.LoadStringValue();
            }
            else if (handle.HandleType == EHTTPACTIONHANDLETYPE.Post)
            {
                handle.Post();
            }
            else if (handle.HandleType == EHTTPACTIONHANDLETYPE.LoadFile)
            {
                handle.LoadFile();
            }
        }

        /// <summary>
        /// Logs the running, waiting and finished handles in that order, reading the collections
        /// without taking the lock.
        /// </summary>
        public void CheckState()
        {
            Debug.Log("/--------------- NetWorkManager CheckState begin ---------------/");
            Debug.Log("/----------- AliveThread begin -----------/");
            List<HttpHandle> aliveHandle = new List<HttpHandle>(_aliveThread.Keys);
            Debug.Log($"Count = {aliveHandle.Count}");
            for (int i = 0; i < aliveHandle.Count; i++)
            {
                Debug.Log($"INDEX = {i}");
                aliveHandle[i].Log();
            }
            Debug.Log("/----------- AliveThread end -----------/");

            Debug.Log("/----------- WaitHttpHandle begin -----------/");
            HttpHandle[] waitHandle = _waitHttpHandle.ToArray();
            Debug.Log($"Count = {waitHandle.Length}");
            for (int i = 0; i < waitHandle.Length; i++)
            {
                Debug.Log($"INDEX = {i}");
                waitHandle[i].Log();
            }
            Debug.Log("/----------- WaitHttpHandle end -----------/");

            Debug.Log("/----------- FinishHttpHandle begin -----------/");
            HttpHandle[] finishHandle = _finishHttpHandle.ToArray();
            Debug.Log($"Count = {finishHandle.Length}");
            for (int i = 0; i < finishHandle.Length; i++)
            {
                Debug.Log($"INDEX = {i}");
                finishHandle[i].Log();
            }
            Debug.Log("/----------- FinishHttpHandle end -----------/");
        }

        /// <summary>
        /// Aborts every handle that has a running thread and leaves waiting handles queued;
        /// starting new handles is switched off during the loop, then a full garbage collection is
        /// forced.
        /// </summary>
        public void CloseAllAliveAction()
        {
            List<HttpHandle> threads = new List<HttpHandle>(_aliveThread.Keys);
            _allowStartAction = false;
            for (int i = 0; i < threads.Count; i++)
            {
                threads[i].Abort();
            }
            GC.Collect();
            _allowStartAction = true;
        }
    }
}
