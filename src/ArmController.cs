/*
 * Bends an arm's bones so the wrist reaches a world target and poses the fingers from angle sets.
 * Arm.Find picks bones by exact name, and Reach then solves a two-bone chain, optionally turning
 * the collar first and blending the result with the incoming pose by weight. Arm remembers the
 * collar rotation it last wrote, so each Reach or Release can undo its own previous turn before
 * reading the animated rest pose. Fingers reads rest rotations from the mesh bind poses once in
 * Find, and Apply writes a FingerPose (stepped with Approach or mixed with Blend) onto the finger
 * bones. HandPose supplies easing curves and a palm-facing rotation.
 */
using UnityEngine;

namespace HiggsGuitar
{
    // Two-bone arm solved in world space, with an optional shoulder bone that takes over when the chain falls short.
    internal class Arm
    {
        internal Transform Shoulder;
        internal Transform Upper, Lower, Hand;

        // Collar rest pose and the rotation last written to it, so the collar can be handed back untouched.
        private Quaternion collarBase;
        /// <summary>
        /// Kept in local space and compared within 0.01 degrees, so a collar another writer has
        /// moved since is left alone.
        /// </summary>
        private Quaternion collarWritten;
        private bool collarTouched;

        internal bool Valid => Upper != null && Lower != null && Hand != null;

        /// <summary>
        /// Gives back the collar only if it still holds what Reach wrote; the touched flag is
        /// cleared either way.
        /// </summary>
        internal void Release()
        {
            if (Shoulder != null && collarTouched)
            {
                if (Quaternion.Angle(Shoulder.localRotation, collarWritten) < 0.01f)
                    Shoulder.localRotation = collarBase;
                collarTouched = false;
            }
        }

        /// <summary>
        /// With side "L" this matches "arm.L_upper" exactly; a later duplicate name overwrites an
        /// earlier one, and a null array yields an arm that is not Valid.
        /// </summary>
        internal static Arm Find(Transform[] bones, string side)
        {
            Arm arm = new();
            if (bones == null) return arm;
            foreach (Transform b in bones)
            {
                if (b == null) continue;
                if (b.name == "shoulder." + side) arm.Shoulder = b;
                else if (b.name == "arm." + side + "_upper") arm.Upper = b;
                else if (b.name == "arm." + side + "_lower") arm.Lower = b;
                else if (b.name == "hand." + side) arm.Hand = b;
            }
            return arm;
        }

