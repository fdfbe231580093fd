/*
 * Forwards requests that arrive on a band of local ports to upstream services and returns their
 * responses; any other request goes on to the rest of the pipeline. InvokeAsync first decides
 * redirects on port 6260 and then rewrites two local paths. It then asks ShouldProxy for a
 * destination, which Cdn supplies according to the request port. Proxied requests lose any /eap/
 * segment; on port 6248 they are also matched against four queue API routes, and each matched kind
 * is serialized by its own static lock around ProxyRequestAsync. ProxyRequestAsync lets
 * QueueService answer or post-process port 6248 traffic, relays WebSockets in both directions, and
 * otherwise buffers, forwards and streams back the request, rewriting setting.js on the way.
 */
using ValviNex.Helpers;
using Microsoft.AspNetCore.Http;

namespace ValviNex.Services
{
    public class ProxyMiddleware
    {
        /// <summary>
        /// Called only when ShouldProxy declines a request; redirected, refused and proxied
        /// requests end in this middleware.
        /// </summary>
        private readonly RequestDelegate _next;
        /// <summary>
        /// On port 6248 this service may answer a request before it is sent upstream, or handle the
        /// upstream response itself.
        /// </summary>
        private readonly QueueService _queueService;
        /// <summary>
        /// When this service is ready and active, port 6248 traffic is not proxied and falls
        /// through to the pipeline.
        /// </summary>
        private readonly QueueLocalService _queueLocalService;
        /// <summary>
        /// IsBeingProxied decides the redirect answers on port 6260 and which client sends proxied
        /// requests.
        /// </summary>
        private readonly AppStaticsService _appStaticsService;
        private readonly Microsoft.Extensions.Logging.ILogger<ProxyMiddleware> _logger;
        /// <summary>
        /// Used for WebSocket upgrade probes and for plain requests while this instance is being
        /// proxied.
        /// </summary>
        private readonly HttpClient _httpClient;
        // HighAvailabilityClient for failover support
        private readonly HighAvailabilityClient _highAvailabilityHttpClient;

        // Lock for proxy request
        private static readonly SemaphoreSlim AnnounceFileRequestLock = new(1, 1);
        /// <summary>
        /// There is one lock per queue route kind. Because the locks are static, every instance
        /// shares them, so at most one request of each kind is in flight at a time, while requests
        /// of different kinds run in parallel.
        /// </summary>
        private static readonly SemaphoreSlim AnnounceRequestLock = new(1, 1);
        private static readonly SemaphoreSlim DisplayRequestLock = new(1, 1);
        private static readonly SemaphoreSlim DepartmentRequestLock = new(1, 1);
        /// <summary>
        /// Holds the last x-agent-queue-local value read from an upstream port 6248 response:
        /// "true", "false" or null. It lives on the instance, so it carries across requests and is
        /// echoed on later port 6248 responses.
        /// </summary>
        private string? _qmsServerLocalHeaderValue = null;

        public ProxyMiddleware(
            RequestDelegate next,
            QueueService queueService,
            QueueLocalService queueLocalService,
            AppStaticsService appStaticsService,
            IHttpClientFactory httpClientFactory,
            Microsoft.Extensions.Logging.ILogger<ProxyMiddleware> logger,
            HighAvailabilityClient client
            )
        {
            _next = next;
            _queueService = queueService;
            _queueLocalService = queueLocalService;
            _appStaticsService = appStaticsService;
            _logger = logger;
            _highAvailabilityHttpClient = client;
            //Http Proxy
            // Create HttpClient instance once per middleware instance using IHttpClientFactory
            _httpClient = httpClientFactory.CreateClient("ProxyClient");

        }

        /// <summary>
        /// The order of steps matters. Redirects are decided on the original path, the rewritten
        /// path is what ShouldProxy and the route patterns see, and locks are taken only after a
        /// proxy destination is known.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            // Without a request path nothing is done, and the next middleware is not called
            // either.
            if (context?.Request?.Path == null)
            {
                return;
            }

            // Kept as a string because the /eap/ stripping below works on this copy.
            var currentPath = context.Request.Path.Value;

