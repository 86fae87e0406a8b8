// Stand-in for the game's executable (the start): one game, commands typed on standard input.
using System;

namespace Host
{
    static class Program
    {
        static void Main(string[] args)
        {
            using var game = new GameHost(args, Console.WriteLine);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                game.Do(line);
                if (line.Trim() == "quit") return;
            }
        }
    }
}
