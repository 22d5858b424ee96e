// Stand-in for the Unity engine (UnityEngine): the log, written to the console and handed to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Log(string message, LogType type)
        {
            Console.WriteLine(type + ": " + message);
            logMessageReceived?.Invoke(message, Environment.StackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);

        /// <summary>Draws nothing: the stand-in has no renderer.</summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }
    }
}
