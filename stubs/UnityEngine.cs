/*
 * Stand-in for the Unity engine, which is not rebuilt here: a scene of GameObjects with their
 * components, world-aligned box colliders and the two physics queries the plugin makes, and a
 * Resources folder that the host fills. Only what the plugin, the other stand-ins and the example
 * call is here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        internal Vector3 min => center - extents;
        internal Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = new Vector3(Math.Min(min.x, bounds.min.x), Math.Min(min.y, bounds.min.y), Math.Min(min.z, bounds.min.z));
            Vector3 high = new Vector3(Math.Max(max.x, bounds.max.x), Math.Max(max.y, bounds.max.y), Math.Max(max.z, bounds.max.z));
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public class Object
    {
        private static int lastId;
        private int id = ++lastId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        /// <summary>A clone of the original's components on a new object in the scene.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)") { layer = original.layer };
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.transform.localScale = original.transform.localScale;
            // Components are copied field by field, so a field that points to another component
            // still points to the original's until something such as Awake sets it again. Unity
            // rewires such references to the copy.
            foreach (Component component in original.components)
            {
                var copy = (Component)component.MemberwiseClone();
                copy.id = ++lastId;
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            foreach (MonoBehaviour behaviour in clone.components.OfType<MonoBehaviour>())
            {
                behaviour.RunAwake();
            }
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.Scene.SelectMany(gameObject => gameObject.GetComponents<T>()).ToArray();
    }

    public class GameObject : Object
    {
        /// <summary>Every object made and not destroyed, but for the prefabs kept in Resources.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Scene.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.RunAwake();
            return component;
        }

        public T GetComponent<T>() where T : Component => GetComponents<T>().FirstOrDefault();

        /// <summary>
        /// No child objects exist here, so this returns only the object's own components, while
        /// Unity also searches its children.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component => GetComponents<T>().ToArray();

        internal IEnumerable<T> GetComponents<T>() where T : Component => components.OfType<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the behaviour's own Awake, private or not, as the engine does.</summary>
        internal void RunAwake()
        {
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                ?.Invoke(this, null);
        }
    }

    /// <summary>A box, aligned to the world, around its object's position.</summary>
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box ignores rotation and localScale, unlike Unity's bounds, which follow both.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct LayerMask
    {
        private static readonly string[] Layers = { "Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public static class Physics
    {
        /// <summary>True when the line from start to end enters a collider that start is not inside.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Boxes(layerMask, queryTriggerInteraction).Any(box => !Overlap(box, new Bounds(start, Vector3.zero)) && Crosses(box, start, end));
        }

        /// <summary>
        /// orientation is ignored and the box stays aligned to the world, unlike in Unity.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Boxes(layerMask, queryTriggerInteraction).Any(other => Overlap(other, box));
        }

        private static IEnumerable<Bounds> Boxes(int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            GameObject.Scene.Where(gameObject => (layerMask & 1 << gameObject.layer) != 0)
                .SelectMany(gameObject => gameObject.GetComponents<Collider>())
                .Where(collider => collider.enabled && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                .Select(collider => collider.bounds);

        private static bool Overlap(Bounds a, Bounds b)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                if (a.min[axis] >= b.max[axis] || b.min[axis] >= a.max[axis])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The slab test: the part of the segment inside every axis' slab is not empty.</summary>
        private static bool Crosses(Bounds box, Vector3 start, Vector3 end)
        {
            float enter = 0f, leave = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float from = start[axis], step = end[axis] - from;
                if (step == 0f)
                {
                    if (from < box.min[axis] || from > box.max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (box.min[axis] - from) / step, t2 = (box.max[axis] - from) / step;
                enter = Math.Max(enter, Math.Min(t1, t2));
                leave = Math.Min(leave, Math.Max(t1, t2));
            }
            return enter <= leave;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out Object asset) ? asset as T : null;

        /// <summary>The host's part: keeps a prefab under its path, out of the scene.</summary>
        public static void Put(string path, GameObject prefab)
        {
            GameObject.Scene.Remove(prefab);
            Assets[path] = prefab;
        }
    }
}
