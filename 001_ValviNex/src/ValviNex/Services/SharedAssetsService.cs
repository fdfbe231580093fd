/*
 * Keeps one staged update file each for the panel and the agent in folders under a "Shared"
 * directory beside the working directory, each with an info.json describing it. The constructor
 * fixes all paths and makes sure the folders exist. Each Create method first clears its folder by
 * deleting and recreating it, then copies in the given file and writes info.json. Each Get method
 * reads that info.json back as a string dictionary, or null when there is none. Errors in Clear
 * and Create are logged and turned into false, but the Get methods do not catch them.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ValviNex.Services
{
    public class SharedAssetsService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<SharedAssetsService> _logger;
        /// <summary>
        /// These paths are built once, from the working directory at construction, so a later
        /// change of directory does not move them.
        /// </summary>
        private readonly string _sharePath;
        private readonly string _panelPath;
        private readonly string _agentPath;
        private readonly string _panelInfoPath;
        private readonly string _agentInfoPath;

        public string PanelPath
        {
            get
            {
                return _panelPath;
            }
        }

        public string AgentPath
        {
            get
            {
                return _agentPath;
            }
        }

        public SharedAssetsService(Microsoft.Extensions.Logging.ILogger<SharedAssetsService> logger)
        {
            _logger = logger;
            // For example, with a working directory of C:\app the panel info file is
            // C:\app\Shared\panel\info.json.
            _sharePath = Path.Combine(Directory.GetCurrentDirectory(), "Shared");
            _panelPath = Path.Combine(_sharePath, "panel");
            _panelInfoPath = Path.Combine(_panelPath, "info.json");
            _agentPath = Path.Combine(_sharePath, "agent");
            _agentInfoPath = Path.Combine(_agentPath, "info.json");

            if (!Directory.Exists(_sharePath))
            {
                Directory.CreateDirectory(_sharePath);
            }
            if (!Directory.Exists(_panelPath))
            {
                Directory.CreateDirectory(_panelPath);
            }
            if (!Directory.Exists(_agentPath))
            {
                Directory.CreateDirectory(_agentPath);
            }
        }

        /// <summary>
        /// This runs synchronously despite the async signature. A recursive delete removes the
        /// staged file and its info.json, and if it throws part way the folder may be left half
        /// cleared.
        /// </summary>
        public async Task<bool> ClearSharedPanelUpdateAsync()
        {
            try
            {
                if (Directory.Exists(_panelPath))
                {
                    Directory.Delete(_panelPath, true);
                }
                Directory.CreateDirectory(_panelPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ClearSharedPanelUpdateAsync");
                return false;
            }
        }

        public async Task<bool> CreateSharedPanelUpdateAsync(string filePath)
        {
            try
            {
                // Clearing first leaves exactly one staged file, and stops an old info.json from
                // pointing at a file that has been replaced.
                var cleared = await ClearSharedPanelUpdateAsync();
                if (!cleared)
                {
                    return false;
                }
                // The copy keeps the source file name, e.g. /tmp/panel-2.zip becomes
                // Shared/panel/panel-2.zip. If the source is missing, this throws after the folder
                // has already been cleared.
                File.Copy(filePath, Path.Combine(_panelPath, Path.GetFileName(filePath)), true);
                var infoDic = new Dictionary<string, string>();
                // This produces info.json content such as {"fileName":"panel-2.zip"}.
                infoDic["fileName"] = Path.GetFileName(filePath);
                var info = JsonConvert.SerializeObject(infoDic);
                using (var fs = File.Open(_panelInfoPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs))
                {
                    // OpenOrCreate does not truncate, so the length is reset in case an older,
                    // longer file is present.
                    fs.SetLength(0);
                    sw.Write(info);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CreateSharedPanelUpdateAsync");
                return false;
            }
        }

        /// <summary>
        /// Returns null when info.json is missing or blank; malformed JSON throws to the caller,
        /// and a file holding the literal null also gives null.
        /// </summary>
        public async Task<Dictionary<string, string>?> GetSharedPanelInfoAsync()
        {
            if (!File.Exists(_panelInfoPath))
            {
                return null;
            }
            var info = await File.ReadAllTextAsync(_panelInfoPath);
            if (string.IsNullOrWhiteSpace(info))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(info);
        }

        public async Task<bool> ClearSharedAgentUpdateAsync()
        {
            try
            {
                if (Directory.Exists(_agentPath))
                {
                    Directory.Delete(_agentPath, true);
                }
                Directory.CreateDirectory(_agentPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CreateSharedAgentUpdateAsync");
                return false;
            }
        }

        /// <summary>
        /// The caller's dictionary is stored as given; a null dictionary is written as the text
        /// null, which GetSharedAgentInfoAsync then reads back as null.
        /// </summary>
        public async Task<bool> CreateSharedAgentUpdateAsync(string filePath, Dictionary<string, string> infoDic)
        {
            try
            {
                var cleared = await ClearSharedAgentUpdateAsync();
                if (!cleared)
                {
                    return false;
                }
                // As for the panel, the file is copied under its own name with overwrite, and a
                // failure here leaves the agent folder empty.
                File.Copy(filePath, Path.Combine(_agentPath, Path.GetFileName(filePath)), true);
                var info = JsonConvert.SerializeObject(infoDic);
                using (var fs = File.Open(_agentInfoPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs))
                {
                    fs.SetLength(0);
                    sw.Write(info);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CreateSharedPanelUpdateAsync");
                return false;
            }
        }

        /// <summary>
        /// This works the same way as GetSharedPanelInfoAsync, but returns whatever keys the agent
        /// update was stored with.
        /// </summary>
        public async Task<Dictionary<string, string>?> GetSharedAgentInfoAsync()
        {
            if (!File.Exists(_agentInfoPath))
            {
                return null;
            }
            var info = await File.ReadAllTextAsync(_agentInfoPath);
            if (string.IsNullOrWhiteSpace(info))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(info);
        }
    }
}
