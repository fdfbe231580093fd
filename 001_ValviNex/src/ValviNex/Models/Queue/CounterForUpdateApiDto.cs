/*
 * Input for editing a counter. Its validation matches the add shape, but it has no QueueId, so
 * this type offers no way to move a counter to another queue.
 */
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{

    public class CounterForUpdateApiDto
    {
        public int Number { get; set; }

        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }
        public string Config { get; set; }

        [StringLength(500)]
        public string EmployeeName { get; set; }

        [StringLength(500)]
        public string PassKey { get; set; }
        public bool IsActive { get; set; } = true;
    }

}
