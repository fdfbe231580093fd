/*
 * Input for creating a counter, checked by DataAnnotations. Name is required and capped at 500
 * characters. The other strings have caps but may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{
    public class CounterForAddApiDto
    {
        public Guid QueueId { get; set; }
        public int Number { get; set; }

        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }
        public string Config { get; set; }

        [StringLength(500)]
        public string EmployeeName { get; set; }

        /// <summary>
        /// PassKey appears here but not in CounterApiDto, so it is accepted on input and absent
        /// from the read shape.
        /// </summary>
        [StringLength(500)]
        public string PassKey { get; set; }
        public bool IsActive { get; set; } = true;
    }

}
