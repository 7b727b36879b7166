/*
 * Keeps one multicast delegate per string key. AddListener combines a callback into that key's
 * delegate, and RemoveListener takes it back out, dropping the key once nothing is left. Broadcast
 * casts the stored delegate to the Callback type given by its own type arguments. A key with no
 * listeners, or one registered with other argument types, does nothing when broadcast. The map is
 * static, so listeners stay until removed and are shared by every caller, tests included.
 */
using System;
using System.Collections.Generic;

namespace UnityFramework
{
    /// <summary>
    /// 广播管理: listeners are kept by key, and a broadcast reaches those added with the same argument types.
    /// </summary>
    public static class BroadcastManager
    {
        private static readonly Dictionary<string, Delegate> _listeners = new Dictionary<string, Delegate>();

        public static void AddListener(string key, Callback callback)
        {
            Add(key, callback);
        }

        public static void AddListener<T>(string key, Callback<T> callback)
        {
            Add(key, callback);
        }

        public static void AddListener<T, U>(string key, Callback<T, U> callback)
        {
            Add(key, callback);
        }

        public static void RemoveListener(string key, Callback callback)
        {
            Remove(key, callback);
        }

        public static void RemoveListener<T>(string key, Callback<T> callback)
        {
            Remove(key, callback);
        }

        public static void RemoveListener<T, U>(string key, Callback<T, U> callback)
        {
            Remove(key, callback);
        }

        public static void Broadcast(string key)
        {
            // The as-cast gives null both for a missing key and for a delegate of another Callback
            // type, so Broadcast<int> on a key holding Callback<string> does nothing instead of
            // throwing.
            Callback callback = Get(key) as Callback;
            if (callback != null)
            {
                callback();
            }
        }

        public static void Broadcast<T>(string key, T arg1)
        {
            Callback<T> callback = Get(key) as Callback<T>;
            if (callback != null)
            {
                callback(arg1);
            }
        }

        public static void Broadcast<T, U>(string key, T arg1, U arg2)
        {
            Callback<T, U> callback = Get(key) as Callback<T, U>;
            if (callback != null)
            {
                callback(arg1, arg2);
            }
        }

        private static Delegate Get(string key)
        {
            Delegate listeners;
            _listeners.TryGetValue(key, out listeners);
            return listeners;
        }

        private static void Add(string key, Delegate callback)
        {
            // Combining with null gives the callback itself. Combining with a delegate of a
            // different type throws ArgumentException, so every listener under one key must share
            // one Callback type. Adding the same callback twice makes it run twice per broadcast.
            _listeners[key] = Delegate.Combine(Get(key), callback);
        }

        private static void Remove(string key, Delegate callback)
        {
            // Delegate.Remove takes out the last matching entry and returns null once nothing is
            // left; the key is then dropped instead of being kept as null. Removing a callback
            // that was never added leaves the list as it was.
            Delegate listeners = Delegate.Remove(Get(key), callback);
            if (listeners == null)
            {
                _listeners.Remove(key);
            }
            else
            {
                _listeners[key] = listeners;
            }
        }
    }
}
