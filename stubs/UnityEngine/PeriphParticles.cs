// Stand-in for UnityEngine's ParticleSystem: modules keep their settings, Play/Stop/Emit keep state; nothing is simulated or drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
/// <summary>
/// Keeps particle-system settings and a list of emitted particles without simulating them. Play,
/// Pause and Stop only set flags on this system or, with children, on each system
/// GetComponentsInChildren returns. Emit appends particles stamped with Time.time, and Prune drops
/// those whose start lifetime has passed before any count or read.
/// </summary>
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    public Mesh mesh { get; set; }
    public float lengthScale { get; set; } = 2f;
    public float velocityScale { get; set; }
}
[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curveMin, curveMax;
        public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0f; constantMax = constant; curveMultiplier = 1f; curveMin = curveMax = null; }
        public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curveMin = curveMax = null; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; curveMin = null; curveMax = curve; }
        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; constantMin = constantMax = 0f; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
        public float constant { get => constantMax; set => constantMax = value; }
        public AnimationCurve curve { get => curveMax; set => curveMax = value; }
        public float Evaluate(float time) => Evaluate(time, 1f);
        public float Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemCurveMode.Constant => constantMax,
            ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
            ParticleSystemCurveMode.Curve => curveMultiplier * (curveMax != null ? curveMax.Evaluate(time) : 0f),
            _ => curveMultiplier * ((curveMin != null ? curveMin.Evaluate(time) : 0f) * (1f - lerpFactor) + (curveMax != null ? curveMax.Evaluate(time) : 0f) * lerpFactor),
        };
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode; public Color colorMin, colorMax; public Gradient gradientMin, gradientMax;
        public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
        public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; gradientMin = null; gradientMax = gradient; }
        public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
        public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; colorMin = colorMax = Color.white; gradientMin = min; gradientMax = max; }
        public Color color { get => colorMax; set => colorMax = value; }
        public Gradient gradient { get => gradientMax; set => gradientMax = value; }
        public Color Evaluate(float time) => Evaluate(time, 1f);
        public Color Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemGradientMode.Color => colorMax,
            ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
            ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradientMax != null ? gradientMax.Evaluate(time) : Color.white,
            _ => Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor),
        };
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
    // Modules are views onto the system's settings, as in Unity: a copy writes through.
    [Serializable] public sealed class MainModule
    {
        public float duration { get; set; } = 5f;
        public bool loop { get; set; } = true;
        public bool playOnAwake { get; set; } = true;
        public int maxParticles { get; set; } = 1000;
        public ParticleSystemSimulationSpace simulationSpace { get; set; }
        public Transform customSimulationSpace { get; set; }
        public MinMaxCurve startLifetime { get; set; } = 5f;
        public MinMaxCurve startSpeed { get; set; } = 5f;
        public MinMaxCurve startSize { get; set; } = 1f;
        public MinMaxGradient startColor { get; set; } = Color.white;
        public MinMaxCurve gravityModifier { get; set; } = 0f;
    }
    [Serializable] public sealed class EmissionModule
    {
        public bool enabled { get; set; } = true;
        public MinMaxCurve rateOverTime { get; set; } = 10f;
    }
    [Serializable] public sealed class ShapeModule
    {
        public bool enabled { get; set; } = true;
        public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
        public float radius { get; set; } = 1f;
        public float angle { get; set; } = 25f;
        public float arc { get; set; } = 360f;
        public float length { get; set; } = 5f;
        public Vector3 position { get; set; }
        public Vector3 rotation { get; set; }
        public Vector3 scale { get; set; } = Vector3.one;
        public Mesh mesh { get; set; }
    }
    [Serializable] public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = Color.white; }
    [Serializable] public sealed class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } = 1f; }
    [Serializable] public sealed class NoiseModule { public bool enabled { get; set; } public MinMaxCurve strength { get; set; } = 1f; public float frequency { get; set; } = .5f; }
    public struct EmitParams
    {
        public Vector3 position, velocity;
        public float startLifetime, startSize, rotation, angularVelocity;
        public Color32 startColor;
        public bool applyShapeToPosition;
    }
    public struct Particle { public Vector3 position, velocity; public float startLifetime, remainingLifetime, startSize; public Color32 startColor; }
    public MainModule main { get; } = new MainModule();
    public EmissionModule emission { get; } = new EmissionModule();
    public ShapeModule shape { get; } = new ShapeModule();
    public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
    public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
    public NoiseModule noise { get; } = new NoiseModule();
    /// <summary>
    /// Every system starts out playing whatever main.playOnAwake says, unlike Unity, where a system
    /// with playOnAwake off is not playing until Play is called.
    /// </summary>
    bool playing = true, paused;
    // Emitted particles with the Time.time they were born; they are gone once their lifetime passes.
    [NonSerialized] readonly List<(Particle p, float born)> particles = new List<(Particle, float)>();
    public bool isPlaying => playing && !paused;
    /// <summary>
    /// Only the host or Stop changes this value, whereas Unity advances the playback time while the
    /// system plays.
    /// </summary>
    public float time { get; set; }
    public int particleCount { get { Prune(); return particles.Count; } }
    /// <summary>
    /// Particles age by Time.time even while the system is paused or stopped, unlike Unity, where a
    /// paused system's particles keep their remaining lifetime.
    /// </summary>
    void Prune() { float now = Time.time; particles.RemoveAll(e => now - e.born >= e.p.startLifetime); }
    IEnumerable<ParticleSystem> Systems(bool withChildren) { if (!withChildren) return new[] { this }; return GetComponentsInChildren<ParticleSystem>(true); }
    public void Play() => Play(true);
    public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; } }
    public void Pause() => Pause(true);
    public void Pause(bool withChildren) { foreach (var s in Systems(withChildren)) if (s.playing) s.paused = true; }
    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        foreach (var s in Systems(withChildren)) { s.playing = s.paused = false; s.time = 0f; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear(); }
    }
    public void Clear() => Clear(true);
    public void Clear(bool withChildren) { foreach (var s in Systems(withChildren)) s.particles.Clear(); }
    /// <summary>
    /// Lifetime, size and colour take the midpoint of each min and max (lerp 0.5), and every
    /// particle starts at the origin, while Unity picks random values and places particles by the
    /// shape module.
    /// </summary>
    public void Emit(int count) => Emit(new EmitParams { position = Vector3.zero, applyShapeToPosition = true, startLifetime = main.startLifetime.Evaluate(0f, .5f), startSize = main.startSize.Evaluate(0f, .5f), startColor = Texture2D.To32(main.startColor.Evaluate(0f, .5f)) }, count);
    public void Emit(EmitParams emitParams, int count)
    {
        // Only a lifetime of zero or less falls back to the main module here; a startSize or
        // startColor left unset stays zero, whereas Unity uses the system's own start values for
        // any EmitParams field that was not set.
        Prune(); float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.Evaluate(0f, .5f);
        for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
            particles.Add((new Particle { position = emitParams.position, velocity = emitParams.velocity, startLifetime = life, remainingLifetime = life, startSize = emitParams.startSize, startColor = emitParams.startColor }, Time.time));
    }
    public int GetParticles(Particle[] buffer)
    {
        Prune(); int n = Math.Min(buffer.Length, particles.Count); float now = Time.time;
        // Positions and velocities are returned exactly as emitted, because nothing moves the
        // particles, unlike Unity, which simulates them each frame.
        for (int i = 0; i < n; i++) { var p = particles[i].p; p.remainingLifetime = p.startLifetime - (now - particles[i].born); buffer[i] = p; }
        return n;
    }
}
}
