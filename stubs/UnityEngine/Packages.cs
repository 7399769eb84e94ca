// Stand-ins of two Unity-side packages the game names: DOTween (only its namespace is imported)
// and the in-game debug console (commands registered from [ConsoleMethod] methods and run from a
// typed line).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween { }
}

namespace IngameDebugConsole
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConsoleMethodAttribute : Attribute
    {
        public string Command { get; }
        public string Description { get; }

        public ConsoleMethodAttribute(string command, string description)
        {
            this.Command = command;
            this.Description = description;
        }
    }

    public static class DebugLogConsole
    {
        private static readonly List<(string command, string description, MethodInfo method)> commands = new List<(string, string, MethodInfo)>();

        public static void AddCommand(string command, string description, MethodInfo method) => commands.Add((command, description, method));

        /// <summary>Runs the command the line names with its arguments converted to the parameter types.</summary>
        public static void ExecuteCommand(string command)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var named = commands.Where(c => c.command == words[0]).ToList();
            if (named.Count == 0)
            {
                Debug.LogWarning($"Can't find command: {words[0]}");
                return;
            }
            foreach (var (_, _, method) in named)
            {
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length != words.Length - 1) continue;
                object[] args;
                try { args = ps.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray(); }
                catch (Exception) { continue; }
                method.Invoke(null, args);
                return;
            }
            Debug.LogWarning($"Can't run command {words[0]}: arguments don't fit ({string.Join(", ", named.Select(c => c.description))})");
        }
    }

    /// <summary>The console's object: a line typed into it is echoed in the log and runs while the object is active.</summary>
    public class DebugLogManager : MonoBehaviour
    {
        public void Type(string line)
        {
            if (!this.isActiveAndEnabled) return;
            Debug.Log($"> {line}");
            DebugLogConsole.ExecuteCommand(line);
        }
    }
}
