/*
 * Builds start info for programs in the test output folder, run under Mono with all three standard
 * streams redirected, and runs one to completion while collecting its output. NewTempDirectory and
 * HomeIn give each process its own files and per-user folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Aurora.Tests
{
    /// <summary>Runs a program of this build under Mono, as the README starts it.</summary>
    internal static class Processes
    {
        public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string NewTempDirectory()
        {
            // A GUID in N form keeps directory names unique across tests and runs; nothing here
            // removes them.
            string path = Path.Combine(Path.GetTempPath(), "aurora-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static ProcessStartInfo Mono(string exe, string arguments, IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = BaseDirectory
            };
            // MONO_IOMAP=all lets Mono resolve paths whatever their case or slash direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Caller variables are applied last, so they override both the inherited environment
            // and MONO_IOMAP.
            if (environment != null)
                foreach (var pair in environment)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            return info;
        }

        public static (int ExitCode, string Output) Run(ProcessStartInfo info, int timeoutMs = 60000)
        {
            using (var process = Process.Start(info))
            {
                // Closing standard input means a program that reads it sees end of input at once
                // instead of waiting.
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe fills and blocks the child; the error text is appended after the
                // output, not interleaved with it.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(info.Arguments);
                }
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>A home of its own, so per-user folders land in a temporary place.</summary>
        public static Dictionary<string, string> HomeIn(string home)
        {
            return new Dictionary<string, string>
            {
                ["HOME"] = home,
                ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"),
                ["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share")
            };
        }
    }
}
