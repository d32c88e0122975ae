/*
 * Launches and supervises a bundled Node engine on a loopback port, either from command-line
 * switches or from a small window. Main runs the first matching switch, maps it to an
 * EngineController call and returns that call's result as the process exit code; with no switch it
 * shows the window. EngineController records the engine it starts in a per-port state file holding
 * the PID and start time, and judges readiness by polling the engine's /api/health reply. It kills
 * only node processes whose executable is the bundled node.exe. The window does no controller work
 * itself: it relaunches this executable hidden with --start, --stop or --restart, then follows the
 * outcome through a 700 ms timer that probes health on the default port 4782.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EltaTix
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Base directory without its trailing separator; node.exe, the engine bundle, the UI,
            // the logo and the icon are all resolved beneath it, and it becomes the engine's
            // working directory.
            var root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // --self-test is checked before anything else, so it wins over every other switch and
            // needs no port or state directory.
            if (HasArg(args, "--self-test")) return SelfTest(root);

            // An absent, non-numeric or out-of-range --port falls back to 4782; for example
            // "--port 0" and "--port 70000" both give 4782.
            var port = ReadIntArg(args, "--port", 4782);
            // Empty lets the controller choose %LOCALAPPDATA%\Privavia for its state file and
            // logs.
            var stateDir = ReadStringArg(args, "--state-dir", "");
            var controller = new EngineController(root, port, stateDir);

            // Only the first matching switch in this order runs, so "--stop --start" starts.
            // Start, Stop and Restart return 0 for success and 1 for failure, and that value
            // becomes the exit code.
            if (HasArg(args, "--start")) return controller.Start();
            if (HasArg(args, "--stop")) return controller.Stop();
            if (HasArg(args, "--restart")) return controller.Restart();
            // Returns 0 when the engine answers with the expected service and version, otherwise
            // 3; it never starts or stops anything.
            if (HasArg(args, "--status")) return controller.IsHealthy() ? 0 : 3;
            if (HasArg(args, "--open"))
            {
                var result = controller.Start();
                // The browser opens only after Start reports the engine healthy; a failed start
                // returns 1 without opening it.
                if (result == 0) OpenBrowser(controller.AppUrl);
                return result;
            }

            // With no recognised switch, the window runs on this STA thread until it closes, and
            // the exit code is then 0.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PrivaviaForm(root));
            return 0;
        }

        /// <summary>
        /// Matches a whole argument, ignoring case, so "--START" counts but "--start=1" does not.
        /// </summary>
        internal static bool HasArg(string[] args, string name)
        {
            if (args == null) return false;
            foreach (var arg in args)
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the argument right after the first occurrence of name. The loop stops one short
        /// of the end, so a name given as the last argument has no value and yields fallback.
        /// </summary>
        private static string ReadStringArg(string[] args, string name, string fallback)
        {
            if (args == null) return fallback;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1] ?? fallback;
            return fallback;
        }

        /// <summary>
        /// Only values from 1 to 65535 are accepted; a missing switch gives text that fails
        /// TryParse and also yields fallback.
        /// </summary>
        private static int ReadIntArg(string[] args, string name, int fallback)
        {
            var value = ReadStringArg(args, name, "");
            int parsed;
            return int.TryParse(value, out parsed) && parsed > 0 && parsed <= 65535 ? parsed : fallback;
        }

        /// <summary>
        /// Checks that the five runtime files exist, stopping at the first missing one. It then
        /// loads the logo and the icon to prove they decode with a nonzero size. Any failure writes
        /// a message to stderr and returns 1; otherwise it returns 0.
        /// </summary>
        private static int SelfTest(string root)
        {
            var required = new[] {
                Path.Combine(root, "privavia-engine.cjs"),
                Path.Combine(root, "node", "node.exe"),
                Path.Combine(root, "ui", "index.html"),
                Path.Combine(root, "privavia-logo.png"),
                Path.Combine(root, "privavia.ico")
            };
            foreach (var file in required)
            {
                if (!File.Exists(file))
                {
                    Console.Error.WriteLine("Missing required Privavia runtime file: " + file);
                    return 1;
                }
            }
            try
            {
                // A corrupt image throws here and is reported by the catch below; the using block
                // releases the file once it is checked.
                using (var logo = Image.FromFile(Path.Combine(root, "privavia-logo.png")))
                {
                    if (logo.Width < 1 || logo.Height < 1)
                    {
                        Console.Error.WriteLine("Privavia logo is invalid.");
                        return 1;
                    }
                }
                using (var icon = new Icon(Path.Combine(root, "privavia.ico")))
                {
                    if (icon.Width < 1 || icon.Height < 1)
                    {
                        Console.Error.WriteLine("Privavia icon is invalid.");
                        return 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Privavia branding self-test failed: " + ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Shell execution hands the URL to the default browser; any exception reaches the caller.
        /// </summary>
        internal static void OpenBrowser(string url)
        {
            var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
            Process.Start(psi);
        }
    }

    /// <summary>
    /// Manages one engine instance bound to a single port. All paths and URLs are fixed at
    /// construction. The state file records the PID and UTC start ticks of the node process this
    /// controller started, and every kill of a found process first checks its executable against
    /// the bundled node.exe.
    /// </summary>
    internal sealed class EngineController
    {
        private readonly string root;
        private readonly int port;
        private readonly string stateDir;
        private readonly string logDir;
        private readonly string stateFile;
        private readonly string nodePath;
        private readonly string entryPath;
        private readonly string healthUrl;
        private readonly string expectedVersion;

        public string AppUrl { get { return "http://127.0.0.1:" + port + "/"; } }

        public EngineController(string appRoot, int appPort, string customStateDir)
        {
            root = appRoot;
            port = appPort;
            stateDir = string.IsNullOrWhiteSpace(customStateDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privavia")
                : customStateDir;
            logDir = Path.Combine(stateDir, "logs");
            // Port 4782 keeps the unsuffixed name and any other port gets its own file; port 5000,
            // for example, uses privavia-engine-5000.state. Controllers for different ports
            // therefore keep separate records.
            stateFile = Path.Combine(stateDir, port == 4782 ? "privavia-engine.state" : "privavia-engine-" + port + ".state");
            nodePath = Path.Combine(root, "node", "node.exe");
            entryPath = Path.Combine(root, "privavia-engine.cjs");
            healthUrl = "http://127.0.0.1:" + port + "/api/health";
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            expectedVersion = version == null ? "" : version.Major + "." + version.Minor + "." + version.Build;
        }

        /// <summary>
        /// Returns true only for an HTTP 200 whose body contains ok set to true, the expected
        /// service name and this build's version. Any exception yields false, including an 800 ms
        /// timeout, a refused connection or an error status thrown by GetResponse.
        /// </summary>
        public bool IsHealthy()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(healthUrl);
                request.Method = "GET";
                request.Timeout = 800;
                request.ReadWriteTimeout = 800;
                // With no proxy, the loopback request goes straight to the local engine.
                request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // Spaces and line breaks are stripped before the text search, so {"ok": true}
                    // and {"ok":true} both match the "ok":true pattern.
                    var body = reader.ReadToEnd().Replace(" ", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                    return response.StatusCode == HttpStatusCode.OK
                        && body.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0
                        && body.IndexOf("\"service\":\"privavia-local-agent\"", StringComparison.OrdinalIgnoreCase) >= 0
                        && body.IndexOf("\"version\":\"" + expectedVersion + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 if the engine is already healthy or becomes healthy within 20 s. Otherwise it
        /// logs the error, writes it to stderr and returns 1.
        /// </summary>
        public int Start()
        {
            try
            {
                Directory.CreateDirectory(stateDir);
                Directory.CreateDirectory(logDir);
                if (!File.Exists(nodePath)) throw new InvalidOperationException("Bundled Node runtime was not found at " + nodePath);
                if (!File.Exists(entryPath)) throw new InvalidOperationException("Privavia engine bundle was not found at " + entryPath);
                // A healthy engine of the matching version is reused as is, without touching
                // processes or the state file.
                if (IsHealthy()) return 0;

                // Kills the recorded engine without waiting; the port-closed wait below gives it
                // time to release the port.
                StopTrackedProcess(false);
                // Other nodes from this bundle may serve other ports, so they are stopped only
                // while this port is still held.
                if (IsPortOpen(250)) StopPrivateNodeProcesses();
                // The recorded process is gone or was never a match, so its record is dropped
                // before a new one is written.
                DeleteState();
                // Waits up to 3 s for the port to free. If another program still holds it, Start
                // fails instead of launching a node that could not bind.
                if (!WaitForPortClosed(3000))
                    throw new InvalidOperationException("Port " + port + " is still in use. Close the process using that port and try again.");

                var psi = new ProcessStartInfo();
                psi.FileName = nodePath;
                // The entry path is quoted so that a root containing spaces reaches node as one
                // argument.
                psi.Arguments = Quote(entryPath);
                psi.WorkingDirectory = root;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The engine receives its port and mode through these two environment keys, set on
                // top of this process's environment.
                psi.EnvironmentVariables["PORT"] = port.ToString();
                psi.EnvironmentVariables["NODE_ENV"] = "production";
                var process = Process.Start(psi);
                if (process == null) throw new InvalidOperationException("Windows did not start the bundled Privavia Node runtime.");
                long startTicks = 0;
                // The start time may be unreadable; 0 then disables the start-time check in
                // MatchesPrivateNode, so only the executable path is compared.
                try { startTicks = process.StartTime.ToUniversalTime().Ticks; } catch { }
                // The record is written before the readiness wait, so a Stop run meanwhile can
                // find the engine while it is still starting.
                WriteState(process.Id, startTicks);

                // Polls every 350 ms for up to 20 s. A healthy reply returns 0, an early exit
                // fails with node's exit code, and reaching the deadline kills the process.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < deadline)
                {
                    if (IsHealthy())
                    {
                        // Only the handle is released; the engine keeps running after this
                        // launcher exits.
                        process.Dispose();
                        return 0;
                    }
                    if (process.HasExited)
                    {
                        var code = process.ExitCode;
                        process.Dispose();
                        DeleteState();
                        throw new InvalidOperationException("Privavia Engine exited during startup with code " + code + ".");
                    }
                    Thread.Sleep(350);
                }
                // On timeout the half-started node is killed and its record removed, so a retry
                // begins with a free port.
                try { process.Kill(); } catch { }
                try { process.WaitForExit(2000); } catch { }
                process.Dispose();
                DeleteState();
                throw new TimeoutException("Privavia Engine did not become ready on " + AppUrl + " within 20 seconds.");
            }
            catch (Exception ex)
            {
                Log("START ERROR: " + ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Kills the tracked engine, then every node process running the bundled node.exe, whatever
        /// port it serves, then waits up to 6 s for health to fail. Returns 0 once health stops
        /// answering, and 1 if it still answers or an error occurs.
        /// </summary>
        public int Stop()
        {
            try
            {
                Directory.CreateDirectory(stateDir);
                Directory.CreateDirectory(logDir);
                StopTrackedProcess(true);
                // Unlike in Start, this runs whether or not the port is held, so stopping one port
                // also ends bundled nodes serving other ports.
                StopPrivateNodeProcesses();
                DeleteState();

                var deadline = DateTime.UtcNow.AddSeconds(6);
                while (DateTime.UtcNow < deadline)
                {
                    if (!IsHealthy()) return 0;
                    Thread.Sleep(250);
                }
                // One more probe after the deadline; a reply that is still healthy means the stop
                // did not take effect.
                if (IsHealthy()) throw new TimeoutException("Privavia Engine is still responding after the stop request.");
                return 0;
            }
            catch (Exception ex)
            {
                Log("STOP ERROR: " + ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// A failed Stop returns its code and skips Start. The 350 ms pause separates the kill from
        /// Start's own port checks.
        /// </summary>
        public int Restart()
        {
            var stopResult = Stop();
            if (stopResult != 0) return stopResult;
            Thread.Sleep(350);
            return Start();
        }

        private bool WaitForHealth(bool desired, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (IsHealthy() == desired) return true;
                Thread.Sleep(150);
            }
            return IsHealthy() == desired;
        }

        /// <summary>
        /// Polls every 100 ms until a connect attempt fails or times out, with one final probe
        /// after the deadline. True means the port looked free.
        /// </summary>
        private bool WaitForPortClosed(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!IsPortOpen(250)) return true;
                Thread.Sleep(100);
            }
            return !IsPortOpen(250);
        }

        /// <summary>
        /// True only if a loopback TCP connect completes within timeoutMs. A refused connect counts
        /// as closed, and so does one slower than the timeout.
        /// </summary>
        private bool IsPortOpen(int timeoutMs)
        {
            var client = new TcpClient();
            IAsyncResult ar = null;
            try
            {
                ar = client.BeginConnect(IPAddress.Loopback, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                client.EndConnect(ar);
                return client.Connected;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The wait handle and socket are closed on every path, including the early return
                // on timeout.
                if (ar != null)
                {
                    try { ar.AsyncWaitHandle.Close(); } catch { }
                }
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Kills the process named in the state file only if it still runs the bundled node.exe
        /// and, when recorded, has the same start time. On a mismatch the PID now belongs to some
        /// other process, so only the record is deleted. With wait set, it blocks up to 3 s for the
        /// exit.
        /// </summary>
        private void StopTrackedProcess(bool wait)
        {
            int pid;
            long startTicks;
            if (!ReadState(out pid, out startTicks)) return;
            Process process = null;
            try
            {
                // Throws when no process has this PID; the empty catch then leaves the state file
                // in place.
                process = Process.GetProcessById(pid);
                if (!MatchesPrivateNode(process, startTicks))
                {
                    DeleteState();
                    return;
                }
                process.Kill();
                if (wait) process.WaitForExit(3000);
            }
            catch
            {
                // The PID may have stopped and been reused or never been tracked. Do not kill an unmatched PID.
            }
            finally
            {
                if (process != null) process.Dispose();
            }
        }

        /// <summary>
        /// Kills every process named node whose image is the bundled node.exe, waiting up to 2 s
        /// for each. Passing 0 skips the start-time check, so any instance from this bundle
        /// matches, whichever port it serves.
        /// </summary>
        private void StopPrivateNodeProcesses()
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName("node"); }
            catch { return; }
            foreach (var process in processes)
            {
                try
                {
                    if (MatchesPrivateNode(process, 0))
                    {
                        process.Kill();
                        try { process.WaitForExit(2000); } catch { }
                    }
                }
                catch
                {
                    // Ignore races when another process instance has already been terminated.
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Compares full executable paths ignoring case, then the start ticks when
        /// expectedStartTicks is positive. Reading MainModule or StartTime throws for processes
        /// this user cannot inspect; those count as no match and are never killed.
        /// </summary>
        private bool MatchesPrivateNode(Process process, long expectedStartTicks)
        {
            try
            {
                if (process.HasExited) return false;
                var actualModule = Path.GetFullPath(process.MainModule.FileName);
                var expectedModule = Path.GetFullPath(nodePath);
                if (!string.Equals(actualModule, expectedModule, StringComparison.OrdinalIgnoreCase)) return false;
                if (expectedStartTicks > 0)
                {
                    var actualTicks = process.StartTime.ToUniversalTime().Ticks;
                    if (actualTicks != expectedStartTicks) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void WriteState(int pid, long startTicks)
        {
            Directory.CreateDirectory(stateDir);
            // Stored as the PID and the UTC start ticks separated by a bar; each start overwrites
            // the previous record.
            File.WriteAllText(stateFile, pid.ToString() + "|" + startTicks.ToString());
        }

        /// <summary>
        /// Parses the "pid|ticks" record. Missing or unparsable ticks leave startTicks 0, so "8124"
        /// gives PID 8124 with no start-time check. A missing file, a read error, or a non-numeric
        /// or non-positive PID returns false.
        /// </summary>
        private bool ReadState(out int pid, out long startTicks)
        {
            pid = 0;
            startTicks = 0;
            try
            {
                if (!File.Exists(stateFile)) return false;
                var value = File.ReadAllText(stateFile).Trim();
                var parts = value.Split('|');
                if (parts.Length < 1 || !int.TryParse(parts[0], out pid)) return false;
                if (parts.Length > 1) long.TryParse(parts[1], out startTicks);
                return pid > 0;
            }
            catch
            {
                return false;
            }
        }

        private void DeleteState()
        {
            try
            {
                if (File.Exists(stateFile)) File.Delete(stateFile);
            }
            catch
            {
                // A stale state file is harmless because every use verifies both health and node.exe identity.
            }
        }

        /// <summary>
        /// Appends one line to logs\controller.log, prefixed with a round-trip UTC timestamp. Write
        /// failures are swallowed, so logging never changes the exit code.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "controller.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash, so a path
        /// with spaces stays one argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Every status shown comes from a fresh health probe of the default engine on port 4782.
    /// Clicks only set pendingAction, a deadline and openWhenHealthy, then start a hidden
    /// controller copy; TimerTick turns later probes into a status.
    /// </summary>
    internal sealed class PrivaviaForm : Form
    {
        private const string AppUrl = "http://127.0.0.1:4782/";
        private readonly string root;
        private readonly string launcherPath;
        private readonly Label statusLabel;
        private readonly Panel statusDot;
        private readonly Button startButton;
        private readonly Button stopButton;
        private readonly Button openButton;
        private readonly Button restartButton;
        private readonly System.Windows.Forms.Timer timer;
        private Image logoImage;
        private Icon appIcon;
        private bool openWhenHealthy;
        /// <summary>
        /// Holds null, "starting" or "stopping"; TimerTick clears it once health confirms the
        /// action or its deadline passes.
        /// </summary>
        private string pendingAction;
        private DateTime actionDeadline;
        /// <summary>
        /// Set once the start-failure dialog has been shown; each new start or restart clears it.
        /// </summary>
        private bool errorShown;
        /// <summary>
        /// Handle of the latest hidden controller copy; TimerTick reads HasExited on it while a
        /// start is pending.
        /// </summary>
        private Process controlProcess;

        public PrivaviaForm(string appRoot)
        {
            root = appRoot;
            launcherPath = Application.ExecutablePath;
            Text = "Privavia";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 340);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);

            var iconPath = Path.Combine(root, "privavia.ico");
            if (File.Exists(iconPath))
            {
                // The icon and logo load only if their files exist, and both are kept in fields so
                // that FormClosed can dispose them.
                appIcon = new Icon(iconPath);
                Icon = appIcon;
            }

            var logo = new PictureBox();
            logo.Location = new Point(112, 24);
            logo.Size = new Size(236, 68);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            var logoPath = Path.Combine(root, "privavia-logo.png");
            if (File.Exists(logoPath))
            {
                logoImage = Image.FromFile(logoPath);
                logo.Image = logoImage;
            }
            Controls.Add(logo);

            var subtitle = new Label();
            subtitle.Text = "Local QA agent";
            subtitle.AutoSize = false;
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            subtitle.Location = new Point(80, 91);
            subtitle.Size = new Size(300, 24);
            subtitle.ForeColor = Color.FromArgb(91, 105, 123);
            Controls.Add(subtitle);

            var panel = new Panel();
            panel.Location = new Point(45, 126);
            panel.Size = new Size(370, 58);
            panel.BackColor = Color.White;
            panel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(panel);

            statusDot = new Panel();
            statusDot.Location = new Point(18, 20);
            statusDot.Size = new Size(14, 14);
            statusDot.BackColor = Color.FromArgb(148, 163, 184);
            panel.Controls.Add(statusDot);

            statusLabel = new Label();
            statusLabel.Text = "Checking Privavia...";
            statusLabel.Location = new Point(44, 9);
            statusLabel.Size = new Size(280, 23);
            statusLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            statusLabel.ForeColor = Color.FromArgb(15, 23, 42);
            panel.Controls.Add(statusLabel);

            var url = new Label();
            url.Text = AppUrl;
            url.Location = new Point(44, 31);
            url.Size = new Size(270, 18);
            url.ForeColor = Color.FromArgb(100, 116, 139);
            url.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            panel.Controls.Add(url);

            startButton = MakeButton("Start Privavia", new Point(45, 202), new Size(178, 40), true);
            stopButton = MakeButton("Stop Privavia", new Point(237, 202), new Size(178, 40), false);
            openButton = MakeButton("Open in browser", new Point(45, 254), new Size(178, 34), false);
            restartButton = MakeButton("Restart", new Point(237, 254), new Size(178, 34), false);
            Controls.Add(startButton);
            Controls.Add(stopButton);
            Controls.Add(openButton);
            Controls.Add(restartButton);

            var note = new Label();
            note.Text = "Closing this window leaves Privavia running. Use Stop Privavia to shut down the local server.";
            note.Location = new Point(45, 302);
            note.Size = new Size(370, 30);
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.ForeColor = Color.FromArgb(100, 116, 139);
            note.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
            Controls.Add(note);

            // Open checks health at click time, so a click after the engine has stopped opens
            // nothing.
            startButton.Click += (s, e) => StartPrivavia(true);
            stopButton.Click += (s, e) => StopPrivavia();
            restartButton.Click += (s, e) => RestartPrivavia();
            openButton.Click += (s, e) => { if (TestHealth()) OpenBrowser(); };
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 700;
            timer.Tick += TimerTick;
            // Showing the window starts polling and immediately starts the engine, asking for the
            // browser once it is ready; an engine that is already healthy opens the browser at
            // once.
            Shown += (s, e) => { timer.Start(); StartPrivavia(true); };
            // Closing stops polling and frees handles only; the engine and any running controller
            // copy keep going.
            FormClosed += (s, e) =>
            {
                timer.Stop();
                if (logoImage != null) logoImage.Dispose();
                if (appIcon != null) appIcon.Dispose();
                if (controlProcess != null) controlProcess.Dispose();
            };
        }

        /// <summary>
        /// Primary buttons are filled and borderless; the others are white with a one-pixel border.
        /// </summary>
        private Button MakeButton(string text, Point location, Size size, bool primary)
        {
            var button = new Button();
            button.Text = text;
            button.Location = location;
            button.Size = size;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.BackColor = primary ? Color.FromArgb(8, 145, 178) : Color.White;
            button.ForeColor = primary ? Color.White : Color.FromArgb(30, 41, 59);
            button.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// Builds a throwaway controller for port 4782 with the default state directory on every
        /// call. The 800 ms request timeout bounds how long each probe can block the UI thread.
        /// </summary>
        private bool TestHealth()
        {
            return new EngineController(root, 4782, "").IsHealthy();
        }

        /// <summary>
        /// Control actions run as a separate hidden copy of this launcher, so Start's blocking
        /// waits of up to about 23 s never freeze the UI thread. The outcome is seen through the
        /// timer's health polling and the copy's exit.
        /// </summary>
        private void RunControlAction(string action)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = launcherPath;
                psi.Arguments = action;
                psi.WorkingDirectory = root;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The previous copy's handle is released before it is replaced; the copy itself is
                // not stopped.
                if (controlProcess != null) controlProcess.Dispose();
                controlProcess = Process.Start(psi);
            }
            catch (Exception ex)
            {
                // A launch failure ends the pending action at once, because there is no copy for
                // the timer to wait on.
                pendingAction = null;
                openWhenHealthy = false;
                SetStatus("error");
                MessageBox.Show(this, "Privavia could not run its local controller: " + ex.Message, "Privavia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenBrowser()
        {
            try { Program.OpenBrowser(AppUrl); }
            catch (Exception ex) { MessageBox.Show(this, "Could not open your browser: " + ex.Message, "Privavia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// With openBrowser false the start still runs, but TimerTick will not open a browser when
        /// it completes.
        /// </summary>
        private void StartPrivavia(bool openBrowser)
        {
            if (TestHealth())
            {
                SetStatus("running");
                if (openBrowser) OpenBrowser();
                return;
            }
            openWhenHealthy = openBrowser;
            pendingAction = "starting";
            // 25 s exceeds the sum of Start's 3 s port wait and its 20 s readiness wait.
            actionDeadline = DateTime.UtcNow.AddSeconds(25);
            errorShown = false;
            SetStatus("starting");
            RunControlAction("--start");
        }

        private void StopPrivavia()
        {
            openWhenHealthy = false;
            pendingAction = "stopping";
            // 12 s leaves room for Stop's kill waits and its 6 s health polling.
            actionDeadline = DateTime.UtcNow.AddSeconds(12);
            SetStatus("stopping");
            RunControlAction("--stop");
        }

        private void RestartPrivavia()
        {
            openWhenHealthy = true;
            pendingAction = "starting";
            // 30 s, because the copy runs a full Stop and then a Start in sequence.
            actionDeadline = DateTime.UtcNow.AddSeconds(30);
            errorShown = false;
            SetStatus("starting");
            RunControlAction("--restart");
        }

        /// <summary>
        /// Runs every 700 ms on the UI thread. For example, after Stop is clicked, a tick on which
        /// the engine still answers keeps the stopping state. The first unhealthy tick shows
        /// stopped, and an engine still answering after 12 s returns the status to running.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            var healthy = TestHealth();
            if (pendingAction == "stopping")
            {
                if (!healthy) { pendingAction = null; SetStatus("stopped"); return; }
                if (DateTime.UtcNow > actionDeadline) { pendingAction = null; SetStatus("running"); return; }
                SetStatus("stopping");
                return;
            }
            // A restart's old engine answers healthy until the controller stops it, so a pending
            // start waits for its controller copy to exit.
            if (healthy && pendingAction == "starting" && !controlProcess.HasExited) { SetStatus("starting"); return; }
            // Then any healthy reply settles a pending start. The browser opens at most once,
            // because the flag is cleared before opening.
            if (healthy)
            {
                pendingAction = null;
                SetStatus("running");
                if (openWhenHealthy) { openWhenHealthy = false; OpenBrowser(); }
                return;
            }
            // Unhealthy while starting: keep waiting until the deadline, then show the error state
            // and at most one dialog.
            if (pendingAction == "starting")
            {
                if (DateTime.UtcNow > actionDeadline)
                {
                    pendingAction = null;
                    openWhenHealthy = false;
                    SetStatus("error");
                    if (!errorShown)
                    {
                        errorShown = true;
                        MessageBox.Show(this, "Privavia could not start. Controller logs are available in %LOCALAPPDATA%\\Privavia\\logs.", "Privavia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else SetStatus("starting");
                return;
            }
            // No pending action and no health means stopped, which also covers an engine that
            // ended on its own.
            SetStatus("stopped");
        }

        /// <summary>
        /// Maps a state name to the dot colour, the label text and which buttons are enabled; an
        /// unrecognised name displays as stopped. Stop stays enabled while starting, so a slow
        /// start can be stopped, and every button is disabled while stopping.
        /// </summary>
        private void SetStatus(string state)
        {
            if (state == "running")
            {
                statusDot.BackColor = Color.FromArgb(34, 197, 94);
                statusLabel.Text = "Privavia is running";
                startButton.Enabled = true; stopButton.Enabled = true; openButton.Enabled = true; restartButton.Enabled = true;
            }
            else if (state == "starting")
            {
                statusDot.BackColor = Color.FromArgb(245, 158, 11);
                statusLabel.Text = "Starting Privavia...";
                startButton.Enabled = false; stopButton.Enabled = true; openButton.Enabled = false; restartButton.Enabled = false;
            }
            else if (state == "stopping")
            {
                statusDot.BackColor = Color.FromArgb(245, 158, 11);
                statusLabel.Text = "Stopping Privavia...";
                startButton.Enabled = false; stopButton.Enabled = false; openButton.Enabled = false; restartButton.Enabled = false;
            }
            else if (state == "error")
            {
                statusDot.BackColor = Color.FromArgb(239, 68, 68);
                statusLabel.Text = "Privavia could not start";
                startButton.Enabled = true; stopButton.Enabled = false; openButton.Enabled = false; restartButton.Enabled = false;
            }
            else
            {
                statusDot.BackColor = Color.FromArgb(148, 163, 184);
                statusLabel.Text = "Privavia is stopped";
                startButton.Enabled = true; stopButton.Enabled = false; openButton.Enabled = false; restartButton.Enabled = false;
            }
        }
    }
}
