/*
 * Stand-in for the Unity engine, not the engine itself: a GameObject/Transform hierarchy with
 * components, Instantiate as a deep clone, Destroy and the "destroyed equals null" rule, the
 * Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy messages and coroutines driven by
 * FramePump.Step, a simulated clock, audio clips held in memory, audio sources that record what
 * they play, and line casts against box colliders. Nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object? o) => o is null || o.destroyed;

        public static bool operator ==(Object? a, Object? b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        /// <summary>
        /// Equals compares references only, so a destroyed object does not Equals null here.
        /// Unity's Equals goes through the same null check as ==, so there it does.
        /// </summary>
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object? obj) => FramePump.ScheduleDestroy(obj);
        public static void DestroyImmediate(Object? obj) => FramePump.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject? go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of a child object is marked, which keeps the whole hierarchy. Unity accepts
            // only root objects and warns when given a child.
            if (go != null)
                go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = FramePump.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            FramePump.RemapAndWake(copy, map);
            return (T)map[original];
        }

        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt;() returns an empty
        /// array here. Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => FramePump.LiveObjects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components).OfType<T>().ToArray();

        internal Object CloneShallow()
        {
            // MemberwiseClone copies every field, private and unserialized ones included, so a
            // clone keeps caches and runtime state. Unity's Instantiate copies only serialized
            // fields and leaves the others as a new instance has them.
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.destroyed = false;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool persistent;

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            FramePump.LiveObjects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            FramePump.ChangeActive(this, () => active = value);
        }

        /// <summary>Used while cloning, before the copy has any behaviour to notify.</summary>
        internal void SetActiveSilently(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true)!;
            component.gameObject = this;
            components.Add(component);
            FramePump.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
        public Component? GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Subtree(includeInactive).SelectMany(go => go.components).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                yield break;
            yield return this;
            for (int i = 0; i < transform.childCount; i++)
            {
                foreach (GameObject go in transform.GetChild(i).gameObject.Subtree(includeInactive))
                    yield return go;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public Component? GetComponentInChildren(Type type, bool includeInactive)
            => gameObject.Subtree(includeInactive).SelectMany(go => go.components).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Inactive parents are searched too. Unity's GetComponentInParent skips components on
        /// inactive objects unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform? t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default!;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                    return;
                enabledField = value;
                if (awoken && gameObject.activeInHierarchy)
                    FramePump.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledField && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// An inactive object can start a coroutine here, and its first step runs at once. Unity
        /// refuses with an error when the object is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (routine.MoveNext())
                FramePump.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.stopped = true;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool stopped;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class Transform : Component
    {
        private Transform? parentField;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent
        {
            get => parentField;
            set => SetParent(value, true);
        }

        public Transform root => parentField == null ? this : parentField.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; localScale is left alone. Unity with
            // worldPositionStays also adjusts the scale to keep the world size.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void DetachChildForDestroy(Transform child) => children.Remove(child);

        /// <summary>Follows a path of direct child names separated by '/'.</summary>
        public Transform? Find(string path)
        {
            Transform? current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        public bool IsChildOf(Transform candidate)
        {
            for (Transform? t = this; t != null; t = t.parentField)
            {
                if (t == candidate)
                    return true;
            }
            return false;
        }

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentField == null ? inParent : parentField.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentField == null ? point : parentField.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>
    /// The player loop. Each Step advances the clock and runs Start, Update, coroutines, LateUpdate
    /// and then the destroys requested during the frame.
    /// </summary>
    public static class FramePump
    {
        internal static readonly List<GameObject> LiveObjects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new Dictionary<(Type, string), MethodInfo?>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in Behaviours())
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }

            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.started && b.isActiveAndEnabled)
                    Send(b, "Update");
            }

            foreach (Coroutine c in Coroutines.ToArray())
            {
                // Whatever the routine yields, it resumes on the next Step, so WaitForSeconds or a
                // nested routine does not wait as it does in Unity. Disabling the owner also ends
                // the coroutine here, while Unity stops it only when the object is deactivated or
                // the behaviour destroyed.
                if (c.stopped || c.owner.destroyed || !c.owner.isActiveAndEnabled || !c.routine.MoveNext())
                    Coroutines.Remove(c);
            }

            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.started && b.isActiveAndEnabled)
                    Send(b, "LateUpdate");
            }

            Object[] pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object obj in pending)
                DestroyNow(obj);
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime)
                Step(deltaTime);
        }

        /// <summary>Destroys every object, persistent ones included, and restarts the clock.</summary>
        public static void Reset()
        {
            foreach (GameObject go in LiveObjects.ToArray())
            {
                if (go.transform.parent == null)
                    DestroyNow(go);
            }
            PendingDestroy.Clear();
            Coroutines.Clear();
            Time.Restart();
        }

        /// <summary>Destroys the objects of the current scene, leaving those kept by DontDestroyOnLoad.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in LiveObjects.ToArray())
            {
                if (go.transform.parent == null && !go.persistent)
                    DestroyNow(go);
            }
        }

        private static MonoBehaviour[] Behaviours()
            => LiveObjects.SelectMany(go => go.components).OfType<MonoBehaviour>().ToArray();

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo? method))
            {
                for (Type? t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }

            if (method == null)
                return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"[Unity] Exception in {type.Name}.{message}: {e.InnerException}");
            }
        }

        internal static void Wake(Component component)
        {
            if (component is Behaviour b && !b.awoken && component.gameObject.activeInHierarchy)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.enabled && !b.destroyed)
                    Send(b, "OnEnable");
            }
        }

        internal static void ChangeActive(GameObject root, Action change)
        {
            GameObject[] subtree = root.Subtree(true).ToArray();
            bool[] before = subtree.Select(go => go.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < subtree.Length; i++)
            {
                if (before[i] == subtree[i].activeInHierarchy)
                    continue;
                foreach (Behaviour b in subtree[i].components.OfType<Behaviour>().ToArray())
                {
                    if (before[i])
                    {
                        if (b.awoken && b.enabled)
                            Send(b, "OnDisable");
                    }
                    else if (!b.awoken)
                    {
                        Wake(b);
                    }
                    else if (b.enabled)
                    {
                        Send(b, "OnEnable");
                    }
                }
            }
        }

        internal static void ScheduleDestroy(Object? obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
                PendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object? obj)
        {
            if (obj == null)
                return;

            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    DestroyNow(go.transform.GetChild(i).gameObject);
                foreach (Component c in go.components.ToArray())
                    DestroyComponent(c);
                go.transform.parent?.DetachChildForDestroy(go.transform);
                LiveObjects.Remove(go);
                go.destroyed = true;
            }
            else if (obj is Component component)
            {
                // Unity logs an error and leaves the Transform in place instead of throwing.
                if (component is Transform)
                    throw new InvalidOperationException("Destroying the transform component is not allowed.");
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabled && b.gameObject.activeInHierarchy)
                    Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveSilently(source.activeSelf);
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;

            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.CloneShallow();
                clone.gameObject = copy;
                if (clone is Behaviour b)
                {
                    b.awoken = false;
                    b.started = false;
                }
                copy.components.Add(clone);
                map[component] = clone;
            }

            for (int i = 0; i < source.transform.childCount; i++)
                CloneTree(source.transform.GetChild(i).gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// References into the cloned hierarchy are pointed at the copies; references to anything
        /// outside it stay as they were, as Unity does for serialized fields.
        /// </summary>
        internal static void RemapAndWake(GameObject copy, Dictionary<Object, Object> map)
        {
            Component[] cloned = copy.GetComponentsInChildren<Component>(true).Where(c => !(c is Transform)).ToArray();
            foreach (Component component in cloned)
            {
                for (Type? t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object? value = field.GetValue(component);
                        // Only fields holding one object or an Object array are remapped, so a
                        // List of objects still points into the source hierarchy. Unity remaps
                        // references in serialized lists too.
                        if (value is Object o && map.TryGetValue(o, out Object? mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                        else if (value is Object[] array)
                        {
                            var copyArray = (Object?[])Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                            for (int i = 0; i < array.Length; i++)
                                copyArray[i] = array[i] != null && map.TryGetValue(array[i], out Object? m) ? m : array[i];
                            field.SetValue(component, copyArray);
                        }
                    }
                }
            }

            foreach (Component component in cloned)
                Wake(component);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>Advances with the pumped frames, like time.</summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }

        internal static void Restart()
        {
            time = 0f;
            deltaTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
        }
    }

    public static class Random
    {
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (float)System.Random.Shared.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);

        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>Rotation whose forward axis is the given direction and whose up axis leans toward upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward vector leaves f, r and u all zero, so the trace is 0 and the first
            // three branches fail. In the last branch s2 is 2 and the result is (0, 0, 0.5, 0).
            // Unity returns identity for a zero vector and logs a message.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    /// <summary>Interleaved float samples kept in memory.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Fills the array from the given sample frame on; values past the end read as 0.</summary>
        public bool GetData(float[] target, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = Math.Max(0, Math.Min(target.Length, data.Length - start));
            Array.Copy(data, start, target, 0, count);
            Array.Clear(target, count, target.Length - count);
            return true;
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(source, 0, data, start, Math.Min(source.Length, data.Length - start));
            return true;
        }
    }

    /// <summary>Plays nothing aloud; it records each one-shot and when it started.</summary>
    public class AudioSource : Behaviour
    {
        public readonly List<(AudioClip clip, float startTime)> PlayedOneShots = new List<(AudioClip, float)>();
        public float maxDistance { get; set; } = 500f;

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null)
                PlayedOneShots.Add((clip, Time.time));
        }

        public bool isPlaying => PlayedOneShots.Any(p => p.clip != null && Time.time < p.startTime + p.clip.length);
    }

    public class AudioListener : Behaviour { }
    public class Canvas : Behaviour { }
    public class MeshFilter : Component { }
    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Tags are not looked at: main is the first enabled camera found. Unity returns the first
    /// enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform? rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>An axis-aligned box around the transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        /// <summary>Finds the nearest box collider on the segment whose layer is in the mask.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.MaxValue;
            Vector3 dir = end - start;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    continue;
                // The box ignores the object's rotation and scale. A Unity BoxCollider turns and
                // scales with its transform.
                Vector3 min = box.transform.position + box.center - box.size / 2f;
                Vector3 max = min + box.size;
                if (SegmentHitsBox(start, dir, min, max, out float t) && t < best)
                {
                    best = t;
                    hitInfo = new RaycastHit { collider = box, point = start + dir * t, distance = dir.magnitude * t };
                }
            }
            return best <= 1f;
        }

        private static bool SegmentHitsBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter)
        {
            // tEnter starts at 0, so a segment that starts inside a box hits it at distance 0.
            // Unity's casts do not detect a collider that their start point lies inside.
            tEnter = 0f;
            float tExit = 1f;
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i])
                        return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / dir[i], t2 = (hi[i] - origin[i]) / dir[i];
                tEnter = Math.Max(tEnter, Math.Min(t1, t2));
                tExit = Math.Min(tExit, Math.Max(t1, t2));
                if (tEnter > tExit)
                    return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    public class MaskableGraphic : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode>? sceneLoaded;

        /// <summary>
        /// A single load destroys the current scene's objects except those kept by
        /// DontDestroyOnLoad; the caller then builds the new scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The scene changes at once: objects are destroyed with their OnDestroy run, and
            // sceneLoaded fires before LoadScene returns. Unity finishes the load in a later
            // frame.
            if (mode == LoadSceneMode.Single)
                FramePump.UnloadScene();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}
