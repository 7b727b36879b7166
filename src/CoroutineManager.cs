/*
 * Forwards Unity lifecycle messages of a singleton MonoBehaviour to public delegates. Classes that
 * are not MonoBehaviours can hook Update, OnGUI, pause, focus, quit and destroy by assigning
 * handlers.
 */
using UnityEngine;

namespace UnityFramework
{
	/// <summary>
	/// 协程管理:为没有继承MonoBehaviour的类提供类似MonoBehaviour的方法
	/// </summary>
	[MonoSingletonPath ("[Coroutine]/CoroutineManager")]
	public class CoroutineManager : ManagerBase , ISingleton
	{
		public Callback onUpdate;
		public Callback onGUI;
		public Callback onDestroy;
		public Callback onApplicationQuit;
		public Callback<bool> onApplicationPause;
		public Callback<bool> onApplicationFocus;

		public static CoroutineManager Instance {
			get {
				return MonoSingletonProperty<CoroutineManager>.Instance;
			}
		}

		public void OnSingletonInit(){

		}

		void Update(){
            if (onUpdate != null) {
				onUpdate ();
			}
		}

		/// <summary>
		/// The other delegates are cleared before onDestroy runs, so handlers it triggers are not
		/// called again; onDestroy itself runs once and is then cleared.
		/// </summary>
		void OnDestroy(){
			onUpdate = null;
			onGUI = null;
			onApplicationQuit = null;
			onApplicationPause = null;
			onApplicationFocus = null;

			if (onDestroy != null) {
				onDestroy ();
			}
			onDestroy = null;
		}

		void OnApplicationQuit(){
			if (onApplicationQuit != null) {
				onApplicationQuit ();
			}
		}

		void OnApplicationPause(bool pauseStatus){
			if (onApplicationPause != null) {
				onApplicationPause (pauseStatus);
			}
		}

		void OnApplicationFocus(bool hasFocus){
			if (onApplicationFocus != null) {
				onApplicationFocus (hasFocus);
			}
		}

		void OnGUI(){
			if (onGUI != null) {
				onGUI ();
			}
		}
	}
}
