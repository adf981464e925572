/*
 * Loads a binary mesh, numbered WAV sounds, PNG or JPG textures and a PNG icon from files under
 * Directory, and assembles them into a networked item prefab with its Item definition. LoadMesh
 * has to run before CreatePrefab, because CreatePrefab reads Mesh, Bounds and Muzzle. CreatePrefab
 * fills Prefab and Item, and later steps change both. FinishWhenPossible is called once per scene:
 * it builds the material when the HDRP/Lit shader can be found (giving up after a few scenes) and
 * loads sounds and icon once, then copies settings from the shotgun and the blowtorch whenever a
 * round object exists. All state lives in shared static fields, and every file path is resolved
 * through Find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HiggsGuitar
{
    /// <summary>
    /// Builds the guitar prefab, its mesh, its material, its sounds and its inventory icon from the
    /// files shipped next to the plugin (binary mesh file, PNG and WAV).
    /// </summary>
    internal static class GuitarAssets
    {
        private const string ModelFile = "guitar_model.bin";
        private const int PropsLayer = 6;
        private const int ScanNodeLayer = 22;

        /// <summary>
        /// Root folder that Find searches; it must be set before LoadMesh runs, because
        /// Path.Combine throws on a null path.
        /// </summary>
        internal static string Directory;
        internal static Mesh Mesh;
        /// <summary>
        /// Local-space bounds of the mesh, before the prefab scale. CreatePrefab sizes the collider
        /// and places the scan node from it, and LoadMesh derives RestHeight and Muzzle from it.
        /// </summary>
        internal static Bounds Bounds;
        internal static Material Material;
        /// <summary>
        /// Both clip arrays start empty rather than null, so readers get Length 0 until
        /// FinishWhenPossible loads the WAV files.
        /// </summary>
        internal static AudioClip[] BlastClips = new AudioClip[0];
        internal static AudioClip[] SoloClips = new AudioClip[0];
        /// <summary>
        /// Stays null until BorrowBlowtorch finds a particle object; once it is set, later searches
        /// are skipped.
        /// </summary>
        internal static GameObject FlameSource;
        internal static AudioClip FireLoop;
        internal static Item Item;
        internal static GameObject Prefab;
        internal static float RestHeight;
        internal static Vector3 Muzzle;

        /// <summary>
        /// Set once the material, sound and icon step has run, whether or not the shader was found;
        /// attempts counts the scenes in which the shader was missing.
        /// </summary>
        private static bool finished;
        private static int attempts;

        // Reads the binary model file.
        //
        // File layout (no compression, all numbers little-endian):
        //   char[4]   "HGGT"   magic
        //     uint32  version (1)
        //     uint32  vertex count
        //     uint32  index count
        //   float32[3 * vertexCount]   positions
        //   float32[3 * vertexCount]   normals
        //   float32[2 * vertexCount]   UV1
        //   int32[indexCount]          triangle indices
        internal static void LoadMesh()
        {
            // A missing model file throws, so callers must expect LoadMesh to fail and leave Mesh
            // null.
            string path = Find(ModelFile);
            if (path == null)
            {
                throw new FileNotFoundException(ModelFile + " not found under " + Directory);
            }

            Vector3[] vertices;
            Vector3[] normals;
            Vector2[] uvs;
            int[] triangles;

            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // Short-circuit order: when the magic differs, the version is never read. Either
                // mismatch stops loading before any counts are read.
                if (new string(r.ReadChars(4)) != "HGGT" || r.ReadUInt32() != 1)
                {
                    throw new InvalidDataException("unexpected model file header");
                }
                int vertexCount = (int)r.ReadUInt32();
                int indexCount = (int)r.ReadUInt32();

                // The three blocks are read in file order, each whole. For 1000 vertices this is
                // 12000 bytes of positions, then 12000 of normals, then 8000 of UVs, and
                // ReadFloats throws if a block is short.
                float[] p = ReadFloats(r, vertexCount * 3);
                float[] n = ReadFloats(r, vertexCount * 3);
                float[] u = ReadFloats(r, vertexCount * 2);

                vertices = new Vector3[vertexCount];
                normals = new Vector3[vertexCount];
                uvs = new Vector2[vertexCount];
                // Vertex i takes floats 3i to 3i+2 from each three-wide block and 2i to 2i+1 from
                // the UV block. For example, vertex 2 uses p[6], p[7] and p[8].
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                    normals[i] = new Vector3(n[i * 3], n[i * 3 + 1], n[i * 3 + 2]);
                    uvs[i] = new Vector2(u[i * 2], u[i * 2 + 1]);
                }
                // Indices are four bytes each and are copied byte for byte into the int array, the
                // same way ReadFloats fills floats.
                byte[] raw = r.ReadBytes(indexCount * 4);
                if (raw.Length != indexCount * 4)
                {
                    throw new EndOfStreamException("model file is truncated");
                }
                triangles = new int[indexCount];
                Buffer.BlockCopy(raw, 0, triangles, 0, raw.Length);
            }

            Mesh = new Mesh();
            Mesh.name = "HiggsGuitar";
            // HideAndDontSave keeps the mesh out of the hierarchy and out of unused-asset
            // unloading, so it survives scene changes.
            Mesh.hideFlags = HideFlags.HideAndDontSave;
            // The index format is chosen before the triangles are assigned. 16-bit indices can
            // address at most 65536 vertices, so any mesh over 65000 vertices switches to 32-bit
            // indices.
            Mesh.indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Mesh.vertices = vertices;
            Mesh.normals = normals;
            Mesh.uv = uvs;
            Mesh.triangles = triangles;
            // Bounds must be recalculated before they are copied below. Tangents are computed from
            // the normals and UVs that were assigned just above.
            Mesh.RecalculateBounds();
            Mesh.RecalculateTangents();

            Bounds = Mesh.bounds;
            // Distance from the mesh origin down to its lowest point. For example, a min.y of -0.4
            // gives a RestHeight of 0.4.
            RestHeight = -Bounds.min.y;
            // Lies on the local z axis at the front face of the bounds; x and y are zero even when
            // the bounds are off-centre.
            Muzzle = new Vector3(0f, 0f, Bounds.max.z);

            Plugin.Log.LogInfo("Guitar mesh: " + vertices.Length + " vertices, " + (triangles.Length / 3) +
                               " triangles, size " + Bounds.size.ToString("0.00") + ".");
        }

        /// <summary>
        /// Needs LoadMesh to have run first. Stores the finished object in Prefab and its
        /// definition in Item, which FinishWhenPossible, BorrowFromShotgun and LoadIcon later
        /// change.
        /// </summary>
        internal static void CreatePrefab()
        {
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("HiggsGuitarItem");
            prefab.layer = PropsLayer;
            prefab.tag = "PhysicsProp";
            float scale = Plugin.ClampedScale();
            // The uniform scale also scales the colliders and the child audio offsets, which are
            // all set in unscaled local units below.
            prefab.transform.localScale = new Vector3(scale, scale, scale);

            // GetComponent is used without a null check, so the prefab returned above is expected
            // to carry a NetworkObject.
            NetworkObject net = prefab.GetComponent<NetworkObject>();
            net.AlwaysReplicateAsRoot = false;
            net.SynchronizeTransform = true;
            net.ActiveSceneSynchronization = false;
            net.SceneMigrationSynchronization = true;
            net.SpawnWithObservers = true;
            net.DontDestroyWithOwner = true;
            net.AutoObjectParentSync = false;

            MeshFilter filter = prefab.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh;

            MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;

            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.center = Bounds.center;
            // Pads the bounds by 0.01 on each side in x and z and 0.03 on each side in y. For
            // example, a size of (0.3, 1.0, 0.1) becomes (0.32, 1.06, 0.12).
            collider.size = Bounds.size + new Vector3(0.02f, 0.06f, 0.02f);
            collider.isTrigger = false;

            AudioSource itemAudio = prefab.AddComponent<AudioSource>();
            SetUpSource(itemAudio, 3f, 18f);

            // The blast source sits halfway toward Muzzle and the solo source 30% of the way; the
            // fire source below stays at the origin.
            GameObject blast = new GameObject("BlastAudio");
            blast.layer = PropsLayer;
            blast.transform.SetParent(prefab.transform, false);
            blast.transform.localPosition = Muzzle * 0.5f;
            SetUpSource(blast.AddComponent<AudioSource>(), 5f, 70f);

            GameObject solo = new GameObject("SoloAudio");
            solo.layer = PropsLayer;
            solo.transform.SetParent(prefab.transform, false);
            solo.transform.localPosition = Muzzle * 0.3f;
            SetUpSource(solo.AddComponent<AudioSource>(), 6f, 75f);

            GameObject fireAudioObject = new GameObject("FireAudio");
            fireAudioObject.layer = PropsLayer;
            fireAudioObject.transform.SetParent(prefab.transform, false);
            AudioSource fireAudio = fireAudioObject.AddComponent<AudioSource>();
            SetUpSource(fireAudio, 4f, 45f);
            // Set after SetUpSource, because that method resets loop to false.
            fireAudio.loop = true;

            // The scan node is a child on its own layer with a solid 0.3-unit cube at the centre
            // of the bounds. It does not use the item collider.
            GameObject scanNode = new GameObject("ScanNode");
            scanNode.layer = ScanNodeLayer;
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.transform.localPosition = Bounds.center;
            BoxCollider scanCollider = scanNode.AddComponent<BoxCollider>();
            scanCollider.size = new Vector3(0.3f, 0.3f, 0.3f);
            scanCollider.isTrigger = false;
            ScanNodeProperties scan = scanNode.AddComponent<ScanNodeProperties>();
            scan.headerText = "Higgs' guitar";
            scan.subText = "Sonic blast";
            scan.minRange = 1;
            scan.maxRange = 13;
            scan.requiresLineOfSight = true;
            scan.scrapValue = 0;
            scan.creatureScanID = -1;
            scan.nodeType = 0;

            Item itemProperties = ScriptableObject.CreateInstance<Item>();
            itemProperties.name = "HiggsGuitar";
            itemProperties.hideFlags = HideFlags.HideAndDontSave;
            itemProperties.itemId = 684117;
            itemProperties.itemName = "Higgs guitar";
            itemProperties.spawnPositionTypes = new List<ItemGroup>();
            itemProperties.twoHanded = false;
            itemProperties.twoHandedAnimation = true;
            itemProperties.disableHandsOnWall = false;
            itemProperties.canBeGrabbedBeforeGameStart = true;
            itemProperties.disallowUtilitySlot = true;
            itemProperties.weight = 1.09f;
            itemProperties.itemIsTrigger = false;
            itemProperties.holdButtonUse = false;
            itemProperties.itemSpawnsOnGround = true;
            itemProperties.isConductiveMetal = true;
            itemProperties.isScrap = false;
            // A negative price is clamped to 0. batteryUsage is at least 1, so a FireSeconds value
            // of 0.5 gives 1.
            itemProperties.creditsWorth = Mathf.Max(0, Plugin.Price.Value);
            itemProperties.highestSalePercentage = 80;
            itemProperties.maxValue = 0;
            itemProperties.minValue = 0;
            itemProperties.spawnPrefab = prefab;
            itemProperties.requiresBattery = true;
            itemProperties.batteryUsage = Mathf.Max(1f, Plugin.FireSeconds.Value);
            itemProperties.automaticallySetUsingPower = false;
            itemProperties.grabAnim = "HoldShotgun";
            itemProperties.useAnim = "";
            itemProperties.pocketAnim = "";
            itemProperties.throwAnim = "";
            itemProperties.grabAnimationTime = 0f;
            itemProperties.syncGrabFunction = false;
            itemProperties.syncUseFunction = true;
            itemProperties.syncDiscardFunction = true;
            itemProperties.syncInteractLRFunction = true;
            itemProperties.saveItemVariable = false;
            itemProperties.isDefensiveWeapon = true;
            itemProperties.toolTips = new[] { "Sonic blast : [RMB]", "Solo + fire : [Q]" };
            itemProperties.floorYOffset = 0;
            itemProperties.allowDroppingAheadOfPlayer = true;
            itemProperties.restingRotation = Vector3.zero;
            itemProperties.meshOffset = false;
            itemProperties.meshVariants = new Mesh[0];
            itemProperties.materialVariants = new Material[0];
            itemProperties.clinkAudios = new AudioClip[0];
            itemProperties.usableInSpecialAnimations = false;
            itemProperties.canBeInspected = false;
            // Kept in a static field so later steps can add the shotgun sounds and the icon to
            // this same instance.
            Item = itemProperties;

            HiggsGuitarItem item = prefab.AddComponent<HiggsGuitarItem>();
            item.itemProperties = itemProperties;
            item.grabbable = true;
            item.grabbableToEnemies = true;
            item.mainObjectRenderer = renderer;
            // The cooldown is clamped to at least 0.2, so a configured 0 becomes 0.2.
            item.useCooldown = Mathf.Max(0.2f, Plugin.Cooldown.Value);
            item.floorYRot = -1;
            item.customGrabTooltip = "";
            item.insertedBattery = new Battery(false, 1f);

            Prefab = prefab;
        }

        /// <summary>
        /// Makes the source fully 3D with no Doppler shift. Volume is full within minDistance and
        /// falls linearly to silence at maxDistance. Looping is switched off, so callers that need
        /// a loop set it afterwards.
        /// </summary>
        private static void SetUpSource(AudioSource source, float minDistance, float maxDistance)
        {
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
        }

        /// <summary>
        /// Returns at once if CreatePrefab has not run. After the one-time step is finished, later
        /// calls only do the borrowing at the end.
        /// </summary>
        internal static void FinishWhenPossible(string sceneName)
        {
            if (Prefab == null)
            {
                return;
            }
            if (!finished)
            {
                Shader lit = Shader.Find("HDRP/Lit");
                // ++attempts is evaluated only when the shader is missing. With the shader absent,
                // scenes 1 to 3 bring attempts to 1, 2 and 3 and wait; in scene 4 the count
                // reaches 4 and the step finishes without a material.
                if (lit == null && ++attempts < 4)
                {
                    Plugin.Log.LogInfo("Render pipeline not ready in scene '" + sceneName + "', finishing the guitar on the next scene.");
                }
                else
                {
                    finished = true;
                    if (lit == null)
                    {
                        Plugin.Log.LogError("Shader HDRP/Lit is not available; the guitar will have no material.");
                    }
                    else
                    {
                        Material = BuildMaterial(lit);
                        Prefab.GetComponent<MeshRenderer>().sharedMaterial = Material;
                    }
                    // Sounds and the icon are loaded even when no material could be built.
                    LoadSounds();
                    LoadIcon();
                    Plugin.Log.LogInfo("Guitar finished in scene '" + sceneName + "': " + BlastClips.Length +
                                       " blast sounds, " + SoloClips.Length + " solos.");
                }
            }
            // Runs on every call that has a round object, not only the first. The shotgun copy
            // repeats each time, and the blowtorch search stops once FlameSource is set.
            if (StartOfRound.Instance != null)
            {
                BorrowFromShotgun(StartOfRound.Instance);
                BorrowBlowtorch();
            }
        }

        /// <summary>
        /// Copies the shotgun's item sounds, audio mixer group, collider trigger flag, layer and tag
        /// onto the guitar. If the shotgun is not found, the guitar keeps its own settings.
        /// </summary>
        private static void BorrowFromShotgun(StartOfRound round)
        {
            if (round.allItemsList == null || round.allItemsList.itemsList == null)
            {
                return;
            }
            // The first item whose prefab has a ShotgunItem is used; the return after copying ends
            // the search.
            foreach (Item information in round.allItemsList.itemsList)
            {
                if (information == null || information.spawnPrefab == null)
                {
                    continue;
                }
                if (information.spawnPrefab.GetComponent<ShotgunItem>() == null)
                {
                    continue;
                }

                // Item here is the guitar's static definition, while information is the shotgun's.
                Item.grabSFX = information.grabSFX;
                Item.dropSFX = information.dropSFX;
                Item.pocketSFX = information.pocketSFX;
                Item.throwSFX = information.throwSFX;

                AudioSource original = information.spawnPrefab.GetComponent<AudioSource>();
                if (original != null)
                {
                    // Passing true also reaches inactive children, so all four audio sources
                    // (body, blast, solo, fire) get the shotgun's mixer group.
                    foreach (AudioSource source in Prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        source.outputAudioMixerGroup = original.outputAudioMixerGroup;
                    }
                }
                BoxCollider collider = information.spawnPrefab.GetComponent<BoxCollider>();
                if (collider != null)
                {
                    Prefab.GetComponent<BoxCollider>().isTrigger = collider.isTrigger;
                }
                // Overrides only the root's layer and tag set in CreatePrefab; the child objects
                // keep the layers given to them there.
                Prefab.layer = information.spawnPrefab.layer;
                Prefab.tag = information.spawnPrefab.tag;
                return;
            }
            Plugin.Log.LogWarning("The shotgun was not found among the game's items; the guitar keeps its own sound settings.");
        }

        /// <summary>
        /// Borrows the Old Bird's blowtorch particle object and its loop sound for the guitar's fire.
        /// </summary>
        private static void BorrowBlowtorch()
        {
            if (FlameSource != null)
            {
                return;
            }
            // FindObjectsOfTypeAll also returns inactive and asset objects, so a blowtorch can be
            // found even if no such enemy is active in the scene.
            RadMechAI[] mechs = Resources.FindObjectsOfTypeAll<RadMechAI>();
            for (int i = 0; i < mechs.Length; i++)
            {
                if (mechs[i] != null && mechs[i].blowtorchParticle != null)
                {
                    // Stores a reference to the existing particle object, not a copy. The first
                    // match wins, and FireLoop may stay null when it has no audio.
                    FlameSource = mechs[i].blowtorchParticle.gameObject;
                    FireLoop = mechs[i].blowtorchAudio != null ? mechs[i].blowtorchAudio.clip : null;
                    Plugin.Log.LogInfo("Borrowed the Old Bird's blowtorch for the guitar's fire" +
                                       (FireLoop != null ? " and its sound." : "."));
                    return;
                }
            }
            Plugin.Log.LogWarning("The Old Bird's blowtorch was not found; the guitar makes its own fire.");
        }

        private static void LoadSounds()
        {
            BlastClips = LoadNumbered("guitar_blast_", "the blast will be silent");
            SoloClips = LoadNumbered("guitar_solo_", "the solo will be silent");
        }

        private static AudioClip[] LoadNumbered(string name, string otherwise)
        {
            List<AudioClip> clips = new List<AudioClip>();
            // Tries name1.wav to name8.wav and stops at the first missing number. With files 1 and
            // 3 present, only file 1 is loaded. A file that fails to decode is logged and skipped
            // without stopping the loop.
            for (int i = 1; i <= 8; i++)
            {
                string path = Find(name + i + ".wav");
                if (path == null)
                {
                    break;
                }
                try
                {
                    clips.Add(LoadWav(path));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Sound " + path + " could not be read: " + ex.Message);
                }
            }
            if (clips.Count == 0)
            {
                Plugin.Log.LogWarning("No " + name + "N.wav files found; " + otherwise + ".");
            }
            return clips.ToArray();
        }

        // 16 bit PCM only.
        private static AudioClip LoadWav(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical header; only the RIFF and WAVE tags are checked
            // here.
            if (data.Length < 44 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F' ||
                data[8] != 'W' || data[9] != 'A' || data[10] != 'V' || data[11] != 'E')
            {
                throw new InvalidDataException("not a WAV file");
            }
            int channels = 0, frequency = 0, bits = 0, dataStart = -1, dataLength = 0;
            int position = 12;
            // Walks the chunks after the 12-byte RIFF header. Each chunk has a 4-byte id and a
            // 4-byte size, and odd sizes carry a pad byte. For example, a size of 7 advances 8 + 7
            // + 1 = 16 bytes.
            while (position + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, position, 4);
                int size = BitConverter.ToInt32(data, position + 4);
                if (id == "fmt ")
                {
                    // fmt fields start 8 bytes in: the format tag (1 means PCM), the channel
                    // count, the sample rate at +12 and the bits per sample at +22.
                    int format = BitConverter.ToInt16(data, position + 8);
                    channels = BitConverter.ToInt16(data, position + 10);
                    frequency = BitConverter.ToInt32(data, position + 12);
                    bits = BitConverter.ToInt16(data, position + 22);
                    if (format != 1 || bits != 16)
                    {
                        throw new InvalidDataException("only 16 bit PCM is supported");
                    }
                }
                else if (id == "data")
                {
                    dataStart = position + 8;
                    // Clamped to the bytes actually present, so a size field that runs past the
                    // end of the file reads only what exists.
                    dataLength = Math.Min(size, data.Length - dataStart);
                    break;
                }
                position += 8 + size + (size & 1);
            }
            // A data chunk that comes before fmt leaves channels at 0 and lands here, because the
            // loop breaks at data.
            if (dataStart < 0 || channels < 1 || frequency < 1)
            {
                throw new InvalidDataException("WAV file has no format or data chunk");
            }
            // Two bytes per sample, interleaved across channels. Dividing by 32768 maps
            // -32768..32767 into -1 to just under 1.
            int sampleCount = dataLength / 2;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                samples[i] = BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;
            }
            // The clip length is in frames, not samples. For example, 88200 bytes of stereo data
            // make 44100 samples, which is 22050 frames.
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), sampleCount / channels,
                                              channels, frequency, false);
            clip.SetData(samples, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static void LoadIcon()
        {
            string path = Find("guitar_icon.png");
            if (path == null)
            {
                Plugin.Log.LogWarning("guitar_icon.png is missing; the inventory slot will have no picture.");
                return;
            }
            // The 2x2 size is replaced by the decoded image size. Passing true to LoadImage makes
            // the texture non-readable after upload. A failed decode destroys the texture and
            // leaves the item without an icon and without a log line.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path), true))
            {
                UnityEngine.Object.Destroy(texture);
                return;
            }
            texture.name = "HiggsGuitarIcon";
            texture.hideFlags = HideFlags.HideAndDontSave;
            // The sprite covers the whole texture, with its pivot in the centre and 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                                          new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "HiggsGuitarIcon";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Item.itemIcon = sprite;
        }

        // Channel layout:
        //   guitar_bc   base colour (sRGB)                                   -> HDRP base color
        //   guitar_n    normal X in red, Y in green                          -> normal map with X in alpha, Y in green
        //   guitar_agm  red occlusion, green smoothness, blue metallic       -> mask map (R metal, G AO, B detail mask, A smoothness)
        private static Material BuildMaterial(Shader lit)
        {
            Material material = new Material(lit);
            material.name = "HiggsGuitar";
            material.hideFlags = HideFlags.HideAndDontSave;

            // A white tint lets the base colour map show unchanged.
            material.SetColor("_BaseColor", Color.white);

            // The base colour map is loaded in sRGB (linear false). The data maps below are loaded
            // linear.
            Texture2D baseColor = LoadImage("guitar_bc", false);
            if (baseColor != null)
            {
                Finish(baseColor);
                material.SetTexture("_BaseColorMap", baseColor);
            }

            Texture2D normal = LoadImage("guitar_n", true);
            if (normal != null)
            {
                // HDRP keeps tangent space normals as nx in alpha, ny in green, blue ignored.
                Color32[] pixels = normal.GetPixels32();
                // For example, a source pixel with red 200 and green 100 becomes (255, 100, 255,
                // 200).
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color32(255, pixels[i].g, 255, pixels[i].r);
                }
                Texture2D swizzled = FromPixels(normal, pixels, "guitar_n");
                material.SetTexture("_NormalMap", swizzled);
                material.SetFloat("_NormalScale", 1f);
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }

            Texture2D mask = LoadImage("guitar_agm", true);
            if (mask != null)
            {
                // HDRP mask map: red metallic, green occlusion, blue detail mask, alpha smoothness.
                Color32[] pixels = mask.GetPixels32();
                // For example, a source pixel (180, 120, 30) holding occlusion, smoothness and
                // metallic becomes (30, 180, 0, 120).
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color32(pixels[i].b, pixels[i].r, 0, pixels[i].g);
                }
                Texture2D swizzled = FromPixels(mask, pixels, "guitar_mask");
                material.SetTexture("_MaskMap", swizzled);
                material.EnableKeyword("_MASKMAP");
                // Metallic is 1 with a 0 to 1 remap, so the mask alone drives metalness. The
                // smoothness ceiling comes from the config, clamped to 0 to 1; a value of 0.6 caps
                // smoothness at 0.6.
                material.SetFloat("_Metallic", 1f);
                material.SetFloat("_MetallicRemapMin", 0f);
                material.SetFloat("_MetallicRemapMax", 1f);
                material.SetFloat("_AORemapMin", 0f);
                material.SetFloat("_AORemapMax", 1f);
                material.SetFloat("_SmoothnessRemapMin", 0f);
                material.SetFloat("_SmoothnessRemapMax", Mathf.Clamp01(Plugin.MaxSmoothness.Value));
            }
            else
            {
                // Without a mask the surface is flat: non-metal, with a smoothness of 0.3.
                material.SetFloat("_Metallic", 0f);
                material.SetFloat("_Smoothness", 0.3f);
            }

            try
            {
                // If validation throws, the keywords enabled above stay as they were and the
                // material is still returned.
                Validate(material);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("HDRP material validation is unavailable (" + ex.GetType().Name +
                                      "); keywords set by hand.");
            }
            return material;
        }

        internal static void Validate(Material m)
        {
            // Any exception from ValidateMaterial passes up to BuildMaterial, which logs it.
            HDMaterial.ValidateMaterial(m);
        }

        private static Texture2D LoadImage(string name, bool linear)
        {
            // A PNG is preferred; the JPG is tried only when no PNG is found.
            string path = Find(name + ".png");
            if (path == null)
            {
                path = Find(name + ".jpg");
            }
            if (path == null)
            {
                Plugin.Log.LogWarning("Texture " + name + " is missing.");
                return null;
            }
            // The texture is created with mipmaps, and linear chooses its colour space. It is kept
            // readable (false below) because BuildMaterial reads the normal and mask pixels with
            // GetPixels32.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!texture.LoadImage(File.ReadAllBytes(path), false))
            {
                Plugin.Log.LogWarning("Texture " + path + " could not be decoded.");
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = name;
            return texture;
        }

        private static Texture2D FromPixels(Texture2D source, Color32[] pixels, string name)
        {
            // Builds a new linear, mip-mapped copy of the same size. Apply(true, false) builds the
            // mipmaps and keeps the pixel data for Finish. The source is destroyed, so callers
            // must not use it afterwards.
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true);
            copy.name = name;
            copy.SetPixels32(pixels);
            copy.Apply(true, false);
            UnityEngine.Object.Destroy(source);
            Finish(copy);
            return copy;
        }

        private static void Finish(Texture2D tex)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Compression works on 4x4 blocks, so it runs only when both sides are multiples of 4.
            // For example, 1024x512 is compressed, but 1000x750 is not.
            if (Plugin.CompressTextures.Value && tex.width % 4 == 0 && tex.height % 4 == 0)
            {
                tex.Compress(true);
            }
            // Uploads without rebuilding mipmaps and drops the CPU copy, so the texture is no
            // longer readable. This must be the last step.
            tex.Apply(false, true);
        }

        /// <summary>
        /// Search order: Directory itself, then its higgsguitar subfolder, then a recursive search
        /// below Directory that returns its first hit. Returns null when nothing matches.
        /// </summary>
        private static string Find(string fileName)
        {
            string direct = Path.Combine(Directory, fileName);
            if (File.Exists(direct))
            {
                return direct;
            }

            string nested = Path.Combine(Path.Combine(Directory, "higgsguitar"), fileName);
            if (File.Exists(nested))
            {
                return nested;
            }

            string[] found = System.IO.Directory.GetFiles(Directory, fileName, SearchOption.AllDirectories);
            return found.Length > 0 ? found[0] : null;
        }

        private static float[] ReadFloats(BinaryReader r, int count)
        {
            // Reads count * 4 bytes, throws if fewer are left, and reinterprets them as floats.
            byte[] raw = r.ReadBytes(count * 4);
            if (raw.Length != count * 4)
            {
                throw new EndOfStreamException("model file is truncated");
            }
            float[] values = new float[count];
            Buffer.BlockCopy(raw, 0, values, 0, raw.Length);
            return values;
        }
    }
}
