namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// The operation a transport is running; None until one starts.
    /// </summary>
    public enum TransactionType
    {
        None,
        Purchase,
        QRTransaction,
        QRInqueryTransaction,
        PaymentService,
        Balance,
        Inquiry,
        printLastReciept,
        BillPay,
        BillRequest,
        MCIBillInquery,
        MCIBillPay,
        MCIBillRequest,
        TCIBillInquery,
        TCIBillPay,
        TCIBillRequest,
        PinCharge,
        TopupCarge,
        GetReport,
        GetAuthorizedOperations,
        EchoTest,
        getTerminalID
    }
}
