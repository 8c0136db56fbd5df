// Stand-in for the EnhancedValheimVRM mod's VRM import: a real .vrm cannot be imported here, so
// <name>.vrm holds a JSON description of the model, read as a DataContract, and Import builds
// the model's objects from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UniGLTF;
using UniGLTF.Utils;
using UnityEngine;
using UniVRM10;

namespace EnhancedValheimVRM
{
    /// <summary>
    /// Read deserializes the JSON with the simple dictionary format, so "humanoid" is a plain
    /// object mapping HumanBodyBones names to node names. Import creates the nodes in file order,
    /// so a node's parent must be listed before it. Renderers, colliders, groups and springs name
    /// their nodes. Groups point to colliders, and springs point to groups, by index into the lists
    /// built just before them.
    /// </summary>
    [DataContract]
    public sealed class ModelFile
    {
        [DataMember(Name = "name", IsRequired = true)] public string Name;
        [DataMember(Name = "nodes", IsRequired = true)] public NodeData[] Nodes;
        [DataMember(Name = "renderers")] public RendererData[] Renderers;
        [DataMember(Name = "humanoid")] public Dictionary<string, string> Humanoid;
        [DataMember(Name = "colliders")] public ColliderData[] Colliders;
        [DataMember(Name = "colliderGroups")] public GroupData[] ColliderGroups;
        [DataMember(Name = "springs")] public SpringData[] Springs;

        public static ModelFile Read(string path)
        {
            using (var stream = File.OpenRead(path))
                return (ModelFile)new DataContractJsonSerializer(typeof(ModelFile),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
        }

        /// <summary>
        /// Here the avatar is made straight from the bone map, whereas in Unity an Avatar has no
        /// public constructor and a human one is built through AvatarBuilder from a
        /// HumanDescription.
        /// </summary>
        public Avatar Avatar() => new Avatar((Humanoid ?? new Dictionary<string, string>())
            .ToDictionary(p => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), p.Key), p => p.Value));

        // An inactive scene root holding the model. Only an import with springs gets the spring
        // settings, the collider and joint values and the initial transform states; without,
        // the components are there with Unity's defaults, as on a 1.x clone.
        public GameObject Import(VRM10Object vrm, string rootName, bool withSprings)
        {
            var root = new GameObject(rootName);
            root.SetActive(false);
            var nodes = new Dictionary<string, Transform>();
            foreach (var node in Nodes)
            {
                var t = new GameObject(node.Name).transform;
                t.SetParent(node.Parent == null ? root.transform : nodes[node.Parent], false);
                t.localPosition = V(node.Position, 0);
                t.localRotation = node.Rotation == null ? Quaternion.identity
                    : new Quaternion(node.Rotation[0], node.Rotation[1], node.Rotation[2], node.Rotation[3]);
                t.localScale = V(node.Scale, 1);
                nodes.Add(node.Name, t);
            }
            var instance = root.AddComponent<Vrm10Instance>();
            instance.Vrm = vrm;
            var states = (IDictionary<Transform, TransformState>)root.AddComponent<RuntimeGltfInstance>().InitialTransformStates;
            foreach (var r in Renderers ?? new RendererData[0])
            {
                var bones = (r.Bones ?? new string[0]).Select(b => nodes[b]).ToArray();
                // The mesh gets only a vertex count, with every vertex at the origin and no
                // triangles, and each blend shape frame has all-zero deltas, where a real VRM
                // import carries the model's geometry and morph targets.
                var mesh = new Mesh { name = r.Mesh, vertices = new Vector3[r.Vertices],
                    bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray() };
                foreach (var shape in r.BlendShapes ?? new string[0])
                    mesh.AddBlendShapeFrame(shape, 100f, new Vector3[r.Vertices], null, null);
                var renderer = nodes[r.Node].gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.bones = bones;
                renderer.rootBone = bones.FirstOrDefault();
            }
            var colliders = new List<VRM10SpringBoneCollider>();
            foreach (var c in Colliders ?? new ColliderData[0])
            {
                var collider = nodes[c.Node].gameObject.AddComponent<VRM10SpringBoneCollider>();
                colliders.Add(collider);
                if (!withSprings) continue;
                collider.ColliderType = (VRM10SpringBoneColliderTypes)Enum.Parse(typeof(VRM10SpringBoneColliderTypes), c.Type ?? "Sphere");
                collider.Offset = V(c.Offset, 0);
                collider.Tail = V(c.Tail, 0);
                collider.Radius = c.Radius;
            }
            var groups = new List<VRM10SpringBoneColliderGroup>();
            foreach (var g in ColliderGroups ?? new GroupData[0])
            {
                var group = nodes[g.Node].gameObject.AddComponent<VRM10SpringBoneColliderGroup>();
                groups.Add(group);
                if (withSprings) group.Colliders = g.Colliders.Select(i => colliders[i]).ToList();
            }
            foreach (var s in Springs ?? new SpringData[0])
            {
                var joints = new List<VRM10SpringBoneJoint>();
                foreach (var j in s.Joints)
                {
                    var joint = nodes[j.Node].gameObject.AddComponent<VRM10SpringBoneJoint>();
                    joints.Add(joint);
                    if (!withSprings) continue;
                    joint.m_stiffnessForce = j.Stiffness;
                    joint.m_gravityPower = j.GravityPower;
                    joint.m_gravityDir = V(j.GravityDir, 0);
                    joint.m_dragForce = j.Drag;
                    joint.m_jointRadius = j.Radius;
                }
                if (withSprings)
                    instance.SpringBone.Springs.Add(new Vrm10InstanceSpringBone.Spring(s.Name)
                    {
                        Center = s.Center == null ? null : nodes[s.Center], Joints = joints,
                        ColliderGroups = (s.ColliderGroups ?? new int[0]).Select(i => groups[i]).ToList(),
                    });
            }
            if (withSprings)
            {
                instance.SpringBone.ColliderGroups = groups;
                foreach (var t in nodes.Values) states[t] = new TransformState(t.localPosition, t.localRotation);
            }
            return root;
        }

