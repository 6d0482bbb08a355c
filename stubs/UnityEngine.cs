/*
 * Plain stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem): the members FreeScale
 * calls, and Engine, which runs frames and unloads a scene as the engine would. GUI.Drawn keeps what
 * the last frame drew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, this one has no == override and no destruction, so nothing ever
    /// compares equal to null once created.
    /// </summary>
    public class Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal static readonly List<Component> Scene = new List<Component>();
        readonly List<Component> components = new List<Component>();

        // Sends Awake, then OnEnable, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Scene.Add(c);
            // Start is never sent, where Unity calls it before a component's first Update.
            Engine.Send(c, "Awake");
            Engine.Send(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }
    }

    public static class Engine
    {
        // One frame: the clock moves on by step, then every component gets Update, then OnGUI.
        public static void RunFrame(float step)
        {
            Time.unscaledTime += step;
            GUI.Drawn.Clear();
            foreach (var c in GameObject.Scene.ToList()) Send(c, "Update");
            // OnGUI comes once a frame here, while Unity calls it once per GUI event, at least for
            // layout and repaint.
            foreach (var c in GameObject.Scene.ToList()) Send(c, "OnGUI");
        }

        // Unloads the scene: every component gets OnDisable; the clock and input start again.
        public static void Reset()
        {
            foreach (var c in GameObject.Scene) Send(c, "OnDisable");
            GameObject.Scene.Clear();
            GUI.Drawn.Clear();
            Time.unscaledTime = 0f;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }

        internal static void Send(Component c, string message)
        {
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Moves only by RunFrame's steps, not by real time as in Unity.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Round(float f) { return (float)Math.Round(f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        // Equal within a millionth of the larger magnitude.
        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Math.Max(1e-6f * Math.Max(Abs(a), Abs(b)), float.Epsilon * 8f);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size, where Unity gives the window's.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static readonly List<(Rect Rect, string Text, Color Color)> Drawn = new List<(Rect, string, Color)>();

        /// <summary>
        /// Records the label instead of drawing it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add((position, text, style.normal.textColor)); }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public class KeyControl
    {
        public bool isPressed { get; set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl();
                return k;
            }
        }
    }

    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() { return value; }
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public Vector2Control scroll = new Vector2Control();
    }
}
