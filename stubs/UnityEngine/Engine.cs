// Stand-in for the Unity engine, which is not on this machine: the value types, a clock, keys and
// the mouse wheel that the host presses for one frame, the screen, the pointer, and game objects
// with their components. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum CursorLockMode { None, Locked }

    public enum HideFlags { None, HideAndDontSave }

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
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Vector2 position
        {
            get => new Vector2(x, y);
            set { x = value.x; y = value.y; }
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;

        /// <summary>
        /// Keeps only the scale, unlike Unity, whose Matrix4x4 holds all sixteen entries.
        /// </summary>
        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { scale = vector };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    // The host advances the clock; nothing else does.
    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
    }

    // Keys and the mouse wheel hold for one frame: the host presses them, runs the frame, then
    // calls EndFrame.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static void Press(KeyCode key) => Down.Add(key);

        public static void Scroll(float amount) => mouseScrollDelta = new Vector2(0f, amount);

        public static void EndFrame()
        {
            Down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 unless assigned, unlike Unity, where these give the real screen's
        /// size and can't be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // The name is copied once here, so a later rename of the game object leaves its
            // components behind, unlike Unity, where a component's name is its game object's name.
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            TryGetComponent(out T component);
            return component;
        }

        public bool TryGetComponent<T>(out T component) where T : Component
        {
            foreach (Component c in _components)
            {
                if (c is T found)
                {
                    component = found;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public sealed class Font : Object
    {
    }

    // No textures are drawn here: a texture only keeps its pixels.
    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>
        /// Does nothing, unlike Unity, where Apply uploads the set pixels to the graphics card.
        /// </summary>
        public void Apply()
        {
        }
    }

    // No assets are loaded here, so there are none to find.
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.Empty<T>();
    }
}
