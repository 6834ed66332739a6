/*
 * Connects a NetworkMsgQueue by TCP to a loopback port, blocking in the constructor until
 * connected.
 */
using Meltalia.DeviceCommon;
using System.Net;
using System.Net.Sockets;

namespace Meltalia.DeviceAppShared
{
    public class NetworkMsgQueueClient : NetworkMsgQueue
    {
        public NetworkMsgQueueClient(int port)
        {
            socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, port);
        }
    }
}
