using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace McBrowserLauncher
{
    static class Program
    {
        internal const string PanelUrl  = "http://127.0.0.1:4000/";
        internal const string HealthUrl = "http://127.0.0.1:4000/api/health";

        [STAThread]
        static void Main()
        {
            bool created;
            // The `Local\` mutex is scoped to the current session, so each signed-in user can run
            // one launcher. `created` is false when another launcher already holds it.
            using (Mutex m = new Mutex(true, @"Local\McBrowserLauncher_v1", out created))
            {
                if (!created) { OpenPanel(); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayContext());
                // Keeps the mutex reachable until the message loop returns, so ownership lasts for
                // the whole run.
                GC.KeepAlive(m);
            }
        }

        internal static void OpenPanel()
        {
            // Exceptions are swallowed, so if no browser handler exists the click simply does
            // nothing.
            try { Process.Start(new ProcessStartInfo(PanelUrl) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Returns true only for HTTP 200. Timeouts, refused connections and error statuses all
        /// throw inside the try and yield false.
        /// </summary>
        internal static bool EngineAlive(int timeoutMs)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(HealthUrl);
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                // With a null proxy the request goes straight to loopback instead of through any
                // system proxy.
                r.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }
    }

    internal sealed class TrayContext : ApplicationContext
    {
        /// <summary>
        /// Exit code the engine is expected to return when it cannot bind the port.
        /// `OnEngineExited` maps it to the port-blocked dialog.
        /// </summary>
        private const int PortInUseExitCode = 98;

        private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Null when no engine was started by this launcher, or after `StopEngine` has taken it.
        /// </summary>
        private Process engine;
        private bool exiting;
        private bool restarting;
        private string logPath;
        /// <summary>
        /// Serializes `Log`, because stdout and stderr callbacks arrive on separate threads.
        /// </summary>
        private readonly object logLock = new object();

        public TrayContext()
        {
            // The log folder is created and rotated before anything is logged.
            string logDir = Path.Combine(baseDir, "data", "logs");
            try { Directory.CreateDirectory(logDir); } catch { }
            logPath = Path.Combine(logDir, "mcbrowser.log");
            RotateLog();

            string ico = Path.Combine(baseDir, "ui", "assets", "mcbrowser.ico");
            try { tray.Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Application; }
            catch { tray.Icon = SystemIcons.Application; }
            tray.Text = "McBrowser v1.3.20";

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem abrir = new ToolStripMenuItem("Abrir McBrowser",
                null, delegate { Program.OpenPanel(); });
            abrir.Font = new Font(abrir.Font, FontStyle.Bold);
            menu.Items.Add(abrir);
            menu.Items.Add(new ToolStripMenuItem("Reiniciar motor", null, delegate { RestartEngine(); }));
            menu.Items.Add(new ToolStripMenuItem("Ver registro (log)", null, delegate { OpenLog(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Salir de McBrowser", null, delegate { ExitApp(); }));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Program.OpenPanel(); };
            tray.Visible = true;

            // Si el motor ya responde, solo abrir el panel.
            for (int i = 0; i < 3; i++)
            {
                // Three probes with a 1.5 s timeout give an already-running engine up to about 4.5
                // s to answer. In that case this launcher owns no engine process, and `engine`
                // stays null.
                if (Program.EngineAlive(1500)) { Program.OpenPanel(); return; }
            }

            // Liberar el puerto 4000 antes de iniciar el motor.
            if (!FreePort4000())
            {
                // `ShowPortBlocked` ends the process, so the `return` only ends the constructor if
                // it ever returns.
                ShowPortBlocked();
                return;
            }
            StartEngine(true);
        }

        private void ShowPortBlocked()
        {
            Log("[ERROR] El puerto 4000 sigue ocupado por un proceso que Windows no puede cerrar.");
            MessageBox.Show(
                "McBrowser no puede iniciar porque el puerto 4000 quedó bloqueado por un proceso anterior que Windows no logra cerrar.\n\n" +
                "Reinicia la PC y vuelve a abrir McBrowser.",
                "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // `exiting` is set and the tray icon hidden before `Environment.Exit`, so no stale
            // icon remains and a pending exit event stays quiet.
            exiting = true;
            tray.Visible = false;
            tray.Dispose();
            Environment.Exit(1);
        }

        private string FindPython()
        {
            string[] candidates = new string[] {
                Path.Combine(baseDir, "runtime", "pythonw.exe"),
                Path.Combine(baseDir, "runtime", "python.exe"),
                Path.Combine(baseDir, ".venv", "Scripts", "pythonw.exe"),
                Path.Combine(baseDir, ".venv", "Scripts", "python.exe")
            };
            // Bundled `runtime` is preferred over `.venv`, and `pythonw.exe` over `python.exe`
            // within each, so the first existing path in that order wins.
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        private void StartEngine(bool openBrowser)
        {
            string py = FindPython();
            if (py == null)
            {
                MessageBox.Show(
                    "La instalación de McBrowser está incompleta (falta la carpeta runtime).\n\n" +
                    "Vuelve a descargar el instalador desde https://descargas.example",
                    "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tray.Visible = false;
                // `Environment.Exit` does not return, so the following `return` is never reached.
                Environment.Exit(1);
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo(py, "-X utf8 main.py");
            psi.WorkingDirectory = baseDir;
            // Redirecting stdout and stderr requires `UseShellExecute` to be false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // Unbuffered output makes each engine line reach the log as it is printed.
            // `PYTHONNOUSERSITE` and removing `PYTHONPATH`/`PYTHONHOME` keep the user's Python
            // settings out of the bundled interpreter.
            psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
            psi.EnvironmentVariables.Remove("PYTHONPATH");
            psi.EnvironmentVariables.Remove("PYTHONHOME");
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.EnvironmentVariables["MCB_LAUNCHER"] = "1";
            // On restart the engine is told not to open a browser, because `RestartEngine` opens
            // the panel itself once the engine answers.
            if (!openBrowser) psi.EnvironmentVariables["MCB_NO_BROWSER"] = "1";

            try
            {
                engine = new Process();
                engine.StartInfo = psi;
                // Without this the `Exited` event would never be raised.
                engine.EnableRaisingEvents = true;
                engine.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); };
                engine.ErrorDataReceived  += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); };
                engine.Exited += OnEngineExited;
                Log("==== McBrowser v1.3.20 iniciando motor: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
                engine.Start();
                // Asynchronous reading can only begin after `Start`, and it keeps full pipe
                // buffers from blocking the child.
                engine.BeginOutputReadLine();
                engine.BeginErrorReadLine();
                if (openBrowser)
                    tray.ShowBalloonTip(4000, "McBrowser está activo",
                        "Sigue funcionando en la bandeja (junto al reloj). Clic derecho en el icono para abrir o salir.",
                        ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                // On failure `engine` still refers to the unstarted `Process`, so a later
                // `StopEngine` reaches it and its exceptions are swallowed.
                Log("[ERROR] No se pudo iniciar el motor: " + ex.ToString());
                MessageBox.Show("No se pudo iniciar McBrowser:\n\n" + ex.Message,
                    "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnEngineExited(object sender, EventArgs e)
        {
            int code = 0;
            // sender is the engine that stopped: on restart or exit the field is already null or
            // holds the next one. ExitCode can throw, and the log then shows 0.
            try { code = ((Process)sender).ExitCode; } catch { }
            Log("==== Motor detenido (código " + code + ") ====");
            // Requested stops (exit or restart) are logged but raise no warning.
            if (exiting || restarting) return;
            if (code == PortInUseExitCode)
            {
                ShowPortBlocked();
                return;
            }
            tray.ShowBalloonTip(6000, "McBrowser se detuvo",
                "El motor se cerró inesperadamente. Usa 'Reiniciar motor' o revisa el registro.", ToolTipIcon.Warning);
        }

        private void RestartEngine()
        {
            // `restarting` is raised before the kill, so the killed engine's exit is not reported
            // as a crash.
            restarting = true;
            StopEngine();
            if (!FreePort4000())
            {
                restarting = false;
                ShowPortBlocked();
                return;
            }
            restarting = false;
            StartEngine(false);
            // Polls on a pool thread so the menu is not blocked. Up to 40 rounds of a 500 ms probe
            // plus a 250 ms sleep give roughly 30 s, and the panel is opened whether or not the
            // engine answered.
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int i = 0; i < 40; i++)
                {
                    if (Program.EngineAlive(500)) break;
                    Thread.Sleep(250);
                }
                Program.OpenPanel();
            });
        }

        private void StopEngine()
        {
            Process e = engine;
            // The field is cleared first, so callers and the exit handler no longer see the
            // stopped process.
            engine = null;
            if (e == null) return;
            try
            {
                if (!e.HasExited)
                {
                    // `taskkill /T /F` ends the whole process tree, so children started by the
                    // engine go too. `Kill` is a fallback if the parent survives.
                    RunHidden("taskkill", "/PID " + e.Id + " /T /F", 8000);
                    if (!e.HasExited) e.Kill();
                    e.WaitForExit(5000);
                }
            }
            catch { }
        }

        // Cierra un proceso Python que aun ocupe el puerto 4000.
        private bool FreePort4000()
        {
            // Returns true at once when no listener is found. If `netstat` fails, `RunHidden`
            // returns an empty string and the port is treated as free.
            int pid = Port4000Owner();
            if (pid <= 0) return true; // ya libre
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    string nm = p.ProcessName.ToLowerInvariant();
                    // Seguridad: solo cerrar si es un proceso Python (no el navegador ni otra app del usuario).
                    if (nm == "python" || nm == "pythonw")
                    {
                        Log("[INFO] Liberando puerto 4000 (PID " + pid + ")");
                        // Only python/pythonw owners are killed. Any other owner is left running,
                        // and the wait below then normally ends in false.
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("[AVISO] No se pudo cerrar el PID " + pid + " que ocupa el puerto 4000: " + ex.Message);
            }
            // Rechecks ten times with 300 ms sleeps, about 3 s, before giving up.
            for (int i = 0; i < 10; i++)
            {
                if (Port4000Owner() <= 0) return true;
                Thread.Sleep(300);
            }
            return false;
        }

        private static int Port4000Owner()
        {
            string outp = RunHidden("netstat", "-aon -p TCP", 6000);
            foreach (string raw in outp.Split('\n'))
            {
                string line = raw.Trim();
                string[] cols = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 5) continue;
                // netstat prints the state in the display language, so a listener is told by its
                // foreign port 0 instead.
                if (!cols[2].EndsWith(":0")) continue;
                // The colon in ":4000" keeps ports such as 14000 from matching. IPv6 rows like
                // "[::]:4000 [::]:0" match as well.
                if (!cols[1].EndsWith(":4000")) continue;
                int pid;
                // PIDs of 4 and below are skipped, and the first matching row's PID is returned.
                if (int.TryParse(cols[cols.Length - 1], out pid) && pid > 4) return pid;
            }
            return 0;
        }

        private static string RunHidden(string file, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Only stdout is read. The wait is capped at `timeoutMs` after output ends,
                    // and any failure returns an empty string.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(timeoutMs);
                    return o;
                }
            }
            catch { return ""; }
        }

        private void OpenLog()
        {
            try
            {
                // An empty file is created first, so Notepad opens an existing file even before
                // anything has been logged.
                if (!File.Exists(logPath)) File.WriteAllText(logPath, "");
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logPath + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        private void RotateLog()
        {
            try
            {
                // Rotates once the log exceeds 5 MiB (5,242,880 bytes). Only one backup, `.1`, is
                // kept, and it is replaced each time.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 5 * 1024 * 1024)
                {
                    string old = logPath + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(logPath, old);
                }
            }
            catch { }
        }

        private void Log(string line)
        {
            lock (logLock)
            {
                // Writes UTF-8 without a BOM, so appends never insert BOM bytes mid-file. Write
                // errors are dropped.
                try { File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
        }

        private void ExitApp()
        {
            // `exiting` is set before stopping the engine, so its exit event returns without a
            // warning.
            exiting = true;
            StopEngine();
            tray.Visible = false;
            tray.Dispose();
            // `ExitThread` ends this context's message loop, letting `Application.Run` in `Main`
            // return and the mutex be released.
            ExitThread();
            Application.Exit();
        }
    }
}
