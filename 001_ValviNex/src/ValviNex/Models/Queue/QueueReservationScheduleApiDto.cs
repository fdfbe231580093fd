using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValviNex.Models.Queue
{
    /// <summary>
    /// One reservation schedule of a queue. The agent only carries schedules from the server to
    /// the offline queue file and the displays, so their fields are kept as sent.
    /// </summary>
    public class QueueReservationScheduleApiDto
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
