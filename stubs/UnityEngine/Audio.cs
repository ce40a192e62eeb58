// Stand-in for UnityEngine so the plug-in can run here: audio clips, sources and listeners (nothing is heard), asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float endsAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => playing && isActiveAndEnabled && clip != null && (loop || Time.time < endsAt);

        public void Play()
        {
            playing = true;
            endsAt = Time.time + (clip != null ? clip.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f);
        }

        public void Stop()
        {
            playing = false;
        }

        public void Pause()
        {
            playing = false;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        internal readonly Dictionary<string, Object> contents = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string assetName, Object asset)
        {
            contents[assetName] = asset;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path) || loaded.Any(b => b && b.name == Path.GetFileName(path)))
            {
                return null;
            }
            AssetBundle b = new AssetBundle { name = Path.GetFileName(path) };
            loaded.Add(b);
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (contents.TryGetValue(name, out Object o) && o is T t)
            {
                return t;
            }
            T blank = null;
            if (typeof(T) == typeof(GameObject))
            {
                GameObject g = new GameObject(name);
                g.SetActive(false);
                DontDestroyOnLoad(g);
                blank = g as T;
            }
            else if (typeof(T) == typeof(AudioClip) || typeof(T) == typeof(Texture2D))
            {
                blank = (T)(typeof(T) == typeof(AudioClip) ? (Object)new AudioClip { name = name } : new Texture2D(2, 2) { name = name });
            }
            if (blank != null)
            {
                contents[name] = blank;
            }
            return blank;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return contents.Values.OfType<T>().Where(o => o).ToArray();
        }

        public string[] GetAllAssetNames() => contents.Keys.ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in contents.Values)
                {
                    Destroy(o);
                }
            }
            loaded.Remove(this);
            destroyed = true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> values = new System.Collections.Generic.Dictionary<string, float>();

        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }
}
