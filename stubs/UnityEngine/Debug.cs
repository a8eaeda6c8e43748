// Stand-in for Unity's UnityEngine.Debug and UnityEngine.Application: log to stderr, raise logMessageReceived, app settings from the environment.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().FullName + ": " + e.Message, e.StackTrace ?? "");

        static void Write(LogType type, object message, string stack)
        {
            string text = message?.ToString() ?? "Null";
            string tag = type == LogType.Log ? "Log" : type == LogType.Warning ? "Warning" : "Error";
            Console.Error.WriteLine("[" + tag + "] " + text + (type == LogType.Exception ? "\n" + stack : ""));
            Application.Raise(text, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string c, string s, LogType t)
        {
            try { logMessageReceived?.Invoke(c, s ?? (logMessageReceived != null ? Environment.StackTrace : ""), t); }
            catch (Exception e) { Console.Error.WriteLine("[Error] log handler: " + e); }
        }

        static string persistent;
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    // The path comes from DW_PERSISTENT or a local persistent folder, not from
                    // Unity's per-user application data directory.
                    var p = Environment.GetEnvironmentVariable("DW_PERSISTENT");
                    persistent = Path.GetFullPath(string.IsNullOrEmpty(p) ? "persistent" : p);
                    Directory.CreateDirectory(persistent);
                }
                return persistent;
            }
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "DragonWars_Data");
        public static string version => Environment.GetEnvironmentVariable("DW_VERSION") is string v && v != "" ? v : "1.0.0";
        /// <summary>
        /// In this stub, platform is always WindowsPlayer and isEditor and isBatchMode are always
        /// false, while Unity reports what is actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static void Quit() => Runtime.QuitRequested = true;
        /// <summary>
        /// The address is only logged here; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }
}
