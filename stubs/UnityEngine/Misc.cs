// Stand-in for the rest of the Unity engine that the plugin touches: time, logging,
// application paths, animation, cloth, audio and keys. Devices are state the host sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (Application.logToConsole) Console.WriteLine("[" + type + "] " + text);
            // The stack trace handed to logMessageReceived is always an empty string here, where
            // Unity passes the stack trace of the logging call.
            Application.Raise(text, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Whether log lines are also printed; the host sets it.</summary>
        public static bool logToConsole = true;

        /// <summary>The game's StreamingAssets folder; the host sets it.</summary>
        public static string streamingAssetsPath { get; set; } = "";

        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static class Resources
    {
        /// <summary>Every live object and every object loaded from a bundle.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.All<T>().ToArray();
    }

    public class RuntimeAnimatorController : Object { }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        public bool fireEvents = true;
        private readonly Dictionary<string, object> m_parameters = new Dictionary<string, object>();

        /// <summary>
        /// Any parameter name is stored, with no check against a controller; Unity logs a warning
        /// for a parameter its controller lacks and keeps nothing.
        /// </summary>
        public void SetBool(string name, bool value) => m_parameters[name] = value;
        public void SetInteger(string name, int value) => m_parameters[name] = value;
        public bool GetBool(string name) => m_parameters.TryGetValue(name, out object v) && (bool)v;
        public int GetInteger(string name) => m_parameters.TryGetValue(name, out object v) ? (int)v : 0;
    }

    public class Cloth : Behaviour { }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        /// <summary>The selectable that has the UI focus.</summary>
        public static Selectable current { get; private set; }

        public void Select() => current = this;
    }
}
