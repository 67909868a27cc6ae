/*
 * Stand-in for the two outside programs that the launcher starts: the game client
 * (system/L2.exe) and the protection guard (protection/AlroToGuard.exe), one build copied under
 * both names. It appends its file name, its arguments and its working folder to a log named after
 * it (L2.exe.log, AlroToGuard.exe.log) in the client folder, the parent of its own folder, and
 * exits. One log each, as the two start side by side.
 */
using System;
using System.IO;
using System.Reflection;

static class StandIn
{
    static void Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "..", Path.GetFileName(self) + ".log"),
            Path.GetFileName(self) + " | " + string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
