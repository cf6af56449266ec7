// Stand-in for the service wrapper that the packages ship (influxdservice.exe, nginx-service.exe,
// bin\grafana-service.exe). It reads the XML file of its own name beside it: <id>, <executable>
// and <arguments>, where %BASE% is the wrapper's folder.
//   install  registers <id> with sc.exe, the wrapper itself as its program
//   start    starts <id> with sc.exe
//   (none)   as sc.exe starts it: runs the executable with its arguments and waits for it
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace ServiceWrapper
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string self_path = Assembly.GetEntryAssembly().Location;
            string base_dir = Path.GetDirectoryName(self_path);
            XElement config = XElement.Load(Path.ChangeExtension(self_path, ".xml"));
            string id = (string)config.Element("id");

            string verb = args.Length > 0 ? args[0] : "";
            switch (verb)
            {
                case "install":
                    return Run("sc.exe", "create " + id + " binPath= \"" + self_path + "\" start= auto");
                case "start":
                    return Run("sc.exe", "start " + id);
                case "":
                    string executable = ((string)config.Element("executable")).Replace("%BASE%", base_dir);
                    string arguments = ((string)config.Element("arguments") ?? "").Replace("%BASE%", base_dir);
                    return Run(executable, arguments);
                default:
                    Console.Error.WriteLine("Unknown verb: " + verb);
                    return 1;
            }
        }

        private static int Run(string file_name, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file_name, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
