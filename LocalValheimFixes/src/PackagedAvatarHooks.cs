/*
 * Redirects EnhancedValheimVRM avatar file lookups to packaged avatars and blocks outfit
 * generation for them. Install finds the host's Find and Generate methods and the outfit _path
 * field by reflection and checks their shapes. It then builds an avatar pack index from the
 * BepInEx plugin folder and patches both methods under one Harmony id. The index and field are
 * kept in static fields that both patch callbacks read. Install fills them before applying any
 * patch, so the callbacks never run without them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LocalValheimFixes.Packages;

namespace LocalValheimFixes
{
    internal static class PackagedAvatarHooks
    {
        /// <summary>
        /// Built once in Install and never rebuilt by the callbacks, so package changes need a
        /// restart.
        /// </summary>
        private static AvatarPackIndex _index;
        private static FieldInfo _outfitPath;

        internal static void Install(Assembly enhancedAssembly, ManualLogSource log)
        {
            // Verify all host members before any successful resolution patch is enabled.
            var vrmConstants = enhancedAssembly.GetType("EnhancedValheimVRM.Constants+Vrm", true);
            var find = AccessTools.DeclaredMethod(vrmConstants, "Find", new[] { typeof(string) });
            var outfitType = enhancedAssembly.GetType("EnhancedValheimVRM.OutfitController", true);
            var generate = AccessTools.DeclaredMethod(outfitType, "Generate", Type.EmptyTypes);
            _outfitPath = AccessTools.DeclaredField(outfitType, "_path");
            // A missing or mismatched member aborts before the index is built or anything is
            // patched; the plugin's Awake catches and logs the exception.
            if (find == null || !find.IsStatic || find.ContainsGenericParameters ||
                find.ReturnType != typeof(string) || generate == null ||
                generate.IsStatic || generate.ContainsGenericParameters ||
                generate.ReturnType != typeof(string) || _outfitPath == null ||
                _outfitPath.IsStatic || _outfitPath.FieldType != typeof(string))
                throw new MissingMethodException(
                    "Expected EnhancedValheimVRM avatar lookup/write hooks were not found.");
            _index = AvatarPackIndex.Build(Paths.PluginPath);
            foreach (var diagnostic in _index.Diagnostics) log.LogWarning(diagnostic);
            var harmony = new Harmony("local.valheim.vrm1springclonefix.packages");
            // Either both patches apply or neither: on failure, UnpatchAll removes what this
            // Harmony id applied before rethrowing.
            try
            {
                // Write protection must precede the returned-path cache hook.
                harmony.Patch(generate,
                    prefix: new HarmonyMethod(typeof(PackagedAvatarHooks), nameof(BeforeGenerate)));
                harmony.Patch(find,
                    postfix: new HarmonyMethod(typeof(PackagedAvatarHooks), nameof(AfterFind)));
            }
            catch
            {
                harmony.UnpatchAll(harmony.Id);
                throw;
            }
            log.LogInfo("Packaged avatars indexed: " + _index.Bindings.Count +
                ". Explicit package characters override manual files; restart after package changes.");
            foreach (var binding in _index.Bindings)
                log.LogInfo("Packaged avatar " + binding.Character + " from " +
                    binding.PackId + ": " + binding.ModelPath);
        }

        /// <summary>
        /// Harmony postfix on Find keeps the host's result unless the index resolves the requested
        /// name, in which case the packaged path replaces it.
        /// </summary>
        private static void AfterFind(string fileName, ref string __result)
        {
            string resolved;
            if (_index.TryResolve(fileName, out resolved)) __result = resolved;
        }

        /// <summary>
        /// Harmony prefix on Generate: returning false skips the original method and hands back the
        /// message as its string result, while returning true lets generation run for paths the
        /// index does not protect.
        /// </summary>
        private static bool BeforeGenerate(object __instance, ref string __result)
        {
            var path = _outfitPath.GetValue(__instance) as string;
            if (!_index.IsProtectedPath(path)) return true;
            __result = "Packaged avatars use read-only outfit defaults; outfit generation is disabled for this avatar.";
            return false;
        }
    }
}
