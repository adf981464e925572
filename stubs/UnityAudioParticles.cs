// Stand-in for Unity's audio and particle systems. Nothing is heard or drawn: a clip holds its samples,
// an audio source what it plays and until when, and a particle system its modules' settings and
// whether it plays and emits.
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored and the samples are always held in memory, unlike Unity,
        /// where a streamed clip gets its data through a read callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioMixerGroup outputAudioMixerGroup;
        public float pitch = 1f;
        public float volume = 1f;
        public AudioClip clip;

        private float playingUntil = -1f;
        // The last one-shot and when it ends.
        public AudioClip lastOneShot { get; private set; }
        public float oneShotUntil { get; private set; } = -1f;

        public bool isPlaying => clip != null && Time.time < playingUntil;

        public void Play() => playingUntil = clip == null ? -1f : loop ? float.MaxValue : Time.time + clip.length / Mathf.Max(pitch, 0.01f);
        public void Stop() => playingUntil = -1f;

        /// <summary>
        /// volumeScale is ignored, and a null shot throws at shot.length, unlike Unity, which logs
        /// an error and plays nothing.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            lastOneShot = shot;
            oneShotUntil = Time.time + shot.length / Mathf.Max(pitch, 0.01f);
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = default; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        [Serializable]
        public class MainModule
        {
            public MinMaxCurve startSpeed = 5f, startLifetime = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public bool playOnAwake = true, loop = true;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;

            // The multiplier scales the start size as a whole.
            public float startSizeMultiplier
            {
                get => startSize.constantMax;
                set
                {
                    float by = startSize.constantMax != 0f ? value / startSize.constantMax : 0f;
                    startSize = new MinMaxCurve(startSize.constantMin * by, value);
                }
            }
        }

        [Serializable] public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        [Serializable] public class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25f, radius = 1f; }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }

        [SerializeField] private MainModule mainModule = new MainModule();
        [SerializeField] private EmissionModule emissionModule = new EmissionModule();
        [SerializeField] private ShapeModule shapeModule = new ShapeModule();
        [SerializeField] private ColorOverLifetimeModule colorModule = new ColorOverLifetimeModule();
        [SerializeField] private SizeOverLifetimeModule sizeModule = new SizeOverLifetimeModule();

        public MainModule main => mainModule;
        public EmissionModule emission => emissionModule;
        public ShapeModule shape => shapeModule;
        public ColorOverLifetimeModule colorOverLifetime => colorModule;
        public SizeOverLifetimeModule sizeOverLifetime => sizeModule;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.isPlaying = system.isEmitting = true;
        }

        // Stopping emission lets the live particles die out; clearing removes them at once.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                // After StopEmitting, isPlaying stays true here for good, because no particles are
                // simulated that could die out. In Unity it turns false once the last live
                // particle is gone.
                system.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.isPlaying = false;
            }
        }

        private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public class ParticleSystemRenderer : Renderer { }
}
