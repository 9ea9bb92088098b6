// Stand-in for the App Builder's program velsalia.exe, which this machine doesn't have: it records
// the command line it was started with in velsalia.log beside itself and exits.
using System;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velsalia.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
    }
}
