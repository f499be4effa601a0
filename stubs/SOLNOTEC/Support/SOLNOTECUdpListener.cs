// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECUdpListener: binds a UDP port and
// hands on each datagram with its sender.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECUdpListener : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;
        private readonly int port;
        private UdpClient udp;

        public SOLNOTECUdpListener(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            onConsole?.Invoke("udp listen " + port);
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Any, port)); }
            catch (SocketException ex) { onException?.Invoke("udp listen " + port, ex); return; }
            new Thread(receive) { IsBackground = true }.Start(udp);
        }

        private void receive(object state)
        {
            UdpClient u = (UdpClient)state;
            while (udp == u)
            {
                IPEndPoint from = null;
                byte[] data;
                try { data = u.Receive(ref from); }
                catch (Exception) { return; }       // closed by Dispose
                try { onDataBytes?.Invoke(from, data); }
                catch (Exception ex) { onException?.Invoke("udp datagram", ex); }
            }
        }

        public void Dispose()
        {
            UdpClient u = udp;
            udp = null;
            u?.Dispose();
        }
    }
}
