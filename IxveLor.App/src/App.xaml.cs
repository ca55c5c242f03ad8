using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using IxveLor.Core;

namespace IxveLor.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the mutex stays owned for the life of the process; the name
        /// check alone would not keep it.
        /// </summary>
        private static Mutex? _single;
        // Per-session pipe name, so each logon session has its own single instance and its
        // own Explorer-forwarded scans.
        private static readonly string PipeName = "IxveLor.UI." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        private MainWindow? _window;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string? path = ParseScanPath(e.Args);   // Explorer context menu: --scan <path>
            bool created;
            _single = new Mutex(true, @"Local\IxveLor.UI", out created);   // per-session: one instance per session
            if (!created) { Forward(path); Shutdown(0); return; }  // an instance exists: hand the scan to it
            // The listener starts before _window is set, so a request arriving in that gap is
            // dropped by the null check.
            new Thread(Listen) { IsBackground = true, Name = "ui-single-instance" }.Start();
            _window = new MainWindow();
            MainWindow = _window;
            _window.Show();
            if (path != null) _window.ExternalRequest(path);       // first Explorer-forwarded scan
        }

        internal static string? ParseScanPath(string[] args)
        {
            int i = Array.IndexOf(args, "--scan");
            if (i < 0 || i + 1 >= args.Length) return null;
            string path = args[i + 1].Trim().TrimEnd('"');  // Explorer appends a stray `"`
            if (path.Length == 2 && path[1] == ':') path += @"\"; // "C:" -> "C:\" for the scan walk
            return path == "" ? null : path;
        }

        private static void Forward(string? path)
        {
            try
            {
                using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Waits up to 5 seconds for the running copy; on timeout or any error the scan is
                // lost and this copy still exits.
                c.Connect(5000);
                using var w = new StreamWriter(c);
                // Sends an empty string when no path was given.
                w.Write(path ?? "");
            }
            catch { }
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    using var s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    // Only one server instance exists at a time; a new one is created after each
                    // client.
                    s.WaitForConnection();
                    using var r = new StreamReader(s);
                    // Returns once the client disposes its writer and closes the pipe.
                    string path = r.ReadToEnd();
                    // Runs on the listener thread, so the window call is marshalled to the UI
                    // thread.
                    Dispatcher.BeginInvoke(new Action(() => _window?.ExternalRequest(path)));
                }
                catch { Thread.Sleep(500); }
            }
        }
    }
}
