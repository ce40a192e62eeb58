// Stand-in for the game's own assembly (character creation, bars, menus, render and VFX holders; nothing is drawn) so the plug-in can run here.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class IntSelector : MonoBehaviour
{
    public UnityEvent<int> onValueChanged = new UnityEvent<int>();
    public bool interactable = true;
    public Button IncreaseButton;
    public Button DecreaseButton;
    public int MinLimit;
    public int MaxLimit;
    public bool UseMinLimit;
    public bool UseMaxLimit;
    private int m_lastValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeValue(int _amount)
    {
        if (!interactable)
        {
            return;
        }
        int value = m_lastValue + _amount;
        if (UseMinLimit && value < MinLimit)
        {
            value = MinLimit;
        }
        if (UseMaxLimit && value > MaxLimit)
        {
            value = MaxLimit;
        }
        OnValueChanged(value, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnValueChanged(int _newValue, bool _invokeEvent)
    {
        m_lastValue = _newValue;
        if (_invokeEvent)
        {
            onValueChanged.Invoke(_newValue);
        }
    }
}

public partial class StringSelector : MonoBehaviour
{
    public UnityEvent<int> onValueChanged = new UnityEvent<int>();
    public bool interactable = true;
    public int MinLimit;
    public int MaxLimit;
    public bool UseMinLimit;
    public bool UseMaxLimit;
    private int m_index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnValueChanged(int _index, bool _invokeEvent)
    {
        m_index = _index;
        if (_invokeEvent)
        {
            onValueChanged.Invoke(_index);
        }
    }
}

public partial class CharacterCreationDisplay : MonoBehaviour
{
    public int MinLimit;
    public int MaxLimit;
    public bool UseMinLimit;
    public bool UseMaxLimit;
    public bool interactable = true;
    private IntSelector m_intSelector;

    // A control on the panel: its selector with the two arrows, ranging from 1 to the count.
    internal static CharacterCreationDisplay Create(string _name, Transform _panel, int _count)
    {
        GameObject go = ResourcesPrefabManager.NewChild(_name, _panel).gameObject;
        CharacterCreationDisplay display = go.AddComponent<CharacterCreationDisplay>();
        display.MinLimit = 1;
        display.MaxLimit = _count;
        display.UseMinLimit = true;
        display.UseMaxLimit = true;
        display.m_intSelector = go.AddComponent<IntSelector>();
        display.m_intSelector.IncreaseButton = Arrow("Increase", go.transform);
        display.m_intSelector.DecreaseButton = Arrow("Decrease", go.transform);
        return display;
    }

    private static Button Arrow(string _name, Transform _parent)
    {
        GameObject go = ResourcesPrefabManager.NewChild(_name, _parent).gameObject;
        go.AddComponent<EventTrigger>();
        return go.AddComponent<Button>();
    }
}

public partial class CharacterCreationPanel : MonoBehaviour
{
    private CharacterCreationDisplay m_faceSelector;
    private CharacterCreationDisplay m_hairStyleSelector;
    private CharacterCreationDisplay m_hairColorSelector;
    private GameObject m_characterCreationPrefab;
    private bool m_refreshPreviewWanted;
    private bool m_displayed;
    private int m_headVariation;
    private int m_hairStyle;
    private int m_hairColor;

    public bool IsDisplayed => m_displayed;

    // Its face, hair-style and hair-colour controls, over what the presets offer.
    private void Awake()
    {
        CharacterVisualsPresets presets = CharacterManager.CharacterVisualsPresets;
        m_faceSelector = CharacterCreationDisplay.Create("Face", transform, presets.MHeadsWhite.Length);
        m_hairStyleSelector = CharacterCreationDisplay.Create("HairStyle", transform, presets.Hairs.Length);
        m_hairColorSelector = CharacterCreationDisplay.Create("HairColor", transform, presets.HairMaterials.Length);
    }

    public void Show()
    {
        m_displayed = true;
        StartInit();
    }

    private void StartInit()
    {
        m_refreshPreviewWanted = true;
    }

    private void Update()
    {
        if (m_refreshPreviewWanted)
        {
            RefreshCharPreview();
        }
    }

    private void InitHumanSNPC()
    {
        m_refreshPreviewWanted = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshCharPreview()
    {
        m_refreshPreviewWanted = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHeadVariationChanged(int _index)
    {
        m_headVariation = _index;
        m_refreshPreviewWanted = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHairStyleChanged(int _index)
    {
        m_hairStyle = _index;
        m_refreshPreviewWanted = true;
    }

    public void OnHairColorChanged(int _index)
    {
        m_hairColor = _index;
        m_refreshPreviewWanted = true;
    }
}

public partial class CharacterVisualsPresets : ScriptableObject
{
    public GameObject[] Hairs = new GameObject[0];
    public GameObject[] MHeadsWhite = new GameObject[0];
    public GameObject[] FHeadsWhite = new GameObject[0];
    public GameObject[] MHeadsBlack = new GameObject[0];
    public GameObject[] FHeadsBlack = new GameObject[0];
    public GameObject[] MHeadsAsian = new GameObject[0];
    public GameObject[] FHeadsAsian = new GameObject[0];
    public GameObject[] Bodies = new GameObject[0];
    public GameObject[] Feet = new GameObject[0];
    public Material[] HairMaterials = new Material[0];
    public Material[] MSkins = new Material[0];
    public Material[] FSkins = new Material[0];

    // The game's asset, with a few heads, hairs and hair colours (blank placeholders).
    internal static CharacterVisualsPresets Load()
    {
        CharacterVisualsPresets presets = CreateInstance<CharacterVisualsPresets>();
        presets.MHeadsWhite = Enumerable.Range(0, 4).Select(i => ResourcesPrefabManager.NewPrefabObject("Head" + i)).ToArray();
        presets.Hairs = Enumerable.Range(0, 6).Select(i => ResourcesPrefabManager.NewPrefabObject("Hair" + i)).ToArray();
        presets.HairMaterials = Enumerable.Range(0, 4).Select(i => new Material(Shader.Find("Standard"))).ToArray();
        return presets;
    }
}

public partial class CharacterBarDisplayHolder : MonoBehaviour
{
}

public partial class CharacterBarManager : MonoBehaviour
{
    private static GameObject s_barDisplay;

    public GameObject BarDisplayPrefab;

    // The bar prefab every character's manager starts with (a blank placeholder).
    internal static GameObject BarDisplay
    {
        get
        {
            if (s_barDisplay == null)
            {
                s_barDisplay = ResourcesPrefabManager.NewPrefabObject("CharacterBarDisplay");
                s_barDisplay.AddComponent<CharacterBarListener>();
            }
            return s_barDisplay;
        }
    }

    // Started enabled and with its prefab: puts the character's bar in each player's bar holder.
    // Nothing takes the bar away when the character goes.
    private void Start()
    {
        if (BarDisplayPrefab == null)
        {
            return;
        }
        foreach (CharacterBarDisplayHolder holder in FindObjectsOfType<CharacterBarDisplayHolder>())
        {
            GameObject bar = Instantiate(BarDisplayPrefab, holder.transform);
            bar.SetActive(true);
            bar.GetComponent<CharacterBarListener>().TargetCharacter = GetComponent<Character>();
        }
    }
}

public partial class CharacterBarListener : MonoBehaviour
{
    public Character TargetCharacter;
}

public partial class SEScreenSpaceShadows : MonoBehaviour
{
    public Light sun;
}

public partial class LockingPoint : MonoBehaviour
{
    public Character OwnerChar => GetComponentInParent<Character>();
}

public partial class VFXSystem : MonoBehaviour
{
    internal Character Target;

    public void Play(Character _targetCharacter, Transform _parent = null)
    {
        Target = _targetCharacter;
        if (_parent != null)
        {
            transform.SetParent(_parent);
        }
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play(true);
        }
    }
}

public partial class VFXFadeColor : MonoBehaviour
{
    public Color FadeToColor = Color.white;
}

public partial class VFXFollowCharBone : MonoBehaviour
{
}

public partial class VFXPositionOnChar : MonoBehaviour
{
}

public partial class VFXParticlesOnVisuals : MonoBehaviour
{
}

public partial class VFXParticlesOnTransform : MonoBehaviour
{
}

public partial class VFXParticlesOnRenderer : MonoBehaviour
{
}

public partial class SoundPlayer : MonoBehaviour
{
    public GlobalAudioManager.Sounds Sound;
}
