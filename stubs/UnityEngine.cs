// Stand-in for the Unity engine: only the members the plug-in calls, plus Frame.Run, which the
// example host and the tests call to run one frame. Nothing is rendered and there is no graphics
// device; objects, components, time, keys and the IMGUI box are kept for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt,
        Space, Return, Escape, Tab, Mouse0, Mouse1, Mouse2,
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft }

    public class Object
    {
        // Nothing here holds engine memory, so there is nothing to free.
        public static void Destroy(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        // Every object in the scene, in the order made, which is the order their scripts run.
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private readonly List<GameObject> children = new List<GameObject>();
        private GameObject parent;
        public string name;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public void SetParent(GameObject newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent.children.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // As in the engine, Awake runs while the component is added.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            return components.OfType<T>().Concat(children.SelectMany(child => child.GetComponentsInChildren<T>()))
                .ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            return GetComponent<T>() ?? parent?.GetComponentInParent<T>();
        }

        // Scripts' messages (Awake, Update, OnGUI) are private methods found by name.
        internal static void Call(object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() where T : class
        {
            return gameObject.GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        public T GetComponentInParent<T>() where T : class
        {
            return gameObject.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled
        {
            // Objects are never deactivated here, so only the component's own switch counts.
            get { return enabled; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>The host's step: one frame of the engine's loop.</summary>
    public static class Frame
    {
        public static void Run(float seconds, ICollection<KeyCode> pressed)
        {
            Input.held = Input.now;
            Input.now = new HashSet<KeyCode>(pressed);
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            GUI.Drawn.Clear();
            RunEach("Update");
            RunEach("OnGUI");
        }

        private static void RunEach(string message)
        {
            // Taken first, since a script may add components while it runs.
            List<MonoBehaviour> scripts = GameObject.All.SelectMany(found => found.components).OfType<MonoBehaviour>()
                .Where(script => script.enabled).ToList();
            foreach (MonoBehaviour script in scripts)
            {
                GameObject.Call(script, message);
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>A key listed in consecutive frames is held: down only in the first.</summary>
    public static class Input
    {
        internal static HashSet<KeyCode> now = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return now.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return now.Contains(key) && !held.Contains(key);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class QualitySettings
    {
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get
            {
                return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
            }
        }
    }

    public static class SystemInfo
    {
        // Nothing is rendered, so there is no graphics device and no vendor.
        public static Rendering.GraphicsDeviceType graphicsDeviceType
        {
            get { return Rendering.GraphicsDeviceType.Null; }
        }

        public static int graphicsDeviceVendorID
        {
            get { return 0; }
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }

        // No texture lives on a graphics device here.
        public IntPtr GetNativeTexturePtr()
        {
            return IntPtr.Zero;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static int RoundToInt(float value)
        {
            return (int)Math.Round(value, MidpointRounding.ToEven);
        }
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
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color white
        {
            get { return new Color { r = 1f, g = 1f, b = 1f, a = 1f }; }
        }
    }

    /// <summary>Only scaling is kept: the diagonal.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22;

        public static Matrix4x4 Scale(Vector3 scale)
        {
            return new Matrix4x4 { m00 = scale.x, m11 = scale.y, m22 = scale.z };
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        // A glyph's width and a line's height, as parts of the font size.
        private const float GlyphWidth = 0.6f;
        private const float LineHeight = 1.25f;

        public TextAnchor alignment;
        public int fontSize = 12;
        public bool richText;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            return new Vector2(
                lines.Max(line => line.Length) * fontSize * GlyphWidth + padding.left + padding.right,
                lines.Length * fontSize * LineHeight + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));

        /// <summary>The boxes drawn this frame, with the matrix each was drawn under.</summary>
        public static readonly List<(Rect position, string text, Matrix4x4 matrix)> Drawn =
            new List<(Rect, string, Matrix4x4)>();

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Drawn.Add((position, text, matrix));
        }
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    /// <summary>rect is in world units, which on a screen-space overlay canvas are pixels from the
    /// bottom left of the screen.</summary>
    public class RectTransform : Component
    {
        public Rect rect;

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = new Vector3(rect.x, rect.y, 0f);
            corners[1] = new Vector3(rect.x, rect.y + rect.height, 0f);
            corners[2] = new Vector3(rect.x + rect.width, rect.y + rect.height, 0f);
            corners[3] = new Vector3(rect.x + rect.width, rect.y, 0f);
        }
    }

    public static class RectTransformUtility
    {
        // Nothing is rendered, so no camera projects: world units are taken as screen pixels.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11 }
}
