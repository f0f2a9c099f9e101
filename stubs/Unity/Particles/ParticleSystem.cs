// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: only the members the game calls; no particles are simulated.
namespace UnityEngine
{
    /// <summary>
    /// Particle system types whose only state is a play flag, a timer and module settings held as
    /// plain properties; Play resets the timer and the engine update advances it.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    /// <summary>
    /// A particle system: holds its module settings. Play and Stop set isPlaying; a system that does not loop
    /// stops once its duration has passed, and then acts on its stopAction.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        float time;

        public bool isPlaying { get; private set; }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();

        public void Play(bool withChildren = true) { isPlaying = true; time = 0f; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (!isPlaying) return;
            isPlaying = false;
            // Unity runs the stop action only after every remaining particle has died, and calls
            // OnParticleSystemStopped for Callback. This stub acts on Destroy or Disable at once,
            // does nothing for Callback, and ignores stopBehavior and withChildren.
            if (main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }

        /// <summary>
        /// Unity emits count particles here; both Emit overloads in this stub do nothing.
        /// </summary>
        public void Emit(int count) { }

        public void Emit(EmitParams emitParams, int count) { }

        protected internal override void EngineUpdate()
        {
            if (!isPlaying || main.loop) return;
            time += Time.deltaTime;
            if (time >= main.duration) Stop();
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this() { this.constant = constantMin = constantMax = constant; }

            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; constant = max; }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color, color); }

            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient { gradient = gradient }; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }

            public Burst(float time, short count) : this(time, count, count) { }

            public Burst(float time, short minCount, short maxCount) : this()
            {
                this.time = time; this.minCount = minCount; this.maxCount = maxCount;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public float duration { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotationX { get; set; }
            public MinMaxCurve startRotationY { get; set; }
            public MinMaxCurve startRotationZ { get; set; }
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
        }

        public class EmissionModule
        {
            Burst[] bursts = new Burst[0];

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;

            public void SetBursts(Burst[] values) { bursts = values ?? new Burst[0]; }
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public LayerMask collidesWith { get; set; }
        }
    }
}
