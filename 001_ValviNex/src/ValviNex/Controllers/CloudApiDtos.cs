/*
 * Plain data-transfer classes for records, SMS, email, kiosk reports, schedule results and info
 * item elements, with no logic and no validation on any member.
 */
using System;

namespace ValviNex.Controllers;

public class InfoItemRecordForAddApiDto
{
    public Guid InfoItemId { get; set; }
    public Guid? InfoItemElementId { get; set; }
    public string Record { get; set; }
}

public class ClientSmsForAddApiDto
{
    public string Recipient { get; set; }
    public string Body { get; set; }
}

public class ClientEmailForAddApiDto
{
    public string Subject { get; set; }
    public string Recipient { get; set; }
    public string Body { get; set; }
}

public class KioskReportForAddApiDto
{
    public Guid DisplayId { get; set; }
    public string Title { get; set; }
    public string Report { get; set; }
    public string Category { get; set; }
}

public class ScheduleResolvedApiDto
{
    public long Key { get; set; }
    public Guid? Value { get; set; }
    public Guid? Id { get; set; }
}

/// <summary>
/// Data and InfoItemName are public fields rather than properties, and System.Text.Json skips
/// fields unless IncludeFields is enabled.
/// </summary>
public class InfoItemElementApiDto
{
    public string Data;
    public string InfoItemName;
    public Guid Id { get; set; }
    public Guid InfoItemId { get; set; }
    public int Order { get; set; }
    public DateTime? CreationDate { get; set; }
}
