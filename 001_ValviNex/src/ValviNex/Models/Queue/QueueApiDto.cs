/*
 * Read shape of a queue, together with its counters, its reservation schedules and six nested
 * settings groups: SMS, print, announcement, survey, ticket issue and reservation. QueueTpaDto is
 * the reduced queue view nested in DepartmentTpaDto. The group classes are plain flag bags with no
 * logic. Each group reference is null unless the payload supplies it, while the two lists start
 * empty.
 */
using System;
using System.Collections.Generic;

namespace ValviNex.Models.Queue
{
    public class QueueApiDto
    {
        public Guid Id { get; set; }
        public Guid DepartmentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TicketDescription { get; set; }
        /// <summary>
        /// LastTicketIssuedDate is nullable, so a queue can carry a ticket count without an issue
        /// date.
        /// </summary>
        public DateTime? LastTicketIssuedDate { get; set; }
        public int LastIssuedTicketNumber { get; set; }
        /// <summary>
        /// These three flags start true, so a payload that omits them reads as enabled.
        /// </summary>
        public bool IsTicketNumberToBeResetByNewDay { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public bool IsIssueActive { get; set; } = true;
        /// <summary>
        /// MinTicketNumber and MaxTicketNumber both default to 0 here, while QueueForAddApiDto
        /// defaults the minimum to 1. Nothing in this type rejects a minimum above the maximum.
        /// </summary>
        public int MinTicketNumber { get; set; }
        public int MaxTicketNumber { get; set; }
        /// <summary>
        /// Only SummonTimeSuggested exists in the add and update shapes, so SummonTime can be read
        /// through this type but not sent through them.
        /// </summary>
        public int SummonTime { get; set; }
        public int SummonTimeSuggested { get; set; }
        public string Config { get; set; }
        public bool IsServiceSubmissionActive { get; set; }
        public bool IsServiceSubmissionMandatory { get; set; }
        /// <summary>
        /// ProvidedServices is kept as one raw string; no format is parsed or checked here.
        /// </summary>
        public string ProvidedServices { get; set; }
        public List<CounterApiDto> Counters { get; set; } = new List<CounterApiDto>();
        /// <summary>
        /// The group references below are null when absent from the payload, so callers must check
        /// them before reading flags.
        /// </summary>
        public QueueSmsConfigApiDto QueueSmsConfig { get; set; }
        public QueuePrintConfigApiDto QueuePrintConfig { get; set; }
        public QueueAnnouncementConfigApiDto QueueAnnouncementConfig { get; set; }
        public QueueSurveyConfigApiDto QueueSurveyConfig { get; set; }
        public QueueIssueConfigApiDto QueueIssueConfig { get; set; }
        public QueueReservationConfigApiDto QueueReservationConfig { get; set; }
        public List<QueueReservationScheduleApiDto> QueueReservationSchedules { get; set; } = new List<QueueReservationScheduleApiDto>();
        public DateTime? CreationDate { get; set; }
    }
    /// <summary>
    /// QueueTpaDto keeps only id, name and description, and leaves out every counter, ticket and
    /// settings field.
    /// </summary>
    public class QueueTpaDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    // the following DTOs are subpart of the queue API Dto that shuold be parsed correctly


    public class QueueSmsConfigApiDto
    {
        public bool IsEnabled { get; set; }
        /// <summary>
        /// SmsWaitingTime is a bool flag, not a duration.
        /// </summary>
        public bool SmsWaitingTime { get; set; }
        /// <summary>
        /// SoonToBeSummonedNumber is a plain int with no range check, so zero or negative values
        /// pass through.
        /// </summary>
        public int SoonToBeSummonedNumber { get; set; }
    }
    /// <summary>
    /// Footer has no length limit here, while the add and update print shapes cap it at 2000
    /// characters.
    /// </summary>
    public class QueuePrintConfigApiDto
    {
        public bool PrintDepartmentName { get; set; }
        public bool PrintDepartmentDescription { get; set; }
        public bool PrintQueueName { get; set; }
        public bool PrintQueueDescription { get; set; }
        public bool PrintNumberInQueue { get; set; }
        public bool PrintLogo { get; set; }
        public bool PrintWaitingTime { get; set; }
        public string Footer { get; set; }
        public bool IsEnabled { get; set; }
    }
    public class QueueAnnouncementConfigApiDto
    {
        public bool IsEnabled { get; set; }
        public bool AnnounceName { get; set; }
        public bool AnnounceEmployeeName { get; set; }
        public bool AnnounceQueueName { get; set; }
        /// <summary>
        /// A flag of the same name appears on AnnouncementItem.
        /// </summary>
        public bool AnnouncePolitely { get; set; }
        public bool AnnounceCounter { get; set; }
    }
    /// <summary>
    /// Each Ask flag pairs with an Is…Optional flag. Nothing here links them, so a field can be
    /// marked optional while it is not asked.
    /// </summary>
    public class QueueSurveyConfigApiDto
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
    /// <summary>
    /// This group has the same name, phone, email and national id pairs as the survey group. It
    /// adds AskRequest with its optional flag and ShowWaitingTime in place of the comment pair.
    /// </summary>
    public class QueueIssueConfigApiDto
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
    public class QueueReservationConfigApiDto
    {
        public bool IsActive { get; set; }
        /// <summary>
        /// IssueCondition and ReservationLimit are free strings, not enums. Any text deserializes,
        /// and omitted values become "OnlyByReservation" and "NoLimit".
        /// </summary>
        public string IssueCondition { get; set; } = "OnlyByReservation";
        public string ReservationLimit { get; set; } = "NoLimit";
        /// <summary>
        /// The two tolerances are ints with no unit or range enforced here.
        /// </summary>
        public int OnTimeTolerance { get; set; }
        public int OnTimeToleranceEarly { get; set; }
        public bool IsClosedOnHolidays { get; set; }
        public bool ConfirmCellphone { get; set; }
        public bool SendReservationCodeSms { get; set; }
        public bool SendReservationCodeEmail { get; set; }
        public bool SendCancellationNoticeSms { get; set; }
        public bool SendCancellationNoticeEmail { get; set; }
        public bool ShowReservedCountInPeriods { get; set; }
        /// <summary>
        /// MaxDaysCountAvailable defaults to 0 when omitted.
        /// </summary>
        public int MaxDaysCountAvailable { get; set; }
    }
}
