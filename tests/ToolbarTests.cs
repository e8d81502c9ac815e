/*
 * Checks MidanixShowToolbar when run by hand, when the toolbar file or group is missing, and when
 * started automatically while the host idles.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalnoRo.Tests
{
    public class ToolbarTests
    {
        [Fact]
        public void ShowToolbarShowsTheGroupAndStoresTheRevision()
        {
            var host = new RhinoHost();

            var output = host.Run(null, 0, "MidanixShowToolbar");

            Assert.Contains("MIDANIX: Toolbar MIDANIX.ai wurde eingeblendet.", output);
            // The stored revision is what keeps the automatic start from showing the toolbar
            // again.
            Assert.Equal("14", host.Setting("ToolbarSetupRevision"));
        }

        [Fact]
        public void ShowToolbarFailsNamingAMissingRuiOrGroup()
        {
            var host = new RhinoHost();
            var dir = RhinoHost.NewTempDir();
            // Only the plug-in is copied, so no .rui file sits beside it.
            host.PlugIn = Path.Combine(dir, "ZalnoRo.rhp");
            File.Copy(Path.Combine(RhinoHost.Bin, "ZalnoRo.rhp"), host.PlugIn);

            var output = host.Run(null, 0, "MidanixShowToolbar");
            Assert.Contains("MIDANIX: Toolbar konnte nicht angezeigt werden: ZalnoRo.rui fehlt neben ZalnoRo.rhp: " + Path.Combine(dir, "ZalnoRo.rui"), output);
            Assert.Contains("MidanixShowToolbar: Failure", output);

            // The same .rui with its group renamed loads but lacks MIDANIX.ai.
            File.WriteAllText(Path.Combine(dir, "ZalnoRo.rui"),
                File.ReadAllText(Path.Combine(RhinoHost.Bin, "ZalnoRo.rui")).Replace("MIDANIX.ai", "Andere"));
            output = host.Run(null, 0, "MidanixShowToolbar");
            Assert.Contains("MIDANIX: Toolbar konnte nicht angezeigt werden: Toolbar-Gruppe MIDANIX.ai wurde nicht gefunden.", output);
            // Any setting write would create this file, so its absence shows that neither failure
            // stored a revision.
            Assert.False(File.Exists(Path.Combine(host.SettingsDir, "ZalnoRo.settings")));
        }

        [Fact]
        public void StartupShowsTheToolbarOnceUntilTheRevisionIsStored()
        {
            var host = new RhinoHost();

            // No lines are typed. During the 4 s pause the host raises Idle, and it echoes the
            // keystrokes the plug-in sends, which is how _MidanixShowToolbar appears in the
            // output.
            var output = host.Run(RhinoHost.Sample, 4);
            Assert.Single(Regex.Matches(output, "_MidanixShowToolbar").Cast<Match>());
            Assert.Single(Regex.Matches(output, "MIDANIX: Toolbar MIDANIX.ai wurde eingeblendet.").Cast<Match>());
            Assert.Equal("14", host.Setting("ToolbarSetupRevision"));

            // Same host, so the same settings folder holds the revision from the first run.
            output = host.Run(RhinoHost.Sample, 4);
            Assert.DoesNotContain("MidanixShowToolbar", output);

            // While a command waits for input, the toolbar waits until it has ended.
            host = new RhinoHost();
            // The null pause leaves MidanixSettings waiting at its prompt, where InCommand is 1.
            // The regex shows the toolbar command is typed only once that command has finished.
            output = host.Run(RhinoHost.Sample, 4, "MidanixSettings", null, "http://127.0.0.1:5000");
            Assert.Equal("http://127.0.0.1:5000", host.Setting("ServerUrl"));
            Assert.Matches("MidanixSettings: Success\\s+Command: _MidanixShowToolbar", output);
        }
    }
}