        private static Vector3 V(float[] values, float absent) =>
            values == null ? new Vector3(absent, absent, absent) : new Vector3(values[0], values[1], values[2]);
    }

    [DataContract]
    public sealed class NodeData
    {
        [DataMember(Name = "name", IsRequired = true)] public string Name;
        [DataMember(Name = "parent")] public string Parent;
        [DataMember(Name = "position")] public float[] Position;
        [DataMember(Name = "rotation")] public float[] Rotation;
        [DataMember(Name = "scale")] public float[] Scale;
    }

    [DataContract]
    public sealed class RendererData
    {
        [DataMember(Name = "node", IsRequired = true)] public string Node;
        [DataMember(Name = "mesh", IsRequired = true)] public string Mesh;
        [DataMember(Name = "vertices")] public int Vertices;
        [DataMember(Name = "bones")] public string[] Bones;
        [DataMember(Name = "blendShapes")] public string[] BlendShapes;
    }

    [DataContract]
    public sealed class ColliderData
    {
        [DataMember(Name = "node", IsRequired = true)] public string Node;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "offset")] public float[] Offset;
        [DataMember(Name = "tail")] public float[] Tail;
        [DataMember(Name = "radius")] public float Radius;
    }

    [DataContract]
    public sealed class GroupData
    {
        [DataMember(Name = "node", IsRequired = true)] public string Node;
        [DataMember(Name = "colliders", IsRequired = true)] public int[] Colliders;
    }

    [DataContract]
    public sealed class SpringData
    {
        [DataMember(Name = "name", IsRequired = true)] public string Name;
        [DataMember(Name = "center")] public string Center;
        [DataMember(Name = "joints", IsRequired = true)] public JointData[] Joints;
        [DataMember(Name = "colliderGroups")] public int[] ColliderGroups;
    }

    [DataContract]
    public sealed class JointData
    {
        [DataMember(Name = "node", IsRequired = true)] public string Node;
        [DataMember(Name = "stiffness")] public float Stiffness;
        [DataMember(Name = "gravityPower")] public float GravityPower;
        [DataMember(Name = "gravityDir")] public float[] GravityDir;
        [DataMember(Name = "drag")] public float Drag;
        [DataMember(Name = "radius")] public float Radius;
    }
}
