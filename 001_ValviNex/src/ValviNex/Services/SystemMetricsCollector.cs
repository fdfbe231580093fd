/*
 * Gathers a snapshot of the machine's hardware and OS state and returns it as JSON strings, one
 * for system metrics and one for the process list. CollectSystemMetricsJson first asks a local
 * named pipe for a JSON block of sensor readings and keeps it in _libre. It then runs each section
 * collector through Safe, so a failing section becomes null instead of aborting the snapshot. The
 * section collectors read WMI, .NET and NAudio for base facts and overlay matching pipe values by
 * path or by name, falling back to WMI for CPU utilization and temperature. CollectProcessListJson
 * does not use the pipe; it joins WMI per-process CPU counters with System.Diagnostics process
 * data by process id.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ValviNex.Services
{
    /// <summary>
    /// Hardware / OS metrics with LibreHardwareMonitor data from the service pipe when available, WMI fallback otherwise.
    /// </summary>
    public class SystemMetricsCollector
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The pipe is opened on the local machine (".") under this name, and the command below is
        /// written to it as one line to request the sensor block.
        /// </summary>
        private const string ServicePipeName = "SolteNoPipe";
        private const string LibreMetricCommand = "GetLibreMetric";
        /// <summary>
        /// Holds the sensor block from the last CollectSystemMetricsJson call, or null when the
        /// pipe failed. GetCpu, GetStorage, GetGpus and GetNetwork read it, so they only see fresh
        /// data when they run after it is refreshed.
        /// </summary>
        private JObject? _libre;

        public SystemMetricsCollector(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Makes one request/response exchange: it connects with a 3-second limit, writes the
        /// command line, reads one reply line and parses it as a JSON object. The 8-second token
        /// bounds the read as well as the connect, so collection stops waiting on a silent server.
        /// </summary>
        private JObject? GetLibreMetric()
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var client = new NamedPipeClientStream(".", ServicePipeName, PipeDirection.InOut);
                client.ConnectAsync(3000, cts.Token).GetAwaiter().GetResult();
                // UTF-8 without a BOM keeps a byte-order mark from being sent ahead of the
                // command. leaveOpen lets the writer and reader share the one pipe stream, which
                // the client's using disposes. AutoFlush pushes the line out at once, so the
                // request is sent before this side blocks on the read.
                using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(client, new System.Text.UTF8Encoding(false), false, 1024, leaveOpen: true);
                writer.WriteLine(LibreMetricCommand);
                var responseLine = reader.ReadLineAsync().WaitAsync(cts.Token).GetAwaiter().GetResult();
                // An empty or whitespace reply yields null. A reply that isn't a JSON object
                // throws from JObject.Parse and lands in the catch below.
                return string.IsNullOrWhiteSpace(responseLine) ? null : JObject.Parse(responseLine);
            }
            catch (Exception ex)
            {
                // Any failure, such as no server, a timeout or bad JSON, is logged as a warning
                // and returned as null. CollectSystemMetricsJson then sets sensorsAvailable to
                // false, and the sections fall back to WMI-only values.
                _logger.LogWarning(ex, "Failed to get LibreHardwareMonitor metrics from service pipe.");
                return null;
            }
        }

        /// <summary>
        /// Looks up a dotted path such as "cpu.temperatureC" and turns both a missing token and an
        /// explicit JSON null into C# null. Callers can then cast to a nullable number and chain ??
        /// to a fallback. A token of a non-convertible type still throws on the cast, and Safe
        /// turns that into a null section.
        /// </summary>
        private static JToken? LibreValue(JObject? libre, string path)
        {
            var token = libre?.SelectToken(path);
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        // ===================================================================
        //  MAIN ENTRY POINT
        // ===================================================================
        public string CollectSystemMetricsJson()
        {
            // Must run before the section collectors below, because they read _libre and the
            // dictionary initializer evaluates its entries in order.
            _libre = GetLibreMetric(); // null if the service pipe is unavailable

            // Each Safe call isolates one section: an exception there is logged and that key
            // serializes as null while the other keys still fill in. Uptime uses integer division,
            // so a tick count of 90,500 ms becomes 90 seconds.
            var data = new Dictionary<string, object?>
            {
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["machineName"] = Environment.MachineName,
                ["osVersion"] = Environment.OSVersion.VersionString,
                ["is64BitOs"] = Environment.Is64BitOperatingSystem,
                ["uptimeSeconds"] = Environment.TickCount64 / 1000,

                ["cpu"] = Safe("cpu", GetCpu),
                ["memory"] = Safe("memory", GetMemory),
                ["storage"] = Safe("storage", GetStorage),
                ["gpus"] = Safe("gpus", GetGpus),
                ["network"] = Safe("network", GetNetwork),
                ["displays"] = Safe("displays", GetDisplays),
                ["audio"] = Safe("audio", GetAudio),
                ["motherboard"] = Safe("motherboard", GetMotherboard),

                // Dedicated blocks from the hardware monitor (null when unavailable)
                ["fans"] = _libre?["fans"],
                ["battery"] = LibreValue(_libre, "battery"),
                ["sensorsAvailable"] = _libre != null
            };

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// CPU share per process comes from WMI formatted counters, while memory, threads and the
        /// other fields come from Process objects. The two are joined by process id, and a process
        /// missing from the WMI pass gets 0% CPU.
        /// </summary>
        public string CollectProcessListJson()
        {
            // Per-process CPU %: sample Win32_PerfFormattedData_PerfProc_Process.
            var cpuByPid = new Dictionary<int, double>();
            var cores = Math.Max(1, Environment.ProcessorCount);
            try
            {
                foreach (ManagementBaseObject o in
                    Query("SELECT IDProcess, Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfProc_Process"))
                {
                    var name = Convert.ToString(o["Name"]);
                    // The _Total and Idle rows are aggregates rather than single processes, and
                    // pid 0 is skipped as well, so none of them enter the map.
                    if (string.Equals(name, "_Total", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "Idle", StringComparison.OrdinalIgnoreCase)) continue;
                    var pid = Convert.ToInt32(o["IDProcess"]);
                    if (pid == 0) continue;
                    double raw = Convert.ToDouble(o["PercentProcessorTime"]);
                    // The counter is scaled against one logical processor, so dividing by the
                    // processor count gives a share of the whole machine: 150 on 4 logical
                    // processors gives 37.5. The clamp keeps the result within 0–100, and it is
                    // then rounded to one decimal.
                    double normalized = raw / cores;
                    // If a pid appears on more than one row, the later row overwrites the earlier
                    // one.
                    cpuByPid[pid] = Math.Round(Math.Clamp(normalized, 0, 100), 1);
                }
            }
            catch (Exception e) { _logger.LogWarning(e, "Failed to read per-process CPU usage."); }

            long totalMem = 0;
            // A WMI failure here leaves totalMem at 0, and the guard below then reports every
            // memoryPercent as 0 instead of dividing by zero.
            try { totalMem = GetTotalMemoryBytes(); } catch { }

            var processes = new List<ProcessInfo>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Each Process holds a handle, so it is disposed after its fields are read;
                    // the continue inside the using still disposes it.
                    using (p)
                    {
                        if (p.Id == 0) continue;
                        var memBytes = p.WorkingSet64;
                        // Computes working set as a share of visible RAM, to two decimals: 1 GiB
                        // on a 16 GiB machine gives 6.25.
                        double memPct = totalMem > 0 ? Math.Round(memBytes * 100.0 / totalMem, 2) : 0;
                        double cpu = cpuByPid.TryGetValue(p.Id, out var c) ? c : 0;
                        // If any of these property reads throws, for example on a process that
                        // exited after the snapshot or denies access, the outer catch skips the
                        // whole process. Only the start time goes through TryGet, so it alone can
                        // end up null.
                        processes.Add(new ProcessInfo
                        {
                            pid = p.Id,
                            name = p.ProcessName,
                            cpuPercent = cpu,
                            memoryBytes = memBytes,
                            memoryPercent = memPct,
                            privateBytes = p.PrivateMemorySize64,
                            threadCount = p.Threads.Count,
                            handleCount = p.HandleCount,
                            basePriority = p.BasePriority,
                            sessionId = p.SessionId,
                            startTimeUtc = TryGet(() => p.StartTime.ToUniversalTime().ToString("o"))
                        });
                    }
                }
                catch
                {
                    // skip inaccessible processes
                }
            }

            // Sorts the busiest processes first, with working set breaking ties. processCount
            // counts only the processes that were read without error.
            var result = new
            {
                timestampUtc = DateTime.UtcNow.ToString("o"),
                machineName = Environment.MachineName,
                logicalProcessors = cores,
                processCount = processes.Count,
                processes = processes
                    .OrderByDescending(x => x.cpuPercent)
                    .ThenByDescending(x => x.memoryBytes)
                    .ToList()
            };
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Defines the serialization shape for one process; Json.NET emits the lowercase property
        /// names as the JSON keys.
        /// </summary>
        private class ProcessInfo
        {
            public int pid { get; set; }
            public string name { get; set; } = default!;
            public double cpuPercent { get; set; }
            public long memoryBytes { get; set; }
            public double memoryPercent { get; set; }
            public long privateBytes { get; set; }
            public int threadCount { get; set; }
            public int handleCount { get; set; }
            public int basePriority { get; set; }
            public int sessionId { get; set; }
            public string? startTimeUtc { get; set; }
        }

        /// <summary>
        /// Runs one section collector, logs any exception with the section name and returns null in
        /// its place.
        /// </summary>
        private object? Safe(string section, Func<object?> func)
        {
            try { return func(); }
            catch (Exception e) { _logger.LogWarning(e, "Failed to collect {Section} metrics.", section); return null; }
        }

        /// <summary>
        /// Applies the same isolation to a single string value, returning null on any exception
        /// without logging.
        /// </summary>
        private static string? TryGet(Func<string?> f)
        {
            try { return f(); } catch { return null; }
        }

        // ===================================================================
        //  WMI HELPERS
        // ===================================================================
        private static List<ManagementBaseObject> Query(string wql, string? scope = null)
        {
            // Copies the results into a list so the searcher and result collection can be disposed
            // before the caller iterates. With no scope, the searcher uses the default WMI
            // namespace.
            var list = new List<ManagementBaseObject>();
            using var searcher = scope == null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            foreach (ManagementBaseObject o in results) list.Add(o);
            return list;
        }

        private static long GetTotalMemoryBytes()
        {
            // Win32_OperatingSystem reports kilobytes, so 16,777,216 KB becomes 17,179,869,184
            // bytes. Only the first row is used, and an empty result gives 0.
            foreach (ManagementBaseObject o in Query("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                return Convert.ToInt64(o["TotalVisibleMemorySize"]) * 1024;
            return 0;
        }

        /// <summary>
        /// Missing WMI properties become 0 rather than null, so an absent value and a real zero
        /// look the same in the output.
        /// </summary>
        private static int ToInt(object? o) => o == null ? 0 : Convert.ToInt32(o);
        private static long ToLong(object? o) => o == null ? 0 : Convert.ToInt64(o);

        /// <summary>
        /// WMI supplies identity and clocks. Pipe values replace utilization, average clock,
        /// temperature and power when present, each falling back on its own.
        /// </summary>
        private object GetCpu()
        {
            string? name = null, manufacturer = null, arch = null;
            int cores = 0, maxClockMhz = 0, currentClockMhz = 0;
            foreach (ManagementBaseObject o in Query("SELECT Name, Manufacturer, NumberOfCores, MaxClockSpeed, CurrentClockSpeed, Architecture FROM Win32_Processor"))
            {
                // When several processor rows come back, the first name, manufacturer and
                // architecture are kept, cores are summed across rows and both clocks take the
                // highest value.
                name ??= o["Name"]?.ToString()?.Trim();
                manufacturer ??= o["Manufacturer"]?.ToString();
                cores += ToInt(o["NumberOfCores"]);
                maxClockMhz = Math.Max(maxClockMhz, ToInt(o["MaxClockSpeed"]));
                currentClockMhz = Math.Max(currentClockMhz, ToInt(o["CurrentClockSpeed"]));
                // A null Architecture is mapped to -1, which ArchitectureName turns into null like
                // any other unlisted code.
                arch ??= ArchitectureName(o["Architecture"] == null ? -1 : ToInt(o["Architecture"]));
            }

            double? utilization = (double?)LibreValue(_libre, "cpu.utilizationPercent");
            if (utilization == null)
            {
                // Used when the pipe has no utilization: it reads the _Total row of the processor
                // counter, and if no row comes back utilization stays null.
                foreach (ManagementBaseObject o in Query("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"))
                    utilization = Convert.ToDouble(o["PercentProcessorTime"]);
            }

            // currentClockMhz prefers the pipe's average clock and otherwise takes the WMI value.
            // Temperature tries the pipe first, then the two WMI sources in GetCpuTemperature.
            // powerWatts has no fallback and is null without the pipe.
            return new
            {
                name,
                manufacturer,
                architecture = arch,
                physicalCores = cores,
                logicalProcessors = Environment.ProcessorCount,
                maxClockMhz,
                currentClockMhz = (int?)LibreValue(_libre, "cpu.clockMhzAvg") ?? currentClockMhz,
                utilizationPercent = utilization,
                temperatureCelsius = (double?)LibreValue(_libre, "cpu.temperatureC") ?? GetCpuTemperature(),
                powerWatts = (double?)LibreValue(_libre, "cpu.powerWatts")
            };
        }

        /// <summary>
        /// Maps the Win32_Processor Architecture code to a label; any code not listed gives null.
        /// </summary>
        private static string? ArchitectureName(int a) => a switch
        {
            0 => "x86",
            5 => "ARM",
            9 => "x64",
            12 => "ARM64",
            _ => null
        };

        /// <summary>
        /// Tries two WMI sources in turn and returns the hottest zone in Celsius to one decimal, or
        /// null if neither source yields rows. Each failure is logged at debug level only and moves
        /// on to the next source.
        /// </summary>
        private double? GetCpuTemperature()
        {
            try
            {
                var temps = new List<double>();
                var thermalZones =
                            Query("SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", @"root\WMI");
                
                foreach (ManagementBaseObject o in thermalZones)
                {
                    // The ACPI value is in tenths of a kelvin: 3000 becomes 300.0 K, about 26.85
                    // °C before rounding.
                    temps.Add(Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15);
                }
                if (temps.Count > 0) return Math.Round(temps.Max(), 1);
            }
            catch (Exception e) { _logger.LogDebug(e, "CPU temperature unavailable via ACPI thermal zone."); }

            try
            {
                var temps = new List<double>();
                // This counter is read as whole kelvin, so only 273.15 is subtracted, with no
                // division by ten.
                foreach (ManagementBaseObject o in Query("SELECT Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
                    temps.Add(Convert.ToDouble(o["Temperature"]) - 273.15);
                if (temps.Count > 0) return Math.Round(temps.Max(), 1);
            }
            catch (Exception e) { _logger.LogDebug(e, "CPU temperature unavailable via thermal zone counters."); }

            return null;
        }

        private object GetMemory()
        {
            long totalBytes = 0, freeBytes = 0, totalVirtual = 0, freeVirtual = 0;
            // Values are kilobytes scaled to bytes; if the query returns no row, everything stays
            // 0 and usedPercent falls back to 0.
            foreach (ManagementBaseObject o in Query("SELECT TotalVisibleMemorySize, FreePhysicalMemory, TotalVirtualMemorySize, FreeVirtualMemory FROM Win32_OperatingSystem"))
            {
                totalBytes = ToLong(o["TotalVisibleMemorySize"]) * 1024;
                freeBytes = ToLong(o["FreePhysicalMemory"]) * 1024;
                totalVirtual = ToLong(o["TotalVirtualMemorySize"]) * 1024;
                freeVirtual = ToLong(o["FreeVirtualMemory"]) * 1024;
            }

            var modules = new List<object>();
            try
            {
                // The module list is optional: a failure here leaves it empty while the totals
                // above are still returned.
                foreach (ManagementBaseObject o in Query("SELECT Capacity, Speed, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
                {
                    modules.Add(new
                    {
                        capacityBytes = ToLong(o["Capacity"]),
                        speedMhz = ToInt(o["Speed"]),
                        manufacturer = o["Manufacturer"]?.ToString()?.Trim(),
                        partNumber = o["PartNumber"]?.ToString()?.Trim()
                    });
                }
            }
            catch (Exception e) { _logger.LogDebug(e, "Physical memory modules unavailable."); }

            // The total is checked before dividing, so a 0 total gives 0; 8 GiB used of 16 GiB
            // gives 50.
            long usedBytes = totalBytes - freeBytes;
            return new
            {
                totalBytes,
                usedBytes,
                freeBytes = freeBytes,
                usedPercent = totalBytes > 0 ? Math.Round(usedBytes * 100.0 / totalBytes, 1) : 0,
                virtualTotalBytes = totalVirtual,
                virtualFreeBytes = freeVirtual,
                modules
            };
        }

        /// <summary>
        /// Combines logical volumes from DriveInfo with physical disks from WMI, and adds pipe
        /// readings to each disk by matching its model name.
        /// </summary>
        private object GetStorage()
        {
            var volumes = new List<object>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that aren't ready, such as an empty removable slot, are skipped, and
                    // the catch drops any drive whose properties throw.
                    if (!d.IsReady) continue;
                    // Used space is total minus free: 500 GB total with 120 GB free gives 380 GB
                    // used and 76.0 percent.
                    long used = d.TotalSize - d.TotalFreeSpace;
                    volumes.Add(new
                    {
                        name = d.Name,
                        volumeLabel = d.VolumeLabel,
                        driveType = d.DriveType.ToString(),
                        fileSystem = d.DriveFormat,
                        totalBytes = d.TotalSize,
                        usedBytes = used,
                        freeBytes = d.TotalFreeSpace,
                        usedPercent = d.TotalSize > 0 ? Math.Round(used * 100.0 / d.TotalSize, 1) : 0
                    });
                }
                catch { }
            }

            var disks = new List<JObject>();
            try
            {
                foreach (ManagementBaseObject o in Query("SELECT Model, SerialNumber, InterfaceType, MediaType, Size, Status FROM Win32_DiskDrive"))
                {
                    // Built as a JObject so MergeFrom can add pipe fields afterward. The entry in
                    // the pipe's storage array is chosen by NameMatches on the model, and only the
                    // listed fields are copied, with temperatureC renamed to temperatureCelsius.
                    var disk = JObject.FromObject(new
                    {
                        model = o["Model"]?.ToString()?.Trim(),
                        serialNumber = o["SerialNumber"]?.ToString()?.Trim(),
                        interfaceType = o["InterfaceType"]?.ToString(),
                        mediaType = o["MediaType"]?.ToString(),
                        sizeBytes = ToLong(o["Size"]),
                        status = o["Status"]?.ToString()
                    });

                    // Enrich with LibreHardwareMonitor data when available
                    MergeFrom(disk, FindByName(_libre?["storage"], disk.Value<string>("model")),
                        ("temperatureCelsius", "temperatureC"),
                        ("healthPercent", "healthPercent"),
                        ("remainingLifePercent", "remainingLifePercent"),
                        ("availableSparePercent", "availableSparePercent"),
                        ("totalWrittenGb", "totalWrittenGb"),
                        ("criticalWarnings", "criticalWarnings"));

                    disks.Add(disk);
                }
            }
            catch (Exception e) { _logger.LogDebug(e, "Physical disks unavailable."); }

            return new { volumes, disks };
        }

        /// <summary>
        /// Matches loosely: the strings are equal ignoring case and outer spaces, or either one
        /// contains the other, so "Model X" matches "Model X 500". A blank on either side never
        /// matches. Because matching is loose, FindByName takes the first qualifying candidate in
        /// list order.
        /// </summary>
        private static bool NameMatches(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            a = a.Trim(); b = b.Trim();
            return a.Equals(b, StringComparison.OrdinalIgnoreCase)
                || a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0
                || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static JObject? FindByName(JToken? array, string? name)
        {
            // A missing or non-array token yields null, which MergeFrom treats as nothing to
            // merge.
            if (array is not JArray arr) return null;
            return arr.OfType<JObject>().FirstOrDefault(x => NameMatches(x.Value<string>("name"), name));
        }

        /// <summary>
        /// Copies each mapped field from source (key From) into target (key To). Absent and
        /// JSON-null values are skipped, so existing target values are not replaced by null.
        /// </summary>
        private static void MergeFrom(JObject target, JObject? source, params (string To, string From)[] map)
        {
            if (source == null) return;
            foreach (var (to, from) in map)
            {
                var v = source[from];
                // DeepClone gives the target its own copy instead of a token that belongs to the
                // shared _libre tree.
                if (v != null && v.Type != JTokenType.Null) target[to] = v.DeepClone();
            }
        }

        /// <summary>
        /// Starts from the WMI video controllers, then folds in each pipe GPU entry by loose name
        /// match.
        /// </summary>
        private List<JObject> GetGpus()
        {
            var list = new List<JObject>();
            foreach (ManagementBaseObject o in Query("SELECT Name, AdapterCompatibility, DriverVersion, AdapterRAM, VideoProcessor, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
            {
                list.Add(JObject.FromObject(new
                {
                    name = o["Name"]?.ToString(),
                    vendor = o["AdapterCompatibility"]?.ToString(),
                    driverVersion = o["DriverVersion"]?.ToString(),
                    adapterRamBytes = ToLong(o["AdapterRAM"]),
                    processor = o["VideoProcessor"]?.ToString(),
                    currentWidth = ToInt(o["CurrentHorizontalResolution"]),
                    currentHeight = ToInt(o["CurrentVerticalResolution"]),
                    currentRefreshRateHz = ToInt(o["CurrentRefreshRate"])
                }));
            }

            // Enrich with LibreHardwareMonitor utilization / temperature / VRAM / clocks
            if (_libre?["gpus"] is JArray libreGpus)
            {
                foreach (JObject g in libreGpus.OfType<JObject>())
                {
                    // Because matching is by name, several pipe entries can land on the same WMI
                    // adapter, and later ones overwrite fields merged by earlier ones.
                    var match = list.FirstOrDefault(x => NameMatches(x.Value<string>("name"), g.Value<string>("name")));
                    // A pipe GPU with no WMI counterpart is appended with just its name and
                    // vendor, so the list can grow beyond the WMI count.
                    if (match == null)
                    {
                        // No matching WMI adapter — add it as-is
                        match = new JObject { ["name"] = g["name"], ["vendor"] = g["vendor"] };
                        list.Add(match);
                    }

                    MergeFrom(match, g,
                        ("utilizationPercent", "utilizationPercent"),
                        ("temperatureCelsius", "temperatureC"),
                        ("memoryUsedMb", "memoryUsedMb"),
                        ("memoryTotalMb", "memoryTotalMb"),
                        ("memoryUtilizationPercent", "memoryUtilizationPercent"),
                        ("clockCoreMhz", "clockCoreMhz"),
                        ("powerWatts", "powerWatts"));

                    // memoryBytes is derived only when the total is positive: 8192 MB becomes
                    // 8,589,934,592 bytes.
                    if ((g.Value<double?>("memoryTotalMb") ?? 0) > 0)
                        match["memoryBytes"] = (long)(g.Value<double>("memoryTotalMb") * 1024.0 * 1024.0);
                }
            }

            return list;
        }

        /// <summary>
        /// Lists every adapter except loopback and tunnel interfaces, then adds per-adapter
        /// throughput from the pipe by adapter name. The machine-wide totals stay null without the
        /// pipe.
        /// </summary>
        private object GetNetwork()
        {
            var adapters = new List<object>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                IPInterfaceProperties props = ni.GetIPProperties();
                // PhysicalAddress.ToString gives hex digits with no separators, and the Enumerable
                // below regroups them in pairs, so 001122AABBCC becomes 00:11:22:AA:BB:CC. An
                // empty address stays empty.
                var mac = ni.GetPhysicalAddress().ToString();

                adapters.Add(JObject.FromObject(new
                {
                    name = ni.Name,
                    description = ni.Description,
                    type = ni.NetworkInterfaceType.ToString(),
                    status = ni.OperationalStatus.ToString(),
                    macAddress = string.Join(":", Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2))),
                    linkSpeedBitsPerSec = ni.Speed,
                    ipv4 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList(),
                    ipv6 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.Address.ToString()).ToList(),
                    gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).ToList(),
                    dns = props.DnsAddresses.Select(d => d.ToString()).ToList()
                }));
            }

            // Per-adapter throughput from LibreHardwareMonitor
            foreach (JObject a in adapters.Cast<JObject>())
            {
                // Matching uses the connection name, not the description. Adapters with no match
                // keep only the fields read from NetworkInterface.
                var sensor = FindByName(_libre?.SelectToken("network.adapters"), a.Value<string>("name"));
                MergeFrom(a, sensor,
                    ("uploadBytesPerSec", "uploadBytesPerSec"),
                    ("downloadBytesPerSec", "downloadBytesPerSec"),
                    ("utilizationPercent", "utilizationPercent"));
            }

            return new
            {
                hostName = Dns.GetHostName(),
                totalUploadBytesPerSec = (double?)LibreValue(_libre, "network.totalUploadBytesPerSec"),
                totalDownloadBytesPerSec = (double?)LibreValue(_libre, "network.totalDownloadBytesPerSec"),
                adapters
            };
        }

        /// <summary>
        /// Builds one entry per screen from Windows Forms. Bounds are in virtual-desktop
        /// coordinates, so x and y can be negative for screens left of or above the primary. A
        /// square screen counts as landscape.
        /// </summary>
        private static List<object> GetDisplays()
        {
            return Screen.AllScreens.Select(s => (object)new
            {
                deviceName = s.DeviceName,
                primary = s.Primary,
                width = s.Bounds.Width,
                height = s.Bounds.Height,
                x = s.Bounds.X,
                y = s.Bounds.Y,
                workingAreaWidth = s.WorkingArea.Width,
                workingAreaHeight = s.WorkingArea.Height,
                bitsPerPixel = s.BitsPerPixel,
                orientation = s.Bounds.Height > s.Bounds.Width ? "portrait" : "landscape"
            }).ToList();
        }

        /// <summary>
        /// Reads the default playback endpoint for the multimedia role. The scalar volume runs from
        /// 0 to 1, so 0.456 becomes 46. With no default device the call throws, and Safe reports
        /// the section as null.
        /// </summary>
        private static object? GetAudio()
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return new
            {
                device = device.FriendlyName,
                volumePercent = Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100, 0),
                muted = device.AudioEndpointVolume.Mute
            };
        }

        /// <summary>
        /// If a query returns several rows, the last row wins. If it returns none, that field is
        /// null.
        /// </summary>
        private static object? GetMotherboard()
        {
            object? board = null, bios = null;
            foreach (ManagementBaseObject o in Query("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
                board = new { manufacturer = o["Manufacturer"]?.ToString(), product = o["Product"]?.ToString(), serialNumber = o["SerialNumber"]?.ToString() };

            foreach (ManagementBaseObject o in Query("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS"))
                bios = new { manufacturer = o["Manufacturer"]?.ToString(), version = o["SMBIOSBIOSVersion"]?.ToString() };

            return new { motherboard = board, bios };
        }
    }
}
