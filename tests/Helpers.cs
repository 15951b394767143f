/*
 * Base class for every test class. Its static constructor runs once per test run and gives
 * Core.DataRoot a new temporary parent, so settings.json and log.txt are shared by all tests and
 * by the program runs they start, but not with the user's own. The helpers make folders, pick
 * ports and start processes, waiting for them to listen if asked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteamWebProxy.Tests
{
    /// <summary>Gives every test a data folder of its own run and starts the outside programs that the jobs talk to.</summary>
    public abstract class Isolated
    {
        // Mono reads LocalApplicationData from XDG_DATA_HOME, and the child runs of the program inherit it.
        static Isolated() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "swp-tests-" + Guid.NewGuid().ToString("N"))).FullName); }
        protected static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string Program = Path.Combine(Here, "SteamWebProxy.exe");
        protected static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName; }
        /// <summary>
        /// The port is released before it is returned, so the process that is given it binds it
        /// later, as Relay.Start does.
        /// </summary>
        protected static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
        protected static Process Start(string exe, string arguments, int listens = 0)
        {
            var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            // The loop runs only when a port is given: up to 100 tries 100 ms apart, about 10
            // seconds, before the assertion fails.
            for (int i = 0; listens != 0; i++)
                try { using (new TcpClient("127.0.0.1", listens)) break; } catch (SocketException) { Assert.True(i < 100, exe + " does not listen"); Thread.Sleep(100); }
            return process;
        }
        protected static int Run(string exe, string arguments) { using (var process = Start(exe, arguments)) { process.WaitForExit(); return process.ExitCode; } }
    }
}
