/*
 * Starts XProtectBridge.exe under mono from the test output folder with the given environment
 * variables. It reads standard output until the program prints its "running: " address, keeping
 * every line read in Output. Client builds a plain-HTTP SOAP channel to that address, and Dispose
 * asks the process to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;

namespace XProtectBridge.Tests
{
    // The built program, started under mono as its users start it; Dispose presses Enter.
    public sealed class RunningProgram : IDisposable
    {
        public readonly Process Process;
        public readonly List<string> Output = new List<string>();
        public readonly string BaseAddress;

        /// <summary>
        /// "dynamic" makes the program pick a free port and print it, so the shared instance does
        /// not depend on a fixed port.
        /// </summary>
        public RunningProgram() : this(new Dictionary<string, string> { { "XPBS_WEB_PORT", "dynamic" } })
        {
        }

        // a null value leaves that variable unset
        internal RunningProgram(Dictionary<string, string> environment)
        {
            var info = new ProcessStartInfo("mono", "XProtectBridge.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment)
            {
                // Removing first means a null value also clears a variable inherited from the test
                // runner's environment.
                info.EnvironmentVariables.Remove(variable.Key);
                if (variable.Value != null)
                {
                    info.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }
            Process = Process.Start(info);
            string line;
            // Stops at the first "running: " line or at end of output. If the program exits
            // without printing it, as with an invalid port, BaseAddress stays null and the
            // constructor returns once standard output closes.
            while (BaseAddress == null && (line = Process.StandardOutput.ReadLine()) != null)
            {
                Output.Add(line);
                if (line.StartsWith("running: "))
                {
                    BaseAddress = line.Substring("running: ".Length);
                }
            }
        }

        public IMIPService Client()
        {
            return new ChannelFactory<IMIPService>(new BasicHttpBinding(), BaseAddress).CreateChannel();
        }

        public void Dispose()
        {
            // Enter is only sent to a live process, and the wait is capped at ten seconds without
            // killing it.
            if (!Process.HasExited)
            {
                Process.StandardInput.WriteLine();
                Process.WaitForExit(10000);
            }
        }
    }
}
