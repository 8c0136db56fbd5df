/*
 * Rebuilds the VRM 1.0 spring bone setup on a cloned avatar whose spring list is empty but which
 * still carries joint components. The template is the single inactive, parentless Vrm10Instance
 * among all loaded objects that has the same Vrm asset and a populated spring list. Repair pairs
 * each template transform with its clone by child order and name. It then translates springs,
 * collider groups, colliders, joints and initial transform states through that map and copies
 * joint and collider settings. Springs, collider groups and initial states are mapped and checked
 * before the clone is first modified.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UniGLTF;
using UniGLTF.Utils;
using UniVRM10;
using UnityEngine;

namespace LocalValheimFixes
{
    public static class SpringGraphRepair
    {
        /// <summary>
        /// Used only to test whether the clone's runtime exists yet; if the field is absent it is
        /// null and reconstruction is skipped.
        /// </summary>
        private static readonly FieldInfo RuntimeField =
            AccessTools.DeclaredField(typeof(Vrm10Instance), "m_runtime");

        public static int RepairFromCachedTemplate(GameObject cloneRoot)
        {
            if (cloneRoot == null) return 0;
            var clone = cloneRoot.GetComponent<Vrm10Instance>();
            // Returns 0 for a clone without Vrm10Instance, one that already has springs, or one
            // with at most one joint.
            if (!NeedsRepair(clone)) return 0;

            // FindObjectsOfTypeAll also returns inactive objects, unlike FindObjectsOfType, which
            // the inactive-template test depends on.
            var candidates = Resources.FindObjectsOfTypeAll<Vrm10Instance>()
                .Where(v => v != clone && v.Vrm == clone.Vrm &&
                    v.transform.parent == null && !v.gameObject.activeInHierarchy &&
                    v.SpringBone != null && v.SpringBone.Springs.Count > 0).ToArray();
            // Zero or several matches are ambiguous, so this throws and BeforeCreate's catch logs
            // the error.
            if (candidates.Length != 1)
                throw new System.InvalidOperationException(
                    "Expected one inactive imported template, found " + candidates.Length);
            return Repair(candidates[0].gameObject, cloneRoot);
        }

        private static bool NeedsRepair(Vrm10Instance clone)
        {
            return clone != null && (clone.SpringBone == null || clone.SpringBone.Springs.Count == 0) &&
                clone.GetComponentsInChildren<VRM10SpringBoneJoint>(true).Length > 1;
        }

        public static int Repair(GameObject sourceRoot, GameObject cloneRoot)
        {
            // Passing one object for both roots would map every transform to itself, so this
            // returns 0.
            if (sourceRoot == null || cloneRoot == null || sourceRoot == cloneRoot) return 0;

            var source = sourceRoot.GetComponent<Vrm10Instance>();
            var clone = cloneRoot.GetComponent<Vrm10Instance>();
            if (!NeedsRepair(clone) || source == null || source.SpringBone == null ||
                source.SpringBone.Springs.Count == 0)
                return 0;

            var transforms = new Dictionary<Transform, Transform>();
            MapHierarchy(sourceRoot.transform, cloneRoot.transform, transforms);
            var rebuilt = new Vrm10InstanceSpringBone();
            // Collider lists are mapped here but assigned only after every spring passes
            // validation.
            var clonedColliders = new Dictionary<VRM10SpringBoneColliderGroup, List<VRM10SpringBoneCollider>>();
            foreach (var group in source.GetComponentsInChildren<VRM10SpringBoneColliderGroup>(true))
            {
                var mapped = MapComponent(group, transforms);
                clonedColliders[mapped] = group.Colliders
                    .Select(c => MapComponent(c, transforms)).ToList();
            }
            rebuilt.ColliderGroups = source.SpringBone.ColliderGroups
                .Select(g => MapComponent(g, transforms)).ToList();

            int joints = 0;
            foreach (var spring in source.SpringBone.Springs)
            {
                var copy = new Vrm10InstanceSpringBone.Spring(spring.Name);
                // A Center outside the template hierarchy throws KeyNotFoundException from the map
                // lookup.
                copy.Center = spring.Center == null ? null : transforms[spring.Center];
                copy.Joints = spring.Joints.Select(j => MapComponent(j, transforms)).ToList();
                copy.ColliderGroups = spring.ColliderGroups
                    .Select(g => MapComponent(g, transforms)).ToList();
                // Null entries come from null source joints. Example: joints [A, null, B] have two
                // usable joints, so the spring passes and adds 3 to the total.
                if (copy.Joints.Count(j => j != null) < 2)
                    throw new System.InvalidOperationException(
                        "Imported spring has fewer than two usable joints.");
                joints += copy.Joints.Count;
                rebuilt.Springs.Add(copy);
            }

            var states = sourceRoot.GetComponent<RuntimeGltfInstance>();
            var cloneStates = cloneRoot.GetComponent<RuntimeGltfInstance>();
            // The as cast yields null when the storage is not an IDictionary, which is treated as
            // unavailable.
            var initial = cloneStates == null ? null :
                cloneStates.InitialTransformStates as IDictionary<Transform, TransformState>;
            if (states == null || initial == null)
                throw new System.InvalidOperationException("Initial transform state storage unavailable.");
            // Staged separately so a template transform missing from the map throws before any
            // clone state is overwritten.
            var mappedStates = new Dictionary<Transform, TransformState>();
            foreach (var pair in states.InitialTransformStates)
                mappedStates.Add(transforms[pair.Key], pair.Value);

            foreach (var pair in clonedColliders) pair.Key.Colliders = pair.Value;
            // Settings are copied by component position, so the nth joint on a template transform
            // updates the nth joint on its clone.
            foreach (var joint in source.GetComponentsInChildren<VRM10SpringBoneJoint>(true))
            {
                var mapped = MapComponent(joint, transforms);
                mapped.m_stiffnessForce = joint.m_stiffnessForce;
                mapped.m_gravityPower = joint.m_gravityPower;
                mapped.m_gravityDir = joint.m_gravityDir;
                mapped.m_dragForce = joint.m_dragForce;
                mapped.m_jointRadius = joint.m_jointRadius;
            }
            foreach (var collider in source.GetComponentsInChildren<VRM10SpringBoneCollider>(true))
            {
                var mapped = MapComponent(collider, transforms);
                mapped.ColliderType = collider.ColliderType;
                mapped.Offset = collider.Offset;
                mapped.Tail = collider.Tail;
                mapped.Radius = collider.Radius;
            }
            foreach (var pair in mappedStates) initial[pair.Key] = pair.Value;
            clone.SpringBone = rebuilt;
            // Only a runtime that already exists is told to rebuild from the new SpringBone;
            // otherwise the assignment alone is made.
            if (RuntimeField != null && RuntimeField.GetValue(clone) != null)
                clone.Runtime.ReconstructSpringBone();
            return joints;
        }

        private static void MapHierarchy(Transform source, Transform clone,
            Dictionary<Transform, Transform> map)
        {
            // Extra trailing children on the clone are allowed; only fewer children than the
            // template is rejected.
            if (source.childCount > clone.childCount)
                throw new System.InvalidOperationException("Clone hierarchy is shorter than template.");
            map.Add(source, clone);
            for (int i = 0; i < source.childCount; i++)
            {
                var sourceChild = source.GetChild(i);
                var cloneChild = clone.GetChild(i);
                if (sourceChild.name != cloneChild.name)
                    throw new System.InvalidOperationException(
                        "Clone hierarchy differs at child " + i + " of " + source.name);
                MapHierarchy(sourceChild, cloneChild, map);
            }
        }

        private static T MapComponent<T>(T source, Dictionary<Transform, Transform> map)
            where T : Component
        {
            if (source == null) return null;
            // Components are matched by index among same-type components on a transform. Example:
            // the second collider on a template bone maps to the second collider on its cloned
            // bone.
            var all = source.GetComponents<T>();
            int index = System.Array.IndexOf(all, source);
            var candidates = map[source.transform].GetComponents<T>();
            if (index < 0 || index >= candidates.Length)
                throw new System.InvalidOperationException("Missing cloned component " + typeof(T).Name);
            return candidates[index];
        }
    }
}
