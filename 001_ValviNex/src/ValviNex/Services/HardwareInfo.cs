/*
 * Reads facts about the local Windows machine, mostly through WMI queries, and returns them as
 * text or numbers. Each method runs its own query with no shared state, so the methods can be
 * called in any order. Most WMI readers take the first instance returned. When nothing usable is
 * found they fall back to a labelled "Unknown" string, an empty string or zero. A few methods read
 * plain environment or runtime values instead of WMI.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace ValviNex.Services;

public static class HardwareInfo
{
    /// <summary>
    /// Returns free space on the first ready drive whose name starts with "c:", in whole mebibytes.
    /// The long division by 1,048,576 already truncates, so 5,000,000,000 free bytes gives 4768.
    /// Returns -1 when no such drive is ready.
    /// </summary>
    public static decimal GetFreeSpace()
    {
        DriveInfo[] allDrives = DriveInfo.GetDrives();

        foreach (DriveInfo d in allDrives)
        {
            if (d.IsReady == true && d.Name.ToLower().StartsWith("c:"))
            {
                return Math.Floor((decimal)(d.AvailableFreeSpace / (1024 * 1024)));
            }
        }

        return -1;
    }

    public static string GetProcessorId()
    {
        var mc = new ManagementClass("win32_processor");
        var moc = mc.GetInstances();
        var info = string.Empty;
        // Only the first processor's processorID is read. With no processor instances the result
        // stays empty.
        foreach (var item in moc)
        {
            info = item.Properties["processorID"].Value.ToString();
            break;
        }
        return info;
    }

    public static string GetHDDSerialNo()
    {
        var mc = new ManagementClass("Win32_LogicalDisk");
        var moc = mc.GetInstances();
        String strHDDSerialNo = "";
        // Joins the volume serial numbers of every logical disk with no separator. A drive that
        // reports no serial adds nothing, since Convert.ToString turns null into an empty string.
        foreach (ManagementObject mo in moc)
        {
            strHDDSerialNo += Convert.ToString(mo["VolumeSerialNumber"]);
        }
        return strHDDSerialNo;
    }

    public static string GetMACAddress()
    {
        // Keeps interfaces that are up and not loopback, and puts Ethernet first because true
        // sorts before false in descending order. The address comes back as hex digits without
        // separators, or "N/A" when no interface qualifies.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(n =>
                n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            .Select(n => n.GetPhysicalAddress())
            .FirstOrDefault()
            ?.ToString() ?? "N/A";
    }

    public static string GetBoardMaker()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BaseBoard");

        foreach (ManagementObject wmi in searcher.Get())
        {
            // If the property is missing, ToString throws. The empty catch moves on to the next
            // instance, so the labelled fallback is returned only when every instance fails.
            try
            {
                return wmi.GetPropertyValue("Manufacturer").ToString();
            }
            catch { }
        }
        return "Board Maker: Unknown";
    }

    public static string GetBoardProductId()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BaseBoard");

        // Same first-instance pattern as GetBoardMaker, reading the board's Product property.
        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                return wmi.GetPropertyValue("Product").ToString();
            }
            catch { }
        }
        return "Product: Unknown";
    }

    public static string GetCdRomDrive()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_CDROMDrive");

        // Returns the drive letter of the first optical drive that reports one.
        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                return wmi.GetPropertyValue("Drive").ToString();
            }
            catch { }
        }
        return "CD ROM Drive Letter: Unknown";
    }

    public static string GetBIOSmaker()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BIOS");

        // Same first-instance pattern, applied to Win32_BIOS; the three BIOS readers below differ
        // only in the property read.
        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                return wmi.GetPropertyValue("Manufacturer").ToString();
            }
            catch { }
        }
        return "BIOS Maker: Unknown";
    }

    public static string GetBIOSserNo()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BIOS");

        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                return wmi.GetPropertyValue("SerialNumber").ToString();
            }
            catch { }
        }
        return "BIOS Serial Number: Unknown";
    }

    public static string GetBIOScaption()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BIOS");

        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                return wmi.GetPropertyValue("Caption").ToString();
            }
            catch { }
        }
        return "BIOS Caption: Unknown";
    }

    public static string GetAccountName()
    {
        return Environment.UserName;
    }

    public static string GetPhysicalMemory()
    {
        ManagementScope oMs = new ManagementScope();
        ObjectQuery oQuery = new ObjectQuery("SELECT Capacity FROM Win32_PhysicalMemory");

        //Execute the query
        ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
        ManagementObjectCollection oCollection = oSearcher.Get();
        long MemSize = 0;
        long mCap = 0;

        // In case more than one Memory sticks are installed
        foreach (ManagementObject obj in oCollection)
        {
            // Capacity is in bytes per module. The sum over all modules is divided down to
            // mebibytes, so two modules of 8,589,934,592 bytes give "16384".
            mCap = Convert.ToInt64(obj["Capacity"]);
            MemSize += mCap;
        }
        MemSize = (MemSize / 1024) / 1024;

        return MemSize.ToString();
    }

    public static string GetNoRamSlots()
    {
        int memSlots = 0;

        ManagementScope oMs = new ManagementScope();
        ObjectQuery oQuery = new ObjectQuery("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");

        //Execute the query
        ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
        ManagementObjectCollection oCollection = oSearcher.Get();

        foreach (ManagementObject obj in oCollection)
        {
            // Each memory array overwrites the count, so only the last array's MemoryDevices value
            // is returned. The result is "0" when no array is reported.
            memSlots = Convert.ToInt32(obj["MemoryDevices"]);
        }

        return memSlots.ToString();

    }

    public static string GetCPUManufacturer()
    {
        string cpuMan = string.Empty;
        //create an instance of the Managemnet class with the
        //Win32_Processor class
        ManagementClass mgmt = new ManagementClass("Win32_Processor");
        //create a ManagementObjectCollection to loop through
        ManagementObjectCollection objCol = mgmt.GetInstances();
        //start our loop for all processors found
        foreach (ManagementObject obj in objCol)
        {
            // The check keeps the first non-empty manufacturer. If a processor reports an empty
            // string, the next one can still fill the value in.
            if (cpuMan == string.Empty)
            {
                // only return manufacturer from first CPU
                cpuMan = obj.Properties["Manufacturer"].Value.ToString();
            }
        }
        return cpuMan;
    }

    public static int GetCPUCurrentClockSpeed()
    {
        int speed = 0;
        //create an instance of the Managemnet class with the
        //Win32_Processor class
        ManagementClass mgmt = new ManagementClass("Win32_Processor");
        //create a ManagementObjectCollection to loop through
        ManagementObjectCollection objCol = mgmt.GetInstances();
        //start our loop for all processors found
        foreach (ManagementObject obj in objCol)
        {
            // Uses the same first-nonzero rule as the manufacturer lookup. The value is in
            // megahertz as reported, and 0 when no processor is found.
            if (speed == 0)
            {
                speed = Convert.ToInt32(obj.Properties["CurrentClockSpeed"].Value.ToString());
            }
        }
        return speed;
    }


    public static string GetDefaultIPGateway()
    {
        ManagementClass mc = new
        ManagementClass("Win32_NetworkAdapterConfiguration");
        ManagementObjectCollection moc = mc.GetInstances();
        string result = String.Empty;
        foreach (ManagementObject mo in moc)
        {
            // Only the first IP-enabled adapter that lists a gateway sets the result. The result
            // stays empty if no adapter qualifies.
            if (result == string.Empty)
            {
                if ((bool)mo["IPEnabled"] == true) result =
                (mo["DefaultIPGateway"] as string[])?.FirstOrDefault() ?? string.Empty;
            }
            // Each adapter object is disposed as the loop goes, including ones that are skipped.
            mo.Dispose();
        }

        result = result.Replace(":", "");

        return result;
    }

    public static double? GetCpuSpeedInGHz()
    {
        double? GHz = null;
        using (ManagementClass mc = new ManagementClass("Win32_Processor"))
        {
            foreach (ManagementObject mo in mc.GetInstances())
            {
                // CurrentClockSpeed is in megahertz, so 3600 becomes 3.6. The break reads only the
                // first processor, and null means no processor was found.
                GHz = 0.001 * (UInt32)mo.Properties["CurrentClockSpeed"].Value;
                break;
            }
        }
        return GHz;
    }

    public static string GetCurrentLanguage()
    {
        var searcher = new ManagementObjectSearcher(
       "root\\CIMV2", "SELECT * FROM Win32_BIOS");

        foreach (ManagementObject wmi in searcher.Get())
        {
            try
            {
                // Same first-instance pattern, reading the BIOS CurrentLanguage property.
                return wmi.GetPropertyValue("CurrentLanguage").ToString();
            }
            catch { }
        }
        return "Current Language: Unknown";
    }


    // vraca informacije o OS-u
    public static string GetOSInformation()
    {
        //Get Operating system information.

        var frameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        var architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        var oSDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // Joins the OS description and the lower-cased architecture with a comma, ending for
        // example in ", x64".
        return oSDescription + ", " + architecture.ToString().ToLower();
    }

    // vraca informacije o procesoru
    public static string GetProcessorInformation()
    {
        string cpuInfo = String.Empty;
        ManagementClass mc = new ManagementClass("win32_processor");
        ManagementObjectCollection moc = mc.GetInstances();

        // Every processor overwrites the result, so the last one's name is returned. Markers such
        // as "(R)" and "(TM)" become ® and ™, and runs of spaces are shortened.
        foreach (ManagementObject mo in moc)
        {
            var processorName = (string)mo["Name"];
            processorName = processorName.Replace("(TM)", "™").Replace("(tm)", "™").Replace("(R)", "®").Replace("(r)", "®").Replace("(C)", "©").Replace("(c)", "©").Replace("    ", " ").Replace("  ", " ");
            cpuInfo = processorName;
        }
        return cpuInfo;
    }

    public static string GetComputerName()
    {
        return Environment.MachineName;
    }

}
