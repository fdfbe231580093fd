/*
 * Collects hardware telemetry through LibreHardwareMonitor and returns it as one compact JSON
 * object per call. GetMetricsJson takes a lock, opens a shared Computer on first use, and
 * refreshes every hardware node and sub-node. It then builds one section each for cpu, memory,
 * gpus, storage, network, fans and battery from filtered sensor readings. If opening or collecting
 * throws, the Computer is closed and discarded so the next call reopens it, and an error object
 * with the same schema version is returned. Close releases the Computer under the same lock, and a
 * later GetMetricsJson opens it again.
 */
using LibreHardwareMonitor.Hardware;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolteNo
{
    /// <summary>
    /// Reads extended telemetry (temperatures, clocks, fan speeds, per-component stats)
    /// through LibreHardwareMonitorLib. The Computer object is opened lazily and kept alive across calls.
    /// </summary>
    internal static class LibreMetricsReader
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards _computer; both public methods lock on it, so opening, collecting and closing
        /// never interleave across threads.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null means not open. Only EnsureOpen sets it, after Open succeeds, and CloseInternal
        /// clears it.
        /// </summary>
        private static Computer _computer;

        /// <summary>
        /// Order is priority: Cpu takes the first of these names found among the valid temperatures
        /// and only falls back to the hottest sensor when none match.
        /// </summary>
        private static readonly string[] PreferredCpuTemps = new[]
        {
            "CPU Package", "Core (Tctl/Tdie)", "Core (Tdie)", "Core (Tctl)", "Core Max", "Core Average"
        };

        public static string GetMetricsJson()
        {
            lock (Sync)
            {
                Dictionary<string, object> result;
                try
                {
                    EnsureOpen();
                    result = Collect();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Collecting hardware metrics failed");
                    // Discards the Computer so the next call starts from a fresh Open rather than
                    // reusing one left in an unknown state.
                    CloseInternal();
                    // The error payload keeps schemaVersion and timestampUtc so consumers can read
                    // it like a normal result, carrying only the exception message.
                    result = new Dictionary<string, object>
                    {
                        ["schemaVersion"] = 1,
                        ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                        ["error"] = ex.Message,
                    };
                }

                // Formatting.None yields single-line JSON; sections that returned null are written
                // as JSON null.
                return JsonConvert.SerializeObject(result, Formatting.None);
            }
        }

        public static void Close()
        {
            lock (Sync) { CloseInternal(); }
        }

        private static void EnsureOpen()
        {
            // Lazy open: the first call pays the Open cost, and later calls reuse the same
            // instance.
            if (_computer != null) { return; }

            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsStorageEnabled = true,
                IsNetworkEnabled = true,
                IsBatteryEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
            };
            // Assigning only after Open returns leaves _computer null if Open throws, so the next
            // call retries the whole open.
            computer.Open();
            _computer = computer;
        }

        private static void CloseInternal()
        {
            // The null-conditional makes this a no-op when nothing is open, and a failing Close is
            // only logged so _computer is still cleared below.
            try { _computer?.Close(); }
            catch (Exception ex) { Logger.Error(ex, "Closing hardware monitor failed"); }
            _computer = null;
        }

        /// <summary>
        /// Depth-first walk that yields each parent before its sub-hardware, recursing as deep as
        /// the tree goes.
        /// </summary>
        private static IEnumerable<IHardware> Flatten(IEnumerable<IHardware> hardware)
        {
            foreach (var h in hardware)
            {
                yield return h;
                foreach (var sub in Flatten(h.SubHardware)) { yield return sub; }
            }
        }

        private static List<IHardware> UpdatedHardware()
        {
            // Materialized once, so Update and every section builder work on the same snapshot of
            // nodes.
            var all = Flatten(_computer.Hardware).ToList();
            foreach (var h in all)
            {
                // A device whose Update throws is logged and kept in the list, so one failing
                // device does not abort collection.
                try { h.Update(); }
                catch (Exception ex) { Logger.Warn(ex, "Updating " + h.Name + " failed"); }
            }

            return all;
        }

        private static List<ISensor> Sensors(IHardware h, SensorType type)
        {
            // Drops sensors with no value or NaN, which is why callers can use s.Value.Value
            // without further checks.
            return h.Sensors.Where(s => s.SensorType == type && s.Value.HasValue && !float.IsNaN(s.Value.Value)).ToList();
        }

        private static double? Round(double? v, int digits = 1) => v.HasValue ? Math.Round(v.Value, digits) : (double?)null;

        private static double? Val(IHardware h, SensorType type, string name)
        {
            // Exact, case-sensitive name match; if several sensors share the name, the first in
            // sensor order wins.
            var s = Sensors(h, type).FirstOrDefault(x => x.Name == name);
            return s?.Value.HasValue == true ? (double?)s.Value.Value : null;
        }

        private static double? ValLike(IHardware h, SensorType type, string contains)
        {
            // Case-insensitive substring match, so "Upload" matches any sensor name containing it;
            // the first match wins.
            var s = Sensors(h, type).FirstOrDefault(x => x.Name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0);
            return s?.Value.HasValue == true ? (double?)s.Value.Value : null;
        }

        private static double? Max(IEnumerable<ISensor> sensors)
        {
            var list = sensors.ToList();
            // Returns null for an empty list instead of letting Enumerable.Max throw.
            return list.Count == 0 ? (double?)null : list.Max(s => s.Value.Value);
        }

        private static double? Avg(IEnumerable<ISensor> sensors)
        {
            var list = sensors.ToList();
            return list.Count == 0 ? (double?)null : list.Average(s => s.Value.Value);
        }

        private static Dictionary<string, object> Collect()
        {
            var all = UpdatedHardware();

            return new Dictionary<string, object>
            {
                ["schemaVersion"] = 1,
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["machineName"] = Environment.MachineName,
                ["cpu"] = Cpu(all),
                ["memory"] = Memory(all),
                ["gpus"] = Gpus(all),
                ["storage"] = Storage(all),
                ["network"] = Network(all),
                ["fans"] = Fans(all),
                ["battery"] = Battery(all),
            };
        }

        private static object Cpu(List<IHardware> all)
        {
            var cpu = all.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            if (cpu == null) { return null; }

            // Readings at or below 0 or at or above 150 are excluded before both the
            // preferred-name search and the max fallback.
            var temps = Sensors(cpu, SensorType.Temperature).Where(s => s.Value.Value > 0 && s.Value.Value < 150).ToList();
            double? package = null;
            foreach (var name in PreferredCpuTemps)
            {
                var t = temps.FirstOrDefault(x => x.Name == name);
                if (t != null) { package = t.Value.Value; break; }
            }
            package = package ?? Max(temps);

            // Keeps only positive "Core…" clocks that are not "Effective" ones. Example: cores at
            // 4200 and 3800 give clockMhzAvg 4000 and clockMhzMax 4200.
            var coreClocks = Sensors(cpu, SensorType.Clock)
                .Where(s => s.Name.StartsWith("Core", StringComparison.OrdinalIgnoreCase) &&
                            s.Name.IndexOf("Effective", StringComparison.OrdinalIgnoreCase) < 0 &&
                            s.Value.Value > 0)
                .ToList();

            return new Dictionary<string, object>
            {
                ["name"] = cpu.Name,
                ["utilizationPercent"] = Round(Val(cpu, SensorType.Load, "CPU Total")),
                ["temperatureC"] = Round(package),
                ["clockMhzAvg"] = Round(Avg(coreClocks), 0),
                ["clockMhzMax"] = Round(Max(coreClocks), 0),
                ["powerWatts"] = Round(Val(cpu, SensorType.Power, "CPU Package")),
            };
        }

        private static object Memory(List<IHardware> all)
        {
            // Takes the first memory node whose name lacks "Virtual".
            var mem = all.FirstOrDefault(h => h.HardwareType == HardwareType.Memory && h.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0);
            if (mem == null) { return null; }

            var used = Val(mem, SensorType.Data, "Memory Used");
            var avail = Val(mem, SensorType.Data, "Memory Available");

            // totalGb is derived rather than read: used 9.5 plus available 6.44 gives 15.94. It is
            // null if either value is missing.
            return new Dictionary<string, object>
            {
                ["utilizationPercent"] = Round(Val(mem, SensorType.Load, "Memory")),
                ["usedGb"] = Round(used, 2),
                ["availableGb"] = Round(avail, 2),
                ["totalGb"] = (used.HasValue && avail.HasValue) ? Round(used + avail, 2) : null,
            };
        }

        private static object Gpus(List<IHardware> all)
        {
            var gpuTypes = new[] { HardwareType.GpuNvidia, HardwareType.GpuAmd, HardwareType.GpuIntel };
            var gpus = all.Where(h => gpuTypes.Contains(h.HardwareType)).ToList();

            return gpus.Select(g =>
            {
                var loads = Sensors(g, SensorType.Load);
                // Falls back from "GPU Core" to "D3D 3D", then to the highest-valued load whose
                // name starts with "D3D"; null if none exist.
                var coreLoad = loads.FirstOrDefault(s => s.Name == "GPU Core")
                               ?? loads.FirstOrDefault(s => s.Name == "D3D 3D")
                               ?? loads.OrderByDescending(s => s.Value.Value).FirstOrDefault(s => s.Name.StartsWith("D3D", StringComparison.OrdinalIgnoreCase));

                // Prefers the "GPU Core" temperature, otherwise the hottest temperature sensor on
                // that GPU.
                var temp = Val(g, SensorType.Temperature, "GPU Core") ?? Max(Sensors(g, SensorType.Temperature));

                var memUsed = Val(g, SensorType.SmallData, "GPU Memory Used") ?? Val(g, SensorType.SmallData, "D3D Dedicated Memory Used");
                var memTotal = Val(g, SensorType.SmallData, "GPU Memory Total") ?? Val(g, SensorType.SmallData, "D3D Dedicated Memory Total");

                // A direct "GPU Memory" load wins; otherwise used over total, e.g. 2048 of 8192
                // gives 25. A zero or missing total gives null instead of dividing.
                var memUtil = Val(g, SensorType.Load, "GPU Memory") ?? ((memUsed.HasValue && memTotal.HasValue && memTotal.Value > 0) ? (memUsed / memTotal) * 100 : (double?)null);

                // vendor strips "Gpu" from the hardware type name, so GpuNvidia becomes "Nvidia".
                return new Dictionary<string, object>
                {
                    ["name"] = g.Name,
                    ["vendor"] = g.HardwareType.ToString().Replace("Gpu", ""),
                    ["utilizationPercent"] = Round(coreLoad?.Value),
                    ["temperatureC"] = Round(temp),
                    ["memoryUsedMb"] = Round(memUsed, 0),
                    ["memoryTotalMb"] = Round(memTotal, 0),
                    ["memoryUtilizationPercent"] = Round(memUtil),
                    ["clockCoreMhz"] = Round(Val(g, SensorType.Clock, "GPU Core"), 0),
                    ["powerWatts"] = Round(Val(g, SensorType.Power, "GPU Package") ?? Val(g, SensorType.Power, "GPU Power")),
                };
            }).ToList<object>();
        }

        private static object Storage(List<IHardware> all)
        {
            return all.Where(h => h.HardwareType == HardwareType.Storage).Select(d =>
            {
                var lifeRemaining = Val(d, SensorType.Level, "Remaining Life");
                var avail = Val(d, SensorType.Level, "Available Spare");
                var used = Val(d, SensorType.Level, "Percentage Used");
                // Health prefers remaining life, else 100 minus percentage used (used 3 gives 97),
                // else available spare, else null.
                var health = lifeRemaining ?? (used.HasValue ? 100 - used.Value : avail);

                // Lists the names of every Level sensor containing "Critical" with a nonzero
                // value; an empty list means none are raised.
                var critical = Sensors(d, SensorType.Level)
                    .Where(s => s.Name.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) >= 0 && s.Value.Value > 0)
                    .Select(s => s.Name).ToList();

                return new Dictionary<string, object>
                {
                    ["name"] = d.Name,
                    ["temperatureC"] = Round(Max(Sensors(d, SensorType.Temperature))),
                    ["healthPercent"] = Round(health, 0),
                    ["remainingLifePercent"] = Round(lifeRemaining, 0),
                    ["availableSparePercent"] = Round(avail, 0),
                    ["usedSpacePercent"] = Round(Val(d, SensorType.Load, "Used Space"), 1),
                    ["totalWrittenGb"] = Round(Val(d, SensorType.Data, "Total Bytes Written") ?? Val(d, SensorType.Data, "Data Written"), 0),
                    ["criticalWarnings"] = critical,
                };
            }).ToList<object>();
        }

        private static object Network(List<IHardware> all)
        {
            // The anonymous type keeps the unrounded up and down values next to the rounded ones
            // so the totals below are summed before rounding.
            var nets = all.Where(h => h.HardwareType == HardwareType.Network).Select(n =>
            {
                var up = ValLike(n, SensorType.Throughput, "Upload");
                var down = ValLike(n, SensorType.Throughput, "Download");
                return new
                {
                    name = n.Name,
                    uploadBytesPerSec = Round(up, 0),
                    downloadBytesPerSec = Round(down, 0),
                    utilizationPercent = Round(Val(n, SensorType.Load, "Network Utilization"), 1),
                    up,
                    down,
                };
            }).ToList();

            // With no adapters the section is null rather than a block of zero totals.
            if (nets.Count == 0) { return null; }

            // Missing rates count as 0, and rounding happens after summing: 100.4 plus 200.4 gives
            // 301, while the rounded adapter values add up to 300.
            return new Dictionary<string, object>
            {
                ["totalUploadBytesPerSec"] = Math.Round(nets.Sum(a => a.up ?? 0), 0),
                ["totalDownloadBytesPerSec"] = Math.Round(nets.Sum(a => a.down ?? 0), 0),
                ["adapters"] = nets.Select(a => new Dictionary<string, object>
                {
                    ["name"] = a.name,
                    ["uploadBytesPerSec"] = a.uploadBytesPerSec,
                    ["downloadBytesPerSec"] = a.downloadBytesPerSec,
                    ["utilizationPercent"] = a.utilizationPercent,
                }).ToList(),
            };
        }

        private static object Fans(List<IHardware> all)
        {
            // Fans from every hardware node, CPU and GPU included, are flattened into one list,
            // with source naming the owning node. It yields an empty list, not null, when there
            // are none.
            return all.SelectMany(h => Sensors(h, SensorType.Fan).Select(s => new Dictionary<string, object>
            {
                ["name"] = s.Name,
                ["source"] = h.Name,
                ["rpm"] = Math.Round(s.Value.Value, 0),
            })).ToList();
        }

        private static object Battery(List<IHardware> all)
        {
            var bat = all.FirstOrDefault(h => h.HardwareType == HardwareType.Battery);
            if (bat == null) { return null; }

            // The sign of the rate sets isCharging: positive is true, zero or negative is false,
            // and a missing rate gives null.
            var rate = Val(bat, SensorType.Power, "Charge/Discharge Rate");
            return new Dictionary<string, object>
            {
                ["name"] = bat.Name,
                ["levelPercent"] = Round(Val(bat, SensorType.Level, "Charge Level")),
                ["degradationPercent"] = Round(Val(bat, SensorType.Level, "Degradation Level")),
                ["voltageV"] = Round(Val(bat, SensorType.Voltage, "Voltage"), 2),
                ["chargeRateWatts"] = Round(rate),
                ["isCharging"] = rate.HasValue ? (bool?)(rate.Value > 0) : null,
                ["temperatureC"] = Round(Max(Sensors(bat, SensorType.Temperature))),
            };
        }
    }
}
