using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DriverAndServicesOut.Tests
{
    /// <summary>
    /// Starts the built DaS_21.exe under mono in a fresh working folder, as a user does, and reads
    /// the log.txt that it leaves there. Every job exits 0.
    /// </summary>
    static class Das
    {
        public static readonly string NL = Environment.NewLine;

        public class Result
        {
            public string Output;
            public string Log;
        }

        /// <param name="terminal">Run it in a terminal, under script(1), as a user does at a prompt.</param>
        public static Result Run(string args, string registry = null, string input = "", string oldLog = null, bool terminal = false)
        {
            string dir = NewFolder();
            string logPath = Path.Combine(dir, "log.txt");
            if (oldLog != null) File.WriteAllText(logPath, oldLog);

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DaS_21.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (registry != null) info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            if (terminal)
            {
                info.Arguments = "-qec \"mono " + info.Arguments.Replace("\"", "\\\"") + "\" /dev/null";
                info.FileName = "script";
                info.EnvironmentVariables["TERM"] = "xterm";
            }

            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "exit code " + p.ExitCode + NL + output + error.Result);
                return new Result { Output = output, Log = File.ReadAllText(logPath) };
            }
        }

        /// <summary>A new empty folder under the temporary folder, named in lower case, as the program lowercases paths.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "das-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The lines as the program writes them, each ending in a newline.</summary>
        public static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + NL));
    }
}
