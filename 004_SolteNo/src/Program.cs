using System.ServiceProcess;

namespace SolteNo
{
    internal static class Program
    {
        /// <summary>
        /// Main entry point for the service application.
        /// </summary>
        private static void Main()
        {
            // Each entry is a service hosted in this process.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ValviNexWindowsService(),
            };
            // Blocks until every listed service has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
