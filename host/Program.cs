// The example host: the start of DragonLord outside the game. Reads the player's commands, one a line,
// from standard input (see README) and prints the log, the on-screen messages and the chat as they come.
using System.IO;

namespace DragonLordHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            HostSession session = HostSession.Start(configPath);
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                if (!session.Run(line))
                {
                    break;
                }
            }
            session.End();
            return 0;
        }
    }
}
