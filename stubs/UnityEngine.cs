// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro, UnityEngine.InputSystem): only
// what the scripts use, and an Engine class that runs them a frame at a time as Unity does. Nothing
// is drawn and no scene is loaded: the start builds the objects itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        // As in Unity, a destroyed object tests false.
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once here, calling OnDisable and OnDestroy before Destroy
        /// returns; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component part in gameObject.components.ToArray()) Destroy(part);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Call(component, "OnDisable");
                Engine.Call(component, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();

        /// <summary>
        /// The name is ignored here; Unity's constructor gives the object that name.
        /// </summary>
        public GameObject(string name = null) => Engine.objects.Add(this);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.Call(component, "Awake");
            if (component) Engine.Call(component, "OnEnable");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        // Runs the routine to its first yield; the engine steps it once a frame after that.
        public void StartCoroutine(IEnumerator routine)
        {
            // Yielded values are ignored, so every routine advances one step per frame, and a
            // yielded wait instruction does not wait as it would in Unity.
            if (routine.MoveNext()) Engine.coroutines.Add(routine);
        }
    }

    /// <summary>
    /// The engine's own part: runs frames and quits, calling the scripts' lifecycle methods by name.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>The key is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) => Input.next.Add(key);

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            (Input.down, Input.next) = (Input.next, Input.down);
            Input.next.Clear();
            foreach (MonoBehaviour behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours()) if (behaviour) Call(behaviour, "Update");
            foreach (IEnumerator routine in coroutines.ToArray()) if (!routine.MoveNext()) coroutines.Remove(routine);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours()) Call(behaviour, "OnApplicationQuit");
            foreach (GameObject gameObject in objects) Object.Destroy(gameObject);
            objects.Clear();
            coroutines.Clear();
        }

        static List<MonoBehaviour> Behaviours() => objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.WriteLine(message);
        public static void LogWarning(object message, Object context = null) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message, Object context = null) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { R, T }

    public static class Input
    {
        internal static HashSet<KeyCode> down = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// An out-of-range coordinate throws here, where Unity clamps or repeats it by the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Empty here; in Unity Apply uploads the pixels to the GPU, while this stub's GetPixel
        /// reads the array directly.
        /// </summary>
        public void Apply() { }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class SerializeField : Attribute { }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Component
    {
        public Texture texture;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : Component { }

    public class InputAction
    {
        public struct CallbackContext
        {
            readonly object value;

            /// <summary>For the start: a context holding one input value.</summary>
            public CallbackContext(object value) => this.value = value;

            public T ReadValue<T>() where T : struct => (T)value;
        }
    }
}
