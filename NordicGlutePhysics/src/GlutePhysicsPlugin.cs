using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UniVRM10.FastSpringBones.System;

// Glute physics for VRM avatars built by the Enhanced Valheim VRM plugin. At clone-build
// time (before CreateVrmGo runs) a driver is attached to avatars that carry Glute_* bones;
// the drivers are stepped after the spring-bone service has solved each frame. No UI;
// the preset is read when an avatar is loaded, the amount is live.
namespace NordicGlutePhysics
{
/// <summary>
/// This GUID is reused as the Harmony id below.
/// </summary>
[BepInPlugin("local.valheim.nordicglutephysics", "Nordic Glute Physics (prototype)", "0.3.0")]
[BepInDependency("com.rawrtastic.plugins.enhancedvalheimvrm", "1.0.0")]
public sealed class GlutePhysicsPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> Preset;
    internal static ConfigEntry<float> Amount;
    // drivers stepped after the spring service's own LateUpdate
    internal static readonly List<GluteJiggleDriver> Drivers = new List<GluteJiggleDriver>();
    // frame in which the spring service hook last ran (-1 = never)
    internal static int ServiceFrame = -1;

    static FieldInfo cloneField;

    void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("GlutePhysics", "Enabled", true, "Glute physics for avatars that have the Glute_* bones (applies to avatars loaded after the change).");
        Preset = Config.Bind("GlutePhysics", "Preset", "visible", new ConfigDescription("How much the glutes show their motion: light, visible or strong (all toned). Read when an avatar is loaded: restart the game (or reload the avatar) after changing it.", new AcceptableValueList<string>(GlutePresets.Names)));
        Amount = Config.Bind("GlutePhysics", "Amount", 1f, new ConfigDescription("Strength of the shown motion: 0 = still, 1 = the preset; above 1 goes past the preset's travel limits (tested with clothing at 1 only). Live.", new AcceptableValueRange<float>(0f, 1.5f)));

        // The host type is looked up by name; false makes GetType return null instead of throwing.
        System.Type cloneBuilder = Chainloader.PluginInfos["com.rawrtastic.plugins.enhancedvalheimvrm"].Instance.GetType().Assembly.GetType("EnhancedValheimVRM.VrmInstance", false);
        MethodInfo createClone = cloneBuilder == null ? null : AccessTools.DeclaredMethod(cloneBuilder, "CreateVrmGo", System.Type.EmptyTypes);
        cloneField = cloneBuilder == null ? null : AccessTools.DeclaredField(cloneBuilder, "_vrmGo");
        // When either member is missing, nothing is patched and the plugin does nothing further.
        if (createClone == null || cloneField == null)
        {
            Logger.LogError("Inactive: EnhancedValheimVRM clone staging hook not found.");
            return;
        }
        Harmony harmony = new Harmony("local.valheim.nordicglutephysics");
        harmony.Patch(createClone, prefix: new HarmonyMethod(typeof(GlutePhysicsPlugin), nameof(BeforeCreate)));
        // The glute drivers must run after the spring bones have stepped this frame. Hook the
        // spring service's LateUpdate; if that is not possible, the avatars step in their own
        // LateUpdate.
        MethodInfo serviceLateUpdate = AccessTools.DeclaredMethod(typeof(FastSpringBoneService), "LateUpdate", System.Type.EmptyTypes);
        try
        {
            // A missing method takes the same warning path as a failed patch.
            if (serviceLateUpdate == null) throw new MissingMethodException("FastSpringBoneService.LateUpdate");
            harmony.Patch(serviceLateUpdate, postfix: new HarmonyMethod(typeof(GlutePhysicsPlugin), nameof(AfterSprings)));
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Glute physics: spring service hook unavailable, avatars step in their own LateUpdate: " + ex.Message);
        }
        Logger.LogInfo(string.Format("Glute physics prototype enabled (preset {0}, Amount {1:0.##}).", Preset.Value, Amount.Value));
    }

    // Runs once per frame, right after the spring service has solved the spring bones.
    static void AfterSprings()
    {
        ServiceFrame = Time.frameCount;
        // Runs backwards so RemoveAt skips nothing. Destroyed drivers compare equal to null in
        // Unity and are dropped.
        for (int i = Drivers.Count - 1; i >= 0; i--)
        {
            GluteJiggleDriver driver = Drivers[i];
            if (driver == null) { Drivers.RemoveAt(i); continue; }
            try { driver.Tick(); }
            catch (Exception ex) { GlutePhysicsPlugin.Log.LogError("Glute physics step failed, driver stopped: " + ex); driver.enabled = false; }
        }
    }

    // Prefix on CreateVrmGo: the driver is attached to the staged clone (_vrmGo) before the
    // host sets up the avatar.
    static void BeforeCreate(object __instance)
    {
        // Checked per clone, so toggling affects only avatars created afterwards.
        if (!Enabled.Value) return;
        try
        {
            GameObject go = cloneField.GetValue(__instance) as GameObject;
            // A clone that already carries a driver is not given a second one.
            if (go == null || go.GetComponent<GluteJiggleDriver>() != null) return;
            // The glute children and the hip bone are collected by name and passed to the driver.
            Dictionary<string, Transform> glutes = new Dictionary<string, Transform>();
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
                if (child.name.StartsWith("Glute_", StringComparison.Ordinal) || child.name == "CC_Base_Hip") glutes[child.name] = child;
            if (!glutes.ContainsKey("Glute_L") && !glutes.ContainsKey("Glute_R"))
            {
                // no glute bones on this avatar: nothing to attach
                return;
            }
            // The preset is read once per avatar, and an unknown name gets the "visible" values.
            GluteParams p = GlutePresets.For(Preset.Value);
            GluteJiggleDriver driver = go.AddComponent<GluteJiggleDriver>();
            if (!driver.Setup(glutes, p, go.name))
            {
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(driver);
                Log.LogWarning("Glute physics not attached to " + go.name + ": glute bones not as expected.");
                return;
            }
            // Only Zeta[1] is logged because the presets use one ratio on every axis. Invariant
            // culture keeps the decimal point fixed.
            Log.LogInfo("Glute physics attached to " + go.name + ": preset " + Preset.Value + ", freq out/up/back " + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}/{1:0.##}/{2:0.##} Hz, damping {3:0.##}, inertia {4:0.##}, steady-run share {5:0.##}.", p.Freq[0], p.Freq[1], p.Freq[2], p.Zeta[1], p.Inertia, p.Steady));
        }
        catch (Exception ex) { Log.LogError("Glute physics setup failed: " + ex); }
    }
}
}
