// Stand-in for the game's console and chat: the command table, typed lines and the devcommands cheat toggle.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // Creating a command registers it under its lower-case name, replacing any earlier one.
    public partial class ConsoleCommand
    {
        public bool IsCheat;
        private ConsoleEvent action;

        /// <summary>
        /// Only the action and isCheat are kept from these arguments; the description and the
        /// network, server, secret, dev-build and remote flags are dropped, whereas the game's
        /// command keeps them, so that help can list the description, for example.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false)
        {
            this.action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "Toggles cheats", DevCommands);
    }

    private static void DevCommands(ConsoleEventArgs args)
    {
        m_cheat = !m_cheat;
        args.Context?.AddString("Dev commands: " + m_cheat);
    }

    public bool IsCheatsEnabled() => m_cheat;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Debug.Log("[" + GetType().Name + "] " + text);
    }

    // Runs one typed line: the first word names the command, cheat commands need devcommands on.
    public void TryRunCommand(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        string name = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            AddString("Unknown command: " + name);
            return;
        }
        if (command.IsCheat && !IsCheatsEnabled())
        {
            AddString("Command '" + name + "' requires devcommands");
            return;
        }
        command.RunAction(new ConsoleEventArgs(text, this));
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_open;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    public static bool IsVisible() => instance && instance.m_open;
}

public partial class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    public bool HasFocus() => m_focused;
}
