/*
 * Finds a free TCP port by binding a loopback listener to port 0, which lets the OS choose one.
 */
using System.Net;
using System.Net.Sockets;

namespace ElraNex
{
    class NetworkUtils
    {
        public static int GetFreeTcpPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped so the child process can bind the port.
            listener.Stop();

            return port;
        }
    }
}
