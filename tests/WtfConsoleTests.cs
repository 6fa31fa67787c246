/*
 * Integration tests that start WtfConsole.exe under mono as a child process and check it from
 * outside. Run reads the program's output until the service reports it is ready, runs a test
 * callback while the service is up, then sends Enter and collects the rest of the output. Exchange
 * talks raw TCP to the policy server on port 843. The tests check Echo round trips over an
 * unsecured NetTcpBinding, the policy server's replies to good and bad requests, and that the
 * service still starts when the policy server cannot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using WtfService;
using Xunit;

namespace WtfConsole.Tests
{
    // One class, so the tests that bind ports 843 and 4502 never run in parallel.
    public class WtfConsoleTests
    {
        /// <summary>
        /// Run asserts that the program's ready line ends with exactly this address, so the two
        /// must match.
        /// </summary>
        const string Address = "net.tcp://localhost:4502/WtfSvc";
        static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;

        // Runs WtfConsole.exe under mono until its service is ready, calls whileReady, then presses
        // Enter and returns all that the program printed.
        static string Run(string workingDirectory, Action whileReady)
        {
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(ExeFolder, "WtfConsole.exe") + "\"")
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            try
            {
                StringBuilder output = new StringBuilder();
                string line;
                // Lines printed before the ready line are kept in the output; if the program
                // closes its output first, line is null and the next assertion fails.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("The service is ready"))
                    output.AppendLine(line);
                Assert.Equal("The service is ready at " + Address, line);

                whileReady();

                // The empty line acts as the Enter press that stops the program, and ReadToEnd
                // then blocks until the program closes its output.
                process.StandardInput.WriteLine();
                output.Append(process.StandardOutput.ReadToEnd());
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
                return output.ToString();
            }
            finally
            {
                // Kills the child when an assertion has failed, so it does not keep ports 843 and
                // 4502 bound for the next test.
                if (!process.HasExited)
                    process.Kill();
            }
        }

        // Sends the request to the policy server and returns all it answers until it closes the connection.
        static byte[] Exchange(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 843) { ReceiveTimeout = 10000 })
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                MemoryStream received = new MemoryStream();
                // CopyTo returns only when the server closes the connection, and the 10 s
                // ReceiveTimeout makes a stalled read throw instead of hanging.
                client.GetStream().CopyTo(received);
                return received.ToArray();
            }
        }

        [Fact]
        public void ServiceAnswersEchoUntilEnterIsPressed()
        {
            Run(ExeFolder, () =>
            {
                ChannelFactory<IWtfSvc> factory = new ChannelFactory<IWtfSvc>(new NetTcpBinding(SecurityMode.None), Address);
                IWtfSvc channel = factory.CreateChannel();
                Assert.Equal("first", channel.Echo("first"));
                Assert.Equal("second value", channel.Echo("second value"));
                factory.Close();
            });
        }

        [Fact]
        public void PolicyServerAnswersPolicyRequestAndRefusesAnythingElse()
        {
            string output = Run(ExeFolder, () =>
            {
                byte[] policyFile = File.ReadAllBytes(Path.Combine(ExeFolder, "SocketPolicyFile.xml"));
                // A request ending in a NUL must be answered with the policy file's bytes followed
                // by one NUL byte.
                Assert.Equal(policyFile.Concat(new byte[] { 0 }), Exchange("<policy-file-request/>\0"));
                // Without the trailing NUL, the server must close the connection without
                // answering.
                Assert.Empty(Exchange("<policy-file-request/>"));
                // A client that sends nothing is dropped before the test's own 10 s read timeout.
                Assert.Empty(Exchange(""));
            });
            Assert.Contains("Starting server on port 843.", output);
            Assert.Contains("Invalid communication received by server from client", output);
        }

        [Fact]
        public void ServiceStartsWhenPolicyServerCannot()
        {
            // A fresh, uniquely named empty folder, so the program finds no SocketPolicyFile.xml
            // in its working directory.
            string noPolicyFileFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // With no policy file, nothing listens on 843 and the connection is refused, yet the
            // service must still become ready.
            string output = Run(noPolicyFileFolder, () => Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 843)));
            Assert.Contains("An error has occurred while starting the server", output);

            // Holding port 843 before the program starts forces the listening error, and Run still
            // requires exit code 0.
            TcpListener portTaken = new TcpListener(IPAddress.Loopback, 843);
            portTaken.Start();
            try
            {
                output = Run(ExeFolder, () => { });
                Assert.Contains("An error occurred while the server was listening on port 843: System.Net.Sockets.SocketException", output);
            }
            finally
            {
                portTaken.Stop();
            }
        }
    }
}
