// Stand-in for Unity's engine: Debug logging to the console and Application settings and quitting.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { IPhonePlayer = 8, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Debug
    {
        static void Write(string prefix, object message) => Console.WriteLine(prefix + (message?.ToString() ?? "Null"));
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context argument is ignored and only the message is printed, unlike Unity, which
        /// uses it to point at that object in the Console.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogWarning(object message, Object context) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogError(object message, Object context) => Write("[Error] ", message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write("[Error] ", exception);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which shows the line in the Scene view;
        /// DrawRay below does the same.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-data");
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// Always reports LinuxPlayer, unlike Unity, which reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// The frame loop here advances time by a fixed 1/60 second per frame whatever this holds,
        /// unlike Unity, which paces frames by it.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        // The host or a test plays the player switching away from the game and back.
        public static void SetFocus(bool focused)
        {
            isFocused = focused;
            EngineRuntime.Broadcast("OnApplicationFocus", focused);
            EngineRuntime.Broadcast("OnApplicationPause", !focused);
        }

        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process keeps running; only the quit message is
        /// broadcast and QuitRequested is set, unlike Unity, which shuts the player down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            EngineRuntime.Broadcast("OnApplicationQuit", null);
            EngineRuntime.QuitRequested = true;
        }
    }
}
