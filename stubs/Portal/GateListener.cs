// Stand-in for the game portal, used to run and test the launcher: the game's gate port, so a
// game client stand-in can connect and count as online.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxdeVio.Stubs
{
    /// <summary>
    /// Listens on 127.0.0.1:port, accepts connections and holds them open, reading and discarding
    /// whatever arrives. Dispose stops listening and closes every accepted connection.
    /// </summary>
    public sealed class GateListener : IDisposable
    {
        readonly object sync = new object();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        int port;
        bool stopped;

        public GateListener(int port) { this.port = port; }

        /// <summary>The listening port (the real one after Start when 0 was asked for).</summary>
        public int Port { get { return port; } }

        public int ConnectionCount
        {
            get { lock (sync) return clients.Count; }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread t = new Thread(AcceptLoop);
            t.IsBackground = true;
            t.Name = "gate-accept";
            t.Start();
        }

        void AcceptLoop()
        {
            for (;;)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (sync)
                {
                    if (stopped) { c.Close(); return; }
                    clients.Add(c);
                }
                Thread t = new Thread(delegate() { Hold(c); });
                t.IsBackground = true;
                t.Name = "gate-conn";
                t.Start();
            }
        }

        void Hold(TcpClient c)
        {
            byte[] buf = new byte[4096];
            try
            {
                NetworkStream s = c.GetStream();
                while (s.Read(buf, 0, buf.Length) > 0) { }
            }
            catch (Exception) { }
            lock (sync) clients.Remove(c);
            try { c.Close(); } catch (Exception) { }
        }

        public void Dispose()
        {
            List<TcpClient> all;
            lock (sync)
            {
                stopped = true;
                all = new List<TcpClient>(clients);
                clients.Clear();
            }
            try { if (listener != null) listener.Stop(); } catch (Exception) { }
            foreach (TcpClient c in all)
            {
                try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                try { c.Close(); } catch (Exception) { }
            }
        }
    }
}
