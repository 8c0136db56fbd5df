// Stand-in for UniVRM 1.0 and UniGLTF: the VRM instance with its spring-bone settings, the
// spring service the plugins hook, and the import-time transform states. The spring solving
// itself is not rebuilt.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniVRM10
{
    public sealed class VRM10ObjectMeta
    {
        public string Name;
    }

    // The imported model's data, shared by every instance of that model.
    public sealed class VRM10Object
    {
        public VRM10ObjectMeta Meta = new VRM10ObjectMeta();
    }

    public class Vrm10Instance : MonoBehaviour
    {
        public VRM10Object Vrm;
        public Vrm10InstanceSpringBone SpringBone = new Vrm10InstanceSpringBone();
        private Vrm10Runtime m_runtime;

        // Created on first use.
        public Vrm10Runtime Runtime => m_runtime ?? (m_runtime = new Vrm10Runtime(this));
    }

    public sealed class Vrm10Runtime
    {
        private readonly Vrm10Instance instance;

        internal Vrm10Runtime(Vrm10Instance instance)
        {
            this.instance = instance;
            ReconstructSpringBone();
        }

        // The joints the spring buffers were last built from.
        public IReadOnlyList<VRM10SpringBoneJoint> Joints { get; private set; }

        public void ReconstructSpringBone() =>
            Joints = instance.SpringBone.Springs.SelectMany(s => s.Joints).Where(j => j != null).ToList();
    }

    public sealed class Vrm10InstanceSpringBone
    {
        public List<VRM10SpringBoneColliderGroup> ColliderGroups = new List<VRM10SpringBoneColliderGroup>();
        public List<Spring> Springs = new List<Spring>();

        public sealed class Spring
        {
            public string Name;
            public Transform Center;
            public List<VRM10SpringBoneJoint> Joints = new List<VRM10SpringBoneJoint>();
            public List<VRM10SpringBoneColliderGroup> ColliderGroups = new List<VRM10SpringBoneColliderGroup>();

            public Spring(string name) { Name = name; }
        }
    }

    public class VRM10SpringBoneJoint : MonoBehaviour
    {
        public float m_stiffnessForce = 1.0f;
        public float m_gravityPower;
        public Vector3 m_gravityDir = new Vector3(0, -1, 0);
        public float m_dragForce = 0.4f;
        public float m_jointRadius = 0.02f;
    }

    public class VRM10SpringBoneColliderGroup : MonoBehaviour
    {
        public List<VRM10SpringBoneCollider> Colliders = new List<VRM10SpringBoneCollider>();
    }

    public enum VRM10SpringBoneColliderTypes { Sphere, Capsule }

    public class VRM10SpringBoneCollider : MonoBehaviour
    {
        public VRM10SpringBoneColliderTypes ColliderType;
        public Vector3 Offset;
        public Vector3 Tail;
        public float Radius;
    }
}

namespace UniVRM10.FastSpringBones.System
{
    // Steps the spring bones late in the frame; here the step does nothing but mark the hook.
    [DefaultExecutionOrder(11010)]
    public sealed class FastSpringBoneService : MonoBehaviour
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LateUpdate() { }
    }
}

namespace UniGLTF
{
    public class RuntimeGltfInstance : MonoBehaviour
    {
        private readonly Dictionary<Transform, Utils.TransformState> initial = new Dictionary<Transform, Utils.TransformState>();

        // The local poses at import; writable through IDictionary, as the importer fills it.
        public IReadOnlyDictionary<Transform, Utils.TransformState> InitialTransformStates => initial;
    }
}

namespace UniGLTF.Utils
{
    public readonly struct TransformState
    {
        public TransformState(Vector3 localPosition, Quaternion localRotation)
        {
            LocalPosition = localPosition;
            LocalRotation = localRotation;
        }

        public Vector3 LocalPosition { get; }
        public Quaternion LocalRotation { get; }
    }
}
