/*
 * Plain data classes for a point-of-sale exchange. PosRequestApiDto carries an id and an amount.
 * PosRequest extends it with status flags, a status text and an optional PosResponse holding the
 * result fields. SelfCheckoutLog holds a typed log message.
 */
using System;

namespace ValviNex.Models
{
    public class PosRequestApiDto
    {
        public Guid RequestId { get; set; }
        public decimal Amount { get; set; }
    }

    public class PosRequest : PosRequestApiDto
    {
        public PosResponse? PosResponse { get; set; }
        public bool HasError { get; set; }
        public string PosStatus { get; set; } = string.Empty;
        public bool Completed { get; set; }
        /// <summary>
        /// This is a public field, not a property, so it is set from the local clock when each
        /// instance is constructed.
        /// </summary>
        public DateTime CreationDateTime = DateTime.Now;
    }

    public class PosResponse
    {
        public decimal Amount { get; set; }
        public string? Rrn { get; set; }
        public string? Pan { get; set; }
        public string? TransactionDate { get; set; }
        public string? TerminalId { get; set; }
        public string? TrackingCode { get; set; }
    }

    public class SelfCheckoutLog
    {
        /// <summary>
        /// Type starts as "info", so a log built without setting it counts as informational.
        /// </summary>
        public string Type { get; set; } = "info";
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

}
