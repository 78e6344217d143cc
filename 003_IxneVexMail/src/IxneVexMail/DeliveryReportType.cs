namespace IxneVexMail
{
    /// <summary>
    /// Specifies the delivery report type
    /// </summary>
    public enum DeliveryReportType
    {
        /// <summary>
        /// Delivery failure report, also known as bounced email
        /// </summary>
        FailureReport,
        /// <summary>
        /// Delivery Receipt
        /// </summary>
        DeliveryReceipt,
        /// <summary>
        /// Read Receipt
        /// </summary>
        ReadReceipt,
        /// <summary>
        /// Deleted
        /// </summary>
        Deleted,
        /// <summary>
        /// Delayed report
        /// </summary>
        DelayedReport
    };
}
