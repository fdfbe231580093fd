/*
 * Loads, holds, persists and refreshes a flat string-to-string settings map backed by config.json
 * in the current directory, with config_bck.json and config_tmp.json as fallbacks. LoadAppStates
 * fills AppStates from the static ConfigFileContent, reading the file through LoadConfigFileAsync
 * when needed. UpdateConfigsFromMainServerAsync fetches Api/v1/Agent/Config/ from either the "cdn"
 * or the "serverUrl" address and merges the reply into AppStates and the static Cdn helper, and
 * SaveAppStates writes AppStates back through a temp file. ConfigFileContent, ConfigFileLock and
 * Cdn are static and shared by every instance, while AppStates belongs to one instance and must be
 * loaded before the other methods can find their URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ValviNex.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ValviNex.Services
{
	public class AppStaticsService
	{
		/// <summary>
		/// Static, with a count of one, so only one SaveAppStates call across all instances touches
		/// the three config files at a time.
		/// </summary>
		private static readonly SemaphoreSlim ConfigFileLock = new SemaphoreSlim(1, 1);
		private readonly IServiceProvider _serviceProvider;
		private readonly IConfiguration _configuration;
		private readonly IHttpClientFactory _httpClientFactory;
		private readonly ILogger<AppStaticsService> _logger;
		/// <summary>
		/// Replaced wholesale by LoadAppStates on each load, so code holding a reference to the old
		/// dictionary will not see later loads.
		/// </summary>
		public Dictionary<string, string> AppStates = new Dictionary<string, string>();
		/// <summary>
		/// Raw text of config.json as last read; static, so one load serves every instance, and
		/// LoadAppStates only rereads the file when this is blank or a reload is requested.
		/// </summary>
		public static string ConfigFileContent { get; set; }
		public AppStaticsService(IServiceProvider serviceProvider, IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<AppStaticsService> logger)
		{
			_serviceProvider = serviceProvider;
			_configuration = configuration;
			_httpClientFactory = httpClientFactory;
			_logger = logger;

		}
		/// <summary>
		/// Returns the config text, or an empty string when no usable file exists; on success it
		/// also stores the text in ConfigFileContent.
		/// </summary>
		public static async Task<string> LoadConfigFileAsync()
		{
			string backupFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config_bck.json");
			string configFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config.json");
			string temFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config_tmp.json");

			// A missing config.json is restored from the backup first and the temp file second;
			// with neither present the method returns empty without touching ConfigFileContent.
			if (!System.IO.File.Exists(configFilePath))
			{
				if (System.IO.File.Exists(backupFilePath))
				{
					System.IO.File.Copy(backupFilePath, configFilePath, true);
				}
				else if (System.IO.File.Exists(temFilePath))
				{
					System.IO.File.Copy(temFilePath, configFilePath, true);
				}
				else
				{
					return string.Empty;
				}
			}

			ConfigFileContent = await System.IO.File.ReadAllTextAsync(configFilePath, System.Text.Encoding.UTF8, CancellationToken.None);
			// The only validity test is non-blank text starting with "{"; a file that fails it is
			// overwritten from the backup or temp file and reread without a second check.
			if (string.IsNullOrWhiteSpace(ConfigFileContent) || !ConfigFileContent.StartsWith("{"))
			{
				if (System.IO.File.Exists(backupFilePath))
				{
					System.IO.File.Copy(backupFilePath, configFilePath, true);
					ConfigFileContent = await System.IO.File.ReadAllTextAsync(configFilePath, System.Text.Encoding.UTF8, CancellationToken.None);
				}
				else if (System.IO.File.Exists(temFilePath))
				{
					System.IO.File.Copy(temFilePath, configFilePath, true);
					ConfigFileContent = await System.IO.File.ReadAllTextAsync(configFilePath, System.Text.Encoding.UTF8, CancellationToken.None);
				}
				else
				{
					return string.Empty;
				}
			}
			return ConfigFileContent;

		}
		/// <summary>
		/// Polls every 100 ms until AppStates holds at least one entry, then reports whether the
		/// "cdn" address uses port 6260.
		/// </summary>
		public async Task<bool> IsBeingProxied()
		{
			while (AppStates == null || AppStates.Count == 0)
			{
				await Task.Delay(100);
			}
			if (AppStates.ContainsKey("cdn"))
			{
				try
				{
					System.Uri cdnUri = new Uri(AppStates["cdn"]);
					if (cdnUri.Port == 6260)
					{
						return true;
					}
					return false;
				}
				catch
				{
				}
			}
			return false;
		}
		/// <summary>
		/// Deserializes ConfigFileContent into AppStates; if the text is still blank after loading,
		/// AppStates is left as it was.
		/// </summary>
		public async Task LoadAppStates(bool reloadConfigFile = false)
		{
			// The non-short-circuit | evaluates both operands, which here only reads a field and a
			// parameter, so the result matches ||.
			if (string.IsNullOrWhiteSpace(ConfigFileContent) | reloadConfigFile)
			{
				await LoadConfigFileAsync();
			}
			if (!string.IsNullOrWhiteSpace(ConfigFileContent))
			{
				AppStates = JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigFileContent);
				if (AppStates.ContainsKey("serverUrl") && !AppStates["serverUrl"].EndsWith("/"))
				{
					AppStates["serverUrl"] += "/";
				}
				if (AppStates.ContainsKey("cdn") && !AppStates["cdn"].EndsWith("/"))
				{
					AppStates["cdn"] += "/";
				}
			}
		}
		/// <summary>
		/// Returns the raw value of an IConfiguration key such as "Section:Key", or null when the
		/// section has neither a value nor children.
		/// </summary>
		public string GetAppSetting(string key)
		{
			var section = _configuration.GetSection(key);
			if (ConfigurationExtensions.Exists(section))
			{
				return section.Value;
			}
			return null;
		}
		/// <summary>
		/// Returns true only when config.json was written from a checked temp file. Empty states,
		/// bad serialization and exceptions all return false, and the exceptions are logged unless
		/// log is false.
		/// </summary>
		public async Task<bool> SaveAppStates(bool isServerChanged = false, bool log = true)
		{
			// The lock is released by hand just before every return, including the catch path, so
			// any new exit added here must release it too.
			await ConfigFileLock.WaitAsync();

			string backupFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config_bck.json");
			string temFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config_tmp.json");
			string configFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config.json");
			try
			{
				// An empty map is never written, so a failed load cannot blank out config.json.
				if (this.AppStates == null || this.AppStates.Count == 0)
				{
					ConfigFileLock.Release();
					return false;
				}
				// Dropping these server-derived keys and clearing Cdn.Services and Cdn.Config
				// makes the next UpdateConfigsFromMainServerAsync rebuild them from scratch
				// instead of reusing the cached "cdnResponse".
				if (isServerChanged)
				{
					if (AppStates.ContainsKey("cdnResponse"))
					{
						AppStates.Remove("cdnResponse");
					}
					if (AppStates.ContainsKey("storageServer"))
					{
						AppStates.Remove("storageServer");
					}
					if (AppStates.ContainsKey("monitorServer"))
					{
						AppStates.Remove("monitorServer");
					}
					if (AppStates.ContainsKey("serverUrl"))
					{
						AppStates.Remove("serverUrl");
					}
					if (AppStates.ContainsKey("frontEndUrl"))
					{
						AppStates.Remove("frontEndUrl");
					}
					if (AppStates.ContainsKey("reportServer"))
					{
						AppStates.Remove("reportServer");
					}
					if (AppStates.ContainsKey("ralrotecCdnPanel"))
					{
						AppStates.Remove("ralrotecCdnPanel");
					}
					Cdn.Services = null;
					Cdn.Config = null;
				}
				// The same "starts with {" check used when loading is applied before anything is
				// written.
				string configFileContent = JsonConvert.SerializeObject(this.AppStates);

				if (string.IsNullOrWhiteSpace(configFileContent) || !configFileContent.StartsWith("{"))
				{
					ConfigFileLock.Release();
					return false;
				}

				// ایجاد فایل موقت
				if (System.IO.File.Exists(temFilePath))
				{
					System.IO.File.Delete(temFilePath);
				}
				using (System.IO.FileStream fs = System.IO.File.Open(temFilePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None))
				using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs))
				{
					// Truncating keeps leftover bytes out if a file still exists at the temp path
					// after the delete above.
					fs.SetLength(0);
					writer.Write(configFileContent);
				}

				// بررسی صحت فایل موقت
				if (System.IO.File.Exists(temFilePath))
				{
					// Reading the temp file back before it replaces config.json means a bad write
					// leaves the current config in place.
					string tempContent = await System.IO.File.ReadAllTextAsync(temFilePath);
					if (!string.IsNullOrWhiteSpace(tempContent) && tempContent.StartsWith("{"))
					{
						// حذف فایل بک‌آپ پیشین
						if (System.IO.File.Exists(backupFilePath))
						{
							System.IO.File.Delete(backupFilePath);
						}

						// جایگزینی فایل اصلی با فایل موقت
						if (System.IO.File.Exists(configFilePath))
						{
							// File.Replace moves the temp file into config.json, removes the temp
							// file, and keeps the previous config.json as config_bck.json, so one
							// recovery copy always reflects the last good save.
							System.IO.File.Replace(temFilePath, configFilePath, backupFilePath);
						}
						else
						{
							// Copying instead of replacing leaves config_tmp.json in place, where
							// LoadConfigFileAsync can still fall back to it.
							System.IO.File.Copy(temFilePath, configFilePath, true);
						}

						ConfigFileLock.Release();
						return true;
					}
					else
					{
						// فایل موقت نامعتبر، فایل اصلی دست نخورده می‌ماند
						ConfigFileLock.Release();
						return false;
					}
				}

				ConfigFileLock.Release();
				return false;
			}
			catch (System.Exception ex)
			{
				if (log) _logger.LogError(ex, "SaveAppStates");
				ConfigFileLock.Release();
				return false;
			}

		}
		/// <summary>
		/// Refreshes service addresses from the "cdn" server when that key exists, otherwise from
		/// "serverUrl"; the second path may add "cdn" and then call this method again, which takes
		/// the first path and does not recurse further.
		/// </summary>
		public async Task UpdateConfigsFromMainServerAsync()
		{

			// Restores the Cdn service list from the last saved reply so addresses are available
			// before, or without, a successful request.
			if (AppStates.ContainsKey("cdnResponse"))
			{
				try
				{
					CdnServiceConfigApi cdnServiceApi = JsonConvert.DeserializeObject<CdnServiceConfigApi>(AppStates["cdnResponse"]);
					Cdn.Services = cdnServiceApi.Services;
					Cdn.Config = cdnServiceApi.Config;
				}
				catch (System.Exception ex)
				{
					_logger.LogError(ex, "AppStates[cdnResponse] DeserializeObject");
				}

			}

			if (ValviNex.Helpers.Cdn.Services == null || ValviNex.Helpers.Cdn.Services.Count == 0)
			{
				ValviNex.Helpers.Cdn.Services = new List<CdnServiceForService>
					{
						new CdnServiceForService
						{
							Id="3f07ebb8-c53d-4be6-930d-a528e15bf695",
							Type =  "ralrotec_api",
							Path = AppStates.ContainsKey("serverUrl") ?AppStates["serverUrl"]:"https://127.0.0.1:6263/",
							Name = "ralrotec_api",
						},
						new CdnServiceForService
						{
						Id="9618a3f6-28b2-4be1-8c58-44848f6990a6",
							Type =  "ralrotec_monitor",
							Path = AppStates.ContainsKey("monitorServer")? AppStates["monitorServer"]:"https://127.0.0.1:6263/",
							Name = "ralrotec_monitor",
						},
						new CdnServiceForService
						{
							Id="f5ac33af-dd73-491a-a4fc-3bc7eed3c895",
							Type =  "ralrotec_report",
							Path = AppStates.ContainsKey("reportServer")? AppStates["reportServer"]:"https://127.0.0.1:6263/",
							Name = "ralrotec_report",
						},
						new CdnServiceForService
						{
							Id="67fd9702-25d9-46e4-a6c1-d6dc3b396143",
							Type =  "ralrotec_storage",
							Path =AppStates.ContainsKey("storageServer")? AppStates["storageServer"]:"https://127.0.0.1:6263/",
							Name = "ralrotec_storage",
						},
						new CdnServiceForService
						{
							Id="290b0a80-a252-4928-a133-1affb49c9328",
							Type =  "ralrotec_panel",
							Path = AppStates.ContainsKey("frontEndUrl")?AppStates["frontEndUrl"]:"https://127.0.0.1:6263/",
							Name = "ralrotec_panel",
						}
					};
			}
			if (AppStates.ContainsKey("cdn"))
			{
				System.Net.Http.HttpClient client = _httpClientFactory.CreateClient("AgentClient");
				string url = AppStates["cdn"];
				if (!url.EndsWith("/"))
				{
					url += "/";
				}
				System.Uri uri = new Uri(url);
				client.BaseAddress = uri;
				try
				{
					// The date header is forwarded before the status check, so even a failed
					// response can set the clock unless "timeSync" is "false" in any letter case.
					System.Net.Http.HttpResponseMessage response = await client.GetAsync($"Api/v1/Agent/Config/");
					if (!(AppStates.TryGetValue("timeSync", out var timeSyncValue) &&
						  string.Equals(timeSyncValue, "false", StringComparison.OrdinalIgnoreCase)))
					{
						// Non-blocking read: try-get then background Task.Run for pipe writing
						if (response.Headers.TryGetValues("x-server-date", out var dateValues))
						{
							var dateValue = dateValues.FirstOrDefault();
							if (!string.IsNullOrWhiteSpace(dateValue))
							{
								SendServerDateToPipe(dateValue);
							}
						}
					}
					// A non-success status returns without changing AppStates or saving; only
					// transport or parsing exceptions reach the log below.
					if (response.IsSuccessStatusCode)
					{
						string responseBody = await response.Content.ReadAsStringAsync();

						CdnServiceConfigApi configApi = JsonConvert.DeserializeObject<CdnServiceConfigApi>(responseBody);
						Cdn.Services = configApi.Services;
						Cdn.Config = configApi.Config;
						// Each service path found in the reply overwrites its AppStates key, with
						// the API and panel paths written to both the main and the backup keys.
						if (Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi) != null)
						{
							if (AppStates.ContainsKey("backupServerUrl"))
							{
								AppStates["backupServerUrl"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi);
							}
							else
							{
								AppStates.Add("backupServerUrl", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi));
							}

							if (AppStates.ContainsKey("serverUrl"))
							{
								AppStates["serverUrl"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi);
							}
							else
							{
								AppStates.Add("serverUrl", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi));
							}
						}
						if (Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecPanel) != null)
						{
							if (AppStates.ContainsKey("backupFrontEndUrl"))
							{
								AppStates["backupFrontEndUrl"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecPanel);
							}
							else
							{
								AppStates.Add("backupFrontEndUrl", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecPanel));
							}

							if (AppStates.ContainsKey("frontEndUrl"))
							{
								AppStates["frontEndUrl"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecPanel);
							}
							else
							{
								AppStates.Add("frontEndUrl", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecPanel));
							}
						}
						if (Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecMonitor) != null)
						{
							if (AppStates.ContainsKey("monitorServer"))
							{
								AppStates["monitorServer"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecMonitor);
							}
							else
							{
								AppStates.Add("monitorServer", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecMonitor));
							}
						}
						if (Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecStorage) != null)
						{
							if (AppStates.ContainsKey("storageServer"))
							{
								AppStates["storageServer"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecStorage);
							}
							else
							{
								AppStates.Add("storageServer", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecStorage));
							}

						}
						if (Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecCdnPanel) != null)
						{
							if (AppStates.ContainsKey("ralrotecCdnPanel"))
							{
								AppStates["ralrotecCdnPanel"] = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecCdnPanel);
							}
							else
							{
								AppStates.Add("ralrotecCdnPanel", Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecCdnPanel));
							}

						}

						// Also stores every service under its Type, for example
						// AppStates["ralrotec_api"], adding a trailing slash to the path first.
						foreach (var item in ValviNex.Helpers.Cdn.Services)
						{
							if (!item.Path.EndsWith("/"))
							{
								item.Path += "/";
							}
							AppStates[item.Type] = item.Path;
						}

						// The raw reply is kept so the next call can restore Cdn.Services without
						// a network request.
						AppStates["cdnResponse"] = responseBody;
						// Up to three save attempts, 1 s and then 3 s apart; the result of the
						// last attempt is not checked.
						bool saved = await SaveAppStates(false);
						if (!saved)
						{
							Task.Delay(1000).Wait();
							bool savedOnRetry = await SaveAppStates(false);
							if (!savedOnRetry)
							{
								Task.Delay(3000).Wait();
								await SaveAppStates(false);
							}
						}


					}
					else
					{
						return;

					}
				}
				catch (System.Exception ex)
				{
					_logger.LogError(ex, "UpdateConfigsFromCdnAsync");
				}
			}
			else
			{
				// The fallback path reads "serverUrl" without a presence check.
				string url = AppStates["serverUrl"];
				if (!url.EndsWith("/"))
				{
					url += "/";
				}

				HttpClient client = _httpClientFactory.CreateClient("AgentClient");
				// A 15-second timeout is set only on this path; the "cdn" request keeps the
				// client's configured timeout.
				client.Timeout = TimeSpan.FromMilliseconds(15000);
				System.Uri uri = new Uri(url);
				client.BaseAddress = uri;

				string path = $"Api/v1/Agent/Config/";

				try

				{
					System.Net.Http.HttpResponseMessage response = await client.GetAsync(path);
					if (response.IsSuccessStatusCode)
					{
						// Read the response content
						string responseBody = await response.Content.ReadAsStringAsync();
						// This reply is a flat dictionary whose keys differ from AppStates:
						// "backupServer" maps to "backupServerUrl" and "backupFrontEnd" to
						// "backupFrontEndUrl", while the others keep their names.
						Dictionary<string, string> responseData = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
						if (responseData.ContainsKey("backupServer"))
						{
							if (AppStates.ContainsKey("backupServerUrl"))
							{
								AppStates["backupServerUrl"] = responseData["backupServer"];
							}
							else
							{
								AppStates.Add("backupServerUrl", responseData["backupServer"]);
							}
							if (!AppStates["backupServerUrl"].EndsWith("/"))
							{
								AppStates["backupServerUrl"] += "/";
							}

						}

						if (responseData.ContainsKey("backupFrontEnd"))
						{

							if (AppStates.ContainsKey("backupFrontEndUrl"))
							{
								AppStates["backupFrontEndUrl"] = responseData["backupFrontEnd"];
							}
							else
							{
								AppStates.Add("backupFrontEndUrl", responseData["backupFrontEnd"]);
							}
							if (!AppStates["backupFrontEndUrl"].EndsWith("/"))
							{
								AppStates["backupFrontEndUrl"] += "/";
							}
						}

						if (responseData.ContainsKey("monitorServer"))
						{
							if (AppStates.ContainsKey("monitorServer"))
							{
								AppStates["monitorServer"] = responseData["monitorServer"];
							}
							else
							{
								AppStates.Add("monitorServer", responseData["monitorServer"]);
							}
							if (!AppStates["monitorServer"].EndsWith("/"))
							{
								AppStates["monitorServer"] += "/";
							}
						}

						if (responseData.ContainsKey("storageServer"))
						{
							if (AppStates.ContainsKey("storageServer"))
							{
								AppStates["storageServer"] = responseData["storageServer"];
							}
							else
							{
								AppStates.Add("storageServer", responseData["storageServer"]);
							}
							if (!AppStates["storageServer"].EndsWith("/"))
							{
								AppStates["storageServer"] += "/";
							}
						}
						if (responseData.ContainsKey("frontEndUrl") && !string.IsNullOrWhiteSpace(responseData["frontEndUrl"]))
						{

							{
								if (AppStates.ContainsKey("frontEndUrl"))
								{
									AppStates["frontEndUrl"] = responseData["frontEndUrl"];
								}
								else
								{
									AppStates.Add("frontEndUrl", responseData["frontEndUrl"]);
								}
								if (!AppStates["frontEndUrl"].EndsWith("/"))
								{
									AppStates["frontEndUrl"] += "/";
								}
							}
						}
						// A blank "cdn" value is ignored, so a server cannot clear an existing cdn
						// address this way.
						if (responseData.ContainsKey("cdn") && !string.IsNullOrWhiteSpace(responseData["cdn"]))
						{
							if (AppStates.ContainsKey("cdn"))
							{
								AppStates["cdn"] = responseData["cdn"];
							}
							else
							{
								AppStates.Add("cdn", responseData["cdn"]);
							}
							if (!AppStates["cdn"].EndsWith("/"))
							{
								AppStates["cdn"] += "/";
							}
						}

						bool saved = await SaveAppStates(false);
						if (!saved)
						{
							Task.Delay(1000).Wait();
							bool savedOnRetry = await SaveAppStates(false);
							if (!savedOnRetry)
							{
								Task.Delay(3000).Wait();
								await SaveAppStates(false);
							}
						}

						// Once a cdn address is known, the second pass fetches the full service
						// list from it and saves again.
						if (AppStates.ContainsKey("cdn"))
						{

							await UpdateConfigsFromMainServerAsync();

						}

					}
					else
					{
						return;

					}
				}
				catch (System.Exception ex)
				{
					_logger.LogError(ex, "UpdateConfigsFromMainServerAsync");
				}
				return;
			}

		}
		/// <summary>
		/// Performs the pipe I/O inside Task.Run so HTTP processing is not delayed
		/// by pipe connection/write.
		/// </summary>
		private void SendServerDateToPipe(string serverDateValue)
		{
			// Fire-and-forget: the caller returns before the pipe connects, and any failure is
			// only logged as a warning.
			Task.Run(async () =>
			{
				try
				{
					// Connects to the local named pipe "SolteNoPipe" and gives up after 5000 ms if
					// no server is listening.
					using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "SolteNoPipe", PipeDirection.InOut))
					{
						await pipeClient.ConnectAsync(5000);
						using (StreamWriter writer = new StreamWriter(pipeClient) { AutoFlush = true })
						{
							// Sends one line, for example "SetSystemDateTime:" followed by the
							// header text, unchanged from the response.
							await writer.WriteLineAsync("SetSystemDateTime:" + serverDateValue);
						}
					}
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "SendServerDateToPipe");
				}
			});
		}
	}
}
