// Stand-in for the game's console (Terminal, Console): commands registered by their first word, a
// typed line split on spaces and handed to the command, and printing to standard output.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.Split(' ')[0].ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public static readonly SortedDictionary<string, ConsoleCommand> commands = new SortedDictionary<string, ConsoleCommand>();

    /// <summary>Called by the game when the console is made; registers the built-in commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ');
        if (args[0].Length == 0) return;
        ConsoleCommand cmd;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out cmd)) cmd.RunAction(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command: " + args[0]);
    }

    public void AddString(string text) { System.Console.WriteLine(text); }
}

public class Console : Terminal
{
    public static Console instance;

    void Awake() { instance = this; }
}
