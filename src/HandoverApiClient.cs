/*
 * Uploads a payload to the server's ingest endpoint and then opens the resulting handover in a
 * desktop app or a browser. Ingest sends raw bytes with the mode, file name and metadata as query
 * parameters, and extracts the handover id from the JSON reply with a regular expression.
 * SendToApp tries a custom URL scheme first and falls back to a browser tab. OpenNewWindow asks
 * the Windows default browser for a new window and otherwise uses the same browser fallback. The
 * calls block the calling thread, and failures are printed to the Rhino command line rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;

namespace ZalnoRo
{
    internal static class HandoverApiClient
    {
        /// <summary>
        /// One client is shared by all uploads; the five-minute timeout leaves room for large model
        /// files.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        // POST raw bytes. Liefert handover_id oder null.
        public static string Ingest(string serverUrl, string mode, byte[] data, string filename,
                                     Dictionary<string, string> meta)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(serverUrl.TrimEnd('/'))
                  .Append("/api/rhino/ingest?mode=").Append(Uri.EscapeDataString(mode))
                  .Append("&filename=").Append(Uri.EscapeDataString(filename ?? string.Empty));
                // Metadata entries with null or empty values are left out; keys and values are
                // escaped.
                if (meta != null)
                    foreach (var kv in meta)
                        if (!string.IsNullOrEmpty(kv.Value))
                            sb.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));

                using var content = new ByteArrayContent(data);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The async call is blocked on, so a timeout or network error surfaces as an
                // exception in the catch below.
                using var resp = _http.PostAsync(sb.ToString(), content).GetAwaiter().GetResult();
                // The body is read before the status check so that the server's error text can be
                // printed.
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                { RhinoApp.WriteLine($"MIDANIX: Upload fehlgeschlagen (HTTP {(int)resp.StatusCode}). {body}"); return null; }

                // Only a string value matches: {"handover_id": "abc"} yields abc.
                var m = System.Text.RegularExpressions.Regex.Match(body, "\"handover_id\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
                RhinoApp.WriteLine("MIDANIX: Antwort ohne handover_id.");
                return null;
            }
            catch (Exception ex)
            { RhinoApp.WriteLine("MIDANIX: Upload-Fehler: " + ex.Message); return null; }
        }

        // Zustellung am SELBEN Fenster: "Senden" = offenen Canvas laden.
        // Erst der web+midanix://-Protokoll-Handler (Desktop-App). Fehlt er:
        // `canvas?handover=`-Tab im Default-Browser oeffnen.
        public static void SendToApp(string serverUrl, string handoverId)
        {
            var baseUrl = serverUrl.TrimEnd('/');
            // This tab URL is used only if the URL scheme cannot be opened.
            var tabUrl = baseUrl + "/canvas?handover=" + Uri.EscapeDataString(handoverId);

            var proto = "web+midanix://h/" + Uri.EscapeDataString(handoverId);
            try
            {
                // On Windows, a shell start that does not throw counts as delivered; only an
                // exception leads to the browser fallback.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo(proto) { UseShellExecute = true });
                    return;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // macOS uses open and other systems use xdg-open; the exit code decides
                    // whether the browser fallback runs.
                    if (TryOpenWithExitCode("open", proto)) return;
                }
                else
                {
                    if (TryOpenWithExitCode("xdg-open", proto)) return;
                }
            }
            catch { }

            // Protokoll-Handler fehlt/schlug fehl -> Canvas-Tab im Default-Browser oeffnen.
            OpenInDefaultBrowser(tabUrl);
            // The install hint is printed only on the fallback path, because a successful scheme
            // launch returns earlier.
            RhinoApp.WriteLine("MIDANIX: Tipp: 'MIDANIX' als App installieren, dann landet das direkt im offenen Fenster -> " + baseUrl + "/plugin");
        }

        // Bewusst NEUES Browserfenster des Standardbrowsers erzwingen.
        public static void OpenNewWindow(string serverUrl, string handoverId)
        {
            var url = serverUrl.TrimEnd('/') + "/canvas?handover=" + Uri.EscapeDataString(handoverId);
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var exe = GetDefaultBrowserExeWindows();
                    // The registry lookup must yield an executable that exists on disk.
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                    {
                        // The browser is started with --new-window and the quoted URL.
                        Process.Start(new ProcessStartInfo(exe, $"--new-window \"{url}\"") { UseShellExecute = true });
                        return;
                    }
                }
            }
            catch { }
            // This is reached on non-Windows systems or when no browser path is found; the default
            // opener gives no new-window guarantee.
            OpenInDefaultBrowser(url);
        }

        private static void OpenInDefaultBrowser(string url)
        {
            try
            {
                // On Windows the URL is shell-executed; macOS and Linux pass it quoted to open or
                // xdg-open.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) Process.Start("open", "\"" + url + "\"");
                else Process.Start("xdg-open", "\"" + url + "\"");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("MIDANIX: Browser konnte nicht geoeffnet werden: " + ex.Message);
                // The URL is printed so that it can be opened by hand.
                RhinoApp.WriteLine("MIDANIX: Bitte manuell oeffnen: " + url);
            }
        }

        // Startet das Tool und prueft den ExitCode; laeuft es nach 4s noch, gilt es als geoeffnet.
        private static bool TryOpenWithExitCode(string exe, string arg)
        {
            try
            {
                // Shell execution is turned off so that the exit code can be read and the output
                // stays hidden; the argument is quoted.
                var psi = new ProcessStartInfo(exe, "\"" + arg + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                if (!proc.WaitForExit(4000)) return true; // still running -> likely opened
                // A finished process counts as opened only with exit code 0.
                return proc.ExitCode == 0;
            }
            catch { return false; }
        }

        private static string GetDefaultBrowserExeWindows()
        {
            try
            {
                // Reads the user's ProgId for http URLs by running the reg tool.
                var progId = RegQuery(@"HKCU\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "ProgId");
                if (string.IsNullOrEmpty(progId)) return null;
                // Then reads the default value of that ProgId's open command.
                var cmd = RegQuery(@"HKEY_CLASSES_ROOT\" + progId + @"\shell\open\command", null);
                if (string.IsNullOrEmpty(cmd)) return null;
                // A quoted .exe path is preferred: "\"C:\\B\\b.exe\" %1" yields C:\B\b.exe.
                // Otherwise the text is cut after the first ".exe".
                var m = System.Text.RegularExpressions.Regex.Match(cmd, "\"([^\"]+?\\.exe)\"");
                if (m.Success) return m.Groups[1].Value;
                int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (i > 0) return cmd.Substring(0, i + 4).Trim('"', ' ');
            }
            catch { }
            return null;
        }

        private static string RegQuery(string key, string value)
        {
            try
            {
                // /ve queries a key's default value and /v a named value.
                var args = $"query \"{key}\" " + (string.IsNullOrEmpty(value) ? "/ve" : "/v " + value);
                var psi = new ProcessStartInfo("reg", args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return null;
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child process.
                var stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                // The captured text is the rest of the first line after "REG_SZ" and its
                // whitespace.
                var m = System.Text.RegularExpressions.Regex.Match(stdout, @"REG_SZ\s+(.+)");
                return m.Success ? m.Groups[1].Value.Trim() : null;
            }
            catch { return null; }
        }
    }
}
