// Stand-in for the game's own assembly (global objects, load state, game time, menus, merchants, trainers, NPC interaction) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class Global : MonoBehaviour
{
    private static Global s_instance;
    private static bool s_creating;
    private static GlobalAudioManager s_audioManager;
    private static RPCManager s_rpcManager;

    public static int LockingPointsMask = ~0;

    public static Global Instance
    {
        get
        {
            if (s_instance == null && !s_creating)
            {
                s_creating = true;
                GameObject go = new GameObject("Global");
                Object.DontDestroyOnLoad(go);
                s_instance = go.AddComponent<Global>();
                go.AddComponent<PhotonView>();
                s_rpcManager = go.AddComponent<RPCManager>();
                go.AddComponent<GlobalAudioManager>();
                s_creating = false;
            }
            return s_instance;
        }
    }

    public static GlobalAudioManager AudioManager
    {
        get
        {
            if ((object)s_audioManager == null)
            {
                _ = Instance;
            }
            return s_audioManager;
        }
        set { s_audioManager = value; }
    }

    public static RPCManager RPCManager
    {
        get
        {
            _ = Instance;
            return s_rpcManager;
        }
    }
}

public partial class RPCManager : Photon.MonoBehaviour
{
}

public partial class NetworkLevelLoader
{
    private static NetworkLevelLoader s_instance;

    public static NetworkLevelLoader Instance => s_instance ?? (s_instance = new NetworkLevelLoader());

    public bool IsGameplayLoading { get; internal set; }
    public bool IsOverallLoadingDone { get; internal set; } = true;
    public bool AllPlayerDoneLoading { get; internal set; } = true;
    public bool AllPlayerReadyToContinue { get; internal set; } = true;
    public bool IsGameplayPaused { get; internal set; }

    internal void SetLoading(bool loading)
    {
        IsGameplayLoading = loading;
        IsOverallLoadingDone = !loading;
        AllPlayerDoneLoading = !loading;
        AllPlayerReadyToContinue = !loading;
    }
}

public partial class EnvironmentConditions : MonoBehaviour
{
    internal const double GameHoursPerRealSecond = 1.0 / 60.0;
    private static double s_offsetHours = 8.0;

    public static double GameTime => s_offsetHours + Time.time * GameHoursPerRealSecond;

    internal static void AdvanceGameTime(double hours)
    {
        s_offsetHours += hours;
    }
}

public static partial class SceneManagerHelper
{
    public static string ActiveSceneName => SceneManager.GetActiveScene().name;
}

public partial class MenuManager
{
    private static MenuManager s_instance;

    public static MenuManager Instance => s_instance ?? (s_instance = new MenuManager());

    internal bool FadedIn { get; private set; } = true;
    internal string ConnectionScreenText { get; private set; }

    public void OnReceiveFade(bool _fadeIn, float _fadeTime, string _owner)
    {
        FadedIn = _fadeIn;
    }

    public void ShowConnectionScreen(string _text)
    {
        ConnectionScreenText = _text ?? "";
    }

    public void ShowConnectionScreen(bool _show)
    {
        if (!_show)
        {
            ConnectionScreenText = null;
        }
    }
}

public partial class Merchant : MonoBehaviour
{
    public bool NonSavableInventory;
    internal float RefreshIntervalHours = 72f;
    private UID m_holderUID;
    private ItemContainer m_merchantPouch;
    private double m_lastRefresh = double.MinValue;

    internal Character LastCustomer { get; private set; }

    public ItemContainer MerchantPouch
    {
        get
        {
            if (m_merchantPouch == null)
            {
                GameObject go = new GameObject("MerchantPouch");
                go.transform.SetParent(transform);
                m_merchantPouch = go.AddComponent<ItemContainer>();
            }
            return m_merchantPouch;
        }
    }

    public void SetHolderUID(UID _uid)
    {
        m_holderUID = _uid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshInventory()
    {
        MerchantPouch.ClearPouch();
        m_lastRefresh = EnvironmentConditions.GameTime;
    }

    internal void Show(Character _customer)
    {
        LastCustomer = _customer;
        if (EnvironmentConditions.GameTime - m_lastRefresh >= RefreshIntervalHours)
        {
            RefreshInventory();
        }
    }
}

public partial class Trainer : MonoBehaviour
{
    // A slot of the trainer's skill tree; Requires is the (row, column) of the slot it builds on,
    // zero for none.
    internal sealed class Slot
    {
        internal int Row;
        internal int Column;
        internal int SkillID;
        internal int SilverCost;
        internal bool Breakthrough;
        internal Vector2 Requires;
    }

