/*
 * Reports whether a public static boolean property named ThirdPerson, on a type looked up by name
 * in the loaded assemblies, is currently true. The result is computed at most once per frame and
 * cached for the rest of that frame. While the property has not been found, the assemblies are
 * scanned at most once every 5 seconds of unscaled time. If reading it throws, the property is
 * forgotten and must be found again.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace HiggsGuitar
{
    internal static class OutsideView
    {
        private static PropertyInfo flag;
        private static float nextLook;
        private static bool value;
        private static int frame = -1;

        internal static bool Active
        {
            get
            {
                // A second read in the same frame returns the cached result without using
                // reflection.
                if (frame == Time.frameCount)
                    return value;
                frame = Time.frameCount;
                value = false;
                if (flag == null)
                {
                    if (Time.unscaledTime < nextLook)
                        return false;
                    // The wait is set before scanning, so a failed scan is not repeated for 5
                    // seconds.
                    nextLook = Time.unscaledTime + 5f;
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type;
                        try { type = assembly.GetType("TacticalKit.TacticalApi", false); }
                        catch (Exception) { continue; }
                        if (type == null)
                            continue;
                        flag = type.GetProperty("ThirdPerson", BindingFlags.Public | BindingFlags.Static);
                        // A type without the property stops the scan, and the property reports
                        // false until the next search.
                        if (flag == null)
                            break;
                        Plugin.Log.LogInfo("Tactical Kit found: the own guitar follows its third-person view.");
                        break;
                    }
                    if (flag == null)
                        return false;
                }
                // A failed read leaves value false for this frame.
                try { value = (bool)flag.GetValue(null, null); }
                catch (Exception) { flag = null; }
                return value;
            }
        }
    }
}
