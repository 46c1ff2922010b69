/*
 * Test helpers start console programs under mono from the test output folder, with standard input
 * and output redirected. Run waits up to a minute for a program to end and returns its output. Pay
 * builds the payment program's command line and reads back the file it wrote. A shared fixture
 * starts the terminal once, learns its port from its first output line, and kills it on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EasyPosNet1.Tests
{
    // Runs the built programs under Mono from their folder, as the README does.
    internal static class Programs
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static Process Start(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", program + " " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        public static string Run(string program, string arguments)
        {
            using (Process process = Start(program, arguments))
            {
                // Reading all output before waiting keeps the child from blocking on a full output
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), program + " did not end");
                return output;
            }
        }

        // EasyPosNet1.exe with the 8 arguments; the text it wrote into its output file.
        public static string Pay(int device, int conType, string ip, string com, string amount)
        {
            // For device 2, type 1 and amount 500, the file is out-2-1-500.txt. Deleting it first
            // means a file left by an earlier run is never read back.
            string outputFile = "out-" + device + "-" + conType + "-" + amount + ".txt";
            File.Delete(Path.Combine(Folder, outputFile));
            Run("EasyPosNet1.exe", "1 " + device + " T1 " + conType + " " + ip + " " + com + " " + amount + " " + outputFile);
            return File.ReadAllText(Path.Combine(Folder, outputFile)).Trim();
        }

        public static int ClosedPort()
        {
            // Port 0 makes the system pick a free port, which is released again by Stop.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // The stand-in terminal with a balance of 100000, playing the Mada program too.
    public sealed class TerminalFixture : IDisposable
    {
        public const string Balance = "100000";
        private readonly Process terminal;
        public readonly string Address;

        public TerminalFixture()
        {
            terminal = Programs.Start("PosTerminal.exe", "0 " + Balance + " MadaPcPos/Request MadaPcPos/Result");
            string line = terminal.StandardOutput.ReadLine();
            Address = "127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
        }

        public void Dispose()
        {
            terminal.Kill();
            terminal.Dispose();
        }
    }

    /// <summary>
    /// Test classes in collection "terminal" share one TerminalFixture.
    /// </summary>
    [CollectionDefinition("terminal")]
    public class TerminalCollection : ICollectionFixture<TerminalFixture>
    {
    }
}
