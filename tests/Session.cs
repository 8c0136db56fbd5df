/*
 * Builds a temporary game folder for each test and starts Game on it. The folder gets the sample
 * avatar, optional configs, the two plugin assemblies and any extra files the test adds. All game
 * output goes to one StringWriter: Log returns all of it and Run returns only what its commands
 * added. Pose parses the pose command's output, while Distance and Count compare results. The
 * assembly attribute keeps xUnit from running tests in parallel, because the engine, Harmony
 * patches and static plugin lists are shared by the whole process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using NordicGlutePhysics;
using LocalValheimFixes;
using StandInGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One run of the stand-in game on a fresh game folder holding the sample avatar (optionally
    // edited), a config file and both plugins, driven by typed commands.
    sealed class Session : IDisposable
    {
        /// <summary>
        /// Game writes every printed line here, so Run can slice this text and Log can return it
        /// whole.
        /// </summary>
        readonly StringWriter log = new StringWriter();

        public Session(Func<string, string> model = null, string config = null, string glute = null,
            Version host = null, Action<string> prepare = null)
        {
            Folder = Directory.CreateTempSubdirectory("vrmfixes").FullName;
            var sample = Path.Combine(AppContext.BaseDirectory, "sample");
            Directory.CreateDirectory(Path.Combine(Folder, "VRM"));
            // The model edit works on the sample's text before it is written; a null edit leaves
            // the text unchanged.
            File.WriteAllText(Path.Combine(Folder, "VRM", "Sigrid.vrm"), (model ?? (m => m))(File.ReadAllText(Path.Combine(sample, "Sigrid.vrm"))));
            File.Copy(Path.Combine(sample, "settings_Sigrid.txt"), Path.Combine(Folder, "VRM", "settings_Sigrid.txt"));
            var plugins = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins")).FullName;
            // The plugin DLLs are copied from the assemblies this test process loaded, so the game
            // finds them in its plugins folder.
            foreach (var type in new[] { typeof(SpringCloneFixPlugin), typeof(GlutePhysicsPlugin) })
                File.Copy(type.Assembly.Location, Path.Combine(plugins, Path.GetFileName(type.Assembly.Location)));
            var configs = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config")).FullName;
            // The config file names are the plugin ids that the tests' config commands use.
            if (config != null) File.WriteAllText(Path.Combine(configs, "local.valheim.vrm1springclonefix.cfg"), config);
            if (glute != null) File.WriteAllText(Path.Combine(configs, "local.valheim.nordicglutephysics.cfg"), glute);
            // prepare runs after the default files and before the game starts, so it can overwrite
            // them, for example settings_Sigrid.txt to change the scale.
            prepare?.Invoke(Folder);
            Game = new Game(Folder, log, host);
        }

        public string Folder { get; }
        public Game Game { get; }
        public string Log => log.ToString();

        // Runs the commands and returns what they printed.
        public string Run(params string[] commands)
        {
            // Recording the log length first means the returned text holds only these commands'
            // output.
            int start = log.GetStringBuilder().Length;
            foreach (var command in commands) Game.Execute(command);
            return log.ToString().Substring(start);
        }

        // The node's local position and rotation as the pose command prints them.
        public (Vector3 Position, Quaternion Rotation) Pose(string player, string node)
        {
            // Only numbers with a decimal point are matched; the first three form the position and
            // the next four the quaternion x, y, z, w.
            var numbers = Regex.Matches(Run("pose " + player + " " + node), @"-?\d+\.\d+")
                .Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.True(numbers.Length >= 7, "no pose for " + node);
            return (new Vector3(numbers[0], numbers[1], numbers[2]), new Quaternion(numbers[3], numbers[4], numbers[5], numbers[6]));
        }

        /// <summary>
        /// For example, a 0.001 shift in x with no rotation change gives a distance of 0.001.
        /// </summary>
        public static float Distance((Vector3 Position, Quaternion Rotation) a, (Vector3 Position, Quaternion Rotation) b) =>
            (a.Position - b.Position).magnitude + Math.Abs(a.Rotation.x - b.Rotation.x) + Math.Abs(a.Rotation.y - b.Rotation.y) +
            Math.Abs(a.Rotation.z - b.Rotation.z) + Math.Abs(a.Rotation.w - b.Rotation.w);

        /// <summary>
        /// The text is escaped so it matches literally, and non-overlapping occurrences are
        /// counted.
        /// </summary>
        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        // Harmony patches are process-wide: each session takes its own off again.
        public void Dispose()
        {
            Engine.Clear();
            // Called without an id, HarmonyLib's UnpatchAll removes the patches of every owner,
            // not only those of "tests".
            new Harmony("tests").UnpatchAll();
            Directory.Delete(Folder, true);
        }
    }
}
