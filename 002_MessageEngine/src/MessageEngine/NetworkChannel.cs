/*
 * Carries framed messages over a TCP socket. Each frame starts with a four-digit ASCII length and
 * has no header. send passes a PcPosMsg through the outgoing filters and the dynamic packager,
 * then writes it under a lock on serverOut. receive reads the length prefix and the body under a
 * lock on serverIn and unpacks them. A second, asynchronous path is started by connect on the
 * non-client side: a BeginReceive loop on the shared Buffer drops the first seven bytes of each
 * completed read, decodes the rest through ReceiveData, stores it in PosMsg and raises
 * OnALDEFENSerialDataReceived before the next read is started.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using DALLEVO.PcPos.BaseClasses;

namespace MessageEngine
{
    /// <summary>
    /// NetworkChannel extends BaseChannel suitable for TCP/IP sockets communication
    /// </summary>
    /// <seealso cref="ISOPackager"/>
    /// <seealso cref="BaseChannel"/>
    internal class NetworkChannel : BaseChannel
    {

        /// <summary>
        /// Timer handed in by the five-argument constructor; the other constructors leave it null.
        /// </summary>
        private SepTimer _sepTimer;

        /// <summary>
        /// Receive buffer shared by every read of the BeginReceive loop, so one read returns at
        /// most 2048 bytes and each new read overwrites the last one.
        /// </summary>
        private byte[] Buffer = new byte[2048];

        internal NetworkChannel()
            : base()
        {
        }

        internal NetworkChannel(string host, int port, ISOPackager p)
            : base(host, port, p)
        {
        }

        internal NetworkChannel(ISOPackager p)
            : base(p)
        {
        }

        internal NetworkChannel(ISOPackager p, Socket serverSocket)
            : base(p, serverSocket)
        {
        }
        /// <summary>
        /// Sets host, port and packager through the base class, clears any previously received
        /// message and keeps the timer.
        /// </summary>
        internal NetworkChannel(bool reInitialization, string host, int port, ISOPackager packager, SepTimer sepTimer) : base(host, port, packager)
        {
            PosMsg = null;
            _sepTimer = sepTimer;
        }

        #region for Parallel : Sending and Receiving
        /**
        * sends message length. 
        * @param len message length
        */
        protected override void sendMessageLength(int len)
        {
            // The prefix has four decimal digits, so 9999 is the largest length it can carry; a
            // longer message is refused before anything is written.
            if (len > 9999)
                throw new IOException("len exceeded");
            try
            {
                // Example: len 57 becomes "0057", written as four ASCII bytes.
                serverOut.Write(Encoding.ASCII.GetBytes(ISOUtil.zeropad(len.ToString(), 4)), 0, 4);

            }
            catch (ISOException)
            {
            }
        }

        /**
         * reads message length
         * @returns message length
         * @throws IOException
         */
        protected override int getMessageLength()
        {
            // Starting at zero makes the loop run at least once, and it ends only with a nonzero
            // length.
            int msgLength = 0;
            byte[] buf = new byte[4];
            while (msgLength == 0)
            {
                // The prefix may come in more than one segment; fewer than four bytes only when the
                // stream ends, which is treated as a broken connection.
                int bytesRead = serverIn.ReadAtLeast(buf, 4, false);
                // A short read is raised as a SocketException so that receive handles it as a peer
                // disconnect.
                if (bytesRead != 4)
                    throw new SocketException();
                try
                {
                    string prefix = Encoding.ASCII.GetString(buf);
                    // Example: "0123" gives 123; a prefix that is not a number throws and is
                    // turned into a SocketException below.
                    msgLength = int.Parse(prefix);
                    // A prefix of "0000" carries no message: it is written back to the peer
                    // unchanged and the loop waits for the next prefix.
                    if (msgLength == 0)
                    {
                        serverOut.Write(buf, 0, buf.Length);
                        serverOut.Flush();
                    }
                }
                catch (Exception)
                {
                    throw new SocketException();
                }
            }
            return msgLength;
        }
        /// <summary>
        /// Frames on this channel carry no header, so nothing is written here and both
        /// getHeaderLength overloads return 0; receive therefore never reads a header.
        /// </summary>
        protected override void sendMessageHeader(PcPosMsg m, int len)
        {
        }
        protected override int getHeaderLength()
        {
            return 0;
        }
        protected override int getHeaderLength(PcPosMsg m)
        {
            return 0;
        }
        /// <summary>
        /// Communication with hosts will start
        /// </summary>
        public override bool connect()
        {
            LogEvent evt = new LogEvent(this, "connect");
            try
            {
                // With a socket already in place, the call blocks until another thread pulses this
                // object, and then logs the socket's endpoints.
                if (Socket != null)
                {
                    lock (this)
                    {
                        Monitor.Wait(this);
                        evt.addMessage("local port " + ((IPEndPoint)socket.LocalEndPoint).Address + " remote host " + ((IPEndPoint)socket.RemoteEndPoint).Port);
                    }
                }
                else
                {
                    // Without a socket, a non-client channel connects to the first configured host
                    // and port, while a client channel passes all hosts and ports to newSocket.
                    if (!IsClient)
                        connect(newSocket(hosts[0], ports[0]));
                    else
                        newSocket(hosts, ports, evt);
                }
                // Only the non-client side applies the timeout, sets keep-alive and starts the
                // asynchronous receive loop; keep-alive is on only for a permanent channel.
                if (!IsClient)
                {
                    applyTimeout();
                    if (socket != null)
                    {
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, PermanentChannel);
                        // Starts the first BeginReceive; ReadCallback restarts it after each read
                        // it handles.
                        AcceptCallback();
                    }
                }
                Logger.log(evt);
                return true;
            }
            catch (SocketException)
            {
                // Refused or failed sockets end as false rather than as an exception; other
                // exception types still reach the caller.
                Logger.log(new LogEvent(this, "connection-refused", getHost() + ":" + getPort()));
                return false;
            }
            catch (IOException e)
            {
                evt.addMessage(e.Message);
                Logger.log(evt);
                return false;
            }
        }

        /// <summary>
        /// Communication with hosts will finish
        /// </summary>
        public override void disconnect()
        {
            LogEvent evt = new LogEvent(this, "disconnect");
            if (Socket != null)
                evt.addMessage("local port " + ((IPEndPoint)Socket.LocalEndPoint).Address + " remote host " + ((IPEndPoint)Socket.RemoteEndPoint).Port);
            else
                evt.addMessage(host + ":" + port);
            try
            {
                try
                {
                    // Marking the channel unusable first means a later receive failure is not
                    // logged as a peer disconnect.
                    usable = false;
                    closeSocket();
                    // Each stream is closed separately, so an IO error on the input still lets the
                    // output be closed; such errors go into the log event.
                    if (serverIn != null)
                    {
                        try
                        {
                            serverIn.Close();
                        }
                        catch (IOException e)
                        {
                            evt.addMessage(e);
                        }
                        serverIn = null;
                    }
                    if (serverOut != null)
                    {
                        try
                        {
                            if (serverOut != null)
                                serverOut.Close();
                        }
                        catch (IOException e)
                        {
                            evt.addMessage(e);
                        }
                        serverOut = null;
                    }
                }
                catch (IOException)
                {
                }
            }
            finally
            {
                Logger.log(evt);
            }
            socket = null;
        }

        /// <summary>
        /// Sends 
        /// </summary>
        public override void send(PcPosMsg m)
        {
            // The terminal id from field 41 is read before any filter runs and is used only to
            // file the log entry in the finally block.
            string terminalId = null;
            if (m != null)
            {
                if (m.hasField(41))
                {
                    terminalId = m.getString(41);
                }
            }
            LogEvent evt = new LogEvent(this, "send");
            try
            {
                try
                {
                    // An unconnected channel returns without sending or throwing; the send event
                    // is still logged.
                    if (!isConnected())
                        return;

                    // Direction 2 is set for sending, while the receive paths set 1.
                    m.setDirection(2);

                    // Outgoing filters run only for a message with no cachedmsg; a message that
                    // has one skips the filters.
                    if (m.cachedmsg == null)
                    {
                        m = applyOutgoingFilters(m, evt);
                    }
                    // The packager is chosen after filtering, because a filter may return a
                    // different message object.
                    m.setPackager(getDynamicPackager(m));

                    evt.addMessage(m);
                    byte[] b = m.pack();
                    // Locking serverOut keeps the header, body and trailer of one message together
                    // when several threads send at once, and the flush pushes the whole frame out.
                    lock (serverOut)
                    {
                        sendMessageHeader(m, b.Length);
                        sendMessage(b, 0, b.Length);
                        sendMessageTrailler(m, b);
                        serverOut.Flush();
                    }
                }
                catch (SocketException e)
                {
                    usable = false;
                    evt.addMessage(e);
                    disconnect();
                    // Every send failure reaches the caller; socket, ISO and IO errors disconnect
                    // first, other errors are logged.
                    throw e;
                }
                catch (ISOException ex)
                {
                    usable = false;
                    evt.addMessage(ex);
                    disconnect();
                    throw ex;
                }
                catch (IOException e)
                {
                    usable = false;
                    evt.addMessage(e);
                    disconnect();
                    throw e;
                }
                catch (Exception e)
                {
                    // Errors of any other type leave the connection open and are only logged
                    // before being passed on.
                    evt.addMessage(e);
                    throw e;
                }
            }
            finally
            {
                // An entry with a terminal id is logged under that id; an empty id counts as none.
                if (terminalId != null && terminalId != "")
                    Logger.log(evt, terminalId);
                else
                    Logger.log(evt);
            }
        }

        /// <summary>
        /// Starts one asynchronous receive into Buffer on the channel's socket; nothing happens
        /// when there is no socket.
        /// </summary>
        public void AcceptCallback()
        {

            if (socket != null)
                socket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None,
                new AsyncCallback(ReadCallback), socket);
        }


        /// <summary>
        /// Completes an accept on the socket carried in the async state, then starts a receive on
        /// the channel's own socket field rather than on the accepted one.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {

            Socket clientSocket = (Socket)ar.AsyncState;
            clientSocket.EndAccept(ar);
            // Accept the next client
            AcceptCallback();
        }

        /// <summary>
        /// Completion handler of the BeginReceive loop. It decodes one read, publishes it and
        /// starts the next read. The loop stops when the connection check fails, when the peer
        /// closes, or when an error occurs before any byte is counted.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        {

            int bytesRead = 0;
            try
            {

                // Once the channel is no longer connected, the loop ends here without starting a
                // new read.
                if (!isConnected())
                    return;

                Socket handler = (Socket)ar.AsyncState;
                // Read data from the client socket.
                bytesRead = handler.EndReceive(ar);
                // A read of no bytes means the peer closed the connection, so this end is closed too.
                if (bytesRead == 0)
                {
                    closeSocket();
                    return;
                }
                // Reads shorter than seven bytes are skipped, because the first seven bytes are
                // dropped before decoding; the loop still goes on.
                if (bytesRead < 7)
                {
                    AcceptCallback();
                    return;
                }
                byte[] buf = new byte[bytesRead];
                // Example: a 40-byte read copies bytes 7 to 39, which is 33 bytes, to the start of
                // buf.
                Array.Copy(Buffer, 7, buf, 0, bytesRead - 7);

                // PosMsg is set before the event is raised, so handlers can read it from the
                // channel.
                PosMsg = ReceiveData(buf);
                OnALDEFENSerialDataReceived(PosMsg);

                AcceptCallback();
            }
            catch (SocketException)
            {
                // A failed read (the peer reset the connection) is handled as the peer's close.
                closeSocket();
            }
            catch (Exception)
            {
                // A read that could not be decoded or handled leaves the connection as it was: the
                // next read is started all the same.
                if (bytesRead > 0)
                    AcceptCallback();
            }
        }
        /// <summary>
        /// Receives data from the socket and resolves to PcPosMsg
        /// </summary>
        public override PcPosMsg receive()
        {
            // Reads one frame under a lock on serverIn, unpacks it, and runs the incoming filters
            // unless LazyFilter is set. It then counts the message in cnt[RX] and publishes it
            // through PosMsg and the event. Most failures close the socket and are rethrown, but
            // the SocketChange and ForceClose flags can absorb one error each.
            byte[] b = null;
            byte[] h = null;
            string terminalId = null;
            LogEvent evt = new LogEvent(this, "receive");
            PcPosMsg m = createMsg();
            m.setSource(this);
            try
            {
                try
                {
                    // Being unconnected is raised as a SocketException so the handler below treats
                    // it like a peer disconnect.
                    if (!isConnected())
                        throw new SocketException();
                    lock (serverIn)
                    {
                        int msgLength = getMessageLength();
                        int hLength = getHeaderLength();
                        // A length of -1 makes the body be read by streamReceive rather than by
                        // byte count.
                        if (msgLength == -1)
                        {
                            if (hLength > 0)
                            {
                                h = readHeader(hLength);
                            }
                            b = streamReceive();
                        }
                        else
                        {
                            // Example: if the maximum packet length is 4096, a prefix of 300 reads
                            // 300 bytes, while a prefix of 5000 is rejected as strange.
                            if (msgLength > 0 && msgLength <= getMaxPacketLength())
                            {
                                if (hLength > 0)
                                {
                                    h = readHeader(hLength);
                                    msgLength -= h.Length;
                                }
                                b = new byte[msgLength];
                                getMessage(b, 0, msgLength);
                                getMessageTrailler();
                            }
                            else
                            if (msgLength != 0)
                                throw new ISOException("receive length " + msgLength + " seems strange - maxPacketLength = " + getMaxPacketLength());
                        }
                    }
                    // An empty body is unpacked directly from the stream instead of from the byte
                    // array.
                    m.setPackager(getDynamicPackager(b));
                    if (b.Length != 0)
                    {
                        unpack(m, b);
                    }
                    else
                    {
                        m.unpack(serverIn);
                    }
                    if (m != null)
                    {
                        if (m.hasField(41))
                        {
                            terminalId = m.getString(41);
                        }
                    }
                    m.setDirection(1);
                    // With LazyFilter set, the incoming filters are skipped and the message is
                    // returned unfiltered.
                    if (!LazyFilter)
                    {
                        evt.addMessage("No Lazy");
                        m = applyIncomingFilters(m, h, b, evt);
                    }
                    else
                    {
                        evt.addMessage("Lazy");
                    }
                    // Direction is set again after filtering, because the filters may return a
                    // different message object.
                    m.setDirection(1);

                    evt.addMessage(m);
                    // Only messages handled without error are counted in the RX slot of cnt.
                    cnt[ISOChannelConsts.RX]++;
                }
                catch (EndOfStreamException e)
                {
                    throw e;
                }
                catch (ISOException e)
                {
                    // Decoding errors log the raw header and data as hex dumps and leave the
                    // connection open.
                    evt.addMessage(e);
                    if (h != null)
                    {
                        evt.addMessage("--- header ---");
                        evt.addMessage(ISOUtil.hexdump(h));
                    }
                    if (b != null)
                    {
                        evt.addMessage("--- data ---");
                        evt.addMessage(ISOUtil.hexdump(b));
                    }
                    throw e;
                }
                catch (NotFiniteNumberException nftEx)
                {
                    closeSocket();
                    evt.addMessage("<peer-disconnect/>");
                    throw nftEx;
                }
                catch (SocketException e)
                {
                    // When SocketChange is set, the socket error is absorbed once: the flag is
                    // cleared and the method goes on to publish and return the message as it
                    // stands.
                    if (!SocketChange)
                    {
                        closeSocket();
                        if (usable)
                            evt.addMessage("<peer-disconnect>" + e.Message + "</peer-disconnect>");
                        throw e;
                    }
                    else
                        SocketChange = false;
                }
                catch (NotSupportedException e)
                {
                    closeSocket();
                    evt.addMessage("<io-timeout/>");
                    throw e;
                }
                catch (IOException e)
                {
                    // ForceClose works the same way for IO errors: when set, it absorbs one error
                    // and is cleared; otherwise the socket is closed and the error is rethrown.
                    if (!ForceClose)
                    {
                        closeSocket();
                        throw e;
                    }
                    else
                        ForceClose = false;
                }
                catch (Exception e)
                {
                    // Any other error closes the socket and is wrapped in an ISOException, unless
                    // SocketChange absorbs it.
                    if (!SocketChange)
                    {
                        evt.addMessage(m);
                        evt.addMessage(e);
                        closeSocket();
                        throw new ISOException("unexpected exception", e);
                    }
                    else
                        SocketChange = false;
                }
            }
            finally
            {
                if (terminalId != null && terminalId != "")
                    Logger.log(evt, terminalId);
                else
                    Logger.log(evt);
            }
            // As on the asynchronous path, the message just received becomes PosMsg and is notified.
            PosMsg = m;
            OnALDEFENSerialDataReceived(PosMsg);
            return m;
        }

        /// <summary>
        /// Clone this channel
        /// </summary>
        public override Object Clone()
        {
            // The copy is built from the packager alone and then takes host, port, logger,
            // filters, id, timeout, flags and name from this channel; a failing setHost is
            // ignored.
            NetworkChannel newISOChannel = new NetworkChannel(packager);
            try { newISOChannel.setHost(getHost(), getPort()); } catch { };
            newISOChannel.setLogger(logger, realm);
            newISOChannel.setIncomingFilters(incomingFilters);
            newISOChannel.setOutgoingFilters(outgoingFilters);
            newISOChannel.ChannelId = ChannelId;
            newISOChannel.PermanentChannel = PermanentChannel;
            newISOChannel.setTimeout(getTimeout());
            newISOChannel.LazyFilter = LazyFilter;
            newISOChannel.name = getName();
            return newISOChannel;
        }

        /// <summary>
        /// Decodes a body that ReadCallback has already read, following receive's steps from
        /// unpacking onward. Here h stays null, so no header is dumped. An empty body is left
        /// unpacked. An IO error closes the socket and returns the message without rethrowing.
        /// </summary>
        private PcPosMsg ReceiveData(byte[] b)
        {
            byte[] h = null;
            string terminalId = null;
            LogEvent evt = new LogEvent(this, "receive");
            PcPosMsg m = createMsg();
            m.setSource(this);
            try
            {
                try
                {
                    m.setPackager(getDynamicPackager(b));
                    if (b.Length != 0)
                    {
                        unpack(m, b);
                    }
                    if (m != null)
                    {
                        if (m.hasField(41))
                        {
                            terminalId = m.getString(41);
                        }
                    }
                    m.setDirection(1);
                    if (!LazyFilter)
                    {
                        evt.addMessage("No Lazy");
                        m = applyIncomingFilters(m, h, b, evt);
                    }
                    else
                    {
                        evt.addMessage("Lazy");
                    }
                    m.setDirection(1);

                    evt.addMessage(m);
                    cnt[ISOChannelConsts.RX]++;
                }
                catch (EndOfStreamException e)
                {
                    throw e;
                }
                catch (ISOException e)
                {
                    evt.addMessage(e);
                    if (h != null)
                    {
                        evt.addMessage("--- header ---");
                        evt.addMessage(ISOUtil.hexdump(h));
                    }
                    if (b != null)
                    {
                        evt.addMessage("--- data ---");
                        evt.addMessage(ISOUtil.hexdump(b));
                    }
                    throw e;
                }
                catch (NotFiniteNumberException nftEx)
                {
                    closeSocket();
                    evt.addMessage("<peer-disconnect/>");
                    throw nftEx;
                }
                catch (SocketException e)
                {
                    closeSocket();
                    if (usable)
                        evt.addMessage("<peer-disconnect>" + e.Message + "</peer-disconnect>");
                    throw e;
                }
                catch (NotSupportedException e)
                {
                    closeSocket();
                    evt.addMessage("<io-timeout/>");
                    throw e;
                }
                catch (IOException)
                {
                    closeSocket();
                }
                catch (Exception e)
                {
                    evt.addMessage(m);
                    evt.addMessage(e);
                    closeSocket();
                    throw new ISOException("unexpected exception", e);
                }
            }
            finally
            {
                if (terminalId != null && terminalId != "")
                    Logger.log(evt, terminalId);
                else
                    Logger.log(evt);
            }
            return m;
        }
        #endregion
    }
}
