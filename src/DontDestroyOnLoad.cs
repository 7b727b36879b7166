/*
 * Keeps the GameObject carrying this component alive across scene loads.
 */
using UnityEngine;

namespace UnityFramework
{
    public class DontDestroyOnLoad : MonoBehaviour
    {
        private void Awake()
        {
            GameObject.DontDestroyOnLoad(gameObject);
        }
    }
}
