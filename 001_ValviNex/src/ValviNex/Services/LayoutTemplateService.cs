/*
 * Loads a layout template from a JSON file under the working directory and keeps the parsed result
 * for other code to read. LoadAsync clears the previous result and deserializes the file into the
 * DTO classes below. It then fills in empty lists for missing resources and info items, so readers
 * need not check them for null. Each successful parse gets a fresh LayoutId, so callers can tell
 * one load from another.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ValviNex.Services;

public class LayoutTemplateService
{
    private readonly AppStaticsService _appStaticsService;
    private readonly ILogger<LayoutTemplateService> _logger;
    public LayoutTemplateDataApiDto? LayoutTemplateData { get; private set; }
    public System.Guid LayoutId { get; private set; }

    public LayoutTemplateService(ILogger<LayoutTemplateService> logger, AppStaticsService appStaticsService)
    {
        _logger = logger;
        _appStaticsService = appStaticsService;
    }

    public async Task<bool> LoadAsync()
    {
        // Clearing first means a missing file or failed parse leaves no stale template from an
        // earlier load.
        LayoutTemplateData = null;
        LayoutId = System.Guid.Empty;

        string path = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "LayoutTemplate", "data.json");
        if (!File.Exists(path))
        {
            return false;
        }

        string jsonData;
        // File read errors happen outside the try, so they reach the caller instead of returning
        // false.
        jsonData = await File.ReadAllTextAsync(path);

        try
        {
            LayoutTemplateData = JsonConvert.DeserializeObject<LayoutTemplateDataApiDto>(jsonData);
            // A new id is made on every parse, even of an unchanged file. It is set before the
            // Layout check, so a false return for a missing Layout still leaves the parsed data
            // and this id in place.
            LayoutId = System.Guid.NewGuid();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "LayoutTemplateService LoadAsync");
            LayoutTemplateData = null;
            return false;
        }

        // DeserializeObject returns null for content such as "null"; that also returns false.
        if (LayoutTemplateData?.Layout == null)
        {
            return false;
        }

        // Empty lists are filled in only after a successful load, so callers that got true can
        // enumerate both lists directly.
        if (LayoutTemplateData.ClientResources == null)
        {
            LayoutTemplateData.ClientResources = new List<ClientResourceForLayoutTemplateApiDto>();
        }

        if (LayoutTemplateData.InfoItems == null)
        {
            LayoutTemplateData.InfoItems = new List<InfoItemForLayoutTemplateApiDto>();
        }

        return true;
    }
}

public class LayoutTemplateDataApiDto
{
    /// <summary>
    /// LoadAsync returns false when this is absent from the JSON.
    /// </summary>
    public LayoutForLayoutTemplateApiDto Layout { get; set; }
    public List<InfoItemForLayoutTemplateApiDto> InfoItems { get; set; }
    public List<ClientResourceForLayoutTemplateApiDto> ClientResources { get; set; }
    public string Version { get; set; }
    public string Config { get; set; }
    public System.DateTime Date { get; set; }
}

public class ClientResourceForLayoutTemplateApiDto
{
    public System.Guid Id { get; set; }
    public string FileName { get; set; }
    public string OriginalName { get; set; }
    public string Description { get; set; }
    public string Extension { get; set; }
    public string ContentType { get; set; }
    public string Category { get; set; }
    public int Size { get; set; }
}

public class LayoutForLayoutTemplateApiDto
{
    // layout name
    public string Name { get; set; }
    public string Plan { get; set; }
    public string SoftConfig { get; set; }
}


public class InfoItemForLayoutTemplateApiDto
{
    public System.Guid Id { get; set; }
    public System.Guid InfoModuleId { get; set; }
    public string InfoModuleCodeName { get; set; }
    public string Name { get; set; }
    public string Comment { get; set; }
    public string SoftConfig { get; set; }

    /// <summary>
    /// Starts as an empty list, so an instance created in code never has a null element list.
    /// </summary>
    public List<InfoItemElementForLayoutTemplateApiDto> InfoItemElements { get; set; } = new List<InfoItemElementForLayoutTemplateApiDto>();
}

public class InfoItemElementForLayoutTemplateApiDto
{
    public System.Guid InfoItemId { get; set; }
    public string Data { get; set; }
    public int Order { get; set; }
}
