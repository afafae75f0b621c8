// Stand-in for the Unity engine (not Unity's code): the engine's static state that the plug-in reads.
// GameLoop sets the clock and the screen; the example host and the tests set the rest.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Application
    {
        public static string productName { get; set; } = "Game";
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "2022.3.0f1";

        /// <summary>There is no desktop to hand the address to, so it is printed.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>Settable here, since it is the project's setting and there is no project.</summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        private static CursorLockMode s_lockState;
        private static bool s_visible = true;

        // The setters are patched with Harmony, so the JIT must not inline them into callers.
        public static CursorLockMode lockState
        {
            get { return s_lockState; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { s_lockState = value; }
        }

        public static bool visible
        {
            get { return s_visible; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { s_visible = value; }
        }
    }

    public static class GUI
    {
        public static int depth { get; set; }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
