/*
 * Abstract MonoBehaviour base for manager components; declares only a protected constructor.
 */
using UnityEngine;

namespace UnityFramework
{
    /** 管理器虚类
     * 
     */
    public abstract class ManagerBase : MonoBehaviour
    {
        protected ManagerBase()
        {
        }
    }
}
