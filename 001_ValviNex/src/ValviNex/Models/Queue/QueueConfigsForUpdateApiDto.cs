namespace ValviNex.Models.Queue
{
    /// <summary>
    /// The update payloads of a queue's config blocks mirror the add payloads field for field.
    /// </summary>
    public class QueueAnnouncementConfigForUpdateApiDto
    {
        public bool IsEnabled { get; set; }
        public bool AnnounceName { get; set; }
        public bool AnnounceEmployeeName { get; set; }
        public bool AnnounceQueueName { get; set; }
        public bool AnnouncePolitely { get; set; }
        public bool AnnounceCounter { get; set; }
    }

    public class QueueSurveyConfigForUpdateApiDto
    {
        public bool AskName { get; set; }
        public bool IsNameOptional { get; set; }
        public bool AskCellPhoneNumber { get; set; }
        public bool IsCellPhoneNumberOptional { get; set; }
        public bool AskEmail { get; set; }
        public bool IsEmailOptional { get; set; }
        public bool AskNationalId { get; set; }
        public bool IsNationalIdOptional { get; set; }
        public bool AskComment { get; set; }
        public bool IsCommentOptional { get; set; }
        public string Config { get; set; }
    }

    public class QueueIssueConfigForUpdateApiDto
    {
        public bool AskName { get; set; }
        public bool IsNameOptional { get; set; }
        public bool AskCellPhoneNumber { get; set; }
        public bool IsCellPhoneNumberOptional { get; set; }
        public bool AskEmail { get; set; }
        public bool IsEmailOptional { get; set; }
        public bool AskNationalId { get; set; }
        public bool IsNationalIdOptional { get; set; }
        public bool AskRequest { get; set; }
        public bool IsRequestOptional { get; set; }
        public bool ShowWaitingTime { get; set; }
        public string Config { get; set; }
    }

    public class QueueReservationConfigForUpdateApiDto
    {
        public bool IsActive { get; set; }
        public string IssueCondition { get; set; } = "OnlyByReservation";
        public string ReservationLimit { get; set; } = "NoLimit";
        public int OnTimeTolerance { get; set; }
        public int OnTimeToleranceEarly { get; set; }
        public bool IsClosedOnHolidays { get; set; }
        public bool ConfirmCellphone { get; set; }
        public bool SendReservationCodeSms { get; set; }
        public bool SendReservationCodeEmail { get; set; }
        public bool SendCancellationNoticeSms { get; set; }
        public bool SendCancellationNoticeEmail { get; set; }
        public bool ShowReservedCountInPeriods { get; set; }
        public int MaxDaysCountAvailable { get; set; }
    }
}
