/*
 * Gives singleton access to a MonoBehaviour that cannot inherit MonoSingleton. Its static Instance
 * and Dispose replace the inherited base, and the wrapped class forwards its own Instance here.
 */
using UnityEngine;

namespace UnityFramework
{
    public abstract class MonoSingletonProperty<T> where T : MonoBehaviour, ISingleton
    {
        protected static T mInstance = null;

        public static T Instance
        {
            get
            {
                if (mInstance == null)
                {
                    mInstance = SingletonCreator.CreateMonoSingleton<T>();
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Instance must have been created first, because the body reads mInstance.gameObject
        /// without a null check.
        /// </summary>
        public static void Dispose()
        {
            if (SingletonCreator.IsUnitTestMode) GameObject.DestroyImmediate(mInstance.gameObject);
            else GameObject.Destroy(mInstance.gameObject);
            // Cleared so that the next Instance access creates a new object.
            mInstance = null;
        }
    }
}
