/*
 * Reduced department view holding only id, name, description and a set of reduced queue views that
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace ValviNex.Models.Queue
{
    public class DepartmentTpaDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public virtual ICollection<QueueTpaDto> Queues { get; set; } = new HashSet<QueueTpaDto>();
    }
}
