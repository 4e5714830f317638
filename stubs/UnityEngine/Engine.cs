/*
 * Stand-in for Unity's engine services: simulated time (advanced by PlayerLoop.Step, so runs
 * repeat), key presses the host makes, the application, the screen, scenes and the resources the
 * game registered.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>True only in the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>Presses a key; it counts as down for the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        internal static void EndFrame() => Pressed.Clear();
    }

    public static class Application
    {
        public static string version { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static bool isQuitting { get; private set; }

        /// <summary>Closes the game: every behaviour gets OnApplicationQuit.</summary>
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true;
            PlayerLoop.Quit();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();

        /// <summary>Makes an asset loadable under a path, as the game's build does.</summary>
        public static void Register(string path, Object asset) => Registered[path] = asset;

        public static T Load<T>(string path) where T : Object =>
            Registered.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight,
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static string _active = "";

        public static Scene GetActiveScene() => new Scene { name = _active };

        /// <summary>Every root object not kept with DontDestroyOnLoad goes; then the scene is the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            PlayerLoop.LoadScene();
            _active = sceneName;
        }
    }
}
