// Stand-in for the Unity engine's object model and frame: Object, GameObject, Component, Transform,
// MonoBehaviour messages, Instantiate and Destroy, Time, Resources, the player loop and scenes. The
// Engine class at the end is the host's handle on the frame, not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        // Every object not yet destroyed, in the order it was made.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string ownName = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public virtual string name { get => ownName; set => ownName = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override string ToString() => name;

        // Destroyed at the end of the frame.
        public static void Destroy(Object o) { if (o != null) Engine.Doomed.Add(o); }
        /// <summary>
        /// Destroy and DestroyImmediate here accept a Transform and take it off its object, whereas
        /// Unity refuses to destroy a Transform and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object o) { if (o != null) o.Dispose(); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        internal virtual void Dispose()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays);

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Live.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, turning an object off sends no OnDisable. Turning it back on sends
        /// OnEnable only to behaviours that have never woken, because Wake skips the rest.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            if (activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) Engine.Wake(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Inactive parents are searched too, while Unity's overload with no argument skips
        /// components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (Component component in Enumerable.Reverse(components.ToArray())) component.Dispose();
            base.Dispose();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Dispose()
        {
            if (destroyed) return;
            Engine.Retire(this);
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so setting it sends neither OnEnable nor OnDisable as Unity's
        /// property does. It only decides whether Start, Update and LateUpdate run.
        /// </summary>
        public bool enabled = true;
    }

    // Awake, OnEnable, Start, Update, LateUpdate and OnDestroy are found by name, as Unity does.
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 at = position, scale = lossyScale;
            Quaternion turn = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turn;
            localScale = newParent == null ? scale : Divide(scale, newParent.lossyScale);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform != null) point = parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (point - localPosition), localScale);
        }

        /// <summary>
        /// Only a direct child's exact name is matched here, while Unity's Find also follows paths
        /// such as a/b.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (Transform at = this; at != null; at = at.parentTransform)
                if (at == other) return true;
            return false;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        internal override void Dispose()
        {
            parentTransform?.children.Remove(this);
            base.Dispose();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        // Inactive objects and prefabs are found too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // A ScriptableObject passed here fails the cast to Component and throws, whereas
            // Unity's Instantiate copies it.
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Shell(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (parent != null)
            {
                if (worldPositionStays) copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                copy.transform.SetParent(parent, worldPositionStays);
            }
            if (copy.activeInHierarchy) Engine.Wake(copy);
            return (T)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.children)
                Shell(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Public and [SerializeField] fields are copied; references inside the copied tree point at
        // the copies, and [Serializable] plain objects are copied too.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            to.hideFlags = from.hideFlags;
            if (from is Behaviour behaviour) ((Behaviour)to).enabled = behaviour.enabled;
            for (Type type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        field.SetValue(to, Map(field.GetValue(from), map));
        }

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
                return copy;
            }
            if (value == null || value is string || value is Delegate || !value.GetType().IsClass || !value.GetType().IsSerializable) return value;
            // This is a shallow copy, so a copied List or nested serializable object shares its
            // inner lists and objects with the original. References kept in lists are not pointed
            // at the clones either, unlike Unity's deep copy of serialized data.
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
        }
    }

    /// <summary>The host's handle on the engine: runs frames and loads scenes. Not part of Unity's API.</summary>
    public static class Engine
    {
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Awake and OnEnable for every behaviour below that has not woken yet.
        internal static void Wake(GameObject root)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>()) Wake(component);
        }

        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awake) return;
            behaviour.awake = true;
            behaviours.Add(behaviour);
            Send(behaviour, "Awake");
            Send(behaviour, "OnEnable");
        }

        internal static void Retire(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !behaviour.awake) return;
            behaviours.Remove(behaviour);
            Send(behaviour, "OnDestroy");
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            // An exception in a script is printed and the frame goes on, as in Unity.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        private static bool Runs(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        private static void Each(string message)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour.started && Runs(behaviour)) Send(behaviour, message);
        }

        /// <summary>One frame: Start, the player loop's steps (Update, the PreLateUpdate steps with the animation), rendering, then the deferred destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (!behaviour.started && Runs(behaviour))
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            foreach (LowLevel.PlayerLoopSystem phase in LowLevel.PlayerLoop.current.subSystemList)
                foreach (LowLevel.PlayerLoopSystem step in phase.subSystemList)
                {
                    if (step.type == typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)) Each("Update");
                    else if (step.type == typeof(PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd))
                        foreach (Animator animator in Object.FindObjectsOfType<Animator>().Where(a => a.enabled)) animator.Animate();
                    else if (step.type == typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) Each("LateUpdate");
                    else step.updateDelegate?.Invoke();
                }
            RenderPipelineManager.Render(Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToList());
            while (Doomed.Count > 0)
            {
                Object[] now = Doomed.ToArray();
                Doomed.Clear();
                foreach (Object o in now) o.Dispose();
            }
        }

        /// <summary>Runs the game for the given seconds at 60 frames a second.</summary>
        public static void Run(float seconds)
        {
            for (int frames = Mathf.RoundToInt(seconds * 60f); frames > 0; frames--) Step(1f / 60f);
        }

        /// <summary>Unloads the scene's objects (not those kept by DontDestroyOnLoad or DontSave), builds the new one and fires sceneLoaded.</summary>
        public static void LoadScene(string name, Action build)
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.persistent
                         && (g.hideFlags & HideFlags.DontSave) == 0).ToList())
                root.Dispose();
            build?.Invoke();
            SceneManagement.SceneManager.Loaded(name);
        }

        /// <summary>Makes shaders available to Shader.Find, as the render pipeline does once it is loaded.</summary>
        public static void AddShaders(params string[] names) => Shader.Available.AddRange(names);
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        internal static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate) } } },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new[]
                {
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd) },
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate) },
                } },
            }
        };

        // The loop is handed out and taken back as a copy.
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = system.subSystemList.Select(Copy).ToArray();
            return system;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationEnd { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        internal static void Loaded(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}