        // Lengths are read live each call, so an animated or scaled rig stays solvable.
        internal void Reach(Vector3 wrist, Quaternion hand, Vector3 elbowHint, float weight)
        {
            // A missing bone or a weight of zero or less returns the collar and leaves the arm
            // pose as it came in.
            if (!Valid || weight <= 0f) { Release(); return; }

            if (Shoulder != null)
            {
                // Undo last frame's collar turn if nothing else has moved it since, then take the rest pose.
                if (collarTouched && Quaternion.Angle(Shoulder.localRotation, collarWritten) < 0.01f)
                    Shoulder.localRotation = collarBase;
                // Read after the undo, so the rest pose is this frame's animated collar, not last
                // frame's turned one.
                collarBase = Shoulder.localRotation;
            }

            // World rotations are taken before any change, including the shoulder turn, so the
            // weight blend starts from the incoming pose.
            Quaternion upperBefore = Upper.rotation;
            Quaternion lowerBefore = Lower.rotation;
            Quaternion handBefore = Hand.rotation;
            Quaternion shoulderBefore = Shoulder != null ? Shoulder.rotation : Quaternion.identity;

            float chainParts = Vector3.Distance(Upper.position, Lower.position)
                             + Vector3.Distance(Lower.position, Hand.position);
            // Example: chainParts 0.6 puts the threshold at 0.54; a wrist 0.63 away gives extra
            // (0.63-0.54)/0.18 = 0.5, which allows 11 degrees, and 0.72 or more allows the full
            // 22.
            if (Shoulder != null && Vector3.Distance(Upper.position, wrist) > chainParts * 0.9f)
            {
                // Turn the shoulder toward the target, up to 22 degrees, the further past 90% of the reach it lies.
                Quaternion towards = Quaternion.FromToRotation(Upper.position - Shoulder.position, wrist - Shoulder.position);
                float angle = Quaternion.Angle(Quaternion.identity, towards);
                float extra = Mathf.Clamp01((Vector3.Distance(Upper.position, wrist) - chainParts * 0.9f) / (chainParts * 0.3f));
                if (angle > 0.01f)
                    Shoulder.rotation = Quaternion.Slerp(Quaternion.identity, towards, Mathf.Min(22f * extra, angle) / angle) * Shoulder.rotation;
            }

            // Law of cosines on the two model-space limbs.
            Vector3 shoulder = Upper.position;
            // Limb lengths are re-measured after the shoulder turn has moved the joints.
            float lu = Vector3.Distance(shoulder, Lower.position);
            float ll = Vector3.Distance(Lower.position, Hand.position);
            Vector3 toWrist = wrist - shoulder;
            // The lower bound keeps the triangle from folding flat, and the upper bound leaves the
            // elbow slightly bent; with lu 0.3 and ll 0.28, a target 0.7 away becomes d 0.575.
            float d = Mathf.Clamp(toWrist.magnitude, Mathf.Abs(lu - ll) + 0.01f, lu + ll - 0.005f);
            Vector3 axis = toWrist.sqrMagnitude > 1e-8f ? toWrist.normalized : Upper.up;
            // Removing the hint's component along the axis leaves only the direction that chooses
            // which side the elbow bends to.
            Vector3 pole = elbowHint - axis * Vector3.Dot(elbowHint, axis);
            pole = pole.sqrMagnitude > 1e-8f ? pole.normalized
                                             : Vector3.Cross(axis, Vector3.up).normalized;
            // k is the cosine of the angle at the shoulder; the clamp absorbs float error before
            // the square root. With lu = ll = d = 0.3, k is 0.5, placing the elbow 0.15 along the
            // axis and about 0.26 along the pole.
            float k = Mathf.Clamp((lu * lu + d * d - ll * ll) / (2f * lu * d), -1f, 1f);
            Vector3 lowerAt = shoulder + axis * (lu * k) + pole * (lu * Mathf.Sqrt(1f - k * k));

            // Upper must turn first, because turning it carries Lower and Hand, and the next line
            // measures from their new positions.
            Upper.rotation = Quaternion.FromToRotation(Lower.position - shoulder, lowerAt - shoulder) * Upper.rotation;
            // The forearm aims at the clamped point on the axis, so an out-of-reach hand stops
            // short along the line to the target.
            Lower.rotation = Quaternion.FromToRotation(Hand.position - Lower.position, shoulder + axis * d - Lower.position) * Lower.rotation;
            Hand.rotation = hand;

            // Partial weight blends from the incoming pose toward the solved one.
            if (weight < 1f)
            {
                // The solved rotations are saved before being overwritten by the blend.
                Quaternion u = Upper.rotation, l = Lower.rotation;
                if (Shoulder != null)
                    Shoulder.rotation = Quaternion.Slerp(shoulderBefore, Shoulder.rotation, weight);
                Upper.rotation = Quaternion.Slerp(upperBefore, u, weight);
                Lower.rotation = Quaternion.Slerp(lowerBefore, l, weight);
                Hand.rotation = Quaternion.Slerp(handBefore, hand, weight);
            }

            if (Shoulder != null)
            {
                // Recorded after the blend, so it is exactly what the next call will compare
                // against.
                collarWritten = Shoulder.localRotation;
                collarTouched = true;
            }
        }
    }

    // Per-finger angles in degrees: knuckle curl, tip curl and spread, one entry per digit starting with the thumb.
    internal class FingerPose
    {
        /// <summary>
        /// The arrays are held by reference, not copied; every method indexes five entries.
        /// </summary>
        internal readonly float[] Knuckle, Tip, Spread;

        internal FingerPose(float[] knuckle, float[] tip, float[] spread)
        {
            Knuckle = knuckle;
            Tip = tip;
            Spread = spread;
        }

        /// <summary>
        /// All zeros, which Fingers.Apply turns into exactly the rest rotations.
        /// </summary>
        internal FingerPose() : this(new float[5], new float[5], new float[5])
        {
        }

        // Step each finger part toward the target by at most `degrees`.
        internal void Approach(FingerPose target, float degrees)
        {
            // MoveTowards never overshoots: 10 stepping toward 30 by 5 gives 15.
            for (int f = 0; f < 5; f++)
            {
                Knuckle[f] = Mathf.MoveTowards(Knuckle[f], target.Knuckle[f], degrees);
                Tip[f] = Mathf.MoveTowards(Tip[f], target.Tip[f], degrees);
                Spread[f] = Mathf.MoveTowards(Spread[f], target.Spread[f], degrees);
            }
        }

        // Interpolate between two poses by `t`.
        internal void Blend(FingerPose a, FingerPose b, float t)
        {
            // Each entry is read before it is written, so a or b may be this same pose; Lerp
            // clamps t to [0, 1].
            for (int f = 0; f < 5; f++)
            {
                Knuckle[f] = Mathf.Lerp(a.Knuckle[f], b.Knuckle[f], t);
                Tip[f] = Mathf.Lerp(a.Tip[f], b.Tip[f], t);
                Spread[f] = Mathf.Lerp(a.Spread[f], b.Spread[f], t);
            }
        }
    }

    internal class Fingers
    {
        // Two-part chain per finger with its rest rotation taken from the bind poses.
        private readonly Transform[] knuckles = new Transform[5], tips = new Transform[5];
        /// <summary>
        /// The knuckle rest is relative to the hand, and the tip rest is relative to its knuckle.
        /// </summary>
        private readonly Quaternion[] knuckleRest = new Quaternion[5], tipRest = new Quaternion[5];
        /// <summary>
        /// Set to 1 for "R" and -1 for any other side, mirroring the thumb's rotations.
        /// </summary>
        private float thumbSide;
        internal bool Valid;

