// Stand-in for Jotunn: console commands and the admin flag, with only the members the plug-in
// and the stand-in game call.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Commands by name; the game console runs one when its name is typed.</summary>
        internal readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command) => Commands[command.Name] = command;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>True on the server; on a client, what the server said of its host name.</summary>
        public bool PlayerIsAdmin { get; internal set; }
    }
}
