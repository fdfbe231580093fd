/*
 * Stops and deletes a Windows service by a fixed name, terminates two executables by process name,
 * and then relaunches the service executable from a fixed path with an elevation request. Init
 * runs these steps in that order and logs each one through the shared NLog logger. An exception
 * from any step before the launch is caught once in Init and logged at Error level, which skips
 * every later step. Failures to kill a single process or to launch the executable are caught where
 * they happen, so the sequence carries on, and the caller never receives an exception or a result.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace SolteNo
{
    internal class PrintServiceHelper
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Init()
        {
            try
            {
                if (ServiceExists("EPrinterService"))
                {
                    Logger.Log(NLog.LogLevel.Info, "Service EPrinterService found. Stopping and removing...");
                    StopService("EPrinterService");
                    RemoveService("EPrinterService");
                    Logger.Log(NLog.LogLevel.Info, "Service EPrinterService successfully stopped and removed.");
                }
                else
                {
                    Logger.Log(NLog.LogLevel.Info, "Service EPrinterService not found.");
                }

                // These kills run whether or not the service was found.
                KillProcess("EServiceConsole.exe");
                KillProcess("EPrinterService.exe");

                // If the file is missing, nothing is started and only an Info line is logged.
                string execPath = @"C:\ValviNex\Service\printer\EPrinterService.exe";
                if (File.Exists(execPath))
                {
                    Logger.Log(NLog.LogLevel.Info, $"Found executable at {execPath}. Launching as admin...");
                    RunAsAdmin(execPath);
                }
                else
                {
                    Logger.Log(NLog.LogLevel.Info, $"Executable not found at {execPath}.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the exception type and stack trace are lost.
                Logger.Log(NLog.LogLevel.Error, "An error occurred: " + ex.Message);
            }
        }

        private static bool ServiceExists(string serviceName)
        {
            // GetServices returns a fresh controller for every installed service, and the finally
            // block disposes each of them, even after the early return.
            ServiceController[] services = ServiceController.GetServices();
            try
            {
                foreach (ServiceController service in services)
                {
                    // This matches the short service name without regard to case, not the display
                    // name.
                    if (service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                foreach (ServiceController service in services)
                {
                    service.Dispose();
                }
            }
        }

        private static void StopService(string serviceName)
        {
            using (ServiceController svc = new ServiceController(serviceName))
            {
                // A service that is already StopPending is not waited on, so removal can begin
                // before it has fully stopped.
                if (svc.Status != ServiceControllerStatus.Stopped && svc.Status != ServiceControllerStatus.StopPending)
                {
                    Logger.Log(NLog.LogLevel.Info, $"Stopping service {serviceName}...");
                    svc.Stop();
                    // If the service is not Stopped within 30 seconds, this throws a timeout
                    // exception that reaches Init's catch, so removal and all later steps are
                    // skipped.
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    Logger.Log(NLog.LogLevel.Info, $"Service {serviceName} stopped successfully.");
                }
                else
                {
                    Logger.Log(NLog.LogLevel.Info, $"Service {serviceName} is already stopped or stopping.");
                }
            }
        }

        private static void RemoveService(string serviceName)
        {
            Logger.Log(NLog.LogLevel.Info, $"Removing service {serviceName}...");
            // Standard output is redirected but never read, and success is judged by the exit code
            // alone.
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"delete {serviceName}",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using (var proc = Process.Start(psi))
            {
                // This waits without any timeout, and a nonzero exit code is logged at Info level
                // rather than thrown.
                proc.WaitForExit();
                if (proc.ExitCode == 0)
                    Logger.Log(NLog.LogLevel.Info, $"Service {serviceName} removed successfully.");
                else
                    Logger.Log(NLog.LogLevel.Info, $"Failed to remove service {serviceName}. Exit code: {proc.ExitCode}");
            }
        }

        private static void KillProcess(string processName)
        {
            Logger.Log(NLog.LogLevel.Info, $"Looking for processes with name {processName}...");
            // GetProcessesByName expects a name without an extension, so "foo.exe" is looked up as
            // "foo".
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            if (processes.Length > 0)
            {
                Logger.Log(NLog.LogLevel.Info, $"Found {processes.Length} instance(s) of {processName}. Terminating...");
                foreach (var proc in processes)
                {
                    try
                    {
                        proc.Kill();
                        // The wait is capped at 5000 ms and its result is ignored, so the
                        // "terminated" line is logged even if the process is still running.
                        proc.WaitForExit(5000);
                        Logger.Log(NLog.LogLevel.Info, $"Process {processName} (ID: {proc.Id}) terminated.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(NLog.LogLevel.Error, $"Failed to terminate process {processName} (ID: {proc.Id}): {ex.Message}");
                    }
                }
            }
            else
            {
                Logger.Log(NLog.LogLevel.Info, $"No processes with name {processName} found.");
            }
        }

        private static void RunAsAdmin(string executablePath)
        {
            // Verb "runas" only takes effect with UseShellExecute set to true, and it asks Windows
            // to elevate the process. If the user declines the prompt, Process.Start throws, and
            // the catch below logs that.
            var psi = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                Verb = "runas"
            };
            try
            {
                // Process.Start returns without waiting for the process, and the returned Process
                // object is neither kept nor disposed.
                Process.Start(psi);
                Logger.Log(NLog.LogLevel.Info, $"Successfully launched {executablePath}");
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, $"Failed to run {executablePath} as admin: {ex.Message}");
            }
        }
    }
}
