/*
 * Input for creating a queue in one request, together with its counters and settings groups.
 * DataAnnotations limits apply only to text fields, and flags and numbers are taken as sent. The
 * nested ForAdd group types are declared with QueueForUpdateApiDto. This shape has no Id,
 * SummonTime or last-ticket fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{
    public class QueueForAddApiDto
    {
        public Guid DepartmentId { get; set; }

        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }

        [StringLength(1000)]
        public string TicketDescription { get; set; }
        public bool IsTicketNumberToBeResetByNewDay { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public bool IsIssueActive { get; set; } = true;
        /// <summary>
        /// The minimum defaults to 1 here but to 0 in the update and read shapes. An add that omits
        /// it therefore starts at 1, while an update that omits it carries 0.
        /// </summary>
        public int MinTicketNumber { get; set; } = 1;
        public int MaxTicketNumber { get; set; }
        public int SummonTimeSuggested { get; set; }
        public string Config { get; set; }
        public bool IsServiceSubmissionActive { get; set; }
        public bool IsServiceSubmissionMandatory { get; set; }
        public string ProvidedServices { get; set; }
        /// <summary>
        /// Counters starts as an empty list. Each CounterForAddApiDto has its own QueueId, which
        /// this type does not tie to the queue being created.
        /// </summary>
        public List<CounterForAddApiDto> Counters { get; set; } = new List<CounterForAddApiDto>();
        public QueueSmsConfigForAddApiDto QueueSmsConfig { get; set; }
        public QueuePrintConfigForAddApiDto QueuePrintConfig { get; set; }
        public QueueAnnouncementConfigForAddApiDto QueueAnnouncementConfig { get; set; }
        public QueueSurveyConfigForAddApiDto QueueSurveyConfig { get; set; }
        public QueueIssueConfigForAddApiDto QueueIssueConfig { get; set; }
        public QueueReservationConfigForAddApiDto QueueReservationConfig { get; set; }
    }
}
