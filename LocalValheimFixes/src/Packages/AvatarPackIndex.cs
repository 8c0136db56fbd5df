/*
 * Scans the plugin folder once for avatarpack.json files, reads each as a DataContract JSON
 * manifest, and turns every usable avatar entry into an AvatarBinding, kept both in load order and
 * in a case-insensitive map by character name. A manifest that fails to read or parse, has a
 * schema version other than 1, or lacks packId or avatars is skipped whole; a bad entry is skipped
 * alone. Either way the only result is a line in Diagnostics. After Build, TryResolve answers the
 * host's file lookups for bound characters, and IsProtectedPath tells whether a path lies inside
 * any bound pack's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LocalValheimFixes.Packages
{
    /// <summary>
    /// The unpacked avatar packs under the plugin folder: each folder holding a manifest file is a
    /// pack. Built once at start; unusable manifests and entries are skipped with a diagnostic.
    /// </summary>
    internal sealed class AvatarPackIndex
    {
        internal const string ManifestName = "avatarpack.json";

        /// <summary>
        /// Holds the same bindings as Bindings, and Read fills both together. Because the comparer
        /// ignores case, "Alice" and "alice" claim the same character.
        /// </summary>
        private readonly Dictionary<string, AvatarBinding> byCharacter =
            new Dictionary<string, AvatarBinding>(StringComparer.OrdinalIgnoreCase);

        internal List<string> Diagnostics { get; } = new List<string>();
        internal List<AvatarBinding> Bindings { get; } = new List<AvatarBinding>();

        /// <summary>
        /// Manifests are read in path order, so the first entry for a character wins.
        /// </summary>
        internal static AvatarPackIndex Build(string pluginPath)
        {
            var index = new AvatarPackIndex();
            if (!Directory.Exists(pluginPath)) return index;
            // Ordinal sorting fixes the load order. If packs in folders a and b both name one
            // character, a's entry is bound and b's is skipped with a diagnostic.
            foreach (var file in Directory.GetFiles(pluginPath, ManifestName, SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal))
                index.Read(file);
            return index;
        }

        private void Read(string file)
        {
            AvatarPackManifest manifest;
            try
            {
                using (var stream = File.OpenRead(file))
                    manifest = (AvatarPackManifest)new DataContractJsonSerializer(typeof(AvatarPackManifest)).ReadObject(stream);
            }
            catch (Exception ex) when (ex is SerializationException || ex is IOException)
            {
                Diagnostics.Add("Avatar pack manifest " + file + " skipped: " + ex.Message);
                return;
            }
            if (manifest == null || manifest.SchemaVersion != 1)
            {
                Diagnostics.Add("Avatar pack manifest " + file + " skipped: schema version " +
                    manifest?.SchemaVersion + " is not supported, expected 1.");
                return;
            }
            if (manifest.PackId == null || manifest.Avatars == null)
            {
                Diagnostics.Add("Avatar pack manifest " + file + " skipped: packId and avatars must not be null.");
                return;
            }
            // This folder is absolute, so every path Resolve builds from it is absolute too and
            // IsInside compares like with like.
            string directory = Path.GetDirectoryName(Path.GetFullPath(file));
            foreach (var entry in manifest.Avatars)
            {
                string reason = null, model = null, settings = null, outfits = null;
                // The checks run in order and the first failure sets reason: no character,
                // character already bound, then model, then settings, then outfits only when
                // named. A failing Resolve stops the chain, so later files are not checked, and an
                // entry without outfits binds with a null outfit path.
                if (entry?.Character == null)
                    reason = "it names no character";
                else if (byCharacter.TryGetValue(entry.Character, out var first))
                    reason = "character " + entry.Character + " is already claimed by pack " + first.PackId;
                else if ((model = Resolve(directory, entry.Model, out reason)) != null &&
                    (settings = Resolve(directory, entry.Settings, out reason)) != null && entry.Outfits != null)
                    outfits = Resolve(directory, entry.Outfits, out reason);
                if (reason != null)
                {
                    Diagnostics.Add("Avatar pack entry " + (entry?.Character ?? "(none)") + " in " + file + " skipped: " + reason + ".");
                    continue;
                }
                var binding = new AvatarBinding(entry.Character, manifest.PackId, directory, model, settings, outfits);
                // This cannot throw for a duplicate, because the claim check above used the same
                // dictionary.
                byCharacter.Add(binding.Character, binding);
                Bindings.Add(binding);
            }
        }

        /// <summary>
        /// The full path of a file named by the manifest, or null with the reason when it is
        /// missing, does not exist or lies outside the pack's folder.
        /// </summary>
        private static string Resolve(string directory, string name, out string reason)
        {
            // GetFullPath collapses ".." segments, and Path.Combine returns a rooted name
            // unchanged. So "../x.vrm" and an absolute path both land outside the folder and are
            // rejected before the existence test.
            string path = name == null ? null : Path.GetFullPath(Path.Combine(directory, name));
            reason = path == null ? "a file name is missing"
                : !IsInside(directory, path) ? "file " + name + " lies outside the pack's folder"
                : !File.Exists(path) ? "file " + name + " does not exist" : null;
            return reason == null ? path : null;
        }

        private static bool IsInside(string directory, string path)
        {
            // The appended separator stops a sibling folder from matching: with directory
            // C:\p\pack, the path C:\p\pack2\a.vrm is not inside. The comparison is ordinal, so
            // case matters, and the folder itself does not count as inside.
            return path.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Answers the host's lookup of "name.vrm", "settings_name.txt" and "outfits_name.txt" for
        /// a packaged character; any other name, and a pack without outfits, resolves nothing.
        /// </summary>
        internal bool TryResolve(string fileName, out string resolved)
        {
            resolved = null;
            if (fileName == null) return false;
            AvatarBinding binding;
            // Example: "alice.VRM" loses its four-character extension to give "alice", which finds
            // the binding for "Alice".
            if (fileName.EndsWith(".vrm", StringComparison.OrdinalIgnoreCase) &&
                byCharacter.TryGetValue(fileName.Substring(0, fileName.Length - 4), out binding))
                resolved = binding.ModelPath;
            else if (fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                string stem = fileName.Substring(0, fileName.Length - 4);
                // Example: "settings_Alice.txt" gives the stem "settings_Alice", and Substring(9)
                // drops the nine-character prefix to leave "Alice"; the outfits prefix is eight
                // characters.
                if (stem.StartsWith("settings_", StringComparison.OrdinalIgnoreCase) &&
                    byCharacter.TryGetValue(stem.Substring(9), out binding))
                    resolved = binding.SettingsPath;
                else if (stem.StartsWith("outfits_", StringComparison.OrdinalIgnoreCase) &&
                    byCharacter.TryGetValue(stem.Substring(8), out binding))
                    resolved = binding.OutfitPath;
            }
            return resolved != null;
        }

        internal bool IsProtectedPath(string path)
        {
            if (path == null) return false;
            // Relative paths and ".." segments are normalised first, so each path is judged by
            // where it actually points, using the same separator-bounded prefix rule as Resolve.
            string full = Path.GetFullPath(path);
            return Bindings.Any(b => IsInside(b.PackDirectory, full));
        }
    }
}
