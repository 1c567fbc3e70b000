// Stand-in for the main app exe (fuyomi.exe) that the launcher waits for, replaces and starts.
// When started it only records that it ran, on standard output and in started.txt in its working folder.
using System;
using System.IO;

static class Fuyomi
{
    static void Main()
    {
        Console.WriteLine("fuyomi started");
        File.AppendAllText("started.txt", "fuyomi started\n");
    }
}
