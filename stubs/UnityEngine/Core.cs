// Stand-in for the Unity engine (UnityEngine.dll): the maths types, Time and the
// GameObject/Component/MonoBehaviour/Transform object model that the plugin and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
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
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>The host advances the clock each frame; time may run faster than the wall.</summary>
    public static class Time
    {
        /// <summary>
        /// Unity's Time properties have no setter and the engine advances them; here the host sets
        /// them.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; }
    }

    public class Object
    {
        public string name = string.Empty;
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new List<Transform>();
        /// <summary>
        /// Unlike Unity, these are independent fields: setting one never updates the other, and
        /// neither follows the parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localPosition;
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public IEnumerator GetEnumerator() => _children.GetEnumerator();
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { name = name };
            transform.gameObject = this;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unlike Unity, no Awake or OnEnable runs on the new component.
            T c = new T { name = name, gameObject = this };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            // The GameObject's own Transform is not in this list, so GetComponent<Transform>()
            // gives null here, unlike Unity.
            foreach (Component c in _components) if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        Transform _own;
        public Transform transform => gameObject != null ? gameObject.transform : (_own ?? (_own = this as Transform ?? new Transform()));

        /// <summary>Calls the named method on this component, public or not, as the engine does for its messages.</summary>
        public void SendMessage(string methodName)
        {
            // Only this component is searched and a missing method is silently ignored. Unity's
            // SendMessage reaches every MonoBehaviour on the GameObject.
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }
}
