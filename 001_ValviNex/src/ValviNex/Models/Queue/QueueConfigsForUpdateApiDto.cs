namespace ValviNex.Models.Queue
{
    /// <summary>
    /// The update payloads of a queue's config blocks mirror the add payloads field for field.
    /// </summary>
    public class QueueAnnouncementConfigForUpdateApiDto : QueueAnnouncementConfigForAddApiDto { }

    public class QueueSurveyConfigForUpdateApiDto : QueueSurveyConfigForAddApiDto { }

    public class QueueIssueConfigForUpdateApiDto : QueueIssueConfigForAddApiDto { }

    public class QueueReservationConfigForUpdateApiDto : QueueReservationConfigForAddApiDto { }
}
