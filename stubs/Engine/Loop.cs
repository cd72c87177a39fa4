// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineHost), Time, Input and Screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The host's levers: the scene, the frame loop and the keyboard.</summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();

        internal static void QueueDestroy(Object target, float at) => doomed.Add((target, at));

        /// <summary>Destroys every object, clears the scene, resets Time and input.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Scene.Where(g => g.transform.parent is null).ToArray())
                go.DestroyNow();
            Scene.Clear();
            doomed.Clear();
            Time.Reset();
            Input.Reset();
            RenderTexture.active = null;
        }

        /// <summary>One frame: Time advances, Start, FixedUpdate (then the rigidbodies move), Update, LateUpdate,
        /// then the queued destructions.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (MonoBehaviour mb in Live().Where(b => !b.started))
            {
                mb.started = true;
                if (mb.isActiveAndEnabled)
                    mb.Send("Start");
            }
            // FixedUpdate is sent exactly once per frame here, whereas Unity runs it zero or more
            // times per frame so that it keeps to a fixed interval.
            Phase("FixedUpdate");
            foreach (Rigidbody body in Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()).ToArray())
                body.Simulate(Time.fixedDeltaTime);
            Phase("Update");
            Phase("LateUpdate");
            foreach ((Object target, float at) in doomed.ToArray())
                if (at <= Time.time)
                {
                    doomed.Remove((target, at));
                    Object.DestroyImmediate(target);
                }
            Input.EndFrame();
        }

        public static void PressKey(KeyCode key) => Input.Press(key);
        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        static List<MonoBehaviour> Live() => Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled && b.awoken && !b.retired).ToList();

        static void Phase(string message)
        {
            foreach (MonoBehaviour mb in Live().Where(b => b.started))
                if (mb.isActiveAndEnabled && !mb.destroyed)
                    mb.Send(message);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            timeScale = 1f;
        }

        internal static void Advance(float dt)
        {
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            // Each frame overwrites fixedDeltaTime with the scaled frame time, so FixedUpdate and
            // the rigidbody step use that frame's delta. In Unity, fixedDeltaTime stays at its set
            // interval and frames never change it.
            fixedDeltaTime = deltaTime;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static void Press(KeyCode key)
        {
            held.Add(key);
            pressed.Add(key);
        }

        internal static void Release(KeyCode key) => held.Remove(key);

        internal static void BeginFrame()
        {
            down.UnionWith(pressed);
            pressed.Clear();
        }

        internal static void EndFrame() => down.Clear();

        internal static void Reset()
        {
            held.Clear();
            pressed.Clear();
            down.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 in this stub, whereas Unity reports the real window
        /// or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
