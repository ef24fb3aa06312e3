/*
 * Builds a soft round texture and one shared material, then two world-space particle systems under
 * the root: a fast jet and a slower mist. Neither system emits on its own. Animate is called with
 * a rising age value and turns the elapsed time into a fixed emission rate, placing particles in a
 * spiral around the breathing point. Dispose destroys every object the constructor created.
 */
using UnityEngine;

namespace BetterAngling;

internal sealed class WhaleSpout : System.IDisposable
{
    private readonly Transform _root;
    private readonly ParticleSystem _jet, _mist;
    private readonly Material _material;
    private readonly Texture2D _texture;
    private float _fraction;
    private int _serial;
    /// <summary>
    /// Starts negative so the first non-negative age counts as a restart.
    /// </summary>
    private float _lastAge = -10f;
    private readonly bool spectral;
    internal WhaleSpout(Transform root, bool spectral = false)
    {
        this.spectral = spectral;
        _root = root;
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Original soft breath mist", wrapMode = TextureWrapMode.Clamp };
        _texture = texture;
        var pixels = new Color[1024];
        for (int y = 0; y < 32; ++y)
            for (int x = 0; x < 32; ++x)
            {
                // Distance is scaled so edge pixel centres reach 1. Alpha is (1 − d²)², so d = 0.5
                // gives 0.5625, and the corners fade to 0.
                var distance = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - distance * distance), 2f));
            }
        texture.SetPixels(pixels); texture.Apply();
        var shader = Shader.Find(spectral ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
        _material = new Material(shader) { name = "BA soft whale breath", mainTexture = texture };
        _jet = Make("Tall blowhole spray", .3f);
        _mist = Make("Drifting breath mist", .08f);
    }

    private ParticleSystem Make(string name, float gravity)
    {
        var go = new GameObject(name); go.transform.SetParent(_root, false);
        var p = go.AddComponent<ParticleSystem>(); p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = p.main;
        main.playOnAwake = false; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 220; main.gravityModifier = gravity;
        // Emission and shape are off, so particles come only from Emit calls in Animate.
        var emission = p.emission; emission.enabled = false;
        var shape = p.shape; shape.enabled = false;
        var size = p.sizeOverLifetime; size.enabled = true;
        // Each particle grows from 0.35 to 2.5 times its start size over its lifetime.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, .35f, 1, 2.5f));
        var color = p.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(.86f, .93f, .94f), 0), new GradientColorKey(new Color(.75f, .84f, .85f), 1) },
            new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(.38f, .5f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = _material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        p.Play(); return p;
    }

    internal void Animate(float age, bool above, Vector3? localOrigin = null, Quaternion? localFrame = null)
    {
        // A restart is when age runs backwards or the previous age was negative; it resets the
        // accumulator and the serial.
        var restarted = age >= 0 && (age < _lastAge || _lastAge < 0);
        if (restarted) { _fraction = 0; _serial = 0; }
        var dt = age - _lastAge; _lastAge = age;
        // _lastAge is already updated, so frames that emit nothing still track age. Emission
        // happens only while above is true and age is within 0 to 1.4.
        if (!above || age < 0 || age > 1.4f) return;
        // Clamping dt to 0.1 stops a long frame from causing a burst. At 95 per second, a dt of
        // 0.016 adds 1.52, which emits one particle and carries 0.52 forward.
        dt = restarted ? Mathf.Min(age + .016f, .1f) : Mathf.Clamp(dt, 0, .1f);
        _fraction += dt * 95f;
        while (_fraction >= 1)
        {
            --_fraction; var s = _serial++;
            var frame = localFrame ?? Quaternion.identity;
            // Steps of about 137.5° spread successive particles around a circle. The radius cycles
            // through seven steps, from 0.035 to about 0.104.
            var angle = s * 2.39996f;
            var right = _root.TransformDirection(frame * Vector3.left);
            var forward = _root.TransformDirection(frame * Vector3.forward);
            var radius = .035f + .08f * (s % 7) / 7f;
            // The origin is converted to world space because both systems simulate in world space.
            var origin = _root.TransformPoint(localOrigin ?? WhaleShape.Blowhole);
            var emit = new ParticleSystem.EmitParams
            {
                position = origin + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius),
                velocity = Vector3.up * (7.5f + s % 5 * .3f) + right * (1.7f + Mathf.Sin(angle) * .45f) + forward * .5f,
                startLifetime = 1.6f, startSize = .28f + s % 4 * .08f, startColor = Color.white
            };
            if (spectral)
            {
                // The spectral variant replaces velocity, lifetime, size and colour with faster,
                // larger, longer-lived, tinted values.
                emit.velocity = Vector3.up * (12f + s % 6) + right * (2f + Mathf.Sin(angle)) + forward * Mathf.Cos(angle);
                emit.startLifetime = 2.4f; emit.startSize = 1.25f + s % 4 * .15f; emit.startColor = new Color(.67f, .88f, 1f);
            }
            _jet.Emit(emit, 1);
            // Every third serial also feeds the mist, about 31.7 per second. It reuses the
            // position and colour but sets its own velocity.
            if (s % 3 == 0)
            {
                emit.velocity = Vector3.up * 5.2f + right * (1.5f + Mathf.Cos(angle) * .7f) + forward * .5f;
                emit.startLifetime = 2.3f; emit.startSize = .8f;
                _mist.Emit(emit, 1);
            }
        }
    }
    /// <summary>
    /// Unity's bool check skips systems that are already destroyed.
    /// </summary>
    public void Dispose() { if (_jet) Object.Destroy(_jet.gameObject); if (_mist) Object.Destroy(_mist.gameObject); Object.Destroy(_material); Object.Destroy(_texture); }
}
