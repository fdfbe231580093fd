/*
 * Input for editing a queue, followed by the ForAdd and ForUpdate variants of the nested settings
 * groups. Only the text fields and the print Footer carry DataAnnotations limits. Flags, numbers
 * and the reservation strings are taken as sent. Unlike the add shape, it has no DepartmentId and
 * no Counters list, so neither can be changed through it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ValviNex.Models.Queue
{

    public class QueueForUpdateApiDto
    {
        /// <summary>
        /// Required with default settings rejects null, empty and whitespace-only names.
        /// StringLength(500) then caps the length, so a 501-character name fails.
        /// </summary>
        [Required]
        [StringLength(500)]
        public string Name { get; set; }

        /// <summary>
        /// StringLength treats null as valid, so Description and TicketDescription may be left out.
        /// A 1001-character value fails.
        /// </summary>
        [StringLength(1000)]
        public string Description { get; set; }

        [StringLength(1000)]
        public string TicketDescription { get; set; }
        /// <summary>
        /// These flags default to true, so a payload that omits them yields true rather than false.
        /// </summary>
        public bool IsTicketNumberToBeResetByNewDay { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public bool IsIssueActive { get; set; } = true;
        /// <summary>
        /// MinTicketNumber defaults to 0 here, unlike the add shape's 1. No check keeps it at or
        /// below MaxTicketNumber.
        /// </summary>
        public int MinTicketNumber { get; set; }
        public int MaxTicketNumber { get; set; }
        /// <summary>
        /// SummonTimeSuggested is the only summon value accepted on update.
        /// </summary>
        public int SummonTimeSuggested { get; set; }
        public string Config { get; set; }
        public bool IsServiceSubmissionActive { get; set; }
        public bool IsServiceSubmissionMandatory { get; set; }
        public string ProvidedServices { get; set; }
        /// <summary>
        /// Each group reference stays null when the payload omits it, so consumers must handle a
        /// missing group.
        /// </summary>
        public QueueSmsConfigForUpdateApiDto QueueSmsConfig { get; set; }
        public QueuePrintConfigForUpdateApiDto QueuePrintConfig { get; set; }
        public QueueAnnouncementConfigForUpdateApiDto QueueAnnouncementConfig { get; set; }
        public QueueSurveyConfigForUpdateApiDto QueueSurveyConfig { get; set; }
        public QueueIssueConfigForUpdateApiDto QueueIssueConfig { get; set; }
        public QueueReservationConfigForUpdateApiDto QueueReservationConfig { get; set; }
    }

    /// <summary>
    /// Same fields as QueueIssueConfigApiDto, with no validation attributes. Each Ask/Optional pair
    /// is unchecked, as in the read shape.
    /// </summary>
    public class QueueIssueConfigForAddApiDto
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
    /// <summary>
    /// Same fields as QueueSurveyConfigApiDto. Config is an unvalidated string of any length.
    /// </summary>
    public class QueueSurveyConfigForAddApiDto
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
    /// Same six flags as the read announcement group, all defaulting to false when omitted.
    /// </summary>
    public class QueueAnnouncementConfigForAddApiDto
    {
        public bool IsEnabled { get; set; }
        public bool AnnounceName { get; set; }
        public bool AnnounceEmployeeName { get; set; }
        public bool AnnounceQueueName { get; set; }
        public bool AnnouncePolitely { get; set; }
        public bool AnnounceCounter { get; set; }
    }
    public class QueuePrintConfigForAddApiDto
    {
        public bool PrintDepartmentName { get; set; }
        public bool PrintDepartmentDescription { get; set; }
        public bool PrintQueueName { get; set; }
        public bool PrintQueueDescription { get; set; }
        public bool PrintNumberInQueue { get; set; }
        public bool PrintLogo { get; set; }
        public bool PrintWaitingTime { get; set; }

        /// <summary>
        /// Footer is the only limited field in the print group. Null passes, and 2001 characters
        /// fails.
        /// </summary>
        [StringLength(2000)]
        public string Footer { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// The SMS add and update shapes have identical fields but remain separate types, so changing
    /// one does not change the other.
    /// </summary>
    public class QueueSmsConfigForAddApiDto
    {
        public bool IsEnabled { get; set; }
        public bool SmsWaitingTime { get; set; }
        /// <summary>
        /// SoonToBeSummonedNumber has no range attribute, so any int is accepted.
        /// </summary>
        public int SoonToBeSummonedNumber { get; set; }
    }
    public class QueueSmsConfigForUpdateApiDto
    {
        public bool IsEnabled { get; set; }
        public bool SmsWaitingTime { get; set; }
        public int SoonToBeSummonedNumber { get; set; }
    }

    /// <summary>
    /// The string defaults match QueueReservationConfigApiDto. Since they are free text, values
    /// that match no known condition or limit still bind.
    /// </summary>
    public class QueueReservationConfigForAddApiDto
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
        /// <summary>
        /// MaxDaysCountAvailable is an unchecked int that defaults to 0.
        /// </summary>
        public int MaxDaysCountAvailable { get; set; }
    }
    /// <summary>
    /// Mirrors QueuePrintConfigForAddApiDto, including the 2000-character Footer cap. An edit to
    /// one must be repeated in the other to keep them aligned.
    /// </summary>
    public class QueuePrintConfigForUpdateApiDto
    {
        public bool PrintDepartmentName { get; set; }
        public bool PrintDepartmentDescription { get; set; }
        public bool PrintQueueName { get; set; }
        public bool PrintQueueDescription { get; set; }
        public bool PrintNumberInQueue { get; set; }
        public bool PrintLogo { get; set; }
        public bool PrintWaitingTime { get; set; }

        [StringLength(2000)]
        public string Footer { get; set; }
        public bool IsEnabled { get; set; }
    }
}
