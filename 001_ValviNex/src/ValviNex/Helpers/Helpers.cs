using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ValviNex.Services;

namespace ValviNex.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// The host's services, set by Startup once the host is built; null before that.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }

        private static readonly string[] PlayerProcessNames = { "ValviNexPlayer", "ValviNexPlayer.scr" };

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool LockWorkStation();

        /// <summary>
        /// Starts the player (Player/ValviNexPlayer in the agent's folder) unless it is running:
        /// on its settings page when asked, else on the signage, from the backup front-end while
        /// the main server is down. The lock, when given, then keeps the player open. False when
        /// the player cannot be started.
        /// </summary>
        public static bool OpenSignage(AppStaticsService appStaticsService, LockService lockService, BackupServerService backupServerService, LayoutTemplateService layoutTemplateService, QueueService queueService, ILogger logger, bool openAgentSettingPage = false)
        {
            try
            {
                if (!PlayerProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0))
                {
                    var playerPath = Path.Combine(Directory.GetCurrentDirectory(), "Player", "ValviNexPlayer");
                    var startInfo = new ProcessStartInfo(playerPath)
                    {
                        WorkingDirectory = Path.GetDirectoryName(playerPath),
                        UseShellExecute = false,
                    };
                    if (openAgentSettingPage)
                    {
                        startInfo.ArgumentList.Add("--agent-setting");
                    }
                    else if (backupServerService.BackupMode && !string.IsNullOrWhiteSpace(backupServerService.BackupFrontEndUrl))
                    {
                        startInfo.ArgumentList.Add("--url");
                        startInfo.ArgumentList.Add(backupServerService.BackupFrontEndUrl);
                    }
                    else if (appStaticsService.AppStates.TryGetValue("frontEndUrl", out var frontEndUrl) && !string.IsNullOrWhiteSpace(frontEndUrl))
                    {
                        startInfo.ArgumentList.Add("--url");
                        startInfo.ArgumentList.Add(frontEndUrl);
                    }
                    logger.LogInformation("OpenSignage: " + playerPath + " " + string.Join(" ", startInfo.ArgumentList));
                    Process.Start(startInfo);
                }

                if (lockService != null)
                {
                    lockService.IgnoreLock = false;
                    lockService.Lock();
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OpenSignage");
                return false;
            }
        }

        /// <summary>
        /// Ends the player. The lock is told to ignore the missing player until the caller resets
        /// IgnoreLock.
        /// </summary>
        public static void CloseSignage(AppStaticsService appStaticsService, LockService lockService, ILogger logger)
        {
            try
            {
                if (lockService != null)
                {
                    lockService.IgnoreLock = true;
                }
                foreach (var name in PlayerProcessNames)
                {
                    foreach (var process in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            process.Kill(true);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "CloseSignage " + name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "CloseSignage");
            }
        }

        public static void LockScreen(ILogger logger)
        {
            try
            {
                if (!LockWorkStation())
                {
                    logger.LogError($"LockScreen failed: {Marshal.GetLastWin32Error()}");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "LockScreen");
            }
        }

        /// <summary>
        /// Empties the player's browser caches and the agent's cache of live-panel pages; files in
        /// use are left.
        /// </summary>
        public static void ClearCache()
        {
            var playerDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValviNexPlayer");
            var cachePaths = new[]
            {
                Path.Combine(playerDataPath, "Cache"),
                Path.Combine(playerDataPath, "Code Cache"),
                Path.Combine(playerDataPath, "GPUCache"),
                Path.Combine(Directory.GetCurrentDirectory(), "UserData", "RalrotecLivePanel"),
            };
            foreach (var cachePath in cachePaths.Where(Directory.Exists))
            {
                foreach (var file in Directory.EnumerateFiles(cachePath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Makes the given program the user's screen saver, or turns the screen saver off when the
        /// path is empty.
        /// </summary>
        public static void ActivateDeactivateScreenSaver(string exePath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                {
                    if (key != null)
                    {
                        if (string.IsNullOrWhiteSpace(exePath))
                        {
                            key.SetValue("ScreenSaveActive", "0", RegistryValueKind.String);
                            key.DeleteValue("SCRNSAVE.EXE", false);
                        }
                        else
                        {
                            key.SetValue("SCRNSAVE.EXE", exePath, RegistryValueKind.String);
                            key.SetValue("ScreenSaveActive", "1", RegistryValueKind.String);
                        }
                    }
                }
            }
            catch { }
        }

        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");
            }

            Directory.CreateDirectory(destinationDir);
            foreach (FileInfo file in dir.GetFiles())
            {
                file.CopyTo(Path.Combine(destinationDir, file.Name), true);
            }

            if (recursive)
            {
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    CopyDirectory(subDir.FullName, Path.Combine(destinationDir, subDir.Name), true);
                }
            }
        }

        /// <summary>
        /// Fills the "x" parts of a display's IPv4 address from this machine's address on the LAN:
        /// "x.x.x.25" on 192.168.1.10 gives "192.168.1.25". Left as given when it has no "x" part
        /// or the machine has no IPv4 address.
        /// </summary>
        public static string ReplaceXPartsWithClientIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return ip;
            }
            var parts = ip.Trim().Split('.');
            if (parts.Length != 4 || !parts.Any(part => part.Equals("x", StringComparison.OrdinalIgnoreCase)))
            {
                return ip;
            }

            var clientIp = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a));
            if (clientIp == null)
            {
                return ip;
            }

            var clientParts = clientIp.ToString().Split('.');
            for (int i = 0; i < 4; i++)
            {
                if (parts[i].Equals("x", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = clientParts[i];
                }
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// A url as the agent keeps it: trimmed and ending with "/". Blank stays blank.
        /// </summary>
        public static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }
            url = url.Trim();
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// Whether two urls name the same address, ignoring case and a trailing "/".
        /// </summary>
        public static bool CompareUrls(string url1, string url2)
        {
            return string.Equals(NormalizeUrl(url1), NormalizeUrl(url2), StringComparison.OrdinalIgnoreCase);
        }
    }
}
