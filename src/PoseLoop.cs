using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace HiggsGuitar
{
    /// <summary>
    /// Poses the hands on the guitar and the guitar in the hands from two steps of the player loop.
    /// </summary>
    /// <remarks>
    /// Two steps are added around LateUpdate, inside the PreLateUpdate loop:
    /// <br />
    /// 1. Before LateUpdate.
    /// <br />
    /// 2. After LateUpdate, so scripts running in LateUpdate cannot overwrite the pose.
    /// </remarks>
    public static class PoseLoop
    {
        /// <summary>
        /// Frame of the last before-pass run, by the before-step or the LateUpdate fallback, or -1
        /// if it has not run yet.
        /// </summary>
        internal static int LastFrame = -1;
        /// <summary>
        /// Total time spent in both pose steps; it keeps adding up across frames.
        /// </summary>
        public static readonly Stopwatch Cost = new Stopwatch();

        private static bool reported;

        private struct BeforeLateUpdate { }
        private struct AfterLateUpdate { }

        internal static void Install()
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null)
            {
                Plugin.Log.LogWarning("The player loop is empty; the hands will be posed from LateUpdate instead.");
                return;
            }

            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].type != typeof(PreLateUpdate) || root.subSystemList[i].subSystemList == null)
                {
                    continue;
                }
                List<PlayerLoopSystem> steps = new List<PlayerLoopSystem>(root.subSystemList[i].subSystemList);
                // The steps are already present, so a second call adds nothing.
                if (steps.FindIndex(s => s.type == typeof(BeforeLateUpdate)) >= 0)
                {
                    return;
                }
                int late = steps.FindIndex(s => s.type == typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate));
                if (late < 0)
                {
                    break;
                }
                PlayerLoopSystem before = new PlayerLoopSystem { type = typeof(BeforeLateUpdate), updateDelegate = RunBefore };
                PlayerLoopSystem after = new PlayerLoopSystem { type = typeof(AfterLateUpdate), updateDelegate = RunAfter };
                // The after-step goes in first; it is placed at late + 1 before the before-step
                // shifts the list, so the order becomes before, LateUpdate, after.
                steps.Insert(late + 1, after);
                steps.Insert(late, before);
                root.subSystemList[i].subSystemList = steps.ToArray();
                // The loop is a copy of value types, so nothing changes until it is set back.
                PlayerLoop.SetPlayerLoop(root);
                Plugin.Log.LogInfo("Pose steps added around LateUpdate.");
                return;
            }
            Plugin.Log.LogWarning("LateUpdate was not found in the player loop; the hands will be posed from LateUpdate instead.");
        }

        private static void RunBefore()
        {
            LastFrame = Time.frameCount;
            Cost.Start();
            try
            {
                // Exceptions are caught so a failure here cannot break the engine's frame loop.
                HiggsGuitarItem.PoseAll(false);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
            Cost.Stop();
        }

        private static void RunAfter()
        {
            Cost.Start();
            try
            {
                HiggsGuitarItem.PoseAll(true);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
            Cost.Stop();
        }

        /// <summary>
        /// Only the first exception is logged, so a failure repeated every frame cannot flood the
        /// log.
        /// </summary>
        private static void Report(Exception e)
        {
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogError("Posing the guitar failed (reported once).\n" + e);
            }
        }
    }
}
