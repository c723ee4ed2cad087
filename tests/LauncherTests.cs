using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace McBrowserLauncher.Tests
{
    // The tests share port 4000 and the log beside them, so they stay in one class, whose tests
    // xunit runs one at a time. The launcher's folder is this output folder, laid out by the
    // project file as stubs/start lays out the exe's.
    public sealed class LauncherTests : IDisposable
    {
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogPath = Path.Combine(Dir, "data", "logs", "mcbrowser.log");
        private const string Banner = "==== McBrowser v1.3.20 iniciando motor";

        private readonly List<Process> started = new List<Process>();
        private TrayContext tray;

        static LauncherTests()
        {
            // stubs/ first on PATH, as stubs/start puts it; BROWSER=true keeps the engine's first
            // opening of the panel from starting a real browser.
            Environment.SetEnvironmentVariable("PATH", StubsDir() + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("BROWSER", "true");
        }

        public LauncherTests()
        {
            File.Delete(LogPath);
        }

        public void Dispose()
        {
            if (tray != null)
            {
                // The user's way out; the kills below catch what a broken exit leaves running.
                Process e = Engine();
                if (e != null) started.Add(e);
                Click("Salir de McBrowser");
            }
            foreach (Process p in started)
            {
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        [Fact]
        public void StartRunsTheBundledEngineAndLogsItsOutput()
        {
            StartLauncher();
            Assert.True(Eventually(() => ReadLog().Contains(Path.Combine(Dir, "runtime", "python.exe")), 5));
            Assert.StartsWith(Banner, ReadLog());
        }

        [Fact]
        public void EngineAlreadyAnsweringStartsNoOtherEngine()
        {
            StartOwnEngine();
            tray = new TrayContext();
            Assert.Null(Engine());
            Assert.DoesNotContain(Banner, ReadLog());
        }

        [Fact]
        public void RestartStopsTheEngineAndStartsOneThatLeavesThePanelToTheLauncher()
        {
            Process old = StartLauncher();

            Click("Reiniciar motor");

            Assert.True(old.WaitForExit(5000));
            Assert.True(Eventually(() => Program.EngineAlive(1000), 15));
            Assert.NotSame(old, Engine());
            string log = ReadLog();
            int stopped = log.IndexOf("==== Motor detenido");
            int second = log.LastIndexOf(Banner);
            Assert.InRange(stopped, log.IndexOf(Banner) + 1, second - 1);
            Assert.True(Eventually(() => ReadLog().Substring(second).Contains("escuchando en"), 5));
            Assert.DoesNotContain("Abriendo el panel", ReadLog().Substring(second));
        }

        [Fact]
        public void ExitStopsTheEngine()
        {
            Process engine = StartLauncher();

            Click("Salir de McBrowser");

            Assert.True(engine.WaitForExit(5000));
            Assert.False(Program.EngineAlive(1000));
        }

        [Fact]
        public void ViewLogCreatesAMissingLogAndShowsIt()
        {
            StartOwnEngine();
            tray = new TrayContext();
            Assert.False(File.Exists(LogPath));

            Click("Ver registro (log)");

            Assert.True(File.Exists(LogPath));
            // The notepad stand-in shows the log with xmessage.
            Assert.True(Eventually(() => Process.GetProcessesByName("xmessage").Length > 0, 10));
            started.AddRange(Process.GetProcessesByName("xmessage"));
        }

        [Fact]
        public void EngineThatStopsByItselfIsLoggedWithItsExitCode()
        {
            Process engine = StartLauncher();

            Process.GetProcessById(engine.Id).Kill();

            Assert.True(engine.WaitForExit(5000));
            Assert.True(Eventually(() => ReadLog().Contains("==== Motor detenido (código " + engine.ExitCode + ") ===="), 5));
        }

        // netstat prints the state in the display language; the stand-in takes it from the locale.
        // A launcher that misses the stale engine ends in a dialog, so it runs as a child.
        [Theory]
        [InlineData("C.UTF-8")]
        [InlineData("es_ES.UTF-8")]
        public void StalePythonOnThePortIsKilledAndTheEngineStarts(string locale)
        {
            Process stale = Hold(Path.Combine(Dir, "runtime", "python.exe"));
            Environment.SetEnvironmentVariable("LC_ALL", locale);
            Run("mono", "McBrowserLauncher.exe");
            Environment.SetEnvironmentVariable("LC_ALL", null);
            Assert.True(stale.WaitForExit(20000));
            Assert.True(Eventually(() => Program.EngineAlive(1000), 15));
            // The child's engine, which killing the child leaves running.
            started.AddRange(Process.GetProcessesByName("python"));
            Assert.Contains("[INFO] Liberando puerto 4000 (PID " + stale.Id + ")", ReadLog());
        }

        [Fact]
        public void PortHeldByAnotherProgramIsLeftAloneAndReported()
        {
            // Debian's python3 runs as "python3", which the launcher does not kill. The dialog
            // that follows ends the process, so the launcher runs as a child.
            Process other = Hold("/usr/bin/python3");
            Run("mono", "McBrowserLauncher.exe");
            Assert.True(Eventually(() => ReadLog().Contains("[ERROR] El puerto 4000 sigue ocupado"), 40));
            Assert.False(other.HasExited);
            Assert.DoesNotContain(Banner, ReadLog());
        }

        [Fact]
        public void LogAboveFiveMebibytesIsRotatedAtStart()
        {
            StartOwnEngine();
            File.WriteAllText(LogPath + ".1", "anterior");
            File.WriteAllText(LogPath, new string('x', 5 * 1024 * 1024 + 1));
            tray = new TrayContext();
            Assert.False(File.Exists(LogPath));
            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(LogPath + ".1").Length);
        }

        private static string StubsDir([CallerFilePath] string source = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "stubs"));
        }

        private static bool Eventually(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        private static string ReadLog()
        {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        // Creates the launcher in this process, as Main does, and waits for its engine to answer.
        private Process StartLauncher()
        {
            tray = new TrayContext();
            Assert.True(Eventually(() => Program.EngineAlive(1000), 15));
            return Engine();
        }

        private Process Engine()
        {
            return (Process)typeof(TrayContext).GetField("engine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        private void Click(string text)
        {
            NotifyIcon icon = (NotifyIcon)typeof(TrayContext).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            foreach (ToolStripItem item in icon.ContextMenuStrip.Items)
                if (item.Text == text) item.PerformClick();
        }

        private Process Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false });
            started.Add(p);
            return p;
        }

        private void StartOwnEngine()
        {
            Run(Path.Combine(Dir, "runtime", "python.exe"), "main.py");
            Assert.True(Eventually(() => Program.EngineAlive(1000), 15));
        }

        // A program that holds 127.0.0.1:4000 without answering; SO_REUSEADDR lets it bind while
        // earlier tests' connections linger in TIME_WAIT.
        private Process Hold(string python)
        {
            Process p = Run(python, "-c \"import socket, time; s = socket.socket(); "
                + "s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind(('127.0.0.1', 4000)); s.listen(); time.sleep(120)\"");
            Thread.Sleep(500);
            return p;
        }
    }
}
