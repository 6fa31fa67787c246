/*
 * Starts the policy-file listener, then hosts WtfSvc until Enter is pressed.
 */
using System;
using System.ServiceModel;
using WtfService;

namespace WtfConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            SocketPolicyFileServer socketPolicyFileServer = new SocketPolicyFileServer();
            // Start only logs its own failures, so the service host still opens if the policy
            // server cannot start.
            socketPolicyFileServer.Start();

            ServiceHost host = new ServiceHost(typeof(WtfSvc));

            // Open the ServiceHost to start listening for messages.
            host.Open();
            // Indexing the first endpoint needs at least one endpoint on the host.
            Console.WriteLine("The service is ready at {0}", host.Description.Endpoints[0].ListenUri);
            Console.WriteLine("Press <Enter> to stop the service.");
            Console.ReadLine();

            // Close the ServiceHost.
            host.Close();
        }
    }
}
