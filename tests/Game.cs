using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiggsGuitar.Tests
{
    // One game with the plug-in loaded, shared by the tests, since the plug-in keeps static state as
    // a real one does.
    internal static class Game
    {
        private static Host host;
        internal static string StartLog;

        internal static Host Host
        {
            get
            {
                // Only the first access starts the host, with the new folder as working directory;
                // the output of that start is captured once and never again.
                if (host == null) StartLog = InFolder(Folder(), () => Capture(() => { host = new Host(); host.Start(true); }));
                return host;
            }
        }

        // A new ship scene, with every setting at its default.
        internal static Host Fresh()
        {
            Host ship = Host;
            // Finds Plugin's non-public static fields that hold BepInEx config entries and sets
            // each back to its default, before the scene loads so the scene starts with defaults.
            foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (field.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
            Capture(() => ship.LoadScene(Host.ShipScene));
            return ship;
        }

        /// <summary>
        /// Split(' ') keeps empty entries, unlike the split in Isolated, where an empty string
        /// gives no commands.
        /// </summary>
        internal static string Run(string commands) => Capture(() => Host.Do(commands.Split(' ')));

        /// <summary>
        /// Single throws unless the scene holds exactly one guitar, so callers must have bought
        /// one.
        /// </summary>
        internal static HiggsGuitarItem Guitar => Host.Guitars().Single();

        internal static T Peek<T>(string field) => Host.Peek<T>(Guitar, field);

        internal static Vector3 OnGuitar(SkinnedMeshRenderer rig, string bone) => Host.OnGuitar(Guitar, rig, bone);

        internal static void Near(Vector3 expected, Vector3 actual, float within) =>
            Assert.True(Vector3.Distance(expected, actual) < within, $"expected {expected}, was {actual}");

        internal static string Capture(Action action)
        {
            // Console.Out is put back even if the action throws; what was printed is then lost
            // along with the exception.
            TextWriter saved = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(saved); }
            return text.ToString();
        }

        // A run of the example in a fresh load of the plug-in, in a folder of its own that 'prepare'
        // may change first.
        internal static string Isolated(string commands, bool pipeline = true, Action<string> prepare = null)
        {
            string folder = Folder();
            // The example, the plug-in, the stand-ins and what they load.
            foreach (string file in new[] { "Example.dll", "HiggsGuitar.dll", "Stubs.dll", "StbImageSharp.dll" }
                         .Select(name => Path.Combine(AppContext.BaseDirectory, name))
                         .Concat(Directory.GetFiles(AppContext.BaseDirectory, "guitar_*")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // prepare runs after the copies and before anything loads, so it can add, replace or
            // change files, or write a config with WriteConfig.
            prepare?.Invoke(folder);
            var context = new RunContext(folder);
            try
            {
                MethodInfo run = context.LoadFromAssemblyPath(Path.Combine(folder, "Example.dll")).GetType("Example.Program").GetMethod("Run");
                // The copy's folder is the working directory during the run, so files opened by
                // relative path are the ones copied there.
                return InFolder(folder, () => Capture(() => run.Invoke(null, new object[] { commands.Split(' ', StringSplitOptions.RemoveEmptyEntries), pipeline })));
            }
            finally { context.Unload(); }
        }

        internal static void WriteConfig(string folder, string text)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "syrelor.higgsguitar.cfg"), text);
        }

        private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "higgs-" + Guid.NewGuid().ToString("N"))).FullName;

        private static T InFolder<T>(string folder, Func<T> work)
        {
            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try { return work(); }
            finally { Directory.SetCurrentDirectory(before); }
        }

        private class RunContext : AssemblyLoadContext
        {
            private readonly string folder;
            /// <summary>
            /// Passing true makes the context collectible, which the Unload in Isolated's finally
            /// needs.
            /// </summary>
            public RunContext(string folder) : base(true) { this.folder = folder; }

            protected override Assembly Load(AssemblyName name)
            {
                // Names found as DLLs in the folder load from there; any other returns null, which
                // leaves it to the default context shared with the tests.
                string path = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
