/*
 * Downloads MP3 clips from URLs, caches them by URL and plays them one-shot through a single
 * AudioSource at a volume that is saved to PlayerPrefs and reloaded in Awake. PlayAudioClipFromURL
 * starts a load coroutine that either plays a cached clip or requests, caches and then plays it.
 * StopAudioClip fades the source to silence, then halts the latest load coroutine and the source,
 * and invokes its callback. Clear unloads the audio data of every cached clip and empties the
 * cache.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using UnityEngine.Networking;
using System;

namespace IxsaRa.AudioContent
{
    public class AudioContentManager : MonoBehaviour
    {
        public static AudioContentManager instance { get; private set; }

        public AudioSource audioSource;
        public float sceneContentVolume = 0.25f;

        Dictionary<string, AudioClip> audioClipDict = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Handles to the running coroutines, kept so a new fade can cancel an older one and a stop
        /// can cancel a pending load.
        /// </summary>
        IEnumerator stopAudioClipCoroutine = null;
        IEnumerator loadAndPlayAudioClipCoroutine = null;

        void Awake() {
            if(instance != null && instance != this) {
                Destroy(this);
            }
            else {
                instance = this;
            }

            // This must run before the saved volume is applied, because SetSceneContentVolume
            // writes to audioSource.
            if (this.audioSource == null) {
                this.audioSource = this.GetComponent<AudioSource>();
            }
            if(PlayerPrefs.HasKey("SceneContentVolume")) {
                SetSceneContentVolume(PlayerPrefs.GetFloat("SceneContentVolume"));
            }
        }

        void Start() {
        }

        void Update() {     
        }

        public void Clear() {
            foreach(AudioClip clip in audioClipDict.Values) {
                clip.UnloadAudioData();
            }
            audioClipDict.Clear();
        }

        public void StopAudioClip(float fadeOutDuration = 0.0f, Action callback = null) {
            // Cancelling the previous fade keeps two fades from writing the volume at the same
            // time.
            if(stopAudioClipCoroutine != null) {
                StopCoroutine(stopAudioClipCoroutine);
            }
            
            stopAudioClipCoroutine = StopAudioClipCoroutine(fadeOutDuration, callback);
            StartCoroutine(stopAudioClipCoroutine);
        }

        IEnumerator StopAudioClipCoroutine(float fadeOutDuration = 0.0f, Action callback = null) {
            float _startTime = Time.time;
            while (true) {
                // Fraction of the fade done. With a duration of 2 s and 0.5 s elapsed, it is 0.25,
                // so the volume is 0.25 * 0.75 = 0.1875 at the default level. With a duration of 0
                // the first value is 0/0 = NaN, which Mathf.Min turns into 1, so the fade ends in
                // the first frame.
                float _passedTime = (Time.time - _startTime) / fadeOutDuration;
                _passedTime = Mathf.Min(_passedTime, 1.0f);

                audioSource.volume = sceneContentVolume * (1.0f - _passedTime);

                if (_passedTime == 1.0f) {
                    break;
                }
                yield return null;
            }
            // Halts a download still in progress, so it can't start playback after the stop.
            if (loadAndPlayAudioClipCoroutine != null) {
                StopCoroutine(loadAndPlayAudioClipCoroutine);
            }

            if (audioSource.isPlaying) {
                audioSource.Stop();
            }

            callback?.Invoke();
        }

        public void PlayAudioClipFromURL(string url) {
            if(!string.IsNullOrWhiteSpace(url)) {
                // The handle is overwritten on each call, so StopAudioClip can halt only the most
                // recent load.
                loadAndPlayAudioClipCoroutine = LoadAndPlayAudioClipCoroutine(url);
                StartCoroutine(loadAndPlayAudioClipCoroutine);
            }
        }
        
        IEnumerator LoadAndPlayAudioClipCoroutine (string url) {
            // The cache key is the exact URL string, and a cache hit plays without any request.
            if (audioClipDict.ContainsKey(url)) {
                PlayAudioClip(audioClipDict[url]);
            }
            else {
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip (url, AudioType.MPEG )) {
                    yield return www.SendWebRequest ();
                    // On failure the error is only logged, so nothing is cached or played.
                    if(www.result != UnityWebRequest.Result.Success) {
                        Debug.Log(www.error);
                    }
                    else {
                        AudioClip _clip = DownloadHandlerAudioClip.GetContent(www);
                        if(_clip != null) {
                            audioClipDict[url] = _clip;
                            PlayAudioClip(_clip);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resetting the volume here also restores it after a fade left it at zero.
        /// </summary>
        void PlayAudioClip(AudioClip audioClip) {
            audioSource.volume = sceneContentVolume;
            audioSource.PlayOneShot(audioClip);
        }

        public void SetSceneContentVolume(float value) {
            sceneContentVolume = value;
            audioSource.volume = sceneContentVolume;
            PlayerPrefs.SetFloat("SceneContentVolume", value);
        }

        public float GetSceneContentVolume() {
            return sceneContentVolume;
        }
    }
}
