// Stand-in for the game client (sciw.exe) and for the launcher's installer, which can't be had here.
// It only records how it was started: its own path and its arguments, to stdout and to a file beside itself.
using System;
using System.IO;
using System.Reflection;

namespace melritec.Stubs
{
    internal static class StandIn
    {
        private static void Main(string[] args)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            string line = self + " " + string.Join(" ", args);
            Console.WriteLine(line);
            File.WriteAllText(self + ".run.txt", line + Environment.NewLine);
        }
    }
}
