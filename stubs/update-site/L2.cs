// Stand-in for the game client's L2.exe (a game, not rebuilt): it records in its working folder
// that it was started, with that folder, and exits.
using System;
using System.IO;

static class L2
{
    static void Main()
    {
        File.WriteAllText("started.txt", Environment.CurrentDirectory);
    }
}
