// Stands in for LibreHardwareMonitorLib (not served): only the members SolteNo's LibreMetricsReader
// calls. It reads this machine's CPU load and memory from /proc, and CPU clocks and temperatures
// from /sys where the machine has them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Battery }

    public enum SensorType { Voltage, Power, Clock, Temperature, Load, Fan, Level, Data, SmallData, Throughput }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        /// <summary>
        /// Only the CPU and memory flags take effect in this stub. In LibreHardwareMonitor, Open
        /// also adds hardware for the GPU, storage, network, battery, motherboard and controller
        /// flags when they are set.
        /// </summary>
        public void Open()
        {
            if (IsCpuEnabled) { _hardware.Add(new Cpu()); }
            if (IsMemoryEnabled) { _hardware.Add(new Memory()); }
        }

        public void Close() => _hardware.Clear();
    }

    internal class Sensor : ISensor
    {
        public Sensor(string name, SensorType type) { Name = name; SensorType = type; }
        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
    }

    internal abstract class ProcHardware : IHardware
    {
        protected readonly List<Sensor> List = new List<Sensor>();
        public string Name { get; protected set; }
        public abstract HardwareType HardwareType { get; }
        public IHardware[] SubHardware => new IHardware[0];
        public ISensor[] Sensors => List.ToArray<ISensor>();
        public abstract void Update();

        protected void Set(string name, SensorType type, float? value)
        {
            var sensor = List.FirstOrDefault(s => s.Name == name && s.SensorType == type);
            if (sensor == null) { List.Add(sensor = new Sensor(name, type)); }
            sensor.Value = value;
        }

        protected static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    internal class Cpu : ProcHardware
    {
        private long _lastBusy, _lastTotal;

        public Cpu()
        {
            var model = File.ReadAllLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
            Name = model != null ? model.Substring(model.IndexOf(':') + 1).Trim() : "CPU";
        }

        public override HardwareType HardwareType => HardwareType.Cpu;

        public override void Update()
        {
            // "cpu user nice system idle iowait irq softirq steal ..." in clock ticks since boot.
            var ticks = File.ReadAllLines("/proc/stat")[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            long total = ticks.Sum(), busy = total - ticks[3] - ticks[4];
            // Load over the interval since the last reading; the first reading (or one within the
            // same tick) has no interval and gives the load since boot.
            long dTotal = total - _lastTotal, dBusy = busy - _lastBusy;
            if (_lastTotal == 0 || dTotal <= 0) { dTotal = total; dBusy = busy; }
            _lastTotal = total;
            _lastBusy = busy;
            Set("CPU Total", SensorType.Load, 100f * dBusy / dTotal);

            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                var khz = ReadText($"/sys/devices/system/cpu/cpu{i}/cpufreq/scaling_cur_freq");
                if (khz != null) { Set($"Core #{i + 1}", SensorType.Clock, float.Parse(khz, CultureInfo.InvariantCulture) / 1000f); }
            }

            // Thermal zones of the CPU only: the package sensor on x86, "cpu…" zones elsewhere.
            foreach (var zone in Directory.Exists("/sys/class/thermal") ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*") : new string[0])
            {
                var type = ReadText(Path.Combine(zone, "type")) ?? "";
                var milli = ReadText(Path.Combine(zone, "temp"));
                if (milli == null || (type != "x86_pkg_temp" && type.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) < 0)) { continue; }
                Set(type == "x86_pkg_temp" ? "CPU Package" : type, SensorType.Temperature, float.Parse(milli, CultureInfo.InvariantCulture) / 1000f);
            }
        }
    }

    internal class Memory : ProcHardware
    {
        public Memory() { Name = "Generic Memory"; }

        public override HardwareType HardwareType => HardwareType.Memory;

        public override void Update()
        {
            var kb = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length >= 2).ToDictionary(p => p[0], p => long.Parse(p[1]));
            float total = kb["MemTotal"] / 1048576f, available = kb["MemAvailable"] / 1048576f;
            Set("Memory Used", SensorType.Data, total - available);
            Set("Memory Available", SensorType.Data, available);
            Set("Memory", SensorType.Load, 100f * (total - available) / total);
        }
    }
}
