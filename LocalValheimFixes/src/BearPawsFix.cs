/*
 * Re-parents the upper-arm, forearm and hand bones of one claw equipment rig onto the matching
 * humanoid bones of a VRM 1.0 avatar, and rebinds the rig's single skinned mesh to the rig's own
 * bones ordered like the player body's bones. Install resolves private members of the host mod's
 * animator and rigged-pieces types by reflection, and installs a Harmony prefix on
 * MoveRigOntoAvatar only if every member has the expected shape. The prefix reads those members
 * from the patched instance and asks Prepare for an AttachmentPlan, which checks the item and
 * avatar and precomputes each bone's local rotation and scale without changing the scene. It then
 * applies the plan and records the avatar on the pieces component. Returning false skips the
 * original method; any mismatch or exception returns true, so the original runs as usual.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UniVRM10;
using UniGLTF;
using UniGLTF.Utils;

namespace LocalValheimFixes
{
    public static class BearPawsFix
    {
        /// <summary>
        /// Paired by index with Targets: entry i of both arrays describes the same arm segment, so
        /// the two arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] Names =
        {
            "LeftArm", "LeftForeArm", "LeftHand",
            "RightArm", "RightForeArm", "RightHand"
        };

        private static readonly HumanBodyBones[] Targets =
        {
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
        };

        /// <summary>
        /// Resolved once in Install and read on every prefix call; they are null when the host
        /// types or members are absent.
        /// </summary>
        private static FieldInfo AvatarRoot, AvatarAnimator, Settings, ItemName, Equipment;
        private static FieldInfo Moved, PiecesAvatar;
        private static Type PiecesType;
        private static ManualLogSource Log;

        internal static void Install(Assembly assembly, Version version, ManualLogSource log)
        {
            Log = log;
            // Only major 1, minor 3, build 1 passes; the revision part is not checked.
            if (version.Major != 1 || version.Minor != 3 || version.Build != 1)
            {
                log.LogInfo("Nordic bear paws fix applies to EnhancedValheimVRM 1.3.1 only; spring and package support retain the 1.x policy.");
                return;
            }
            Type animator = assembly.GetType("EnhancedValheimVRM.VrmAnimator", false);
            MethodInfo move = animator == null ? null : AccessTools.DeclaredMethod(animator, "MoveRigOntoAvatar", new[] { typeof(GameObject) });
            PiecesType = assembly.GetType("EnhancedValheimVRM.RiggedItemPieces", false);
            AvatarRoot = animator == null ? null : AccessTools.DeclaredField(animator, "_vrmGo");
            AvatarAnimator = animator == null ? null : AccessTools.DeclaredField(animator, "_vrmGoAnimator");
            Settings = animator == null ? null : AccessTools.DeclaredField(animator, "_vrmSettings");
            ItemName = animator == null ? null : AccessTools.DeclaredField(animator, "_rigItemName");
            Equipment = animator == null ? null : AccessTools.DeclaredField(animator, "_visEquipment");
            Moved = PiecesType == null ? null : AccessTools.DeclaredField(PiecesType, "Moved");
            PiecesAvatar = PiecesType == null ? null : AccessTools.DeclaredField(PiecesType, "Avatar");
            // The prefix is installed only when the method is a void instance method and every
            // field has the expected type; the pieces type must derive from Component so that
            // AddComponent can create it later.
            if (move == null || move.IsStatic || move.ReturnType != typeof(void) ||
                AvatarRoot?.FieldType != typeof(GameObject) || AvatarAnimator?.FieldType != typeof(Animator) ||
                ItemName?.FieldType != typeof(string) || Settings == null || Equipment == null ||
                PiecesType == null || !typeof(Component).IsAssignableFrom(PiecesType) ||
                Moved?.FieldType != typeof(List<Transform>) || PiecesAvatar?.FieldType != typeof(Animator))
            {
                log.LogWarning("Nordic bear paws fix inactive: expected equipment hooks unavailable. Other fixes remain active.");
                return;
            }
            new Harmony("local.valheim.vrm1springclonefix.darkurgepaws").Patch(move,
                prefix: new HarmonyMethod(typeof(BearPawsFix), nameof(BeforeMove)));
            log.LogInfo("Paws of the Bear attachment fix enabled for Dark Urge and Sigrid.");
        }

        /// <summary>
        /// Harmony supplies the patched object as __instance and the original argument by its name,
        /// rig; returning false suppresses the original MoveRigOntoAvatar.
        /// </summary>
        private static bool BeforeMove(object __instance, GameObject rig)
        {
            // Any other item, or a null name, falls through to the original method.
            if (!string.Equals(ItemName.GetValue(__instance) as string, "FistBjornClaw", StringComparison.Ordinal)) return true;
            GameObject avatarObject = AvatarRoot.GetValue(__instance) as GameObject;
            if (!IsSupportedAvatar(avatarObject)) return true;

            try
            {
                Animator animator = AvatarAnimator.GetValue(__instance) as Animator;
                Component pieces = rig == null ? null : rig.GetComponent(PiecesType);
                // If the pieces component already references this avatar's Animator, the rig was
                // attached on an earlier call, so both this code and the original are skipped.
                if (pieces != null && (Animator)PiecesAvatar.GetValue(pieces) == animator) return false;

                object settings = Settings.GetValue(__instance);
                object equipment = Equipment.GetValue(__instance);
                if (settings == null || equipment == null) return true;
                // PlayerVrmScale is read as a field if one exists, otherwise as a property; it
                // must box a float, or the original runs.
                FieldInfo scaleField = AccessTools.Field(settings.GetType(), "PlayerVrmScale");
                PropertyInfo scaleProperty = AccessTools.Property(settings.GetType(), "PlayerVrmScale");
                object boxedScale = scaleField != null ? scaleField.GetValue(settings) : scaleProperty?.GetValue(settings, null);
                FieldInfo bodyField = AccessTools.Field(equipment.GetType(), "m_bodyModel");
                SkinnedMeshRenderer body = bodyField?.GetValue(equipment) as SkinnedMeshRenderer;
                if (!(boxedScale is float scale) || body == null) return true;

                // Prepare returns null on any mismatch, so nothing has been changed yet when the
                // code falls back to the original here.
                AttachmentPlan plan = Prepare(avatarObject, animator, rig, body.bones, scale);
                if (plan == null)
                {
                    Log.LogWarning("Nordic bear paws fix skipped: item or avatar rig differs from the validated layout.");
                    return true;
                }
                // A non-null rig is guaranteed here because Prepare rejects a null rig.
                pieces = pieces != null ? pieces : rig.AddComponent(PiecesType);
                var moved = Moved.GetValue(pieces) as List<Transform>;
                if (moved == null) return true;
                plan.Apply(moved);
                // Recording the Animator after Apply is what makes the early check above skip
                // later calls for the same avatar.
                PiecesAvatar.SetValue(pieces, animator);
                // Vrm and Meta are non-null here because IsSupportedAvatar checked them.
                Log.LogInfo("Attached bear paws for " + avatarObject.GetComponent<Vrm10Instance>().Vrm.Meta.Name +
                    " with calibrated wrist axes and both upper-arm weights.");
                return false;
            }
            catch (Exception e)
            {
                Log.LogError("Nordic bear paws attachment could not be prepared: " + e);
                return true;
            }
        }

        /// <summary>
        /// True only for a root carrying a Vrm10Instance whose meta name is an ordinal match for
        /// one of the two listed names.
        /// </summary>
        public static bool IsSupportedAvatar(GameObject root)
        {
            Vrm10Instance instance = root == null ? null : root.GetComponent<Vrm10Instance>();
            return instance != null && instance.Vrm != null && instance.Vrm.Meta != null &&
                (string.Equals(instance.Vrm.Meta.Name, "Dark Urge", StringComparison.Ordinal) ||
                 string.Equals(instance.Vrm.Meta.Name, "Sigrid", StringComparison.Ordinal));
        }

        /// <summary>
        /// Only reads the scene; scale must be finite and greater than zero, and every failed check
        /// returns null.
        /// </summary>
        public static AttachmentPlan Prepare(GameObject root, Animator animator, GameObject rig,
            Transform[] bodyBones, float scale)
        {
            if (!IsSupportedAvatar(root) || animator == null || animator.avatar == null ||
                !animator.isHuman || rig == null || bodyBones == null || !Finite(scale) || scale <= 0f) return null;
            RuntimeGltfInstance gltf = root.GetComponent<RuntimeGltfInstance>();
            if (gltf == null) return null;

            // Bones are looked up by name, so a duplicate name makes the lookup ambiguous and
            // aborts.
            var rigBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform bone in rig.GetComponentsInChildren<Transform>(true))
            {
                if (rigBones.ContainsKey(bone.name)) return null;
                rigBones.Add(bone.name, bone);
            }
            SkinnedMeshRenderer[] renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The item must have exactly one skinned renderer, a mesh with the expected name and
            // vertex count, and a bone list and bind-pose list as long as the body's bone list.
            if (renderers.Length != 1) return null;
            SkinnedMeshRenderer item = renderers[0];
            Mesh mesh = item.sharedMesh;
            if (mesh == null || mesh.name != "BerserkerClaws" || mesh.vertexCount != 631 ||
                bodyBones.Length != 53 || item.bones.Length != bodyBones.Length || mesh.bindposes.Length != bodyBones.Length) return null;

            // palette[i] is the rig transform named like bodyBones[i], so mesh bone indices keep
            // the body's order; a missing name aborts.
            Transform[] palette = new Transform[bodyBones.Length];
            for (int i = 0; i < palette.Length; ++i)
                if (bodyBones[i] == null || !rigBones.TryGetValue(bodyBones[i].name, out palette[i])) return null;
            var sources = new Transform[Names.Length];
            for (int i = 0; i < Names.Length; ++i)
                if (!rigBones.TryGetValue(Names[i], out sources[i])) return null;

            var attachments = new List<Attachment>();
            for (int i = 0; i < Targets.Length; ++i)
            {
                // The source must appear in the palette, which means it is one of the mesh's
                // skinning bones.
                int source = Array.IndexOf(palette, sources[i]);
                Transform target = animator.GetBoneTransform(Targets[i]);
                if (source < 0 || target == null || !RestRotation(gltf, root.transform, target, out Quaternion targetRest))
                    return null;
                // The source bone's transform relative to the rig root.
                Matrix4x4 sourceWorld = rig.transform.worldToLocalMatrix * sources[i].localToWorldMatrix;
                Vector3 sourceScale = sourceWorld.lossyScale;
                Vector3 targetScale = target.lossyScale;
                // Requires near-uniform positive scale on both bones and no mirroring, so that the
                // matrix reduces to one rotation plus one scale.
                if (!PositiveUniform(sourceScale) || !PositiveUniform(targetScale) || sourceWorld.determinant <= 0f) return null;
                // Chosen so that targetRest * rotation equals the source's rotation relative to
                // the rig; once parented under the target in its rest pose, the source keeps its
                // rig-relative orientation.
                Quaternion rotation = Quaternion.Inverse(targetRest) * sourceWorld.rotation;
                if (!Finite(rotation.x) || !Finite(rotation.y) || !Finite(rotation.z) || !Finite(rotation.w)) return null;
                // Scale is divided by the target's lossy scale so the resulting world scale equals
                // source times avatar scale; for example, source 1, scale 1.2 and target 0.01 give
                // a local scale of 120 and a world scale of 1.2.
                attachments.Add(new Attachment
                {
                    Source = sources[i],
                    Target = target,
                    Rotation = rotation,
                    Scale = new Vector3(sourceScale.x * scale / targetScale.x,
                        sourceScale.y * scale / targetScale.y,
                        sourceScale.z * scale / targetScale.z)
                });
            }
            return new AttachmentPlan(item, root.transform, palette, attachments);
        }

        /// <summary>
        /// Walks from the bone up to the root and left-multiplies each recorded initial local
        /// rotation, giving the rest rotation relative to the root without the root's own rotation;
        /// it fails if the chain reaches null or a transform has no recorded state.
        /// </summary>
        private static bool RestRotation(RuntimeGltfInstance gltf, Transform root, Transform bone, out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            for (Transform current = bone; current != root; current = current.parent)
            {
                if (current == null || !gltf.InitialTransformStates.TryGetValue(current, out TransformState state)) return false;
                rotation = state.LocalRotation * rotation;
            }
            return true;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Every axis must be finite and above 1e-6, and x must be within 0.2% of both y and z; for
        /// example, (1, 1.001, 1) gives a difference of about 0.001 and passes.
        /// </summary>
        private static bool PositiveUniform(Vector3 scale)
        {
            return Finite(scale.x) && Finite(scale.y) && Finite(scale.z) &&
                scale.x > 1e-6f && scale.y > 1e-6f && scale.z > 1e-6f &&
                Mathf.Abs(scale.x / scale.y - 1f) < 0.002f &&
                Mathf.Abs(scale.x / scale.z - 1f) < 0.002f;
        }

        /// <summary>
        /// Holds the checked, precomputed results of Prepare; only Apply changes the scene.
        /// </summary>
        public sealed class AttachmentPlan
        {
            private readonly SkinnedMeshRenderer renderer;
            private readonly Transform avatarRoot;
            private readonly Transform[] palette;
            private readonly List<Attachment> attachments;

            internal AttachmentPlan(SkinnedMeshRenderer renderer, Transform avatarRoot,
                Transform[] palette, List<Attachment> attachments)
            {
                this.renderer = renderer;
                this.avatarRoot = avatarRoot;
                this.palette = palette;
                this.attachments = attachments;
            }

            /// <summary>
            /// Parents without keeping world position, so the zero local position puts each source
            /// on the target's pivot; moved gains each source at most once.
            /// </summary>
            public void Apply(List<Transform> moved)
            {
                foreach (Attachment attachment in attachments)
                {
                    attachment.Source.SetParent(attachment.Target, false);
                    attachment.Source.localPosition = Vector3.zero;
                    attachment.Source.localRotation = attachment.Rotation;
                    attachment.Source.localScale = attachment.Scale;
                    if (!moved.Contains(attachment.Source)) moved.Add(attachment.Source);
                }
                // The mesh now skins to the palette bones that follow the avatar;
                // updateWhenOffscreen makes Unity recompute the bounds every frame from the moving
                // bones.
                renderer.bones = palette;
                renderer.rootBone = avatarRoot;
                renderer.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Per-segment data: the rig bone, its humanoid parent, and the local rotation and scale
        /// set on the rig bone.
        /// </summary>
        internal sealed class Attachment
        {
            internal Transform Source, Target;
            internal Quaternion Rotation;
            internal Vector3 Scale;
        }
    }
}
