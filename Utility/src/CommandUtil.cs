using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Utility
{
    /// <summary>
    /// Runs a program without a shell or a window and collects its exit code and standard output.
    /// </summary>
    public class CommandUtil
    {
        public class CommandResult
        {
            public int ExitCode { get; set; }
            public string StdOut { get; set; }
        }

        /// <summary>
        /// command[0] is the program; the rest are joined by single spaces, as given, into its
        /// argument line, so callers quote their own values. env's entries are added to the
        /// child's environment.
        /// </summary>
        public CommandResult ExecuteCommand(string[] command, Dictionary<string, string> env = null)
        {
            var start_info = new ProcessStartInfo(command[0], string.Join(" ", command.Skip(1)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            if (env != null)
            {
                foreach (var entry in env)
                {
                    start_info.EnvironmentVariables[entry.Key] = entry.Value;
                }
            }

            using (var process = Process.Start(start_info))
            {
                var result = new CommandResult();
                result.StdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                result.ExitCode = process.ExitCode;
                return result;
            }
        }
    }
}
