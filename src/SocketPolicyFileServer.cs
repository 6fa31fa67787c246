using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using log4net;

[assembly: log4net.Config.XmlConfigurator]

namespace WtfConsole
{
    /// <summary>
    /// Provides a synchronous socket server which listens and blocks on port 843 and serves the policy file
    /// </summary>
    public class SocketPolicyFileServer
    {
        private string _socketPolicyFileContents;
        private readonly BackgroundWorker _listenWorker = new BackgroundWorker();

        private static readonly ILog log = LogManager.GetLogger(typeof(SocketPolicyFileServer));

        /// <summary>
        /// Constructor to initialize the socket server
        /// </summary>
        public SocketPolicyFileServer()
        {
            _listenWorker.DoWork += ListenWorkerDoWork;
            _listenWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Starts the socket server and asynchronously binds the server to TCP port 843
        /// </summary>
        public void Start()
        {
            log.Info("Starting server on port 843.");

            // A second Start while the worker runs returns without re-reading the policy file.
            if (_listenWorker.IsBusy)
            {
                log.Info("Server is already running.");
                return;
            }

            try
            {
                string currentDir = Assembly.GetExecutingAssembly().Location;
                // Keeps the trailing backslash so the file name can be appended, giving the folder
                // that holds the executing assembly.
                currentDir = currentDir.Substring(0, currentDir.LastIndexOf(@"\") + 1);
                // A missing policy file is caught below, and the listener is then never started.
                using (FileStream fileStream = new FileStream(currentDir + "SocketPolicyFile.xml", FileMode.Open))
                using (StreamReader reader = new StreamReader(fileStream))
                    _socketPolicyFileContents = string.Format("{0}{1}", reader.ReadToEnd(), '\0');

                _listenWorker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                log.ErrorFormat("An error has occurred while starting the server: {0}", err);
            }
        }

        /// <summary>
        /// Listen request loop running within the background thread
        /// </summary>
        private void ListenWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Binding port 843 can fail if it is in use or not permitted; the exception ends
                // the worker and is only logged.
                TcpListener listener = new TcpListener(IPAddress.Any, 843);
                listener.Start();

                BackgroundWorker worker;
                // CancellationPending is only checked after AcceptTcpClient returns, so a cancel
                // takes effect only after the next connection arrives.
                if ((worker = sender as BackgroundWorker) != null)
                    while (!worker.CancellationPending)
                        new Thread(HandleClientComm) { IsBackground = true }.Start(listener.AcceptTcpClient());

                listener.Stop();
            }
            catch (Exception globalErr)
            {
                log.ErrorFormat("An error occurred while the server was listening on port 843: {0}", globalErr);
            }
        }

        /// <summary>
        /// Process an incoming request and dispatch the policy file XML
        /// </summary>
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            try
            {
                // A client that sends nothing is dropped when the read times out.
                tcpClient.ReceiveTimeout = 5000;
                NetworkStream networkStream = tcpClient.GetStream();
                byte[] buffer = new byte[4096];

                while (true)
                {
                    int bytesRead;

                    try
                    {
                        bytesRead = networkStream.Read(buffer, 0, buffer.Length);
                    }
                    catch
                    {
                        break; //Socket error has occurred
                    }

                    if (bytesRead == 0)
                        break; //Client has disconnected

                    ASCIIEncoding encoder = new ASCIIEncoding();
                    // A request split across reads, or joined with other bytes, fails the exact
                    // comparison below and is rejected.
                    string dataReceived = encoder.GetString(buffer, 0, bytesRead);

                    //Check for the client policy request message, which must be in the proper format or the send will fail
                    if (dataReceived != "<policy-file-request/>" + '\0')
                    {
                        log.WarnFormat("Invalid communication received by server from client: {0}", tcpClient.Client.RemoteEndPoint);
                        break;
                    }

                    // Non-ASCII characters in the policy file are sent as question marks.
                    byte[] policyFileBytes = encoder.GetBytes(_socketPolicyFileContents);
                    networkStream.Write(policyFileBytes, 0, policyFileBytes.Length);
                    networkStream.Flush();
                    // Only one request is served per connection; the loop never repeats.
                    break; //Request has been serviced
                }
            }
            catch (Exception err)
            {
                log.ErrorFormat("An error has occured while handling client communication: {0}", err);
            }
            finally
            {
                tcpClient.Close();
            }
        }

        /// <summary>
        /// Send cancel signal to socket server to terminate its execution
        /// </summary>
        public void Stop()
        {
            log.Info("Stopping server.");
            // Cancellation only sets a flag; the listener stays bound until the accept loop
            // notices it.
            if (_listenWorker.IsBusy)
                _listenWorker.CancelAsync();
        }
    }
}
