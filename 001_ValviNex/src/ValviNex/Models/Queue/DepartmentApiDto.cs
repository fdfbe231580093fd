/*
 * Read shape of a department with its queues nested. Queues starts as an empty HashSet, so it is
 * not null unless a payload explicitly sets it to null.
 */
using System;
using System.Collections.Generic;

namespace ValviNex.Models.Queue
{

    public class DepartmentApiDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string LogoFileName { get; set; }
        public string Description { get; set; }
        public string Config { get; set; }
        public Guid ClientId { get; set; }
        public virtual ICollection<QueueApiDto> Queues { get; set; } = new HashSet<QueueApiDto>();
    }
}
