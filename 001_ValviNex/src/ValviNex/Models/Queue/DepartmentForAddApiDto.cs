/*
 * Input for creating a department. Unlike the update shape, it carries Id, ClientId and a nullable
 * CreationDate that stays null when not supplied. Name is required, up to 500 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{
    public class DepartmentForAddApiDto
    {
        public Guid Id { get; set; }

        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }
        public string LogoFileName { get; set; }
        public string Config { get; set; }
        public Guid ClientId { get; set; }
        public DateTime? CreationDate { get; set; }
    }


}
