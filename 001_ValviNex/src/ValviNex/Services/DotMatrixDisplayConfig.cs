namespace ValviNex.Services
{
    /// <summary>
    /// config-dot-matrix-display.json: the display controller's protocol Type ("nedapardaz",
    /// "behsam" or a network one), an optional Payload template, and where it listens: a COM Port
    /// with its Protocol settings, or an Ip and Port with Protocol "udp" or "tcp". "x" parts of Ip
    /// are filled from this machine's address.
    /// </summary>
    public class DotMatrixDisplayConfig
    {
        public string Type { get; set; }
        public string Payload { get; set; }
        public string Port { get; set; }
        public string Protocol { get; set; }
        public string Ip { get; set; }
    }
}
