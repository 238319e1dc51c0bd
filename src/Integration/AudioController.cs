/*
 * Plays the minigame's music and three effect sounds from four non-spatial AudioSources on the UI
 * object. Initialize caches each embedded clip on disk and starts a coroutine that loads it
 * through UnityWebRequest. StartMusic, Consume and GameOver may run before loading ends; an early
 * music request is remembered in wantsMusic and honoured when the clip arrives. OnDestroy aborts
 * requests still in flight and destroys the loaded clips.
 */
namespace BoozeVasya.Integration
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using UnityEngine;
	using UnityEngine.Networking;

	public sealed class AudioController : MonoBehaviour
	{
		private AudioSource music;
		private AudioSource death;
		private AudioSource gulp;
		private AudioSource bite;
		private readonly List<UnityWebRequest> pending = new List<UnityWebRequest>();
		private readonly List<AudioClip> clips = new List<AudioClip>();
		private bool wantsMusic;
		private Action<string> report;

		public void Initialize(string assets, float volume, Action<string> report)
		{
			this.report = report;
			music = Source(volume);
			death = Source(volume);
			gulp = Source(volume);
			bite = Source(volume);
			music.loop = true;
			var audioCache = Path.Combine(BepInEx.Paths.ConfigPath, "BoozeVasya", "cache", "audio");
			StartCoroutine(Load(AssetPaths.CacheAudio("music.ogg", audioCache), AudioType.OGGVORBIS, music));
			StartCoroutine(Load(AssetPaths.CacheAudio("gameover.wav", audioCache), AudioType.WAV, death));
			StartCoroutine(Load(AssetPaths.CacheAudio("gulp.wav", audioCache), AudioType.WAV, gulp));
			StartCoroutine(Load(AssetPaths.CacheAudio("bite.wav", audioCache), AudioType.WAV, bite));
		}

		private AudioSource Source(float volume)
		{
			var source = gameObject.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.spatialBlend = 0f;
			// Lets the sounds play even while AudioListener.pause is set.
			source.ignoreListenerPause = true;
			source.volume = Mathf.Clamp01(volume);
			return source;
		}

		private IEnumerator Load(string path, AudioType type, AudioSource source)
		{
			var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
			pending.Add(request);
			yield return request.SendWebRequest();
			// The finally block removes and disposes the request on success and on the yield-break
			// failure path, so pending holds only requests still in flight.
			try
			{
				if (request.result != UnityWebRequest.Result.Success)
				{
					report?.Invoke("Audio: " + path + ": " + request.error);
					yield break;
				}
				var clip = DownloadHandlerAudioClip.GetContent(request);
				// Tracked so OnDestroy can destroy every clip this component created.
				clips.Add(clip);
				source.clip = clip;
				if (source == music && wantsMusic)
					music.Play();
			}
			finally
			{
				pending.Remove(request);
				request.Dispose();
			}
		}

		public void Consume(bool pancake)
		{
			var source = pancake ? bite : gulp;
			if (source && source.clip)
				source.Play();
		}

		public void StartMusic()
		{
			wantsMusic = true;
			// Stops any sounds left over from the previous run before the music restarts.
			death.Stop();
			gulp.Stop();
			bite.Stop();
			if (music.clip)
				music.Play();
		}

		public void GameOver()
		{
			wantsMusic = false;
			music.Stop();
			if (death.clip)
				death.Play();
		}

		private void OnDestroy()
		{
			StopAllCoroutines();
			foreach (var request in pending)
			{
				request.Abort();
				request.Dispose();
			}
			pending.Clear();
			foreach (var clip in clips)
				if (clip)
					Destroy(clip);
			clips.Clear();
		}
	}
}
