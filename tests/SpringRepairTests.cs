/*
 * Verifies the VRM1 spring graph repair. On spawn, the staged clone gets the template's springs,
 * joint settings, colliders and initial transform states, all rebound to the clone's own
 * transforms. The second test calls SpringGraphRepair directly on a clone with no template. It
 * then adds a second template through the host, which shows the repair refuses unless there is
 * exactly one inactive template and that avatar creation still goes ahead.
 */
using System;
using System.IO;
using System.Linq;
using EnhancedValheimVRM;
using LocalValheimFixes;
using UniGLTF;
using UnityEngine;
using UniVRM10;
using Xunit;

namespace Tests
{
    public class SpringRepairTests
    {
        [Fact]
        public void SpawnRestoresTheTemplatesSpringGraphOnTheStagedClone()
        {
            // Breast physics is off so that all three springs and their six joints stay in place.
            using var s = new Session(config: "[BreastPhysics]\nEnabled = false\n");
            Assert.Contains("Restored VRM1 spring graph: 6 joint references on Sigrid(Clone).", s.Run("spawn Sigrid"));
            Assert.Contains("3 springs; the spring runtime drives 6 joints.", s.Run("springs Sigrid"));
            var clone = VrmController.FindInstance(Player.m_localPlayer).GetGameObject();
            var hair = clone.GetComponentsInChildren<VRM10SpringBoneJoint>(true).Single(j => j.name == "Hair01");
            // The clone's Hair01 joint carries these values, so joint parameters are copied
            // across, not only the references.
            Assert.Equal((1.2f, 0.2f, 0.5f, -1f), (hair.m_stiffnessForce, hair.m_gravityPower, hair.m_dragForce, hair.m_gravityDir.y));
            var spring = clone.GetComponent<Vrm10Instance>().SpringBone.Springs.Single(x => x.Name == "Hair");
            var collider = spring.ColliderGroups.Single().Colliders.Single();
            Assert.Equal(("CC_Base_Head", 0.09f, 0.05f), (collider.name, collider.Radius, collider.Offset.y));
            // Joints and colliders must sit under the clone, not under the template they were
            // copied from.
            Assert.True(hair.transform.IsChildOf(clone.transform) && collider.transform.IsChildOf(clone.transform));
            var states = clone.GetComponent<RuntimeGltfInstance>().InitialTransformStates;
            Assert.Equal(38, states.Count);
            // Every key of the initial transform states must also be one of the clone's own
            // transforms.
            Assert.All(states.Keys, t => Assert.True(t.IsChildOf(clone.transform)));
        }

        [Fact]
        public void RepairRefusesWithoutATemplateOrWithSeveral()
        {
            using var s = new Session();
            var model = ModelFile.Read(Path.Combine(s.Folder, "VRM", "Sigrid.vrm"));
            var vrm = new VRM10Object();
            var clone = model.Import(vrm, "Lone(Clone)", false);
            // With no template imported yet, the repair throws and reports "found 0".
            Assert.Contains("found 0", Assert.Throws<InvalidOperationException>(() => SpringGraphRepair.RepairFromCachedTemplate(clone)).Message);

            // Through the host: a second template of the same model makes the repair refuse, and
            // the avatar is still created.
            s.Run("spawn Sigrid");
            // The spawned template is the root object named Sigrid with no parent.
            var template = Resources.FindObjectsOfTypeAll<Vrm10Instance>().Single(v => v.transform.parent == null && v.name == "Sigrid");
            // Importing the model again from the template's VRM object creates a second matching
            // template.
            model.Import(template.Vrm, "Sigrid", true);
            // A peer's avatar runs the repair again; it fails and is logged once, yet the avatar
            // is still created.
            var log = s.Run("peer Sigrid");
            Assert.Equal(1, Session.Count(log, "VRM1 spring clone repair failed: System.InvalidOperationException: Expected one inactive imported template, found 2"));
            Assert.Contains("Avatar Sigrid(Clone) created for Sigrid.", log);
        }
    }
}
