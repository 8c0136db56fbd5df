/*
 * Checks avatar packs: folders under BepInEx/plugins, each holding an avatarpack.json manifest
 * that names a character's model, settings and optional outfits files. The helpers build such
 * packs from JSON strings and copies of the sample model. The tests show the host's file lookup
 * (Constants.Vrm.Find) answering with pack files while unpackaged avatars still resolve in the VRM
 * folder. They also show outfit generation refusing to write for a packaged avatar, and
 * AvatarPackIndex.Build skipping each bad manifest or entry with one diagnostic.
 */
using System;
using System.IO;
using System.Linq;
using EnhancedValheimVRM;
using LocalValheimFixes.Packages;
using Xunit;

namespace Tests
{
    public class PackageTests
    {
        // A pack folder under the plugin folder with its manifest and the named files.
        static string Pack(string plugins, string name, string manifest, params string[] files)
        {
            // Files ending in .vrm get the sample model's text and any other file gets a one-line
            // settings text; the manifest is written last under its fixed name.
            var pack = Directory.CreateDirectory(Path.Combine(plugins, name)).FullName;
            foreach (var file in files)
                File.WriteAllText(Path.Combine(pack, file), file.EndsWith(".vrm")
                    ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample", "Sigrid.vrm")) : "PlayerVrmScale=1.0\n");
            File.WriteAllText(Path.Combine(pack, "avatarpack.json"), manifest);
            return pack;
        }

        /// <summary>
        /// The schema version and packId are fixed, so every pack built here claims pack id nordic;
        /// for example Manifest(Entry("A", "m.vrm", "s.txt")) yields one avatar in the avatars
        /// array.
        /// </summary>
        static string Manifest(params string[] entries) =>
            "{\"schemaVersion\": 1, \"packId\": \"nordic\", \"avatars\": [" + string.Join(", ", entries) + "]}";

        /// <summary>
        /// The outfits key is written only when outfits is given, so a null leaves an entry without
        /// it.
        /// </summary>
        static string Entry(string character, string model, string settings, string outfits = null) =>
            "{\"character\": \"" + character + "\", \"model\": \"" + model + "\", \"settings\": \"" + settings + "\"" +
            (outfits == null ? "" : ", \"outfits\": \"" + outfits + "\"") + "}";

        static string Plugins(string folder) => Path.Combine(folder, "BepInEx", "plugins");

        [Fact]
        public void TheHostsLookupAnswersThePacksFilesForAPackagedCharacter()
        {
            using var s = new Session(prepare: f =>
            {
                Pack(Plugins(f), "SigridPack", Manifest(Entry("Sigrid", "sigrid.vrm", "sigrid.txt")), "sigrid.vrm", "sigrid.txt");
                // Astrid is copied into the VRM folder as an unpackaged avatar to compare against.
                File.Copy(Path.Combine(f, "VRM", "Sigrid.vrm"), Path.Combine(f, "VRM", "Astrid.vrm"));
            });
            var pack = Path.Combine(Plugins(s.Folder), "SigridPack");
            Assert.Contains("Packaged avatars indexed: 1.", s.Log);
            Assert.Contains("Packaged avatar Sigrid from nordic: " + Path.Combine(pack, "sigrid.vrm"), s.Log);
            // Lookups go by file name: settings_Sigrid.txt maps to the pack's settings,
            // outfits_Sigrid.txt gives null because the entry lists no outfits, and Astrid.vrm
            // falls through to the VRM folder.
            Assert.Equal(Path.Combine(pack, "sigrid.txt"), Constants.Vrm.Find("settings_Sigrid.txt"));
            Assert.Null(Constants.Vrm.Find("outfits_Sigrid.txt"));
            Assert.Equal(Path.Combine(s.Folder, "VRM", "Astrid.vrm"), Constants.Vrm.Find("Astrid.vrm"));
            Assert.Contains("Imported " + Path.Combine(pack, "sigrid.vrm"), s.Run("spawn Sigrid"));
        }

        [Fact]
        public void OutfitGenerationForAPackagedAvatarIsReadOnly()
        {
            using var s = new Session(prepare: f =>
            {
                Pack(Plugins(f), "SigridPack", Manifest(Entry("Sigrid", "sigrid.vrm", "sigrid.txt", "outfits.txt")),
                    "sigrid.vrm", "sigrid.txt", "outfits.txt");
                File.Copy(Path.Combine(f, "VRM", "Sigrid.vrm"), Path.Combine(f, "VRM", "Astrid.vrm"));
            });
            var outfits = Path.Combine(Plugins(s.Folder), "SigridPack", "outfits.txt");
            // The content is saved first to prove the outfits command leaves the pack's file
            // unchanged.
            var before = File.ReadAllText(outfits);
            s.Run("spawn Sigrid", "spawn Astrid");
            Assert.Contains("Packaged avatars use read-only outfit defaults; outfit generation is disabled for this avatar.", s.Run("outfits Sigrid"));
            Assert.Equal(before, File.ReadAllText(outfits));
            // Astrid is unpackaged, so her outfit defaults are written to the VRM folder as usual.
            Assert.Contains("Outfit defaults for Astrid(Clone) written to", s.Run("outfits Astrid"));
            Assert.True(File.Exists(Path.Combine(s.Folder, "VRM", "outfits_Astrid.txt")));
        }

        [Fact]
        public void UnusableManifestsAndEntriesAreSkippedWithOneLineEach()
        {
            // The index is built directly on a temporary plugin folder, without a Session.
            var plugins = Directory.CreateTempSubdirectory("packs").FullName;
            try
            {
                var good = Pack(plugins, "A_Good", Manifest(Entry("Sigrid", "m.vrm", "s.txt")), "m.vrm", "s.txt");
                // A truncated manifest, one without packId and one with schema version 2 are each
                // rejected as a whole.
                Pack(plugins, "B_NotJson", "{ \"schemaVersion\": 1,");
                Pack(plugins, "C_NoPackId", "{\"schemaVersion\": 1, \"avatars\": []}");
                Pack(plugins, "D_Schema2", "{\"schemaVersion\": 2, \"packId\": \"x\", \"avatars\": []}");
                // Of these entries only Eir is usable: missing.vrm is absent, ../ escapes the
                // pack, sigrid differs from A_Good's Sigrid only in case, and Dagny's o.txt is
                // never written.
                Pack(plugins, "E_Entries", Manifest(Entry("Astrid", "missing.vrm", "s.txt"), Entry("Bera", "../A_Good/m.vrm", "s.txt"),
                    Entry("sigrid", "m.vrm", "s.txt"), Entry("Dagny", "m.vrm", "s.txt", "o.txt"), Entry("Eir", "m.vrm", "s.txt")),
                    "m.vrm", "s.txt");
                var index = AvatarPackIndex.Build(plugins);
                Assert.Equal(new[] { "Sigrid", "Eir" }, index.Bindings.Select(b => b.Character));
                // Three rejected manifests plus four rejected entries give seven diagnostics.
                Assert.Equal(7, index.Diagnostics.Count);
                // Each diagnostic must name the manifest's full path together with its reason.
                foreach (var (file, reason) in new[] { ("B_NotJson", ""), ("C_NoPackId", "'packId'"), ("D_Schema2", "schema version 2"),
                    ("E_Entries", "missing.vrm does not exist"), ("E_Entries", "../A_Good/m.vrm lies outside the pack's folder"),
                    ("E_Entries", "sigrid is already claimed by pack nordic"), ("E_Entries", "o.txt does not exist") })
                    Assert.Contains(index.Diagnostics, d => d.Contains(Path.Combine(plugins, file, "avatarpack.json")) && d.Contains(reason));
                // Resolving ignores case: SIGRID.vrm gives A_Good's m.vrm.
                Assert.True(index.TryResolve("SIGRID.vrm", out var model) && model == Path.Combine(good, "m.vrm"));
                // Sigrid has no outfits file, and names outside the known file patterns resolve to
                // nothing.
                Assert.False(index.TryResolve("outfits_Sigrid.txt", out _) || index.TryResolve("notes_Sigrid.txt", out _));
                // Any path inside a bound pack's folder counts as protected, even for a file that
                // does not exist; null and a path in a rejected pack's folder do not.
                Assert.True(index.IsProtectedPath(Path.Combine(good, "outfits_Sigrid.txt")));
                Assert.False(index.IsProtectedPath(null) || index.IsProtectedPath(Path.Combine(plugins, "B_NotJson", "x.txt")));
            }
            finally { Directory.Delete(plugins, true); }
        }
    }
}
