// Stand-in for the product's Inno Setup setup program and for its uninstaller unins000.exe: it
// appends its arguments as one line to a log beside itself (<its name>.log); given
// /PIPE="\\.\pipe\<name>" it connects to that pipe and writes progress lines, one JSON object a
// line, up to 100 percent; then it exits 0.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace InnoSetup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.ChangeExtension(self, ".log"), string.Join(" ", args) + Environment.NewLine);

            string pipeArg = args.FirstOrDefault(a => a.StartsWith("/PIPE=", StringComparison.OrdinalIgnoreCase));
            if (pipeArg == null)
                return 0;

            string pipeName = pipeArg.Substring(pipeArg.LastIndexOf('\\') + 1).Trim('"');
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                pipe.Connect(30000);
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)))
                {
                    foreach (int percent in new[] { 25, 50, 75, 100 })
                    {
                        writer.WriteLine($"{{\"type\":\"progress\",\"percent\":{percent},\"msg\":\"{Path.GetFileNameWithoutExtension(self)} {percent}%\"}}");
                        writer.Flush();
                        Thread.Sleep(100);
                    }
                }
            }
            return 0;
        }
    }
}
