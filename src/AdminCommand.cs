using Jotunn.Entities;

namespace PersonalProgression
{
    /// <summary>
    /// pp keys|grant|revoke|reset NAME [KEY]: asks the server, which checks that the sender is an
    /// admin and answers in the console.
    /// </summary>
    internal class AdminCommand : ConsoleCommand
    {
        public override string Name => "pp";
        public override string Help => "pp keys|grant|revoke|reset <name> [key]";

        public override void Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.instance?.Print("Usage: " + Help);
                return;
            }
            Net.SendAdmin(args[0], args[1], args.Length > 2 ? args[2] : null);
        }
    }
}
