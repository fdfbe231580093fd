/*
 * Data for one ticket call-out. It links a ticket, counter, queue and department by Guid, and
 * carries the names, numbers and text to announce. A new instance gets a fresh Id, the current
 * local time as SubmitDate and the "waiting" status.
 */
using System;

namespace ValviNex.Models.Queue;

public class AnnouncementItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TicketId { get; set; }
    public Guid CounterId { get; set; }
    public Guid QueueId { get; set; }
    public Guid DepartmentId { get; set; }
    public string Name { get; set; }
    public int TicketNumber { get; set; }
    public string EmployeeName { get; set; }
    public string QueueName { get; set; }
    public string CounterName { get; set; }
    public int CounterNumber { get; set; }
    public DateTime SubmitDate { get; set; } = DateTime.Now;
    public string Status { get; set; } = "waiting";
    public string AnnouncementText { get; set; } = "";
    public bool AnnouncePolitely { get; set; }
    public string Hash { get; set; }
}
