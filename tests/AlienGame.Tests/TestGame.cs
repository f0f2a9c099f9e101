using System;
using System.IO;
using System.Linq;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityPlayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlienGame.Tests
{
    /// <summary>
    /// Starts the game through the Player host with its save and data folders in a fresh temporary folder,
    /// and records what the host prints.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        /// <summary>
        /// The account server's address while a test runs no server of its own: a free port on this machine, so
        /// the game's calls find nothing there and take their unreachable path.
        /// </summary>
        public static readonly string OfflineUrl;

        static TestGame()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            OfflineUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/api";
            probe.Stop();
        }

        public readonly string Folder;
        public readonly Host Host;
        readonly StringWriter output = new StringWriter();

        public TestGame(Action<SaveData> seed = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "aliengame-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            if (!AlienGame.Net.AccountService.BaseUrl.StartsWith("http://127.0.0.1:")) AlienGame.Net.AccountService.BaseUrl = OfflineUrl;
            PlayerLoop.PersistentDataPath = Folder;
            SaveSystem.Directory = Folder;
            if (seed != null)
            {
                var save = SaveSystem.CreateNew();
                seed(save);
                SaveSystem.Save(save);
            }
            Host = new Host(output);
            Host.Start();
        }

        public GameManager Game => GameManager.Instance;

        public string SavePath => Path.Combine(Folder, "alien_save.json");

        /// <summary>Runs a command and returns what it printed.</summary>
        public string Do(string command)
        {
            var sb = output.GetStringBuilder();
            int from = sb.Length;
            Host.Command(command);
            return sb.ToString(from, sb.Length - from);
        }

        public string Ui() => Do("ui");

        public string Scene() => Do("scene").Trim();

        public void Wait(int frames) => Host.Run(frames);

        /// <summary>Runs frames until the condition holds; fails after the limit.</summary>
        public void WaitUntil(Func<bool> condition, int limit = 1200)
        {
            for (int i = 0; i < limit && !condition(); i++)
            {
                Host.Run(1);
                // Frames run far faster than real time; the pause lets real work such as HTTP replies keep up.
                System.Threading.Thread.Sleep(1);
            }
            Assert.True(condition(), "condition not reached in " + limit + " frames");
        }

        /// <summary>Holds these mouse buttons down, none to let go, for the frames.</summary>
        public void Mouse(int frames, params MouseButton[] held)
        {
            var state = new MouseState();
            foreach (var b in held) state = state.WithButton(b);
            InputSystem.QueueStateEvent(UnityEngine.InputSystem.Mouse.current, state);
            Wait(frames);
        }

        /// <summary>Turns the player's view onto the middle of the object's collider, as moving the mouse would.</summary>
        public void Aim(Component target) => PlayerController.Instance.LookAt(target.GetComponentInChildren<Collider>().bounds.center);

        /// <summary>Looks at the object and presses E.</summary>
        public void Use(Component target)
        {
            Aim(target);
            Do("key E");
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            SaveSystem.Directory = null;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
