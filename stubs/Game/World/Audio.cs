// Stand-in for the game's own assembly (audio manager, sound pool, split listeners; nothing is heard) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public partial class GlobalAudioManager : MonoBehaviour
{
    public enum Sounds
    {
        NONE,
        BGM_Empty,
        BGM_OutwardTheme,
        BGM_CombatBoss,
        BGM_CombatMinibossDLC1,
        SFX_SKILL_ElemantalProjectileElectric_Impact01,
        SFX_SKILL_ElemantalProjectileElectric_Impact02,
        SFX_SKILL_ElemantalProjectileElectric_Impact03,
        SFX_SKILL_ElemantalProjectileEthereal_Impact01,
        SFX_SKILL_ElemantalProjectileEthereal_Impact02,
        SFX_SKILL_ElemantalProjectileFire_Impact01,
        SFX_SKILL_ElemantalProjectileFire_Impact02,
        SFX_SKILL_ElemantalProjectileIce_Impact01,
        SFX_SKILL_ElemantalProjectileIce_Impact02,
        SFX_SKILL_ElemantalProjectileIce_Impact03,
        SFX_SKILL_ElemantalProjectileWind_Impact01,
        SFX_SKILL_ElemantalProjectileWind_Impact02,
        SFX_SKILL_ShieldCharge_Whoosh,
        LOC_EXCL_Immac03,
        LOC_EXCL_Immac05,
        LOC_EXCL_LichListen04,
        LOC_EXCL_LichListen05,
        LOC_EXCL_Mumble_QuietWoman01,
        LOC_EXCL_Mumble_QuietWoman02,
        LOC_EXCL_Mumble_QuietWoman03
    }

    public static string[] VOLUME_EXPOSED_KEYS = { "MasterVolume", "MusicVolume", "SFXVolume", "AmbienceVolume" };

    public AudioMixer MasterMixer = new AudioMixer();
    public List<SplitAudioListener> SplitListeners = new List<SplitAudioListener>();
    public Dictionary<Sounds, float> BusySounds = new Dictionary<Sounds, float>();
    private DictionaryExt<Sounds, GameObject> m_soundPrefabs = new DictionaryExt<Sounds, GameObject>();
    private DictionaryExt<Sounds, List<SplitableSoundSource>> m_soundInstances = new DictionaryExt<Sounds, List<SplitableSoundSource>>();
    private DictionaryExt<Sounds, List<AmbienceZoneSoundSource>> m_ambienceZoneSoundInstances = new DictionaryExt<Sounds, List<AmbienceZoneSoundSource>>();
    private Dictionary<Sounds, AudioClip> m_originalClips = new Dictionary<Sounds, AudioClip>();
    private GameObject m_soundPool;
    private GameObject m_soundPrefabPool;
    private Sounds m_eventMusic = Sounds.NONE;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_soundPool = new GameObject("SoundPool");
        m_soundPool.transform.SetParent(transform);
        m_soundPrefabPool = new GameObject("SoundPrefabPool");
        m_soundPrefabPool.transform.SetParent(transform);
        if (SplitListeners.Count == 0)
        {
            GameObject listener = new GameObject("SplitAudioListener");
            listener.transform.SetParent(transform);
            SplitListeners.Add(listener.AddComponent<SplitAudioListener>());
        }
        Global.AudioManager = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if ((object)Global.AudioManager == this)
        {
            Global.AudioManager = null;
        }
    }

    private GameObject GetSoundPrefab(Sounds _sound)
    {
        if (!m_soundPrefabs.TryGetValue(_sound, out GameObject prefab) || prefab == null)
        {
            prefab = new GameObject(_sound.ToString());
            prefab.transform.SetParent(m_soundPrefabPool != null ? m_soundPrefabPool.transform : transform);
            AudioSource source = prefab.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = new AudioClip { name = _sound.ToString(), length = 1f };
            m_originalClips[_sound] = source.clip;
            prefab.AddComponent<SplitableSoundSource>();
            prefab.SetActive(false);
            m_soundPrefabs[_sound] = prefab;
        }
        return prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SplitableSoundSource GetUsableSoundInstance(Sounds _sound, bool ambienceZone)
    {
        if (!m_soundInstances.TryGetValue(_sound, out List<SplitableSoundSource> list))
        {
            list = new List<SplitableSoundSource>();
            m_soundInstances[_sound] = list;
        }
        list.RemoveAll(s => s == null);
        foreach (SplitableSoundSource s in list)
        {
            if (!s.IsPlaying)
            {
                return s;
            }
        }
        GameObject go = Instantiate(GetSoundPrefab(_sound), m_soundPool != null ? m_soundPool.transform : transform);
        go.SetActive(true);
        SplitableSoundSource instance = go.GetComponent<SplitableSoundSource>();
        AudioSource main = go.GetComponent<AudioSource>();
        instance.RealSoundsPerListener = new DictionaryExt<SplitAudioListener, AudioSource>();
        foreach (SplitAudioListener listener in SplitListeners)
        {
            if (listener != null)
            {
                instance.RealSoundsPerListener[listener] = main;
            }
        }
        list.Add(instance);
        return instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SplitableSoundSource PlaySound(Sounds _sound, float _fadeInTime, float _minVolume, float _maxVolume, float _minPitch, float _maxPitch)
    {
        SplitableSoundSource source = GetUsableSoundInstance(_sound, false);
        source.Play(Random.Range(_minVolume, _maxVolume), Random.Range(_minPitch, _maxPitch));
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SplitableSoundSource PlaySoundAndFollow(Sounds _sound, Transform toFollow, float FadeInTime, float _minVolume, float _maxVolume, float _minPitch, float _maxPitch)
    {
        // The source is moved to the target once and does not track it afterwards, unlike the
        // game, where the sound follows the transform.
        SplitableSoundSource source = PlaySound(_sound, FadeInTime, _minVolume, _maxVolume, _minPitch, _maxPitch);
        if (toFollow != null)
        {
            source.transform.position = toFollow.position;
        }
        return source;
    }

    public SplitableSoundSource PlaySoundAtPosition(Sounds _sound, Vector3 _position, float _fadeInTime, float _minVolume, float _maxVolume, float _minPitch, float _maxPitch)
    {
        SplitableSoundSource source = PlaySound(_sound, _fadeInTime, _minVolume, _maxVolume, _minPitch, _maxPitch);
        source.transform.position = _position;
        return source;
    }

    /// <summary>
    /// In this stub event music is only recorded, never played or stopped; the game's audio manager
    /// plays the requested track.
    /// </summary>
    public void PlayEventMusic(Sounds _music)
    {
        m_eventMusic = _music;
    }

    public void StopEventMusic()
    {
        m_eventMusic = Sounds.NONE;
    }
}

public partial class SplitAudioListener : MonoBehaviour
{
}

public partial class SplitableSoundSource : MonoBehaviour
{
    public DictionaryExt<SplitAudioListener, AudioSource> RealSoundsPerListener = new DictionaryExt<SplitAudioListener, AudioSource>();

    internal bool IsPlaying
    {
        get
        {
            AudioSource source = GetComponent<AudioSource>();
            return source != null && source.isPlaying;
        }
    }

    internal void Play(float volume, float pitch)
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null)
        {
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
        }
    }
}

public partial class AmbienceZoneSoundSource : MonoBehaviour
{
}
