/*
 * Checks where the guitar is posed: hung on the back when pocketed, in the first-person view with
 * the arms' hands on it, at the chest for another player or in a third-person view, and moved to a
 * replacement suit's hands. Positions are compared with the Plugin settings through Game.Peek and
 * Game.OnGuitar, within small tolerances. Two tests stand apart: the arm's reach on a bare
 * three-bone chain, and the order of the steps PoseLoop puts into the player loop.
 * TacticalKit.TacticalApi gives the tests a third-person switch to turn.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace TacticalKit
{
    // The third-person view's switch, as the view mod offers it.
    public static class TacticalApi
    {
        /// <summary>
        /// Static and shared by the whole run, so the test that sets it puts it back in a finally.
        /// </summary>
        public static bool ThirdPerson { get; set; }
    }
}

namespace HiggsGuitar.Tests
{
    public class PoseTests
    {
        /// <summary>
        /// Carries the back visual's local position and rotation into the frame the expected values
        /// are written in.
        /// </summary>
        private static readonly Quaternion SpineBind = Quaternion.Euler(-5.219f, 0f, 0f);

        /// <summary>
        /// Measured from upperSpine and turned by the inverse of the player's rotation, so it is in
        /// the player's own right, up and forward axes and compares directly with HoldRight, HoldUp
        /// and HoldForward.
        /// </summary>
        private static Vector3 FromChest(PlayerControllerB player) =>
            Quaternion.Inverse(player.transform.rotation) * (Game.Guitar.transform.position - player.upperSpine.position);

        private static PlayerControllerB Other() =>
            Object.FindObjectsOfType<PlayerControllerB>().Single(p => p.playerUsername == "Player 1");

        private static GameObject Back() => Game.Peek<GameObject>("backVisual");

        [Fact]
        public void PocketingHangsTheGuitarOnTheBackAsBackSays()
        {
            Game.Fresh();
            string output = Game.Run("buy grab pocket wait 1 status");
            // The expected depth sums a fixed distance, BackGap and RestHeight, and is placed at
            // negative z, with BackSide and BackHeight as x and y.
            float depth = 0.4587f + Plugin.BackGap.Value + GuitarAssets.RestHeight;
            Game.Near(Quaternion.Inverse(SpineBind) * new Vector3(Plugin.BackSide.Value, Plugin.BackHeight.Value, -depth), Back().transform.localPosition, 0.001f);
            Assert.Contains("back: on spine.003", output);
            // By default the local player's own guitar on the back only casts shadows;
            // ShowOwnOnBack or the third-person view shows it fully.
            Assert.Contains("shadows ShadowsOnly", output);
            Assert.Contains("back: none", Game.Run("hold wait 0.1 status"));
            Assert.Contains("back: on spine.003", Game.Run("pocket wait 0.1 status"));
            // Dropping the guitar from the hand must also leave nothing on the back.
            Assert.Contains("back: none", Game.Run("hold drop wait 0.1 status"));
        }

        [Fact]
        public void TheBackFollowsTiltSuitAndVisibilitySettings()
        {
            Game.Fresh();
            Plugin.BackTilt.Value = 0f;
            Game.Run("buy grab pocket wait 1");
            // With BackTilt at 0, the back visual's forward, taken into the spine's bind frame,
            // points straight up.
            Game.Near(Vector3.up, SpineBind * Back().transform.localRotation * Vector3.forward, 0.001f);
            Vector3 bare = SpineBind * Back().transform.localPosition;
            Game.Run("suit wait 1.1");
            // Putting on the suit must move the back visual along z by exactly BackModelSuitInset,
            // to three decimals.
            Assert.Equal(Plugin.BackModelSuitInset.Value, (SpineBind * Back().transform.localPosition).z - bare.z, 3);
            // These settings change mid-scene and must take effect by the next wait.
            Plugin.ShowOwnOnBack.Value = true;
            Assert.Contains("shadows On", Game.Run("wait 1.1 status"));
            Plugin.ShowOnBack.Value = false;
            Assert.Contains("back: none", Game.Run("wait 0.1 status"));
        }

        [Fact]
        public void HoldingPosesTheGuitarInTheFirstPersonViewWithTheHandsOnIt()
        {
            Game.Fresh();
            Assert.Contains("posed yes", Game.Run("buy grab wait 1 status"));
            PlayerControllerB local = Game.Host.Local;
            // In the camera's frame the guitar sits about 0.14 right, 0.3 down and 0.34 ahead.
            Game.Near(new Vector3(0.14f, -0.3f, 0.34f), local.gameplayCamera.transform.InverseTransformPoint(Game.Guitar.transform.position), 0.01f);
            // The left hand bone, seen from the guitar, must keep a fixed x and y, while z may
            // fall anywhere within a range.
            Vector3 left = Game.OnGuitar(local.thisPlayerModelArms, "hand.L");
            Game.Near(new Vector3(0.055f, -0.1f, left.z), left, 0.02f);
            Assert.InRange(left.z, 0.15f, 0.4f);
            Game.Near(new Vector3(-0.08f, 0.05f, -0.02f), Game.OnGuitar(local.thisPlayerModelArms, "hand.R"), 0.02f);
        }

        [Fact]
        public void AnotherPlayerHoldsItAtTheChestAndOnASuitItIsFittedToTheSuitsHands()
        {
            Game.Fresh();
            Game.Run("buy spawn player 0 4");
            Other().GrabObject(Game.Guitar);
            Game.Run("wait 1");
            Game.Near(new Vector3(Plugin.HoldRight.Value, Plugin.HoldUp.Value, Plugin.HoldForward.Value), FromChest(Other()), 0.01f);
            Vector3 left = Game.OnGuitar(Other().thisPlayerModel, "hand.L");
            Game.Near(new Vector3(0.055f, -0.1f, left.z), left, 0.02f);
            Assert.InRange(left.z, 0.3f, 0.7f);
            // The strum turns the waist on top of the animated pose, which the animator puts back.
            Other().ActivateItem();
            Game.Run("wait 1");
            Game.Near(new Vector3(Plugin.HoldRight.Value, Plugin.HoldUp.Value, Plugin.HoldForward.Value), FromChest(Other()), 0.01f);
            Other().gameObject.AddComponent<ModelReplacement.BodyReplacementBase>();
            Game.Run("wait 2");
            Assert.True(Game.Peek<Vector3>("modelShift").magnitude > 0.02f);
        }

        [Fact]
        public void TheThirdPersonViewHoldsTheOwnGuitarAtTheChestAndShowsItOnTheBack()
        {
            Game.Fresh();
            TacticalKit.TacticalApi.ThirdPerson = true;
            try
            {
                Game.Run("buy grab wait 1");
                Game.Near(new Vector3(Plugin.HoldRight.Value, Plugin.HoldUp.Value, Plugin.HoldForward.Value), FromChest(Game.Host.Local), 0.01f);
                Assert.Contains("shadows On", Game.Run("pocket wait 1.1 status"));
            }
            finally { TacticalKit.TacticalApi.ThirdPerson = false; }
        }

        [Fact]
        public void TheArmReachesATargetWithinItsLengthAndStopsShortOfOneBeyond()
        {
            // A chain 0.4 + 0.4 = 0.8 long: upper at the origin, lower and hand each 0.4 below
            // their parent.
            var upper = new GameObject("arm.L_upper").transform;
            var lower = new GameObject("arm.L_lower").transform;
            var hand = new GameObject("hand.L").transform;
            lower.SetParent(upper, false);
            hand.SetParent(lower, false);
            lower.localPosition = hand.localPosition = new Vector3(0f, -0.4f, 0f);
            Arm arm = Arm.Find(new[] { upper, lower, hand }, "L");
            arm.Reach(new Vector3(0.3f, -0.3f, 0.3f), Quaternion.identity, Vector3.back, 1f);
            // The first target is about 0.52 away (the square root of 3 × 0.09), within reach, so
            // the hand lands on it.
            Game.Near(new Vector3(0.3f, -0.3f, 0.3f), hand.position, 0.001f);
            arm.Reach(new Vector3(0f, 0f, 2f), Quaternion.identity, Vector3.down, 1f);
            // The second target is 2 away, beyond reach; the hand stops at 0.795 along the line to
            // it, just short of the full 0.8.
            Game.Near(new Vector3(0f, 0f, 0.795f), hand.position, 0.001f);
        }

        [Fact]
        public void PoseLoopPutsItsStepsAroundLateUpdateOnceAfterTheAnimation()
        {
            // Touching Host makes sure the plug-in is loaded before Install runs; Capture throws
            // away what Install prints.
            Assert.NotNull(Game.Host);
            Game.Capture(PoseLoop.Install);
            PlayerLoopSystem late = PlayerLoop.GetCurrentPlayerLoop().subSystemList.Single(s => s.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate));
            // Comparing the whole list means each step appears exactly once and in this order,
            // even after this extra Install.
            Assert.Equal(new[] { "DirectorUpdateAnimationEnd", "BeforeLateUpdate", "ScriptRunBehaviourLateUpdate", "AfterLateUpdate" }, late.subSystemList.Select(s => s.type.Name));
        }
    }
}
