using System;
using UnityEngine;

namespace UnityFramework
{
    /// <summary>
    /// Creates MonoBehaviour singletons on the GameObject that their MonoSingletonPath names.
    /// </summary>
    public static class SingletonCreator
    {
        /// <summary>
        /// When true, Dispose destroys at once (DestroyImmediate) instead of at the end of the frame.
        /// </summary>
        public static bool IsUnitTestMode { get; set; }

        /// <summary>
        /// "[Resources]/ResourcesManager" is a child "ResourcesManager" of a root "[Resources]"; missing
        /// parts are created and the root is kept across scene loads. A T without the attribute gets a
        /// root named after T.
        /// </summary>
        public static T CreateMonoSingleton<T>() where T : MonoBehaviour, ISingleton
        {
            MonoSingletonPath path = (MonoSingletonPath)Attribute.GetCustomAttribute(typeof(T), typeof(MonoSingletonPath));
            string[] names = (path != null ? path.PathInHierarchy : typeof(T).Name).Split('/');

            GameObject root = GameObject.Find(names[0]);
            if (root == null)
            {
                root = new GameObject(names[0]);
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            Transform current = root.transform;
            for (int i = 1; i < names.Length; i++)
            {
                Transform child = current.Find(names[i]);
                if (child == null)
                {
                    child = new GameObject(names[i]).transform;
                    child.parent = current;
                }
                current = child;
            }

            T instance = current.gameObject.AddComponent<T>();
            instance.OnSingletonInit();
            return instance;
        }
    }
}
