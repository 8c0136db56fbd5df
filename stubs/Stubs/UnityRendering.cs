// Stand-in for Unity's renderers, meshes and animator (UnityEngine.dll): the state the plugins
// read and write. Nothing is drawn or animated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public sealed class Mesh : Object
    {
        private readonly List<string> shapes = new List<string>();

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int vertexCount => vertices.Length;
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int blendShapeCount => shapes.Count;

        public string GetBlendShapeName(int index) => shapes[index];

        // The deltas are not kept: nothing is drawn.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices,
            Vector3[] deltaNormals, Vector3[] deltaTangents) => shapes.Add(shapeName);
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest,
        Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm,
        LeftHand, RightHand
    }

    // A humanoid avatar: which node of the model plays each human bone.
    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> human;

        /// <summary>
        /// Unity's Avatar has no public constructor and is built through AvatarBuilder. Here the
        /// map from human bone to node name is passed in directly.
        /// </summary>
        public Avatar(Dictionary<HumanBodyBones, string> humanBones) { human = humanBones; }

        public bool isHuman => human.Count > 0;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            avatar != null && avatar.human.TryGetValue(bone, out var node)
                ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == node) : null;
    }
}
