/*
 * Carries one configuration: an active flag, an optional auto-deactivation date, a department and
 * tickets.
 */
using System;
using System.Collections.Generic;
using ValviNex.Models.Queue;
namespace ValviNex.Services {
    public class QmsConfig {
        public bool IsActive{ get; set; }
        public DateTime? AutoDeactivationDate { get; set; }
        public DepartmentApiDto Department { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<TicketApiDto> Tickets { get; set; } = new List<TicketApiDto>();
    }
}
