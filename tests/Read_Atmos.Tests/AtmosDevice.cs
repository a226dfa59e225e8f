/*
 * Starts the atmos-device Python script for one test and adds each line it prints to Commands. The
 * constructor blocks until the script has created Link, so code under test can find the port.
 * Dispose kills the process and waits for it to exit.
 */
using System.Diagnostics;
using System.IO;

namespace Read_Atmos.Tests
{
    /// <summary>
    /// Runs stubs/atmos-device for one test and keeps what it prints, one command a line.
    /// </summary>
    internal sealed class AtmosDevice : IDisposable
    {
        public const string Link = "/dev/ttyACM0";
        public readonly List<string> Commands = new();
        private readonly Process process;

        public AtmosDevice(string arguments = "")
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent directories from the test output folder until one holds
            // stubs/atmos-device; that folder becomes the script's working directory.
            while (!File.Exists(Path.Combine(root, "stubs", "atmos-device")))
            {
                root = Path.GetDirectoryName(root)!;
            }
            process = Process.Start(new ProcessStartInfo("python3", $"stubs/atmos-device {arguments}")
            {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true
            })!;
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Commands.Add(e.Data); };
            process.BeginOutputReadLine();
            // Polls every 50 ms so a test never looks for the port before the script has made it.
            while (!File.Exists(Link))
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }
}
