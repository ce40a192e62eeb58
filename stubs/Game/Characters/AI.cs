// Stand-in for the game's own assembly (character control and AI: plain data, but for walking to a destination at its pace and following) so the plug-in can run here.
using UnityEngine;
using UnityEngine.AI;

public partial class CharacterControl
{
    public bool CloseToPlayer;
    public bool ReceivedWantedInfo;
}

public partial class NetworkCharacterControl : CharacterControl
{
}

public partial class CharAIDisable
{
    [SerializeField] private CharacterControl m_charControl;

    private void Awake()
    {
        if (m_charControl == null)
        {
            m_charControl = GetComponent<CharacterControl>();
        }
    }
}

public partial class CharacterAI : CharacterControl
{
    private AIState m_currentAiState;
    private Vector3 m_startPos;

    public float SpeedModif = 1f;
    public Vector3 CurrentLookTarget;
    public Vector3 Destination;

    public Character Character => GetComponentInParent<Character>();
    public bool CanDodge;
    public bool CanBlock;
    public bool ForceNonCombat;
    public bool CanWanderFar = true;
    public TargetingSystem TargetingSystem => Character != null ? Character.TargetingSystem : GetComponentInChildren<TargetingSystem>(true);
    public AIState[] AiStates => GetComponentsInChildren<AIState>(true);
    public AIState CurrentAiState => m_currentAiState;
    public NavMeshAgent NavMeshAgent => GetComponent<NavMeshAgent>();
    public bool IsFighting => TargetingSystem != null && TargetingSystem.LockedCharacter != null;

    // Its agent walks at SpeedModif, times a following wander's pace.
    private void Update()
    {
        NavMeshAgent agent = NavMeshAgent;
        if (agent != null)
        {
            AISWander wander = GetComponentInChildren<AISWander>(true);
            agent.pace = SpeedModif * (wander != null ? wander.Pace() : 1f);
        }
    }

    public void SwitchAiState(int _stateIndex)
    {
        AIState[] states = AiStates;
        if (_stateIndex >= 0 && _stateIndex < states.Length)
        {
            m_currentAiState = states[_stateIndex];
        }
    }

    public void InitStartPos()
    {
        m_startPos = transform.position;
    }

    public void StopMovement()
    {
        Destination = transform.position;
        NavMeshAgent?.ResetPath();
    }

    // Its agent walks it there.
    public void SetDestination(Vector3 _destination, bool _forced)
    {
        Destination = _destination;
        NavMeshAgent?.SetDestination(_destination);
    }

    public void UseSkill(Skill _skill)
    {
        if (_skill != null)
        {
            _skill.TryActivate();
        }
    }
}

public partial class AIState : MonoBehaviour
{
}

public partial class AISWander : AIState
{
    public enum WanderType { Normal, Wander, Follow }

    [SerializeField] private WanderType m_wanderType = WanderType.Wander;
    [SerializeField] private Vector3 m_startPos;
    public float Range = 10f;
    public Transform FollowTransform;
    public bool AutoFollowPlayer;
    public float FollowMaxRange = -1f;
    public Vector3 FollowOffset;
    public Vector2[] SpeedAtRanges;
    public float SpeedModif = 1f;
    public bool WanderFar;
    public float RefreshTime = 0.5f;
    private float m_nextRefresh;

    // Following, its pace for how far it is from the followed one: SpeedAtRanges (multiplier,
    // distance), read between the ranges either side and held past the first and the last.
    internal float Pace()
    {
        if (m_wanderType != WanderType.Follow || FollowTransform == null || !isActiveAndEnabled || SpeedAtRanges == null || SpeedAtRanges.Length == 0)
        {
            return 1f;
        }
        float distance = Vector3.Distance(transform.position, FollowTransform.position);
        Vector2 below = SpeedAtRanges[0];
        foreach (Vector2 range in SpeedAtRanges)
        {
            if (distance <= range.y)
            {
                return range.y > below.y ? Mathf.Lerp(below.x, range.x, (distance - below.y) / (range.y - below.y)) : range.x;
            }
            below = range;
        }
        return below.x;
    }

    // Following, it sends its character to FollowOffset in the followed one's frame every
    // RefreshTime, unless he is fighting.
    private void Update()
    {
        CharacterAI ai = GetComponentInParent<CharacterAI>();
        if (m_wanderType != WanderType.Follow || FollowTransform == null || ai == null || ai.IsFighting || Time.time < m_nextRefresh)
        {
            return;
        }
        m_nextRefresh = Time.time + RefreshTime;
        ai.SetDestination(FollowTransform.position + FollowTransform.rotation * FollowOffset, false);
    }
}

public partial class AIRoot : MonoBehaviour
{
}

public partial class AIEAttackPatterns : MonoBehaviour
{
}
