/*
 * Builds hex-encoded frames and sends them to a dot-matrix display over a serial port. SendViaCom
 * gets the port name and baud rate from configuration strings such as "COM3:9600". It opens the
 * port at 8 data bits, no parity and one stop bit, writes the payload decoded by
 * HexStringToByteArray, and logs failures instead of throwing. When a ticket and counter pair is
 * given, it first sends a queue update. That update keeps a shared, lock-guarded history of recent
 * pairs so the previous two can be shown with the new one. The two builders at the end turn a
 * ticket number into hex text in two different encodings.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace ValviNex.Services;

public static class DotMatrixProtocolHelper
{
    /// <summary>
    /// Serializes access to the history list and the port writes of queue updates, so concurrent
    /// queue updates cannot interleave frames or change the list mid-read.
    /// </summary>
    private static readonly object NedapardazQueueLock = new();
    /// <summary>
    /// Recent ticket/counter pairs in send order, oldest first. It is trimmed to at most three
    /// entries, and only the last two are ever read back.
    /// </summary>
    private static readonly List<(string TicketHex, string CounterHex)> NedapardazQueueHistory = new();

    /// <summary>
    /// The underscore-wrapped form is replaced first. For template "No _NUM_", token "NUM" and
    /// value "12", the result is "No 12" rather than "No _12_". Both passes ignore case, and a null
    /// or blank template is returned as is.
    /// </summary>
    public static string ReplaceToken(string? template, string token, string value)
    {
        if (string.IsNullOrWhiteSpace(template))
            return template!;

        var result = template;
        var underscoreToken = "_" + token + "_";

        result = result.Replace(underscoreToken, value, System.StringComparison.OrdinalIgnoreCase);
        result = result.Replace(token, value, System.StringComparison.OrdinalIgnoreCase);

        return result;
    }

    /// <summary>
    /// Turns a configured port value into a port name. "COM4" stays as is, "COM3:9600" gives "COM3"
    /// and "5" gives "COM5". Any other text, including "0", gets "COM" in front. Only null or blank
    /// input returns null.
    /// </summary>
    public static string? ResolveDotMatrixPortName(string? portValue)
    {
        if (string.IsNullOrWhiteSpace(portValue))
            return null;

        var trimmed = portValue.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;

        if (trimmed.StartsWith("COM", System.StringComparison.OrdinalIgnoreCase) && !trimmed.Contains(':'))
            return trimmed;

        // Handles values like "COM3:9600": the port is the part before the colon, "COM3".
        var comPart = trimmed.Split(':')[0].Trim();
        if (comPart.StartsWith("COM", System.StringComparison.OrdinalIgnoreCase))
            return comPart;

        if (int.TryParse(trimmed, out var comNumber) && comNumber > 0)
            return $"COM{comNumber}";

        return "COM" + trimmed;
    }

    public static int ResolveDotMatrixBaudRate(string? protocolValue)
    {
        if (string.IsNullOrWhiteSpace(protocolValue))
            return 9600;

        var trimmed = protocolValue.Trim();
        // The baud rate is the text after the first colon, so "COM3:115200" gives 115200. A
        // missing colon, or a rate that is not a positive number, falls back to 9600.
        var colonIndex = trimmed.IndexOf(':');
        if (colonIndex >= 0)
        {
            var baudText = trimmed.Substring(colonIndex + 1).Trim();
            if (int.TryParse(baudText, out var baudRate) && baudRate > 0)
                return baudRate;
        }

        return 9600;
    }

    public static void SendViaCom(string payload, string? portValue, string? protocolValue, ILogger? logger, string? ticketHex = null, string? counterHex = null)
    {
        // The queue update is sent before the payload check, in its own port session. It therefore
        // goes out even when the payload is empty.
        if (!string.IsNullOrWhiteSpace(ticketHex) && !string.IsNullOrWhiteSpace(counterHex))
            SendNedapardazQueueDisplay(ticketHex, counterHex, portValue, protocolValue, logger);

        if (string.IsNullOrWhiteSpace(payload))
            return;

        var portName = ResolveDotMatrixPortName(portValue);
        if (string.IsNullOrWhiteSpace(portName))
        {
            logger?.LogWarning("DotMatrixDisplay port is not configured for COM transmission.");
            return;
        }

        try
        {
            // The port is opened and disposed on every call. A failure to open, a write that
            // passes the five-second timeout, or badly formed hex all reach the catch below and
            // are only logged.
            using var serialPort = new SerialPort(
                portName,
                ResolveDotMatrixBaudRate(protocolValue),
                Parity.None,
                8,
                StopBits.One);
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 5000;
            serialPort.Open();

            var bytes = HexStringToByteArray(payload);
            serialPort.Write(bytes, 0, bytes.Length);
        }
        catch (System.Exception ex)
        {
            logger?.LogError(ex, "Failed to send dot matrix payload via {PortName}", portName);
        }
    }

    private static void SendNedapardazQueueDisplay(string ticketHex, string counterHex, string? portValue, string? protocolValue, ILogger? logger)
    {
        // The trimmed values are used both for the duplicate check and in the frames, so " 0102"
        // and "0102" count as the same pair.
        var normalizedTicketHex = (ticketHex ?? string.Empty).Trim();
        var normalizedCounterHex = (counterHex ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedTicketHex) || string.IsNullOrWhiteSpace(normalizedCounterHex))
            return;

        lock (NedapardazQueueLock)
        {
            // A pair already in the history is skipped entirely, so repeating the current pair or
            // either of the two before it sends nothing.
            if (NedapardazQueueHistory.Any(item => item.TicketHex == normalizedTicketHex && item.CounterHex == normalizedCounterHex))
                return;

            // Frames go out in this order: the new pair, then the most recent earlier pair, then
            // the one before that. The three frames differ only in their third byte. After calls
            // with A, B and C, the third call sends C, B, A.
            var payloads = new List<string>
            {
                $"B4 B4 29 B7 04 {normalizedTicketHex} {normalizedCounterHex} B5 B5"
            };

            if (NedapardazQueueHistory.Count >= 1)
            {
                var previous = NedapardazQueueHistory[^1];
                payloads.Add($"B4 B4 2A B7 04 {previous.TicketHex} {previous.CounterHex} B5 B5");
            }

            if (NedapardazQueueHistory.Count >= 2)
            {
                var previous = NedapardazQueueHistory[^2];
                payloads.Add($"B4 B4 2B B7 04 {previous.TicketHex} {previous.CounterHex} B5 B5");
            }

            // History is updated before the port is checked. A pair is recorded, and later
            // suppressed as a duplicate, even when no port is configured to send it.
            NedapardazQueueHistory.Add((normalizedTicketHex, normalizedCounterHex));
            if (NedapardazQueueHistory.Count > 3)
                NedapardazQueueHistory.RemoveAt(0);

            var portName = ResolveDotMatrixPortName(portValue);
            if (string.IsNullOrWhiteSpace(portName))
            {
                logger?.LogWarning("DotMatrixDisplay port is not configured for COM transmission.");
                return;
            }

            try
            {
                using var serialPort = new SerialPort(
                    portName,
                    ResolveDotMatrixBaudRate(protocolValue),
                    Parity.None,
                    8,
                    StopBits.One);
                serialPort.ReadTimeout = 1000;
                serialPort.WriteTimeout = 5000;
                serialPort.Open();

                foreach (var item in payloads)
                {
                    var bytes = HexStringToByteArray(item);
                    serialPort.Write(bytes, 0, bytes.Length);
                }
            }
            catch (System.Exception ex)
            {
                logger?.LogError(ex, "Failed to send Nedapardaz queue display payload via {PortName}", portName);
            }
        }
    }

    /// <summary>
    /// Removes spaces and parses each two-character pair as one byte, so "B4 B5" becomes 0xB4,
    /// 0xB5. An odd length throws ArgumentException, and non-hex characters throw from
    /// Convert.ToByte.
    /// </summary>
    private static byte[] HexStringToByteArray(string hex)
    {
        var cleanHex = hex.Replace(" ", string.Empty).Trim();
        if (cleanHex.Length % 2 == 1)
            throw new System.ArgumentException("Hex string must have an even number of characters", nameof(hex));

        var bytes = new byte[cleanHex.Length / 2];
        for (var i = 0; i < cleanHex.Length; i += 2)
        {
            bytes[i / 2] = System.Convert.ToByte(cleanHex.Substring(i, 2), 16);
        }
        return bytes;
    }

    /// <summary>
    /// Writes each decimal digit of the zero-padded three-digit number as its own two-digit hex
    /// byte, so 42 becomes "042" and then "000402". Negatives give "000000", and the result is
    /// always six characters.
    /// </summary>
    public static string BuildNedapardazTicketHex(int ticketNumber)
    {
        var value = ticketNumber < 0 ? 0 : ticketNumber;

        if (value > 999)
            value %= 1000; // roll over at 1000 (e.g. 1000 -> 000, 1001 -> 001)

        var normalized = value.ToString("D3");
        var sb = new StringBuilder();

        foreach (var ch in normalized)
        {
            sb.Append(((int)char.GetNumericValue(ch)).ToString("X2"));
        }

        return sb.ToString();
    }

    public static string BuildBehsamTicketHex(int ticketNumber)
    {
        var value = ticketNumber < 0 ? 0 : ticketNumber;

        if (value > 2047)
            value = 2047;

        // Splits the clamped value into its low seven bits and the rest. For 300 that is high 2
        // and low 44, combined as (2 << 8) | 44 = 556 and returned as "22C". Negative numbers give
        // "000".
        var high = value >> 7;
        var low = value & 0x7F;

        // High part is placed at bit 8, leaving bit 7 always zero; it never exceeds 15 after the
        // clamp, so it fits the first of the three hex digits, e.g. 2047 -> "F7F".
        var combinedBits = (high << 8) | low;
        return combinedBits.ToString("X3").PadLeft(3, '0');
    }
}
