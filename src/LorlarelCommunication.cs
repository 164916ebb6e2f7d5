using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BridaFen
{
    /// <summary>
    /// The UDP link to the tracker pedestal. It listens on one port on all local addresses and
    /// answers the address and port that the last packet came from.
    /// </summary>
    public class LorlarelCommunication
    {
        private UdpClient udp;
        private IPEndPoint remote;
        private ushort seq;

        /// <summary>Raised on the receiving thread for each datagram that parses.</summary>
        public event EventHandler<LorlarelMessage> OnPacketReceived;

        /// <summary>Why the listener could not be started.</summary>
        public string mError = "";

        public bool IsActive
        {
            get { return udp != null; }
        }

        public void InitializeUdpListener(int port)
        {
            Close();
            UdpClient listener = new UdpClient(AddressFamily.InterNetwork);
            try
            {
                // Mono marks every new socket reusable, which would let two listeners share a port.
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch (Exception e)
            {
                listener.Close();
                mError = e.Message;
                return;
            }
            udp = listener;
            mError = "";
            new Thread(() => Receive(listener)) { IsBackground = true }.Start();
        }

        public void Close()
        {
            if (udp != null)
            {
                udp.Close();
                udp = null;
            }
        }

        private void Receive(UdpClient listener)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] datagram;
                try
                {
                    datagram = listener.Receive(ref from);
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                remote = from;
                LorlarelMessage m = LorlarelMessage.Parse(datagram);
                if (m != null && OnPacketReceived != null)
                {
                    OnPacketReceived(this, m);
                }
            }
        }

        public void SendMessage(byte[] datagram)
        {
            UdpClient client = udp;
            if (client != null && remote != null)
            {
                client.Send(datagram, datagram.Length, remote);
            }
        }

        public ushort GetSeq()
        {
            return seq++;
        }
    }
}
