// Stand-in for the game's own assembly (UID, DictionaryExt, CharacterManager) so the plug-in can run here.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct UID : IEquatable<UID>
{
    private readonly string m_value;

    public UID(string _value)
    {
        m_value = _value;
    }

    public bool IsNull => string.IsNullOrEmpty(m_value);

    public static UID Generate()
    {
        return new UID(Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22).Replace('/', '-').Replace('+', '_'));
    }

    public override string ToString() => m_value ?? string.Empty;
    public bool Equals(UID other) => ToString() == other.ToString();
    public override bool Equals(object obj) => obj is UID u ? Equals(u) : obj is string s && s == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
    public static bool operator ==(UID a, UID b) => a.Equals(b);
    public static bool operator !=(UID a, UID b) => !a.Equals(b);
    public static implicit operator string(UID u) => u.ToString();
    public static implicit operator UID(string s) => new UID(s);
}

public partial class DictionaryExt<TKey, TValue> : Dictionary<TKey, TValue>
{
    public new List<TKey> Keys => new List<TKey>(base.Keys);
    public new List<TValue> Values => new List<TValue>(base.Values);
    public TValue[] ValuesArray => Values.ToArray();

    public TValue Get(TKey _key)
    {
        return TryGetValue(_key, out TValue v) ? v : default(TValue);
    }
}

public partial class CharacterManager
{
    private static CharacterManager s_instance;
    private static CharacterVisualsPresets m_characterVisualsPresets;
    private readonly DictionaryExt<string, Character> m_characters = new DictionaryExt<string, Character>();
    private readonly DictionaryExt<int, string> m_playerCharacters = new DictionaryExt<int, string>();

    public static CharacterManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new GameObject("CharacterManager").AddComponent<CharacterManager>();
                DontDestroyOnLoad(s_instance.gameObject);
            }
            return s_instance;
        }
    }

    public static CharacterVisualsPresets CharacterVisualsPresets
    {
        get
        {
            if (m_characterVisualsPresets == null)
            {
                m_characterVisualsPresets = CharacterVisualsPresets.Load();
            }
            return m_characterVisualsPresets;
        }
    }

    public DictionaryExt<string, Character> Characters => m_characters;
    public DictionaryExt<int, string> PlayerCharacters => m_playerCharacters;

    private void Awake()
    {
        if (s_instance == null)
        {
            s_instance = this;
        }
    }

    internal void AddCharacter(Character _char)
    {
        m_characters[_char.UID] = _char;
        if (_char.IsLocalPlayer && !m_playerCharacters.ContainsValue(_char.UID))
        {
            m_playerCharacters[m_playerCharacters.Count] = _char.UID;
        }
    }

    internal void RemoveCharacter(Character _char)
    {
        // Only this character's own entry: a newer character spawned under the same UID before
        // this one's end-of-frame destroy keeps its registration.
        if (m_characters.TryGetValue(_char.UID, out Character registered) && !ReferenceEquals(registered, _char))
        {
            return;
        }
        m_characters.Remove(_char.UID);
        foreach (KeyValuePair<int, string> kv in new List<KeyValuePair<int, string>>(m_playerCharacters))
        {
            if (kv.Value == _char.UID)
            {
                m_playerCharacters.Remove(kv.Key);
            }
        }
    }

    public Character GetCharacter(string _uid)
    {
        if (_uid != null && m_characters.TryGetValue(_uid, out Character c) && c != null)
        {
            return c;
        }
        return null;
    }

    public Character GetFirstLocalCharacter()
    {
        foreach (string uid in m_playerCharacters.Values)
        {
            Character c = GetCharacter(uid);
            if (c != null && c.IsLocalPlayer)
            {
                return c;
            }
        }
        return null;
    }

    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _characterList)
    {
        if (_characterList == null)
        {
            _characterList = new List<Character>();
        }
        _characterList.Clear();
        foreach (Character c in m_characters.Values)
        {
            if (c != null && c.gameObject.activeInHierarchy && Vector3.Distance(c.CenterPosition, _position) <= _range)
            {
                _characterList.Add(c);
            }
        }
    }
}
