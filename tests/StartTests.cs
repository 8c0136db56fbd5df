/*
 * Checks plugin start-up against the host version. A 1.x host gets CreateVrmGo patched under the
 * plugin's Harmony id, and each add-on logs its enabled line. A 2.0.0 host gets a single warning,
 * no patches and no spring repair on spawn.
 */
using System;
using System.Linq;
using System.Reflection;
using EnhancedValheimVRM;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        static bool PatchedByVrmFixes(MethodBase method) =>
            Harmony.GetPatchInfo(method)?.Owners.Any(o => o.StartsWith("local.valheim.vrm1springclonefix")) == true;

        [Fact]
        public void Host1xPatchesCreateVrmGoAndEnablesEachAddOn()
        {
            using var s = new Session();
            Assert.True(PatchedByVrmFixes(AccessTools.DeclaredMethod(typeof(VrmInstance), "CreateVrmGo")));
            foreach (var line in new[] { "VRM1 spring clone repair enabled for EnhancedValheimVRM 1.3.1.",
                "Packaged avatars indexed: 0.", "Paws of the Bear attachment fix enabled", "Avatar wardrobe enabled",
                "Breast physics enabled for Nordic avatars (Amount 1)." })
                Assert.Contains(line, s.Log);
        }

        [Fact]
        public void Host2xLeavesEverythingUnpatched()
        {
            using var s = new Session(host: new Version(2, 0, 0));
            Assert.Equal(1, Session.Count(s.Log, "[Warning:VRM Fixes] Inactive: EnhancedValheimVRM 2.0.0 is outside"));
            // The warning is the only line tagged VRM Fixes, so no add-on logged anything.
            Assert.Equal(1, Session.Count(s.Log, ":VRM Fixes]"));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), PatchedByVrmFixes);
            Assert.DoesNotContain("Restored VRM1 spring graph", s.Run("spawn Sigrid"));
        }
    }
}
