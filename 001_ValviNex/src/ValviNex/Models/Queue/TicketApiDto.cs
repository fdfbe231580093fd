using System;

namespace ValviNex.Models.Queue
{
    /// <summary>
    /// A ticket as the queue server and the offline queue hand it out. CounterId and Counter are
    /// set while a counter serves the ticket and cleared when it is passed on or delayed.
    /// </summary>
    public class TicketApiDto
    {
        public Guid Id { get; set; }
        public Guid QueueId { get; set; }
        public int Number { get; set; }
        public string DisplayNumber { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime? SummonDate { get; set; }
        public bool IsSummoned { get; set; }
        public bool IsRevoked { get; set; }
        public bool IsAnnounced { get; set; }
        public bool IsDone { get; set; }
        public DateTime? DoneDate { get; set; }
        public bool IsDelayed { get; set; }
        public Guid? CounterId { get; set; }
        public CounterApiDto Counter { get; set; }
        /// <summary>
        /// Comma-separated "queueId#date" entries of the queues that passed the ticket on.
        /// </summary>
        public string PassedByQueueId { get; set; }
        public TicketProfileForAddApiDto TicketProfile { get; set; }
    }
}
