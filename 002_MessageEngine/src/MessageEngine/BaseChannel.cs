using System.Collections;
using System.IO;
using System.Net.Sockets;
using DALLEVO.PcPos.Infrastructure;

namespace MessageEngine
{
    /// <summary>
    /// Base of the terminal channels: endpoint, socket and streams, packager, filters and counters.
    /// The framing (length, header) is each channel's own. Messages a channel takes in are handed
    /// on through ALDEFENSerialDataReceived.
    /// </summary>
    public abstract class BaseChannel : ISOChannel, ISOSource, LogSource
    {
        /// <summary>
        /// The returned PosResult is dropped by OnALDEFENSerialDataReceived.
        /// </summary>
        public delegate PosResult ALDEFENSerialDataReceivedDelegate(PcPosMsg posMsg);

        public event ALDEFENSerialDataReceivedDelegate ALDEFENSerialDataReceived;

        protected string host;
        protected int port;
        protected string[] hosts;
        protected int[] ports;
        protected Socket socket;
        protected Socket serverSocket;
        protected Stream serverIn;
        protected Stream serverOut;
        protected bool usable;
        protected ISOPackager packager;
        protected Logger logger;
        protected string realm;
        protected string name;
        /// <summary>
        /// Indexed by the ISOChannelConsts slots: connect(Socket) counts CONNECT, receive() counts
        /// RX.
        /// </summary>
        protected int[] cnt = new int[ISOChannelConsts.SIZEOF_CNT];
        /// <summary>
        /// Filters run in list order, each taking the message the previous one returned.
        /// </summary>
        protected ArrayList incomingFilters = new ArrayList();
        protected ArrayList outgoingFilters = new ArrayList();
        /// <summary>
        /// Milliseconds; 0 leaves the socket's receive timeout as it is.
        /// </summary>
        private int timeout;

        public int ChannelId { get; set; }
        /// <summary>Keep-alive on the socket.</summary>
        public bool PermanentChannel { get; set; }
        /// <summary>
        /// Client channels connect to the first of hosts that answers and are read with receive();
        /// the others read asynchronously and report through ALDEFENSerialDataReceived.
        /// </summary>
        public bool IsClient { get; set; }
        public bool LazyFilter { get; set; }
        public bool SocketChange { get; set; }
        public bool ForceClose { get; set; }
        public MsgState MsgStatePcStart { get; set; }
        /// <summary>The last message the channel took in.</summary>
        public PcPosMsg PosMsg { get; set; }
        public Socket Socket
        {
            get { return socket; }
        }

        protected BaseChannel()
        {
        }

        protected BaseChannel(string host, int port, ISOPackager p)
        {
            setHost(host, port);
            setPackager(p);
        }

        protected BaseChannel(ISOPackager p)
        {
            setPackager(p);
        }

        protected BaseChannel(ISOPackager p, Socket serverSocket)
        {
            setPackager(p);
            this.serverSocket = serverSocket;
        }

        #region framing

        protected abstract void sendMessageLength(int len);
        protected abstract int getMessageLength();
        protected abstract void sendMessageHeader(PcPosMsg m, int len);
        protected abstract int getHeaderLength();
        protected abstract int getHeaderLength(PcPosMsg m);

        protected virtual void sendMessage(byte[] b, int offset, int len)
        {
            serverOut.Write(b, offset, len);
        }

        protected void sendMessageTrailler(PcPosMsg m, byte[] b)
        {
        }

        /// <summary>
        /// ReadExactly throws EndOfStreamException if the stream ends before len bytes arrive.
        /// </summary>
        protected void getMessage(byte[] b, int offset, int len)
        {
            serverIn.ReadExactly(b, offset, len);
        }

        protected void getMessageTrailler()
        {
        }

        protected byte[] readHeader(int hLen)
        {
            byte[] h = new byte[hLen];
            getMessage(h, 0, hLen);
            return h;
        }

        /// <summary>
        /// A frame without length prefix: everything up to the end of the stream.
        /// </summary>
        protected byte[] streamReceive()
        {
            // CopyTo returns only when the peer closes or a read times out, so this frames one
            // message per connection.
            using (var b = new MemoryStream())
            {
                serverIn.CopyTo(b);
                return b.ToArray();
            }
        }

        /// <summary>
        /// The largest frame a four-digit length prefix can announce.
        /// </summary>
        protected int getMaxPacketLength()
        {
            // 9999 is the largest value four decimal digits can hold.
            return 9999;
        }

        #endregion

        #region connection

        public abstract bool connect();

        public abstract void disconnect();

        public void reconnect()
        {
            // The result of connect() is dropped; call isConnected() to learn whether it worked.
            disconnect();
            connect();
        }

        public virtual bool isConnected()
        {
            // setUsable(false) marks the channel down without closing its socket.
            return socket != null && usable;
        }

        protected Socket newSocket(string host, int port)
        {
            Socket s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(host, port);
            }
            catch
            {
                // A failed Connect disposes the socket before rethrowing, so no handle is left
                // open.
                s.Dispose();
                throw;
            }
            return s;
        }

