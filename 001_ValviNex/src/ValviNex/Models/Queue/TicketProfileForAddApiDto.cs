namespace ValviNex.Models.Queue
{
    /// <summary>
    /// What a customer gives when a ticket is issued: the fields a queue's issue configuration
    /// asks for (name, cell phone number, email, national id, request).
    /// </summary>
    public class TicketProfileForAddApiDto
    {
        public string Name { get; set; }
        public string CellPhoneNumber { get; set; }
        public string Email { get; set; }
        public string NationalId { get; set; }
        public string Request { get; set; }
    }
}