    internal readonly List<Slot> Slots = new List<Slot>();

    internal Character LastStudent { get; private set; }

    internal void Show(Character _student)
    {
        LastStudent = _student;
    }

    // The student buys the slot teaching a skill: refused when it is not taught here or already
    // known, its required slot is not learnt, the silver in the pouch falls short or, for a
    // breakthrough, no breakthrough point is left; else the silver (and point) is taken and the
    // skill taught.
    internal bool Buy(int skillID)
    {
        Slot slot = Slots.Find(s => s.SkillID == skillID);
        CharacterInventory inventory = LastStudent != null ? LastStudent.Inventory : null;
        CharacterSkillKnowledge knowledge = inventory != null ? inventory.SkillKnowledge : null;
        if (slot == null || knowledge == null || knowledge.IsItemLearned(skillID))
        {
            return false;
        }
        Slot required = Slots.Find(s => s.Row == (int)slot.Requires.x && s.Column == (int)slot.Requires.y);
        if ((slot.Requires != Vector2.zero && (required == null || !knowledge.IsItemLearned(required.SkillID)))
            || inventory.Pouch.ContainedSilver < slot.SilverCost || (slot.Breakthrough && knowledge.BreakthroughPoints < 1))
        {
            return false;
        }
        inventory.Pouch.ContainedSilver -= slot.SilverCost;
        if (slot.Breakthrough)
        {
            knowledge.BreakthroughPoints--;
        }
        inventory.ReceiveSkillReward(skillID);
        return true;
    }
}

public partial class NPCInteraction : MonoBehaviour
{
    public Character LastCharacter;

    internal void Activate(Character _character)
    {
        LastCharacter = _character;
        OnActivate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnActivate()
    {
        Transform root = transform.root;
        NodeCanvas.DialogueTrees.DialogueTreeController controller = GetComponentInParent<NodeCanvas.DialogueTrees.DialogueTreeController>()
            ?? root.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>();
        if (controller != null)
        {
            NodeCanvas.DialogueTrees.IDialogueActor actor = LastCharacter != null ? LastCharacter.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>() : null;
            controller.StartDialogue(actor, null);
        }
    }
}

public partial class DialogueStarter : MonoBehaviour
{
    public NodeCanvas.DialogueTrees.DialogueTreeController DialogueController
    {
        get
        {
            Transform root = transform.parent != null ? transform.parent : transform;
            return GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>(true)
                ?? root.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>(true);
        }
    }

    public void StartDialogue(Character _instigator, System.Action<bool> _onFinished, bool _force)
    {
        NodeCanvas.DialogueTrees.DialogueTreeController controller = DialogueController;
        if (controller == null)
        {
            _onFinished?.Invoke(false);
            return;
        }
        NodeCanvas.DialogueTrees.IDialogueActor actor = _instigator != null ? _instigator.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>() : null;
        controller.StartDialogue(actor, _onFinished);
    }
}

public partial class ShopDialogueAction : NodeCanvas.Framework.ActionTask
{
    public NodeCanvas.Framework.BBParameter<Merchant> Merchant;
    public NodeCanvas.Framework.BBParameter<Character> PlayerCharacter;

    public override void OnExecute()
    {
        Merchant merchant = Merchant != null ? Merchant.value : null;
        if (merchant != null)
        {
            merchant.Show(PlayerCharacter != null ? PlayerCharacter.value : null);
        }
        EndAction(merchant != null);
    }
}

public partial class TrainDialogueAction : NodeCanvas.Framework.ActionTask
{
    public NodeCanvas.Framework.BBParameter<Trainer> Trainer;
    public NodeCanvas.Framework.BBParameter<Character> PlayerCharacter;

    public override void OnExecute()
    {
        Trainer trainer = Trainer != null ? Trainer.value : null;
        if (trainer != null)
        {
            trainer.Show(PlayerCharacter != null ? PlayerCharacter.value : null);
        }
        EndAction(trainer != null);
    }
}

public static partial class UnityEngineExtensions
{
    public static Character GetCharacterOwner(this Component _component)
    {
        return _component != null ? _component.GetComponentInParent<Character>() : null;
    }
}
