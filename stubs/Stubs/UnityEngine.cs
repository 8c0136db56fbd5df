// Stand-in for the Unity engine's object model (UnityEngine.dll): objects, components,
// activation, Unity's messages by name, the transform hierarchy and one call that runs a frame.
// Nothing is rendered; only the members the plugins and the stand-in game call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        // Unity destroys at the end of the frame; here it happens at once. A transform goes only
        // with its object.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj is Transform) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.Remove(c);
            else obj.destroyed = true;
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        private static bool Alive(Object obj) => !(obj is null) && !obj.destroyed;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        private bool awake;
        internal bool running;

        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; Refresh(); }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        // Sends Awake once the object is active, then OnEnable or OnDisable when the running
        // state changes.
        internal void Refresh()
        {
            if (destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awake)
            {
                awake = true;
                Engine.Send(this, "Awake");
            }
            bool run = active && isEnabled && !destroyed;
            if (run == running) return;
            running = run;
            Engine.Send(this, run ? "OnEnable" : "OnDisable");
        }

        /// <summary>
        /// No OnDestroy is sent here or anywhere in this stub, unlike Unity, which sends OnDestroy
        /// to a destroyed behaviour whose object had been active.
        /// </summary>
        internal void Stop()
        {
            if (running) { running = false; Engine.Send(this, "OnDisable"); }
            destroyed = true;
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Roots.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake and OnEnable run at once on an active object, else on activation.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as Behaviour)?.Refresh();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Engine.Tree(this).Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();

        internal void Remove(Component component)
        {
            if (component is Behaviour behaviour) behaviour.Stop();
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            var tree = Engine.Tree(this).ToList();
            foreach (var go in tree)
                foreach (var behaviour in go.components.OfType<Behaviour>().ToList()) behaviour.Stop();
            transform.SetParent(null, false);
            Engine.Roots.Remove(this);
            foreach (var go in tree)
            {
                foreach (var component in go.components) component.destroyed = true;
                go.destroyed = true;
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        internal Transform() { }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !(t is null); t = t.parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>
        /// Nothing stops a transform from being parented under itself or one of its own children,
        /// unlike Unity, which refuses such a parent and logs an error.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentTransform is null) Engine.Roots.Remove(gameObject);
            else parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent is null) Engine.Roots.Add(gameObject);
            else newParent.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var scale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.Refresh(gameObject);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent is null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent is null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// Only components on objects in the scene tree are found here, so GameObjects, meshes and
    /// other non-component objects never show up. Unity returns those too, assets included.
    /// </summary>
    public static class Resources
    {
        // Inactive objects are found too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.Roots.ToArray().SelectMany(r => r.GetComponentsInChildren<T>(true)).ToArray();
    }

    // Stand-in for the scene and the player loop.
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly ManualLogSource Log = new ManualLogSource("Unity");
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Advances Time and sends LateUpdate to every active, enabled behaviour in
        // DefaultExecutionOrder order.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // Only LateUpdate is sent: Start, Update and FixedUpdate never run in this stub.
            // Unity's player loop sends Start before a behaviour's first Update and sends Update
            // every frame.
            var due = Roots.ToArray().SelectMany(r => r.GetComponentsInChildren<Behaviour>(false))
                .Where(b => b.isActiveAndEnabled && Message(b.GetType(), "LateUpdate") != null)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();
            foreach (var behaviour in due)
                if (behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
        }

        // Unloads the scene: every object is destroyed.
        public static void Clear()
        {
            foreach (var root in Roots.ToArray()) Object.Destroy(root);
        }

        internal static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.children.ToArray())
                foreach (var g in Tree(child.gameObject)) yield return g;
        }

        internal static void Refresh(GameObject go)
        {
            foreach (var g in Tree(go).ToList())
                foreach (var behaviour in g.components.OfType<Behaviour>().ToList()) behaviour.Refresh();
        }

        // Unity's messages are found by name, private ones included; an exception is logged and
        // the frame goes on.
        internal static void Send(Behaviour behaviour, string message)
        {
            var method = Message(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e)
            {
                Log.LogError(message + " of " + behaviour.GetType().Name + " on " + behaviour.name + " failed: " + e.InnerException);
            }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = found;
        }
    }
}
