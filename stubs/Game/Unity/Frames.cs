// Stand-in for Unity's player loop, Time, Input and KeyCode. Frames has no Unity counterpart: it
// is the host's part, what the example and the tests call to let frames pass.
//
//   Frames.Run(int frames = 1, float deltaSeconds = 1/60f)
//     For each frame: advances Time (frameCount, deltaTime, time, unscaledTime), lets the keys queued with Input.Press go down for this frame, then calls
//     Start once and Update on every enabled, live MonoBehaviour on an active game object
//     (private methods included), in the order the behaviours were made. Awake and OnEnable run
//     when a behaviour is added or its game object is activated, OnDisable when it stops, OnDestroy
//     when it is destroyed. As in Unity, an exception from any of these is logged to the console
//     (Debug.LogException) and the frame goes on with the next component; it is also kept in
//     Frames.Errors, for a test to read.
//   Frames.RunSeconds(float seconds, float deltaSeconds = 1/60f): as many frames as make the
//     time given.
//   Input.Press(key): the key goes down for the next frame (GetKeyDown and GetKey true in it).
//   Input.Hold(key) / Input.Release(key): the key is held (down at the next frame, then GetKey
//     stays true) until released, e.g. Shift held while another key is pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        /// <summary>Exceptions thrown by components while the frames ran, oldest first.</summary>
        public static readonly List<Exception> Errors = new();

        public static void Run(int frames = 1, float deltaSeconds = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaSeconds);
        }

        public static void RunSeconds(float seconds, float deltaSeconds = 1f / 60f)
            => Run(Math.Max(1, (int)Math.Ceiling(seconds / deltaSeconds - 1e-4)), deltaSeconds);

        private static void Step(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            var behaviours = Object.Live<MonoBehaviour>().ToList();
            foreach (var b in behaviours)
            {
                if (!Running(b) || b.started) continue;
                b.started = true;
                Lifecycle.Call(b, "Start");
            }
            foreach (var b in behaviours)
                if (Running(b) && b.started) Lifecycle.Call(b, "Update");
        }

        // A behaviour runs when it is alive, enabled and on an active game object; one never
        // brought to life (made on its own) is woken first.
        private static bool Running(MonoBehaviour b)
        {
            if (b.destroyed) return false;
            if (!b.running) Lifecycle.Sync(b);
            return b.running && !b.destroyed;
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }
    }

    /// <summary>Calls the Unity messages (Awake, OnEnable, Start, Update, ...) a behaviour declares.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new();

        private static MethodInfo Find(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var found)) return found;
            MethodInfo m = null;
            for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                      BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(type, name)] = m;
        }

        internal static void Call(Behaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Frames.Report(e); }
        }

        internal static void Sync(GameObject root)
        {
            foreach (var g in root.Tree().ToList())
                foreach (var b in g.components.OfType<Behaviour>().ToList())
                    Sync(b);
        }

        internal static void Sync(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.gameObject.activeInHierarchy)
            {
                if (b.running) { b.running = false; Call(b, "OnDisable"); }
                return;
            }
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.destroyed) return;
            if (b.enabled && !b.running) { b.running = true; Call(b, "OnEnable"); }
            else if (!b.enabled && b.running) { b.running = false; Call(b, "OnDisable"); }
        }

        internal static void Stop(Behaviour b)
        {
            if (b.running) { b.running = false; Call(b, "OnDisable"); }
            if (b.awoken) Call(b, "OnDestroy");
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }
    }

    public static class Input
    {
        private static HashSet<KeyCode> _pending = new(), _down = new();
        private static readonly HashSet<KeyCode> _held = new();

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && _down.Contains(key);
        public static bool GetKey(KeyCode key) => key != KeyCode.None && (_down.Contains(key) || _held.Contains(key));

        /// <summary>The key goes down for the next frame only.</summary>
        public static void Press(KeyCode key) => _pending.Add(key);

        /// <summary>The key goes down at the next frame and stays held until released.</summary>
        public static void Hold(KeyCode key)
        {
            _pending.Add(key);
            _held.Add(key);
        }

        public static void Release(KeyCode key) => _held.Remove(key);

        internal static void BeginFrame()
        {
            _down = _pending;
            _pending = new();
        }
    }

    public enum KeyCode
    {
        None,
        Backspace, Tab, Return, Escape, Space, Delete,
        Minus, Equals, Comma, Period, Slash, Semicolon, Quote, LeftBracket, RightBracket, Backslash, BackQuote,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }
}
