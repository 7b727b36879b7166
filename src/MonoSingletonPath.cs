/*
 * Class attribute holding a hierarchy path string, read back through PathInHierarchy.
 * ResourcesManager is tagged with "[Resources]/ResourcesManager".
 */
using System;

namespace UnityFramework
{
    /// <summary>
    /// Mono Singleton Path Info
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MonoSingletonPath : Attribute
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only.
        /// </summary>
        private string mPathInHierarchy;

        public MonoSingletonPath(string pathInHierarchy)
        {
            mPathInHierarchy = pathInHierarchy;
        }

        public string PathInHierarchy
        {
            get { return mPathInHierarchy; }
        }
    }
}
