// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): objects, components and the frame
// loop, with only the members the plugin, the example and the tests call. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public string name { get; set; }

        /// <summary>Destroys at once: a component gets its OnDestroy; a GameObject goes with its components and children.</summary>
        public static void Destroy(Object obj)
        {
            // Unity destroys at the end of the frame; this stub tears the object down during the
            // call, so OnDestroy has run and the very next line already sees the object as null.
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Component c in go._components.ToArray())
                {
                    Destroy(c);
                }
                foreach (Transform child in go.transform._children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                go.transform.SetParent(null, false);
            }
            else if (obj is Component component)
            {
                Engine.Send(component, "OnDestroy");
                component.gameObject._components.Remove(component);
                Engine.Live.Remove(component);
            }
            obj._destroyed = true;
        }

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// components when it is switched.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object and runs its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object; Unity holds back Awake until such an
            // object is first activated, and then also sends OnEnable.
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            transform ??= (Transform)c;
            _components.Add(c);
            Engine.Live.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal bool _started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position stays a plain world value whatever the
            // parent; Unity adjusts the local position so that the world one is kept when it is
            // true.
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>The engine's part of a frame, played by the host: the example or a test.</summary>
    public static class Engine
    {
        /// <summary>Every live component, in the order it was added.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of the given length: the clock advances, then each live component on an active object gets Start once, and Update.</summary>
        public static void RunFrame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            foreach (string message in new[] { "Start", "Update" })
            {
                foreach (Component c in Live.ToArray())
                {
                    if (c == null || !c.gameObject.activeInHierarchy || (message == "Start" && c._started))
                    {
                        continue;
                    }
                    c._started = true;
                    Send(c, message);
                }
            }
        }

        /// <summary>Destroys every object and sets the clock back to 0, for a new session.</summary>
        public static void Clear()
        {
            foreach (Component c in Live.ToArray())
            {
                Object.Destroy(c.gameObject);
            }
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        /// <summary>Calls the named message where the component's class, or a base class, declares it.</summary>
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Messages[(type, message)] = method;
            }
            method?.Invoke(c, null);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);

        /// <summary>Eases between from and to with the cubic 3t² - 2t³.</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The screen size, set by the host.</summary>
    public static class Screen
    {
        /// <summary>
        /// Settable here so that a host can change the size; in Unity these report the real screen
        /// and cannot be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>From min up to but not including max.</summary>
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Material : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
        }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
}
