// Stand-in for MagiCenter.exe, the app FentaDor and InstallationApp launch: it appends its
// arguments as one line to MagiCenter.log beside itself, then exits.
using System;
using System.IO;

namespace MagiCenter
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MagiCenter.log"),
                string.Join(" ", args) + Environment.NewLine);
        }
    }
}
