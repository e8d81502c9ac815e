/*
 * Registers the plug-in, its toolbar setup and the Rhino commands that call BridgeSend and
 * BridgeSettings. Outside Rhino 8, loading queues a toolbar setup: an idle handler waits for a
 * start delay, an open document and no running command, then scripts the show-toolbar command.
 * That command opens the .rui file next to the plug-in assembly and makes its group visible. A
 * stored revision number marks a successful setup, so later starts skip it while the stored number
 * is at least the constant. On Rhino 8 the toolbar command only opens Rhino's own toolbar dialog
 * and prints which entries to pick.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Input;

namespace ZalnoRo
{
    public sealed class ZalnoRoPlugin : PlugIn
    {
        private const string ToolbarSetupRevisionKey = "ToolbarSetupRevision";
        /// <summary>
        /// The revision is stored after a successful setup; raising this constant makes the
        /// automatic setup run once more.
        /// </summary>
        private const int ToolbarSetupRevision = 14;

        /// <summary>
        /// Earliest UTC time at which the idle handler may act: three seconds after load, reset to
        /// two seconds after Initialized fires.
        /// </summary>
        private DateTime toolbarSetupNotBeforeUtc;
        /// <summary>
        /// Cleared once the setup keystrokes are sent; while false, the idle handler only
        /// unsubscribes.
        /// </summary>
        private bool toolbarSetupQueued;

        /// <summary>
        /// The constructor publishes the instance for static access by the other classes; it is
        /// null until Rhino creates the plug-in.
        /// </summary>
        public ZalnoRoPlugin() { Instance = this; }
        public static ZalnoRoPlugin Instance { get; private set; }

        /// <summary>
        /// Loading at startup lets the idle-driven toolbar setup run without the user starting a
        /// command first.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // On Rhino 8 no events are hooked, so no automatic setup is ever queued.
            if (RhinoApp.ExeVersion == 8)
                return LoadReturnCode.Success; // kein UI-Zugriff beim Start (vermeidet den Schwarzbild-Hang)

            toolbarSetupNotBeforeUtc = DateTime.UtcNow.AddSeconds(3);
            toolbarSetupQueued = true;
            // Removing each handler before adding it prevents a double subscription if OnLoad runs
            // more than once.
            RhinoApp.Initialized -= OnRhinoInitialized;
            RhinoApp.Initialized += OnRhinoInitialized;
            RhinoApp.Idle -= OnToolbarSetupIdle;
            RhinoApp.Idle += OnToolbarSetupIdle;

            return LoadReturnCode.Success;
        }

        internal bool ShowToolbar(bool force, out string errorMessage)
        {
            errorMessage = null;
            // Without force, a stored revision at or above the current one counts as already done.
            if (!force && Settings.GetInteger(ToolbarSetupRevisionKey, 0) >= ToolbarSetupRevision)
                return true;

            if (!MidanixToolbar.TryShow(out errorMessage))
                return false;

            // The revision is written only after TryShow succeeds, so a failed attempt is retried
            // on a later start.
            Settings.SetInteger(ToolbarSetupRevisionKey, ToolbarSetupRevision);
            return true;
        }

        private void OnRhinoInitialized(object sender, EventArgs eventArgs)
        {
            // A one-shot handler: the delay restarts from initialization, so a load at T followed
            // by initialization at T+5 s allows setup from T+7 s.
            RhinoApp.Initialized -= OnRhinoInitialized;
            toolbarSetupNotBeforeUtc = DateTime.UtcNow.AddSeconds(2);
        }

        private void OnToolbarSetupIdle(object sender, EventArgs eventArgs)
        {
            // Unsubscribes when nothing is queued or the current revision is already stored.
            if (!toolbarSetupQueued
                || Settings.GetInteger(ToolbarSetupRevisionKey, 0) >= ToolbarSetupRevision)
            {
                StopToolbarSetup();
                return;
            }

            if (DateTime.UtcNow < toolbarSetupNotBeforeUtc)
                return;

            // Waits while there is no document or a command is running; the handler stays hooked
            // and checks again on the next idle.
            if (RhinoDoc.ActiveDoc == null || IsCommandRunning())
                return;

            // Both handlers are removed before sending, so at most one setup attempt is made per
            // session.
            toolbarSetupQueued = false;
            StopToolbarSetup();
            // The scripted command calls ShowToolbar with force true, which stores the revision on
            // success.
            RhinoApp.SendKeystrokes("_MidanixShowToolbar", true);
        }

        private void StopToolbarSetup()
        {
            RhinoApp.Initialized -= OnRhinoInitialized;
            RhinoApp.Idle -= OnToolbarSetupIdle;
        }

        private static bool IsCommandRunning()
        {
            // InCommand() is looked up by reflection; if it is absent or does not return an int, no
            // command is assumed to run.
            var method = typeof(RhinoApp).GetMethod("InCommand", Type.EmptyTypes);
            // A count above zero means a command is running.
            return method != null
                && method.Invoke(null, null) is int commandCount
                && commandCount > 0;
        }
    }

    internal static class MidanixToolbar
    {
        private const string ToolbarFileName = "ZalnoRo.rui";
        private const string ToolbarGroupName = "MIDANIX.ai";
        private static readonly Guid ToolbarFileId = new Guid("6ef65073-a814-4c91-a9c4-22338aa9a8ed");

        /// <summary>
        /// Returns false with a message when there is no plug-in instance, the .rui file is
        /// missing, a stale copy cannot be closed, the file cannot be opened, Rhino 8 is running or
        /// the group is not found or stays hidden.
        /// </summary>
        internal static bool TryShow(out string errorMessage)
        {
            errorMessage = null;
            try
            {
                var plugin = ZalnoRoPlugin.Instance;
                if (plugin == null)
                {
                    errorMessage = "Plugin-Instanz ist nicht verfuegbar.";
                    return false;
                }
                // The .rui file is expected in the same folder as the plug-in assembly.
                var pluginDir = Path.GetDirectoryName(plugin.Assembly.Location) ?? string.Empty;
                var toolbarPath = Path.Combine(pluginDir, ToolbarFileName);
                if (!File.Exists(toolbarPath))
                {
                    errorMessage = "ZalnoRo.rui fehlt neben ZalnoRo.rhp: " + toolbarPath;
                    return false;
                }

                var toolbarFiles = RhinoApp.ToolbarFiles;
                // A file already open at this path is reused. Otherwise an open file with the
                // fixed id is reused only if its path matches; if not, it is closed so that the
                // copy beside the assembly can be opened.
                var toolbarFile = toolbarFiles.FindByPath(toolbarPath);
                var openToolbarFile = FindOpenToolbarFile(toolbarFiles);
                if (toolbarFile == null && openToolbarFile != null)
                {
                    if (PathsMatch(openToolbarFile.Path, toolbarPath))
                        toolbarFile = openToolbarFile;
                    else if (!openToolbarFile.Close(false))
                    {
                        errorMessage = "Veraltete ZalnoRo.rui konnte nicht geschlossen werden: " + openToolbarFile.Path;
                        return false;
                    }
                }

                if (toolbarFile == null)
                    toolbarFile = toolbarFiles.Open(toolbarPath);

                if (toolbarFile == null)
                {
                    errorMessage = "Rhino konnte ZalnoRo.rui nicht oeffnen.";
                    return false;
                }

                // On Rhino 8 the file is opened but the group is left for the user to pick.
                if (RhinoApp.ExeVersion == 8)
                {
                    errorMessage = "Rhino 8 erfordert die manuelle Auswahl unter ShowToolbar.";
                    return false;
                }

                // An exact name lookup comes first, then a case-insensitive scan of all groups.
                var group = toolbarFile.GetGroup(ToolbarGroupName);
                if (group == null)
                {
                    for (var i = 0; i < toolbarFile.GroupCount; i++)
                    {
                        var candidate = toolbarFile.GetGroup(i);
                        if (candidate != null
                            && string.Equals(candidate.Name, ToolbarGroupName, StringComparison.OrdinalIgnoreCase))
                        {
                            group = candidate;
                            break;
                        }
                    }
                }

                if (group != null)
                {
                    group.Visible = true;
                    // Visible is read back to confirm that the group really was shown.
                    if (group.Visible)
                        return true;
                }

                // Reached when no matching group exists or it did not become visible.
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = "Toolbar-Gruppe MIDANIX.ai wurde nicht gefunden.";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        private static ToolbarFile FindOpenToolbarFile(ToolbarFileCollection toolbarFiles)
        {
            foreach (var toolbarFile in toolbarFiles)
            {
                // Open files are matched by the fixed file id, not by path.
                if (toolbarFile != null && toolbarFile.Id == ToolbarFileId)
                    return toolbarFile;
            }
            return null;
        }

        private static bool PathsMatch(string firstPath, string secondPath)
        {
            if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath))
                return false;

            // Both paths are made absolute, trailing separators are trimmed and the comparison
            // ignores case: "C:\Plug\ZalnoRo.rui" matches "c:\plug\zalnoro.rui\".
            var firstFullPath = Path.GetFullPath(firstPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var secondFullPath = Path.GetFullPath(secondPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(firstFullPath, secondFullPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The four send commands differ only in view or model and in the newWindow flag; the Window
    /// variants pass true.
    /// </summary>
    public class MidanixSendViewCommand : Command
    {
        public override string EnglishName => "MidanixSendView";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => BridgeSend.SendView(doc, false);
    }

    public class MidanixSendViewWindowCommand : Command
    {
        public override string EnglishName => "MidanixSendViewWindow";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => BridgeSend.SendView(doc, true);
    }

    public class MidanixSendModelCommand : Command
    {
        public override string EnglishName => "MidanixSendModel";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => BridgeSend.SendModel(doc, false);
    }

    public class MidanixSendModelWindowCommand : Command
    {
        public override string EnglishName => "MidanixSendModelWindow";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => BridgeSend.SendModel(doc, true);
    }

    public class MidanixSettingsCommand : Command
    {
        public override string EnglishName => "MidanixSettings";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var url = BridgeSettings.ServerUrl;
            // The current URL is offered as the default, and empty input is accepted.
            var result = RhinoGet.GetString("MIDANIX Server-URL (z. B. https://bridge-server.example oder http://localhost:5000)", true, ref url);
            if (result != Result.Success) return result;
            url = (url ?? string.Empty).Trim();
            // Blank input returns Nothing and keeps the previous URL.
            if (url.Length == 0) return Result.Nothing;
            BridgeSettings.ServerUrl = url;
            RhinoApp.WriteLine("MIDANIX: Server-URL gesetzt auf " + BridgeSettings.ServerUrl);
            return Result.Success;
        }
    }

    /// <summary>
    /// ScriptRunner style is required because this command runs another command through RunScript.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public sealed class MidanixShowToolbarCommand : Command
    {
        public override string EnglishName => "MidanixShowToolbar";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = ZalnoRoPlugin.Instance;
            if (plugin == null)
                return Result.Failure;

            if (RhinoApp.ExeVersion == 8)
            {
                RhinoApp.WriteLine("MIDANIX: Waehle Library ZalnoRo und Toolbar MIDANIX.ai.");
                // The result only reflects whether the toolbar dialog command could be run.
                return RhinoApp.RunScript("_ShowToolbar", false) ? Result.Success : Result.Failure;
            }

            // force true ignores the stored revision, so a manual run always tries to show the
            // toolbar.
            if (plugin.ShowToolbar(true, out var errorMessage))
            {
                RhinoApp.WriteLine("MIDANIX: Toolbar MIDANIX.ai wurde eingeblendet.");
                return Result.Success;
            }

            RhinoApp.WriteLine("MIDANIX: Toolbar konnte nicht angezeigt werden: " + errorMessage);
            return Result.Failure;
        }
    }
}
