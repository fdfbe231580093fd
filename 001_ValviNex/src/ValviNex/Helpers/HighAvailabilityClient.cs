using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Microsoft.Extensions.Logging;



namespace ValviNex.Helpers;

public class HighAvailabilityClient
{
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly ILogger<HighAvailabilityClient> _logger;

	// Track active server status for each host
	private readonly ConcurrentDictionary<string, ServerStatus> _activeServers = new();
	private readonly object _serverStatusLock = new();

	public HighAvailabilityClient(IHttpClientFactory httpClientFactory, ILogger<HighAvailabilityClient> logger)
	{
		_httpClientFactory = httpClientFactory;
		_logger = logger;
	}

	public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request));

		if (request.RequestUri == null)
			throw new ArgumentException("Request URI cannot be null", nameof(request));

		List<string> highAvailabilityHosts = GetAvailabilityHosts(request);
		// Authorities with no mirror list take the single-host path, which retries once after 5
		// seconds.
		if (highAvailabilityHosts == null || highAvailabilityHosts.Count == 0)
		{
			return await SendSingleRequestAsync(request, completionOption, cancellationToken);
		}

		// The request's own host is put first so that index 0 is always the host the caller asked
		// for. That is what reverting to 0 returns to.
		if(!highAvailabilityHosts.Contains(request.RequestUri.Host))
		{
			// A copy, as the list is shared by every call for this authority.
			highAvailabilityHosts = highAvailabilityHosts.Prepend(request.RequestUri.Host).ToList();
		}

		// Get or initialize the server status for this host
		ServerStatus serverStatus;
		lock (_serverStatusLock)
		{
			serverStatus = _activeServers.GetOrAdd(request.RequestUri.GetLeftPart(System.UriPartial.Authority), _ => new ServerStatus()
			{
				CurrentServerIndex = 0,
				LastFailoverTime = DateTime.MinValue // Initialize to a time far in the past
			});
		}

		var random = new Random();
		// A new interval is drawn on every call instead of once per failover. With a mirror
		// active, a call reverts as soon as the time since failover reaches that call's draw. For
		// example, after 20 minutes a draw of 18 reverts and a draw of 40 does not.
		var minutes = random.Next(15, 61); // Random value between 15 and 60

		// Check if we need to revert to the primary server after the random interval
		if (serverStatus.CurrentServerIndex > 0 &&
			(DateTime.UtcNow - serverStatus.LastFailoverTime).TotalMinutes >= minutes)
		{
			_logger.LogInformation(
				$"Reverting to primary server for host: {{Host}} after {{Minutes}} minutes",
				request.RequestUri.Host, minutes);

			lock (_serverStatusLock)
			{
				serverStatus.CurrentServerIndex = 0;
			}
		}

		HttpResponseMessage lastResponse = null;
		Exception lastException = null;

		// Start with the current active server and then try others
		var startIndex = serverStatus.CurrentServerIndex;
		// Each host gets at most two attempts, the first try plus one retry after 3 seconds. With
		// N hosts, a full failure costs up to 2N sends.
		for (int i = 0; i < highAvailabilityHosts.Count; i++)
		{
			// Calculate the actual server index, wrapping around as needed
			var serverIndex = (startIndex + i) % highAvailabilityHosts.Count;
			var serverHost = highAvailabilityHosts[serverIndex];

			var retrys = 0;

			try
			{
				var retryPolicy = Policy
					.Handle<HttpRequestException>()
					.Or<TaskCanceledException>(_ => !cancellationToken.IsCancellationRequested) // Request timeout, not the caller's cancellation
					.Or<TimeoutException>()
					.OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.RequestTimeout)
					.WaitAndRetryAsync(
						1, // Number of retries per server before moving to next
						retryAttempt => TimeSpan.FromSeconds(3), // Constant backoff time
						onRetry: (outcome, timespan, retryCount, context) =>
						{
							retrys++;
							if (outcome.Exception != null)
							{
								_logger.LogWarning(
									"Attempt {RetryCount} failed for server {ServerUrl} with exception. Retrying after {Timespan}s",
									retryCount, serverHost, timespan.TotalSeconds);
							}
							else
							{
								_logger.LogWarning(
									"Attempt {RetryCount} failed for server {ServerUrl} with status code {StatusCode}. Retrying after {Timespan}s",
									retryCount, serverHost, outcome.Result?.StatusCode, timespan.TotalSeconds);
								outcome.Result?.Dispose();
							}
						});

				var response = await retryPolicy.ExecuteAsync(async () =>
				{
					var client = _httpClientFactory.CreateClient("HighAvailabilityClient");

					// We must use another instance of HttpRequestMessage for each retry because the request message cannot be re-used
					var cloneRequest = request;
					if (retrys != 0 || i != 0)
					{
						// The clone is built from the caller's request, whose RequestUri still
						// holds the original host. The next line sets the host, so the clone never
						// keeps the previous mirror's host.
						cloneRequest = await CloneHttpRequestMessageAsync(request);
					}

					// Create a new request with the current server's base URL
					var uriBuilder = new UriBuilder(cloneRequest.RequestUri)
					{
						Host = serverHost
					};

					cloneRequest.RequestUri = uriBuilder.Uri;

					return await client.SendAsync(cloneRequest, completionOption, cancellationToken);
				});

				// If success (not a server error), update the status if needed and return the response
				if ((int)response.StatusCode < 500 && response.StatusCode != HttpStatusCode.RequestTimeout)
				{
					// The failover time is reset only when the active index changes. A success on
					// the already-active mirror does not extend its stay.
					if (serverIndex != serverStatus.CurrentServerIndex)
					{
						lock (_serverStatusLock)
						{
							serverStatus.LastFailoverTime = DateTime.UtcNow;
							serverStatus.CurrentServerIndex = serverIndex;
						}

						_logger.LogInformation($"Switched to server {{ServerIndex}}, {{Server}} as active server for {{Host}}", serverIndex, highAvailabilityHosts[serverIndex],  request.RequestUri.Host);
					}

					return response;
				}

				// Store the response and continue to the next server
				lastResponse?.Dispose();
				lastResponse = response;
				_logger.LogWarning("Request to server {ServerIndex}, {Server}, failed with status {StatusCode}. Moving to next server.",serverIndex, highAvailabilityHosts[serverIndex], response.StatusCode);
			}
			catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
			{
				lastException = ex;
				_logger.LogError("Exception occurred when trying server {ServerIndex}, {Server}. Moving to next server.", serverIndex, highAvailabilityHosts[serverIndex]);
			}
		}

		// If we've tried all servers and none worked, update status to start from first server next time
		lock (_serverStatusLock)
		{
			serverStatus.LastFailoverTime = DateTime.UtcNow;
			serverStatus.CurrentServerIndex = 0; // Reset to start with primary next time
		}

		// All servers failed, return the last response or throw the last exception
		if (lastResponse != null)
		{
			_logger.LogError("All servers failed for {Host}. Returning last response with status {StatusCode}",
				request.RequestUri.Host, lastResponse.StatusCode);
			return lastResponse;
		}

		if (lastException != null)
		{
			_logger.LogError("All servers failed for {Host} with exceptions. Throwing last exception.",
				request.RequestUri.Host);
			// The rethrow discards the original stack trace. A cancellation by the caller's token
			// is not caught per host: it ends the call at once.
			throw lastException;
		}

		// This should never happen, but just in case
		throw new InvalidOperationException("All servers failed for " + request.RequestUri.Host + " and no response or exception was captured.");
	}

	private List<string> GetAvailabilityHosts(HttpRequestMessage request)
	{
		if (request == null || request.RequestUri == null)
		{
			return new List<string>();
		}

		// The dictionary lookup uses the lowercased scheme+authority. A missing entry gives null,
		// which sends the request down the single-host path.
		string currentHost = request.RequestUri.GetLeftPart(System.UriPartial.Authority).ToLower();
		return Cdn.HighAvailabilityHostsDic.GetValueOrDefault(currentHost);
	}

	private async Task<HttpResponseMessage> SendSingleRequestAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
	{
		var retrys = 0;

		// Primary retry policy for transient issues (if no alternative servers)
		var primaryPolicy = Policy
				.Handle<HttpRequestException>()
				.Or<TaskCanceledException>(_ => !cancellationToken.IsCancellationRequested) // Request timeout, not the caller's cancellation
				.Or<TimeoutException>()
				.OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.RequestTimeout)
				.WaitAndRetryAsync(
					1, // Number of retries
					retryAttempt => TimeSpan.FromSeconds(5), // Constant backoff time
					onRetry: (outcome, timespan, retryCount, context) =>
					{
						retrys++;
						if (outcome.Exception != null)
						{
							_logger.LogWarning(
								"Attempt {RetryCount} failed with exception. Retrying after {Timespan}s. {Url}",
								retryCount, timespan.TotalSeconds, request.RequestUri);
						}
						else
						{
							_logger.LogWarning(
								"Attempt {RetryCount} failed with status code {StatusCode}. Retrying after {Timespan}s. {Url}",
								retryCount, outcome.Result?.StatusCode, timespan.TotalSeconds, request.RequestUri);
							outcome.Result?.Dispose();
						}
					});

		var client = _httpClientFactory.CreateClient("HighAvailabilityClient");

		return await primaryPolicy.ExecuteAsync(async () =>
		{
			// First attempt or retry with fresh request
			var attemptRequest = request;

			// Only clone for retries, not the first attempt
			if (retrys != 0)
			{
				// Clone the request for retry
				attemptRequest = await CloneHttpRequestMessageAsync(request);
			}

			return await client.SendAsync(attemptRequest, completionOption, cancellationToken);
		});
	}

	// A helper method to clone requests for retry (needed for proper request bodies)
	public static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage request)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request));

		var clone = new HttpRequestMessage(request.Method, request.RequestUri)
		{
			Version = request.Version
		};

		// Copy request content safely
		if (request.Content != null)
		{
			var ms = new MemoryStream();
			try
			{
				// Reading the content may be impossible if it is a one-shot stream that was
				// already sent. In that case the error passes to the caller or to the retry
				// policy.
				await request.Content.CopyToAsync(ms).ConfigureAwait(false);
				ms.Position = 0;

				clone.Content = new StreamContent(ms);

				// Copy content headers
				foreach (var header in request.Content.Headers)
					clone.Content.Headers.Add(header.Key, header.Value);
			}
			catch (Exception)
			{
				ms.Dispose(); // Explicitly dispose stream if error occurs
				throw;
			}
		}

		// Copy headers safely
		foreach (var header in request.Headers)
			clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

		if(request.Options != null)
		{
			foreach (var item in request.Options)
				clone.Options.Set(new HttpRequestOptionsKey<object>(item.Key), item.Value);
		}

		return clone;
	}
}

/// <summary>
/// The fields are changed under the client's lock, but they are read without it, so readers can see
/// a stale pair.
/// </summary>
public class ServerStatus
{
	public int CurrentServerIndex { get; set; }
	public DateTime LastFailoverTime { get; set; }
}
