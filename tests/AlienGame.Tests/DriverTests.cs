/*
 * Launches ten Player child processes from one shared xUnit class fixture, and they run at the
 * same time. Each run gets its own driver flag, frame budget and output path, a private data
 * folder, and the fake account server's URL. DriverRuns starts every run in its constructor, so
 * the runs overlap while the tests execute. Each test calls Result to block on only the run it
 * checks, then reads the exit code, console text, logs, screenshots or save files that run left
 * under the fixture folder. Dispose waits for all runs before it stops the server and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>
    /// Starts the built Player once per driver flag, all at the same time, each with its own data folder, `-frames N`
    /// and `-api-url` pointed at a local fake server, and keeps what each printed and its exit code.
    /// </summary>
    public sealed class DriverRuns : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) makes the folder unique to this
        /// fixture, so concurrent test sessions never write into the same place.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "aliengame-drivers-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One server serves every run, and each run receives its Url through -api-url. The last
        /// test inspects what the server recorded.
        /// </summary>
        public readonly AccountServer.Server Server = AccountTests.StartServer();
        /// <summary>
        /// Keyed by run name. Each task yields the exit code with stdout and stderr joined, or (-1,
        /// "timed out") when the child was killed.
        /// </summary>
        readonly Dictionary<string, Task<(int code, string output)>> runs = new Dictionary<string, Task<(int, string)>>();

        public DriverRuns()
        {
            // The folder must exist before any run starts, because the output paths handed to the
            // children sit inside it.
            Directory.CreateDirectory(Folder);
            // The number is the run's frame budget, sent as -frames. The Out path follows the
            // driver flag as its value.
            Start("smoke", 6000, "-smoke-scenes", Out("smoke.log"));
            Start("autopilot", 40000, "-autopilot", Out("ap"));
            Start("humanplay", 1700, "-humanplay", Out("hp"));
            Start("perf", 20000, "-perf-tour", Out("perf.log"), "-perf-scenes", "Title,Hub_UFO");
            Start("perfhub", 3000, "-perf-hub", Out("perfhub.txt"));
            Start("coop", 12000, "-cooptest-host", Out("coop/host.log"), "-online", "-profile", "hostp");
            Start("endless", 20000, "-endless-tour", Out("et"));
            Start("web", 20000, "-web-coop-shots", Out("web"));
            Start("ultra", 20000, "-ultra-shots", Out("ultra"), "-ultra-scenes", "Hub_UFO");
            // This run has no output file; its test reads the printed console text instead.
            Start("keys", 60, "-keyboard-bridge");
        }

        /// <summary>
        /// The children are given these paths and the tests read from them, so both sides agree on
        /// where files live.
        /// </summary>
        public string Out(string name) => Path.Combine(Folder, name);

        void Start(string name, int frames, params string[] args)
        {
            // Runs Player.dll through the dotnet host. Both streams are redirected so the test can
            // capture what the game prints.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            // The shared -api-url and -frames come after the driver's own arguments. ArgumentList
            // passes each item as a separate argument, so paths need no quoting.
            foreach (var a in args.Concat(new[] { "-api-url", Server.Url, "-frames", frames.ToString() })) psi.ArgumentList.Add(a);
            // Points XDG_DATA_HOME at a folder of its own for each run, so the concurrent runs
            // never share a data directory.
            psi.Environment["XDG_DATA_HOME"] = Out("data-" + name);
            // Task.Run lets the constructor return at once, so all ten children run at the same
            // time.
            runs[name] = Task.Run(async () =>
            {
                using var p = Process.Start(psi);
                // Both streams start draining before the wait. If they were read only after exit,
                // a child that fills a pipe buffer would block and never exit.
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                // Each child gets at most 60 seconds. Kill(true) also ends the child's
                // descendants.
                if (!p.WaitForExit(60000)) { p.Kill(true); return (-1, "timed out"); }
                // Stdout comes first and stderr is appended after it, so the two are not
                // interleaved.
                return (p.ExitCode, await stdout + await stderr);
            });
        }

        /// <summary>Waits for a run to end and gives its exit code and output.</summary>
        public (int code, string output) Result(string name) => runs[name].GetAwaiter().GetResult();

        public void Dispose()
        {
            // Waits for every run so that no child is still writing when the folder is deleted. A
            // failed run task is swallowed so the cleanup still happens.
            try { Task.WaitAll(runs.Values.ToArray()); } catch (AggregateException) { }
            // The server is stopped only after the children have ended.
            Server.Dispose();
            // If a file is still locked, the folder is left behind in the temp directory.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>The game's command-line drivers, each run as a child Player process.</summary>
    public class DriverTests : IClassFixture<DriverRuns>
    {
        readonly DriverRuns runs;

        public DriverTests(DriverRuns runs) { this.runs = runs; }

        /// <summary>
        /// Empty lines are dropped, so any index a test uses counts only non-empty lines.
        /// </summary>
        string[] Lines(string file) => File.ReadAllLines(runs.Out(file)).Where(l => l.Length > 0).ToArray();

        [Fact]
        public void SmokeScenesLoadsEveryBuildSceneThenDone()
        {
            Assert.Equal(0, runs.Result("smoke").code);
            var lines = Lines("smoke.log");
            Assert.Equal("scenes in build: 42", lines[0]);
            Assert.Matches(@"^OK 0 Title objects=\d+$", lines[1]);
            // Scene 41 sits at index 42 because the header line comes first.
            Assert.Matches(@"^OK 41 Mission12_Endless objects=\d+$", lines[42]);
            Assert.Equal(42, lines.Count(l => l.StartsWith("OK ")));
            Assert.Equal("DONE", lines.Last());
        }

        [Fact]
        public void AutopilotToursTitleHubAndMissionThenLogsDone()
        {
            Assert.Equal(0, runs.Result("autopilot").code);
            Assert.Matches(@"^---- DONE errors=\d+ warnings=\d+$", Lines("ap/autopilot_log.txt").Last());
            // Each file name doubles as the assert message, so a failure names the screenshot that
            // is missing.
            foreach (var shot in new[] { "00_title", "04_shop", "05_hub_spawn", "10_mission_start", "25_minigame_wifi", "29_results" })
                Assert.True(File.Exists(runs.Out("ap/" + shot + ".png")), shot);
            Assert.True(File.Exists(runs.Out("ap/save/alien_save.json")));
        }

        [Fact]
        public void HumanplayStartsSoloAndRecordsFrames()
        {
            Assert.Equal(0, runs.Result("humanplay").code);
            Assert.Contains("StartSinglePlayer -> True", File.ReadAllText(runs.Out("hp/humanplay_log.txt")));
            Assert.True(File.Exists(runs.Out("hp/save/alien_save.json")));
            Assert.NotEmpty(Directory.GetFiles(runs.Out("hp/frames"), "f*.jpg"));
        }

        [Fact]
        public void PerfTourMeasuresEachSceneThenDone()
        {
            Assert.Equal(0, runs.Result("perf").code);
            var lines = Lines("perf.log");
            Assert.Contains(lines, l => l.StartsWith("Title | "));
            Assert.Contains(lines, l => l.StartsWith("Hub_UFO | "));
            Assert.Equal("DONE", lines.Last());
        }

        [Fact]
        public void PerfHubWithoutTrophyRoomFailsWithCodeOne()
        {
            // This run is expected to fail. The file must hold exactly these two non-empty lines,
            // and the exit code must be 1.
            Assert.Equal(1, runs.Result("perfhub").code);
            Assert.Equal(new[] { "trophies=0", "FAIL no trophy room / camera" }, Lines("perfhub.txt"));
        }

        [Fact]
        public void CoopTestHostCreatesOnlineGameAndEndsWithDone()
        {
            // The code is not asserted to be 0 here. It is compared below with the failure count
            // in the final line.
            int code = runs.Result("coop").code;
            var lines = Lines("coop/host.log");
            Assert.Contains(lines, l => l.Contains("PASS online relay host created (private, code="));
            Assert.Contains(lines, l => l.Contains("PASS host player in hub"));
            Assert.Matches(@"DONE fails=\d+$", lines.Last());
            // The exit code says whether any check failed.
            Assert.Equal(lines.Last().EndsWith("DONE fails=0") ? 0 : 1, code);
            // After trimming, the join code file holds six characters, each an uppercase letter or
            // a digit.
            Assert.Matches("^[A-Z0-9]{6}$", File.ReadAllText(runs.Out("coop/joincode.txt")).Trim());
        }

        [Fact]
        public void EndlessTourShootsWardrobeSkins()
        {
            // The exit code is ignored. Only the four screenshots are checked.
            runs.Result("endless");
            foreach (var skin in new[] { "01_wardrobe_skin_leopard_print", "02_wardrobe_skin_zebra_print", "03_wardrobe_skin_molten", "04_wardrobe_skin_cosmic" })
                Assert.True(File.Exists(runs.Out("et/" + skin + ".png")), skin);
        }

        [Fact]
        public void WebCoopShotsStagesBothScenesThenDone()
        {
            Assert.Equal(0, runs.Result("web").code);
            var log = File.ReadAllText(runs.Out("web/web_coop_log.txt"));
            Assert.Contains("StartSinglePlayer -> True", log);
            Assert.Contains("loaded Mission11_Moon", log);
            Assert.DoesNotContain("EXC ", log);
            // TrimEnd drops the trailing newline so the last word of the log can be compared.
            Assert.EndsWith("DONE", log.TrimEnd());
        }

        [Fact]
        public void UltraShotsRendersOffRealisticAndUltra()
        {
            Assert.Equal(0, runs.Result("ultra").code);
            foreach (var look in new[] { "off", "realistic", "ultra" })
                Assert.True(File.Exists(runs.Out("ultra/Hub_UFO_player_" + look + ".png")), look);
            Assert.Equal("DONE", Lines("ultra/ultra_shots.log").Last());
        }

        [Fact]
        public void KeyboardBridgeIsForcedByFlag()
        {
            var (code, output) = runs.Result("keys");
            Assert.Equal(0, code);
            // Checks the captured console text, which is stdout followed by stderr.
            Assert.Contains("[KeyboardBridge] Using classic keyboard input (forced by command line)", output);
        }

        [Fact]
        public void ApiUrlPointsThePingAtTheGivenServer()
        {
            // Waits only for the smoke run. All runs share the server, so the 32-character
            // lowercase hex install id may have come from any of them.
            runs.Result("smoke");
            Assert.Contains(runs.Server.Installs.Keys, install => System.Text.RegularExpressions.Regex.IsMatch(install, "^[0-9a-f]{32}$"));
        }
    }
}
