// Stand-in for the game, Misfire.exe (a Unity game, not rebuilt here): it only says that it
// started and from which folder. stubs/start.sh compiles it with mcs into a release.
using System;

internal static class Game
{
    private static void Main()
    {
        Console.WriteLine("Misfire started from " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
