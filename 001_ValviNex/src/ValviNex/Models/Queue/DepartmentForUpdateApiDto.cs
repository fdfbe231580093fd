/*
 * Input for editing a department's text and config fields. Name is required and limited to 500
 * characters, and Description to 1000.
 */
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{
    public class DepartmentForUpdateApiDto
    {
        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }
        public string LogoFileName { get; set; }
        public string Config { get; set; }
    }
}
