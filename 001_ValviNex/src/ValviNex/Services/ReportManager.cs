using Newtonsoft.Json;

namespace ValviNex.Services
{
    /// <summary>
    /// The facts of this machine for the telemetry health check, as a flat JSON map. A fact that
    /// cannot be read (WMI refuses, no such device) is reported as "Unknown" and the rest still
    /// comes.
    /// </summary>
    public class ReportManager
    {
        private readonly ILogger<ReportManager> _logger;

        public ReportManager(ILogger<ReportManager> logger)
        {
            _logger = logger;
        }

        public Task<string> CreateReport()
        {
            return Task.Run(() =>
            {
                var report = new Dictionary<string, string>();
                Add(report, "agentVersion", () => typeof(Program).Assembly.GetName().Version?.ToString());
                Add(report, "computerName", HardwareInfo.GetComputerName);
                Add(report, "accountName", HardwareInfo.GetAccountName);
                Add(report, "osInformation", HardwareInfo.GetOSInformation);
                Add(report, "processorInformation", HardwareInfo.GetProcessorInformation);
                Add(report, "processorId", HardwareInfo.GetProcessorId);
                Add(report, "cpuManufacturer", HardwareInfo.GetCPUManufacturer);
                Add(report, "cpuCurrentClockSpeed", () => HardwareInfo.GetCPUCurrentClockSpeed().ToString());
                Add(report, "cpuSpeedInGHz", () => HardwareInfo.GetCpuSpeedInGHz()?.ToString());
                Add(report, "physicalMemory", HardwareInfo.GetPhysicalMemory);
                Add(report, "noRamSlots", HardwareInfo.GetNoRamSlots);
                Add(report, "freeSpace", () => HardwareInfo.GetFreeSpace().ToString());
                Add(report, "hddSerialNo", HardwareInfo.GetHDDSerialNo);
                Add(report, "macAddress", HardwareInfo.GetMACAddress);
                Add(report, "defaultIPGateway", HardwareInfo.GetDefaultIPGateway);
                Add(report, "boardMaker", HardwareInfo.GetBoardMaker);
                Add(report, "boardProductId", HardwareInfo.GetBoardProductId);
                Add(report, "cdRomDrive", HardwareInfo.GetCdRomDrive);
                Add(report, "biosMaker", HardwareInfo.GetBIOSmaker);
                Add(report, "biosSerialNo", HardwareInfo.GetBIOSserNo);
                Add(report, "biosCaption", HardwareInfo.GetBIOScaption);
                Add(report, "currentLanguage", HardwareInfo.GetCurrentLanguage);
                return JsonConvert.SerializeObject(report);
            });
        }

        private void Add(Dictionary<string, string> report, string key, Func<string> fact)
        {
            try
            {
                report[key] = fact() ?? "Unknown";
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"CreateReport {key}: {ex.Message}");
                report[key] = "Unknown";
            }
        }
    }
}