            // Check if redirect is needed
            if (ShouldRedirectUrl(context, out var newUrl))
            {
                // A null or blank target from ShouldRedirectUrl means the URL is refused with 404
                // instead of redirected.
                if (!string.IsNullOrWhiteSpace(newUrl))
                    context.Response.Redirect(newUrl);
                else context.Response.StatusCode = 404;
                return;
            }

            // Check if URL needs to be modified for internal rewriting
            if (ShouldModifyUrl(context, out var modifiedUrl))
            {
                // Both the local copy and the request path take the new value, e.g.
                // /Api/v1/App/Agent/x becomes /ValviNex/Installer/Info.
                currentPath = modifiedUrl;
                context.Request.Path = new PathString(modifiedUrl);
            }

            // url receives the upstream base address taken from a Cdn service Path; the request
            // path is appended to it later.
            if (ShouldProxy(context, out var url))
            {
                // Every /eap/ segment is removed together with the segment that follows it, e.g.
                // /eap/abc/Api/v1/Display/k/5 becomes /Api/v1/Display/k/5. The pattern is
                // case-sensitive.
                var pattern = @"/eap/[^/]*";
                context.Request.Path = new PathString(System.Text.RegularExpressions.Regex.Replace(currentPath, pattern, string.Empty));

                // These stay null on other ports; ProxyRequestAsync and the finally block allow
                // for that.
                System.Text.RegularExpressions.Match displayMatch = null;
                System.Text.RegularExpressions.Match announceMatch = null;
                System.Text.RegularExpressions.Match announceFileMatch = null;
                System.Text.RegularExpressions.Match departmentMatch = null;

                // Only port 6248 requests are matched against the queue routes and serialized.
                if (GetRequestPortFromContext(context) == 6248)
                {
                    var path = context.Request.Path.ToString();
                    // Each pattern ignores case and allows one trailing slash, e.g.
                    // /Api/v1/Department/key1/7 gives apiKey key1 and id 7.
                    departmentMatch = System.Text.RegularExpressions.Regex.Match(path, @"^/Api/v1/Department/(?<apiKey>[^/]+)/(?<id>[^/]+)/?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    displayMatch = System.Text.RegularExpressions.Regex.Match(path, @"^/Api/v1/Display/(?<apiKey>[^/]+)/(?<id>[^/]+)/?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    announceMatch = System.Text.RegularExpressions.Regex.Match(path, @"^/Api/v1/Ticket/Announce/(?<apiKey>[^/]+)/(?<id>[^/]+)/(?<lastAnnounceId>[^/]+)/?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // A file path also matches the announce pattern, e.g.
                    // /Api/v1/Ticket/Announce/File/k/h gives apiKey File, id k, lastAnnounceId h.
                    // For that reason announceFileMatch is tested before announceMatch here and in
                    // the finally block.
                    announceFileMatch = System.Text.RegularExpressions.Regex.Match(path, @"^/Api/v1/Ticket/Announce/File/(?<apiKey>[^/]+)/(?<hash>[^/]+)/?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // At most one lock is taken, by the first matching route in this order;
                    // requests that match no route run without a lock.
                    if (departmentMatch.Success) await DepartmentRequestLock.WaitAsync();
                    else if (displayMatch.Success) await DisplayRequestLock.WaitAsync();
                    else if (announceFileMatch.Success) await AnnounceFileRequestLock.WaitAsync();
                    else if (announceMatch.Success) await AnnounceRequestLock.WaitAsync();
                }

                try
                {
                    // Exposes the chosen upstream base address to the client as a response header.
                    context.Response.Headers["x-agent-proxy"] = url;
                    await ProxyRequestAsync(context, url, departmentMatch, displayMatch, announceMatch, announceFileMatch);
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed; the client gets whatever status and body
                    // were already set.
                    _logger.LogError(ex, "ProxyMiddleware: " + url);
                }
                finally
                {
                    // Only the lock this request took is released; another request may hold the others.
                    if (departmentMatch != null && departmentMatch.Success) DepartmentRequestLock.Release();
                    else if (displayMatch != null && displayMatch.Success) DisplayRequestLock.Release();
                    else if (announceFileMatch != null && announceFileMatch.Success) AnnounceFileRequestLock.Release();
                    else if (announceMatch != null && announceMatch.Success) AnnounceRequestLock.Release();
                }
            }
            else
            {
                // Requests that are not proxied, including port 6248 requests served locally,
                // continue down the pipeline.
                await _next(context);
            }
        }

        /// <summary>
        /// Returns true with destinationHost set to the upstream base address, or false with it
        /// null. The rules apply in order: port 6245 with a /ValviNex path stays local; ports
        /// outside 6240 to 6259 stay local; on 6251 only the healthcheckout telemetry path is
        /// proxied; on 6248 an active local queue service wins; finally, the port must map to a Cdn
        /// type that has a service.
        /// </summary>
        bool ShouldProxy(HttpContext context, out string? destinationHost)
        {
            destinationHost = null;
            int requestPort = GetRequestPortFromContext(context);
            var path = context.Request.Path.Value;
            // A substring test, so the match can sit anywhere in the path and in any case.
            bool isHealthCheckUrl = path != null && path.Contains("api/v1/telemetry/healthcheckout", StringComparison.OrdinalIgnoreCase);


            if (requestPort == 6245 && path != null && path.StartsWith("/ValviNex", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Covers 6240 to 6259 inclusive, so port 6260 is never proxied.
            if (!(requestPort >= 6240 && requestPort < 6260)) return false;
            if (requestPort == 6251 && !isHealthCheckUrl) return false;

            if (requestPort == 6248)
            {
                // The header tells the client whether the local queue service handled the request.
                if (_queueLocalService.IsReadyAndActive)
                {
                    context.Response.Headers["x-agent-queue-local"] = "true";
                    return false;
                }
                context.Response.Headers["x-agent-queue-local"] = "false";
            }

            // A port without an entry in this map stays local even inside the range.
            if (!Cdn.ProxyServicePortTypeDic.TryGetValue(requestPort, out var type)) return false;

            // The first service of the type is used; other services of the same type are ignored
            // here.
            var server = Cdn.Services.FirstOrDefault(f => f.Type == type);

            if (server == null) return false;

            destinationHost = server.Path;

            // server.Path must be an absolute URI, or this constructor throws out of InvokeAsync
            // before any lock is taken.
            var uri = new Uri(destinationHost);
            // A destination equal to this host and port would send the request back into this
            // middleware, so it is handled locally instead.
            if (uri.Host.Equals(context.Request.Host.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == requestPort)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps two fixed path prefixes, matched ignoring case, onto internal /ValviNex routes; any
        /// other path leaves newUrl null and returns false.
        /// </summary>
        bool ShouldModifyUrl(HttpContext context, out string newUrl)
        {
            var currentPath = context.Request.Path.Value;
            if (currentPath == null)
            {
                newUrl = null;
                return false;
            }

            if (currentPath.StartsWith("/ValviNex/panel.ralrotec.live.json", StringComparison.OrdinalIgnoreCase))
            {
                newUrl = "/ValviNex/Panel/Info";
                return true;
            }

            if (currentPath.StartsWith("/Api/v1/App/Agent", StringComparison.OrdinalIgnoreCase))
            {
                newUrl = "/ValviNex/Installer/Info";
                return true;
            }

            newUrl = null;
            return false;
        }

        /// <summary>
        /// Acts only on port 6260. It returns true with a target to redirect, true with null to
        /// have InvokeAsync answer 404, or false to continue. Example: GET / goes to /agent.html
        /// unless the instance is being proxied, in which case it gets 404. /agent and /agent.html
        /// also get 404 while proxied and are served normally otherwise.
        /// </summary>
        bool ShouldRedirectUrl(HttpContext context, out string? newUrl)
        {
            var requestPort = GetRequestPortFromContext(context);
            // Lower-cased so that the comparisons below ignore case.
            var currentPath = context.Request.Path.Value?.ToLower();

            if (requestPort == 6260)
            {
                if (string.IsNullOrWhiteSpace(currentPath) || currentPath == "/")
                {
                    // Blocks on the async check because this method is synchronous.
                    if (!_appStaticsService.IsBeingProxied().GetAwaiter().GetResult())
                    {
                        newUrl = "/agent.html";
                        return true;
                    }
                    else
                    {
                        newUrl = null;
                        return true;
                    }
                }

                if (currentPath == "/agent" || currentPath == "/agent.html")
                {
                    if (_appStaticsService.IsBeingProxied().GetAwaiter().GetResult())
                    {
                        newUrl = null;
                        return true;
                    }
                }
            }

            newUrl = null;
            return false;
        }

        /// <summary>
        /// The method has three paths. On port 6248 QueueService may answer first. WebSocket
        /// requests are relayed frame by frame. All other requests are buffered, forwarded with
        /// their headers copied, and streamed back. The match arguments are null off port 6248 and
        /// are passed to QueueService unchanged.
        /// </summary>
        private async Task ProxyRequestAsync(HttpContext context, string proxyUrl, System.Text.RegularExpressions.Match departmentMatch, System.Text.RegularExpressions.Match displayMatch, System.Text.RegularExpressions.Match announceMatch, System.Text.RegularExpressions.Match announceFileMatch)
        {
            if (GetRequestPortFromContext(context) == 6248)
            {
                // Marks every port 6248 response as proxied and replays the queue-local flag
                // learned from the previous upstream response.
                context.Response.Headers["x-agent-queue-proxy"] = "true";
                if (_qmsServerLocalHeaderValue != null)
                    context.Response.Headers["x-agent-queue-local"] = _qmsServerLocalHeaderValue;

                // True means QueueService has produced the response, so nothing is sent upstream.
                if (await _queueService.ProcessQueueProxyRequestAsync(context, departmentMatch, displayMatch, announceMatch, announceFileMatch))
                    return;
            }

            if (context.WebSockets.IsWebSocketRequest)
            {
                // Builds the target for the upgrade probe: the proxy base with the request path
                // and query, keeping the base scheme.
                var targetUri = new UriBuilder(proxyUrl)
                {
                    Scheme = new Uri(proxyUrl).Scheme,
                    Path = context.Request.Path,
                    Query = context.Request.QueryString.ToString()
                }.Uri;

                // The probe runs only when an Upgrade header is present; without one, the client
                // socket is accepted straight away.
                if (context.Request.Headers.ContainsKey("Upgrade"))
                    using (var upgradeRequestMessage = new HttpRequestMessage(HttpMethod.Get, targetUri))
                    {
                        // Only the handshake headers are forwarded in the probe.
                        foreach (var header in context.Request.Headers)
                            if (header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
                                header.Key.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) ||
                                header.Key.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase))
                                upgradeRequestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());

                        // The port is kept in Host only when it is not the scheme default, e.g.
                        // host:6241, but a plain host for port 80 over http.
                        upgradeRequestMessage.Headers.Host = targetUri.IsDefaultPort ? targetUri.Host : $"{targetUri.Host}:{targetUri.Port}";

                        try
                        {
                            // Reading headers only is enough to see whether upstream answers 101;
                            // the probe response is disposed afterwards.
                            using (var upgradeResponse = await _httpClient.SendAsync(upgradeRequestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted))
                            {
                                // Any answer other than 101 is passed to the client as its status,
                                // and the client socket is never accepted.
                                if (upgradeResponse.StatusCode != System.Net.HttpStatusCode.SwitchingProtocols)
                                {
                                    context.Response.StatusCode = (int)upgradeResponse.StatusCode;
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Writing may fail once the response has started, so that error is
                            // ignored.
                            context.Response.StatusCode = 500;
                            try { await context.Response.WriteAsync("ProxyRequestAsync Upgrade: " + ex.Message); } catch { }
                            return;
                        }
                    }

                {
                    var targetWsUri = new UriBuilder(proxyUrl.Replace("localhost", "127.0.0.1", StringComparison.OrdinalIgnoreCase))
                    {
                        Scheme = proxyUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
                        Path = context.Request.Path,
                        Query = context.Request.QueryString.ToString()
                    }.Uri;

                    // Accepting sends 101 to the client; both sockets are disposed when the relay
                    // ends.
                    using (var serverWebSocket = await context.WebSockets.AcceptWebSocketAsync())
                    using (var clientWebSocket = new System.Net.WebSockets.ClientWebSocket())
                    {
                        try
                        {
                            // Sets Host to the upstream host, with the port only when it is not
                            // the default; any exception from setting it is ignored.
                            clientWebSocket.Options.SetRequestHeader("Host", targetWsUri.IsDefaultPort ? targetWsUri.Host : $"{targetWsUri.Host}:{targetWsUri.Port}");
                        }
                        catch { }

                        try
                        {
                            await clientWebSocket.ConnectAsync(targetWsUri, context.RequestAborted);
                        }
                        catch (Exception)
                        {
                            // The client's socket is already accepted (status 101 sent), so it is
                            // closed rather than answered with a status.
                            try { await serverWebSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.EndpointUnavailable, "ProxyRequestAsync serverWebSocket.ConnectAsync", CancellationToken.None); } catch { }
                            return;
                        }

                        // Runs one relay per direction; each one ends on a close frame, on
                        // cancellation or on an error.
                        var tasks = new[]
                        {
                            RelayWebSocketAsync(clientWebSocket, serverWebSocket, context.RequestAborted),
                            RelayWebSocketAsync(serverWebSocket, clientWebSocket, context.RequestAborted)
                        };

                        // Waits until both directions have stopped before the sockets are
                        // disposed.
                        await Task.WhenAll(tasks);
                    }
                }

                return;
            }

            // Buffering lets the body be read here and then rewound, so later code can read it
            // again.
            context.Request.EnableBuffering();

            // Holds a copy of the body, which becomes the upstream request content.
            var memoryStream = new MemoryStream();

            await context.Request.Body.CopyToAsync(memoryStream);
            memoryStream.Seek(0, SeekOrigin.Begin);
            context.Request.Body.Seek(0, SeekOrigin.Begin);

            // Base address, path and query are joined by Flurl into the full upstream URL.
            var url = Flurl.Url.Combine(proxyUrl, context.Request.Path, context.Request.QueryString.ToString());

            using var requestMessage = new HttpRequestMessage
            {
                Method = new HttpMethod(context.Request.Method),
                RequestUri = new Uri(url),
                Content = new StreamContent(memoryStream)
            };

            var remoteIpAddress = context.Connection?.RemoteIpAddress;
            string? currentProxyRemoteIp = string.Empty;
            if (remoteIpAddress == null) currentProxyRemoteIp = string.Empty;
            else if (System.Net.IPAddress.IsLoopback(remoteIpAddress)) currentProxyRemoteIp = "127.0.0.1";
            else if (remoteIpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && remoteIpAddress.IsIPv4MappedToIPv6) currentProxyRemoteIp = remoteIpAddress.MapToIPv4().ToString();
            else currentProxyRemoteIp = remoteIpAddress.ToString();

            // Handle X-Forwarded-For header
            if (remoteIpAddress != null && !string.IsNullOrEmpty(currentProxyRemoteIp) && !System.Net.IPAddress.IsLoopback(remoteIpAddress))
            {
                // Loopback clients are not recorded. When a value is already present, the client
                // address is put in front of it, separated by a comma and a space.
                if (requestMessage.Headers.TryGetValues("X-Forwarded-For", out IEnumerable<string> existingHeader))
                {
                    var incomingXff = string.Join(", ", existingHeader); // Join multiple values if present
                    requestMessage.Headers.Remove("X-Forwarded-For");
                    requestMessage.Headers.Add("X-Forwarded-For", $"{currentProxyRemoteIp}, {incomingXff}");
                }
                else
                {
                    requestMessage.Headers.Add("X-Forwarded-For", currentProxyRemoteIp);
                }
            }

            // Upgrade, Connection and Sec-WebSocket headers are dropped. Headers the request
            // collection rejects, such as Content-Type, are placed on the content instead.
            foreach (var header in context.Request.Headers)
            {
                if (!header.Key.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase) &&
                header.Key.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase) == false)
                    if (!requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                        requestMessage.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            var proxyUri = new Uri(proxyUrl);
            // Replaces the copied client Host with the upstream host, adding the port only when it
            // is not the default.
            requestMessage.Headers.Host = proxyUri.IsDefaultPort ? proxyUri.Host : $"{proxyUri.Host}:{proxyUri.Port}";

            // Stays null if sending throws; the catch returns before the value is used.
            HttpResponseMessage response = null;
            try
            {
                //Use HighAvailabilityClient in failover mode
                if (!await _appStaticsService.IsBeingProxied())
                {
                    // لیدر: Use IHttpClientFactory's HighAvailabilityClient
                    response = await _highAvailabilityHttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
                }
                else
                {
                    // فالور: ‎Use IHttpClientFactory's HttpClient directly
                    response = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
                }

                // Port 6248 bodies are read fully into memory so that the content can be read by
                // QueueService and still be copied to the client; the original content headers are
                // carried over.
                if (GetRequestPortFromContext(context) == 6248 && response.Content != null)
                {
                    var originalContent = await response.Content.ReadAsByteArrayAsync();
                    var newContent = new ByteArrayContent(originalContent); // Create new content from buffer
                    // Copy headers from original to new content
                    foreach (var header in response.Content.Headers)
                    {
                        newContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    response.Content = newContent; // Assign new content back to response
                }
            }
            catch (Exception)
            {
                // Upstream failures become a 500 with a short text body; writing is silently
                // skipped if the response has already started.
                context.Response.StatusCode = 500;
                try
                {
                    _logger.LogError("ProxyRequestAsync : Exception Occured");
                    await context.Response.WriteAsync("ProxyRequestAsync : Exception Occured");
                }
                catch
                {

                }
                return;
            }

            // Disposes the upstream response when this method returns.
            using var responseMessage = response;
            context.Response.StatusCode = (int)response.StatusCode;
            // Response headers and content headers overwrite any client response headers with the
            // same name.
            foreach (var header in response.Headers)
                context.Response.Headers[header.Key] = System.Linq.Enumerable.ToArray(header.Value);

            foreach (var header in response.Content.Headers)
                context.Response.Headers[header.Key] = System.Linq.Enumerable.ToArray(header.Value);

            // Removed because the server frames the response body itself, and a copied chunked
            // header would conflict with that.
            context.Response.Headers.Remove("transfer-encoding");
            if (GetRequestPortFromContext(context) == 6248)
            {
                // Only the first value counts; any value other than true or false, or a missing
                // header, clears the stored flag.
                if (response.Headers.TryGetValues("x-agent-queue-local", out var headerValues))
                {
                    var valueList = headerValues.ToList();
                    if (valueList.Any())
                    {
                        if (string.Equals(valueList.First(), "true", StringComparison.OrdinalIgnoreCase))
                            _qmsServerLocalHeaderValue = "true";
                        else if (string.Equals(valueList.First(), "false", StringComparison.OrdinalIgnoreCase))
                            _qmsServerLocalHeaderValue = "false";
                        else
                            _qmsServerLocalHeaderValue = null;
                    }
                }
                else
                {
                    _qmsServerLocalHeaderValue = null; // Ensure it's nullified if header is not present
                }

                // True means QueueService has written the response, so the body is not copied
                // here.
                if (await _queueService.ProcessQueueProxyResponseAsync(context, url, response, departmentMatch, displayMatch, announceMatch, announceFileMatch))
                    return;
            }

            // Paths ending in setting.js get their body rewritten; all other responses are
            // streamed back unchanged.
            if (context.Request.Path.Value?.EndsWith("setting.js", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                if (response.Content.Headers.ContentEncoding.Contains("gzip") ||
                    response.Content.Headers.ContentEncoding.Contains("br") ||
                    response.Content.Headers.ContentEncoding.Contains("deflate"))
                {
                    // The body is sent decompressed, so the copied encoding header has to go.
                    if (context.Response.Headers.ContainsKey("Content-Encoding"))
                        context.Response.Headers.Remove("Content-Encoding");
                }

                string modifyingContent = await GetDecompressedContentAsync(response);

                string updatingContent = System.Text.RegularExpressions.Regex.Replace(modifyingContent, @"(?<=\bcdn\s*:\s*"")[^""]*(?="")", "http://" + context.Request.Host.Host + ":6260", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                context.Response.ContentType = "application/javascript";
                var buffer = System.Text.Encoding.UTF8.GetBytes(updatingContent);
                // The length is counted in UTF-8 bytes, the encoding WriteAsync uses by default,
                // so it matches what is written.
                context.Response.Headers["Content-Length"] = buffer.Length.ToString();
                await context.Response.WriteAsync(updatingContent, context.RequestAborted);
            }
            else
                await response.Content.CopyToAsync(context.Response.Body);
        }

        /// <summary>
        /// Copies data from source to destination in chunks of up to 8192 bytes, forwarding each
        /// chunk's message type and end-of-message flag, so a larger message arrives as several
        /// frames of one message. A close frame is passed on with its status and ends the loop. On
        /// any error both sockets are closed with InternalServerError, and further errors are
        /// ignored.
        /// </summary>
        private static async Task RelayWebSocketAsync(System.Net.WebSockets.WebSocket source, System.Net.WebSockets.WebSocket destination, CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            try
            {
                // Stops when cancellation is requested or when the source leaves the Open state.
                while (!cancellationToken.IsCancellationRequested && source.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    var result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        await destination.CloseAsync(source.CloseStatus.Value, source.CloseStatusDescription, cancellationToken);
                        return;
                    }

                    await destination.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, cancellationToken);
                }
            }
            catch (Exception)
            {
                try
                {
                    await source.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.InternalServerError, "Connection error", cancellationToken);
                    await destination.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.InternalServerError, "Connection error", cancellationToken);
                }
                catch { }
            }
        }

        /// <summary>
        /// Picks one decoder by the first matching encoding, in the order gzip, deflate, br;
        /// without any of these the body is read as plain text. Only one layer of encoding is
        /// decoded.
        /// </summary>
        public static async Task<string> GetDecompressedContentAsync(HttpResponseMessage httpResponse)
        {
            var modifyingContent = string.Empty;
            if (httpResponse.Content.Headers.ContentEncoding.Contains("gzip"))
                using (var responseStream = await httpResponse.Content.ReadAsStreamAsync())
                using (var decompressionStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress))
                using (var reader = new StreamReader(decompressionStream))
                    modifyingContent = await reader.ReadToEndAsync();

            else if (httpResponse.Content.Headers.ContentEncoding.Contains("deflate"))
                using (var responseStream = await httpResponse.Content.ReadAsStreamAsync())
                using (var decompressionStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress))
                using (var reader = new StreamReader(decompressionStream))
                    modifyingContent = await reader.ReadToEndAsync();

            else if (httpResponse.Content.Headers.ContentEncoding.Contains("br"))
                using (var responseStream = await httpResponse.Content.ReadAsStreamAsync())
                using (var decompressionStream = new System.IO.Compression.BrotliStream(responseStream, System.IO.Compression.CompressionMode.Decompress))
                using (var reader = new StreamReader(decompressionStream))
                    modifyingContent = await reader.ReadToEndAsync();
            else modifyingContent = await httpResponse.Content.ReadAsStringAsync();

            return modifyingContent;
        }

        /// <summary>
        /// Uses the Host header port, or the scheme default when there is none, e.g. Host
        /// example:6248 gives 6248 and a plain https Host gives 443.
        /// </summary>
        public static int GetRequestPortFromContext(HttpContext context)
        {
            return context.Request.Host.Port ?? (context.Request.IsHttps ? 443 : 80);
        }
    }
}
