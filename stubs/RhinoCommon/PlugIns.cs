// Stand-in for RhinoCommon's plug-in, command and command-line input types: not Rhino itself.
// Plug-in settings persist as key=value lines in $RHINO_SETTINGS_DIR (default ~/.config/RhinoStub).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected PlugIn() { Settings = new PersistentSettings(GetType().Assembly.GetName().Name); }

        public PersistentSettings Settings { get; }
        public Assembly Assembly => GetType().Assembly;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }

    public sealed class PersistentSettings
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PersistentSettings(string plugInName)
        {
            var folder = Environment.GetEnvironmentVariable("RHINO_SETTINGS_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoStub");
            path = Path.Combine(folder, plugInName + ".settings");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path).Where(l => l.Contains('=')))
                values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        }

        public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var value) ? value : defaultValue;

        public void SetString(string key, string value)
        {
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(entry => entry.Key + "=" + entry.Value));
        }

        public int GetInteger(string key, int defaultValue)
            => int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public void SetInteger(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));
    }
}

namespace Rhino.Commands
{
    /// <summary>
    /// Only four results exist here; RhinoCommon's Result also has members such as UnknownCommand
    /// and ExitRhino.
    /// </summary>
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive }

    public enum Style { ScriptRunner }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        /// <summary>
        /// The style is dropped in this stub, unlike RhinoCommon, whose attribute keeps it in its
        /// Styles property.
        /// </summary>
        public CommandStyleAttribute(Style styles) { }
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>
        /// Every run here gets RunMode.Interactive; RhinoCommon also has RunMode.Scripted, used
        /// when a command runs from a script or macro.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>Prompts with the current value as default. A blank line gives Nothing (or Cancel when
        /// nothing is not accepted) and the end of input Cancel, both leaving the value as it was.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var line = RhinoApp.ReadLine(string.IsNullOrEmpty(outputString) ? prompt + ": " : prompt + " <" + outputString + ">: ");
            if (line == null) return Result.Cancel;
            if (line.Trim().Length == 0) return acceptNothing ? Result.Nothing : Result.Cancel;
            outputString = line;
            return Result.Success;
        }
    }
}
