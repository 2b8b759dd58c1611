// Stand-in for UnityEngine (core): Object with its fake null, GameObject, Component, Transform, Behaviour,
// MonoBehaviour (coroutines), ScriptableObject, Resources, Time and Debug. Every live Object is kept in a registry
// (what FindObjectsOfType and Resources.FindObjectsOfTypeAll search); messages, destruction and cloning are run
// by FrameDriver (FrameDriver.cs), the stand-in's own frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id;
        private string _name = string.Empty;
        internal bool destroyed;
        internal bool keepOnLoad;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public string name
        {
            get => this is Component c && !(c.go is null) ? c.go._name : _name;
            set
            {
                if (this is Component c && !(c.go is null)) c.go._name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static void Destroy(Object obj, float t = 0f) => FrameDriver.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => FrameDriver.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.go;
            // Any object in a hierarchy marks its root here; Unity applies DontDestroyOnLoad only
            // to root GameObjects or their components and warns otherwise.
            if (!(go is null)) go.transform.root.go.keepOnLoad = true;
            else if (!(target is null)) target.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)FrameDriver.Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)FrameDriver.Clone(original, parent, instantiateInWorldSpace, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)FrameDriver.Clone(original, null, true, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)FrameDriver.Clone(original, parent, true, (position, rotation));

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => Live.OfType<T>().Where(o => InScene(o, includeInactive)).ToArray();

        public static Object[] FindObjectsOfType(Type type) => Live.Where(o => type.IsInstanceOfType(o) && InScene(o, false)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Scene objects: active ones (or all but prefabs with includeInactive); objects outside GameObjects count too.
        private static bool InScene(Object obj, bool includeInactive)
        {
            var go = obj as GameObject ?? (obj as Component)?.go;
            if (go is null) return !(obj is Component);
            return includeInactive ? !go.transform.root.go.isPrefab : go.activeInHierarchy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, isPrefab, building, dying;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && !isPrefab && !building && !dying && !destroyed
            && (transform.parentValue is null || transform.parentValue.go.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            FrameDriver.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType == typeof(RectTransform) ? EnsureRectTransform() : transform;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            // RequireComponent and DisallowMultipleComponent attributes are not honoured here,
            // unlike Unity.
            Attach(component);
            if (component is MonoBehaviour behaviour) FrameDriver.Refresh(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.go = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) FrameDriver.Behaviours.Add(behaviour);
        }

        // Unity turns the Transform into a RectTransform for UI components; the hierarchy and local values are kept.
        internal RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            var old = transform;
            var rect = new RectTransform { go = this, parentValue = old.parentValue, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rect.children.AddRange(old.children);
            foreach (var child in rect.children) child.parentValue = rect;
            if (!(old.parentValue is null)) old.parentValue.children[old.parentValue.children.IndexOf(old)] = rect;
            components[0] = rect;
            old.destroyed = true;
            Live.Remove(old);
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
                if (component is T match) return match;
            return default;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            // Subtree walks breadth-first, so results come level by level; Unity returns them
            // depth-first, which can change the first match GetComponentInChildren picks.
            foreach (var go in FrameDriver.Subtree(this))
                if (includeInactive || go.activeInHierarchy) found.AddRange(go.components.OfType<T>());
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; !(t is null); t = t.parentValue)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                var component = t.go.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        /// <summary>
        /// Only an exact name matches here; Unity also accepts a '/' path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    // World values come from the parent chain: world point = parent.TransformPoint(local point).
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root => parentValue is null ? this : parentValue.root;
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentValue is null ? inParent : parentValue.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parentValue is null ? point : parentValue.InverseTransformPoint(point);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(v.x, localScale.x), Divide(v.y, localScale.y), Divide(v.z, localScale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;
        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            for (var t = newParent; !(t is null); t = t.parentValue)
                if (ReferenceEquals(t, this)) return;
            Vector3 worldPosition = position, worldScale = lossyScale;
            var worldRotation = rotation;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            // No OnTransformParentChanged message is sent here, unlike Unity.
            FrameDriver.Refresh(go);
        }
    }

    public class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour behaviour) FrameDriver.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !(go is null) && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableSent, dying;
        public Coroutine StartCoroutine(IEnumerator routine) => FrameDriver.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, while Unity's CreateInstance
        /// calls both.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    // A running coroutine: its iterator, the frame it last ran in, and whether it has finished.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        internal int lastFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    // Advanced only by FrameDriver.Step; realtimeSinceStartup too, so the plugin's timers run deterministically.
    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error with an "Error: " prefix and no stack trace, rather than
        /// to Unity's log.
        /// </summary>
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
