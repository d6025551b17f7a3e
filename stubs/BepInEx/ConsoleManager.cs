// Stand-in for the loader's console manager, reached by reflection: the process's standard output (own code).
using System;
using System.IO;

namespace BepInEx
{
    public static class ConsoleManager
    {
        public static bool ConsoleActive => true;
        public static TextWriter ConsoleStream => Console.Out;

        public static void SetConsoleColor(ConsoleColor color) => Console.ForegroundColor = color;
    }
}
