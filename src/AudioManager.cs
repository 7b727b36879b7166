/*
 * Plays background music and sound effects through two AudioSource components on one singleton
 * object: a looping one for music and one for effects. Named clips are loaded through
 * ResourcesManager, and each pending request waits in a dictionary until LoadAudioComplete finds
 * it and hands the clip to PlayAudio. Sound clips are queued, and Update starts at most one per
 * frame. When a sound has a callback, an AudioClipCache times it with Time.deltaTime, and its
 * Dispose runs the callback when the time is up or the sound is stopped.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace UnityFramework
{
	/// <summary>
	/// 音频管理
	/// </summary>
	[MonoSingletonPath ("[Audio]/AudioManager")]
	public class AudioManager : ManagerBase, ISingleton  
	{

		public static AudioManager Instance {
			get {
				return MonoSingletonProperty<AudioManager>.Instance;
			}
		}

		private AudioSource _audioMusic;
		private AudioSource _audioSound;

		/// <summary>
		/// Timers only for sounds played with a callback; an entry is disposed, firing its
		/// callback, when its time is up or its sound is stopped.
		/// </summary>
		private List<AudioClipCache> _audioCacheList;
		/// <summary>
		/// Requests waiting for a load, keyed by bundle name plus asset name; an entry is removed
		/// when its load completes.
		/// </summary>
		private Dictionary<string, AudioLoadAction> _waitLoadActionDic;

        /// <summary>
        /// FIFO queue of sounds to start; three sounds queued in one frame start over the next
        /// three Updates.
        /// </summary>
        private List<AudioPlayAction> _soundPlayAction;

		public void OnSingletonInit() {
            //音乐相关
            {
                _audioMusic = gameObject.AddComponent<AudioSource> ();
                _audioMusic.loop = true;
                SetMusicVolume (1f);
            }

            //音效相关
            {
                _audioSound = gameObject.AddComponent<AudioSource> ();
                SetSoundVolume (1f);
            }

            _audioCacheList = new List<AudioClipCache> ();
			_waitLoadActionDic = new Dictionary<string, AudioLoadAction> ();
			_soundPlayAction = new List<AudioPlayAction>();
        }

		void Update(){
			// This loops over a copy because RemoveClipCache removes entries from the list and
			// runs callbacks that may call back into this manager.
			AudioClipCache[] clipCacheArray = _audioCacheList.ToArray ();
			for (int i = 0; i < clipCacheArray.Length; i++) {
				// Time.deltaTime is scaled time, so a 2.5 s clip times out after 2.5 s of game
				// time, and with timeScale at 0 the callback never fires.
				clipCacheArray [i].CountTime += Time.deltaTime;
				if (clipCacheArray [i].TimeUp ()) {
					RemoveClipCache (clipCacheArray [i]);
				}
			}
            
            if(_soundPlayAction.Count>0){
                AudioPlayAction action = _soundPlayAction[0];
                _soundPlayAction.RemoveAt(0);
                PlaySound(action);
            }
		}

		#region Volume
		public void SetMusicVolume(float volume){
			_audioMusic.volume = volume;
		}
		public void SetSoundVolume(float volume){
			_audioSound.volume = volume;
		}
		#endregion

		#region Music
		/// <summary>
		/// Plaies the music 由bundleName/musicName加载音频文件
		/// </summary>
		/// <param name="bundleName">Bundle name.</param>
		/// <param name="musicName">Music name.</param>
		public void PlayMusic(string bundleName, string musicName){
			// A request for the clip already on the music source skips loading and calls Play on
			// that clip again.
			if (_audioMusic.clip != null && _audioMusic.clip.name.Equals (musicName)) {
				_audioMusic.Play ();
				return;
			}
            
			AudioLoadAction loadAction = new AudioLoadAction ();
			loadAction.Type = 0;
			loadAction.Name = musicName;
			loadAction.PlayOverlay = true;
			// The indexer replaces any pending music request with the same key, whose load then
			// serves this one. The key must equal the AssetBundleName plus asset name that
			// LoadAudioComplete rebuilds.
			bool loading = _waitLoadActionDic.ContainsKey (bundleName + musicName);
			_waitLoadActionDic [bundleName + musicName] = loadAction;
			if (!loading) {
				LoadAudio (bundleName, musicName);
			}
        }

        public void PlayMusic(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }
	        // Unlike the string overload, a clip with the current clip's name leaves playback
	        // untouched, even if it is paused or stopped.
	        if (_audioMusic.clip != null && _audioMusic.clip.name.Equals(clip.name))
	        {
				return;
			}
			_audioMusic.clip = clip;
			_audioMusic.Play();
		}

		public void PlayMusic(){
			ContinueMusic ();
		}

		/// <summary>
		/// Pauses rather than stops, so ContinueMusic resumes from the same position.
		/// </summary>
		public void PushMusic(){
			_audioMusic.Pause ();
		}

		public void ContinueMusic(){
			if (_audioMusic.clip != null) {
				_audioMusic.Play ();
			}
		}

		public void StopMusic(){
			_audioMusic.Stop ();
		}
		#endregion
        
		#region Sound
		public void PlaySound(string assetName, string soundName, bool overlay=false, Callback<AudioClip> callBack = null){
			
			string key = assetName + soundName;
			AudioLoadAction loadAction = null;
			// Repeated requests before the load completes share one action and one load. Their
			// callbacks accumulate, and the first request's overlay flag is kept.
			if (!_waitLoadActionDic.TryGetValue (key, out loadAction)) {
				loadAction = new AudioLoadAction ();
				loadAction.Type = 1;
				loadAction.Name = soundName;
				loadAction.PlayOverlay = overlay;

				_waitLoadActionDic.Add (key, loadAction);
				LoadAudio (assetName, soundName);
			}
			if (callBack != null) {
				loadAction.PlayCallBack.Add (callBack);
			}
        }

        public void PlaySound(AudioClip clip, bool overlay = false, int playTimes = 1, Callback<AudioClip> callBack = null)
        {
            // Valid clips are only queued here; playback starts in a later Update.
            if (clip != null) {
                AudioPlayAction action = new AudioPlayAction(clip);
                action.overlay = overlay;
                action.playTimes = playTimes;
                action.callBack = callBack;

                _soundPlayAction.Add(action);
			} else {
				// A null clip is not queued; the callback runs at once with null.
				if (callBack != null) {
					callBack (clip);
				}
			}
	    }

        private void PlaySound(AudioPlayAction action){
			if (action == null) {
				return;
			}
            if (action.clip != null)
            {
	            // Without overlay the new clip replaces the one on the sound source, and StopSound
	            // first disposes the old clip's timer, so its callback fires early.
	            if (!action.overlay)
	            {
		            StopSound (_audioSound.clip);
					_audioSound.clip = action.clip;
					_audioSound.Play();
				}
	            else
	            {
					// PlayOneShot leaves the source's clip unchanged, so neither
					// StopSound(AudioClip) nor StopSound(string) finds an overlaid sound.
					_audioSound.PlayOneShot (action.clip);
				}
			    
	            if (action.callBack != null)
	            {
		            // The callback fires once the clip's length has elapsed in Update, or earlier
		            // if the sound is stopped.
		            AudioClipCache cache = new AudioClipCache (action.clip);
		            cache.Callback = action.callBack;
					
					_audioCacheList.Add (cache);
				}
			} else {
				if (action.callBack != null) {
					action.callBack (action.clip);
				}
			}
	        
        }

        public void StopSound(AudioClip clip){
			// Acts only when the given clip is the one assigned to the sound source; any other
			// clip is ignored.
			if (clip != null && _audioSound.clip != null && _audioSound.clip == clip) {
				RemoveClipCache (clip);

				_audioSound.Stop ();
				_audioSound.clip = null;
			}
		}

		/// <summary>
		/// Matches by name, and RemoveClipCache(string) disposes only the first timer whose clip
		/// has that name.
		/// </summary>
		public void StopSound(string clipName){
			if (clipName != null && _audioSound.clip != null && _audioSound.clip.name.Equals (clipName)) {
				RemoveClipCache (clipName);

				_audioSound.Stop ();
				_audioSound.clip = null;
			}
		}

		public void StopSound(){
			// Every pending callback fires here, before the source is stopped.
			ClearClipCache ();

			_audioSound.Stop ();
			_audioSound.clip = null;
		}

		private void RemoveClipCache(string name){
			AudioClipCache removeCache = null;
			for (int i = 0; i < _audioCacheList.Count; i++) {
				if ( _audioCacheList [i].Clip.name.Equals (name)) {
					removeCache = _audioCacheList [i];
					break;
				}
			}
			if (removeCache != null) {
				RemoveClipCache (removeCache);
			}
		}

		private void RemoveClipCache(AudioClip clip){
			AudioClipCache removeCache = null;
			for (int i = 0; i < _audioCacheList.Count; i++) {
				if (_audioCacheList [i].Clip.Equals (clip)) {
					removeCache = _audioCacheList [i];
					break;
				}
			}
			if (removeCache != null) {
				RemoveClipCache (removeCache);
			}
		}

		private void RemoveClipCache(AudioClipCache cache){
			if (cache != null) {
				// Dispose runs even when the cache is not in the list, so its callback still
				// fires.
				if (_audioCacheList.Contains (cache)) {
					_audioCacheList.Remove (cache);
				}
				cache.Dispose ();
			}
		}

		private void ClearClipCache(){
			// The list is emptied before any Dispose runs, so callbacks that re-enter the manager
			// see no stale timers.
			AudioClipCache[] cacheArray = _audioCacheList.ToArray();
			_audioCacheList.Clear ();

			for (int i = 0; i < cacheArray.Length; i++) {
				cacheArray [i].Dispose ();
			}
		}
		#endregion
        
		/// <summary>
		/// Pause all listener.
		/// </summary>
		/// <param name="pause">If set to <c>true</c> pause.</param>
		public void PauseAllListener(bool pause){
			// AudioListener.pause acts on audio across the whole game, not only on the two sources
			// owned here.
			AudioListener.pause = pause;
		}

		private void PlayAudio(AudioLoadAction action, AudioClip clip){
			if (clip != null) {
				if (action.Type == 0) {
					StopMusic ();
					_audioMusic.clip = clip;
					PlayMusic ();
				} else if (action.Type == 1) {
					// With no callbacks, UnloadAudioClip becomes the callback so the clip's audio
					// data is freed once it finishes; when callbacks exist, this path does not
					// unload it.
					Callback<AudioClip> pcb = UnloadAudioClip;
					if (action.PlayCallBack.Count > 0) {
						pcb = null;
						for (int i = 0; i < action.PlayCallBack.Count; i++) {
							pcb += action.PlayCallBack [i];
						}
					}
					PlaySound (clip, action.PlayOverlay,1, pcb);
				}
			}
		}

		private void UnloadAudioClip(AudioClip clip){
			if (clip != null) {
				clip.UnloadAudioData ();
			}
		}
        
		private void LoadAudio(string bundleName, string audioName){
			AssetItem item = new AssetItem (bundleName, audioName)
			.SetFinishCallBack (LoadAudioComplete)
			.SetHotUpdate (true);
			ResourcesManager.Instance.Load (item);
		}

		private void LoadAudioComplete(AssetItem item){
			if (item != null) {
				// Only the first asset of the item is used, and the key is rebuilt from it to
				// match the one stored by PlayMusic and PlaySound.
				string assetName = item.AssetNameList [0];
				UnityEngine.Object audio = null;
				if (item.AssetObjectDic.TryGetValue (assetName, out audio)) {
					AudioClip clip = (AudioClip)audio;

					string loadKey = item.AssetBundleName + assetName;

					AudioLoadAction loadAction = null;
					if (_waitLoadActionDic.TryGetValue (loadKey, out loadAction)) {
						_waitLoadActionDic.Remove (loadKey);
						PlayAudio (loadAction, clip);
					} else {
						// A load whose request is no longer pending still unloads the clip's audio
						// data.
						clip.UnloadAudioData ();
					}
				}
				ResourcesManager.Instance.UnLoad (item);
			}
		}
	}

	public class AudioLoadAction{

		/// <summary> 0 - music 1 - audio</summary>
		public int Type;

		public string Name;
		public bool PlayOverlay;

		public List<Callback<AudioClip>> PlayCallBack;

		public AudioLoadAction(){
			PlayCallBack = new List<Callback<AudioClip>> ();
		} 

		~AudioLoadAction(){
			PlayCallBack.Clear ();
			PlayCallBack = null;
		}
	}

	public class AudioClipCache: IDisposable
	{
		public AudioClip Clip;
		public Callback<AudioClip> Callback;

		public string Name
		{
			get;
			private set;
		}

		public float ClipLength
		{
			get;
			private set;
		}

		public float CountTime
		{
			get;
			set;
		}

		/// <summary>
		/// With a null clip ClipLength stays 0, so TimeUp is true on the first Update and the
		/// callback fires with null.
		/// </summary>
		public AudioClipCache(AudioClip clip)
		{
			this.CountTime = 0;
			this.Clip = clip;
			if (clip != null) {
				Name = clip.name;
				ClipLength = clip.length;
			}
		}
		public bool TimeUp(){
			return CountTime >= ClipLength;
		}
		/// <summary>
		/// Callback and Clip are cleared after the call, so a second Dispose does nothing.
		/// </summary>
		public void Dispose()
		{
			if (this.Callback != null) {
				this.Callback (Clip);
			}
			this.Callback = null;
			this.Clip = null;
		}
	}

    /// <summary>
    /// Audio play action.
    /// </summary>
    public class AudioPlayAction
    {
        public AudioClip clip;
        public bool overlay = false;
        public int playTimes = 1;
        public Callback<AudioClip> callBack = null;

        public AudioPlayAction(AudioClip cl)
        {
            clip = cl;
        }
    }
}
