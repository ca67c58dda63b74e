// Stand-in for UnityEngine: only the members the plug-in and the example host call, plus one
// small frame loop that plays the engine's part (advances Time.time and calls Update).
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        public string name { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Destroys a behaviour, or every behaviour on a GameObject, calling OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { foreach (var c in go.Components.ToArray()) Destroy(c); return; }
            if (obj is not MonoBehaviour b || !MonoBehaviour.Live.Remove(b)) return;
            b.gameObject.Components.Remove(b);
            FrameLoop.Call(b, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; } = new Transform();
        public GameObject(string name) { this.name = name; }

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { name = name };
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.Live.Add(b);
            FrameLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.Find(c => c is T) as T;
    }

    public class Transform { public Vector3 position; }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }

    /// <summary>The engine's frame loop, for the example host and the tests.</summary>
    public static class FrameLoop
    {
        /// <summary>Advances game time by dt and calls Update on every live behaviour.</summary>
        public static void Step(float dt)
        {
            Time.time += dt;
            foreach (var b in MonoBehaviour.Live.ToArray()) Call(b, "Update");
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }

    public static class Time
    {
        /// <summary>Game time in seconds; the frame loop advances it, tests may set it.</summary>
        public static float time { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static int Range(int min, int max) => Rng.Next(min, max);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }
}
