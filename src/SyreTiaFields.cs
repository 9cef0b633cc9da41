namespace Ralvonia.HostComms
{
    /// <summary>
    /// The ISO 8583 field numbers of the SyreTia messages; the loyalty fields use private-use numbers.
    /// </summary>
    public static class SyreTiaFields
    {
        public const int ProcessingCode = 3;
        public const int TransactionAmount = 4;
        public const int SystemsAuditTraceNumber = 11;
        public const int LocalTransactionDateTime = 12;
        public const int LocalTransactionTime = 13;
        public const int IResponseVariableDataEntryMethod = 22;
        public const int Track2Data = 35;
        public const int RetreivalReferenceNumber = 37;
        public const int TerminalServerResponseCode = 39;
        public const int CardAcceptorTerminalIdentifier = 41;
        public const int CardAcceptorIdentifier = 42;
        public const int EncodedTransactionData = 48;
        public const int Balance = 54;
        public const int PointsBalance = 58;
        public const int CreditPoints = 59;
        public const int DebitPoints = 60;
        public const int LoyaltyRedeemValue = 61;
        public const int RedeemedTransactionData = 62;
    }

    /// <summary>
    /// The processing codes (field 3) that tell the SyreTia host which transaction a message asks for.
    /// </summary>
    public static class ProcessingCodes
    {
        /// <summary>
        /// These are matched as whole strings, so each code keeps its six digits, leading zeros
        /// included.
        /// </summary>
        public const string Spend = "000000";
        public const string LoyaltySpend = "010000";
        public const string SpendRefund = "200000";
        public const string Deposit = "210000";
        public const string DepositRefund = "220000";
        public const string Query = "300000";
        public const string Balance = "310000";
        public const string Redeem = "400000";
        public const string Promotion = "500000";
        public const string Activate = "900000";
        public const string Deactivate = "910000";
    }
}
