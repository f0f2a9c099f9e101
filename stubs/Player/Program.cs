// Stand-in for the Unity player: starts the game and runs its frames.
using System;

namespace UnityPlayer
{
    public static class Program
    {
        /// <summary>
        /// Starts the game. With -frames N it runs N frames; otherwise it reads one command a line from
        /// standard input until quit or the end of input.
        /// </summary>
        public static int Main(string[] args)
        {
            var host = new Host(Console.Out);
            host.Start();
            int at = Array.IndexOf(args, "-frames");
            if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int frames))
            {
                host.Run(frames);
            }
            else
            {
                string line;
                while (!host.Quit && (line = Console.ReadLine()) != null)
                {
                    if (!host.Command(line)) break;
                }
            }
            if (!host.Quit) host.Command("quit");
            return host.ExitCode;
        }
    }
}
