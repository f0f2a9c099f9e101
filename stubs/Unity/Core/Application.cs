// Stand-in for Unity's Application: only the members the game calls.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    /// <summary>The running player: quitting, paths, version and the log event.</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static string version => PlayerLoop.Version;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "AlienGame_Data");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>A folder under the user's local application data, unless the host overrides it.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = PlayerLoop.PersistentDataPath
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AlienGame");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Asks the host to end with <paramref name="exitCode"/>; OnApplicationQuit is sent at the end of the frame.</summary>
        public static void Quit(int exitCode = 0) => PlayerLoop.RequestQuit(exitCode);

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
                try { h(condition, stackTrace, type); } catch (Exception e) { Console.Out.WriteLine(e); }
        }

        internal static void ResetAll() => logMessageReceived = null;
    }
}
