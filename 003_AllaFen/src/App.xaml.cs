/*
 * Keeps the setup assistant to one running instance, shows any exception that reaches the WPF
 * dispatcher in an error message box, and opens the main window. The window is put in update mode
 * when the first command-line argument is "-update".
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AllaFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        }

        void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(String.Format("An unhandled exception occurred: {0}", e.Exception), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Check if the setup is already running

            bool result;
            // The mutex is created already owned. The result is false when a mutex named
            // "Global\\AllaFen" already exists, and the "Global\\" prefix makes that name visible
            // across all sessions.
            _mutex = new Mutex(true, "Global\\AllaFen", out result);

            if (!result)
            {
                // If the application instance already exists, close the current instance
                Application.Current.Shutdown();
                return;
            }

            var mainWindow = new MainWindow();

            if (e.Args.Length > 0)
            {
                // Only the first argument is checked, and it must match exactly, including case.
                // Any further arguments are ignored.
                if (e.Args[0] == "-update")
                {
                    mainWindow.UpdateMode = true;
                }
            }

            mainWindow.Show();
        }


        /// <summary>
        /// Held in a static field so the mutex stays referenced for as long as the application
        /// runs.
        /// </summary>
        private static Mutex _mutex = null;
    }
}
