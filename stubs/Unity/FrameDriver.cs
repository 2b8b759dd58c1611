// Stand-in for the Unity player loop (not Unity API): FrameDriver runs what the engine would. AddComponent and
// activation send Awake and OnEnable, Step runs one frame (Start before a behaviour's first Update, FixedUpdate,
// Update, coroutines, LateUpdate, end of frame), Destroy takes effect at the end of the frame (at once outside a
// frame, or after t seconds of game time) with OnDisable and OnDestroy, Instantiate clones hierarchies.
// Messages are the named instance methods found by reflection, walking base classes, as Unity does; an exception
// they throw is logged and kept in Errors, and the frame goes on. Extras for hosts and tests: Step, Run,
// ResetScene, MarkAsPrefab, Errors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameDriver
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> EndOfFrame = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> Timed = new List<KeyValuePair<float, Object>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool _inFrame;

        // Exceptions thrown by messages and coroutines, in order (Unity logs them and goes on).
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Step(float deltaTime = 0.02f)
        {
            _inFrame = true;
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var behaviours = Behaviours.ToArray();
            foreach (var b in behaviours)
            {
                if (b.destroyed || b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Send(b, "Start");
            }
            // FixedUpdate runs exactly once per Step whatever deltaTime is; Unity runs it zero or
            // more times per frame to keep a fixed timestep.
            SendAll(behaviours, "FixedUpdate");
            SendAll(behaviours, "Update");
            RunCoroutines();
            SendAll(behaviours, "LateUpdate");
            Input.EndFrame();
            InputSystem.Keyboard.EndFrame();
            _inFrame = false;
            while (EndOfFrame.Count > 0)
            {
                var pending = EndOfFrame.ToArray();
                EndOfFrame.Clear();
                foreach (var obj in pending) DestroyNow(obj);
            }
            var due = Timed.Where(entry => entry.Key <= Time.time).ToList();
            Timed.RemoveAll(entry => entry.Key <= Time.time);
            foreach (var entry in due) DestroyNow(entry.Value);
        }

        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (var i = 0; i < frames; i++) Step(deltaTime);
        }

        // A new scene: destroys every GameObject, ScriptableObject and other Object not marked with
        // DontDestroyOnLoad, the NavMesh surfaces and pending destroys, and releases all keys and the mouse.
        public static void ResetScene()
        {
            foreach (var obj in Object.Live.ToArray())
            {
                if (obj.destroyed) continue;
                var go = obj as GameObject ?? (obj as Component)?.go;
                if (go is null)
                {
                    if (!obj.keepOnLoad) DestroyNow(obj);
                }
                else if (ReferenceEquals(obj, go) && go.transform.parentValue is null && !go.keepOnLoad)
                {
                    DestroyNow(go);
                }
            }
            EndOfFrame.Clear();
            Timed.Clear();
            Coroutines.RemoveAll(co => co.owner.destroyed);
            AI.NavMesh.ClearSurfaces();
            Input.ReleaseAll();
            InputSystem.Keyboard.ReleaseAll();
            InputSystem.Mouse.current.SetDelta(Vector2.zero);
        }

        // Makes a GameObject a prefab asset: never active in the scene (no messages, not found by FindObjectsOfType,
        // GameObject.Find or Physics), found by Resources.FindObjectsOfTypeAll; Instantiate makes scene objects of it.
        // Mark it before adding components so that they get no Awake.
        public static void MarkAsPrefab(GameObject root)
        {
            root.isPrefab = true;
            Refresh(root);
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var all = new List<GameObject> { root };
            for (var i = 0; i < all.Count; i++) all.AddRange(all[i].transform.children.Select(child => child.go));
            return all;
        }

        // Brings every behaviour under root in line with its active state (Awake, OnEnable, OnDisable).
        internal static void Refresh(GameObject root)
        {
            foreach (var go in Subtree(root))
                foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray())
                    Refresh(behaviour);
        }

        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed || b.go is null) return;
            if (!b.awoken && !b.dying && b.go.activeInHierarchy)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.destroyed) return;
            }
            var enable = b.awoken && !b.dying && b.enabledValue && b.go.activeInHierarchy;
            if (enable == b.enableSent) return;
            b.enableSent = enable;
            Send(b, enable ? "OnEnable" : "OnDisable");
        }

        private static void SendAll(MonoBehaviour[] behaviours, string message)
        {
            foreach (var b in behaviours)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Send(b, message);
        }

        private static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                // The return value is dropped, so a Start or other message written as an
                // IEnumerator only creates an iterator that never runs; Unity runs such a Start as
                // a coroutine.
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
        }

        private static void Report(Exception exception)
        {
            Errors.Add(exception);
            Debug.LogException(exception);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            if (t > 0f) Timed.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (_inFrame) EndOfFrame.Add(obj);
            else DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = Subtree(go);
                    foreach (var g in all) g.dying = true;
                    var behaviours = all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
                    foreach (var b in behaviours) Refresh(b);
                    foreach (var b in behaviours)
                        if (b.awoken && !b.destroyed) Send(b, "OnDestroy");
                    go.transform.parentValue?.children.Remove(go.transform);
                    go.transform.parentValue = null;
                    foreach (var g in all)
                    {
                        foreach (var component in g.components) Retire(component);
                        Retire(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError($"Can't destroy Transform component of '{obj.name}'. Destroy the GameObject instead.");
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviour.dying = true;
                        Refresh(behaviour);
                        if (behaviour.awoken) Send(behaviour, "OnDestroy");
                    }
                    component.go?.components.Remove(component);
                    Retire(component);
                    break;
                default:
                    Retire(obj);
                    break;
            }
        }

        private static void Retire(Object obj)
        {
            obj.destroyed = true;
            Object.Live.Remove(obj);
            if (obj is MonoBehaviour behaviour) Behaviours.Remove(behaviour);
        }

        // Instantiate: a GameObject is cloned with its children and components (new instances of the same types whose
        // instance fields are copied, except [NonSerialized] and readonly ones); references to anything inside the
        // cloned hierarchy are re-pointed to the clone's. Awake and OnEnable run once the clone is complete.
        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3, Quaternion)? pose)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? (original as Component)?.go;
            if (source is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var root = CloneHierarchy(source, null, map);
            root.building = true;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.name = source.name + "(Clone)";
            if (!(parent is null)) root.transform.SetParent(parent, worldSpace);
            else if (!pose.HasValue) pose = (source.transform.position, source.transform.rotation);
            if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            root.building = false;
            Refresh(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, activeSelfValue = source.activeSelfValue };
            if (source.transform is RectTransform sourceRect) go.EnsureRectTransform().sizeDelta = sourceRect.sizeDelta;
            var t = go.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            t.parentValue = parent;
            parent?.children.Add(t);
            map[source] = go;
            map[source.transform] = t;
            foreach (var component in source.components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                go.Attach(copy);
                map[component] = copy;
            }
            foreach (var child in source.transform.children) CloneHierarchy(child.go, t, map);
            return go;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour behaviour) ((Behaviour)to).enabledValue = behaviour.enabledValue;
            for (var t = from.GetType(); t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    // Private fields without [SerializeField] are copied too, while Unity's
                    // Instantiate copies only serialized fields and leaves the others at their
                    // initial values.
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var clone) ? clone : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                // Any other reference, such as an instance of a plain serializable class or a
                // Dictionary, is shared with the original; Unity gives the clone its own copy of
                // serialized class fields.
                default:
                    return value;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            if (Advance(coroutine)) Coroutines.Add(coroutine);
            return coroutine;
        }

        // Runs a coroutine up to its next yield (each yield waits one frame); false once it has finished.
        private static bool Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            try
            {
                // Whatever the routine yields is ignored, so WaitForSeconds, WaitForEndOfFrame or
                // a nested coroutine all just wait one frame here, unlike Unity.
                if (co.routine.MoveNext()) return true;
            }
            catch (Exception e)
            {
                Report(e);
            }
            co.done = true;
            return false;
        }

        private static void RunCoroutines()
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                if (co.lastFrame != Time.frameCount) Advance(co);
            }
            Coroutines.RemoveAll(co => co.done);
        }
    }
}
