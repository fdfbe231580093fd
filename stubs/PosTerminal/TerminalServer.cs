// Stand-in for the card terminal that the 002 library (PcPosFactory over LAN) talks to: a device,
// so this is a plain TCP listener on a loopback address and Common.AldeFenPort. It reads the
// library's frames as NetworkChannel writes them (a bare packed message, no length prefix) and
// answers as the terminal does, through the library's own HypercomPackager, each answer after the
// seven bytes NetworkChannel skips (here a two-byte length and a five-byte TPDU). A request is
// acknowledged, then (after a moment for the customer, unless the library cancels first) answered
// in the order the library's state handling expects for that job (see TerminalJobs.cs), each next
// answer once the library has acknowledged the one before.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;

namespace PosTerminal
{
    public sealed partial class TerminalServer : TerminalListener
    {
        public const string TerminalId = "10000001";
        public const string CardNumberMask = "603799******0001";
        public const string DeclineCode = "51";

        /// <summary>
        /// How long the customer (or the terminal itself) takes between acknowledge and answer; the
        /// library reads each message in a read of its own, so the answer must not come with the
        /// acknowledge.
        /// </summary>
        private const int CustomerMilliseconds = 2000;

        private static readonly byte[] Tpdu = { 0x60, 0x00, 0x00, 0x00, 0x00 };

        private readonly HypercomPackager _packager = new HypercomPackager();

        /// <summary>Processing codes (field 3) of the library's messages, in the order they came.</summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        public TerminalServer(IPAddress address, bool declineAll)
            : base(address, Common.AldeFenPort, declineAll)
        {
        }

        protected override void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var buffer = new List<byte>();
                var pending = new Queue<PcPosMsg>();
                try
                {
                    PcPosMsg msg;
                    while ((msg = Read(stream, buffer, out bool macValid)) != null)
                    {
                        string code = msg.getString(3);
                        Received.Enqueue(code);
                        if (!macValid)
                        {
                            Send(stream, Answer(code, Common.ALDEFENInvalidRes));
                        }
                        else if (code == Common.ALDEFENAck)
                        {
                            if (pending.Count > 0)
                                Send(stream, pending.Dequeue());
                        }
                        else if (code == Common.ALDEFENNack || code == Common.ALDEFENCancle ||
                                 code == Common.ALDEFENTimeout || code == Common.ALDEFENInvalid)
                        {
                            pending.Clear();
                        }
                        else
                        {
                            Send(stream, Answer(code, Common.ALDEFENAckRes));
                            // Anything the library sends meanwhile (its cancel) comes first.
                            if (buffer.Count > 0 || client.Client.Poll(CustomerMilliseconds * 1000, SelectMode.SelectRead))
                                continue;
                            pending = new Queue<PcPosMsg>(Answers(msg));
                            Send(stream, pending.Dequeue());
                        }
                    }
                }
                catch (Exception e) when (e is System.IO.IOException || e is SocketException)
                {
                    // The library closed the connection.
                }
            }
        }

        /// <summary>
        /// The next message from the stream, null when the library has closed it. macValid tells
        /// whether field 64 is the MAC of the bytes before it.
        /// </summary>
        private PcPosMsg Read(NetworkStream stream, List<byte> buffer, out bool macValid)
        {
            byte[] chunk = new byte[4096];
            while (true)
            {
                if (buffer.Count > 0)
                {
                    var msg = new PcPosMsg();
                    msg.setPackager(_packager);
                    byte[] data = buffer.ToArray();
                    int used = -1;
                    try
                    {
                        used = msg.unpack(data);
                    }
                    catch (ISOException)
                    {
                        // Not all of it has arrived yet.
                    }
                    if (used > 0)
                    {
                        buffer.RemoveRange(0, used);
                        byte[] frame = data.Take(used).ToArray();
                        macValid = msg.hasField(64) && used > 8 &&
                            ISOUtil.CalculateMAC(Common.SSPkey, frame.Take(used - 8).ToArray())
                                .SequenceEqual(frame.Skip(used - 8));
                        return msg;
                    }
                }
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n == 0)
                {
                    macValid = false;
                    return null;
                }
                buffer.AddRange(chunk.Take(n));
            }
        }

        private void Send(NetworkStream stream, PcPosMsg msg)
        {
            msg.setPackager(_packager);
            msg.set(new ISOBinaryField(64, ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack())));
            byte[] body = msg.pack();
            int len = Tpdu.Length + body.Length;
            byte[] frame = new byte[] { (byte)(len >> 8), (byte)len }.Concat(Tpdu).Concat(body).ToArray();
            stream.Write(frame, 0, frame.Length);
        }

        private static PcPosMsg Answer(string code, string responseCode)
        {
            var msg = new PcPosMsg(Common.ALDEFENMti);
            msg.set(new ISOField(3, code));
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msg.set(new ISOField(39, responseCode));
            msg.set(new ISOField(41, TerminalId));
            return msg;
        }
    }
}
