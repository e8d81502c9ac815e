using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZalnoRo.Tests
{
    /// <summary>The Rhino stand-in started with the plug-in as a user starts it, with its own settings
    /// folder and opener log, and stubs/ first on PATH.</summary>
    internal sealed class RhinoHost
    {
        internal static readonly string Root = FindRoot();
        internal static readonly string Bin = Path.Combine(Root, "bin");
        internal static readonly string Sample = Path.Combine(Root, "stubs", "sample.3dm");

        /// <summary>
        /// Each RhinoHost gets fresh folders, so tests never share settings or opened addresses.
        /// Several Run calls on one host do share them, which the tests use to check what a second
        /// start sees.
        /// </summary>
        internal readonly string SettingsDir = NewTempDir();
        internal readonly string OpenerLog = Path.Combine(NewTempDir(), "xdg-open.log");
        /// <summary>
        /// Writable so that a test can point the host at a copy of the plug-in in another folder.
        /// </summary>
        internal string PlugIn = Path.Combine(Bin, "ZalnoRo.rhp");

        /// <summary>Types the lines, waits idleSeconds at each null line and at the end, types Exit and
        /// returns all that was printed.</summary>
        internal string Run(string model, double idleSeconds, params string[] typed)
        {
            // With a null model no second argument is passed, and the host opens an empty untitled
            // document.
            var start = StartInfo(Path.Combine(Bin, "RhinoCommon.exe"), "\"" + PlugIn + "\"" + (model == null ? "" : " \"" + model + "\""));
            start.RedirectStandardInput = true;
            start.EnvironmentVariables["RHINO_SETTINGS_DIR"] = SettingsDir;
            start.EnvironmentVariables["XDG_OPEN_LOG"] = OpenerLog;
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var process = Process.Start(start);
            // Both output streams are drained from the start, so the host cannot stall on a full
            // pipe while lines and pauses are still being sent.
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            // The appended null gives the final pause. Example: typed ("MidanixSettings", null,
            // "x") with idleSeconds 4 writes MidanixSettings, waits 4 s, writes x, waits 4 s
            // again, then types Exit.
            foreach (var line in typed.Append(null))
            {
                if (line != null) { process.StandardInput.WriteLine(line); continue; }
                // Flushing first lets the lines written so far reach the host during the pause.
                process.StandardInput.Flush();
                Thread.Sleep(TimeSpan.FromSeconds(idleSeconds));
            }
            process.StandardInput.WriteLine("Exit");
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) process.Kill();
            // Standard error comes after all of standard output, not interleaved with it.
            return output.Result + errors.Result;
        }

        internal string Setting(string key) => ValueIn(Path.Combine(SettingsDir, "ZalnoRo.settings"), key);

        /// <summary>The value of the key=value line for key in the file, null when there is none.</summary>
        internal static string ValueIn(string path, string key)
            => File.ReadAllLines(path).SingleOrDefault(l => l.StartsWith(key + "="))?.Substring(key.Length + 1);

        internal string[] Opened => File.Exists(OpenerLog) ? File.ReadAllLines(OpenerLog) : new string[0];

        internal static ProcessStartInfo StartInfo(string exe, string arguments) => new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        internal static string NewTempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalnoro-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The trailing separator is trimmed because GetDirectoryName of a path ending in one
        /// returns that same folder, so the loop would never climb.
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>The handover server stand-in on a free loopback port, stopped after the test class.</summary>
    public sealed class BridgeServerProcess : IDisposable
    {
        private readonly Process process;
        internal readonly string Store = RhinoHost.NewTempDir();
        internal readonly string Url;

        public BridgeServerProcess()
        {
            // Port 0 makes the system pick a free port; the probe is stopped so the server can
            // bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(RhinoHost.StartInfo(Path.Combine(RhinoHost.Bin, "BridgeServer.exe"), Url + "/ \"" + Store + "\""));
            // The server prints this line only after its listener has started, so no test request
            // comes before the port is served.
            process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Each upload leaves exactly one .query file beside its body.
        /// </summary>
        internal int UploadCount => Directory.GetFiles(Store, "*.query").Length;

        /// <summary>The query values stored with an upload.</summary>
        internal string Meta(string id, string key) => RhinoHost.ValueIn(Path.Combine(Store, id + ".query"), key);

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
