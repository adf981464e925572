// Stand-in for a model replacement suit (the ModelReplacementAPI's BodyReplacementBase): a humanoid
// replacement body on the player whose hands follow the player's own hands, a little apart from them.
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        // Where the suit's hands sit relative to the player's hands, in the player's frame.
        public Vector3 handOffset = new Vector3(0f, -0.05f, 0.04f);
        private Transform left, right, bodyLeft, bodyRight;

        void Awake()
        {
            replacementModel = new GameObject("ReplacementModel");
            replacementModel.transform.SetParent(transform, false);
            var avatar = new Avatar { isHuman = true };
            avatar.humanBones[HumanBodyBones.LeftHand] = "LeftHand";
            avatar.humanBones[HumanBodyBones.RightHand] = "RightHand";
            replacementModel.AddComponent<Animator>().avatar = avatar;
            left = new GameObject("LeftHand").transform;
            right = new GameObject("RightHand").transform;
            left.SetParent(replacementModel.transform, false);
            right.SetParent(replacementModel.transform, false);
            Transform[] bones = GetComponent<PlayerControllerB>().thisPlayerModel.bones;
            bodyLeft = bones.FirstOrDefault(b => b.name == "hand.L");
            bodyRight = bones.FirstOrDefault(b => b.name == "hand.R");
        }

        void LateUpdate()
        {
            left.position = bodyLeft.position + transform.rotation * handOffset;
            right.position = bodyRight.position + transform.rotation * handOffset;
        }
    }
}
