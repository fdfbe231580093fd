using System;
using System.Collections.Generic;
using ValviNex.Models.Queue;

namespace ValviNex.Services
{
    /// <summary>
    /// An answer of the queue server kept by QueueService: the body as received, under its key,
    /// until ExpireDate.
    /// </summary>
    public class QMSRecord
    {
        public string Key { get; set; }
        public DateTime ExpireDate { get; set; }
        public string ResponseContent { get; set; }
    }

    public class DepartmentRecord : QMSRecord
    {
        public DepartmentApiDto Department { get; set; }
    }

    public class DisplayRecord : QMSRecord
    {
        public List<TicketApiDto> Tickets { get; set; }
    }

    public class AnnounceRecord : QMSRecord
    {
        public AnnouncementItem AnnouncementItem { get; set; }
    }
}
