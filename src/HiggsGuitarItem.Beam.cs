/*
 * Builds and drives the solo's fire effect. SetFlame builds its objects lazily on the first
 * switch-on. In the living-flame style that is a chain of particle segments plus a blast at the
 * impact. In the "Beam" style it is one stretched flame, a blast, and a tube-mesh beam. While
 * firing, the caller positions the flame and blast each frame, then calls LightSegments when
 * segments exist and PlaceBeam otherwise. BuildFire clones the FlameSource prefab and strips it
 * down to particles and lights, or assembles procedural streams when there is no prefab.
 * RemoveFlame destroys all per-instance objects so the next SetFlame(true) rebuilds them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace HiggsGuitar
{
    public partial class HiggsGuitarItem
    {
        /// <summary>
        /// True for every FireStyle value other than "Beam" in any letter case, including empty or
        /// misspelt values. SetFlame reads it only while building, so a changed style takes effect
        /// only after RemoveFlame forces a rebuild.
        /// </summary>
        private static bool LivingFlame => !string.Equals(Plugin.FireStyle.Value, "Beam", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the emission module is toggled, so particles already emitted by a segment that just
        /// switched off still finish their lifetime.
        /// </summary>
        private void LightSegments(float distance)
        {
            for (int i = 0; i < segments.Length; i++)
            {
                // Segment 0 always burns; the others burn only when they start at least 0.3 short
                // of the impact. Example: segmentStep 1.5 and distance 4 light segments 1 (1.5 <
                // 3.7) and 2 (3 < 3.7), but not 3 (4.5).
                bool on = i == 0 || i * segmentStep < distance - 0.3f;
                foreach (ParticleSystem system in segments[i])
                {
                    if (system == null) continue;
                    var emission = system.emission;
                    emission.enabled = on;
                }
            }
        }

        /// <summary>
        /// Estimates how far the fire's particles travel in world units: the largest max start
        /// speed times max start lifetime times world Z scale, over every child system including
        /// inactive ones. Returns 0 when there are no systems.
        /// </summary>
        private static float NaturalReach(GameObject fire)
        {
            float reach = 0f;
            foreach (ParticleSystem system in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                reach = Mathf.Max(reach, main.startSpeed.constantMax * main.startLifetime.constantMax
                    * system.transform.lossyScale.z);
            }
            return reach;
        }

        // ---------- the beam ----------

        private GameObject beam;
        private Transform beamCore, beamGlow;
        private Material beamCoreMaterial, beamGlowMaterial;

        /// <summary>
        /// Builds the beam on first use. The core is FireColorB lifted 20% toward white and
        /// brightened. The glow is FireColorA and FireColorB mixed half and half at half strength.
        /// The root sits at the flame head looking at the impact, so stretching the unit-length
        /// tubes along Z makes them span the gap.
        /// </summary>
        private void PlaceBeam(Vector3 head, Vector3 impact)
        {
            if (beam == null)
            {
                var core = Plugin.ParseColour(Plugin.FireColorB.Value, new Color(0.63f, 0.25f, 1f));
                var glow = Plugin.ParseColour(Plugin.FireColorA.Value, new Color(0.23f, 0.36f, 1f));
                beam = new GameObject("HiggsGuitarBeam");
                beamCoreMaterial = SonicWave.BeamMaterial(Color.Lerp(core, Color.white, 0.2f) * 1.5f);
                beamGlowMaterial = SonicWave.BeamMaterial(Color.Lerp(glow, core, 0.5f) * 0.5f);
                beamCore = MakeTube(beam.transform, beamCoreMaterial);
                beamGlow = MakeTube(beam.transform, beamGlowMaterial);
            }
            beam.SetActive(true);
            Vector3 span = impact - head;
            // The 0.1 floor keeps a short stub visible when the impact lies at the head.
            float length = Mathf.Max(0.1f, span.magnitude);
            beam.transform.SetPositionAndRotation(head, Quaternion.LookRotation(span));
            // PerlinNoise gives a value of about 0 to 1, so wobble stays near 0.91 to 1.09. The
            // core is multiplied and the glow divided, so one thickens as the other thins.
            float wobble = 1f + 0.18f * (Mathf.PerlinNoise(Time.time * 17f, 0.3f) - 0.5f);
            beamCore.localScale = new Vector3(0.035f * wobble, 0.035f * wobble, length);
            beamGlow.localScale = new Vector3(0.11f / wobble, 0.11f / wobble, length);
            // Scrolls the textures over time so the beam appears to flow; the glow uses 60% of the
            // core's offset and so moves slower.
            var offset = new Vector2(Time.time * 0.37f, -Time.time * 3.2f);
            if (beamCoreMaterial != null) beamCoreMaterial.SetTextureOffset(SonicWave.TextureSlot, offset);
            if (beamGlowMaterial != null) beamGlowMaterial.SetTextureOffset(SonicWave.TextureSlot, offset * 0.6f);
        }

        /// <summary>
        /// One mesh, built on the first MakeTube call, is shared by every tube of every guitar. Its
        /// HideAndDontSave flags keep it out of the hierarchy and out of scene unloading.
        /// </summary>
        private static Mesh tube;

        // A thin tube of unit length along +Z.
        private static Transform MakeTube(Transform parent, Material material)
        {
            // Ten rim steps give 11 vertex pairs. The first and last pair sit at the same angle,
            // so U can run from 0 to 1 without wrapping at the seam.
            if (tube == null)
            {
                const int rim = 10;
                var vertices = new Vector3[(rim + 1) * 2];
                var uv = new Vector2[vertices.Length];
                var triangles = new int[rim * 6];
                for (int i = 0; i <= rim; i++)
                {
                    float angle = i * Mathf.PI * 2f / rim;
                    var around = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    // Even vertices form the near ring, radius 0.45, at z 0. Odd vertices form the
                    // far ring, radius 1, at z 1, so the tube widens toward the impact before any
                    // scaling.
                    vertices[i * 2] = around * 0.45f;
                    vertices[i * 2 + 1] = around + Vector3.forward;
                    uv[i * 2] = new Vector2((float)i / rim, 0f);
                    uv[i * 2 + 1] = new Vector2((float)i / rim, 1f);
                }
                // Each of the 10 quads uses two triangles over vertices at, at+1, at+2 and at+3,
                // for 60 indices in total.
                for (int i = 0; i < rim; i++)
                {
                    int at = i * 2, to = i * 6;
                    triangles[to] = at;
                    triangles[to + 1] = at + 1;
                    triangles[to + 2] = at + 2;
                    triangles[to + 3] = at + 1;
                    triangles[to + 4] = at + 3;
                    triangles[to + 5] = at + 2;
                }
                tube = new Mesh { name = "HiggsGuitarBeamTube", hideFlags = HideFlags.HideAndDontSave,
                    vertices = vertices, uv = uv, triangles = triangles };
                tube.RecalculateNormals();
                // Bounds set by hand span x and y from -1 to 1 and z from 0 to 1, which match the
                // widest ring and the tube's length.
                tube.bounds = new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(2f, 2f, 1f));
            }
            // Each call adds a separate child that shares the static mesh and carries its own
            // material, so the core and glow can differ.
            var stalk = new GameObject("Tube");
            stalk.transform.SetParent(parent, false);
            stalk.AddComponent<MeshFilter>().sharedMesh = tube;
            var render = stalk.AddComponent<MeshRenderer>();
            render.sharedMaterial = material;
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
            render.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            return stalk.transform;
        }

        // ---------- the fire ----------

        private GameObject flame, blast;
        /// <summary>
        /// One array of particle systems per segment, or null in the beam style. UpdateSolo uses
        /// that null to choose PlaceBeam over LightSegments.
        /// </summary>
        private ParticleSystem[][] segments;
        /// <summary>
        /// Starts as an empty array rather than null, so Switch can run before anything is built.
        /// </summary>
        private ParticleSystem[] flameSystems = new ParticleSystem[0];
        private ParticleSystem[] blastSystems = new ParticleSystem[0];

        /// <summary>
        /// Returns at once when the state is unchanged, which makes it cheap to call every frame
        /// from UpdateSolo. FireRange is floored at 1 and FireSplash at 0.8 when sizing the build.
        /// </summary>
        private void SetFlame(bool on)
        {
            if (on == fireOn) return;
            fireOn = on;
            if (on && flame == null)
            {
                float reach = Mathf.Max(1f, Plugin.FireRange.Value);
                float splash = Mathf.Max(0.8f, Plugin.FireSplash.Value);
                if (LivingFlame)
                {
                    bool tint = Plugin.FireTint.Value;
                    float glow = Plugin.FireBrightness.Value;
                    flame = new GameObject("HiggsGuitarFlame");
                    var first = BuildFire("Segment", 0f, 0f, 1f, tint, glow);
                    // The first segment is built with reach 0, so it keeps its natural size. It is
                    // then measured to space the chain. Example: natural reach 2 gives a step of
                    // 1.4, and FireRange 6 gives ceil(4.29) = 5 segments at z 0, 1.4, 2.8, 4.2 and
                    // 5.6. With procedural streams the reach measures 0, so the step becomes 0.5.
                    segmentStep = Mathf.Max(0.5f, NaturalReach(first) * 0.7f);
                    int count = Mathf.Clamp(Mathf.CeilToInt(reach / segmentStep), 1, 8);
                    segments = new ParticleSystem[count][];
                    for (int i = 0; i < count; i++)
                    {
                        var seg = i == 0 ? first : BuildFire("Segment", 0f, 0f, 1f, tint, glow);
                        seg.transform.SetParent(flame.transform, false);
                        seg.transform.localPosition = new Vector3(0f, 0f, i * segmentStep);
                        segments[i] = seg.GetComponentsInChildren<ParticleSystem>(true);
                    }
                    blast = BuildFire("HiggsGuitarBlast", 60f, splash * 0.8f, 1f, tint, glow);
                }
                else
                {
                    // In the beam style one flame with a 2.5 degree cone is stretched to
                    // FireRange, and the beam mesh added by PlaceBeam carries the rest of the
                    // look.
                    flame = BuildFire("HiggsGuitarFlame", 2.5f, reach, 0.3f, true, 1f);
                    blast = BuildFire("HiggsGuitarBlast", 75f, splash, 1.4f, true, 1f);
                    segments = null;
                }
                // Segments are children of flame, so this array already holds every segment's
                // systems for Switch.
                flameSystems = flame.GetComponentsInChildren<ParticleSystem>(true);
                blastSystems = blast.GetComponentsInChildren<ParticleSystem>(true);
            }
            Switch(flameSystems, on);
            Switch(blastSystems, on);
            // Only hiding is needed here, because PlaceBeam sets the beam active again on its next
            // call.
            if (!on && beam != null) beam.SetActive(false);
            if (fireAudio != null)
            {
                // The loop plays at 75% of SoloVolume. When FireLoop is missing, switching on
                // leaves the fire silent.
                if (on && GuitarAssets.FireLoop != null)
                {
                    fireAudio.clip = GuitarAssets.FireLoop;
                    fireAudio.volume = Mathf.Clamp01(Plugin.SoloVolume.Value) * 0.75f;
                    fireAudio.Play();
                }
                else if (!on) fireAudio.Stop();
            }
        }

        // Switch every system on, or stop it emitting and let its current particles die out.
        private static void Switch(ParticleSystem[] systems, bool on)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null) continue;
                // Play(false) starts only this system and not its children; each child system has
                // its own entry in the array anyway.
                if (on) systems[i].Play(false);
                else systems[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Destroys every per-instance object and both beam materials; the static tube mesh stays.
        /// beamCore and beamGlow need no reset, because PlaceBeam rebuilds and reassigns them
        /// whenever beam is null.
        /// </summary>
        private void RemoveFlame()
        {
            if (flame != null) Destroy(flame);
            if (blast != null) Destroy(blast);
            if (beam != null) Destroy(beam);
            if (beamCoreMaterial != null) Destroy(beamCoreMaterial);
            if (beamGlowMaterial != null) Destroy(beamGlowMaterial);
            flame = null;
            blast = null;
            beam = null;
            flameSystems = new ParticleSystem[0];
            blastSystems = new ParticleSystem[0];
            segments = null;
        }

        /// <summary>
        /// The tint gradient runs cold, then warm at 0.55, then hot, fully opaque throughout.
        /// Without a FlameSource prefab, three procedural streams are returned, the hot one at 70%
        /// size.
        /// </summary>
        private static GameObject BuildFire(string name, float angle, float reach, float size, bool tint, float glow)
        {
            Color cold = Plugin.ParseColour(Plugin.FireColorA.Value, new Color(0.23f, 0.36f, 1f));
            Color warm = Plugin.ParseColour(Plugin.FireColorB.Value, new Color(0.63f, 0.25f, 1f));
            Color hot = Plugin.ParseColour(Plugin.FireColorC.Value, new Color(1f, 0.48f, 0.13f));
            var tones = new Gradient();
            tones.SetKeys(
                new[] { new GradientColorKey(cold, 0f), new GradientColorKey(warm, 0.55f), new GradientColorKey(hot, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            var holder = new GameObject(name);
            if (GuitarAssets.FlameSource == null)
            {
                MakeStream(holder.transform, cold, reach, angle, size);
                MakeStream(holder.transform, warm, reach, angle, size);
                MakeStream(holder.transform, hot, reach, angle, size * 0.7f);
                return holder;
            }

            // The holder stays inactive while the clone is configured, so the clone is not active
            // in the hierarchy and cannot start playing until setup ends.
            holder.SetActive(false);
            GameObject fire = Instantiate(GuitarAssets.FlameSource, holder.transform, false);
            fire.transform.localPosition = Vector3.zero;
            fire.transform.localRotation = Quaternion.identity;
            fire.SetActive(true);
            // Removes every component except transforms, particle systems, their renderers, lights
            // and the HDAdditionalLightData type, matched by name. DestroyImmediate removes them
            // at once rather than at frame end.
            foreach (Component part in fire.GetComponentsInChildren<Component>(true))
            {
                if (part is Transform || part is ParticleSystem || part is ParticleSystemRenderer || part is Light
                    || part.GetType().Name == "HDAdditionalLightData") continue;
                DestroyImmediate(part);
            }
            if (tint)
            {
                foreach (Light light in fire.GetComponentsInChildren<Light>(true))
                    light.color = warm;
            }

            ParticleSystem[] systems = fire.GetComponentsInChildren<ParticleSystem>(true);
            float natural = 0f;
            foreach (ParticleSystem system in systems)
            {
                var main = system.main;
                natural = Mathf.Max(natural, main.startSpeed.constantMax * main.startLifetime.constantMax);
            }
            // Scales the prefab so its natural reach matches the requested reach, clamped to 0.02
            // to 10 times. Example: reach 6 and natural 2 give 3. Reach 0, or a natural reach
            // below 0.01, keeps scale 1.
            float stretch = reach > 0f && natural > 0.01f ? Mathf.Clamp(reach / natural, 0.02f, 10f) : 1f;
            foreach (ParticleSystem system in systems)
            {
                var main = system.main;
                main.playOnAwake = false;
                // Hierarchy scaling lets the uniform localScale applied at the end enlarge the
                // particles and their travel too.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.startSizeMultiplier *= size;
                var render = system.GetComponent<ParticleSystemRenderer>();
                // Emission is brightened through a property block, so the shared prefab material
                // stays unchanged. This is skipped when glow is about 1.
                if (render != null && render.sharedMaterial != null && !Mathf.Approximately(glow, 1f))
                {
                    var block = new MaterialPropertyBlock();
                    render.GetPropertyBlock(block);
                    foreach (string property in new[] { "_EmissiveColor", "_EmissionColor" })
                    {
                        if (render.sharedMaterial.HasProperty(property))
                            block.SetColor(property, render.sharedMaterial.GetColor(property) * glow);
                    }
                    render.SetPropertyBlock(block);
                }
                var shape = system.shape;
                // Only cone-shaped emitters are widened, and only when angle is positive, so
                // segments (angle 0) keep the prefab's own spread.
                if (angle > 0f && shape.enabled && shape.shapeType == ParticleSystemShapeType.Cone)
                    shape.angle = angle;
                // Clears any particles so nothing shows until Switch plays the system.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (tint)
                {
                    // Each particle takes a random colour from the gradient. The
                    // colour-over-lifetime gradient is then turned white with its alpha keys kept,
                    // so it only fades the particles without recolouring them. When it has no
                    // gradient, a plain 1 to 0 fade is used.
                    main.startColor = new ParticleSystem.MinMaxGradient(tones) { mode = ParticleSystemGradientMode.RandomColor };
                    var fade = system.colorOverLifetime;
                    if (fade.enabled)
                    {
                        GradientAlphaKey[] alpha = fade.color.gradient == null
                            ? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
                            : fade.color.gradient.alphaKeys;
                        var white = new Gradient();
                        white.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
                        fade.color = new ParticleSystem.MinMaxGradient(white);
                    }
                }
            }
            fire.transform.localScale = Vector3.one * stretch;
            holder.SetActive(true);
            return holder;
        }

        /// <summary>
        /// Each particle lives 0.4 s at reach/0.4 speed, so it covers the reach in its lifetime.
        /// Example: reach 6 gives 15 units per second. About 90 × 0.4 = 36 particles are alive,
        /// well below the 300 cap. World space leaves the particles behind as the guitar moves.
        /// </summary>
        private static void MakeStream(Transform parent, Color colour, float reach, float angle, float size)
        {
            var stream = new GameObject("Stream");
            stream.transform.SetParent(parent, false);
            var system = stream.AddComponent<ParticleSystem>();
            // Stops and clears the freshly added system so it waits for Switch.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.4f;
            main.startSpeed = reach / 0.4f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f * size, 1.2f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startColor = colour;
            var emission = system.emission;
            emission.rateOverTime = 90f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle;
            shape.radius = 0.04f;
            var grow = system.sizeOverLifetime;
            grow.enabled = true;
            // Particles grow from 0.6 to 2.2 times their start size over their life, which spreads
            // the stream toward its far end.
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
            var render = stream.GetComponent<ParticleSystemRenderer>();
            render.material = SonicWave.FireMaterial(colour);
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
        }
    }
}
