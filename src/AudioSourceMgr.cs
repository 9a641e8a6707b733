using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Waste;

/// <summary>
/// Sound effects and music. Each play returns a handle (never 0; 0 means nothing played) that the
/// stop and query calls take. Sources live on the "AudioSourceMgr" object; a finished play's source
/// serves a later play, and its handle is then unknown (Get* give null). Clips load through the asset
/// system by path; an id resolves through the sound_list table. The volume of a play is its own
/// volume times GameGlobal's volume, or 0 while that kind is disabled; UpdateSoundVolume and
/// UpdateMusicVolume apply a changed setting to what plays.
/// </summary>
public static class AudioSourceMgr
{
	class Voice
	{
		public AudioSource source;
		public string path;
		public float volume;
	}

	static GameObject mRoot;
	static uint mLastHandle;
	static readonly Dictionary<uint, Voice> mSounds = new Dictionary<uint, Voice>();
	static readonly Dictionary<uint, Voice> mMusics = new Dictionary<uint, Voice>();

	public static void Init()
	{
		if (mRoot != null)
			return;
		mSounds.Clear();
		mMusics.Clear();
		mRoot = new GameObject("AudioSourceMgr");
		Object.DontDestroyOnLoad(mRoot);
	}

	static float SoundVolume()
	{
		return GameGlobal.GetSoundEnable() ? GameGlobal.GetSoundVolume() : 0f;
	}

	static float MusicVolume()
	{
		return GameGlobal.GetMusicEnable() ? GameGlobal.GetMusicVolume() * GameGlobal.gDefaultMusicMax : 0f;
	}

	public static uint PlaySound(SFXTypes sfx)
	{
		return PlaySound((int)sfx, false, -1f, -1f, 0f);
	}

	public static uint PlaySound(int id, bool loop, float volume, float pitch, float fadeIn)
	{
		mb_data_sound_list sound = MBDefineInt<mb_data_sound_list>.Find(id);
		if (sound == null)
		{
			FWDebugUtil.LogWarning("[AudioSourceMgr] no sound of id {0}", id);
			return 0;
		}
		return PlaySound(sound.path, loop, volume, pitch, fadeIn, false);
	}

	/// <summary>
	/// volume and pitch below 0 mean 1; fadeIn above 0 raises the volume from 0 over that many
	/// seconds; unique: while this clip plays already, that play's handle is returned instead.
	/// </summary>
	public static uint PlaySound(string name, bool loop, float volume, float pitch, float fadeIn, bool unique)
	{
		if (unique)
		{
			foreach (KeyValuePair<uint, Voice> kv in mSounds)
			{
				if (kv.Value.path == name && kv.Value.source.isPlaying)
					return kv.Key;
			}
		}
		return Play(mSounds, name, loop, volume < 0f ? 1f : volume, pitch < 0f ? 1f : pitch, fadeIn, SoundVolume());
	}

	public static uint PlayMusic(string path, bool loop)
	{
		return Play(mMusics, path, loop, 1f, 1f, 0f, MusicVolume());
	}

	static uint Play(Dictionary<uint, Voice> voices, string path, bool loop, float volume, float pitch, float fadeIn, float setting)
	{
		AudioClip clip = AssetBundleManager.Load<AudioClip>(path);
		if (clip == null)
		{
			FWDebugUtil.LogWarning("[AudioSourceMgr] no clip {0}", path);
			return 0;
		}
		Voice v = TakeIdle(voices);
		AudioSource src = v.source;
		v.path = path;
		v.volume = volume;
		src.clip = clip;
		src.loop = loop;
		src.pitch = pitch;
		src.mute = false;
		src.volume = setting * volume;
		if (fadeIn > 0f)
		{
			src.volume = 0f;
			DOTween.To(() => src.volume, x => src.volume = x, setting * volume, fadeIn).SetTarget(src);
		}
		src.Play();
		if (++mLastHandle == 0)
			++mLastHandle;
		voices[mLastHandle] = v;
		return mLastHandle;
	}

	/// <summary>
	/// A source of the set that has finished (its handle is dropped), else a new one.
	/// </summary>
	static Voice TakeIdle(Dictionary<uint, Voice> voices)
	{
		foreach (KeyValuePair<uint, Voice> kv in voices)
		{
			if (!kv.Value.source.isPlaying)
			{
				voices.Remove(kv.Key);
				return kv.Value;
			}
		}
		Init();
		return new Voice { source = mRoot.AddComponent<AudioSource>() };
	}

	public static AudioSource GetSound(uint handle)
	{
		Voice v;
		return mSounds.TryGetValue(handle, out v) ? v.source : null;
	}

	public static AudioSource GetMusic(uint handle)
	{
		Voice v;
		return mMusics.TryGetValue(handle, out v) ? v.source : null;
	}

	/// <summary>
	/// fadeTime above 0 lowers the volume to 0 over that many seconds before the sound stops.
	/// </summary>
	public static void StopSound(uint handle, float fadeTime)
	{
		AudioSource src = GetSound(handle);
		if (src == null)
			return;
		DOTween.Kill(src);
		if (fadeTime > 0f)
			DOTween.To(() => src.volume, x => src.volume = x, 0f, fadeTime).SetTarget(src).OnComplete(src.Stop);
		else
			src.Stop();
	}

	public static void StopMusic(uint handle)
	{
		AudioSource src = GetMusic(handle);
		if (src == null)
			return;
		DOTween.Kill(src);
		src.Stop();
	}

	public static void UpdateSoundVolume()
	{
		Apply(mSounds, SoundVolume());
	}

	public static void UpdateMusicVolume()
	{
		Apply(mMusics, MusicVolume());
	}

	static void Apply(Dictionary<uint, Voice> voices, float setting)
	{
		foreach (Voice v in voices.Values)
		{
			// A running fade ends first: a fading-out sound stops.
			DOTween.Complete(v.source);
			v.source.volume = setting * v.volume;
		}
	}
}
