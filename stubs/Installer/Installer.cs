// Stand-in for the DDNS.rip installer that the release server serves: a real PE file, so the
// update check can verify and start it. It only reports that it ran, and with what version (taken
// from the downloaded file's name, DDNS.rip-Setup-<version>-<arch>.exe).
using System;
using System.IO;

namespace ZenmeTro.Stubs;

internal static class Installer
{
    private static void Main()
    {
        string name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        string line = $"{DateTime.Now:s} stand-in installer ran: {name}, version {name.Split('-')[2]}";
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "DDNS.rip-installer.log"), line + Environment.NewLine);
    }
}
