using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace ValviNex.Helpers
{
    /// <summary>
    /// The cloud's services as the cdn lists them (Api/v1/Agent/Config/), and the LAN ports on
    /// which this agent proxies them for the players and agents of its network.
    /// </summary>
    public static class Cdn
    {
        /// <summary>
        /// Null until the cdn answered or the defaults were set, and again after a server change.
        /// </summary>
        public static List<CdnServiceForService> Services { get; set; }
        public static Dictionary<string, string> Config { get; set; }

        public static class ServiceTypes
        {
            public const string RalrotecApi = "ralrotec_api";
            public const string RalrotecPanel = "ralrotec_panel";
            public const string RalrotecMonitor = "ralrotec_monitor";
            public const string RalrotecStorage = "ralrotec_storage";
            public const string RalrotecCdnPanel = "ralrotec_cdn_panel";
            public const string RalrotecReport = "ralrotec_report";
            public const string RalrotecStore = "ralrotec_store";
            public const string TorlaVan = "torlavan";
        }

        /// <summary>
        /// LAN port → the service type proxied on it. 6245 (the api) keeps /ValviNex paths for the
        /// agent's own shared panel and installer; 6248 (the queue) is cached by QueueService;
        /// 6251 proxies health checks only; 6260 is the agent's own cdn.
        /// </summary>
        public static Dictionary<int, string> ProxyServicePortTypeDic { get; } = new Dictionary<int, string>
        {
            { 6241, ServiceTypes.RalrotecPanel },
            { 6242, ServiceTypes.RalrotecCdnPanel },
            { 6243, ServiceTypes.RalrotecStorage },
            { 6244, ServiceTypes.RalrotecMonitor },
            { 6245, ServiceTypes.RalrotecApi },
            { 6248, ServiceTypes.TorlaVan },
            { 6251, ServiceTypes.RalrotecReport },
            { 6252, ServiceTypes.RalrotecStore },
        };

        /// <summary>
        /// Lowercased "scheme://host:port" of a service → the hosts that serve it, when the cdn
        /// lists more than one address for the same service type (the first listed is the main).
        /// </summary>
        public static Dictionary<string, List<string>> HighAvailabilityHostsDic
        {
            get
            {
                var hostsDic = new Dictionary<string, List<string>>();
                foreach (var group in (Services ?? new List<CdnServiceForService>()).Where(f => Uri.IsWellFormedUriString(f.Path, UriKind.Absolute)).GroupBy(f => f.Type))
                {
                    var hosts = group.Select(f => new Uri(f.Path).Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (hosts.Count < 2)
                    {
                        continue;
                    }
                    foreach (var service in group)
                    {
                        hostsDic.TryAdd(new Uri(service.Path).GetLeftPart(UriPartial.Authority).ToLower(), hosts.ToList());
                    }
                }
                return hostsDic;
            }
        }

        /// <summary>
        /// Path of the first service of that type, or null when the cdn lists none.
        /// </summary>
        public static string GetServicePath(string type)
        {
            return Services?.FirstOrDefault(f => f.Type == type)?.Path;
        }

        /// <summary>
        /// The services as seen through this agent: a copy of each listed service whose path points
        /// at this agent's proxy port for its type on the host the caller reached; services with no
        /// proxy port keep their own path. Callers may change the copies.
        /// </summary>
        public static List<CdnServiceForService> GetElpyAgentProxyServices(HttpContext httpContext)
        {
            var host = httpContext.Request.Host.Host;
            var services = new List<CdnServiceForService>();
            foreach (var service in Services ?? new List<CdnServiceForService>())
            {
                var port = ProxyServicePortTypeDic.FirstOrDefault(f => f.Value == service.Type).Key;
                services.Add(new CdnServiceForService
                {
                    Id = service.Id,
                    Type = service.Type,
                    Name = service.Name,
                    Path = port == 0 ? service.Path : $"http://{host}:{port}/",
                });
            }
            return services;
        }
    }

    public class CdnServiceForService
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The answer of Api/v1/Agent/Config/, from the cloud's cdn or from a leading agent's own
    /// (CdnController): the services under "data" and a version map under "version".
    /// </summary>
    public class CdnServiceConfigApi
    {
        [JsonProperty("data")]
        public List<CdnServiceForService> Services { get; set; }

        [JsonProperty("version")]
        public Dictionary<string, string> Config { get; set; }
    }
}
