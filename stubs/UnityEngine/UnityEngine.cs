// Stand-in for the Unity engine (UnityEngine), not the engine: the members that the plugin and the other
// stand-ins call, with the engine's rules kept plain. An active object wakes its components as they are
// added; an inactive one (a prefab) wakes nobody and is not found; PlayerLoop.Frame is one frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_live.ToArray())
                foreach (Component c in go.m_components)
                    if (c is T) found.Add((T)(object)c);
            return found.ToArray();
        }

        // The clone gets the original's public fields; references to the original's own parts point at the clone's.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject clone = new GameObject(original.name + "(Clone)");
            clone.SetActive(false);
            Dictionary<Object, Object> map = new Dictionary<Object, Object> { { original, clone }, { original.transform, clone.transform } };
            foreach (Component c in original.m_components)
                if (!(c is Transform)) map[c] = clone.AddComponent(c.GetType());
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Key is Component)
                    foreach (FieldInfo f in kv.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        object v = f.GetValue(kv.Key);
                        Object part;
                        // Unity gives the clone its own copy of each serialized list and skips
                        // dictionaries, but here lists, dictionaries and other plain references
                        // are shared with the original.
                        f.SetValue(kv.Value, v is Object && map.TryGetValue((Object)v, out part) ? part : v);
                    }
            // The clone always wakes active here, even from an inactive original, while Unity's
            // clone keeps the original's active state.
            clone.SetActive(true);
            return clone;
        }

        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null || go.m_destroyed) return;
            go.SetActive(false);
            go.m_destroyed = true;
            // OnDestroy runs at once here, even on components that were never woken, while Unity
            // destroys at the end of the frame and calls OnDestroy only on objects that were once
            // active.
            foreach (Component c in go.m_components) c.Call("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_destroyed;
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_live.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return m_active; } }

        public void SetActive(bool value)
        {
            if (m_destroyed || value == m_active) return;
            m_active = value;
            if (!value) { s_live.Remove(this); return; }
            s_live.Add(this);
            foreach (Component c in m_components.ToArray()) c.Wake();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (m_active) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
    }

    public class Component : Object
    {
        private bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Call("Awake");
        }

        // The engine calls its messages (Awake, Update, ...) whatever their access, on the most derived class that has one.
        internal void Call(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        /// <summary>
        /// Position is a plain world value that a parent never moves, unlike Unity, where a child
        /// follows its parent.
        /// </summary>
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
        public Vector3 localScale = Vector3.one;
        public Transform parent;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = parent != null ? parent.lossyScale : Vector3.one;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            List<Collider> hits = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (Vector3.Distance(c.transform.position, position) <= radius) hits.Add(c);
            return hits.ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    // The engine's player loop: each call is one frame, FixedUpdate then Update on every live, enabled behaviour.
    public static class PlayerLoop
    {
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            // FixedUpdate runs once per frame and Start never runs, while Unity runs FixedUpdate
            // on a fixed step and calls Start before the first Update.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (Behaviour b in Object.FindObjectsOfType<Behaviour>())
                    if (b.enabled && b.gameObject.activeSelf) b.Call(message);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        // As in the engine, vectors closer than 1e-5 count as equal.
        public static bool operator ==(Vector3 a, Vector3 b) { return Distance(a, b) < 1e-5f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 && this == (Vector3)other; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
        public override string ToString() { return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")"; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static bool Approximately(float a, float b) { return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f); }
    }
}
