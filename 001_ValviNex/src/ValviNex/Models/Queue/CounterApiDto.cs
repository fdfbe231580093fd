/*
 * Read shape of a counter, tied to its queue through QueueId. IsActive starts true, so a payload
 * that omits it yields an active counter.
 */
using System;

namespace ValviNex.Models.Queue
{
    public class CounterApiDto
    {
        public Guid Id { get; set; }
        public Guid QueueId { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Config { get; set; }
        public string EmployeeName { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
