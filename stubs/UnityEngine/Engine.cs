// Stand-in for Unity: the player loop (Awake, Update, OnGUI, OnDestroy), time, screen and keyboard.
// Engine is the host's handle on it: the example and the tests run frames and press keys through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Time
    {
        public const float Step = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
    }

    public static class Engine
    {
        internal static readonly List<Object> s_doomed = new List<Object>();
        private static HashSet<KeyCode> _nextDown = new HashSet<KeyCode>(), _nextUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Once = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Pressed for the next frame, released on the one after.</summary>
        public static void Press(KeyCode key) { _nextDown.Add(key); Once.Add(key); }
        public static void Hold(KeyCode key) => _nextDown.Add(key);
        public static void Release(KeyCode key) => _nextUp.Add(key);

        /// <summary>What the last OnGUI pass showed, in order.</summary>
        public static IReadOnlyList<string> Screen => GUI.s_shown;

        /// <summary>The first enabled control with this text reports a click in the next pass.</summary>
        public static void Click(string text) => GUI.s_click = text.Trim();

        /// <summary>A press at the centre of the picture, a drag by dx and a release, over three frames.</summary>
        public static void Drag(float dx)
        {
            Vector2 at = GUI.s_picture.center;
            foreach (EventType type in new[] { EventType.MouseDown, EventType.MouseDrag, EventType.MouseUp })
                GUI.s_events.Enqueue(new Event { type = type, mousePosition = at, delta = new Vector2(type == EventType.MouseDrag ? dx : 0f, 0f) });
        }

        /// <summary>One frame: time moves on, then Update on every live behaviour, then one OnGUI pass, then the destroyed go.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.Step;
            Input.s_down = _nextDown;
            Input.s_up = _nextUp;
            _nextDown = new HashSet<KeyCode>();
            _nextUp = new HashSet<KeyCode>();
            Input.s_held.UnionWith(Input.s_down);
            Input.s_held.ExceptWith(Input.s_up);
            foreach (KeyCode k in Input.s_down.Where(Once.Remove).ToList()) _nextUp.Add(k);

            Send("Update");
            GUI.BeginPass();
            Send("OnGUI");
            GUI.EndPass();

            foreach (Object o in s_doomed.ToList()) Object.DestroyImmediate(o);
            s_doomed.Clear();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>The message to every live, enabled behaviour of an active object, as they stand when each one's turn comes.</summary>
        private static void Send(string message)
        {
            foreach (MonoBehaviour b in GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList())
                if (!b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        /// <summary>Awake, once, on each component of the active part of the tree.</summary>
        internal static void Wake(GameObject root)
        {
            foreach (GameObject g in root.Tree(false).ToList())
                foreach (Component c in g.m_components.Where(c => !c.m_awake).ToList())
                {
                    c.m_awake = true;
                    Call(c, "Awake");
                }
        }

        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal static FieldInfo[] ObjectFields(Type type)
        {
            if (Fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != typeof(Component); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => typeof(Object).IsAssignableFrom(f.FieldType)));
            return Fields[type] = list.ToArray();
        }
    }
}
