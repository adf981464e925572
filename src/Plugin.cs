/*
 * Sets up a buyable guitar item and the glowing effects used by its blast and solo. Awake binds
 * every setting, loads the mesh, builds the prefab, writes its hold offsets through ApplySettings
 * and registers it in the store with an info page. Only when all of that succeeds does it hook
 * setting changes, config reloads and scene loads. ApplySettings can run again at any time: it
 * bumps Revision and derives the hold offsets from a fixed shotgun anchor and the clamped scale.
 * SonicWave draws a blast as short-lived additive rings on a cone, and also hands out fire and
 * beam materials that share its one shader search and blend setup.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HiggsGuitar
{
    // Higgs' guitar: a store item (price 75 by default).
    //   Hit the strings: a wave of sound runs away from the guitar and hurts
    //   and staggers whatever stands in front of it (1 damage, 2 up close,
    //   0.5 s stun).
    //   Press Q: a solo that calls up fire from the neck. The flames start a
    //   beat later - the run up that summons them - and last as long as the
    //   guitar's battery, which is charged at the ship's charger.
    // Hold the guitar and it is in your hands; put it away and it sits on
    // your back.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The id, name and version feed the BepInPlugin attribute above; the dependency attribute
        /// names the item library this code calls through Items.RegisterShopItem.
        /// </summary>
        public const string Guid = "syrelor.higgsguitar";
        public const string Name = "Higgs Guitar";
        public const string Version = "1.2.1";

        // The shotgun's hold offsets, which serve as the anchor for the guitar.
        private static readonly Vector3 ShotgunRotation = new Vector3(-90.89f, -1.5f, 0f);
        private static readonly Vector3 ShotgunPosition = new Vector3(0f, 0.39f, 0f);
        // How far the grip is moved off the anchor, along the guitar's up axis.
        private const float GripClearance = 0.035f;

        /// <summary>
        /// Set at the start of Awake; WatchSettingsFile does nothing while it is null and otherwise
        /// uses its Config for the file path and the reload.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static copy of the plugin's logger, so the static handlers and SonicWave-side code can
        /// log without an instance.
        /// </summary>
        internal static ManualLogSource Log;
        // Bumped on every setting change.
        internal static int Revision;

        /// <summary>
        /// Store and look settings. Price is read once, when the item is registered; Scale is only
        /// used through ClampedScale.
        /// </summary>
        internal static ConfigEntry<int> Price;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> MaxSmoothness;
        internal static ConfigEntry<bool> CompressTextures;

        /// <summary>
        /// Blast settings, read through their Value at use. Volume is bound with an acceptable
        /// range of 0 to 1.
        /// </summary>
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> ConeAngle;
        internal static ConfigEntry<float> CloseRange;
        internal static ConfigEntry<float> StunSeconds;
        internal static ConfigEntry<float> NoiseRange;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<int> Damage;
        internal static ConfigEntry<int> CloseDamage;
        internal static ConfigEntry<bool> FriendlyFire;
        internal static ConfigEntry<bool> HitHazards;

        /// <summary>
        /// Solo settings. FireStyle is bound with an acceptable list of exactly "Flame" and "Beam",
        /// and SoloVolume has the config key "Volume" under the Solo section.
        /// </summary>
        internal static ConfigEntry<float> FireSeconds;
        internal static ConfigEntry<float> FireStart;
        internal static ConfigEntry<float> FireRange;
        internal static ConfigEntry<float> FireAngle;
        internal static ConfigEntry<float> FireSplash;
        internal static ConfigEntry<float> FireTick;
        internal static ConfigEntry<float> SoloVolume;
        internal static ConfigEntry<int> FireDamage;
        internal static ConfigEntry<string> FireColorA;
        internal static ConfigEntry<string> FireColorB;
        internal static ConfigEntry<string> FireColorC;
        internal static ConfigEntry<string> FireStyle;
        internal static ConfigEntry<bool> FireTint;
        internal static ConfigEntry<float> FireBrightness;

        /// <summary>
        /// The config keys differ from the field names (BodyRight, Right and so on), so renaming a
        /// field leaves existing settings files working, while changing a key does not.
        /// </summary>
        internal static ConfigEntry<float> HoldRight;
        internal static ConfigEntry<float> HoldUp;
        internal static ConfigEntry<float> HoldForward;
        internal static ConfigEntry<float> HoldNeckAngle;
        internal static ConfigEntry<float> HoldFaceTilt;
        internal static ConfigEntry<float> ViewRight;
        internal static ConfigEntry<float> ViewUp;
        internal static ConfigEntry<float> ViewForward;

        /// <summary>
        /// Placement of the guitar on the back while it is carried but not held.
        /// </summary>
        internal static ConfigEntry<bool> ShowOnBack;
        internal static ConfigEntry<bool> ShowOwnOnBack;
        internal static ConfigEntry<float> BackTilt;
        internal static ConfigEntry<float> BackHeight;
        internal static ConfigEntry<float> BackSide;
        internal static ConfigEntry<float> BackGap;
        internal static ConfigEntry<float> BackModelSuitInset;

        /// <summary>
        /// WaveBrightness scales the wave rings and also the fire and beam material colours built
        /// in SonicWave.
        /// </summary>
        internal static ConfigEntry<string> WaveColor;
        internal static ConfigEntry<float> WaveBrightness;

        /// <summary>
        /// Unscaled time before which WatchSettingsFile returns at once; each poll that gets past
        /// the check pushes it one second ahead.
        /// </summary>
        private static float nextConfigCheck;
        /// <summary>
        /// Last write time seen on the settings file. While it still holds the default value, the
        /// next poll only records the time and does not reload.
        /// </summary>
        private static DateTime configStamp;

        /// <summary>
        /// Settings are bound before anything else, because LoadMesh, CreatePrefab and
        /// ApplySettings may read them through the static entries.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            Price = Config.Bind("General", "Price", 75,
                "Price in the terminal store. Applied when the game starts.");
            Scale = Config.Bind("General", "Scale", 1f,
                "Size of the guitar; at 1 it is 1.35 units long (a player is about 2.6 units tall). Applies to guitars spawned afterwards.");
            MaxSmoothness = Config.Bind("General", "MaxSmoothness", 0.8f,
                "Upper limit of surface smoothness. Lower it if the guitar looks too shiny. Applied when the game starts.");
            CompressTextures = Config.Bind("General", "CompressTextures", true,
                "Compress textures on load. Uses about a quarter of the video memory.");

            Cooldown = Config.Bind("Blast", "Cooldown", 1.5f,
                "Seconds between two blasts. Applies to guitars spawned afterwards.");
            Range = Config.Bind("Blast", "Range", 12f,
                "How far the sound wave reaches, in game units.");
            ConeAngle = Config.Bind("Blast", "ConeAngle", 50f,
                "Full opening angle of the sound wave, in degrees.");
            Damage = Config.Bind("Blast", "Damage", 1,
                "Damage to enemies in the wave. A shovel hit is 1.");
            CloseDamage = Config.Bind("Blast", "CloseDamage", 2,
                "Damage to enemies closer than CloseRange.");
            CloseRange = Config.Bind("Blast", "CloseRange", 4f,
                "Distance under which CloseDamage is dealt.");
            StunSeconds = Config.Bind("Blast", "StunSeconds", 0.5f,
                "How long enemies in the wave are stunned. 0 turns the stun off.");
            FriendlyFire = Config.Bind("Blast", "FriendlyFire", false,
                "Let the wave hurt other players.");
            HitHazards = Config.Bind("Blast", "HitHazards", true,
                "Let the wave hit map hazards the way a shovel does: landmines go off, turrets go berserk.");
            NoiseRange = Config.Bind("Blast", "NoiseRange", 30f,
                "How far enemies hear the blast. Dogs will come.");
            Volume = Config.Bind("Blast", "Volume", 1f,
                new ConfigDescription("Loudness of the blast.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FireSeconds = Config.Bind("Solo", "FireSeconds", 16f,
                "Seconds of fire a full battery holds. Charge the guitar at the ship's charger like a flashlight.");
            FireStart = Config.Bind("Solo", "FireStart", 1.2f,
                "Seconds into the solo before the fire comes: the run up that summons it.");
            FireRange = Config.Bind("Solo", "FireRange", 14f,
                "How far the beam of fire reaches, in game units.");
            FireAngle = Config.Bind("Solo", "FireAngle", 14f,
                "Full width of the beam that still burns, in degrees.");
            FireSplash = Config.Bind("Solo", "FireSplash", 2.2f,
                "Radius of the burst where the beam lands, in game units.");
            FireDamage = Config.Bind("Solo", "FireDamage", 1,
                "Damage every tick to each enemy in the fire.");
            FireTick = Config.Bind("Solo", "FireTick", 0.2f,
                "Seconds between two ticks of fire damage.");
            SoloVolume = Config.Bind("Solo", "Volume", 0.85f,
                new ConfigDescription("Loudness of the solo.",
                    new AcceptableValueRange<float>(0f, 1f)));
            FireStyle = Config.Bind("Solo", "FireStyle", "Flame",
                new ConfigDescription(
                    "Flame: a wide living stream of fire, the Old Bird's own flamethrower drawn out to the full reach. " +
                    "Beam: a narrow beam with a glowing core, like a laser.",
                    new AcceptableValueList<string>("Flame", "Beam")));
            FireTint = Config.Bind("Solo", "FireTint", false,
                "Paint the Flame style in the colours below. Off: the fire keeps its own colours. The Beam style always uses them.");
            FireBrightness = Config.Bind("Solo", "FireBrightness", 0.4f,
                new ConfigDescription("How brightly the Flame style glows; 1 is the Old Bird's own glow, which washes out up close.",
                    new AcceptableValueRange<float>(0.05f, 4f)));
            FireColorA = Config.Bind("Solo", "FireColorA", "3A5BFF",
                "The fire's colours, as RRGGBB: blue,");
            FireColorB = Config.Bind("Solo", "FireColorB", "A040FF",
                "violet");
            FireColorC = Config.Bind("Solo", "FireColorC", "FF7A22",
                "and orange, as in Death Stranding 2.");

            HoldRight = Config.Bind("Hold", "BodyRight", 0.1f,
                "Where the pickups sit, to the right of the middle of the chest, in game units. This is how other players see you.");
            HoldUp = Config.Bind("Hold", "BodyUp", -0.36f,
                "Height of the pickups relative to the upper chest, in game units.");
            HoldForward = Config.Bind("Hold", "BodyForward", 0.34f,
                "Distance of the strings in front of the spine, in game units.");
            HoldNeckAngle = Config.Bind("Hold", "NeckAngle", 25f,
                "How far the neck points up from horizontal, in degrees.");
            HoldFaceTilt = Config.Bind("Hold", "FaceTilt", 15f,
                "How far the front of the guitar is tilted up towards the player's face, in degrees.");
            ViewRight = Config.Bind("FirstPerson", "Right", 0.14f,
                "Where the pickups sit in your own view: to the right of the camera, in game units.");
            ViewUp = Config.Bind("FirstPerson", "Up", -0.3f,
                "Where the pickups sit in your own view: above (positive) or below the camera.");
            ViewForward = Config.Bind("FirstPerson", "Forward", 0.34f,
                "Where the pickups sit in your own view: in front of the camera.");

            ShowOnBack = Config.Bind("Back", "ShowOnBack", true,
                "Carry the guitar on the back while it is in the inventory but not in the hands.");
            ShowOwnOnBack = Config.Bind("Back", "ShowOwnOnBack", false,
                "Also draw your own guitar on your back in first person. It only casts a shadow otherwise.");
            BackTilt = Config.Bind("Back", "Tilt", 32f,
                "How far the neck leans towards the right shoulder, in degrees. Negative: left shoulder.");
            BackHeight = Config.Bind("Back", "Height", -0.38f,
                "Height of the pickups relative to the upper spine bone, in game units.");
            BackSide = Config.Bind("Back", "Side", -0.06f,
                "Shifts the guitar to the player's right (positive) or left, in game units.");
            BackGap = Config.Bind("Back", "Gap", 0.03f,
                "Space between the guitar and the air tank on the back, in game units.");
            BackModelSuitInset = Config.Bind("Back", "ModelSuitInset", 0.2f,
                "How much closer to the body the guitar sits on players that wear a model replacement suit, which has no air tank.");

            WaveColor = Config.Bind("Effect", "WaveColor", "FF7A1E",
                "Colour of the sound wave, as RRGGBB.");
            WaveBrightness = Config.Bind("Effect", "WaveBrightness", 3f,
                "Brightness of the sound wave.");

            // The asset folder is the folder that holds this plugin's own assembly.
            GuitarAssets.Directory = Path.GetDirectoryName(Info.Location);
            try
            {
                // ApplySettings writes into GuitarAssets.Item, so it runs after the prefab is
                // created and before the item is registered with the store.
                GuitarAssets.LoadMesh();
                GuitarAssets.CreatePrefab();
                ApplySettings();

                var info = ScriptableObject.CreateInstance<TerminalNode>();
                info.name = "HiggsGuitarInfoNode";
                info.displayText = "Higgs' guitar\n\nHit the strings: a wave of sound hurts and staggers whatever stands in front of you. " +
                                   "Press Q for a solo that calls up fire from the neck, as long as the battery lasts. It is loud, and it is heard from far away.\n" +
                                   "Rides on your back while you carry something else.\n\n";
                info.clearPreviousText = true;
                info.maxCharactersToType = 25;
                // A negative price such as -10 is registered as 0. Later changes to Price do not
                // reach the store, because this is the only place the price is used.
                Items.RegisterShopItem(GuitarAssets.Item, null, null, info, Mathf.Max(0, Price.Value));
                Log.LogInfo($"Higgs guitar registered for the store (terminal: higgs-guitar), price {Price.Value}.");
                PoseLoop.Install();
            }
            catch (Exception e)
            {
                // Returning here skips the three subscriptions below, so no setting change or
                // scene load ever calls back into a guitar that failed to build.
                Log.LogError($"The guitar could not be set up and will not be in the game.\n{e}");
                return;
            }

            // Both setting handlers run all of ApplySettings, whichever entry changed.
            Config.SettingChanged += OnSettingChanged;
            Config.ConfigReloaded += OnConfigReloaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            ApplySettings();
        }

        private static void OnConfigReloaded(object sender, EventArgs e)
        {
            ApplySettings();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The exception is caught for each scene, so a failure is logged with the scene's name
            // and does not escape the sceneLoaded callback.
            try { GuitarAssets.FinishWhenPossible(scene.name); }
            catch (Exception e) { Log.LogError($"Finishing the guitar in scene '{scene.name}' failed.\n{e}"); }
        }

        // --- position and size ----------------------------------------------

        // The hold offsets are derived from the shotgun's: its grab point
        // serves as the anchor, turned into the guitar's orientation.
        internal static void ApplySettings()
        {
            // Revision is bumped before the null check. It therefore counts every call, including
            // calls made while the item does not exist yet.
            Revision++;
            var item = GuitarAssets.Item;
            if (item == null) return;

            // turn is applied right to left: 255 degrees about forward, then -3 about right, then
            // 12 about up. asset * turn becomes the item's rotation offset.
            var asset = Quaternion.Euler(ShotgunRotation);
            var turn = Quaternion.AngleAxis(12f, Vector3.up) *
                       Quaternion.AngleAxis(-3f, Vector3.right) *
                       Quaternion.AngleAxis(255f, Vector3.forward);
            // The anchor is the negated shotgun position taken into the item's own frame. Adding
            // it back through asset cancels ShotgunPosition below.
            var anchor = Quaternion.Inverse(asset) * -ShotgunPosition;
            var grip = anchor - GripClearance * (turn * Vector3.up);
            item.rotationOffset = (asset * turn).eulerAngles;
            // Expanded, this is ShotgunPosition minus ShotgunPosition, minus GripClearance along
            // (asset * turn) * up. The result is an offset of length 0.035, pointing against the
            // guitar's turned up axis.
            item.positionOffset = ShotgunPosition + asset * grip;
            // The rest height follows the clamped scale. For example, at Scale 2 the vertical
            // offset is twice GuitarAssets.RestHeight.
            item.verticalOffset = GuitarAssets.RestHeight * ClampedScale();
        }

        internal static float ClampedScale()
        {
            // Keeps scale within 0.2 to 3: a setting of 5 gives 3, and 0 or any negative value
            // gives 0.2.
            return Mathf.Clamp(Scale.Value, 0.2f, 3f);
        }

        internal static Color ParseColour(string hex, Color otherwise)
        {
            // Whitespace and any leading '#' are removed and one '#' is added back, so "A040FF",
            // "#A040FF" and " #A040FF " all parse. Text that does not parse returns the caller's
            // fallback.
            return ColorUtility.TryParseHtmlString("#" + hex.Trim().TrimStart('#'), out var c) ? c : otherwise;
        }

        internal static Color WaveColour()
        {
            // This follows the same parsing rule as ParseColour, with a fixed orange as the
            // fallback when WaveColor does not parse.
            return ColorUtility.TryParseHtmlString("#" + WaveColor.Value.Trim().TrimStart('#'), out var c)
                ? c
                : new Color(1f, 0.48f, 0.12f);
        }

        internal static void WatchSettingsFile()
        {
            // At most one file check per second of unscaled time, so pausing or slowing the game
            // does not stop the polling.
            if (Time.unscaledTime < nextConfigCheck || Instance == null) return;
            // The next check time is set before the try, so a failing read or reload is retried
            // one second later rather than on every call.
            nextConfigCheck = Time.unscaledTime + 1f;
            try
            {
                var stamp = File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath);
                // The first successful read only records the time. This keeps startup from
                // counting as a change.
                if (configStamp == default)
                {
                    configStamp = stamp;
                }
                else if (stamp != configStamp)
                {
                    // The file is reloaded before ApplySettings so the new values are the ones
                    // applied. The time is kept only after that, so a failed reload is tried again.
                    Instance.Config.Reload();
                    ApplySettings();
                    configStamp = stamp;
                    Log.LogInfo("Settings file changed, reloaded.");
                }
            }
            catch (Exception e) { Log.LogWarning("The settings file could not be reloaded: " + e.Message); }
        }
    }

    // A growing wave of sound: glowing rings that run away from the guitar
    // along a cone, widening and fading as they go.
    internal class SonicWave : MonoBehaviour
    {
        /// <summary>
        /// With 9 rings started 0.035 s apart and each living 0.55 s, the last ring starts at 0.28
        /// s and a full wave is gone after about 0.83 s.
        /// </summary>
        private const int RingCount = 9;
        private const float RingInterval = 0.035f;
        private const float RingLife = 0.55f;
        private const float StartRadius = 0.12f;

        /// <summary>
        /// These are built or found once and shared by every wave and material. They are never
        /// destroyed, unlike the materials each wave makes for itself.
        /// </summary>
        private static Mesh ringMesh;
        private static Texture2D ringProfile;
        private static Shader shader;
        private static bool unlit;
        private static bool shaderSearched;

        /// <summary>
        /// Parallel arrays, one entry per ring. Each ring has its own material because each ring
        /// fades on its own schedule.
        /// </summary>
        private Transform[] rings;
        private Material[] materials;
        private Vector3 direction;
        private float range;
        private float spread;
        private float age;
        private float life;
        private float startRadius;
        private int count;
        private Color colour;

        private static Texture2D puff;
        private static Texture2D streaks;

        /// <summary>
        /// halfAngle is half of the cone's opening. Callers pass a value in degrees, as Create
        /// converts it with Deg2Rad.
        /// </summary>
        internal static void Spawn(Vector3 origin, Vector3 direction, float range, float halfAngle)
        {
            Create("HiggsGuitarWave", origin, direction, range, halfAngle, RingCount, StartRadius, RingLife, 1f);
        }

        // A small, faint wave of three rings.
        internal static void Ripple(Vector3 origin, Vector3 direction)
        {
            // The ripple uses 3 rings over a 0.9 unit range, a 0.3 s life and 0.4 brightness. With
            // the default WaveBrightness of 3, its colour is the wave colour times 1.2.
            Create("HiggsGuitarRipple", origin, direction, 0.9f, 28f, 3, 0.07f, 0.3f, 0.4f);
        }

        // --- fire -------------------------------------------------------------

        private static void FindShader()
        {
            // The flag is set before searching, so a failed search is not repeated. unlit records
            // which shader was found, and that choice later decides the texture and colour slots.
            if (!shaderSearched)
            {
                shaderSearched = true;
                shader = Shader.Find("HDRP/Unlit");
                unlit = shader != null;
                if (shader == null) shader = Shader.Find("HDRP/Lit");
            }
        }

        // A soft round puff with a bright core. The texture is built once;
        // the colour is set per material.
        internal static Material FireMaterial(Color colour)
        {
            // Returns null when neither shader exists. Each call otherwise returns a new material
            // that the caller must destroy; only the texture is shared.
            FindShader();
            if (shader == null) return null;

            if (puff == null)
            {
                // The texture is linear, with no mipmaps. Pixel colour carries all the brightness
                // and alpha stays 255, because the additive blend adds colour.
                puff = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
                puff.name = "HiggsGuitarFirePuff";
                puff.hideFlags = HideFlags.HideAndDontSave;
                puff.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[32 * 32];
                for (var y = 0; y < 32; y++)
                    for (var x = 0; x < 32; x++)
                    {
                        // Round (a circle, not a diamond), falling off from
                        // a white core.
                        var dx = (x + 0.5f) / 32f * 2f - 1f;
                        var dy = (y + 0.5f) / 32f * 2f - 1f;
                        // d is one minus the distance from the centre, clamped at the edge. At
                        // pixel (15,15), the distance is about 0.044, giving d about 0.956 and a
                        // value of 233; corners fall to 0.
                        var d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        var v = (byte)Mathf.RoundToInt(255f * d * d);
                        px[y * 32 + x] = new Color32(v, v, v, 255);
                    }
                puff.SetPixels32(px);
                // Uploads the pixels and drops the CPU copy, so the texture cannot be rewritten
                // afterwards.
                puff.Apply(false, true);
            }

            var m = BuildMaterial();
            m.name = "HiggsGuitarFire";
            m.SetTexture(TextureSlot, puff);
            // The puff colour uses WaveBrightness, not FireBrightness, at 0.6 strength. With the
            // default brightness of 3, the colour is multiplied by 1.8.
            m.SetColor(ColourSlot, colour * Mathf.Max(0f, Plugin.WaveBrightness.Value) * 0.6f);
            return m;
        }

        // The Beam style's material: streaks of noise, repeated along the beam.
        internal static Material BeamMaterial(Color colour)
        {
            FindShader();
            if (shader == null) return null;

            if (streaks == null)
            {
                streaks = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
                streaks.name = "HiggsGuitarBeamStreaks";
                streaks.hideFlags = HideFlags.HideAndDontSave;
                streaks.wrapMode = TextureWrapMode.Repeat;
                var px = new Color32[64 * 64];
                for (var y = 0; y < 64; y++)
                    for (var x = 0; x < 64; x++)
                    {
                        // Bright and faint bands down the fire, so the beam
                        // flickers.
                        var u = Mathf.PerlinNoise(x * 0.35f, 3.1f) * 0.75f +
                                Mathf.PerlinNoise(x * 0.35f, y * 0.12f) * 0.55f;
                        // The first noise term varies only with x, which gives bands running along
                        // y, and the second adds variation in both directions. For example, u =
                        // 0.5 gives v = 0.45 (115), and any u of about 0.92 or more clips to 255;
                        // the floor of 0.15 keeps dark bands from going black.
                        var v = Mathf.Clamp01(u * u * 1.2f + 0.15f);
                        var c = (byte)Mathf.RoundToInt(255f * v);
                        px[y * 64 + x] = new Color32(c, c, c, 255);
                    }
                streaks.SetPixels32(px);
                streaks.Apply(false, true);
            }

            var m = BuildMaterial();
            m.name = "HiggsGuitarBeam";
            m.SetTexture(TextureSlot, streaks);
            // The beam is multiplied by the full WaveBrightness, without the puff's 0.6, so it
            // glows brighter for the same colour.
            m.SetColor(ColourSlot, colour * Mathf.Max(0f, Plugin.WaveBrightness.Value));
            return m;
        }

        // --- mesh and texture -------------------------------------------------

        private static void Create(string name, Vector3 origin, Vector3 direction, float range, float halfAngle,
            int rings, float startRadius, float life, float brightness)
        {
            FindShader();
            // A direction shorter than 0.01 units has no usable LookRotation, so no wave is made.
            if (shader == null || direction.sqrMagnitude < 0.0001f) return;

            var go = new GameObject(name);
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(direction);
            var wave = go.AddComponent<SonicWave>();
            wave.direction = direction.normalized;
            wave.range = range;
            // spread is the cone's radius growth per unit of distance, at 0.7 of the true tangent.
            // For 28 degrees, tan is 0.532, so spread is 0.372, and a ripple ring ends at radius
            // 0.07 + 0.9 × 0.372 ≈ 0.405.
            wave.spread = Mathf.Tan(halfAngle * Mathf.Deg2Rad) * 0.7f;
            wave.colour = Plugin.WaveColour() * (Mathf.Max(0f, Plugin.WaveBrightness.Value) * brightness);
            wave.count = rings;
            wave.startRadius = startRadius;
            wave.life = life;
            wave.Build();
        }

        internal static string TextureSlot
        {
            // These slot names depend on unlit, so they are only correct after FindShader has run.
            // Update and the fire and beam materials all go through them.
            get { return unlit ? "_UnlitColorMap" : "_EmissiveColorMap"; }
        }

        internal static string ColourSlot
        {
            get { return unlit ? "_UnlitColor" : "_EmissiveColor"; }
        }

        private void Build()
        {
            // The mesh and the profile are made on the first wave and then reused by every later
            // wave.
            if (ringMesh == null)
            {
                ringMesh = BuildRing(0.8f, 1f, 64);
                ringProfile = BuildProfile();
            }

            rings = new Transform[count];
            materials = new Material[count];
            for (var i = 0; i < count; i++)
            {
                var ring = new GameObject("Ring");
                ring.transform.SetParent(transform, false);
                // Each ring starts at zero scale, so it stays invisible until Update reaches its
                // start time.
                ring.transform.localScale = Vector3.zero;
                ring.AddComponent<MeshFilter>().sharedMesh = ringMesh;
                var meshRenderer = ring.AddComponent<MeshRenderer>();
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                // New materials start black. A ring gives no light until Update sets its faded
                // colour.
                materials[i] = BuildMaterial();
                meshRenderer.sharedMaterial = materials[i];
                rings[i] = ring.transform;
            }
        }

        // Each ring starts a little after the one before it, runs out along
        // the cone, slowing down, and fades out; the wave is gone once the
        // last ring has faded.
        void Update()
        {
            age += Time.deltaTime;
            var alive = false;
            for (var i = 0; i < count; i++)
            {
                // t is the ring's progress from 0 to 1, delayed by its index. For example, ring 2
                // at age 0.345 s with a 0.55 s life has t = 0.5.
                var t = (age - i * RingInterval) / life;
                if (t < 0f)
                {
                    alive = true;
                }
                else if (t >= 1f)
                {
                    rings[i].localScale = Vector3.zero;
                }
                else
                {
                    alive = true;
                    // The distance eases out, as t(2 − t). At t = 0.5 the ring has covered 75
                    // percent of the range (9 units of 12), and it reaches the full range at t =
                    // 1.
                    var distance = range * t * (2f - t);
                    var radius = startRadius + distance * spread;
                    rings[i].localPosition = new Vector3(0f, 0f, distance);
                    rings[i].localScale = new Vector3(radius, radius, radius);
                    // The fade rises over the first twelfth of the life and then falls with (1 −
                    // t) squared. At t = 0.5 it is 0.25, and at t = 0.9 it is 0.01.
                    var fade = Mathf.Min(1f, t * 12f) * (1f - t) * (1f - t);
                    materials[i].SetColor(ColourSlot, colour * fade);
                }
            }

            // alive stays true while any ring is waiting or running, so the object is only
            // destroyed after the last ring's life has ended.
            if (!alive) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Only the per-ring materials are destroyed here. The shared mesh and textures outlive
            // every wave.
            if (materials == null) return;
            foreach (var material in materials)
            {
                if (material != null) Destroy(material);
            }
        }

        // A transparent, additive, double-sided material that only glows.
        private static Material BuildMaterial()
        {
            var m = new Material(shader);
            m.name = "HiggsGuitarWave";
            // These HDRP properties select a transparent surface, an additive blend, no depth
            // writes and two-sided drawing with no culling.
            m.SetFloat("_SurfaceType", 1f);
            m.SetFloat("_BlendMode", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.SetFloat("_DoubleSidedEnable", 1f);
            m.SetFloat("_CullMode", 0f);
            m.SetFloat("_CullModeForward", 0f);
            m.SetFloat("_AlphaCutoffEnable", 0f);
            if (unlit)
            {
                m.SetTexture("_UnlitColorMap", ringProfile);
                // The profile texture is the map, and the colour is black until the caller or
                // Update sets it. Fire and beam materials replace the map afterwards.
                m.SetColor("_UnlitColor", Color.black);
            }
            else
            {
                m.SetColor("_BaseColor", new Color(0f, 0f, 0f, 1f));
                m.SetFloat("_Metallic", 0f);
                m.SetFloat("_Smoothness", 0f);
                m.SetTexture("_EmissiveColorMap", ringProfile);
                m.SetColor("_EmissiveColor", Color.black);
            }

            try
            {
                // If GuitarAssets.Validate throws, the transparent, additive and double-sided
                // keywords and the render type tag are set by hand instead.
                GuitarAssets.Validate(m);
            }
            catch (Exception)
            {
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.EnableKeyword("_BLENDMODE_ADD");
                m.EnableKeyword("_DOUBLESIDED_ON");
                m.SetOverrideTag("RenderType", "Transparent");
            }

            // A source and destination factor of one makes the output existing colour plus this
            // colour, so black adds nothing and overlapping rings brighten.
            m.SetFloat("_SrcBlend", 1f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_AlphaSrcBlend", 1f);
            m.SetFloat("_AlphaDstBlend", 1f);
            // 3000 is Unity's transparent render queue, so the rings draw after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }

        // Flat rings (outer radius 1) in the XY plane facing -Z, so the
        // transform's +Z is the direction of travel. UVs: u across, v along.
        private static Mesh BuildRing(float inner, float outer, int segments)
        {
            // With 64 segments this makes 130 vertices and 384 triangle indices. The extra vertex
            // pair closes the loop with its own v = 1 coordinate.
            var vertices = new Vector3[(segments + 1) * 2];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[segments * 6];

            for (var i = 0; i <= segments; i++)
            {
                var a = i * Mathf.PI * 2f / segments;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                vertices[i * 2] = dir * inner;
                vertices[i * 2 + 1] = dir * outer;
                normals[i * 2] = normals[i * 2 + 1] = Vector3.back;
                // u is 0 on the inner edge and 1 on the outer edge, so the profile texture's x
                // runs across the band, which is 0.2 of the radius wide.
                uv[i * 2] = new Vector2(0f, (float) i / segments);
                uv[i * 2 + 1] = new Vector2(1f, (float) i / segments);
            }

            for (var i = 0; i < segments; i++)
            {
                var k = i * 2;
                var t = i * 6;
                // Two triangles join each pair of neighbouring spokes into a quad between the
                // inner and outer circles.
                triangles[t] = k; triangles[t + 1] = k + 2; triangles[t + 2] = k + 1;
                triangles[t + 3] = k + 1; triangles[t + 4] = k + 2; triangles[t + 5] = k + 3;
            }

            var mesh = new Mesh();
            mesh.name = "HiggsGuitarWaveRing";
            // The hide flags keep the shared mesh out of the hierarchy and out of scene saves and
            // unloads.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        // A 64x2 profile across the ring's width: dark at both edges and
        // brightest in the middle (sine squared).
        private static Texture2D BuildProfile()
        {
            // Both rows hold the same values, so only u, the position across the band, changes the
            // brightness.
            var texture = new Texture2D(64, 2, TextureFormat.RGBA32, false, true);
            texture.name = "HiggsGuitarWaveProfile";
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[128];
            for (var x = 0; x < 64; x++)
            {
                // sin² rises from about 0.0006 (0) at x = 0 to about 0.9994 (255) at x = 31 and
                // 32, then falls again symmetrically.
                var v = Mathf.Sin(Mathf.PI * (x + 0.5f) / 64f);
                var c = (byte) Mathf.RoundToInt(255f * v * v);
                pixels[x] = new Color32(c, c, c, 255);
                pixels[x + 64] = new Color32(c, c, c, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
    }
}
