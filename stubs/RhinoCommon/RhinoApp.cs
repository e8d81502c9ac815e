// Stand-in for Rhino 7 (the CAD host) and its RhinoApp class: not Rhino itself. It loads one plug-in,
// opens a .3dm as the active document and runs the commands typed on standard input.
// Start: mono RhinoCommon.exe PlugIn.rhp [model.3dm]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly BlockingCollection<string> typedLines = new BlockingCollection<string>();
        private static readonly Queue<string> keystrokes = new Queue<string>();
        private static readonly List<Command> commands = new List<Command>();

        public static int ExeVersion => 7;

        private static int commandsRunning;

        /// <summary>Number of commands running now; read by plug-ins to wait for an idle command line.</summary>
        public static int InCommand() => commandsRunning;

        public static event EventHandler Initialized;
        public static event EventHandler Idle;

        public static ToolbarFileCollection ToolbarFiles { get; } = new ToolbarFileCollection();

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>The text is typed at the command line; it is read before any further input.</summary>
        public static void SendKeystrokes(string characters, bool appendReturn) => keystrokes.Enqueue(characters);

        /// <summary>Runs the text as a command; false when no command has that name.</summary>
        public static bool RunScript(string script, bool echo) => RunCommand(script) != null;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono RhinoCommon.exe PlugIn.rhp [model.3dm]");
                return 2;
            }
            RhinoDoc.ActiveDoc = new RhinoDoc(args.Length > 1 ? args[1] : null);
            var types = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            commands.AddRange(types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)));
            var errorMessage = string.Empty;
            if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
            {
                Console.WriteLine("Plug-in could not be loaded: " + errorMessage);
                return 1;
            }
            Initialized?.Invoke(null, EventArgs.Empty);

            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    typedLines.Add(line);
                typedLines.CompleteAdding();
            }) { IsBackground = true }.Start();

            string typed;
            while ((typed = ReadLine("Command: ")) != null)
            {
                if (typed.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
                    break;
                if (typed.Trim().Length > 0)
                    RunCommand(typed);
            }
            return 0;
        }

        /// <summary>Prompts, then waits for the next typed line and raises Idle about every 100 ms meanwhile;
        /// null at the end of input.</summary>
        internal static string ReadLine(string prompt)
        {
            Console.Write(prompt);
            while (true)
            {
                if (keystrokes.Count > 0)
                {
                    var line = keystrokes.Dequeue();
                    Console.WriteLine(line);
                    return line;
                }
                if (typedLines.TryTake(out var typed, 100))
                    return typed;
                if (typedLines.IsCompleted)
                {
                    Console.WriteLine();
                    return null;
                }
                Idle?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Runs the command with that English name (leading '_' ignored) and prints its result.</summary>
        private static Command RunCommand(string name)
        {
            name = name.Trim().TrimStart('_');
            var command = commands.Find(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                WriteLine("Unknown command: " + name);
                return null;
            }
            commandsRunning++;
            Result result;
            try { result = command.Run(RhinoDoc.ActiveDoc); }
            catch (Exception ex)
            {
                WriteLine(command.EnglishName + " failed: " + ex);
                result = Result.Failure;
            }
            finally { commandsRunning--; }
            WriteLine(command.EnglishName + ": " + result);
            return command;
        }
    }
}
