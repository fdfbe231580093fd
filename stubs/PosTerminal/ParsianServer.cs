// Stand-in for a Parsian card terminal on the LAN, as the agent's PosService (posType "parsian")
// speaks to it: a request of a four-digit length and JSON {"cmd":10,"amount":N}, answered the same
// way with {"resp","amount","pan","terminal","serial","rrn"} (all strings). A sale is approved
// (resp "0") for the asked amount, or declined with resp "51" when the amount's whole part ends in
// 51 or when told to decline all. Other commands get resp "12". A connection closed before a whole
// request arrived (the agent's cancel) gets no answer.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PosTerminal
{
    public sealed class ParsianServer : TerminalListener
    {
        private int _serial;

        public ParsianServer(IPAddress address, int port, bool declineAll)
            : base(address, port, declineAll)
        {
        }

        protected override void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string frame = "";
                    var chunk = new byte[512];
                    int n;
                    while ((frame.Length < 4 || frame.Length < int.Parse(frame.Substring(0, 4)) + 4) &&
                           (n = stream.Read(chunk, 0, chunk.Length)) > 0)
                        frame += Encoding.ASCII.GetString(chunk, 0, n);
                    if (frame.Length < 4 || frame.Length < int.Parse(frame.Substring(0, 4)) + 4)
                        return;

                    using JsonDocument request = JsonDocument.Parse(frame.Substring(4));
                    int cmd = request.RootElement.GetProperty("cmd").GetInt32();
                    long amount = request.RootElement.TryGetProperty("amount", out JsonElement a) ? a.GetInt64() : 0;
                    int serial = Interlocked.Increment(ref _serial);
                    string resp = cmd != 10 ? "12" : _declineAll || amount % 100 == 51 ? TerminalServer.DeclineCode : "0";
                    string answer = JsonSerializer.Serialize(new
                    {
                        resp,
                        amount = amount.ToString(CultureInfo.InvariantCulture),
                        pan = TerminalServer.CardNumberMask,
                        terminal = TerminalServer.TerminalId,
                        serial = serial.ToString("000000"),
                        rrn = DateTime.Now.ToString("yyMMdd") + serial.ToString("000000"),
                    });
                    byte[] bytes = Encoding.ASCII.GetBytes(answer.Length.ToString("0000") + answer);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e) when (e is System.IO.IOException || e is SocketException)
                {
                    // The agent closed the connection.
                }
            }
        }
    }
}
