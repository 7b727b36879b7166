namespace UnityFramework
{
    /// <summary>
    /// Implemented by every singleton; OnSingletonInit runs once, right after the instance is created.
    /// </summary>
    public interface ISingleton
    {
        void OnSingletonInit();
    }
}
