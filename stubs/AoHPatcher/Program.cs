// Stand-in for the game's patcher AoHPatcher.exe: it only prints the arguments it was started with.
using System;

namespace AoHPatcher
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("AoHPatcher started with: " + String.Join(" ", args));
        }
    }
}
