// Starts the host game in the folder this program was built to, loads its plugins and plays the given actions.
using System;
using System.IO;

namespace HostGame
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var game = new Game(AppContext.BaseDirectory);
            try { game.Boot(); game.Play(args); game.Quit(); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }
            return 0;
        }
    }
}
