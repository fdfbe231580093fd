using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValviNex.Models.Queue
{
    /// <summary>
    /// Body of a summon with payload, telling how the counter's previous ticket ended. The offline
    /// queue reads nothing from it; its fields are kept as sent.
    /// </summary>
    public class PreviousTicketStatusApiDto
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
