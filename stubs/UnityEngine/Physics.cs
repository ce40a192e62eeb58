// Stand-in for UnityEngine so the plug-in can run here: colliders, bodies, overlap queries by distance, animators (data only) and navigation agents walking straight to their destination at the pace their driver sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// These bounds use the transform's position and lossy scale times Size, ignoring center
        /// and rotation, with a unit box where Size isn't overridden; Unity uses the actual shape.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(transform.lossyScale, Size));
        internal virtual Vector3 Size => Vector3.one;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Size => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 Size => Vector3.one * radius * 2f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider
    {
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        private static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value { get; set; }

        public static int NameToLayer(string layerName) => layers.IndexOf(layerName);

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        // There is no level geometry here, so a ray never hits anything.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return OverlapSphere(position, radius, AllLayers);
        }

        /// <summary>
        /// A collider counts when its transform position lies within radius of position; Unity
        /// tests the collider's shape against the sphere.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
        }
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftHand = 17,
        RightHand = 18
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        internal readonly Dictionary<HumanBodyBones, Transform> boneMap = new Dictionary<HumanBodyBones, Transform>();

        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>
        /// This gives 0 for any name, since nothing in this class fills parameters; Unity returns
        /// the controller's value.
        /// </summary>
        public float GetFloat(string name) => parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;

        /// <summary>
        /// Both Play overloads do nothing here; Unity switches to the named state.
        /// </summary>
        public void Play(string stateName)
        {
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
        }

        /// <summary>
        /// Unity maps bones through the humanoid avatar, whereas this falls back to the first child
        /// whose name contains the bone's name, ignoring case.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (boneMap.TryGetValue(humanBoneId, out Transform t) && t)
            {
                return t;
            }
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name.IndexOf(humanBoneId.ToString(), StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }

        public bool Play()
        {
            isPlaying = true;
            return true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        // The agents on their way to a destination; the engine moves them each frame.
        private static readonly List<NavMeshAgent> walking = new List<NavMeshAgent>();
        private Vector3 dest;
        // The share of its speed it walks at, set by the game's AI that drives it.
        internal float pace = 1f;

        public float speed { get; set; } = 3.5f;

        public Vector3 destination
        {
            get { return dest; }
            set { SetDestination(value); }
        }

        public bool SetDestination(Vector3 target)
        {
            dest = target;
            if (!walking.Contains(this))
            {
                walking.Add(this);
            }
            return isActiveAndEnabled;
        }

        internal void ResetPath()
        {
            walking.Remove(this);
        }

        // Each enabled agent on its way moves toward its destination at its speed and pace, in a
        // straight line (there is no mesh to path on), and stops there.
        internal static void Step(float deltaTime)
        {
            foreach (NavMeshAgent agent in walking.ToArray())
            {
                if (!agent)
                {
                    walking.Remove(agent);
                    continue;
                }
                if (!agent.isActiveAndEnabled)
                {
                    continue;
                }
                Vector3 to = agent.dest - agent.transform.position;
                float step = agent.speed * agent.pace * deltaTime;
                if (to.magnitude <= step)
                {
                    agent.transform.position = agent.dest;
                    walking.Remove(agent);
                }
                else
                {
                    agent.transform.position += to.normalized * step;
                }
            }
        }
    }
}
