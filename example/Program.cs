/*
 * Drives a headless run of the guitar plug-in. Program hands the command-line words to a Host,
 * whose Start builds the shotgun and Old Bird prefabs, adds the Plugin and GameNetworkManager on
 * objects kept across scenes, and loads the ship scene, where BuildShip creates the round, the
 * local player, the terminal and the charger. Do then reads the words as commands, each taking its
 * own arguments, and steps the game one sixtieth of a second after most of them. Spawn, Grab and
 * Set change the world or the config file, and Status prints it, reading private guitar fields by
 * reflection through Peek.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using HiggsGuitar;
using LethalLib.Modules;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Example
{
    // The host's part: loads the plug-in as BepInEx does, builds a small ship scene with the local
    // player and the terminal, runs the commands given on the command line and prints what happened.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Always renders with the pipeline's shaders; 0 is returned whenever Run comes back,
            // since no command reports failure through the exit code.
            Run(args, true);
            return 0;
        }

        // 'pipeline' false starts the game without the render pipeline's shaders.
        public static void Run(string[] args, bool pipeline)
        {
            // Start has to come before Do: the commands use Local, Terminal and Charger, which
            // only BuildShip assigns when the ship scene loads.
            var host = new Host();
            host.Start(pipeline);
            host.Do(args);
        }
    }

    public class Host
    {
        /// <summary>
        /// The only scene LoadScene builds into; any other name is loaded with no builder.
        /// </summary>
        public const string ShipScene = "SampleSceneRelay";
        public PlayerControllerB Local;
        public Terminal Terminal;
        public ItemCharger Charger;
        /// <summary>
        /// Made once by MakePrefabs and added to the item list of every StartOfRound that BuildShip
        /// creates.
        /// </summary>
        private Item shotgun;
        private GameObject oldBird;
        /// <summary>
        /// Shared by all spawn kinds for object names and the client ids of spawned players;
        /// BuildShip resets it to 0, so the first spawn in a ship scene is number 1.
        /// </summary>
        private int spawned;

        public void Start(bool pipeline)
        {
            // Fixed so that the numbers Status interpolates print with a dot as decimal separator,
            // whatever the machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Has to run before LoadScene, because BuildShip puts the shotgun item into the
            // round's item list.
            MakePrefabs();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // Adding the component is what starts the plug-in; DontDestroyOnLoad keeps it, like
            // the network manager below, through every later scene load.
            manager.AddComponent<Plugin>();
            var network = new GameObject("GameNetworkManager");
            Object.DontDestroyOnLoad(network);
            network.AddComponent<GameNetworkManager>();
            if (pipeline) Engine.AddShaders("HDRP/Lit", "HDRP/Unlit");
            LoadScene(ShipScene);
        }

        /// <summary>
        /// Words are consumed left to right: Next and Number advance the shared index i, so a
        /// missing argument throws IndexOutOfRangeException and a word that is not a number throws
        /// FormatException. For example 'spawn enemy 0 3 5 wait 1' spawns an enemy three units
        /// ahead of the player with 5 hp, then runs the game for one second.
        /// </summary>
        public void Do(params string[] words)
        {
            for (int i = 0; i < words.Length;)
            {
                string command = words[i++];
                string Next() => words[i++];
                float Number() => float.Parse(words[i++], CultureInfo.InvariantCulture);
                Console.WriteLine("> " + command);
                switch (command)
                {
                    // Always buys under the keyword higgs-guitar and prints the terminal's message
                    // whether or not the purchase went through.
                    case "buy": Terminal.Buy("higgs-guitar", out string message); Console.WriteLine(message); break;
                    case "status": Status(); break;
                    case "scene": LoadScene(Next()); break;
                    case "grab": Grab(); break;
                    case "use": Local.ActivateItem(); break;
                    case "q": Local.InteractLeftRight(false); break;
                    // Selects the first empty slot; with none, FindIndex gives -1, which is passed
                    // on unchanged. 'hold' below does the same for the first slot that holds a
                    // guitar.
                    case "pocket": Local.SwitchToItemSlot(Array.FindIndex(Local.ItemSlots, s => s == null)); break;
                    case "hold": Local.SwitchToItemSlot(Array.FindIndex(Local.ItemSlots, s => s is HiggsGuitarItem)); break;
                    case "drop": Local.DiscardHeldObject(); break;
                    case "charge": Charger.ChargeItem(Local); break;
                    case "wait": Engine.Run(Number()); break;
                    // Adds a new BodyReplacementBase each time, so repeating the command stacks
                    // components.
                    case "suit": Local.gameObject.AddComponent<BodyReplacementBase>(); break;
                    case "set": Set(Next()); break;
                    case "spawn":
                        string kind = Next();
                        float x = Number(), z = Number();
                        int hp = 3;
                        // The hit points are optional: the next word is taken only if it parses as
                        // an integer, so 'spawn enemy 1 2 wait 1' keeps 3 hp and leaves 'wait' as
                        // the next command.
                        if (i < words.Length && int.TryParse(words[i], out int given)) { hp = given; i++; }
                        Spawn(kind, x, z, hp);
                        break;
                    default: Console.WriteLine("Unknown command: " + command); break;
                }
                // The game goes on between two commands.
                if (command != "wait" && command != "status") Engine.Step(1f / 60f);
            }
        }

        // --- the game's assets and scene ---------------------------------------

        // The shotgun's item and the Old Bird, as the game keeps them loaded.
        private void MakePrefabs()
        {
            // Gives the shotgun prefab a mixer group named SFX, a trigger collider, layer 6 and
            // the PhysicsProp tag; AssetStatus prints the same properties for GuitarAssets.Prefab.
            var gun = Prefab("ShotgunItem");
            gun.AddComponent<ShotgunItem>();
            gun.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            gun.AddComponent<BoxCollider>().isTrigger = true;
            gun.layer = 6;
            gun.tag = "PhysicsProp";
            shotgun = ScriptableObject.CreateInstance<Item>();
            shotgun.itemName = "Shotgun";
            shotgun.spawnPrefab = gun;
            shotgun.grabSFX = Clip("ShotgunGrab");
            shotgun.dropSFX = Clip("ShotgunDrop");
            shotgun.pocketSFX = Clip("ShotgunPocket");
            shotgun.throwSFX = Clip("ShotgunThrow");

            oldBird = Prefab("RadMech");
            var mech = oldBird.AddComponent<RadMechAI>();
            var torch = new GameObject("BlowtorchFlame");
            torch.transform.SetParent(oldBird.transform, false);
            mech.blowtorchParticle = torch.AddComponent<ParticleSystem>();
            // main is a module handle whose setters write through to the particle system, so it
            // needs no assigning back.
            var main = mech.blowtorchParticle.main;
            main.startSpeed = 12f;
            main.startLifetime = 0.35f;
            mech.blowtorchParticle.colorOverLifetime.enabled = true;
            var glow = new Material(new Shader { name = "HDRP/Unlit" }) { name = "BlowtorchFire" };
            glow.SetColor("_EmissiveColor", new Color(1f, 0.5f, 0.1f));
            // The renderer is fetched, not added: Unity adds a ParticleSystemRenderer together
            // with every ParticleSystem.
            torch.GetComponent<ParticleSystemRenderer>().sharedMaterial = glow;
            torch.AddComponent<Light>();
            torch.AddComponent<AudioSource>();
            mech.blowtorchAudio = oldBird.AddComponent<AudioSource>();
            mech.blowtorchAudio.clip = Clip("BlowtorchLoop");
        }

        private static GameObject Prefab(string name)
        {
            // Hidden, excluded from saving and unloading, and inactive, so the prefab is only a
            // template whose components stay dormant.
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>
        /// One second of mono audio: 8000 samples at 8000 Hz.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 8000, 1, 8000, false);

        public void LoadScene(string name)
        {
            // Loading another scene passes no builder, and Local, Terminal and Charger are not
            // reassigned.
            Engine.LoadScene(name, name == ShipScene ? BuildShip : (Action)null);
        }

        private void BuildShip()
        {
            // Every load of the ship scene makes a new round, local player, terminal and charger,
            // and resets the spawn counter.
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.allItemsList.itemsList.Add(shotgun);
            round.gameObject.AddComponent<RoundManager>();
            round.gameObject.AddComponent<HUDManager>();
            Local = MakePlayer("Player", 0, Vector3.zero);
            // Registers the local player with the network manager that Start kept across loads.
            GameNetworkManager.Instance.localPlayerController = Local;
            // The own body is not seen in first person; it only casts a shadow.
            Local.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            // Holds only the local player at first; Spawn appends the other players.
            round.allPlayerScripts = new[] { Local };
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Terminal.transform.position = new Vector3(-1.5f, 0f, 1f);
            Terminal.groupCredits = 1000;
            Charger = new GameObject("ItemCharger").AddComponent<ItemCharger>();
            spawned = 0;
        }

        // A player with a body rig and first-person arms, bones named as the game's model.
        private static PlayerControllerB MakePlayer(string name, ulong id, Vector3 at)
        {
            var root = new GameObject(name) { layer = 3 };
            root.transform.position = at;
            var body = root.AddComponent<BoxCollider>();
            // A centre at 1.2 with a height of 2.4 spans 0 to 2.4, so the box stands on the root's
            // position.
            body.center = new Vector3(0f, 1.2f, 0f);
            body.size = new Vector3(0.6f, 2.4f, 0.6f);
            var player = root.AddComponent<PlayerControllerB>();
            player.actualClientId = id;
            player.playerUsername = name;

            // Bone heights add up under ScavengerModel: spine 1.2, spine.001 1.4, spine.002 1.6,
            // and spine.003 1.85, which is turned -5.219 degrees about X and carries the neck bone
            // and both arms.
            var bones = new List<Transform>();
            var model = new GameObject("ScavengerModel");
            model.transform.SetParent(root.transform, false);
            Transform spine = Bone(bones, "spine", model.transform, new Vector3(0f, 1.2f, 0f));
            Transform waist = Bone(bones, "spine.002", Bone(bones, "spine.001", spine, new Vector3(0f, 0.2f, 0f)), new Vector3(0f, 0.2f, 0f));
            Transform chest = Bone(bones, "spine.003", waist, new Vector3(0f, 0.25f, 0f));
            chest.localRotation = Quaternion.Euler(-5.219f, 0f, 0f);
            Bone(bones, "spine.004", chest, new Vector3(0f, 0.4f, 0f));
            Transform left = Arm(bones, chest, "L", new Vector3(-0.08f, 0.2f, 0f), new Vector3(-0.22f, 0f, 0f), Vector3.down * 0.4f);
            // The body's right hand becomes serverItemHolder and the first-person right hand
            // localItemHolder, so each rig holds items at its own right hand; the left hands exist
            // only as bones.
            player.serverItemHolder = Arm(bones, chest, "R", new Vector3(0.08f, 0.2f, 0f), new Vector3(0.22f, 0f, 0f), Vector3.down * 0.4f);
            player.thisPlayerModel = Skin(model, bones);
            // GuitarStatus measures the guitar's offset from this bone.
            player.upperSpine = chest;

            var eyes = new GameObject("PlayerCamera");
            eyes.transform.SetParent(root.transform, false);
            // The camera sits 2.3 above the root, just under the top of the box; the first-person
            // arms are its children and move with the view.
            eyes.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            player.gameplayCamera = eyes.AddComponent<Camera>();
            var view = new List<Transform>();
            var arms = new GameObject("ScavengerModelArms");
            arms.transform.SetParent(eyes.transform, false);
            // The first-person arms reach forward, 0.32 per segment, while the body's arms hang
            // down 0.4 per segment.
            Arm(view, arms.transform, "L", new Vector3(-0.15f, -0.2f, -0.1f), new Vector3(-0.1f, 0f, 0f), Vector3.forward * 0.32f);
            player.localItemHolder = Arm(view, arms.transform, "R", new Vector3(0.15f, -0.2f, -0.1f), new Vector3(0.1f, 0f, 0f), Vector3.forward * 0.32f);
            player.thisPlayerModelArms = Skin(arms, view);
            return player;
        }

        /// <summary>
        /// Bones are added in creation order; Skin uses that list both for the bone array and for
        /// the bind poses, so the two match index by index.
        /// </summary>
        private static Transform Bone(List<Transform> bones, string name, Transform parent, Vector3 at)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            bones.Add(bone);
            return bone;
        }

        // Shoulder, upper arm, forearm, hand and two-part fingers; returns the hand.
        private static Transform Arm(List<Transform> bones, Transform parent, string side, Vector3 shoulder, Vector3 upper, Vector3 limb)
        {
            // Chain: the shoulder at 'shoulder' under the parent, the upper arm at 'upper', then
            // the lower arm and the hand each 'limb' further; on the body with limb (0, -0.4, 0)
            // the hand sits 0.8 below the upper arm.
            Transform collar = Bone(bones, "shoulder." + side, parent, shoulder);
            Transform hand = Bone(bones, "hand." + side, Bone(bones, "arm." + side + "_lower", Bone(bones, "arm." + side + "_upper", collar, upper), limb), limb);
            for (int f = 1; f <= 5; f++)
            {
                // Knuckles sit 0.08 along the limb from the hand, spread sideways by (f - 3) *
                // 0.02: finger 1 at -0.04, finger 3 centred, finger 5 at +0.04; each tip lies 0.04
                // further along.
                Transform knuckle = Bone(bones, "finger" + f + "." + side, hand, limb.normalized * 0.08f + new Vector3((f - 3) * 0.02f, 0f, 0f));
                Bone(bones, "finger" + f + "." + side + ".001", knuckle, limb.normalized * 0.04f);
            }
            return hand;
        }

        // The skin's bind poses: each bone's rest placement in the model's space, inverted.
        private static SkinnedMeshRenderer Skin(GameObject model, List<Transform> bones)
        {
            // The game's player animates both; with no clips the animator holds the rest pose.
            model.AddComponent<Animator>();
            // The bind poses come from where the bones are now, so Skin has to run after every
            // bone is placed and before anything moves them.
            var skin = model.AddComponent<SkinnedMeshRenderer>();
            skin.bones = bones.ToArray();
            // The mesh has no vertices; it only carries one bind pose per bone, in the order of
            // skin.bones.
            skin.sharedMesh = new Mesh { bindposes = bones.Select(b => b.worldToLocalMatrix * model.transform.localToWorldMatrix).ToArray() };
            return skin;
        }

        private void Spawn(string kind, float x, float z, int hp)
        {
            // x and z are in the local player's frame: 'spawn enemy 0 3' lands three units in
            // front of the player, and LookRotation turns the new object to face the player.
            Vector3 at = Local.transform.TransformPoint(new Vector3(x, 0f, z));
            Quaternion facing = Quaternion.LookRotation(Local.transform.position - at);
            // Rises even when the kind turns out to be unknown.
            spawned++;
            switch (kind)
            {
                case "enemy":
                    var enemy = new GameObject("Enemy " + spawned).AddComponent<EnemyAI>();
                    enemy.enemyHP = hp;
                    // The hitbox is a child trigger on layer 19, tied back to the enemy through
                    // the EnemyAICollisionDetect's mainScript.
                    var hitbox = Box(enemy.transform, 19, new Vector3(0.8f, 2f, 0.8f));
                    hitbox.isTrigger = true;
                    hitbox.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
                    enemy.transform.SetPositionAndRotation(at, facing);
                    break;
                case "player":
                    // The counter becomes the client id; it is at least 1 here, so it never equals
                    // the local player's id 0 within one ship scene.
                    var other = MakePlayer("Player " + spawned, (ulong)spawned, at);
                    other.transform.rotation = facing;
                    StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(other).ToArray();
                    break;
                case "mine":
                    var mine = new GameObject("Landmine " + spawned).AddComponent<Landmine>();
                    // The mine's collider is on the mine object itself; the turret's hitbox below,
                    // also on layer 21, is a child, and the turret gets a Rigidbody.
                    mine.gameObject.layer = 21;
                    mine.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.5f);
                    mine.transform.position = at;
                    break;
                case "turret":
                    var turret = new GameObject("Turret " + spawned).AddComponent<Turret>();
                    turret.gameObject.AddComponent<Rigidbody>();
                    Box(turret.transform, 21, new Vector3(0.6f, 1.2f, 0.6f));
                    turret.transform.SetPositionAndRotation(at, facing);
                    break;
                case "wall":
                    var wall = new GameObject("Wall " + spawned) { layer = 8 };
                    var box = wall.AddComponent<BoxCollider>();
                    // Centre 1.5 and height 3 stand the wall from the ground up to 3; as it faces
                    // the player, its 4-wide, 0.2-thin box lies across the line to the player.
                    box.center = new Vector3(0f, 1.5f, 0f);
                    box.size = new Vector3(4f, 3f, 0.2f);
                    wall.transform.SetPositionAndRotation(at, facing);
                    break;
                default: Console.WriteLine("Unknown kind: " + kind); break;
            }
        }

        private static BoxCollider Box(Transform parent, int layer, Vector3 size)
        {
            var part = new GameObject("Hitbox") { layer = layer };
            part.transform.SetParent(parent, false);
            var box = part.AddComponent<BoxCollider>();
            // Half the height as centre puts the box's bottom at the parent's origin.
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.size = size;
            return box;
        }

        private void Grab()
        {
            // Takes the nearest guitar that is not held, measured from the local player; success
            // is reported only when GrabObject returns true.
            HiggsGuitarItem guitar = Guitars().Where(g => !g.isHeld)
                .OrderBy(g => Vector3.Distance(g.transform.position, Local.transform.position)).FirstOrDefault();
            Console.WriteLine(guitar != null && Local.GrabObject(guitar) ? "Grabbed the guitar." : "No guitar to grab.");
        }

        // Changes one line of the cfg file on disk, as a user with a text editor would.
        private static void Set(string assignment)
        {
            // Expects 'Section.Key=value': the first dot ends the section and the first '=' ends
            // the key, so 'General.Volume=0.5' sets Volume in [General]. A section name therefore
            // cannot hold a dot, and a missing dot or '=', or a dot after the '=', makes Substring
            // throw.
            int dot = assignment.IndexOf('.'), equals = assignment.IndexOf('=');
            string section = assignment.Substring(0, dot), key = assignment.Substring(dot + 1, equals - dot - 1);
            string path = Plugin.Instance.Config.ConfigFilePath, current = "";
            string[] lines = File.ReadAllLines(path);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                // A key matches only when followed by ' =', the way Save writes it. Every match in
                // the section is replaced, losing its indentation, and nothing is added if the key
                // is absent.
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + " ="))
                    lines[n] = key + " = " + assignment.Substring(equals + 1);
            }
            File.WriteAllLines(path, lines);
        }

        // --- what is there ---------------------------------------------------

        public static HiggsGuitarItem[] Guitars() => Object.FindObjectsOfType<HiggsGuitarItem>();

        /// <summary>
        /// Reads a private instance field of HiggsGuitarItem by name: a wrong name makes GetField
        /// return null and GetValue throw, and a T that does not match the field's type fails the
        /// cast.
        /// </summary>
        public static T Peek<T>(object target, string field) =>
            (T)typeof(HiggsGuitarItem).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        private void Status()
        {
            // Each store item with its terminal keyword and price; 'nothing' stands in for an
            // empty list.
            string store = string.Join(", ", Terminal.buyableItemsList.Select(item => $"{item.itemName} ({Terminal.Keyword(item)}) {item.creditsWorth}"));
            Console.WriteLine($"store: {(store.Length > 0 ? store : "nothing")}; credits {Terminal.groupCredits}");
            AssetStatus();
            foreach (HiggsGuitarItem guitar in Guitars()) GuitarStatus(guitar);
            foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
                Console.WriteLine($"{enemy.name}: {(enemy.isEnemyDead ? "dead" : enemy.enemyHP + " hp")}" +
                                  (enemy.stunNormalizedTimer > 0f ? $", stunned {enemy.stunNormalizedTimer:0.00} s" : ", not stunned") +
                                  (enemy.heardNoise ? ", heard a noise" : ""));
            foreach (Landmine mine in Object.FindObjectsOfType<Landmine>())
                Console.WriteLine($"{mine.name}: {(mine.hasExploded ? "exploded" : "armed")}");
            foreach (Turret turret in Object.FindObjectsOfType<Turret>())
                Console.WriteLine($"{turret.name}: {turret.turretMode}");
            foreach (PlayerControllerB player in Object.FindObjectsOfType<PlayerControllerB>())
                Console.WriteLine($"{player.playerUsername}: health {player.health}");
            Console.WriteLine($"sound waves: {Object.FindObjectsOfType<SonicWave>().Length}");
            // The last shake is printed only once there has been at least one.
            Console.WriteLine($"camera shakes: {HUDManager.Instance.shakes}" + (HUDManager.Instance.shakes > 0 ? $" (last {HUDManager.Instance.lastShake})" : ""));
        }

        private static void AssetStatus()
        {
            Material material = GuitarAssets.Material;
            if (material != null)
                Console.WriteLine($"material: {material.name} ({material.shader.name}); base {material.GetTexture("_BaseColorMap")?.name ?? "none"}, " +
                                  $"normal {material.GetTexture("_NormalMap")?.name ?? "none"}, mask {material.GetTexture("_MaskMap")?.name ?? "none"}, " +
                                  $"smoothness up to {material.GetFloat("_SmoothnessRemapMax"):0.00}");
            else Console.WriteLine("material: none");
            Item item = GuitarAssets.Item;
            // Without the item nothing more is printed. The lines below read sources[0] and the
            // prefab's BoxCollider, so they need at least one AudioSource and that collider on the
            // prefab.
            if (item == null) return;
            Console.WriteLine($"sounds: {GuitarAssets.BlastClips.Length} blast, {GuitarAssets.SoloClips.Length} solo; icon {(item.itemIcon != null ? item.itemIcon.name : "none")}");
            // true takes in inactive children too.
            AudioSource[] sources = GuitarAssets.Prefab.GetComponentsInChildren<AudioSource>(true);
            Console.WriteLine($"item sounds: grab {item.grabSFX?.name ?? "none"}, drop {item.dropSFX?.name ?? "none"}, pocket {item.pocketSFX?.name ?? "none"}, throw {item.throwSFX?.name ?? "none"}; " +
                              $"mixer group {sources[0].outputAudioMixerGroup?.name ?? "none"} on {sources.Count(s => s.outputAudioMixerGroup != null)} of {sources.Length} sources; " +
                              $"collider trigger {GuitarAssets.Prefab.GetComponent<BoxCollider>().isTrigger}, layer {GuitarAssets.Prefab.layer}, tag {GuitarAssets.Prefab.tag}");
            Console.WriteLine(GuitarAssets.FlameSource != null
                ? $"flame source: {GuitarAssets.FlameSource.name}, loop {GuitarAssets.FireLoop?.name ?? "none"}"
                : "flame source: none");
        }

        private static void GuitarStatus(HiggsGuitarItem guitar)
        {
            PlayerControllerB holder = guitar.playerHeldBy;
            // Unheld guitars are on the ship or on the floor with their position; held ones are
            // either pocketed or in the holder's hands.
            string where = holder == null ? $"{(guitar.isInShipRoom ? "on the ship" : "on the floor")} at {guitar.transform.position}"
                : guitar.isPocketed ? $"in {holder.playerUsername}'s inventory" : $"in {holder.playerUsername}'s hands";
            // The charge is a fraction printed as a whole percentage: 0.756 shows as 76%.
            Console.WriteLine($"guitar: {where}; battery {guitar.insertedBattery.charge * 100f:0}%; posed {(Peek<bool>(guitar, "posed") ? "yes" : "no")}");
            // Positions and hands are printed only while the guitar is in hand, not pocketed.
            if (holder != null && !guitar.isPocketed)
            {
                Transform chest = holder.upperSpine, eyes = holder.gameplayCamera.transform;
                // The first offset is in the camera's local space; the second runs from the chest,
                // turned into the holder's root orientation, without scaling.
                Console.WriteLine($"  from the camera {eyes.InverseTransformPoint(guitar.transform.position)}, " +
                                  $"from the chest {Quaternion.Inverse(holder.transform.rotation) * (guitar.transform.position - chest.position)}");
                Console.WriteLine($"  first-person hands on the guitar: {Hands(guitar, holder.thisPlayerModelArms)}");
                Console.WriteLine($"  body hands on the guitar: {Hands(guitar, holder.thisPlayerModel)}");
            }
            // Expects children named SoloAudio and BlastAudio; if either is missing, Find gives
            // null and GetComponent throws.
            var solo = guitar.transform.Find("SoloAudio").GetComponent<AudioSource>();
            var blast = guitar.transform.Find("BlastAudio").GetComponent<AudioSource>();
            Console.WriteLine($"  solo: {(solo.isPlaying ? "playing " + solo.clip.name : "off")}; blast sound: " +
                              (blast.lastOneShot != null && Time.time < blast.oneShotUntil ? "playing " + blast.lastOneShot.name : "quiet"));
            Console.WriteLine("  fire: " + Fire(guitar));
            // Can be null, which prints 'none'.
            var back = Peek<GameObject>(guitar, "backVisual");
            Console.WriteLine(back == null ? "  back: none"
                : $"  back: on {back.transform.parent.name} at {back.transform.localPosition}, turned {back.transform.localRotation.eulerAngles}, " +
                  $"shadows {back.GetComponent<MeshRenderer>().shadowCastingMode}");
        }

        // Each hand in the guitar's frame (the neck runs along +Z, the strings face +Y).
        private static string Hands(HiggsGuitarItem guitar, SkinnedMeshRenderer rig) =>
            $"left {OnGuitar(guitar, rig, "hand.L")}, right {OnGuitar(guitar, rig, "hand.R")}";

        /// <summary>
        /// The bone's position in the guitar's local space; First throws when the rig has no bone
        /// of that name.
        /// </summary>
        public static Vector3 OnGuitar(HiggsGuitarItem guitar, SkinnedMeshRenderer rig, string bone) =>
            guitar.transform.InverseTransformPoint(rig.bones.First(b => b.name == bone).position);

        private static string Fire(HiggsGuitarItem guitar)
        {
            // Reach is the distance from the flame object to the blast object, printed as the
            // beam's length while the beam is active. Otherwise the flame is described by its
            // segment count and by all its particle systems, inactive ones included; systems[0]
            // must exist, and 'tinted' means the first system takes its start colour at random
            // from a gradient.
            if (!Peek<bool>(guitar, "fireOn")) return "off";
            var flame = Peek<GameObject>(guitar, "flame");
            var blast = Peek<GameObject>(guitar, "blast");
            var beam = Peek<GameObject>(guitar, "beam");
            float reach = Vector3.Distance(flame.transform.position, blast.transform.position);
            if (beam != null && beam.activeSelf) return $"on, beam {reach:0.00} long";
            ParticleSystem[] systems = flame.GetComponentsInChildren<ParticleSystem>(true);
            var segments = Peek<ParticleSystem[][]>(guitar, "segments");
            return $"on, flame of {segments.Length} segments ({systems.Count(s => s.isEmitting)} of {systems.Length} systems burning, made from {systems[0].name})" +
                   $", reach {reach:0.00}{(systems[0].main.startColor.mode == ParticleSystemGradientMode.RandomColor ? ", tinted" : "")}";
        }
    }
}
