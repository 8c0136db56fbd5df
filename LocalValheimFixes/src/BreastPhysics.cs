using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UniVRM10;
using UniVRM10.FastSpringBones.System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalValheimFixes {
// Physics for the two Nordic avatars (Sigrid, Dark Urge) in place of the rigs' own VRM
// breast springs: each chest gets an ellipsoid-limited spring driver. The drivers step
// right after the spring service's LateUpdate, and the breast springs are removed from
// the VRM while a driver stands, so exactly one system moves each bone per frame.

static class BreastPhysics {
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Amount;
    internal static ConfigEntry<float> RecordSeconds;
    /// <summary>
    /// When the private field is not found, the rebuild after a spring change is skipped.
    /// </summary>
    static readonly System.Reflection.FieldInfo RuntimeField =
        AccessTools.DeclaredField(typeof(Vrm10Instance), "m_runtime");
    internal static readonly List<BreastJiggleDriver> Drivers = new List<BreastJiggleDriver>();
    // Unity frame of the last spring step (AfterSprings).
    internal static int ServiceFrame = -1;
    // EnhancedValheimVRM's VrmInstance._player, for the player's name in the log.
    static System.Reflection.FieldInfo Owner;

    internal static void Install(
        System.Reflection.Assembly enhancedAssembly, ConfigFile config, ManualLogSource log) {
        Log = log;
        Enabled = config.Bind("BreastPhysics", "Enabled", true,
            "Soft breast physics for the Nordic avatars (Sigrid, Dark Urge) instead of their VRM " +
            "breast springs. Applies to avatars loaded after the change: restart the game after " +
            "switching it.");
        Amount = config.Bind("BreastPhysics", "Amount", 1f, new ConfigDescription(
            "Strength of the breast motion: 0 = still, 1 = default. Read every frame " +
            "(the config file itself is read at game start).",
            new AcceptableValueRange<float>(0f, 1.2f)));
        RecordSeconds = config.Bind("BreastPhysics", "RecordSeconds", 0f,
            "Tuning only: above 0, each avatar writes this many seconds of chest motion and " +
            "breast offsets to BepInEx/breast-physics-records/*.csv, starting when the avatar " +
            "appears and again whenever the setting changes in game.");

        var vrmInstance = enhancedAssembly.GetType("EnhancedValheimVRM.VrmInstance", false);
        // Without the type the player name is left out of the log label.
        Owner = vrmInstance != null ? AccessTools.DeclaredField(vrmInstance, "_player") : null;
        // Checked once: when disabled nothing is patched, and Attach returns early for every
        // avatar.
        if (!Enabled.Value) {
            log.LogInfo("Breast physics disabled in the config ([BreastPhysics] Enabled = false).");
            return;
        }
        // Drive the breasts right after the spring service's step, once the bones are
        // posed for the frame and before anything is drawn.
        var serviceLateUpdate = AccessTools.DeclaredMethod(
            typeof(FastSpringBoneService), "LateUpdate", Type.EmptyTypes);
        try {
            if (serviceLateUpdate == null) throw new MissingMethodException("FastSpringBoneService.LateUpdate");
            new Harmony("local.valheim.vrm1springclonefix.breastphysics").Patch(
                serviceLateUpdate, postfix: new HarmonyMethod(typeof(BreastPhysics), nameof(AfterSprings)));
        } catch (Exception ex) {
            log.LogWarning("Breast physics: spring service hook unavailable, avatars step in " +
                "their own LateUpdate: " + ex.Message);
        }
        log.LogInfo(string.Format(
            "Breast physics enabled for Nordic avatars (Amount {0:0.##}).", Amount.Value));
    }

    // Steps every live driver after the spring service; destroyed drivers are dropped and
    // a driver that throws is disabled.
    static void AfterSprings() {
        ServiceFrame = Time.frameCount;
        // Runs backwards so RemoveAt does not skip an entry. Unity's null check also catches
        // destroyed drivers.
        for (int i = Drivers.Count - 1; i >= 0; i--) {
            var d = Drivers[i];
            if (d == null) { Drivers.RemoveAt(i); continue; }
            try { d.Tick(); }
            catch (Exception ex) { Log.LogError("Breast physics step failed, driver stopped: " + ex);
                // A failing driver is disabled, not removed, so one broken avatar does not stop
                // the others.
                d.enabled = false; }
        }
    }

    // Replaces the VRM breast springs of a known avatar with a jiggle driver.
    internal static void Attach(object vrmInstance, GameObject root) {
        if (Enabled?.Value != true || root == null) return;
        var vrm = root.GetComponent<Vrm10Instance>();
        if (vrm == null || vrm.SpringBone == null) return;
        // Already attached.
        if (root.GetComponent<BreastJiggleDriver>() != null) return;
        var avatar = JigglePresets.AvatarOf(root);
        if (avatar == null) return;
        var player = Owner?.GetValue(vrmInstance) as Player;
        var label = avatar + (player == null ? "" : " (" + player.GetPlayerName() + ")");
        var springs = vrm.SpringBone.Springs;
        var breastSprings = springs.Where(sp => sp.Joints.Count > 0 &&
            sp.Joints[0] != null && JigglePresets.IsBreastBone(sp.Joints[0].transform.name)).ToList();
        var breastPairs = breastSprings.Select(sp => (sp.Joints[0].transform,
            sp.Joints.Count > 1 && sp.Joints[1] != null ? sp.Joints[1].transform : null)).ToList();
        var breasts = breastPairs.Select(p => p.transform).Distinct().ToList();
        // Requires exactly two springs on two distinct bones. Each must have an end bone as a
        // direct child and sit under root. Otherwise the VRM springs are left alone.
        if (breastSprings.Count != 2 || breasts.Count != 2 || breastPairs.Any(p =>
            p.Item2 == null || p.Item2.parent != p.transform ||
            p.transform.parent == null || !p.transform.IsChildOf(root.transform))) {
            Log.LogWarning($"Breast physics not attached to {label}: expected two breast " +
                $"springs with end bones, found {breastSprings.Count}; VRM springs kept.");
            return;
        }
        var prescription = JigglePresets.For(avatar);
        var driver = root.AddComponent<BreastJiggleDriver>();
        // If setup fails, the driver is removed before any spring changes.
        if (!driver.Setup(breastPairs, prescription, label)) {
            Object.Destroy(driver);
            Log.LogWarning("Breast physics not attached to " + label + ": rest pose unusable; VRM springs kept.");
            return;
        }
        // Replace, never add: the driver steps these joints instead of the springs.
        var removed = springs.ToList();
        try {
            foreach (var s in breastSprings) springs.Remove(s);
            // The spring buffers are rebuilt only when the runtime already exists.
            if (RuntimeField != null && RuntimeField.GetValue(vrm) != null) vrm.Runtime.ReconstructSpringBone();
        } catch {
            // Both steps are needed or neither: restore the list and rebuild the buffers,
            // so nobody fights over the bone transforms.
            springs.Clear();
            springs.AddRange(removed);
            Object.Destroy(driver);
            if (RuntimeField != null && RuntimeField.GetValue(vrm) != null) vrm.Runtime.ReconstructSpringBone();
            // Rethrown after the rollback so the caller still sees the failure.
            throw;
        }
        Log.LogInfo("Breast physics attached to " + label + ", clone " + root.name + ": bones " +
            string.Join(", ", breasts.Select(b => b.name)) + "; " +
            "bare " + Describe(prescription) + "; clothed " + Describe(prescription.Supported()) +
            "; Amount " + Amount.Value.ToString("0.##") +
            ". Starts bare; a change to clothed or bare is logged when the worn chest " +
            "garment changes.");
    }

    // Frequencies, damping, travel and inertia of the base stage plus the swing amount,
    // invariant culture for the log.
    internal static string Describe(JiggleParams p) {
        // Invariant culture keeps '.' as the decimal mark in any locale. Limits are shown in
        // millimetres (×1000).
        return FormattableString.Invariant($"freq out/up/fwd {p.Base.Freq[0]:0.##}/{p.Base.Freq[1]:0.##}/{p.Base.Freq[2]:0.##} Hz, damping {p.Base.Zeta[0]:0.###}/{p.Base.Zeta[1]:0.###}/{p.Base.Zeta[2]:0.###}, ") +
            FormattableString.Invariant($"travel out/up/down/fwd {p.Base.LimPos[0] * 1000:0.#}/{p.Base.LimPos[1] * 1000:0.#}/{p.Base.LimNeg[1] * 1000:0.#}/{p.Base.LimPos[2] * 1000:0.#} mm, inertia {p.Inertia:0.###}") +
            FormattableString.Invariant($", swing-out {(p.Swing.On ? p.Swing.Amount : 0):0.##}");
    }
}

static class JigglePresets {
    // Breast bone names of the CC_Base rigs.
    internal static bool IsBreastBone(string name) {
        return name == "CC_Base_L_Breast" || name == "CC_Base_R_Breast";
    }

    // The avatar named by its marker bone, or null.
    internal static string AvatarOf(GameObject root) {
        // Inactive children are searched too, so a hidden marker bone still identifies the avatar.
        foreach (var t in root.GetComponentsInChildren<Transform>(true)) {
            if (t.name == "Sigrid_Breast_L_End") return "Sigrid";
            if (t.name == "DarkUrge_Breast_L_End") return "DarkUrge";
        }
        return null;
    }

    internal static JiggleParams For(string avatar) {
        return new JiggleParams();
    }
}

} // namespace LocalValheimFixes
