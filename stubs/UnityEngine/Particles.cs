// Stand-in for UnityEngine so the plug-in can run here: ParticleSystem with its modules (settings only, no particles are simulated or drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom
    }

    public enum ParticleSystemStopAction
    {
        None,
        Disable,
        Destroy,
        Callback
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        private bool playing;
        private float startedAt;

        /// <summary>
        /// Modules are classes here, shared by reference until OnCloned copies them; in Unity they
        /// are structs that write straight through to the particle system.
        /// </summary>
        public abstract class Module
        {
            public bool enabled { get; set; } = true;

            internal Module Copy() => (Module)MemberwiseClone();
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant)
            {
                this = default;
                this.constant = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color)
            {
                this = default;
                this.color = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public sealed class MainModule : Module
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public MinMaxCurve startDelay { get; set; } = new MinMaxCurve(0f);
            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public Transform customSimulationSpace { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }

            public float startLifetimeMultiplier
            {
                get { return startLifetime.mode == ParticleSystemCurveMode.Constant ? startLifetime.constant : startLifetime.curveMultiplier; }
                set { MinMaxCurve c = startLifetime; if (c.mode == ParticleSystemCurveMode.Constant) { c.constant = value; } else { c.curveMultiplier = value; } startLifetime = c; }
            }
        }

        public sealed class EmissionModule : Module
        {
            public MinMaxCurve rateOverTime { get; set; } = new MinMaxCurve(10f);
            public MinMaxCurve rateOverDistance { get; set; } = new MinMaxCurve(0f);

            /// <summary>
            /// Both multipliers read and write the constant whatever the mode, while in Unity they
            /// act as the curve multiplier in Curve mode.
            /// </summary>
            public float rateOverTimeMultiplier
            {
                get { return rateOverTime.constant; }
                set { MinMaxCurve c = rateOverTime; c.constant = value; rateOverTime = c; }
            }

            public float rateOverDistanceMultiplier
            {
                get { return rateOverDistance.constant; }
                set { MinMaxCurve c = rateOverDistance; c.constant = value; rateOverDistance = c; }
            }
        }

        public sealed class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float length { get; set; } = 5f;
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white);
        }

        public sealed class TrailModule : Module
        {
            public MinMaxCurve lifetime { get; set; } = new MinMaxCurve(1f);
            public bool worldSpace { get; set; }
            public MinMaxGradient colorOverLifetime { get; set; } = new MinMaxGradient(Color.white);
            public MinMaxGradient colorOverTrail { get; set; } = new MinMaxGradient(Color.white);
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule { enabled = false };
        public TrailModule trails { get; private set; } = new TrailModule { enabled = false };

        public bool isPlaying => playing && gameObject.activeInHierarchy && (main.loop || Time.time - startedAt < main.duration + main.startLifetime.constantMax);
        public bool isEmitting => isPlaying && emission.enabled && (main.loop || Time.time - startedAt < main.duration);
        public bool isStopped => !isPlaying;
        /// <summary>
        /// This is an estimate of rate times elapsed time, capped at 1000 and zero when not
        /// emitting; Unity counts the live particles.
        /// </summary>
        public int particleCount => isEmitting ? Math.Min(1000, (int)(emission.rateOverTime.constantMax * Math.Min(Time.time - startedAt, main.startLifetime.constantMax))) : 0;

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (!ps.playing)
                {
                    ps.playing = true;
                    ps.startedAt = Time.time;
                }
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// stopBehavior is ignored, so StopEmittingAndClear clears nothing, and the stop action
        /// runs at once. Unity applies it only after all particles have died, and for Callback it
        /// calls a script method, which this stub never does.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.playing = false;
                if (ps.main.stopAction == ParticleSystemStopAction.Destroy)
                {
                    Destroy(ps.gameObject);
                }
                else if (ps.main.stopAction == ParticleSystemStopAction.Disable)
                {
                    ps.gameObject.SetActive(false);
                }
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// This only restarts the elapsed time that isPlaying and particleCount measure from,
        /// leaving playing as it is; Unity removes the live particles.
        /// </summary>
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.startedAt = Time.time;
            }
        }

        /// <summary>
        /// The body is empty, so no particles are made, while Unity emits count particles at once.
        /// </summary>
        public void Emit(int count)
        {
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        internal void Activated()
        {
            if (main.playOnAwake)
            {
                Play(false);
            }
        }

        internal override void OnCloned()
        {
            main = (MainModule)main.Copy();
            emission = (EmissionModule)emission.Copy();
            shape = (ShapeModule)shape.Copy();
            colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy();
            trails = (TrailModule)trails.Copy();
            playing = false;
        }
    }
}
