/*
 * Stand-in for the two outside programs that the launcher starts: the game client
 * (system/L2.exe) and the protection guard (protection/AlroToGuard.exe), one build copied under
 * both names. It appends its file name, its arguments and its working folder to stand-ins.log in
 * the client folder (the parent of its own folder) and exits.
 */
using System;
using System.IO;
using System.Reflection;

static class StandIn
{
    static void Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "..", "stand-ins.log"),
            Path.GetFileName(self) + " | " + string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
