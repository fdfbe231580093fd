/*
 * Carries the same four-digit-length frames over a serial port instead of a socket. SetComPort
 * opens the named port through PreparePort, which also subscribes Port_DataReceived. That handler
 * is the receive path: it waits briefly, reads what has arrived, drops the first seven bytes,
 * resets the shared timer, decodes the rest with ReceiveData and publishes it through PosMsg and
 * OnALDEFENSerialDataReceived. send filters and packs a message and writes it to the port under a
 * lock on Port. connect always returns false, and the channel counts as connected only while Port
 * is open.
 */
using System;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using DALLEVO.PcPos.BaseClasses;

namespace MessageEngine
{
    internal class SerialChannel : BaseChannel
    {
        /// <summary>
        /// Timer reset each time Port_DataReceived gets a read of at least seven bytes.
        /// </summary>
        private SepTimer _sepTimer;

        internal SerialChannel()
            : base()
        {
        }
        internal SerialChannel(ISOPackager p)
            : base(p)
        {
        }
        internal SerialChannel(ISOPackager p, Socket serverSocket)
            : base(p, serverSocket)
        {
        }

        /// <summary>
        /// The open port; PreparePort replaces it and disconnect sets it to null, after which
        /// isConnected is false.
        /// </summary>
        internal SerialPort Port { get; set; }


        /// <summary>
        /// With reInitialization set, the named port is opened at once; otherwise Port stays unset
        /// until SetComPort is called.
        /// </summary>
        internal SerialChannel(bool reInitialization, string portName, int baudRate, ISOPackager packager, SepTimer SepTimer) : base(packager)
        {
            if (reInitialization)
                SetComPort(portName, baudRate);
            PosMsg = null;
            _sepTimer = SepTimer;
        }


        #region for Parallel : Sending and Receiving

