// Stand-in for the game client (Diablo II LoD 1.13c Game.exe), which this machine lacks.
// It writes the arguments it was given to arguments.txt beside itself and to its console, then ends.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arguments.txt"), line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
