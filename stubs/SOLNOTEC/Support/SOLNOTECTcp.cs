// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECTcp: a client socket that connects
// in the background, hands on what it receives, reconnects after a drop when asked to, and speaks
// TLS through SslStream when useTls is set.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTcp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected;
        public Action<byte[]> onRx;
        public Action onDisconnected;
        public bool autoReconnect;
        public int reconnectDelay = 30;
        public int connectTimeout = 10;
        public bool useTls;
        public string tlsHost = string.Empty;

        private readonly object sync = new object();
        private readonly object writing = new object();
        private TcpClient client;
        private Stream stream;
        private Timer retry;
        private string host = string.Empty;
        private int port;
        private int generation;         // each Link starts a new one; older connects and loops stand down
        private volatile bool disposed;

        /// <summary>Starts connecting; wait blocks until the attempt has ended.</summary>
        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke("tcp link " + host + ":" + port);
            int mine;
            lock (sync)
            {
                if (disposed) return false;
                this.host = host;
                this.port = port;
                close();
                mine = ++generation;
            }
            Thread connecting = new Thread(delegate () { connect(mine); }) { IsBackground = true };
            connecting.Start();
            if (wait) connecting.Join();
            return true;
        }

        private void connect(int mine)
        {
            TcpClient c = new TcpClient();
            Stream s;
            try
            {
                if (!c.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(connectTimeout))) throw new TimeoutException("no connection within " + connectTimeout + " s");
                s = c.GetStream();
                if (useTls)
                {
                    SslStream ssl = new SslStream(s);
                    ssl.AuthenticateAsClient(tlsHost);
                    s = ssl;
                }
                lock (sync)
                {
                    if (disposed || mine != generation) { c.Dispose(); return; }
                    client = c;
                    stream = s;
                }
            }
            catch (Exception ex)
            {
                c.Dispose();
                onConsole?.Invoke("tcp " + host + ":" + port + " not connected: " + (ex.InnerException ?? ex).Message);
                reconnectLater(mine);
                return;
            }
            onConnected?.Invoke();
            receive(mine, c, s);
        }

        private void receive(int mine, TcpClient c, Stream s)
        {
            byte[] buffer = new byte[16384];
            try
            {
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = new byte[n];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                    onRx?.Invoke(chunk);
                }
            }
            catch (Exception) { }
            lock (sync)
            {
                // Closed on purpose (Link, Closesend, Dispose): no drop to report.
                if (client != c) return;
                close();
            }
            onConsole?.Invoke("tcp " + host + ":" + port + " closed");
            onDisconnected?.Invoke();
            reconnectLater(mine);
        }

        private void reconnectLater(int mine)
        {
            lock (sync)
            {
                if (!autoReconnect || disposed || mine != generation) return;
                retry?.Dispose();
                retry = new Timer(delegate { if (mine == generation && client == null) Link(host, port, false); }, null, TimeSpan.FromSeconds(reconnectDelay), Timeout.InfiniteTimeSpan);
            }
        }

        private void close()
        {
            stream?.Dispose();
            client?.Dispose();
            stream = null;
            client = null;
        }

        public bool TxSend(byte[] data)
        {
            Stream s;
            lock (sync) s = stream;
            if (s == null) return false;
            try
            {
                lock (writing) s.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("tcp send", ex);
                return false;
            }
        }

        public void Tx(byte[] data)
        {
            TxSend(data);
        }

        // The transport handed to a protocol client: send, and close.
        public bool sendbyte(byte[] data)
        {
            return TxSend(data);
        }

        public void Closesend()
        {
            lock (sync) close();
        }

        public void Dispose()
        {
            disposed = true;
            lock (sync)
            {
                retry?.Dispose();
                close();
            }
        }
    }
}
