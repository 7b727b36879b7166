/*
 * Generic base for MonoBehaviour singletons. Instance creates the object lazily through
 * SingletonCreator on first access. Dispose destroys the GameObject, and OnDestroy clears the
 * cached reference so the next access creates a fresh one.
 */
using UnityEngine;

namespace UnityFramework
{
    public abstract class MonoSingleton<T> : MonoBehaviour, ISingleton
        where T : MonoSingleton<T>
    {
        protected static T mInstance = null;

        public static T Instance
        {
            get
            {
                if (null == mInstance)
                {
                    mInstance = SingletonCreator.CreateMonoSingleton<T>();
                }
                return mInstance;
            }
        }
        public virtual void OnSingletonInit()
        {
        }

        public virtual void Dispose()
        {
            if (SingletonCreator.IsUnitTestMode)
            {
                // Destroy only takes effect later in the frame, so test mode removes the object at
                // once.
                DestroyImmediate(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
            // Subclasses overriding this must call base, or Instance keeps returning a destroyed
            // object.
            mInstance = null;
        }
    }
}