        /// <summary>
        /// Connects the channel to the first of hosts that answers and returns its socket.
        /// </summary>
        protected Socket newSocket(string[] hosts, int[] ports, LogEvent evt)
        {
            // Seeded so that an empty hosts array still throws a SocketException (HostNotFound).
            SocketException last = new SocketException((int)SocketError.HostNotFound);
            // hosts and ports are paired by index; ports needs at least as many entries as hosts.
            for (int i = 0; i < hosts.Length; i++)
            {
                try
                {
                    Socket s = newSocket(hosts[i], ports[i]);
                    connect(s);
                    return s;
                }
                catch (SocketException e)
                {
                    evt.addMessage(hosts[i] + ":" + ports[i] + " " + e.Message);
                    last = e;
                }
            }
            throw last;
        }

        protected void connect(Socket s)
        {
            // Set before applyTimeout, which reads this field.
            socket = s;
            applyTimeout();
            serverIn = new NetworkStream(s);
            // One NetworkStream serves both directions.
            serverOut = serverIn;
            usable = true;
            cnt[ISOChannelConsts.CONNECT]++;
        }

        protected void applyTimeout()
        {
            if (socket != null && timeout > 0)
                socket.ReceiveTimeout = timeout;
        }

        public void closeSocket()
        {
            Socket s = socket;
            // Cleared first, so a second call finds null and does nothing.
            socket = null;
            if (s != null)
            {
                try
                {
                    // Shutdown throws on a socket that never connected; that is ignored so Close
                    // still runs.
                    s.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                s.Close();
            }
        }

        /// <param name="timeout">receive timeout in milliseconds, 0 for none</param>
        public void setTimeout(int timeout)
        {
            this.timeout = timeout;
            // Applies to the current socket now; later sockets get it in connect(Socket).
            applyTimeout();
        }

        public int getTimeout()
        {
            return timeout;
        }

        public void setHost(string host, int port)
        {
            this.host = host;
            this.port = port;
            // Replaces any list of fallback hosts with this one host.
            hosts = new[] { host };
            ports = new[] { port };
        }

        public string getHost()
        {
            return host;
        }

        public int getPort()
        {
            return port;
        }

        #endregion

        #region messages

        public abstract void send(PcPosMsg m);

        /// <summary>
        /// Reads one frame as the channel's length prefix announces it.
        /// </summary>
        public virtual PcPosMsg receive()
        {
            // Steps: length, body, new message bound to this channel, unpack, direction 1 for
            // incoming, then the RX count.
            int len = getMessageLength();
            byte[] b = new byte[len];
            getMessage(b, 0, len);
            PcPosMsg m = createMsg();
            m.setSource(this);
            m.setPackager(getDynamicPackager(b));
            unpack(m, b);
            m.setDirection(1);
            cnt[ISOChannelConsts.RX]++;
            return m;
        }

        public PcPosMsg readysend(PcPosMsg m)
        {
            send(m);
            // Blocks for the next frame; that frame is taken as the reply without matching it to
            // m.
            return receive();
        }

        protected PcPosMsg createMsg()
        {
            return packager.createISOMsg();
        }

        protected ISOPackager getDynamicPackager(PcPosMsg m)
        {
            return packager;
        }

        protected ISOPackager getDynamicPackager(byte[] image)
        {
            return packager;
        }

        protected void unpack(PcPosMsg m, byte[] b)
        {
            m.unpack(b);
        }

        protected PcPosMsg applyOutgoingFilters(PcPosMsg m, LogEvent evt)
        {
            foreach (ISOFilter f in outgoingFilters)
                m = f.filter(this, m, evt);
            return m;
        }

        protected PcPosMsg applyIncomingFilters(PcPosMsg m, byte[] header, byte[] image, LogEvent evt)
        {
            foreach (ISOFilter f in incomingFilters)
                m = f is RawIncomingFilter raw ? raw.filter(this, m, header, image, evt) : f.filter(this, m, evt);
            return m;
        }

        public void setIncomingFilters(ICollection filters)
        {
            // Copies the collection, so later changes by the caller have no effect here.
            incomingFilters = new ArrayList(filters);
        }

        public void setOutgoingFilters(ICollection filters)
        {
            outgoingFilters = new ArrayList(filters);
        }

        protected void OnALDEFENSerialDataReceived(PcPosMsg m)
        {
            // No subscriber means no call. With several, Invoke returns only the last handler's
            // result.
            ALDEFENSerialDataReceived?.Invoke(m);
        }

        #endregion

        #region identity

        public void setPackager(ISOPackager p)
        {
            packager = p;
        }

        public ISOPackager getPackager()
        {
            return packager;
        }

        public void setUsable(bool b)
        {
            usable = b;
        }

        public void setName(string name)
        {
            this.name = name;
        }

        public string getName()
        {
            return name;
        }

        public int GetChannelID(int SwitchID)
        {
            ChannelId = SwitchID;
            return ChannelId;
        }

        public string GetID()
        {
            // Built from setHost's single host and port, not from the host in hosts that answered.
            return host + ":" + port;
        }

        /// <summary>
        /// The channel's default timeout (milliseconds) as text.
        /// </summary>
        public string getDefaultTme()
        {
            return timeout.ToString();
        }

        public abstract object Clone();

        public Logger getLogger()
        {
            return logger;
        }

        public string getRealm()
        {
            return realm;
        }

        public void setLogger(Logger logger, string realm)
        {
            this.logger = logger;
            this.realm = realm;
        }

        #endregion
    }
}
