// Stand-in for the Unity engine (UnityEngine), which can't be had here: objects, game objects and
// components, transforms, bounds, colliders, the Find methods, Time, Application, Random and
// coroutines, with Frame.Step running one frame. Only the members that the plugin and the game
// stand-in call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = new(size.x / 2, size.y / 2, size.z / 2);
        }

        public void Expand(float amount) => extents += new Vector3(amount / 2, amount / 2, amount / 2);

        public bool Contains(Vector3 p) =>
            MathF.Abs(p.x - center.x) <= extents.x && MathF.Abs(p.y - center.y) <= extents.y && MathF.Abs(p.z - center.z) <= extents.z;
    }

    public class Object
    {
        // Every object not destroyed, in creation order.
        internal static readonly List<Object> live = new();

        bool destroyed;

        public string name { get; set; }

        public Object() => live.Add(this);

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy takes effect at once in this stub, removing the object and its components from
        /// the live list, while Unity delays destruction until after the current frame's update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            live.Remove(obj);
            obj.destroyed = true;
            if (obj is GameObject go)
                foreach (var c in go.components) Destroy(c);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            (c as MonoBehaviour)?.RunAwake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are searched too in this stub, unlike Unity, whose parameterless
        /// overload skips components on inactive game objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        Vector3 euler;

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        // Angles wrap into 0 to 360, as Unity keeps them.
        public Vector3 eulerAngles
        {
            get => euler;
            set => euler = new(Wrap(value.x), Wrap(value.y), Wrap(value.z));
        }

        public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }

        static float Wrap(float a) => float.IsFinite(a) ? (a % 360 + 360) % 360 : a;

        // Transforms carry no rotation or scale here, so local space is world space moved.
        public Vector3 TransformPoint(Vector3 local) => position + local;
        public Vector3 InverseTransformPoint(Vector3 world) => world - position;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
    }

    public class MonoBehaviour : Behaviour
    {
        readonly List<IEnumerator> coroutines = new();

        internal void RunAwake() => Invoke("Awake");

        internal void Invoke(string method) =>
            GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);

        /// <summary>
        /// The routine first advances at the next Frame.Step, after Update, unlike Unity, which
        /// runs it to its first yield at once; here every yielded value, whatever it is, waits
        /// exactly one frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            coroutines.Add(routine);
            return new Coroutine();
        }

        internal void StepCoroutines()
        {
            foreach (var routine in coroutines.ToArray())
                if (!routine.MoveNext())
                    coroutines.Remove(routine);
        }
    }

    public class Coroutine
    {
    }

    public static class Frame
    {
        public static event Action Ended;

        // One frame: Update on every live, active and enabled behaviour, then one step of each
        // running coroutine, then the input of this frame is cleared.
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
            // Only Update runs here: Start, OnEnable and LateUpdate are never called, while Unity
            // calls each of them.
            foreach (var b in behaviours) b.Invoke("Update");
            foreach (var b in behaviours) b.StepCoroutines();
            Ended?.Invoke();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Advances only by Frame.Step's deltaTime and can be set, unlike Unity, where it is
        /// read-only wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "persistent-data");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        static readonly System.Random rng = new();
        public static int Range(int min, int max) => rng.Next(min, max);
    }
}
