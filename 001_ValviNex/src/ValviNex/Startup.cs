using ValviNex.Helpers;
using ValviNex.Middlewares;
using ValviNex.Services;

namespace ValviNex
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<AppStaticsService>();
            services.AddSingleton<LockService>();
            services.AddSingleton<BackupServerService>();
            services.AddSingleton<LayoutTemplateService>();
            services.AddSingleton<AutoPowerService>();
            services.AddSingleton<LocalStorageService>();
            services.AddSingleton<SignagePanelUpdateService>();
            services.AddSingleton<QueueService>();
            services.AddSingleton<QueueLocalService>();
            services.AddSingleton<PrinterService>();
            services.AddSingleton<DisplayService>();
            services.AddSingleton<ConfigUpdateService>();
            services.AddSingleton<SharedAssetsService>();
            services.AddSingleton<SelfCheckoutService>();
            services.AddSingleton<NfcService>();
            services.AddSingleton<PosService>();
            services.AddSingleton<SingleFileAnnouncementService>();
            services.AddSingleton<HighAvailabilityClient>();
            services.AddSingleton<MonitoringClientService>();
            services.AddSingleton<ReportManager>();
            services.AddSingleton<ScreenSaverService>();

            // Bodies come as the servers send them: the proxy and the queue cache decompress them
            // themselves. The proxy clients hand redirects and cookies on to the caller.
            services.AddHttpClient("AgentClient");
            services.AddHttpClient("ProxyClient").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddHttpClient("HighAvailabilityClient").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

            services.AddControllers().AddNewtonsoftJson();
        }

        public void Configure(IApplicationBuilder app, IHostApplicationLifetime lifetime, ILogger<Startup> logger)
        {
            Helpers.Helpers.ServiceProvider = app.ApplicationServices;

            // The settings are read before the first request; what needs the servers starts once
            // the host runs, so an unreachable server never holds up or stops the agent.
            var appStaticsService = app.ApplicationServices.GetRequiredService<AppStaticsService>();
            appStaticsService.LoadAppStates().GetAwaiter().GetResult();
            lifetime.ApplicationStarted.Register(() => Task.Run(() => StartAgentAsync(app.ApplicationServices, logger)));

            app.UseAnyOriginCorsMiddleware();
            app.UseWebSockets();
            app.UseMiddleware<ProxyMiddleware>();
            app.UseStaticFiles();
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // Every other path, files included, is a page of the live panel, fetched and cached
                // by the agent.
                endpoints.MapFallbackToController("{*path}", "RalrotecLivePanel", "Signage");
            });
        }

        /// <summary>
        /// Starts the agent's jobs in the order they depend on each other, as a config change does
        /// (ConfigUpdateService): the servers first, then monitoring, storage, the offline layout,
        /// power and display, the panel, the announcements, the player's lock and the screen saver.
        /// A failing step is logged and the next one still starts.
        /// </summary>
        private static async Task StartAgentAsync(IServiceProvider services, ILogger logger)
        {
            var appStaticsService = services.GetRequiredService<AppStaticsService>();
            var backupServerService = services.GetRequiredService<BackupServerService>();
            var monitoringClientService = services.GetRequiredService<MonitoringClientService>();

            await StartAsync(logger, "UpdateConfigsFromMainServerAsync", () => appStaticsService.UpdateConfigsFromMainServerAsync());
            await StartAsync(logger, "BackupServerService", () =>
            {
                backupServerService.MonitoringClientService = monitoringClientService;
                backupServerService.Initialize();
                return Task.CompletedTask;
            });
            await StartAsync(logger, "MonitoringClientService", () => { monitoringClientService.Initialize(); return Task.CompletedTask; });
            await StartAsync(logger, "LocalStorageService", () => { services.GetRequiredService<LocalStorageService>().Initialize(); return Task.CompletedTask; });
            await StartAsync(logger, "LayoutTemplateService", () => services.GetRequiredService<LayoutTemplateService>().LoadAsync());
            await StartAsync(logger, "AutoPowerService", () => { services.GetRequiredService<AutoPowerService>().Initialize(); return Task.CompletedTask; });
            await StartAsync(logger, "DisplayService", () => { services.GetRequiredService<DisplayService>().Initialize(); return Task.CompletedTask; });
            await StartAsync(logger, "SignagePanelUpdateService", () => { services.GetRequiredService<SignagePanelUpdateService>().Initialize(); return Task.CompletedTask; });
            await StartAsync(logger, "SingleFileAnnouncementService", () =>
            {
                var announcementPath = Path.Combine(Directory.GetCurrentDirectory(), "Announcement");
                services.GetRequiredService<SingleFileAnnouncementService>().Init(Path.Combine(announcementPath, "numbers.wav"), Path.Combine(announcementPath, "numbers.txt"));
                return Task.CompletedTask;
            });
            await StartAsync(logger, "LockService", () => { services.GetRequiredService<LockService>().Lock(); return Task.CompletedTask; });
            await StartAsync(logger, "ScreenSaverService", () => { services.GetRequiredService<ScreenSaverService>().Init(false); return Task.CompletedTask; });
            await StartAsync(logger, "QueueService", () =>
            {
                services.GetRequiredService<QueueService>();
                services.GetRequiredService<QueueLocalService>();
                return Task.CompletedTask;
            });

            Program.AgentStartedAndRunning = true;
            logger.LogInformation("agent started and running");
        }

        private static async Task StartAsync(ILogger logger, string name, Func<Task> start)
        {
            try
            {
                await start();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "start " + name);
            }
        }
    }
}
