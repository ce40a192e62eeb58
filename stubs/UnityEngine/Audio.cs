// Stand-in for UnityEngine so the plug-in can run here: audio clips, sources and listeners (nothing is heard), asset bundles.
// A bundle file is a blank placeholder in plain text, one asset per line: the asset's name, then the components a
// GameObject asset of that name carries (`LayOnHandsSound AudioSource`); an AudioSource carries a blank clip of the
// asset's name, 1 s long. Asked for a held name, a bundle answers with a blank asset of the asked type (GameObject,
// AudioClip, Texture2D), else null.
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
        /// <summary>
        /// Unlike Unity, whose audio playback ignores Time.timeScale, this follows Time.time. A 1 s
        /// clip at pitch 2 stops playing 0.5 s of game time after Play, and it never stops while
        /// timeScale is 0.
        /// </summary>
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
        /// <summary>
        /// This is only stored here and no source reacts to it, whereas Unity pauses every source
        /// that does not set ignoreListenerPause.
        /// </summary>
        public static bool pause { get; set; }
    }

    public class AssetBundle : Object
    {
        private const float ClipLength = 1f;
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly Dictionary<string, string[]> held = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Object> made = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path) || loaded.Any(b => b && b.name == Path.GetFileName(path)))
            {
                return null;
            }
            AssetBundle b = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    b.held[words[0]] = words.Skip(1).ToArray();
                }
            }
            loaded.Add(b);
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!held.TryGetValue(name, out string[] components))
            {
                return null;
            }
            T asset = made.OfType<T>().FirstOrDefault(o => o && string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase));
            if (asset != null)
            {
                return asset;
            }
            if (typeof(T) == typeof(GameObject))
            {
                GameObject g = new GameObject(name);
                // The object is set inactive here, unlike a prefab from a Unity bundle, which
                // keeps its authored active state and belongs to no scene.
                g.SetActive(false);
                DontDestroyOnLoad(g);
                foreach (string component in components)
                {
                    Component c = g.AddComponent(typeof(Component).Assembly.GetType("UnityEngine." + component, true));
                    if (c is AudioSource source)
                    {
                        source.clip = new AudioClip { name = name, length = ClipLength };
                    }
                }
                asset = g as T;
            }
            else if (typeof(T) == typeof(AudioClip) || typeof(T) == typeof(Texture2D))
            {
                asset = (T)(typeof(T) == typeof(AudioClip) ? (Object)new AudioClip { name = name, length = ClipLength } : new Texture2D(2, 2) { name = name });
            }
            if (asset != null)
            {
                made.Add(asset);
            }
            return asset;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return held.Keys.Select(LoadAsset<T>).Where(o => o != null).ToArray();
        }

        public string[] GetAllAssetNames() => held.Keys.ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in made)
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

        /// <summary>
        /// Nothing fills values in this stub, so GetFloat always gives false and 0, whereas Unity
        /// reports the value of each exposed mixer parameter.
        /// </summary>
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }
}
