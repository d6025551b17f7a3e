// Stand-in for the Unity engine's ParticleSystem: data holders whose module structs write through to their system (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }

    /// <summary>
    /// Nothing is simulated: no particles are emitted, moved or expire over time, and particleCount
    /// changes only through Emit, Clear and a stop with StopEmittingAndClear. Unity emits and ages
    /// particles every frame while the system plays.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode; float m_CurveMultiplier, m_ConstantMin, m_ConstantMax; AnimationCurve m_CurveMin, m_CurveMax;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_CurveMultiplier = 0f; m_ConstantMin = 0f; m_ConstantMax = constant; m_CurveMin = null; m_CurveMax = null; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_CurveMultiplier = 0f; m_ConstantMin = min; m_ConstantMax = max; m_CurveMin = null; m_CurveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_ConstantMin = 0f; m_ConstantMax = 0f; m_CurveMin = null; m_CurveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_ConstantMin = 0f; m_ConstantMax = 0f; m_CurveMin = min; m_CurveMax = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }
            public float Evaluate(float time) => m_Mode == ParticleSystemCurveMode.Constant ? m_ConstantMax : m_Mode == ParticleSystemCurveMode.TwoConstants ? (m_ConstantMin + m_ConstantMax) * 0.5f : m_CurveMax != null ? m_CurveMax.Evaluate(time) * m_CurveMultiplier : 0f;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode; Gradient m_GradientMin, m_GradientMax; Color m_ColorMin, m_ColorMax;
            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_GradientMin = null; m_GradientMax = null; m_ColorMin = Color.black; m_ColorMax = color; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMin = null; m_GradientMax = gradient; m_ColorMin = Color.black; m_ColorMax = Color.black; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; m_GradientMin = null; m_GradientMax = null; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; m_ColorMin = Color.black; m_ColorMax = Color.black; }
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
            public Color Evaluate(float time) => m_Mode == ParticleSystemGradientMode.Color ? m_ColorMax : m_Mode == ParticleSystemGradientMode.TwoColors ? Color.Lerp(m_ColorMin, m_ColorMax, 0.5f) : m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }


        // All module values live in one keyed store, so copies carry them and module structs can write through.
        Dictionary<string, object> m_values = new Dictionary<string, object>();
        internal T Get<T>(string key, T def) => m_values.TryGetValue(key, out object v) && v is T t ? t : def;
        internal void Set(string key, object value) => m_values[key] = value;
        bool m_playing, m_paused;
        [NonSerialized] int m_count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public bool isPlaying => m_playing && !m_paused;
        public bool isEmitting => m_playing && !m_paused;
        public bool isStopped => !m_playing;
        public bool isPaused => m_paused;
        public int particleCount => m_count;
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? (IEnumerable<ParticleSystem>)GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) { p.m_playing = true; p.m_paused = false; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Systems(withChildren)) { p.m_playing = false; p.m_paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_count = 0; } }
        public void Pause(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.m_paused = true; }
        public void Clear(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.m_count = 0; }
        /// <summary>
        /// Only adds to the counter, capped at main.maxParticles, and creates no particles with
        /// positions or colors, unlike Unity; with maxParticles 1000 and 990 counted, Emit(50)
        /// leaves 1000, and a negative count adds nothing here.
        /// </summary>
        public void Emit(int count) { m_count = Math.Min(m_count + Math.Max(0, count), main.maxParticles); }
        /// <summary>
        /// Only stores t as time: nothing is advanced or emitted, and withChildren, restart and
        /// fixedTimeStep are ignored, unlike Unity, which fast-forwards the simulation.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { time = t; }
        /// <summary>
        /// withChildren is ignored and only this system is checked, unlike Unity, which also checks
        /// child systems when it is true. Since the count never falls on its own, a system stopped
        /// with the default StopEmitting stays alive until it is cleared, whereas Unity's particles
        /// die after their lifetime.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => m_playing || m_count > 0;
        internal override void AfterClone() => OnGameObjectDeactivated();
        internal override void OnGameObjectDeactivated() { m_playing = m_paused = false; m_count = 0; }
        internal override void OnGameObjectActivated() { if (main.playOnAwake && !m_playing) m_playing = true; }

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.Get("main.duration", 5f); set => s.Set("main.duration", value); }
            public bool loop { get => s.Get("main.loop", true); set => s.Set("main.loop", value); }
            public bool prewarm { get => s.Get("main.prewarm", false); set => s.Set("main.prewarm", value); }
            public bool playOnAwake { get => s.Get("main.playOnAwake", true); set => s.Set("main.playOnAwake", value); }
            public int maxParticles { get => s.Get("main.maxParticles", 1000); set => s.Set("main.maxParticles", value); }
            public MinMaxGradient startColor { get => s.Get("main.startColor", new MinMaxGradient(Color.white)); set => s.Set("main.startColor", value); }
            public MinMaxCurve startSize { get => s.Get("main.startSize", new MinMaxCurve(1f)); set => s.Set("main.startSize", value); }
            /// <summary>
            /// Always reads and writes the constant, even in Curve or TwoCurves mode, where Unity's
            /// multiplier is the curve multiplier; the other Multiplier properties here act the
            /// same. After startSize = new MinMaxCurve(2f, curve), setting this to 3 stores 3 as
            /// constantMax, while curveMultiplier stays 2 and Evaluate still gives the curve value
            /// times 2.
            /// </summary>
            public float startSizeMultiplier { get => startSize.constant; set { var c = startSize; c.constant = value; startSize = c; } }
            public MinMaxCurve startLifetime { get => s.Get("main.startLifetime", new MinMaxCurve(5f)); set => s.Set("main.startLifetime", value); }
            public float startLifetimeMultiplier { get => startLifetime.constant; set { var c = startLifetime; c.constant = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => s.Get("main.startSpeed", new MinMaxCurve(5f)); set => s.Set("main.startSpeed", value); }
            public float startSpeedMultiplier { get => startSpeed.constant; set { var c = startSpeed; c.constant = value; startSpeed = c; } }
            public MinMaxCurve startDelay { get => s.Get("main.startDelay", new MinMaxCurve(0f)); set => s.Set("main.startDelay", value); }
            public MinMaxCurve startRotation { get => s.Get("main.startRotation", new MinMaxCurve(0f)); set => s.Set("main.startRotation", value); }
            public MinMaxCurve gravityModifier { get => s.Get("main.gravityModifier", new MinMaxCurve(0f)); set => s.Set("main.gravityModifier", value); }
            public float simulationSpeed { get => s.Get("main.simulationSpeed", 1f); set => s.Set("main.simulationSpeed", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Set("main.simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => s.Set("main.scalingMode", value); }
            public ParticleSystemStopAction stopAction { get => s.Get("main.stopAction", ParticleSystemStopAction.None); set => s.Set("main.stopAction", value); }
            public Transform customSimulationSpace { get => s.Get<Transform>("main.customSimulationSpace", null); set => s.Set("main.customSimulationSpace", value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("emission.enabled", true); set => s.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => s.Set("emission.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set { var c = rateOverTime; c.constant = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.Get("emission.rateOverDistance", new MinMaxCurve(0f)); set => s.Set("emission.rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constant; set { var c = rateOverDistance; c.constant = value; rateOverDistance = c; } }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("shape.enabled", true); set => s.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => s.Set("shape.shapeType", value); }
            public float radius { get => s.Get("shape.radius", 1f); set => s.Set("shape.radius", value); }
            public float radiusThickness { get => s.Get("shape.radiusThickness", 1f); set => s.Set("shape.radiusThickness", value); }
            public float angle { get => s.Get("shape.angle", 25f); set => s.Set("shape.angle", value); }
            public float arc { get => s.Get("shape.arc", 360f); set => s.Set("shape.arc", value); }
            public Vector3 position { get => s.Get("shape.position", Vector3.zero); set => s.Set("shape.position", value); }
            public Vector3 rotation { get => s.Get("shape.rotation", Vector3.zero); set => s.Set("shape.rotation", value); }
            public Vector3 scale { get => s.Get("shape.scale", Vector3.one); set => s.Set("shape.scale", value); }
            public Mesh mesh { get => s.Get<Mesh>("shape.mesh", null); set => s.Set("shape.mesh", value); }
            public MeshRenderer meshRenderer { get => s.Get<MeshRenderer>("shape.meshRenderer", null); set => s.Set("shape.meshRenderer", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.Get<SkinnedMeshRenderer>("shape.skinnedMeshRenderer", null); set => s.Set("shape.skinnedMeshRenderer", value); }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => s.Set("colorOverLifetime.color", value); }
        }
        public struct ColorBySpeedModule
        {
            readonly ParticleSystem s; internal ColorBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("colorBySpeed.enabled", false); set => s.Set("colorBySpeed.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorBySpeed.color", new MinMaxGradient(Color.white)); set => s.Set("colorBySpeed.color", value); }
            public Vector2 range { get => s.Get("colorBySpeed.range", new Vector2(0f, 1f)); set => s.Set("colorBySpeed.range", value); }
        }
        public struct TrailModule
        {
            readonly ParticleSystem s; internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("trails.enabled", false); set => s.Set("trails.enabled", value); }
            public ParticleSystemTrailMode mode { get => s.Get("trails.mode", ParticleSystemTrailMode.PerParticle); set => s.Set("trails.mode", value); }
            public MinMaxGradient colorOverLifetime { get => s.Get("trails.colorOverLifetime", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => s.Get("trails.colorOverTrail", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverTrail", value); }
            public MinMaxCurve lifetime { get => s.Get("trails.lifetime", new MinMaxCurve(1f)); set => s.Set("trails.lifetime", value); }
            public MinMaxCurve widthOverTrail { get => s.Get("trails.widthOverTrail", new MinMaxCurve(1f)); set => s.Set("trails.widthOverTrail", value); }
            public float ratio { get => s.Get("trails.ratio", 1f); set => s.Set("trails.ratio", value); }
            public bool inheritParticleColor { get => s.Get("trails.inheritParticleColor", true); set => s.Set("trails.inheritParticleColor", value); }
        }
        public struct CustomDataModule
        {
            readonly ParticleSystem s; internal CustomDataModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("customData.enabled", false); set => s.Set("customData.enabled", value); }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.Get("customData.mode" + (int)stream, ParticleSystemCustomDataMode.Disabled);
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.Set("customData.mode" + (int)stream, mode);
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.Get("customData.color" + (int)stream, new MinMaxGradient(Color.white));
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.Set("customData.color" + (int)stream, gradient);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.Get("customData.count" + (int)stream, 0);
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.Set("customData.count" + (int)stream, count);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.Get("customData.vector" + (int)stream + "." + component, new MinMaxCurve(0f));
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.Set("customData.vector" + (int)stream + "." + component, curve);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
    }

}
