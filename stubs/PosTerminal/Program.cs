// Stand-in for the card terminals the agent pays through on the LAN (a device, not to be had here):
// the Saman terminal behind the 002 library on 127.0.0.1:Common.AldeFenPort, and, with
// --parsian-port N, a Parsian terminal on 127.0.0.1:N. --decline declines every sale (and every
// bill and charge at the Saman terminal); otherwise one whose amount's whole part ends in 51 is
// declined (code 51) and any other is approved.
// Runs until it is stopped (Ctrl+C or SIGTERM).
using System;
using System.Net;
using System.Threading;
using DALLEVO.PcPos.Infrastructure;

namespace PosTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool decline = Array.IndexOf(args, "--decline") >= 0;
            int p = Array.IndexOf(args, "--parsian-port");
            int parsianPort = p >= 0 && p + 1 < args.Length ? int.Parse(args[p + 1]) : 0;

            var terminal = new TerminalServer(IPAddress.Loopback, decline);
            terminal.Start();
            Console.WriteLine($"Saman terminal stand-in on 127.0.0.1:{Common.AldeFenPort}");
            if (parsianPort > 0)
            {
                new ParsianServer(IPAddress.Loopback, parsianPort, decline).Start();
                Console.WriteLine($"Parsian terminal stand-in on 127.0.0.1:{parsianPort}");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
