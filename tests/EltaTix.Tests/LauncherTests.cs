/*
 * Runs the built launcher, EltaTix.exe, under mono with command-line arguments, then checks its
 * exit code, its stderr, the state files, the controller log and the engine's HTTP answers. Each
 * test gets its own state folder. Control records every port it touches, so Dispose can send
 * --stop for each of them before deleting the state folder and any copied output folders. Tests
 * that need a broken install work on a copy made by CopyOutput, so the shared output is left
 * intact. Run gives the launcher up to a minute to exit, and Get returns null instead of throwing
 * when nothing answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// --stop ends every node running from the output's node/node.exe, whatever its port, so tests
// that start engines from one output folder must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaTix.Tests
{
    /// <summary>
    /// Runs the built launcher under mono as a user does, each test on its own port and state folder.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        // tests/EltaTix.Tests/bin/CONFIG/net10.0 -> src/bin/CONFIG/net48
        private static readonly string Output = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder, passed as
        /// --state-dir, for its state files and logs.
        /// </summary>
        private readonly string stateDir = Directory.CreateTempSubdirectory("eltatix-state-").FullName;
        /// <summary>
        /// Folders that Dispose deletes recursively; CopyOutput and the window test add to this
        /// list.
        /// </summary>
        private readonly List<string> tempDirs = new List<string>();
        /// <summary>
        /// Only ports registered through Control end up here, so engines started by calling Run
        /// directly are not stopped at disposal.
        /// </summary>
        private readonly List<int> ports = new List<int>();

        public void Dispose()
        {
            // Stops the engines before their folders are deleted; each stop still goes through
            // Run's one-minute exit assertion.
            foreach (var port in ports) Run(Output, "--stop", "--port", port.ToString(), "--state-dir", stateDir);
            // The state folder is added last, after the stop calls that read its state files have
            // run.
            tempDirs.Add(stateDir);
            foreach (var dir in tempDirs) Directory.Delete(dir, true);
        }

        [Fact]
        public void SelfTest_PassesOnTheBuiltOutput()
        {
            Assert.Equal(0, Run(Output, "--self-test").Code);
        }

        [Fact]
        public void SelfTest_FailsOnAMissingOrUndecodableFile()
        {
            // The copy has a node folder but no node.exe in it.
            var missing = CopyOutput(withNode: false);
            var result = Run(missing, "--self-test");
            Assert.Equal(1, result.Code);
            Assert.Contains("Missing required Privavia runtime file: " + Path.Combine(missing, "node", "node.exe"), result.Error);

            var broken = CopyOutput();
            // The file still exists but can no longer be decoded as an image.
            File.WriteAllText(Path.Combine(broken, "privavia-logo.png"), "not an image");
            result = Run(broken, "--self-test");
            Assert.Equal(1, result.Code);
            Assert.Contains("Privavia branding self-test failed", result.Error);
        }

        [Fact]
        public void Start_BringsUpAHealthyEngine()
        {
            Assert.Equal(0, Control("--start", 4791).Code);
            // The health endpoint answers with JSON naming the service, and the root path serves
            // an HTML page.
            Assert.Contains("\"service\":\"privavia-local-agent\"", Get(4791, "api/health"));
            Assert.Contains("<html", Get(4791, ""));
        }

        [Fact]
        public void Start_TracksThePortsEngineAndReusesIt()
        {
            Assert.Equal(0, Control("--start", 4792).Code);
            // The PID is read from the port's state file and must belong to a live process.
            var pid = StatePid(4792);
            Assert.False(Process.GetProcessById(pid).HasExited);
            // A second --start on the same port succeeds and leaves the same PID in the state
            // file, so the running engine is reused rather than replaced.
            Assert.Equal(0, Control("--start", 4792).Code);
            Assert.Equal(pid, StatePid(4792));
        }

        [Fact]
        public void StartError_EngineBundleMissing_AlsoStopsOpen()
        {
            var copy = CopyOutput();
            File.Delete(Path.Combine(copy, "privavia-engine.cjs"));
            AssertStartError(Run(copy, "--start", "--port", "4793", "--state-dir", stateDir), "Privavia engine bundle was not found");
            // --open on the same broken copy must also fail with exit code 1, and its stderr must
            // carry no "Unhandled" exception text.
            var open = Run(copy, "--open", "--port", "4793", "--state-dir", stateDir);
            Assert.Equal(1, open.Code);
            Assert.DoesNotContain("Unhandled", open.Error);
        }

        [Fact]
        public void StartError_PortHeldByAnOlderOrForeignService()
        {
            // Occupies port 4794 with a listener that answers every request with health JSON under
            // the same service name but a different version.
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:4794/");
            listener.Start();
            // Once the listener is disposed, GetContext throws and IsListening turns false, so the
            // empty catch lets this loop end.
            Task.Run(() =>
            {
                var body = Encoding.UTF8.GetBytes("{\"ok\":true,\"service\":\"privavia-local-agent\",\"version\":\"0.9.0\"}");
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch { }
                }
            });
            // The occupied port reports code 3, the same code Status_TellsHealthyFromNotRunning
            // gets before any engine is started.
            Assert.Equal(3, Control("--status", 4794).Code);
            AssertStartError(Control("--start", 4794), "Port 4794 is still in use");
        }

        [Fact]
        public void StartError_EngineExitsAtOnce()
        {
            var copy = CopyOutput();
            // The engine script throws as soon as it loads, so node exits with code 1 while the
            // launcher is still waiting for startup.
            File.WriteAllText(Path.Combine(copy, "privavia-engine.cjs"), "throw new Error('broken engine');");
            AssertStartError(Run(copy, "--start", "--port", "4795", "--state-dir", stateDir), "Privavia Engine exited during startup with code 1.");
            // A failed start must leave no state file behind.
            Assert.False(File.Exists(Path.Combine(stateDir, "privavia-engine-4795.state")));
        }

        [Fact]
        public void Status_TellsHealthyFromNotRunning()
        {
            Assert.Equal(3, Control("--status", 4796).Code);
            Control("--start", 4796);
            Assert.Equal(0, Control("--status", 4796).Code);
        }

        [Fact]
        public void Stop_EndsTheEngineAndItsState()
        {
            Control("--start", 4797);
            Assert.Equal(0, Control("--stop", 4797).Code);
            Assert.False(File.Exists(Path.Combine(stateDir, "privavia-engine-4797.state")));
            // Get returns null because nothing answers on the port any more.
            Assert.Null(Get(4797, "api/health"));
        }

        [Fact]
        public void Stop_LeavesAProcessThatIsNotTheBundledNode()
        {
            using var other = Process.Start("sleep", "60");
            try
            {
                // A hand-written state file that points the port at the unrelated sleep process.
                File.WriteAllText(Path.Combine(stateDir, "privavia-engine-4798.state"), other.Id + "|0");
                Assert.Equal(0, Control("--stop", 4798).Code);
                // --stop reports success but must leave a process alone that is not running the
                // bundled node.
                Assert.False(other.HasExited);
            }
            finally
            {
                // The finally block ends the sleep even when an assertion fails.
                other.Kill();
            }
        }

        [Fact]
        public void Restart_ReplacesTheEngine()
        {
            Control("--start", 4799);
            var before = StatePid(4799);
            Assert.Equal(0, Control("--restart", 4799).Code);
            Assert.NotEqual(before, StatePid(4799));
            Assert.NotNull(Get(4799, "api/health"));
        }

        [Fact]
        public void Open_BringsUpTheEngine()
        {
            // The browser step itself cannot succeed under this machine's mono, so only the
            // engine is checked.
            Control("--open", 4800);
            // The result of --open is not checked; only the engine's health answer is.
            Assert.NotNull(Get(4800, "api/health"));
        }

        [Fact]
        public void Window_StartsTheEngineOnTheDefaultPort()
        {
            // Mono puts the default state folder under XDG_DATA_HOME.
            var dataHome = Directory.CreateTempSubdirectory("eltatix-data-").FullName;
            tempDirs.Add(dataHome);
            // With no port or state-folder arguments, the launcher runs in window mode with its
            // defaults, and the test expects port 4782.
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(Output, "EltaTix.exe"));
            psi.Environment["XDG_DATA_HOME"] = dataHome;
            using var window = Process.Start(psi);
            try
            {
                // Polls every 500 ms for up to 25 seconds.
                var deadline = DateTime.UtcNow.AddSeconds(25);
                // The window's hidden --start copy is waited for too, so it does not outlive the test.
                while ((Get(4782, "api/health") == null || StartCopyRunning()) && DateTime.UtcNow < deadline) Thread.Sleep(500);
                Assert.NotNull(Get(4782, "api/health"));
                // The window must still be running after the engine has come up.
                Assert.False(window.HasExited);
            }
            finally
            {
                window.Kill();
                window.WaitForExit();
                // Reuses the same start info, including XDG_DATA_HOME, so this --stop reaches the
                // default-port engine recorded under the temporary data folder.
                psi.ArgumentList.Add("--stop");
                using var stop = Process.Start(psi);
                stop.WaitForExit();
            }
        }

        private (int Code, string Error) Control(string action, int port)
        {
            // Each port is recorded once, however many actions use it.
            if (!ports.Contains(port)) ports.Add(port);
            return Run(Output, action, "--port", port.ToString(), "--state-dir", stateDir);
        }

        private static (int Code, string Error) Run(string dir, params string[] args)
        {
            // Only stderr is redirected; the tests assert on error messages alone.
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(dir, "EltaTix.exe"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            // An engine started by the launcher inherits this pipe, so the read is not awaited
            // past the launcher's own exit.
            var error = process.StandardError.ReadToEndAsync();
            // Waits at most 60000 ms; a hanging launcher fails the test here.
            Assert.True(process.WaitForExit(60000), "launcher did not exit");
            error.Wait(1000);
            // If stderr has not finished within one second, an empty string is returned, so any
            // message assertions on it would then fail.
            return (process.ExitCode, error.IsCompletedSuccessfully ? error.Result : "");
        }

        private void AssertStartError((int Code, string Error) result, string message)
        {
            Assert.Equal(1, result.Code);
            Assert.Contains(message, result.Error);
            // Besides appearing on stderr, the same message must be written to logs/controller.log
            // in the state folder with a "START ERROR: " prefix.
            Assert.Contains("START ERROR: " + message, File.ReadAllText(Path.Combine(stateDir, "logs", "controller.log")));
        }

        private int StatePid(int port)
        {
            // The state file holds fields separated by '|'; the first field is the engine's PID.
            return int.Parse(File.ReadAllText(Path.Combine(stateDir, "privavia-engine-" + port + ".state")).Split('|')[0]);
        }

        private static bool StartCopyRunning()
        {
            // Scans Linux /proc; cmdline separates arguments with NUL bytes, so the match finds a
            // process whose argument right after EltaTix.exe is --start.
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                // Processes that exit during the scan make the read throw, and those are skipped.
                try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("EltaTix.exe\0--start")) return true; }
                catch (Exception) { }
            }
            return false;
        }

        private static string Get(int port, string path)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Result wraps connection failures, the two-second timeout and non-success statuses in
            // an AggregateException, and each of these gives null.
            try { return client.GetStringAsync("http://127.0.0.1:" + port + "/" + path).Result; }
            catch (AggregateException) { return null; }
        }

        /// <summary>
        /// Copies the built output to a temporary folder, node/node.exe as a link to the original.
        /// </summary>
        private string CopyOutput(bool withNode = true)
        {
            var copy = Directory.CreateTempSubdirectory("eltatix-copy-").FullName;
            tempDirs.Add(copy);
            foreach (var file in Directory.GetFiles(Output, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(Output, file);
                var target = Path.Combine(copy, relative);
                // The directory is created even when node.exe itself is left out, so withNode
                // false yields an empty node folder.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Every other file is copied, so a test can change or delete it without touching
                // the shared output.
                if (relative != Path.Combine("node", "node.exe")) File.Copy(file, target);
                else if (withNode) File.CreateSymbolicLink(target, file);
            }
            return copy;
        }
    }
}
