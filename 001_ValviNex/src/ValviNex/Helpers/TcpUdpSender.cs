using System.Net.Sockets;

namespace ValviNex.Helpers
{
    /// <summary>
    /// Sends one command to a display controller on the network. The command is a frame written in
    /// hex ("02000D...03") and goes out as those bytes; failures are logged.
    /// </summary>
    public static class TcpUdpSender<T>
    {
        public static void SendUdpData(string command, string ip, int port, ILogger<T> logger)
        {
            try
            {
                var bytes = Convert.FromHexString(command);
                using var udpClient = new UdpClient();
                udpClient.Send(bytes, bytes.Length, ip, port);
                logger.LogInformation($"UDP sent to {ip}:{port}: {command}");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"UDP send to {ip}:{port} failed");
            }
        }

        public static void SendTcpData(string command, string ip, int port, ILogger<T> logger)
        {
            try
            {
                var bytes = Convert.FromHexString(command);
                using var tcpClient = new TcpClient();
                // A controller that does not answer within 5 seconds is given up.
                if (!tcpClient.ConnectAsync(ip, port).Wait(5000))
                {
                    logger.LogError($"TCP connect to {ip}:{port} timed out");
                    return;
                }
                using var stream = tcpClient.GetStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                logger.LogInformation($"TCP sent to {ip}:{port}: {command}");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"TCP send to {ip}:{port} failed");
            }
        }
    }
}
