/*
 * Tests the bear paws fix for the FistBjornClaw item by running commands on a Session and reading
 * its output and log. In the first test, a second avatar file is made from Sigrid's VRM by
 * changing only its name field. Only Sigrid then gets the fix: her arm bones sit under the claws'
 * CC_Base bones at zero position, and the claws renderer takes the body model's bones with the
 * avatar as root bone. The second test sets the host version to 1.3.0 and expects a log notice and
 * the host's own parenting. The third calls BearPawsFix.Prepare directly and expects null whenever
 * one input differs from the accepted baseline.
 */
using System;
using System.IO;
using System.Linq;
using EnhancedValheimVRM;
using LocalValheimFixes;
using StandInGame;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BearPawsTests
    {
        [Fact]
        public void TheClawsRigMovesUnderTheAvatarsArms()
        {
            // The prepare callback gets a folder f with a VRM subfolder. It writes Astrid.vrm as a
            // copy of Sigrid.vrm with only the quoted name replaced, so the two avatars differ in
            // name alone.
            using var s = new Session(prepare: f => File.WriteAllText(Path.Combine(f, "VRM", "Astrid.vrm"),
                File.ReadAllText(Path.Combine(f, "VRM", "Sigrid.vrm")).Replace("\"name\": \"Sigrid\"", "\"name\": \"Astrid\"")));
            s.Run("spawn Sigrid", "spawn Astrid");
            // Exactly one matching log line must appear for this single equip. A second attach or
            // a missing one fails the count.
            Assert.Equal(1, Session.Count(s.Run("equip Sigrid FistBjornClaw"), "Attached bear paws for Sigrid with calibrated wrist axes"));
            // Each pair is an avatar arm bone and the claws bone it must be parented to, with the
            // CC_Base_ prefix added. The local position must be zero after reparenting.
            foreach (var (bone, target) in new[] { ("LeftArm", "L_Upperarm"), ("LeftForeArm", "L_Forearm"), ("LeftHand", "L_Hand"),
                ("RightArm", "R_Upperarm"), ("RightForeArm", "R_Forearm"), ("RightHand", "R_Hand") })
                Assert.Contains(bone + ": parent CC_Base_" + target + ", position (0.0000, 0.0000, 0.0000)", s.Run("pose Sigrid " + bone));
            // The rest rotation of the upper arm (10 degrees about z) is taken back out.
            Assert.Contains("rotation (0.0000, 0.0000, -0.0872, 0.9962), scale (1.0000, 1.0000, 1.0000)", s.Run("pose Sigrid LeftArm"));
            var avatar = VrmController.FindInstance(Player.m_localPlayer).GetGameObject();
            // Single requires exactly one renderer with this name in the scene, inactive objects
            // included.
            var claws = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>().Single(r => r.name == "BerserkerClaws");
            var body = Player.m_localPlayer.GetComponent<VisEquipment>().m_bodyModel.bones;
            // The claws renderer must use the body model's bones by name and in the same order.
            Assert.Equal(body.Select(b => b.name), claws.bones.Select(b => b.name));
            Assert.True(claws.rootBone == avatar.transform && claws.updateWhenOffscreen);

            // Another avatar keeps the host's own move.
            Assert.DoesNotContain("bear paws", s.Run("equip Astrid FistBjornClaw"));
            Assert.Contains("LeftArm: parent LeftShoulder", s.Run("pose Astrid LeftArm"));
        }

        [Fact]
        public void OtherHostVersionsKeepTheHostsMove()
        {
            // With host 1.3.0 the fix must log that it targets 1.3.1 only and leave the arm under
            // LeftShoulder.
            using var s = new Session(host: new Version(1, 3, 0));
            Assert.Contains("Nordic bear paws fix applies to EnhancedValheimVRM 1.3.1 only", s.Log);
            s.Run("spawn Sigrid", "equip Sigrid FistBjornClaw");
            Assert.Contains("LeftArm: parent LeftShoulder", s.Run("pose Sigrid LeftArm"));
        }

        [Fact]
        public void PrepareRejectsARigOrBodyThatDiffersFromTheValidatedLayout()
        {
            using var s = new Session();
            s.Run("spawn Sigrid");
            var avatar = VrmController.FindInstance(Player.m_localPlayer).GetGameObject();
            var animator = avatar.GetComponent<Animator>();
            var body = Player.m_localPlayer.GetComponent<VisEquipment>().m_bodyModel.bones;
            // Builds a rig from Game.Rig's four strings, the fourth being the vertex count. It
            // then applies the optional change to the rig's LeftArm transform.
            GameObject Rig(string vertices, Action<Transform> change = null)
            {
                var rig = Game.Rig(new[] { "FistBjornClaw", "weapon", "BerserkerClaws", vertices });
                change?.Invoke(rig.GetComponentsInChildren<Transform>(true).Single(t => t.name == "LeftArm"));
                return rig;
            }
            // Baseline: 631 vertices, an untouched LeftArm, the full body bone list and a last
            // argument of 1 give a result. Each later call alters one of these and must give null.
            Assert.NotNull(BearPawsFix.Prepare(avatar, animator, Rig("631"), body, 1f));
            Assert.Null(BearPawsFix.Prepare(avatar, animator, Rig("630"), body, 1f));
            // Renaming LeftArm to LeftHand leaves the rig with two LeftHand bones and no LeftArm.
            Assert.Null(BearPawsFix.Prepare(avatar, animator, Rig("631", t => t.name = "LeftHand"), body, 1f));
            Assert.Null(BearPawsFix.Prepare(avatar, animator, Rig("631", t => t.localScale = new Vector3(1, 2, 1)), body, 1f));
            // Take(52) keeps only the first 52 body bones, so the body list is shorter than the
            // validated one.
            Assert.Null(BearPawsFix.Prepare(avatar, animator, Rig("631"), body.Take(52).ToArray(), 1f));
            Assert.Null(BearPawsFix.Prepare(avatar, animator, Rig("631"), body, 0f));
        }
    }
}
