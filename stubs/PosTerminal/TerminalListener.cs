// Stand-in for a card terminal on the LAN (see Program.cs): the listening part that the Saman and
// Parsian stand-ins share.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PosTerminal
{
    public abstract class TerminalListener : IDisposable
    {
        private readonly TcpListener _listener;
        protected readonly bool _declineAll;

        protected TerminalListener(IPAddress address, int port, bool declineAll)
        {
            _listener = new TcpListener(address, port);
            _declineAll = declineAll;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        protected abstract void Serve(TcpClient client);

        /// <summary>
        /// Each connection is served on a thread of its own, as a device would, so that the stand-in
        /// holds no thread-pool thread that the library's callbacks need.
        /// </summary>
        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
    }
}