        internal static Fingers Find(SkinnedMeshRenderer renderer, string side)
        {
            Fingers f = new();
            // Set before the early returns, so a failed lookup still carries the side.
            f.thumbSide = side == "R" ? 1f : -1f;
            if (renderer == null || renderer.sharedMesh == null) return f;

            Transform[] bones = renderer.bones;
            Matrix4x4[] poses = renderer.sharedMesh.bindposes;
            // Sound only if this bind array lined up with the bones the renderer promises.
            int hand = Index(bones, "hand." + side);
            if (hand < 0 || poses == null || poses.Length != bones.Length) return f;

            for (int i = 0; i < 5; i++)
            {
                // With side "L" these are "finger1.L" and "finger1.L.001"; a missing finger
                // returns early with Valid false.
                int k = Index(bones, "finger" + (i + 1) + "." + side);
                int t = Index(bones, "finger" + (i + 1) + "." + side + ".001");
                if (k < 0 || t < 0) return f;
                f.knuckles[i] = bones[k];
                f.tips[i] = bones[t];
                // Inverse of the parent's model-space rest times the child's gives the child's
                // rotation relative to the parent in the bind pose.
                f.knuckleRest[i] = Quaternion.Inverse(Rest(poses[hand])) * Rest(poses[k]);
                f.tipRest[i] = Quaternion.Inverse(Rest(poses[k])) * Rest(poses[t]);
            }
            f.Valid = true;
            return f;
        }

        /// <summary>
        /// Returns the first exact name match, or -1.
        /// </summary>
        private static int Index(Transform[] bones, string name)
        {
            for (int b = 0; b < bones.Length; b++)
                if (bones[b] != null && bones[b].name == name) return b;
            return -1;
        }

        private static Quaternion Rest(Matrix4x4 bindpose)
        {
            // The inverse bind pose is the bone's model-space matrix; building from its Z and Y
            // columns drops scale.
            Matrix4x4 transform = bindpose.inverse;
            return Quaternion.LookRotation(transform.GetColumn(2), transform.GetColumn(1));
        }

        internal void Apply(FingerPose pose, float weight)
        {
            if (!Valid || weight <= 0f) return;
            for (int i = 0; i < 5; i++)
            {
                Quaternion fromRest, tipFromRest;
                if (i == 0)
                {
                    fromRest = Quaternion.AngleAxis(thumbSide * pose.Knuckle[i], Vector3.up)
                             * Quaternion.AngleAxis(-thumbSide * pose.Spread[i], Vector3.forward) * knuckleRest[i];
                    // The tip's curl axis is the hand-frame axis carried into the knuckle's rest
                    // frame, so the tip bends in the same plane as its knuckle.
                    tipFromRest = Quaternion.AngleAxis(thumbSide * pose.Tip[i],
                                      Quaternion.Inverse(knuckleRest[i]) * Vector3.up) * tipRest[i];
                }
                else
                {
                    // Curl about local +X, spread about local +Z.
                    fromRest = Quaternion.AngleAxis(pose.Spread[i], Vector3.forward)
                             * Quaternion.AngleAxis(-pose.Knuckle[i], Vector3.right) * knuckleRest[i];
                    tipFromRest = Quaternion.AngleAxis(-pose.Tip[i],
                                      Quaternion.Inverse(knuckleRest[i]) * Vector3.right) * tipRest[i];
                }
                // At weight 1 the pose is written exactly; a lower weight slerps from the current
                // local rotation, so repeated calls keep closing the gap.
                knuckles[i].localRotation = weight >= 1f ? fromRest : Quaternion.Slerp(knuckles[i].localRotation, fromRest, weight);
                tips[i].localRotation = weight >= 1f ? tipFromRest : Quaternion.Slerp(tips[i].localRotation, tipFromRest, weight);
            }
        }
    }

    internal static class HandPose
    {
        /// <summary>
        /// Rises smoothly from 0 at a to 1 at peak, then falls to 0 at b; with a 0, peak 1 and b 3,
        /// a value of 2 gives 0.5.
        /// </summary>
        internal static float Bump(float a, float peak, float b, float value)
        {
            if (value <= peak) return Smooth(a, peak, value);
            return 1f - Smooth(peak, b, value);
        }

        internal static float Smooth(float from, float to, float value)
        {
            // InverseLerp clamps, so values outside from..to give 0 or 1.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, value));
        }

        // Faces -palm and upright along the fingers, over whatever they grip.
        internal static Quaternion Facing(Vector3 fingers, Vector3 palm)
        {
            // Z points against the palm normal and Y along the fingers, with the up vector
            // projected if the two are not perpendicular.
            return Quaternion.LookRotation(-palm, fingers);
        }
    }
}
