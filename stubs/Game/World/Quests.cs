// Stand-in for the game's own assembly (quests, quest progress and log, quest events) so the plug-in can run here.
using System.Collections.Generic;
using UnityEngine;

public partial class Quest : Item
{
    public bool IsSideQuest;
}

public enum QuestLogEntrySignatureType { Objective, Description, Completion, Failure }

public partial class QuestLogEntrySignature
{
    public UID UID;
    public string Text;
    public QuestLogEntrySignatureType Type;
}

public partial class QuestLogEntry
{
    public UID SignatureUID;
    public QuestLogEntrySignature Signature;
    public bool IsCompleted;
}

public partial class QuestProgress : MonoBehaviour
{
    public List<QuestLogEntrySignature> EditorLogSignatures = new List<QuestLogEntrySignature>();
    private List<QuestLogEntry> m_logEntries = new List<QuestLogEntry>();
    private bool m_questEnabled;
    private bool m_isCompleted;
    private bool m_notificationPending;
    private bool m_notificationRequired;

    public IList<QuestLogEntry> LogEntries => m_logEntries;
    internal bool IsQuestEnabled => m_questEnabled;
    internal bool IsCompleted => m_isCompleted;

    public void EnableQuest()
    {
        m_questEnabled = true;
    }

    public QuestLogEntrySignature GetLogSignature(UID _uid)
    {
        foreach (QuestLogEntrySignature sig in EditorLogSignatures)
        {
            if (sig != null && sig.UID == _uid)
            {
                return sig;
            }
        }
        return null;
    }

    public void UpdateLogEntry(UID _signatureUID, bool _displayTime, QuestLogEntrySignature _signature, bool _completed)
    {
        QuestLogEntry entry = m_logEntries.Find(e => e.SignatureUID == _signatureUID);
        if (entry == null)
        {
            entry = new QuestLogEntry { SignatureUID = _signatureUID, Signature = _signature };
            m_logEntries.Add(entry);
        }
        entry.IsCompleted = _completed;
        m_notificationRequired = true;
        m_notificationPending = true;
        Invoke("DelayedUpdateNotification", 0.5f);
    }

    private void DelayedUpdateNotification()
    {
        m_notificationPending = false;
    }

    public void SetIsCompleted(bool _completed)
    {
        m_isCompleted = _completed;
    }

    public void SetIsUpToDate()
    {
        m_notificationRequired = false;
        m_notificationPending = false;
    }
}

public partial class QuestEventSignature
{
    public string EventUID;
    public string EventName;
    public string Description;
    public bool NotRemovable;
    public bool SendEvent;
    public bool Savable;
    public string Namespace;

    public QuestEventSignature(string _eventUID)
    {
        EventUID = _eventUID;
    }
}

public partial class QuestEventManager
{
    private static QuestEventManager s_instance;
    private static readonly Dictionary<string, QuestEventSignature> s_signatures = new Dictionary<string, QuestEventSignature>();
    private static readonly Dictionary<string, int> s_currentEvents = new Dictionary<string, int>();

    public static QuestEventManager Instance => s_instance ?? (s_instance = new QuestEventManager());

    internal void RegisterSignature(QuestEventSignature _signature)
    {
        if (_signature != null && !string.IsNullOrEmpty(_signature.EventUID))
        {
            s_signatures[_signature.EventUID] = _signature;
        }
    }

    public bool AddEvent(QuestEventSignature _eventSignature, int _stackAmount = 1)
    {
        if (_eventSignature == null || string.IsNullOrEmpty(_eventSignature.EventUID))
        {
            return false;
        }
        RegisterSignature(_eventSignature);
        s_currentEvents.TryGetValue(_eventSignature.EventUID, out int stack);
        s_currentEvents[_eventSignature.EventUID] = stack + Mathf.Max(1, _stackAmount);
        return true;
    }

    public void RemoveEvent(string _eventUID, bool _removeAllStack = true)
    {
        if (_eventUID == null || !s_currentEvents.TryGetValue(_eventUID, out int stack))
        {
            return;
        }
        if (_removeAllStack || stack <= 1)
        {
            s_currentEvents.Remove(_eventUID);
        }
        else
        {
            s_currentEvents[_eventUID] = stack - 1;
        }
    }

    public int GetEventCurrentStack(string _eventUID)
    {
        return _eventUID != null && s_currentEvents.TryGetValue(_eventUID, out int stack) ? stack : 0;
    }

    internal static void ClearAllEvents()
    {
        s_currentEvents.Clear();
    }
}
