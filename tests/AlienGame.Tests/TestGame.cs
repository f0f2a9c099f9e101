using System;
using System.IO;
using System.Linq;
using AlienGame.Core;
using AlienGame.Save;
using UnityEngine;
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
        public readonly string Folder;
        public readonly Host Host;
        readonly StringWriter output = new StringWriter();

        public TestGame(Action<SaveData> seed = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "aliengame-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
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
            for (int i = 0; i < limit && !condition(); i++) Host.Run(1);
            Assert.True(condition(), "condition not reached in " + limit + " frames");
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            SaveSystem.Directory = null;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
