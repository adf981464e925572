/*
 * Implements a guitar item. Primary use plays a blast clip and, after a short wind-up, releases a
 * cone wave that stuns enemies. On the owner it also damages enemies, and optionally hazards and
 * players. The other interact key toggles a timed solo that plays music and makes noise. While the
 * battery lasts, the solo also fires a flame that burns targets on a tick. Update drives the
 * delayed wave, the solo and a copy of the guitar strapped to a pocketed holder's back. Once per
 * frame, LateUpdate poses every instance in the static All list in two passes, and a render
 * callback restores each posed transform before cameras render.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace HiggsGuitar
{
    public partial class HiggsGuitarItem : GrabbableObject
    {
        /// <summary>
        /// Unity layer indices; Release and Burn shift 1 by them to build overlap masks.
        /// </summary>
        private const int EnemiesLayer = 19;
        private const int HazardsLayer = 21;
        private const int PlayersLayer = 3;
        /// <summary>
        /// Use timeline in seconds since useStart. The strum ends at 0.1 and the wave is released
        /// at 0.16. The thrust is fully out by 0.19, held until 0.42 and back by 0.68. MinCharge is
        /// the battery fraction the flame needs in order to start or keep burning.
        /// </summary>
        private const float StrumEnd = 0.1f;
        private const float ReleaseAt = 0.16f;
        private const float ThrustFull = 0.19f;
        private const float ThrustHeld = 0.42f;
        private const float ThrustBack = 0.68f;
        private const float MinCharge = 0.015f;

        /// <summary>
        /// The inverse of this spine bind rotation is applied to bone rotations, so hold and back
        /// offsets are written in an untilted chest frame.
        /// </summary>
        private static readonly Vector3 SpineBindEuler = new Vector3(-5.219f, 0f, 0f);
        /// <summary>
        /// Neck direction and up vector for the first-person pose, relative to the camera.
        /// </summary>
        private static readonly Vector3 ViewHead = new Vector3(-0.88f, 0.22f, 0.38f);
        private static readonly Vector3 ViewFront = new Vector3(0f, 0.8f, -0.6f);

        // ---------- worn ----------

        private AudioSource blastAudio;
        private GameObject backVisual;
        private MeshRenderer backRenderer;
        private PlayerControllerB backOwner;
        private Transform backBone;
        private bool backOnModelSuit;
        private float nextBackCheck;
        /// <summary>
        /// -1 marks the back placement as stale; UpdateBackVisual re-places the guitar whenever
        /// this differs from Plugin.Revision.
        /// </summary>
        private int backRevision = -1;

        /// <summary>
        /// useCount picks the blast clip and the chord. useStart at -100 makes elapsed use time
        /// large, so no strum plays before the first use. released stays true, so UpdateUse does
        /// nothing until BeginUse clears it.
        /// </summary>
        private int useCount;
        private float useStart = -100f;
        private bool released = true;

        public override void Start()
        {
            // Clears hideFlags on every child object before base.Start runs.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.hideFlags = HideFlags.None;
            }
            base.Start();
            // Registers the item for PoseAll and HoldInPlace; OnDestroy removes it again.
            All.Add(this);
            Transform sound = transform.Find("BlastAudio");
            // Uses the AudioSource on a "BlastAudio" child when one exists, otherwise one on this
            // object.
            blastAudio = sound != null ? sound.GetComponent<AudioSource>() : GetComponent<AudioSource>();
            FindSoloParts();
        }

        public override void Update()
        {
            base.Update();
            // Runs once per guitar instance every frame, before the use, solo and back updates.
            Plugin.WatchSettingsFile();
            UpdateUse();
            UpdateSolo();
            UpdateBackVisual();
        }

        public override void OnDestroy()
        {
            // Leaving All stops the render callback from moving a destroyed item. PoseAll drops
            // its subscription once All is empty.
            All.Remove(this);
            RemoveBackVisual();
            RemoveFlame();
            base.OnDestroy();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            PlayerControllerB player = playerHeldBy;
            // Only a press with a holder counts, and not during a solo. BeginUse only starts the
            // timeline; UpdateUse releases the wave later.
            if (!buttonDown || player == null) return;
            if (Soloing) return;
            BeginUse();
        }

        /// <summary>
        /// The wave is drawn from 0.12 ahead of the palm, but hits are tested from the camera
        /// position along the camera's forward axis. Range is floored at 1 and the half angle
        /// clamped to 2 to 85 degrees. Example: ConeAngle 30 gives 15.
        /// </summary>
        private void Release(PlayerControllerB player, Vector3 palm)
        {
            Transform view = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            Vector3 origin = view.position;
            Vector3 direction = view.forward;
            Vector3 mouth = palm + direction * 0.12f;
            float range = Mathf.Max(1f, Plugin.Range.Value);
            float halfAngle = Mathf.Clamp(Plugin.ConeAngle.Value * 0.5f, 2f, 85f);
            bool owner = IsOwner;
            if (RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, Mathf.Max(0f, Plugin.NoiseRange.Value), 0.9f, 0,
                    isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
            player.timeSinceMakingLoudNoise = 0f;
            SonicWave.Spawn(mouth, direction, range, halfAngle);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The owner gets a big camera shake. Any other local player within 10 units of the
            // mouth gets a small one.
            if (owner)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (local != null && Vector3.Distance(local.transform.position, mouth) < 10f)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

            // Every client searches for enemies for the stun. Only the owner adds hazards and
            // players, depending on settings.
            int mask = 1 << EnemiesLayer;
            if (owner && Plugin.HitHazards.Value) mask |= 1 << HazardsLayer;
            if (owner && Plugin.FriendlyFire.Value) mask |= 1 << PlayersLayer;
            Collider[] found = Physics.OverlapSphere(origin, range, mask, QueryTriggerInteraction.Collide);
            var damaged = new List<EnemyAI>();
            var stunned = new List<EnemyAI>();
            var struck = new List<IHittable>();
            float stun = Mathf.Max(0f, Plugin.StunSeconds.Value);
            foreach (Collider collider in found)
            {
                // Skips colliders belonging to the player doing the playing.
                if (collider == null || collider.transform.IsChildOf(player.transform)) continue;
                float distance;
                if (!InCone(collider, origin, direction, range, halfAngle, out distance)) continue;
                var target = collider.GetComponent<EnemyAICollisionDetect>();
                if (target != null)
                {
                    EnemyAI enemy = target.mainScript;
                    if (enemy == null || enemy.isEnemyDead) continue;
                    // Enemies have several colliders, so the lists make each enemy stunned and
                    // damaged at most once per wave.
                    if (stun > 0f && !stunned.Contains(enemy))
                    {
                        stunned.Add(enemy);
                        enemy.SetEnemyStunned(true, stun, player);
                    }
                    if (owner && !damaged.Contains(enemy))
                    {
                        // CloseDamage applies inside CloseRange, otherwise Damage. An amount of 0
                        // or less, or a Hit that returns true, marks the enemy as done. A false
                        // result leaves a later collider of the same enemy free to try again.
                        int amount = distance < Plugin.CloseRange.Value ? Plugin.CloseDamage.Value : Plugin.Damage.Value;
                        if (amount <= 0 || Hit(target, amount, direction, player))
                            damaged.Add(enemy);
                    }
                }
                else if (owner)
                {
                    // Looks for IHittable on the collider first and then on its rigidbody. Players
                    // are hit only with FriendlyFire on, and the damage is at least 1.
                    IHittable hittable = collider.GetComponent<IHittable>();
                    if (hittable == null && collider.attachedRigidbody != null)
                        hittable = collider.attachedRigidbody.GetComponent<IHittable>();
                    if (hittable != null && !struck.Contains(hittable)
                        && (!(hittable is PlayerControllerB) || Plugin.FriendlyFire.Value))
                    {
                        struck.Add(hittable);
                        Hit(hittable, Mathf.Max(1, Plugin.Damage.Value), direction, player);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the depth of the bounds centre along the aim ray, clamped to 0 to range, and finds
        /// the bounds point nearest that ray point. Example: a box with half size 0.5 centred 4
        /// ahead and 1 to the side gives a nearest point 0.5 off axis, about 7 degrees. Within 1.5
        /// units any angle passes.
        /// </summary>
        private static bool InCone(Collider collider, Vector3 origin, Vector3 direction, float range, float halfAngle, out float distance)
        {
            Bounds bounds = collider.bounds;
            float along = Mathf.Clamp(Vector3.Dot(bounds.center - origin, direction), 0f, range);
            Vector3 closest = bounds.ClosestPoint(origin + direction * along);
            Vector3 offset = closest - origin;
            distance = offset.magnitude;
            if (distance > range || (distance > 1.5f && Vector3.Angle(direction, offset) > halfAngle))
                return false;
            // Passes line of sight when either the bounds centre or that nearest point has no wall
            // in between.
            int walls = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            return !Physics.Linecast(origin, bounds.center, walls, QueryTriggerInteraction.Ignore)
                || !Physics.Linecast(origin, closest, walls, QueryTriggerInteraction.Ignore);
        }

        private static bool Hit(IHittable hittable, int force, Vector3 direction, PlayerControllerB player)
        {
            return Hit(hittable, force, direction, player, true);
        }

        /// <summary>
        /// An exception from a target's Hit is logged and counted as a hit, so the wave marks that
        /// target done and goes on. The -1 is passed as the hit ID.
        /// </summary>
        private static bool Hit(IHittable hittable, int force, Vector3 direction, PlayerControllerB player, bool sound)
        {
            try
            {
                return hittable.Hit(force, direction, player, sound, -1);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A target threw while being hit by the wave: " + e.Message);
                return true;
            }
        }

        // ---------- lashed to the back ----------

        private void UpdateBackVisual()
        {
            // The back copy appears only when ShowOnBack is on and the guitar is pocketed by a
            // living, controlled holder. It is rebuilt when the owner changes or the copy has
            // gone, so a failed CreateBackVisual is retried every frame.
            PlayerControllerB owner = null;
            if (Plugin.ShowOnBack.Value && isHeld && isPocketed && !deactivated && playerHeldBy != null
                && !playerHeldBy.isPlayerDead && playerHeldBy.isPlayerControlled)
                owner = playerHeldBy;
            if (owner != backOwner || (owner != null && backVisual == null))
            {
                RemoveBackVisual();
                backOwner = owner;
                if (owner != null)
                    CreateBackVisual(owner);
            }
            if (backVisual == null) return;

            // Once a second, this rechecks for a model-suit replacement, which changes the depth
            // and forces a re-place, and refreshes the shadow mode and material.
            if (Time.time >= nextBackCheck)
            {
                nextBackCheck = Time.time + 1f;
                bool wear = WearsModelSuit(owner);
                if (wear != backOnModelSuit)
                {
                    backOnModelSuit = wear;
                    backRevision = -1;
                }
                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // For the local owner in first person without ShowOwnOnBack, the copy casts
                // shadows only when a model suit is worn, otherwise it copies the player model's
                // shadow mode. In every other case it renders with shadows.
                bool hidden = owner == local && !Plugin.ShowOwnOnBack.Value
                    && owner.thisPlayerModel != null && !OutsideView.Active;
                backRenderer.shadowCastingMode = !hidden ? ShadowCastingMode.On
                    : backOnModelSuit ? ShadowCastingMode.ShadowsOnly : owner.thisPlayerModel.shadowCastingMode;
                backRenderer.sharedMaterial = GuitarAssets.Material;
            }
            if (backRevision != Plugin.Revision)
            {
                backRevision = Plugin.Revision;
                PlaceBackVisual();
            }
        }

        private void CreateBackVisual(PlayerControllerB owner)
        {
            // Prefers the spine.003 bone of the body model and falls back to upperSpine. Without
            // either, backVisual stays null.
            backBone = BoneOf(owner, "spine.003");
            if (backBone == null) backBone = owner.upperSpine;
            if (backBone == null) return;
            backVisual = new GameObject("HiggsGuitarOnBack");
            backVisual.layer = gameObject.layer;
            backVisual.transform.SetParent(backBone, false);
            backVisual.AddComponent<MeshFilter>().sharedMesh = GuitarAssets.Mesh;
            backRenderer = backVisual.AddComponent<MeshRenderer>();
            backRenderer.sharedMaterial = GuitarAssets.Material;
            backRenderer.renderingLayerMask = 1U;
            backRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            backOnModelSuit = WearsModelSuit(owner);
            backRevision = -1;
            // Zero makes the once-a-second check run on this same frame, since UpdateBackVisual
            // continues after creation.
            nextBackCheck = 0f;
        }

        private const float BackSurface = 0.4587f;

        /// <summary>
        /// BackTilt, in degrees, turns the neck within the bone's XY plane. At 0 it points along
        /// +Y, at 90 along +X. Depth behind the bone is BackSurface plus BackGap plus rest height
        /// times scale, minus the inset for model suits. BodyPose also uses it as the draw start.
        /// </summary>
        private static void BackPlace(bool onModelSuit, out Vector3 offset, out Quaternion rotation)
        {
            float angle = Plugin.BackTilt.Value * Mathf.Deg2Rad;
            var direction = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f);
            rotation = Quaternion.LookRotation(direction, Vector3.back);
            float depth = BackSurface + Plugin.BackGap.Value + GuitarAssets.RestHeight * Plugin.ClampedScale();
            if (onModelSuit)
                depth -= Plugin.BackModelSuitInset.Value;
            offset = new Vector3(Plugin.BackSide.Value, Plugin.BackHeight.Value, -depth);
        }

        private void PlaceBackVisual()
        {
            float size = Plugin.ClampedScale();
            Vector3 offset;
            Quaternion rotation;
            BackPlace(backOnModelSuit, out offset, out rotation);
            // Removes the bind tilt from the offset and rotation. Dividing by the bone's world X
            // scale keeps placement and size in world units. Example: bone scale 2 and item scale
            // 1 give localScale 0.5. The 0.0001 floor avoids division by zero.
            Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(SpineBindEuler));
            float boneScale = Mathf.Max(backBone.lossyScale.x, 0.0001f);
            Transform xform = backVisual.transform;
            xform.localRotation = inverse * rotation;
            xform.localPosition = inverse * offset / boneScale;
            xform.localScale = Vector3.one * (size / boneScale);
        }

        private void RemoveBackVisual()
        {
            if (backVisual != null)
                Destroy(backVisual);
            backVisual = null;
            backRenderer = null;
            backBone = null;
            // Clearing backOwner lets the next UpdateBackVisual see an owner change and rebuild.
            backOwner = null;
        }

        /// <summary>
        /// Matches a bone by exact name in the body model's skinned bones. Returns null when the
        /// player has no model or no match.
        /// </summary>
        private static Transform BoneOf(PlayerControllerB player, string boneName)
        {
            if (player.thisPlayerModel == null) return null;
            foreach (Transform bone in player.thisPlayerModel.bones)
            {
                if (bone != null && bone.name == boneName) return bone;
            }
            return null;
        }

        /// <summary>
        /// Walks each component's type chain, looking for a class named BodyReplacementBase by
        /// name. BodyPose calls this every frame while drawing.
        /// </summary>
        private static bool WearsModelSuit(PlayerControllerB player)
        {
            foreach (MonoBehaviour behaviour in player.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
                {
                    if (type.Name == "BodyReplacementBase") return true;
                }
            }
            return false;
        }

        // ---------- held posing ----------

        private PlayerControllerB rigOwner;
        /// <summary>
        /// Rig bones are cached per holder and looked up again only when rigOwner changes.
        /// </summary>
        private Transform chest, waist, head;
        private Arm bodyLeft, bodyRight, viewLeft, viewRight;
        private Fingers bodyLeftFingers, bodyRightFingers, viewLeftFingers, viewRightFingers;
        private readonly FingerPose leftFingers = new FingerPose();
        private readonly FingerPose rightFingers = new FingerPose();
        private float chordShift;
        /// <summary>
        /// poseWeight blends the posed bones in from 0 to 1. walk is smoothed walking speed from 0
        /// to 1. bodyInto, modelSlide, modelShift and modelTurn carry the fit toward a replacement
        /// model's hands between frames.
        /// </summary>
        private float poseWeight;
        private float walk;
        private Vector3 lastPlace;
        private bool posed;
        private Transform modelLeftHand, modelRightHand;
        private float nextModelLook;
        private float bodyInto;
        private float modelSlide;
        private Vector3 modelShift;
        private Vector3 posedPosition, palmPosition;
        private Quaternion posedRotation = Quaternion.identity;
        /// <summary>
        /// Kept in a static so the same delegate can be unsubscribed before it is subscribed again.
        /// </summary>
        private static Action<ScriptableRenderContext, List<Camera>> renderStep;

        internal static readonly List<HiggsGuitarItem> All = new List<HiggsGuitarItem>();

        private float drawStart = -100f;
        private const float DrawTime = 0.34f;

        /// <summary>
        /// Left-hand chords chosen by use count or, during a solo, by time. ChordShift gives each
        /// chord's slide along the neck, in the same order.
        /// </summary>
        private static readonly FingerPose[] Chords = new[]
        {
            new FingerPose(new[] { 28f, 58f, 66f, 60f, 50f }, new[] { 20f, 72f, 80f, 74f, 62f }, new[] { 0f, 6f, 0f, -4f, -8f }),
            new FingerPose(new[] { 34f, 70f, 52f, 68f, 62f }, new[] { 26f, 60f, 84f, 66f, 78f }, new[] { 0f, 10f, 2f, -2f, -12f }),
            new FingerPose(new[] { 24f, 50f, 72f, 54f, 70f }, new[] { 18f, 80f, 64f, 82f, 58f }, new[] { 0f, 2f, -2f, -8f, -14f }),
        };
        private static readonly float[] ChordShift = { 0f, -0.13f, 0.09f };
        private static readonly FingerPose Picking = new FingerPose(new[] { 22f, 38f, 44f, 48f, 52f }, new[] { 14f, 46f, 52f, 56f, 60f }, new[] { 0f, 4f, 0f, -3f, -6f });
        private static readonly FingerPose OpenPalm = new FingerPose(new[] { -12f, 6f, 9f, 12f, 16f }, new[] { -4f, 10f, 12f, 14f, 18f }, new[] { 22f, 11f, 0f, -10f, -20f });

        /// <summary>
        /// Body-pass results saved so FitToModel can adjust them later in the same frame.
        /// </summary>
        private Quaternion bodyFrame = Quaternion.identity;
        private Vector3 bodyPosition, bodyGripTarget, bodyWristTarget;
        private Quaternion bodyRotation = Quaternion.identity, modelTurn = Quaternion.identity;

        /// <summary>
        /// The false pass bends bones and computes poses; the true pass fits replacement models.
        /// Removing the callback before adding it back means there is at most one subscription, and
        /// none when All is empty.
        /// </summary>
        internal static void PoseAll(bool afterLateUpdate)
        {
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i] != null) All[i].Pose(afterLateUpdate);
            }
            if (afterLateUpdate)
            {
                if (renderStep == null)
                    renderStep = HoldInPlace;
                RenderPipelineManager.beginContextRendering -= renderStep;
                if (All.Count > 0)
                    RenderPipelineManager.beginContextRendering += renderStep;
            }
        }

        /// <summary>
        /// Before each render context, puts every posed item back at its posed transform,
        /// overriding anything that moved it after LateUpdate.
        /// </summary>
        private static void HoldInPlace(ScriptableRenderContext context, List<Camera> cameras)
        {
            for (int i = 0; i < All.Count; i++)
            {
                HiggsGuitarItem item = All[i];
                if (item != null && item.posed)
                    item.transform.SetPositionAndRotation(item.posedPosition, item.posedRotation);
            }
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // The frame guard means only the first guitar's LateUpdate each frame poses all of
            // them, once.
            if (PoseLoop.LastFrame != Time.frameCount)
            {
                PoseLoop.LastFrame = Time.frameCount;
                PoseAll(false);
                PoseAll(true);
            }
        }

        private bool BeingPlayed(PlayerControllerB player)
        {
            return isHeld && !isPocketed && !deactivated && player != null && !player.isPlayerDead
                && player.isPlayerControlled && !player.inSpecialInteractAnimation && !player.isClimbingLadder
                && mainObjectRenderer != null && mainObjectRenderer.enabled;
        }

        /// <summary>
        /// When the guitar is not being played, any bent arms are released and the weight reset, so
        /// the next draw starts from zero. ownFirstPerson needs the local holder, a valid
        /// first-person arm rig and OutsideView off.
        /// </summary>
        private void Pose(bool afterLateUpdate)
        {
            PlayerControllerB player = playerHeldBy;
            if (!BeingPlayed(player))
            {
                if (posed || poseWeight > 0f)
                {
                    if (bodyLeft != null) bodyLeft.Release();
                    if (bodyRight != null) bodyRight.Release();
                    if (viewLeft != null) viewLeft.Release();
                    if (viewRight != null) viewRight.Release();
                }
                posed = false;
                poseWeight = 0f;
                return;
            }

            if (rigOwner != player)
            {
                rigOwner = player;
                chest = BoneOf(player, "spine.003");
                if (chest == null) chest = player.upperSpine;
                waist = BoneOf(player, "spine.002");
                head = BoneOf(player, "spine.004");
                Transform[] body = player.thisPlayerModel != null ? player.thisPlayerModel.bones : null;
                Transform[] view = player.thisPlayerModelArms != null ? player.thisPlayerModelArms.bones : null;
                bodyLeft = Arm.Find(body, "L");
                bodyRight = Arm.Find(body, "R");
                viewLeft = Arm.Find(view, "L");
                viewRight = Arm.Find(view, "R");
                bodyLeftFingers = Fingers.Find(player.thisPlayerModel, "L");
                bodyRightFingers = Fingers.Find(player.thisPlayerModel, "R");
                viewLeftFingers = Fingers.Find(player.thisPlayerModelArms, "L");
                viewRightFingers = Fingers.Find(player.thisPlayerModelArms, "R");
                // Resets the left hand to the first chord so a new holder starts from it.
                leftFingers.Blend(Chords[0], Chords[0], 0f);
            }
            if (chest == null || !bodyLeft.Valid || !bodyRight.Valid)
            {
                posed = false;
                return;
            }

            bool ownFirstPerson = GameNetworkManager.Instance != null
                && player == GameNetworkManager.Instance.localPlayerController
                && player.gameplayCamera != null && viewLeft.Valid && viewRight.Valid && !OutsideView.Active;

            float t = Time.time - useStart;
            Vector3 position;
            Quaternion rotBody;
            if (!afterLateUpdate)
            {
                // On the first posed frame the draw restarts, and lastPlace is reset so walk speed
                // gets no spike.
                if (!posed) { drawStart = Time.time; lastPlace = player.transform.position; }
                Advance(player, t);
                MoveBody(player, t);
                var frame = chest.rotation * Quaternion.Inverse(Quaternion.Euler(SpineBindEuler));
                BodyPose(frame, t, out position, out rotBody);
                Vector3 palm = PoseArms(bodyLeft, bodyRight, position, rotBody, frame, player, t, false);
                bodyLeftFingers.Apply(leftFingers, poseWeight);
                bodyRightFingers.Apply(rightFingers, poseWeight);
                bodyFrame = frame;
                bodyPosition = position;
                bodyRotation = rotBody;
                if (!ownFirstPerson)
                {
                    // For players not seen in first person, the pose combines this frame's body
                    // result with the model fit carried over from the last frame. The model turn
                    // is stored in chest-frame space and turned back into world space here.
                    posedPosition = position + frame * modelShift;
                    posedRotation = frame * modelTurn * Quaternion.Inverse(frame) * rotBody;
                    palmPosition = palm;
                }
            }
            else if (!ownFirstPerson)
            {
                FitToModel(player);
            }

            // The first-person arms are posed off the camera in both passes, after the body pass
            // has already bent the full body.
            if (ownFirstPerson)
            {
                Transform cam = player.gameplayCamera.transform;
                ViewPose(cam, t, out position, out rotBody);
                palmPosition = PoseArms(viewLeft, viewRight, position, rotBody, cam.rotation, player, t, true);
                viewLeftFingers.Apply(leftFingers, poseWeight);
                viewRightFingers.Apply(rightFingers, poseWeight);
                posedPosition = position;
                posedRotation = rotBody;
            }

            posed = true;
            transform.SetPositionAndRotation(posedPosition, posedRotation);
        }

        private void FitToModel(PlayerControllerB player)
        {
            if (Time.time >= nextModelLook)
            {
                nextModelLook = Time.time + 1f;
                FindModelHands(player);
            }
            // Frame-rate independent easing: at 60 fps this gives about 0.153 per frame. Without
            // model hands, or before the draw completes, the turn eases back to none.
            float approach = 1f - Mathf.Exp(-10f * Time.deltaTime);
            var back = Quaternion.Inverse(bodyFrame);
            Vector3 shift = Vector3.zero;
            bool handsFound = modelLeftHand != null && modelRightHand != null && poseWeight >= 1f;
            if (!handsFound)
                modelTurn = Quaternion.Slerp(modelTurn, Quaternion.identity, approach);
            Vector3 bodyDown = bodyRotation * Vector3.forward;
            if (handsFound && bodyInto < 0.02f)
            {
                Vector3 gap = bodyGripTarget - bodyWristTarget;
                float along = Vector3.Dot(gap, bodyDown);
                // Compares the along-neck grip-to-wrist gap with the model's hand spacing left
                // after removing the sideways part. Half the difference, clamped to ±0.15, becomes
                // the slide.
                float apart = (modelLeftHand.position - modelRightHand.position).sqrMagnitude - (gap - bodyDown * along).sqrMagnitude;
                modelSlide = Mathf.Lerp(modelSlide, Mathf.Clamp((along - Mathf.Sqrt(Mathf.Max(apart, 0.01f))) * 0.5f, -0.15f, 0.15f), approach);
            }
            Vector3 bodyGrip = bodyGripTarget - bodyDown * modelSlide;
            Vector3 bodyWrist = bodyWristTarget + bodyDown * (modelSlide * (1f - bodyInto));
            if (handsFound && bodyInto < 0.02f)
            {
                var fit = Quaternion.FromToRotation(bodyGrip - bodyWrist, modelLeftHand.position - modelRightHand.position);
                // Turns larger than 30 degrees are ignored, so a wildly placed model hand cannot
                // spin the guitar.
                if (Quaternion.Angle(Quaternion.identity, fit) < 30f)
                    modelTurn = Quaternion.Slerp(modelTurn, back * fit * bodyFrame, approach);
            }
            Quaternion worldTurn = bodyFrame * modelTurn * back;
            if (handsFound)
            {
                Vector3 turnedGrip = bodyPosition + worldTurn * (bodyGrip - bodyPosition);
                Vector3 turnedWrist = bodyPosition + worldTurn * (bodyWrist - bodyPosition);
                float neckSide = 1f - bodyInto;
                // Averages the offset at each hand. The right hand's weight falls as the thrust
                // grows, and a shift beyond 0.6 units (0.36 squared) is dropped.
                Vector3 desired = (modelLeftHand.position - turnedGrip + (modelRightHand.position - turnedWrist) * neckSide) / (1f + neckSide);
                shift = back * desired;
                if (shift.sqrMagnitude > 0.36f) shift = Vector3.zero;
            }
            modelShift = Vector3.Lerp(modelShift, shift, approach);
            posedPosition = bodyPosition + bodyFrame * modelShift;
            posedRotation = worldTurn * bodyRotation;
            transform.SetPositionAndRotation(posedPosition, posedRotation);
        }

        /// <summary>
        /// Reads the replacementModel field by reflection and takes its humanoid hand bones. The
        /// search stops at the first BodyReplacementBase type, even if no hands are found.
        /// </summary>
        private void FindModelHands(PlayerControllerB player)
        {
            modelLeftHand = modelRightHand = null;
            foreach (MonoBehaviour behaviour in player.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
                {
                    if (type.Name != "BodyReplacementBase") continue;
                    FieldInfo model = type.GetField("replacementModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var suit = model != null ? model.GetValue(behaviour) as GameObject : null;
                    Animator animator = suit != null ? suit.GetComponentInChildren<Animator>() : null;
                    if (animator != null && animator.avatar != null && animator.isHuman)
                    {
                        modelLeftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                        modelRightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Goes from 0 to 1 over DrawTime after drawStart.
        /// </summary>
        private float Drawn => HandPose.Smooth(0f, DrawTime, Time.time - drawStart);

        private void Advance(PlayerControllerB player, float t)
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // The weight stays 0 for the first 0.119 s of the draw and reaches 1 at 0.34 s.
            poseWeight = HandPose.Smooth(0.119f, DrawTime, Time.time - drawStart);
            if (Soloing)
            {
                float noise = Mathf.PerlinNoise(soloCount * 3.7f, SoloTime * 2.6f);
                // During a solo the chord changes 12 times a second and the hand slides on Perlin
                // noise between -0.22 and 0.13.
                leftFingers.Approach(Chords[(int)(Time.time * 12f) % Chords.Length], 1400f * dt);
                chordShift = Mathf.MoveTowards(chordShift, Mathf.Lerp(-0.22f, 0.13f, noise), 3f * dt);
                rightFingers.Blend(Picking, Picking, 0f);
            }
            else
            {
                // Uses are numbered from 1 after BeginUse, so the first use shows chord 0 and the
                // fourth wraps back to it. The right hand opens from 0.08 s to the release at 0.16
                // s and closes again from 0.42 to 0.62.
                int chord = Mathf.Max(useCount - 1, 0) % Chords.Length;
                leftFingers.Approach(Chords[chord], 14f * 30f * dt);
                chordShift = Mathf.MoveTowards(chordShift, ChordShift[chord], 0.9f * dt);
                rightFingers.Blend(Picking, OpenPalm, HandPose.Smooth(0.08f, ReleaseAt, t) * (1f - HandPose.Smooth(ThrustHeld, 0.62f, t)));
            }

            Vector3 there = player.transform.position;
            float walked = Vector3.Distance(there, lastPlace) / dt;
            lastPlace = there;
            // Speed is divided by 4.5 and clamped to 0 to 1, then smoothed at rate 8 per second.
            // dt is floored so a zero delta cannot divide by zero.
            walk = Mathf.Lerp(walk, Mathf.Clamp01(walked / 4.5f), 8f * dt);
        }

        /// <summary>
        /// Adds extra rotation on top of the animated waist and head, so it must run after
        /// animation, in LateUpdate. It does nothing outside the first 0.88 s of a use unless a
        /// solo is active.
        /// </summary>
        private void MoveBody(PlayerControllerB player, float t)
        {
            float solo = SoloWeight * poseWeight;
            bool used = t <= 0.88f;
            if (waist == null || (!used && solo <= 0f)) return;

            float sway = used ? Out(t) * poseWeight : 0f;
            float snap = used ? HandPose.Bump(0f, 0.05f, ReleaseAt, t) * poseWeight : 0f;
            float pitch = -9f * sway;
            float yaw = 5f * sway - 5f * snap - 7f * solo;
            Vector3 upAxis = player.transform.up, side = player.transform.right;
            waist.rotation = Quaternion.AngleAxis(pitch, upAxis) * Quaternion.AngleAxis(yaw, side) * waist.rotation;
            if (head != null)
            {
                float nod = 15f * HandPose.Bump(StrumEnd, 0.2f, 0.47f, t) * poseWeight;
                nod += solo * 16f * (0.5f + 0.5f * Mathf.Sin(SoloTime * Mathf.PI * 2f * 2.3f));
                head.rotation = Quaternion.AngleAxis(-pitch * 0.85f, upAxis) * Quaternion.AngleAxis(nod, side) * head.rotation;
            }
        }

        /// <summary>
        /// A small extra turn: a yaw kick at the strum, a sway and roll while walking, and a fast
        /// jitter during a solo.
        /// </summary>
        private Quaternion Liveliness(float t)
        {
            float yaw = 7f * HandPose.Bump(0f, 0.045f, 0.3f, t);
            float sway = Mathf.Sin(Time.time * 7.5f) * 2.2f * walk;
            yaw += SoloWeight * Mathf.Sin(Time.time * 26f) * 1.3f;
            return Quaternion.AngleAxis(yaw + sway, Vector3.up)
                * Quaternion.AngleAxis(Mathf.Cos(Time.time * 7.5f) * 1.2f * walk, Vector3.forward);
        }

        private void BodyPose(Quaternion frame, float t, out Vector3 position, out Quaternion rotation)
        {
            float neck = Plugin.HoldNeckAngle.Value * Mathf.Deg2Rad;
            float face = Plugin.HoldFaceTilt.Value * Mathf.Deg2Rad;
            // NeckAngle 0 points the neck along -X of the chest frame, slightly forward; larger
            // angles raise it.
            Vector3 along = new Vector3(-Mathf.Cos(neck), Mathf.Sin(neck), 0.18f).normalized;
            Vector3 up = new Vector3(0f, Mathf.Sin(face), Mathf.Cos(face));
            Quaternion turn = Quaternion.LookRotation(along, up) * Liveliness(t);
            Vector3 offset = new Vector3(Plugin.HoldRight.Value, Plugin.HoldUp.Value, Plugin.HoldForward.Value);
            offset.y += Mathf.Abs(Mathf.Sin(Time.time * 7.5f)) * 0.012f * walk;
            float pointed = Pointed;
            // While a solo is pointed, the hold moves toward the camera aim rotated 32 degrees and
            // a fixed offset.
            if (pointed > 0f && rigOwner != null)
            {
                Vector3 aim = Quaternion.Inverse(frame) * Aim(rigOwner);
                Vector3 neckAim = (Quaternion.AngleAxis(-32f, Vector3.up) * aim + new Vector3(0f, 0.05f, 0f)).normalized;
                Quaternion aimed = Quaternion.LookRotation(neckAim, new Vector3(0.6f, 0.8f, 0f)) * Liveliness(t);
                offset = Vector3.Lerp(offset, new Vector3(0.22f, -0.2f, 0.3f), pointed);
                turn = Quaternion.Slerp(turn, aimed, pointed);
            }
            float drawn = Drawn;
            if (drawn < 1f)
            {
                Vector3 backOffset;
                Quaternion backRotation;
                BackPlace(WearsModelSuit(rigOwner), out backOffset, out backRotation);
                Vector3 side = new Vector3(0.66f, -0.3f, -0.05f);
                // Nested lerps trace a curve from the back through a side point to the hold.
                // Example: drawn 0.5 gives 0.25 back, 0.5 side and 0.25 hold.
                offset = Vector3.Lerp(Vector3.Lerp(backOffset, side, drawn), Vector3.Lerp(side, offset, drawn), drawn);
                turn = Quaternion.Slerp(backRotation, turn, drawn);
            }
            rotation = frame * turn;
            position = chest.position + frame * offset;
        }

        private void ViewPose(Transform view, float t, out Vector3 position, out Quaternion rotation)
        {
            Quaternion turn = Quaternion.LookRotation(ViewHead.normalized, ViewFront) * Liveliness(t);
            Vector3 offset = new Vector3(Plugin.ViewRight.Value, Plugin.ViewUp.Value, Plugin.ViewForward.Value);
            offset.y += Mathf.Abs(Mathf.Sin(Time.time * 7.5f)) * 0.008f * walk;
            float pointed = Pointed;
            if (pointed > 0f)
            {
                Quaternion aimed = Quaternion.LookRotation(new Vector3(-0.1f, 0.1f, 1f).normalized, new Vector3(0.6f, 0.8f, 0f)) * Liveliness(t);
                offset = Vector3.Lerp(offset, new Vector3(0.12f, -0.3f, 0.3f), pointed);
                turn = Quaternion.Slerp(turn, aimed, pointed);
            }
            // While drawing, the first-person guitar starts lower right and rolled 55 degrees,
            // then slides into place.
            float away = 1f - Drawn;
            if (away > 0f)
            {
                offset += new Vector3(0.3f, -0.5f, -0.12f) * away;
                turn = Quaternion.AngleAxis(-55f * away, Vector3.forward) * turn;
            }
            rotation = view.rotation * turn;
            position = view.position + view.rotation * offset;
        }

        private Vector3 PoseArms(Arm left, Arm right, Vector3 position, Quaternion rotation, Quaternion frame, PlayerControllerB player, float t, bool ownView)
        {
            float scale = transform.lossyScale.x;
            Vector3 across = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            Vector3 along = rotation * Vector3.forward;
            // The fretting hand's distance along the neck depends on the view and chord slide.
            // Pointing pulls it toward 0.22 in first person or 0.2 otherwise.
            float fret = ownView ? 0.26f + chordShift * 0.45f : 0.5f + chordShift;
            fret = Mathf.Lerp(fret, ownView ? 0.22f : 0.2f, Pointed);
            Vector3 grip = new Vector3(0.055f, -0.1f, fret) * scale;
            left.Reach(position + rotation * grip, HandPose.Facing(up, -across),
                frame * (ownView ? new Vector3(-0.5f, -0.85f, 0f) : new Vector3(-0.4f, -0.9f, -0.1f)), poseWeight);

            float strum = -0.08f;
            float twist = 0f;
            if (t < 0.86f)
            {
                // The right hand strums from -0.12 to 0.06 during the first 0.1 s and returns from
                // 0.68 to 0.86. Its twist swings from -22 to 26 degrees and eases out by 0.68.
                strum = t < ThrustBack
                    ? Mathf.Lerp(-0.12f, 0.06f, HandPose.Smooth(0f, StrumEnd, t))
                    : Mathf.Lerp(0.06f, -0.08f, HandPose.Smooth(ThrustBack, 0.86f, t));
                twist = Mathf.Lerp(-22f, 26f, HandPose.Smooth(0f, StrumEnd, t)) * (1f - HandPose.Smooth(StrumEnd, ThrustBack, t));
            }
            float solo = SoloWeight;
            if (solo > 0f)
            {
                // Solo picking oscillates 9.5 times a second, blended in by SoloWeight.
                float wave = Mathf.Sin(SoloTime * Mathf.PI * 2f * 9.5f);
                strum = Mathf.Lerp(strum, -0.03f + 0.026f * wave, solo);
                twist = Mathf.Lerp(twist, 10f * wave, solo);
            }
            Vector3 strings = position + rotation * (new Vector3(strum, 0.05f, -0.02f) * scale);
            Vector3 palmFacing = Quaternion.AngleAxis(twist, up) * (across * 0.9f + along * 0.3f - up * 0.15f).normalized;
            Quaternion strumRotation = HandPose.Facing(palmFacing, -up);
            // Adds up to 10% more reach around the fully-out thrust time.
            float stretch = 1f + 0.1f * HandPose.Bump(StrumEnd, ThrustFull, 0.29f, t);
            Vector3 thrust = ownView
                ? player.gameplayCamera.transform.position + frame * (new Vector3(0.27f, -0.25f, 0.5f) * stretch)
                : right.Upper.position + frame * (new Vector3(0.17f, -0.37f, 0.4f) * stretch);
            Quaternion thrustRotation = HandPose.Facing(frame * new Vector3(0.2f, -0.55f, 0.8f).normalized,
                frame * new Vector3(-0.4f, -0.8f, 0.2f).normalized);
            float outward = Out(t);
            // The wrist moves from the strings to the thrust point as Out rises, arcing upward by
            // a sine.
            Vector3 wrist = Vector3.Lerp(strings, thrust, outward);
            wrist += up * (0.1f * Mathf.Sin(outward * Mathf.PI) * scale);
            Quaternion wristRotation = Quaternion.Slerp(strumRotation, thrustRotation, outward);
            right.Reach(wrist, wristRotation,
                frame * (ownView ? new Vector3(0.7f, -0.7f, 0f) : new Vector3(0.6f, -0.6f, -0.5f)), poseWeight);
            if (!ownView)
            {
                bodyGripTarget = position + rotation * grip;
                bodyWristTarget = wrist;
                bodyInto = outward;
            }
            // Returns a point 0.09 hand-scale units along the hand's up axis; UpdateUse fires the
            // wave from it.
            return right.Hand.position + right.Hand.up * (0.09f * right.Hand.lossyScale.y);
        }

        /// <summary>
        /// Ramps from 0 to 1 over the first 0.35 s of a solo and back over its last 0.35 s.
        /// </summary>
        private float Pointed => Soloing
            ? HandPose.Smooth(0f, 0.35f, SoloTime) * (1f - HandPose.Smooth(soloLength - 0.35f, soloLength, SoloTime))
            : 0f;

        /// <summary>
        /// Zero before 0.1 s, full by 0.19, held until 0.42, and back to zero by 0.68.
        /// </summary>
        private float Out(float t)
        {
            return HandPose.Smooth(StrumEnd, ThrustFull, t) * (1f - HandPose.Smooth(ThrustHeld, ThrustBack, t));
        }

        private void BeginUse()
        {
            useStart = Time.time;
            released = false;
            AudioClip[] clips = GuitarAssets.BlastClips;
            if (clips.Length > 0 && blastAudio != null)
            {
                // Blast clips rotate by use count. The clip is also sent over walkie-talkies at
                // 60% of Volume.
                AudioClip clip = clips[useCount % clips.Length];
                float volume = Mathf.Clamp01(Plugin.Volume.Value) * 0.6f;
                blastAudio.pitch = 1f;
                blastAudio.PlayOneShot(clip, volume);
                WalkieTalkie.TransmitOneShotAudio(blastAudio, clip, volume);
            }
            useCount++;
            // The ripple is drawn only when the guitar was posed last frame.
            if (posed)
                SonicWave.Ripple(transform.position, transform.up);
        }

        private void UpdateUse()
        {
            // Fires once per use at ReleaseAt. released is set before the holder checks, so a
            // guitar dropped or pocketed meanwhile loses that wave instead of firing it later.
            if (released || Time.time - useStart < ReleaseAt) return;
            released = true;
            PlayerControllerB player = playerHeldBy;
            if (player == null || !isHeld || isPocketed) return;
            // Errors are logged, so one failed blast does not break Update.
            try { Release(player, posed ? palmPosition : transform.position); }
            catch (Exception e) { Plugin.Log.LogError("The blast failed.\n" + e); }
        }

        // ---------- jammin' ----------

        private float soloStart = -100f;
        private float soloFadeUntil = -1f;
        /// <summary>
        /// soloStart at -100 and soloLength at 0 keep this false until a solo starts. EndSolo
        /// shortens soloLength to make it false at once.
        /// </summary>
        private bool Soloing => Time.time - soloStart < soloLength;
        private float SoloTime => Time.time - soloStart;

        private float SoloWeight
        {
            get
            {
                if (!Soloing) return 0f;
                float t = SoloTime;
                // Ramps from 0 to 1 over 0.25 s at both ends of a solo.
                return HandPose.Smooth(0f, 0.25f, t) * (1f - HandPose.Smooth(soloLength - 0.25f, soloLength, t));
            }
        }

        private float soloLength;
        private float fireFrom;
        private bool soloFire;
        private bool fireOn;
        private int soloCount;
        private float nextFireTick, nextSoloNoise;
        private readonly List<EnemyAI> burned = new List<EnemyAI>();

        /// <summary>
        /// A guitar without a battery has 0 charge and so never fires.
        /// </summary>
        private float Charge => insertedBattery == null ? 0f : insertedBattery.charge;

        private AudioSource soloAudio, fireAudio;

        private void FindSoloParts()
        {
            Transform music = transform.Find("SoloAudio");
            soloAudio = music != null ? music.GetComponent<AudioSource>() : null;
            Transform flames = transform.Find("FireAudio");
            fireAudio = flames != null ? flames.GetComponent<AudioSource>() : null;
            // Gives the guitar a full battery when it has none.
            if (insertedBattery == null)
                insertedBattery = new Battery(false, 1f);
        }

        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            // Only the left interact toggles a solo, and only while held in hand.
            if (right || playerHeldBy == null || isPocketed) return;
            if (Soloing) EndSolo();
            else
                BeginSolo();
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // Marks the held item as one that uses the Q/E interact keys.
            if (playerHeldBy != null)
                playerHeldBy.equippedUsableItemQE = true;
        }

        public override void PocketItem()
        {
            if (playerHeldBy != null && IsOwner)
                playerHeldBy.equippedUsableItemQE = false;
            EndSolo();
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            if (playerHeldBy != null)
                playerHeldBy.equippedUsableItemQE = false;
            EndSolo();
            base.DiscardItem();
        }

        /// <summary>
        /// The clip is chosen by solo count. Its length sets the solo, or 6 s without a clip.
        /// FireStart is clamped to 60% of that. Example: 10 s clip and FireStart 8 give fire from 6
        /// s. Whether fire may start is decided now, from the charge.
        /// </summary>
        private void BeginSolo()
        {
            soloCount++;
            AudioClip[] clips = GuitarAssets.SoloClips;
            AudioClip clip = clips.Length > 0 ? clips[(soloCount - 1) % clips.Length] : null;
            soloLength = clip != null ? clip.length : 6f;
            soloStart = Time.time;
            fireFrom = Mathf.Clamp(Plugin.FireStart.Value, 0f, soloLength * 0.6f);
            soloFire = Charge > MinCharge;
            burned.Clear();
            nextFireTick = soloStart + fireFrom;
            nextSoloNoise = 0f;
            soloFadeUntil = -1f;
            if (soloAudio != null && clip != null)
            {
                float volume = Mathf.Clamp01(Plugin.SoloVolume.Value);
                soloAudio.Stop();
                soloAudio.clip = clip;
                soloAudio.volume = volume;
                soloAudio.Play();
                WalkieTalkie.TransmitOneShotAudio(soloAudio, clip, volume);
            }
        }

        private void EndSolo()
        {
            if (!Soloing) return;
            // Shortening the length ends the solo at once. The music fades over 0.2 s, the flame
            // stops and the charge is synced.
            soloLength = SoloTime;
            soloFadeUntil = Time.time + 0.2f;
            SetFlame(false);
            SendBattery();
        }

        private void SendBattery()
        {
            // Only the owner syncs the charge, as a percentage of at least 1. Example: a charge of
            // 0.004 sends 1.
            if (IsOwner && insertedBattery != null)
                SyncBatteryServerRpc(Mathf.Max(1, Mathf.RoundToInt(Charge * 100f)));
        }

        private void UpdateSolo()
        {
            // Keeps the battery's empty flag false every frame, whatever the charge.
            if (insertedBattery != null && insertedBattery.empty)
                insertedBattery.empty = false;
            bool soloing = Soloing;
            PlayerControllerB player = playerHeldBy;
            if (soloing && (player == null || !isHeld || isPocketed || player.isPlayerDead))
            {
                EndSolo();
                soloing = false;
            }
            if (!soloing && soloAudio != null && soloAudio.isPlaying && soloFadeUntil > 0f)
            {
                if (Time.time >= soloFadeUntil)
                {
                    soloAudio.Stop();
                    soloFadeUntil = -1f;
                }
                else
                {
                    // The volume falls linearly to zero over the 0.2 s fade.
                    soloAudio.volume = Mathf.Clamp01(Plugin.SoloVolume.Value) * (soloFadeUntil - Time.time) / 0.2f;
                }
            }

            bool firing = soloing && soloFire && SoloTime >= fireFrom && Charge > MinCharge;
            if (firing)
            {
                // A full battery lasts FireSeconds, floored at 1. Example: 20 drains 0.05 per
                // second. Once the charge reaches MinCharge, fire stays off for the rest of this
                // solo.
                insertedBattery.charge = Mathf.Max(0f, Charge - Time.deltaTime / Mathf.Max(1f, Plugin.FireSeconds.Value));
                if (Charge <= MinCharge)
                {
                    soloFire = false;
                    firing = false;
                    SendBattery();
                }
            }
            // Called every frame; SetFlame returns early when nothing changes.
            SetFlame(firing);
            if (firing)
            {
                Vector3 head = transform.TransformPoint(GuitarAssets.Muzzle);
                Vector3 aim = Aim(player);
                Vector3 impact = Impact(head, aim);
                flame.transform.SetPositionAndRotation(head, Quaternion.LookRotation(aim));
                blast.transform.SetPositionAndRotation(impact, Quaternion.LookRotation(-aim));
                if (segments != null)
                    LightSegments(Vector3.Distance(head, impact));
                else
                    PlaceBeam(head, impact);
                // Damage ticks run only on the owner, spaced by FireTick with a 0.05 s floor.
                if (IsOwner && Time.time >= nextFireTick)
                {
                    nextFireTick = Time.time + Mathf.Max(0.05f, Plugin.FireTick.Value);
                    Burn(player, head, aim, impact);
                }
            }

            if (soloing && Time.time >= nextSoloNoise && RoundManager.Instance != null)
            {
                // Enemy noise repeats every 0.8 s while soloing.
                nextSoloNoise = Time.time + 0.8f;
                RoundManager.Instance.PlayAudibleNoise(transform.position, Mathf.Max(0f, Plugin.NoiseRange.Value), 0.9f, 0,
                    isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
                player.timeSinceMakingLoudNoise = 0f;
            }
        }

        private static Vector3 Aim(PlayerControllerB player)
        {
            if (player.gameplayCamera == null) return player.transform.forward;
            return player.gameplayCamera.transform.forward;
        }

        /// <summary>
        /// Stops at the first wall or floor hit within FireRange (at least 1); with no hit, the
        /// impact lies at full range.
        /// </summary>
        private static Vector3 Impact(Vector3 head, Vector3 aim)
        {
            float range = Mathf.Max(1f, Plugin.FireRange.Value);
            RaycastHit hit;
            if (Physics.Raycast(head, aim, out hit, range, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return hit.point;
            return head + aim * range;
        }

        /// <summary>
        /// Targets in the cone up to just past the impact are caught, then anything in the splash
        /// sphere, which needs no line-of-sight test. Hazards are never included.
        /// </summary>
        private void Burn(PlayerControllerB player, Vector3 head, Vector3 aim, Vector3 impact)
        {
            int amount = Mathf.Max(0, Plugin.FireDamage.Value);
            if (amount == 0) return;
            float reach = Vector3.Distance(head, impact) + 0.5f;
            float cone = Mathf.Clamp(Plugin.FireAngle.Value * 0.5f, 2f, 80f);
            float splash = Mathf.Max(0f, Plugin.FireSplash.Value);
            int mask = 1 << EnemiesLayer;
            if (Plugin.FriendlyFire.Value) mask |= 1 << PlayersLayer;
            var caught = new List<Collider>();
            foreach (Collider collider in Physics.OverlapSphere(head, reach, mask, QueryTriggerInteraction.Collide))
            {
                if (collider == null || !InCone(collider, head, aim, reach, cone, out float _)) continue;
                caught.Add(collider);
            }
            if (splash > 0f)
                foreach (Collider collider in Physics.OverlapSphere(impact, splash, mask, QueryTriggerInteraction.Collide))
                {
                    if (collider != null && !caught.Contains(collider)) caught.Add(collider);
                }
            var done = new List<EnemyAI>();
            var seen = new List<PlayerControllerB>();
            foreach (Collider collider in caught)
            {
                if (collider.transform.IsChildOf(player.transform)) continue;
                var target = collider.GetComponent<EnemyAICollisionDetect>();
                if (target != null)
                {
                    EnemyAI enemy = target.mainScript;
                    if (enemy != null && !enemy.isEnemyDead && !done.Contains(enemy)
                        && Hit(target, amount, aim, player, !burned.Contains(enemy)))
                    {
                        done.Add(enemy);
                        if (!burned.Contains(enemy)) burned.Add(enemy);
                    }
                }
                else
                {
                    // Players are hit through PlayerControllerB on the collider itself, silently,
                    // at most once each tick.
                    var other = collider.GetComponent<PlayerControllerB>();
                    if (other != null && Plugin.FriendlyFire.Value && !seen.Contains(other))
                    {
                        seen.Add(other);
                        Hit(other, amount, aim, player, false);
                    }
                }
            }
        }

        /// <summary>
        /// Distance between flame segments, set when SetFlame builds the living flame.
        /// </summary>
        private float segmentStep;

    }
}
