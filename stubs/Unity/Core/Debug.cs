// Stand-in for Unity's Debug: only the members the game calls.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Writes to the console and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) => LogException(exception, null);

        /// <summary>
        /// The context object is ignored in this stub; in Unity it names the object that the logged
        /// message refers to.
        /// </summary>
        public static void LogException(Exception exception, Object context)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            lock (gate) Console.Out.WriteLine(text + Environment.NewLine + exception.StackTrace);
            Application.Raise(text, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            lock (gate) Console.Out.WriteLine(text);
            Application.Raise(text, "", type);
        }
    }
}
