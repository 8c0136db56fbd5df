/*
 * Activates only against EnhancedValheimVRM 1.x. Awake reads the dependency's version, locates the
 * VrmInstance type, verifies its CreateVrmGo method and _vrmGo GameObject field, and patches
 * CreateVrmGo with a prefix. A failed check logs and returns with nothing patched. Once the prefix
 * is in place, four further installers run, each in its own try block so one failure does not stop
 * the rest. The prefix reads the staged clone from _vrmGo, repairs its spring graph from a cached
 * template, then hands it to BreastPhysics.Attach.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace LocalValheimFixes
{
    // Repairs EnhancedValheimVRM 1.x clones.
    [BepInPlugin("local.valheim.vrm1springclonefix", "VRM Fixes", "1.1.5")]
    [BepInDependency("com.rawrtastic.plugins.enhancedvalheimvrm", "1.0.0")]
    public sealed class SpringCloneFixPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake before the patch is applied; BeforeCreate relies on it being non-null.
        /// </summary>
        internal static FieldInfo CloneField;

        private void Awake()
        {
            Log = Logger;
            // The indexer throws if the key is absent, but the hard BepInDependency on this id
            // means BepInEx loads this plugin only when that dependency is present.
            var evVrm = Chainloader.PluginInfos["com.rawrtastic.plugins.enhancedvalheimvrm"];
            var version = evVrm.Metadata.Version;
            if (!EnhancedVrmCompatibility.AllowsVersion(version))
            {
                Logger.LogWarning("Inactive: EnhancedValheimVRM " + version +
                    " is outside the supported 1.x version family.");
                return;
            }
            var assembly = evVrm.Instance.GetType().Assembly;
            var vrmType = assembly.GetType("EnhancedValheimVRM.VrmInstance", false);
            // GetType is called with throwOnError false, so a missing type gives null and both
            // lookups short-circuit into the check below.
            var target = vrmType == null ? null :
                AccessTools.DeclaredMethod(vrmType, "CreateVrmGo", Type.EmptyTypes);
            CloneField = vrmType == null ? null : AccessTools.DeclaredField(vrmType, "_vrmGo");
            if (target == null || target.IsStatic || target.ContainsGenericParameters ||
                target.ReturnType != typeof(void) || CloneField == null ||
                CloneField.IsStatic || CloneField.FieldType != typeof(GameObject))
            {
                Logger.LogError("Inactive: the expected clone staging hook was not found.");
                return;
            }
            try
            {
                new Harmony("local.valheim.vrm1springclonefix").Patch(target,
                    prefix: new HarmonyMethod(typeof(SpringCloneFixPlugin), nameof(BeforeCreate)));
            }
            catch (Exception ex)
            {
                Logger.LogError("Inactive: clone staging hook could not be installed: " + ex);
                return;
            }
            Logger.LogInfo("VRM1 spring clone repair enabled for EnhancedValheimVRM " + version + ".");
            // Runs only after the clone repair hook is installed; an exception from here on leaves
            // that hook in place.
            try { PackagedAvatarHooks.Install(vrmType.Assembly, Logger); }
            catch (Exception ex)
            {
                Logger.LogError("Packaged avatar support inactive: " + ex);
            }
            try { BearPawsFix.Install(vrmType.Assembly, version, Logger); }
            catch (Exception ex)
            {
                Logger.LogError("Nordic bear paws support inactive: " + ex);
            }
            try { Wardrobe.Install(vrmType.Assembly, Config, Logger); }
            catch (Exception ex)
            {
                Logger.LogError("Avatar wardrobe inactive: " + ex);
            }
            try { BreastPhysics.Install(vrmType.Assembly, Config, Logger); }
            catch (Exception ex)
            {
                Logger.LogError("Breast physics inactive: " + ex);
            }
        }

        private static void BeforeCreate(object __instance)
        {
            try
            {
                // Read before the original CreateVrmGo body runs; a null field makes the repair
                // return 0.
                var clone = CloneField.GetValue(__instance) as GameObject;
                int restored = SpringGraphRepair.RepairFromCachedTemplate(clone);
                if (restored > 0)
                    Log.LogInfo("Restored VRM1 spring graph: " + restored +
                        " joint references on " + clone.name + ".");
            }
            catch (Exception ex)
            {
                Log.LogError("VRM1 spring clone repair failed: " + ex);
            }
            // Kept in a separate try so breast physics still attaches when the spring repair
            // throws; the field is read again here.
            try { BreastPhysics.Attach(__instance, CloneField.GetValue(__instance) as GameObject); }
            catch (Exception ex)
            {
                Log.LogError("Breast physics setup failed, VRM springs kept: " + ex);
            }
        }
    }
}
