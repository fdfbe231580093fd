/*
 * Starts a single-instance Windows agent that waits for an interactive desktop, reads its port
 * from config, shows a tray menu and then runs an ASP.NET Core web host until shutdown. Main first
 * claims a machine-wide mutex, keeps the system awake, consumes one-shot install and update flag
 * files, switches the working directory and loads config, because the port and paths used later
 * depend on these steps. The tray runs on its own STA thread and reaches the host's services
 * through a shared service provider, so its menu actions do nothing until that provider exists.
 * Static fields on Program hold shared state such as the lock status, port and certificate
 * outcome.
 */
using ValviNex.Helpers;
using ValviNex.Services;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Web;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ValviNex
{
    public class Program
    {
        /// <summary>
        /// Assigned in Main from nlog.config before any other code here logs; because of the
        /// null-forgiving initializer, a read before that yields null.
        /// </summary>
        public static Logger Logger = null!;
        /// <summary>
        /// HTTP listening port on 127.0.0.1. A "port" value in config replaces it, and the HTTPS
        /// endpoint uses Port + 1, so the defaults give 5005 and 5006.
        /// </summary>
        public static int Port = 5005;
        /// <summary>
        /// Follows the Windows session lock state: the handler registered in Main sets it true on
        /// SessionLock and false on SessionUnlock.
        /// </summary>
        public static bool IsSystemLocked = false;
        /// <summary>
        /// Maps each applet name to its settings. Every entry must hold "port" and "portSsl" keys
        /// when the web host is configured, because CreateHostBuilder indexes both to build
        /// loopback URLs.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> Applets = new();
        /// <summary>
        /// Becomes true only when a certificate was found and the HTTPS URL set was registered.
        /// </summary>
        public static bool HasValidCertificate = false;
        /// <summary>
        /// NewInstallation and NewUpdate are true for this run only when the matching flag file
        /// existed at start. Main deletes that file, so later runs see false.
        /// </summary>
        public static bool NewInstallation = false;
        public static bool NewUpdate = false;
        public static bool UpdateInProgress = false;
        public static bool AgentStartedAndRunning = false;
        /// <summary>
        /// Names the store that supplied the HTTPS certificate: CurrentUser, LocalMachine, or empty
        /// when neither held a match.
        /// </summary>
        public static string CertificateStoreLocation = String.Empty;

        /// <summary>
        /// Tray icon with a styled menu offering Start Player, Settings and Exit. The menu also
        /// opens on left click and closes on any outside mouse press. It runs on the thread started
        /// by StartTray, where Application.Run pumps its messages.
        /// </summary>
        public class Tray : ApplicationContext
        {
            /// <summary>
            /// While this file exists the menu refuses to open; see the Opening handler.
            /// </summary>
            private const string PlayingFlagPath = "C:\\ValviNex\\Player\\playing.flag";

            private readonly NotifyIcon trayIcon;
            private readonly ContextMenuStrip contextMenu;
            private readonly System.Windows.Forms.Timer menuDismissTimer;
            /// <summary>
            /// Mouse state seen on the previous timer tick. Only a new press, not a button that is
            /// still held, dismisses the menu.
            /// </summary>
            private bool mouseButtonWasDown;

            public Tray()
            {
                string version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "Unknown";

                ToolStripMenuItem exitMenuItem = new("Exit");
                exitMenuItem.ForeColor = System.Drawing.Color.FromArgb(185, 28, 28);
                exitMenuItem.Padding = new Padding(10, 6, 10, 6);
                exitMenuItem.Click += Exit;

                contextMenu = new ContextMenuStrip();
                contextMenu.Renderer = new ToolStripProfessionalRenderer(new TrayMenuColorTable());
                contextMenu.ShowImageMargin = false;
                contextMenu.ShowCheckMargin = false;
                contextMenu.BackColor = System.Drawing.Color.White;
                contextMenu.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
                contextMenu.Padding = new Padding(6);
                contextMenu.AutoClose = true;
                // Cancelling Opening blocks both the right-click path and the left-click Show
                // call, since both raise this event.
                contextMenu.Opening += (sender, e) =>
                {
                    e.Cancel = System.IO.File.Exists(PlayingFlagPath);
                };

                ToolStripLabel titleLabel = new("ValviNex");
                titleLabel.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont!, System.Drawing.FontStyle.Bold);
                titleLabel.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
                titleLabel.Padding = new Padding(0, 6, 0, 6);
                contextMenu.Items.Add(titleLabel);
                contextMenu.Items.Add(new ToolStripSeparator());

                ToolStripMenuItem startPlayerMenuItem = new("Start Player");
                startPlayerMenuItem.Padding = new Padding(10, 6, 10, 6);
                // false opens the player; the Settings item passes true for the agent settings
                // page.
                startPlayerMenuItem.Click += (sender, e) => OpenSignage(false);
                contextMenu.Items.Add(startPlayerMenuItem);

                ToolStripMenuItem settingsMenuItem = new("Settings");
                settingsMenuItem.Padding = new Padding(10, 6, 10, 6);
                settingsMenuItem.Click += (sender, e) => OpenSignage(true);
                contextMenu.Items.Add(settingsMenuItem);

                contextMenu.Items.Add(new ToolStripSeparator());
                contextMenu.Items.Add(exitMenuItem);

                trayIcon = new NotifyIcon()
                {
                    Icon = new System.Drawing.Icon(@"C:\ValviNex\valvinex.ico"),
                    Visible = true,
                    BalloonTipText = "Signage, Remote Control & Monitoring",
                    BalloonTipTitle = "ValviNex",
                    BalloonTipIcon = ToolTipIcon.Info,
                    ContextMenuStrip = contextMenu,
                };
                
                // The balloon shows once at startup with the texts set above; 1500 is its timeout
                // in milliseconds.
                trayIcon.ShowBalloonTip(1500);
                trayIcon.Text = "ValviNex - Signage, Remote Control and Monitoring";
                // NotifyIcon opens its ContextMenuStrip on right click by itself; this handler
                // adds left click.
                trayIcon.MouseClick += OpenMenuOnLeftClick;

                // Polls every 20 ms while the menu is open. A Windows Forms timer ticks on this
                // thread's message loop, so the handler can touch the menu directly.
                menuDismissTimer = new System.Windows.Forms.Timer();
                menuDismissTimer.Interval = 20;
                menuDismissTimer.Tick += DismissMenuOnOutsideClick;
                contextMenu.Opened += (sender, e) =>
                {
                    // Records whether a button is already held when the menu opens, for example
                    // the press that opened it. Without this, the first tick would read that press
                    // as an outside click.
                    mouseButtonWasDown = IsMouseButtonDown();
                    menuDismissTimer.Start();
                };
                contextMenu.Closed += (sender, e) =>
                {
                    // Polling stops while the menu is hidden, and the reset keeps stale state out
                    // of the next open.
                    menuDismissTimer.Stop();
                    mouseButtonWasDown = false;
                };
            }

            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int virtualKey);

            /// <summary>
            /// Toggles the menu on left click: a visible menu closes, otherwise it shows at the
            /// cursor. Other buttons are left to NotifyIcon.
            /// </summary>
            private void OpenMenuOnLeftClick(object? sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (contextMenu.Visible)
                    {
                        contextMenu.Close(ToolStripDropDownCloseReason.AppClicked);
                        return;
                    }

                    contextMenu.Show(Cursor.Position);
                }
            }

            /// <summary>
            /// Closes the menu on a press edge outside its bounds. Trace: the button was up on the
            /// last tick and is down now, with the cursor outside the menu, so the menu closes. If
            /// the button was already down last tick, or the cursor is inside the menu, nothing
            /// happens and the item's own click handling runs.
            /// </summary>
            private void DismissMenuOnOutsideClick(object? sender, EventArgs e)
            {
                bool mouseButtonDown = IsMouseButtonDown();
                if (mouseButtonDown && !mouseButtonWasDown && !contextMenu.Bounds.Contains(Cursor.Position))
                {
                    contextMenu.Close(ToolStripDropDownCloseReason.AppClicked);
                }

                mouseButtonWasDown = mouseButtonDown;
            }

            /// <summary>
            /// Checks the left, right, middle and both extra mouse buttons by their Windows
            /// virtual-key codes. GetAsyncKeyState reads the physical state, so presses over other
            /// windows count too.
            /// </summary>
            private static bool IsMouseButtonDown()
            {
                return IsKeyDown(0x01) || IsKeyDown(0x02) || IsKeyDown(0x04) || IsKeyDown(0x05) || IsKeyDown(0x06);
            }

            private static bool IsKeyDown(int virtualKey)
            {
                // The high bit 0x8000 of the result is set while the key is down at the moment of
                // the call.
                return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
            }

            /// <summary>
            /// Kill ends the process at once, so Main's finally block and the web host's shutdown
            /// do not run. For that reason the flag file is created and closed by the using block
            /// before it.
            /// </summary>
            void Exit(object? sender, EventArgs e)
            {
                CloseSignage();

                // create a flag that will be considered as graceful exit
                using (var fs = System.IO.File.Create(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "gracefulexit.flag"))) { }
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

            /// <summary>
            /// Does nothing until the host has published its service provider. Any failure while
            /// closing is swallowed, so Exit still writes the flag and ends the process.
            /// </summary>
            private void CloseSignage()
            {
                var serviceProvider = ValviNex.Helpers.Helpers.ServiceProvider;
                if (serviceProvider == null)
                {
                    return;
                }

                var logger = serviceProvider.GetRequiredService<ILogger<Program>>();
                try
                {
                    ValviNex.Helpers.Helpers.CloseSignage(
                        serviceProvider.GetRequiredService<AppStaticsService>(),
                        serviceProvider.GetRequiredService<LockService>(),
                        logger
                    );
                }
                catch
                {
                }
            }

            /// <summary>
            /// Resolves the services Helpers.OpenSignage needs from the shared provider and opens
            /// the player, or the configuration page when openAgentSettingPage is true. A false
            /// result and an exception are both only logged, naming the target.
            /// </summary>
            private void OpenSignage(bool openAgentSettingPage)
            {
                var serviceProvider = ValviNex.Helpers.Helpers.ServiceProvider;
                if (serviceProvider == null)
                {
                    return;
                }

                var logger = serviceProvider.GetRequiredService<ILogger<Program>>();
                try
                {
                    var result = ValviNex.Helpers.Helpers.OpenSignage(
                        serviceProvider.GetRequiredService<AppStaticsService>(),
                        serviceProvider.GetRequiredService<LockService>(),
                        serviceProvider.GetRequiredService<BackupServerService>(),
                        serviceProvider.GetRequiredService<LayoutTemplateService>(),
                        serviceProvider.GetRequiredService<QueueService>(),
                        logger,
                        openAgentSettingPage
                    );

                    if (!result)
                    {
                        logger.LogError("Unable to open {Target} from the tray menu.", openAgentSettingPage ? "configuration" : "signage");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Unable to open {Target} from the tray menu.", openAgentSettingPage ? "configuration" : "signage");
                }
            }
        }

        /// <summary>
        /// Colors that ToolStripProfessionalRenderer uses for the tray menu's borders, hovered-item
        /// highlight, separators and background. Properties not overridden keep the base defaults.
        /// </summary>
        private sealed class TrayMenuColorTable : ProfessionalColorTable
        {
            public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(226, 232, 240);
            public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(191, 219, 254);
            public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(239, 246, 255);
            public override System.Drawing.Color MenuItemSelectedGradientBegin => System.Drawing.Color.FromArgb(239, 246, 255);
            public override System.Drawing.Color MenuItemSelectedGradientEnd => System.Drawing.Color.FromArgb(239, 246, 255);
            public override System.Drawing.Color SeparatorDark => System.Drawing.Color.FromArgb(226, 232, 240);
            public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.White;
        }

        /// <summary>
        /// Tells LoadCertificate where to find a certificate: in a store when StoreName and
        /// StoreLocation are both set, otherwise in a file when FilePath and Password are both set.
        /// </summary>
        public class EndpointConfiguration
        {
            public string Host { get; set; }
            public int? Port { get; set; }
            public string Scheme { get; set; }
            public string StoreName { get; set; }
            public string StoreLocation { get; set; }
            public string FilePath { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// SetThreadExecutionState flags: ES_CONTINUOUS keeps the request in force until the next
        /// call, and ES_SYSTEM_REQUIRED stops the system from going to sleep.
        /// </summary>
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_CONTINUOUS = 0x80000000;
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Used by UserInteractive to look up the taskbar window by its class name.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);
        public static void Main(string[] args)
        {
            // The named mutex is created owned; only the first process gets isFirstInstance
            // true (createdNew), every later launch returns here. The Global\ prefix makes the
            // check span all sessions on the machine.
            Mutex globalLock = new Mutex(true, @"Global\ValviNex", out bool isFirstInstance);
            if (isFirstInstance == false)
            {
                // app running
                return;
            }
            // Asks Windows to keep the machine awake for as long as the process runs. It does not
            // stop the display from turning off.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);

            Logger = NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
            // An unhandled exception on any thread is logged as fatal and ends the process with
            // code 1.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionTrapper);

            try
            {
                Logger.Info("init main");

                // Only lock and unlock change IsSystemLocked; other reasons, such as logon or
                // remote connect, are just logged.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler((object sender, SessionSwitchEventArgs e) =>
                {
                    if (e.Reason == SessionSwitchReason.SessionLock)
                    {
                        Logger.Info("SessionSwitchReason SessionLock");
                        IsSystemLocked = true;
                    }
                    else if (e.Reason == SessionSwitchReason.SessionUnlock)
                    {
                        Logger.Info("SessionSwitchReason SessionUnlock");
                        IsSystemLocked = false;
                    }
                    else
                    {
                        Logger.Info($"SessionSwitchReason {e.Reason}");
                    }
                });

                // One-shot flags: each file is deleted as soon as it is seen, so the state holds
                // only for this run.
                if (System.IO.File.Exists(@"C:\ValviNex\newinstall.flag"))
                {
                    Logger.Info("New Installation");
                    System.IO.File.Delete(@"C:\ValviNex\newinstall.flag");
                    NewInstallation = true;
                }
                if (System.IO.File.Exists(@"C:\ValviNex\newupdate.flag"))
                {
                    Logger.Info("New Update");
                    System.IO.File.Delete(@"C:\ValviNex\newupdate.flag");
                    NewUpdate = true;
                }


                Logger.Info("waiting for user: " + Environment.UserName + " interactive");
                // Polls every 200 ms until the taskbar exists, with no timeout, so startup waits
                // here until a desktop shell is present.
                while (!UserInteractive())
                    Task.Delay(200).GetAwaiter().GetResult();
                Logger.Info("user: " + Environment.UserName + " is interactive");


                Logger.Info(Environment.CurrentDirectory);
                // A fixed working directory makes the relative gracefulexit.flag path, here and in
                // Tray.Exit, resolve to C:\ValviNex.
                Environment.CurrentDirectory = @"C:\ValviNex";
                Logger.Info(Environment.CurrentDirectory);

                // Removes a flag left by an earlier tray Exit, so a flag present later can only
                // come from an Exit in this run.
                if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "gracefulexit.flag")))
                {
                    System.IO.File.Delete(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "gracefulexit.flag"));
                }


                // Config must load before the host is built, because Port decides the listener
                // URLs. The content must be a flat JSON object of string values; for example
                // {"port":"5100"} gives Port 5100 and HTTPS on 5101. A non-numeric port makes
                // int.Parse throw, which the outer catch logs before Main ends.
                AppStaticsService.LoadConfigFileAsync().Wait();
                string fileContent = AppStaticsService.ConfigFileContent;
                var config = new Dictionary<string, string>();
                if (!String.IsNullOrWhiteSpace(fileContent))
                {
                    config = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
                    if (config.ContainsKey("port"))
                    {
                        Port = int.Parse(config["port"]);
                    }
                }
                else
                {
                    // Without config the agent stops here. The finally block still keeps the mutex
                    // alive up to that point and flushes NLog.
                    Logger.Error("config.json is empty.");
                    return;
                }

                try
                {
                    // When a Windows service with either spelling is installed, the per-user Run
                    // entry is removed. The first call removes it only if it points at the
                    // installed exe, compared ignoring case; the second removes it by name
                    // regardless of its value. A missing value or a failed service query is
                    // swallowed.
                    var serviceIsInstalled = ServiceController.GetServices().Any(service => service.ServiceName == "ValviNexWindowsService" || service.ServiceName == "ValviNexWindows Service");
                    if (serviceIsInstalled)
                    {
                        RemoveFromStartup("ValviNex", @"C:\ValviNex\ValviNex.exe");
                        RemoveFromStartup("ValviNex", null);
                    }
                }
                catch { }

                // The tray starts before the host, and Run blocks the main thread until the host
                // shuts down.
                DisableEdgeSwipes();
                StartTray();

                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Stopped program because of exception");
            }
            finally
            {
                // Keeps the mutex reachable for the life of Main, so the collector cannot free and
                // release it while the agent runs.
                GC.KeepAlive(globalLock);
                LogManager.Shutdown();
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment with its own message loop. Marking the
        /// thread as background lets the process end when the host stops, even while the tray loop
        /// still runs.
        /// </summary>
        private static void StartTray()
        {
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Tray());
            });

            thread.IsBackground = true;
            thread.Name = "ValviNex tray";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Fatal("UnhandledExceptionTrapper: " + e.ExceptionObject.ToString());
            Environment.Exit(1);
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args).ConfigureWebHostDefaults(webBuilder =>
            {
                CertificateStoreLocation = "CurrentUser";
                var cert = LoadCertificate(new EndpointConfiguration
                {
                    Host = "ralvalia.local",
                    Port = Port + 1,
                    Scheme = "https",
                    StoreName = "My",
                    StoreLocation = "CurrentUser"
                });
                if (cert == null)
                {
                    CertificateStoreLocation = "LocalMachine";
                    cert = LoadCertificate(new EndpointConfiguration
                    {
                        Host = "ralvalia.local",
                        Port = Port + 1,
                        Scheme = "https",
                        StoreName = "My",
                        StoreLocation = "LocalMachine"
                    });
                }
                if (cert == null)
                {
                    CertificateStoreLocation = String.Empty;
                }
                // ConfigureHttpsDefaults applies the certificate to every HTTPS endpoint,
                // including the applet ones. The delegate runs later, when Kestrel sets up its
                // listeners.
                webBuilder.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.ConfigureHttpsDefaults(listenOptions =>
                    {
                        if (cert != null)
                            listenOptions.ServerCertificate = cert;
                    });
                });
                // Each applet adds one loopback URL. Passing the joined string works because the
                // URLs setting is a semicolon-separated list that the server splits.
                string[] appletsHttpUrls = Applets.Select(f => "http://127.0.0.1:" + f.Value["port"]).ToArray();
                string[] appletsHttpsUrls = Applets.Select(f => "https://127.0.0.1:" + f.Value["portSsl"]).ToArray();
                try
                {
                    if (cert != null)
                    {
                        webBuilder.UseStartup<Startup>()
                        .UseUrls($"http://127.0.0.1:{Port}", $"https://127.0.0.1:{Port + 1}",
                        "http://0.0.0.0:6260",
                        "http://0.0.0.0:6259",
                        "http://0.0.0.0:6258",
                        "http://0.0.0.0:6257",
                        "http://0.0.0.0:6256",
                        "http://0.0.0.0:6255",
                        "http://0.0.0.0:6254",
                        "http://0.0.0.0:6253",
                        "http://0.0.0.0:6252",
                        "http://0.0.0.0:6251",
                        "http://0.0.0.0:6250",
                        "http://0.0.0.0:6249",
                        "http://0.0.0.0:6248",
                        "http://0.0.0.0:6247",
                        "http://0.0.0.0:6246",
                        "http://0.0.0.0:6245",
                        "http://0.0.0.0:6244",
                        "http://0.0.0.0:6243",
                        "http://0.0.0.0:6242",
                        "http://0.0.0.0:6241",
                        "http://0.0.0.0:6240",
                        string.Join(";", appletsHttpUrls), string.Join(";", appletsHttpsUrls));
                        // Set only after the HTTPS URLs have been registered.
                        HasValidCertificate = true;
                    }
                    else
                    {
                        webBuilder.UseStartup<Startup>()
                        .UseUrls($"http://127.0.0.1:{Port}",
                        "http://0.0.0.0:6260",
                        "http://0.0.0.0:6259",
                        "http://0.0.0.0:6258",
                        "http://0.0.0.0:6257",
                        "http://0.0.0.0:6256",
                        "http://0.0.0.0:6255",
                        "http://0.0.0.0:6254",
                        "http://0.0.0.0:6253",
                        "http://0.0.0.0:6252",
                        "http://0.0.0.0:6251",
                        "http://0.0.0.0:6250",
                        "http://0.0.0.0:6249",
                        "http://0.0.0.0:6248",
                        "http://0.0.0.0:6247",
                        "http://0.0.0.0:6246",
                        "http://0.0.0.0:6245",
                        "http://0.0.0.0:6244",
                        "http://0.0.0.0:6243",
                        "http://0.0.0.0:6242",
                        "http://0.0.0.0:6241",
                        "http://0.0.0.0:6240",
                        string.Join(";", appletsHttpUrls));
                    }
                }
                catch
                {
                }
            }).ConfigureLogging(logging =>
            {
                // The default providers are removed so output goes only through NLog, via UseNLog.
                // A Trace minimum lets every message through to NLog's own rules.
                logging.ClearProviders();
                logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            }).UseNLog();

        /// <summary>
        /// Shell_TrayWnd is the taskbar's window class, so a non-zero handle means the desktop
        /// shell is running in this session.
        /// </summary>
        public static bool UserInteractive()
        {
            IntPtr taskbarWindow = IntPtr.Zero;
            taskbarWindow = FindWindow("Shell_TrayWnd", null);
            if (taskbarWindow == IntPtr.Zero)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first store match or a certificate loaded from file. Any failure yields
        /// null, including a StoreLocation string that Enum.Parse does not know.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2? LoadCertificate(EndpointConfiguration config)
        {
            try
            {
                if (config.StoreName != null && config.StoreLocation != null)
                {
                    using (System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(config.StoreName, Enum.Parse<System.Security.Cryptography.X509Certificates.StoreLocation>(config.StoreLocation)))
                    {
                        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                        // With validOnly false, expired or untrusted certificates also match.
                        // FindBySubjectName matches subjects that contain Host, and only certs[0]
                        // is used when several match.
                        var certs = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName, config.Host, false);
                        if (certs.Count == 0)
                            return null;
                        return certs[0];
                    }
                }

                if (config.FilePath != null && config.Password != null)
                {
                    return new System.Security.Cryptography.X509Certificates.X509Certificate2(config.FilePath, config.Password);
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Writes 0 to the current user's precision touchpad gesture values and to
        /// TouchGestureSetting. Each key has its own try block, so a missing or unwritable first
        /// key does not stop the second. A key that does not exist is skipped and is not created.
        /// </summary>
        public static void DisableEdgeSwipes()
        {
            try
            {

                string subkey = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey, true))
                {

                    if (key != null)
                    {

                        key.SetValue("MultiFingerSwipeEnabled", 0, RegistryValueKind.DWord);
                        key.SetValue("ThreeFingerTapEnabled", 0, RegistryValueKind.DWord);
                        key.SetValue("ThreeFingerSlideEnabled", 0, RegistryValueKind.DWord);
                        key.SetValue("FourFingerTapEnabled", 0, RegistryValueKind.DWord);
                        key.SetValue("FourFingerSlideEnabled", 0, RegistryValueKind.DWord);

                    }

                }

            }
            catch { }

            try
            {

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                {

                    if (key != null)
                    {

                        key.SetValue("TouchGestureSetting", 0, RegistryValueKind.DWord);

                    }

                }

            }
            catch { }

        }


        /// <summary>
        /// Deletes the named value from the current user's Run key. When a path is given, it
        /// deletes only if the stored value matches that path ignoring case. A missing key or value
        /// is ignored.
        /// </summary>
        public static void RemoveFromStartup(string appTitle, string? appPath)
        {
            try
            {
                RegistryKey? key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (appPath == null)
                    key?.DeleteValue(appTitle);
                else
                {
                    if (key?.GetValue(appTitle)?.ToString()?.ToLower() == appPath.ToLower())
                        key?.DeleteValue(appTitle);
                }
            }
            catch { }
        }

    }
}
