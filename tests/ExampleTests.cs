/*
 * Runs the compiled example program as two separate dotnet processes, a host and a client on the
 * same port. It then reads their console output to check that the config handshake and the sync
 * opt-out happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class ExampleTests
    {
        private static Process Start(string arguments)
        {
            // The example DLL is expected next to the test assembly in its output directory.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SkinwalkersCompat.Example.dll") + " " + arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info)!;
        }

        [Fact]
        public void HostAndClientFromTheExampleExchangeConfig()
        {
            // Spreads ports over 20000–39999 by process id, e.g. pid 45123 gives port 25123.
            int port = 20000 + Environment.ProcessId % 20000;
            using Process host = Start($"--host --port {port} --seconds 8");
            // Gives the host 1.5 s to start listening before the client connects.
            System.Threading.Thread.Sleep(1500);
            using Process client = Start($"--client --port {port} --seconds 4 --toggle-sync");
            string clientLog = client.StandardOutput.ReadToEnd();
            string hostLog = host.StandardOutput.ReadToEnd();
            client.WaitForExit();
            host.WaitForExit();

            Assert.Contains("Client 1 registered for synced voice playback (protocol v3).", hostLog);
            Assert.Contains("Client 1 opted out of synced voice playback.", hostLog);
            // Splitting on the message yields one more piece than it has occurrences, so this
            // asserts the config arrived exactly twice.
            Assert.Equal(2, clientLog.Split("Received Skinwalker config from host (Frequency=1, SyncedEnemies=22, HostSyncedPlayback=True").Length - 1);
            Assert.Equal(0, client.ExitCode);
        }
    }
}
