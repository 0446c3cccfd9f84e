// Stand-in for the real Genesis launcher: it only records that it was started, so a run shows
// that the bootstrapper started the installed exe in its own folder.
using System;
using System.IO;

namespace GenesisClient
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = DateTime.Now.ToString("s") + " started " + string.Join(" ", args);
            File.AppendAllText("started.txt", line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }
}
