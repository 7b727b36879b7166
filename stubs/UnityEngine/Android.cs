// UnityEngine stand-in, not the Unity engine: a plain replacement written for this project so that
// UnityFramework runs under Mono. This file: the Android Java bridge. This host is not Android, so
// DeviceEventHandle never reaches it; it only has to compile.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        protected AndroidJavaObject()
        {
            throw new NotSupportedException("There is no Java VM on this host.");
        }

        public void Call(string methodName, params object[] args)
        {
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return default(T);
        }

        public T GetStatic<T>(string fieldName)
        {
            return default(T);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
        }
    }
}