        /**
        * sends message length. 
        * @param len message length
        */
        protected override void sendMessageLength(int len)
        {
            // Four decimal digits cap the length at 9999.
            if (len > 9999)
                throw new IOException("len exceeded");

            // Example: len 312 becomes "0312".
            byte[] prefix = Encoding.ASCII.GetBytes(ISOUtil.zeropad(len.ToString(), 4));

            try
            {
                Port.Write(prefix, 0, 4);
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
            int msgLength = 0;
            byte[] buf = new byte[4];
            while (msgLength == 0)
            {
                // The prefix may come in more than one read; fewer than four bytes only when the
                // stream ends.
                int bytesRead = Port.BaseStream.ReadAtLeast(buf, 4, false);
                // A short read is raised as a plain Exception.
                if (bytesRead != 4)
                    throw new Exception();

                try
                {
                    string prefix = Encoding.ASCII.GetString(buf);
                    msgLength = int.Parse(prefix);
                    // A zero prefix is echoed back to the port, and the loop waits for the next
                    // one.
                    if (msgLength == 0)
                    {
                        Port.Write(buf, 0, buf.Length);
                    }
                }
                catch (Exception)
                {
                    throw new Exception();
                }
            }
            return msgLength;
        }

        /// <summary>
        /// No header is written or expected on this channel, so both header lengths are 0.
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
        /// Sends 
        /// </summary>
        public override void send(PcPosMsg m)
        {
            // The terminal id from field 41 is used only to file the log entry in the finally
            // block.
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
                // Unlike the TCP channel, an unconnected send raises here, and the ISO catch below
                // then disconnects and passes it on.
                if (!isConnected())
                    throw new ISOException("unconnected ISOChannel");

                m.setDirection(2);

                if (m.cachedmsg == null)
                {
                    m = applyOutgoingFilters(m, evt);                    
                }

                m.setPackager(getDynamicPackager(m));

                evt.addMessage(m);
                byte[] b = m.pack();

                // Locking Port keeps one message's header, body and trailer together when several
                // threads send at once.
                lock (Port)
                {
                    int lenOfMsg = (b.Length + getHeaderLength(m));
                    byte[] prefix = Encoding.ASCII.GetBytes(ISOUtil.zeropad(lenOfMsg.ToString(), 4));


                    sendMessageHeader(m, b.Length);
                    sendMessage(b, 0, b.Length);
                    sendMessageTrailler(m, b);
                }

            }
            catch (SocketException e)
            {
                usable = false;
                evt.addMessage(e);
                disconnect();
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
                evt.addMessage(e);
                throw e;
            }
            finally
            {
                
                if (terminalId != null && terminalId != "")
                    Logger.log(evt, terminalId);
                else
                    Logger.log(evt);
            }
        }
        /// <summary>
        /// Body bytes go straight to the port; send writes through this override.
        /// </summary>
        protected override void sendMessage(byte[] b, int offset, int len)
        {
            Port.Write(b, offset, len);
        }
        /// <summary>
        /// Communication with hosts will finish
        /// </summary>
        public override void disconnect()
        {
            LogEvent evt = new LogEvent(this, "disconnect");
            if (Port != null)
                evt.addMessage("local port " + Port.PortName);
            else
                evt.addMessage(host + ":" + port);
            Thread.Sleep(300);
            try
            {
                try
                {
                    // The port is closed only if it is open, then disposed and dropped, so
                    // isConnected reports false and a later SetComPort builds a new port.
                    usable = false;
                    if (Port != null)
                    {
                        if (Port.IsOpen)
                            Port.Close();
                        Port.Dispose();
                        Port = null;
                        GC.Collect();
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
        }
        
        #endregion


        /// <summary>
        /// The check used by send and Port_DataReceived: a port exists and is open.
        /// </summary>
        public override bool isConnected()
        {
            return Port != null && Port.IsOpen;
        }

        /// <summary>
        /// Communication with hosts will start
        /// </summary>
        public override bool connect()
        {
            // Ports are opened by SetComPort or by the re-initializing constructor, so this call
            // does nothing and always reports false.
            return false;
        }

        /// <summary>
        /// Clone this channel
        /// </summary>
        public override Object Clone()
        {
            // The copy opens its own port with the same name and baud rate. This channel's port is
            // then reopened through SetComPort with errors ignored, and the remaining settings are
            // copied.
            SerialChannel newISOChannel = new SerialChannel(true, Port.PortName, Port.BaudRate, packager, _sepTimer);
            try { SetComPort(Port.PortName, Port.BaudRate); } catch { };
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

        public SerialPort SetComPort(string comPort, int baudRate)
        {
            // Port names are compared case-insensitively; an unknown name returns null and leaves
            // Port untouched.
            if (SerialPort.GetPortNames().Any(p => p.ToUpper() == comPort.ToUpper()))
            {
                PreparePort(comPort.ToUpper(), baudRate);
                // A failure to open is swallowed, so the returned Port may be closed, which
                // isConnected shows; stale input is discarded after opening.
                try
                {
                    Port.Open();
                    Port.DiscardInBuffer();
                }
                catch (Exception Ex)
                {
                }
                return Port;
            }
            return null;
        }

        private void PreparePort(String portName, int baudRate)
        {
            // Any existing port is closed and disposed first, and a 500 ms pause follows before
            // the new one is built.
            if (Port != null)
            {
                if (Port.IsOpen)
                    Port.Close();
                Port.Dispose();
                Port = null;
                GC.Collect();
            }

            Thread.Sleep(500);
            Port = new SerialPort()
            {
                PortName = portName,
                BaudRate = baudRate,
                ReceivedBytesThreshold = 1,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = 3000,
                WriteTimeout = 3000,
                DtrEnable = true, // Enabling DTR and RTS is very important
                RtsEnable = true,
                Handshake = Handshake.None
            };
            // With ReceivedBytesThreshold at 1, this handler is raised as soon as any byte
            // arrives.
            Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
        }

        /// <summary>
        /// Waits 300 ms so more of a frame can arrive, then reads at most 3000 of the buffered
        /// bytes; every failure is dropped, so the event handler never throws.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int bytesRead = 0;
            byte[] Buffer = new byte[3000];
            Thread.Sleep(300);
            try
            {

                if (!isConnected())
                    return;
                bytesRead = Port.Read(Buffer, 0, Math.Min(Port.BytesToRead, Buffer.Length));
                // Reads under seven bytes are dropped without resetting the timer.
                if (bytesRead < 7)
                    return;
                _sepTimer.ResetTimer();
                byte[] buf = new byte[bytesRead];
                // Example: from a 50-byte read, bytes 7 to 49 go to the start of buf for decoding.
                Array.Copy(Buffer, 7, buf, 0, bytesRead - 7);
                PosMsg = ReceiveData(buf);
                OnALDEFENSerialDataReceived(PosMsg);
            }
            catch (Exception Ex)
            {
            }
        }

        /// <summary>
        /// Decodes one body the way the TCP channel's ReceiveData does, but each failure it handles
        /// closes Port instead of a socket. An IO error closes Port and returns the message without
        /// rethrowing.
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
                // Direction is set again after filtering, because the filters may return a
                // different message object.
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
                Port.Close();
                evt.addMessage("<peer-disconnect/>");
                throw nftEx;
            }
            catch (SocketException e)
            {
                Port.Close();
                if (usable)
                    evt.addMessage("<peer-disconnect>" + e.Message + "</peer-disconnect>");
                throw e;
            }
            catch (NotSupportedException e)
            {
                Port.Close();
                evt.addMessage("<io-timeout/>");
                throw e;
            }
            catch (IOException)
            {
                Port.Close();
            }
            catch (Exception e)
            {
                evt.addMessage(m);
                evt.addMessage(e);
                Port.Close();
                throw new ISOException("unexpected exception", e);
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
    }
}
