/*
 * Builds ISO 8583 requests for a loyalty and prepay card host, sends them through HostConnection
 * and turns the parsed replies into results or exceptions. Initialise loads XML settings into a
 * static field that every instance and HostConnection's timeouts read, then creates the
 * connection, the audit number generator and the message factory. A request goes from a Build
 * method, which fills the common header fields, to SendMessageAndWait, which frames, sends and
 * parses it, and then to PerformStandardResponseChecks, which compares echoed fields and the
 * response code. Every transaction method except the two reversals checks settingsLoaded first,
 * and the last request and response are kept for getLastResponse and ReverseLastRequest.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Solab.Iso8583;
using Solab.Iso8583.Parsing;

using System.IO;


using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Globalization;

namespace Ralvonia.HostComms
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see the class only through IRalvoniaPlatform, with
    /// no generated class interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class RalvoniaPlatform : IRalvoniaPlatform
    {


        // Request fields

        private const int PURCHASE_REQUEST = 0x2200;
        /// <summary>
        /// Several request kinds share an MTI (0x2200, 0x2400 or 0x2604); the Build methods tell
        /// them apart only by the processing code they set.
        /// </summary>
        private const int PROMOTION_EARN_REQUEST = 0x2200;
        private const int BALANCE_ENQUIRY_MESSAGE = 0x2604;
        private const int LOYALTY_EARN_REQUEST = 0x2200;
        private const int LOYALTY_REDEEM_REQUEST = 0x2200;
        private const int REVERSAL_REQUEST = 0x2400;
        private const int PURCHASE_REFUND_REQUEST = 0x2400;
        private const int PREPAY_DEPOSIT_REQUEST = 0x2200;
        private const int DEPOSIT_REFUND_REQUEST = 0x2400;
        private const int ACTIVATE_REQUEST = 0x2604;
        private const int DEACTIVATE_REQUEST = 0x2604;

        // Response fields

        private const int CARDHOLDER_BILLING_AMOUNT = 6;

        /// <summary>
        /// mfact, connection and auditNumberGen stay null until loadSettings gets non-null
        /// settings.
        /// </summary>
        private MessageFactory mfact;
        private HostConnection connection;
        private IAuditTraceGenerator auditNumberGen;

        /// <summary>
        /// Because this field is static, an Initialise on any instance replaces the settings every
        /// instance and HostConnection read.
        /// </summary>
        private static RalvoniaPlatformSettings settings;

        /// <summary>
        /// Each SendMessageAndWait call overwrites both fields, reversals included.
        /// </summary>
        private IsoMessage lastResponse;
        private IsoMessage lastRequest;

        /// <summary>
        /// Set only when deserialization returns non-null settings.
        /// </summary>
        private Boolean settingsLoaded = false;


        public RalvoniaPlatform()
        {
        }


        /// <summary>
        /// Get a list of the platform settings for debugging or user information purposes
        /// </summary>
        /// <returns>platform settings</returns>
        public static RalvoniaPlatformSettings getSettings()
        {
            return settings;
        }

        /// <summary>
        /// Handle anomalous nodes within the config file - at the mo, we just ignore such :)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {

        }

        /// <summary>
        /// Empty handler: an unknown attribute is left out of the settings and deserialization
        /// carries on.
        /// </summary>
        private void Serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {

        }

        /// <summary>
        /// Wraps the amount as given with the merchant currency code and minor-unit count from
        /// settings.
        /// </summary>
        private CurrencyAmount GetCurrency(int amount)
        {
            return new CurrencyAmount(settings.MerchantCurrencyCode, settings.MerchantCurrencyMinorUnits, amount);
        }

        /// <summary>
        /// Load and parse the RalvoniaPlatform settings from an XML file
        /// </summary>
        /// <param name="filename">file containing the settings</param>
        private void loadSettings(string filename)
        {
            // create serializer object and attach event handlers
            XmlSerializer s = new XmlSerializer(typeof(RalvoniaPlatformSettings));
            // These handlers are told about unknown XML elements and attributes, which are dropped
            // while deserialization continues.
            s.UnknownNode += new XmlNodeEventHandler(Serializer_UnknownNode);
            s.UnknownAttribute += new XmlAttributeEventHandler(Serializer_UnknownAttribute);

            // load the config file
            FileStream fileStream = new FileStream(filename, FileMode.Open);
              
            // A missing file or malformed XML throws out of Initialise. A null result leaves
            // settingsLoaded false, so Initialise throws SettingsNotLoaded.
            settings = (RalvoniaPlatformSettings)s.Deserialize(fileStream);
            fileStream.Close();
            if (settings != null)
            {
                settingsLoaded = true;
                connection = new HostConnection(settings.ServerHost, settings.ServerPort);
                // Dump paths are passed only when at least one is set; a null one leaves dumping
                // off for that direction.
                if (settings.SendDumpFile != null || settings.ReceiveDumpFile != null)
                {
                    connection.setDebugFiles(settings.SendDumpFile, settings.ReceiveDumpFile);
                }
                auditNumberGen = AuditNumberGenerator.getInstance(settings.AuditTraceFileStore);
                mfact = ConfigParser.CreateFromFile(settings.N8583ConfigFile);
            }
        }

        /// <summary>
        /// Reads the generator's NextNumber on every access; BuildSpendlessStandardMessage reads it
        /// once per message.
        /// </summary>
        private long NextAuditNumber
        {
            get {
                return auditNumberGen.NextNumber;
            }
        }

        /// <summary>
        /// Send the message, and synchronously wait for the response from the host
        /// </summary>
        /// <param name="msg">the message to send to the host</param>
        /// <returns>the response</returns>
        protected IsoMessage SendMessageAndWait(IsoMessage msg)
        {
            if (connection == null)
                throw new InvalidOperationException(Messages.HostNotConnected);
            if (msg == null)
                throw new ArgumentNullException("msg");
            
            // STX, ETX and LRC make the written bytes the complete frame that HostConnection sends
            // as is; the 2 is the size of the length header.
            msg.Stx = HostConnection.STX;
            msg.Etx = HostConnection.ETX;
            msg.IncludeLRC = true;
            MemoryStream outbuf = new MemoryStream();
            msg.Write(outbuf, 2, false);

            // have to store the last request, because our responses seem to fly back en masse
            // so that we need to be able to build any release/cancel message ourselves to do any weird stuff
            lastRequest = msg;
            Boolean success = connection.sendData(outbuf.ToArray());

            if (!success)
            {
                // 9999 covers every case where the request could not be sent, whether connect
                // failed, the state was wrong or the write failed.
                throw new RalvoniaServerException(9999);
            }

            // awaitDataResponse returns only the frame body, and ParseMessage reads it from offset
            // 0.
            byte[] responseBytes = connection.awaitDataResponse();
            // decompose bytes into message
            lastResponse = mfact.ParseMessage(responseBytes, 0);
            return lastResponse;
        }

        /// <summary>
        /// Perform checks to confirm the message has been received successfully
        /// Checks that merchant ID etc match
        /// Throws an exception if a terminal code failure is detected
        /// </summary>
        /// <param name="msg">the message that was sent</param>
        /// <param name="response">the response back from the server</param>
        protected static void PerformStandardResponseChecks(IsoMessage msg, IsoMessage response)
        {
            if (msg == null)
                throw new ArgumentNullException("msg");
            if (response == null)
                throw new ArgumentNullException("response");
            // A field in this list is compared only if the request carried it; the reply must
            // return it with the same text.
            int []fieldsToCheck = { SyreTiaFields.ProcessingCode,
                                    SyreTiaFields.LocalTransactionDateTime,
                                    SyreTiaFields.SystemsAuditTraceNumber,
                                    SyreTiaFields.LocalTransactionTime,
                                    SyreTiaFields.Track2Data,
                                    SyreTiaFields.CardAcceptorTerminalIdentifier,
                                    SyreTiaFields.CardAcceptorIdentifier
                                  };

            // The echo check runs first, so a mismatch is reported as RalvoniaPlatformException
            // even if the response code also shows a failure.
            int[] result = CheckEchoedFields(msg, response, fieldsToCheck);
            if (result.Length > 0) {
                throw new RalvoniaPlatformException(BuildInvalidEchoedFieldsMessage(result));
            }
            IsoValue resultCode = response.GetField(SyreTiaFields.TerminalServerResponseCode);
            // Any code other than "0000" becomes a RalvoniaServerException with the code as an
            // integer, e.g. "0051" gives 51; a non-numeric code makes Convert throw
            // FormatException instead.
            if (!((String)resultCode.Value).Equals("0000"))
            {
                throw new RalvoniaServerException(Convert.ToInt32(resultCode.Value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Each ref argument is overwritten only when its field is present, so a caller's defaults
        /// (0 and "0" in the callers here) survive otherwise. The amount fields must be parsed as
        /// CurrencyAmount values for the casts to hold.
        /// </summary>
        protected static void getStandardResponseFields(IsoMessage response, 
                                                ref int suppliedSpend, ref int discountedSpend, 
                                                ref String auditTraceNumber, ref String retrievalReferenceNumber )
        {
            IsoValue field;

            if (response.HasField(SyreTiaFields.TransactionAmount))
            {
                field = response.GetField(SyreTiaFields.TransactionAmount);
                suppliedSpend = ((CurrencyAmount)field.Value).MinorUnitsValue;
            }

            // Field 6, named by CARDHOLDER_BILLING_AMOUNT, supplies the discounted spend.
            if (response.HasField(CARDHOLDER_BILLING_AMOUNT))
            {
                field = response.GetField(CARDHOLDER_BILLING_AMOUNT);
                discountedSpend = ((CurrencyAmount)field.Value).MinorUnitsValue;
            }

            if (response.HasField(SyreTiaFields.SystemsAuditTraceNumber))
            {
                field = response.GetField(SyreTiaFields.SystemsAuditTraceNumber);
                auditTraceNumber = (String)field.Value;
            }

            if (response.HasField(SyreTiaFields.RetreivalReferenceNumber))
            {
                field = response.GetField(SyreTiaFields.RetreivalReferenceNumber);
                retrievalReferenceNumber = (String)field.Value;
            }

        }

        /// <summary>
        /// Uses the line-item constructor only when RedeemedTransactionData is present, decoding
        /// its ASCII bytes from offset 0. Points balance, earned points, instantly redeemed points
        /// and prepay balance are then set only for fields the reply carries.
        /// </summary>
        protected ILoyaltyEarnResult ExtractLoyaltyEarnResultFromResponse(IsoMessage response)
        {
            LoyaltyEarnResult result;
            IsoValue field;

            int suppliedSpend = 0, discountedSpend = 0;
            String auditTraceNumber = "0", retrievalReferenceNumber = "0";

            if (response == null)
                throw new ArgumentNullException("response");

            getStandardResponseFields(response, ref suppliedSpend, ref discountedSpend, ref auditTraceNumber, ref retrievalReferenceNumber);

            if (response.HasField(SyreTiaFields.RedeemedTransactionData))
            {
                field = response.GetField(SyreTiaFields.RedeemedTransactionData);
                byte[] data = Encoding.ASCII.GetBytes((String)field.Value);
                RedeemTransactionItemBundle[] bundles = PlatformUtils.decodeRedeemedTransactionData(data, 0);
                result = new LoyaltyEarnResult(bundles, suppliedSpend, discountedSpend, auditTraceNumber, retrievalReferenceNumber);
            }
            else
            {
                result = new LoyaltyEarnResult(suppliedSpend, discountedSpend, auditTraceNumber, retrievalReferenceNumber);
            }
            if (response.HasField(SyreTiaFields.PointsBalance))
            {
                field = response.GetField(SyreTiaFields.PointsBalance);
                result.Balance = new LoyaltyValue((String)field.Value);
            }
            if (response.HasField(SyreTiaFields.CreditPoints))
            {
                field = response.GetField(SyreTiaFields.CreditPoints);
                result.Earned = new LoyaltyValue((String)field.Value);
            }
            if (response.HasField(SyreTiaFields.DebitPoints))
            {
                field = response.GetField(SyreTiaFields.DebitPoints);
                result.InstantRedeemed = new LoyaltyValue((String)field.Value);
            }
            if (response.HasField(SyreTiaFields.Balance))
            {
                field = response.GetField(SyreTiaFields.Balance);
                result.PrepayBalance = PlatformUtils.getNumericValue(field);
            }
            return result;
        }


        /// <summary>
        /// Fills the header that every non-reversal request carries: processing code, local date
        /// and time, a fresh audit number, a fixed data-entry string, track 2 data, terminal code
        /// and merchant id. PerformStandardResponseChecks later expects most of these to be echoed.
        /// </summary>
        protected IsoMessage BuildSpendlessStandardMessage(int mti, string processingCode, string track2data)
        {
            IsoMessage m = mfact.NewMessage(mti);
            m.SetField(SyreTiaFields.ProcessingCode, new IsoValue(IsoType.ALPHA, processingCode, 6));
            DateTime dt = DateTime.Now;
            m.SetField(SyreTiaFields.LocalTransactionDateTime, new IsoValue(IsoType.DATE10, dt));
            // Twelve-digit audit number; ReverseLastRequest copies this field, so a reversal names
            // the same trace number as the request it undoes.
            m.SetField(SyreTiaFields.SystemsAuditTraceNumber, new IsoValue(IsoType.NUMERIC, NextAuditNumber, 12));
            // DateTime.Now is read again here, separately from the date-and-time field above.
            m.SetField(SyreTiaFields.LocalTransactionTime, new IsoValue(IsoType.DATE4, DateTime.Now));
            m.SetField(SyreTiaFields.IResponseVariableDataEntryMethod, new IsoValue(IsoType.ALPHA, "000000006000000000000000NN0", 27));
            m.SetField(SyreTiaFields.Track2Data, new IsoValue(IsoType.LLCHAR, PlatformUtils.FormatTrack2Data(track2data)));
            m.SetField(SyreTiaFields.CardAcceptorTerminalIdentifier, new IsoValue(IsoType.NUMERIC, settings.TerminalCode, 16));
            m.SetField(SyreTiaFields.CardAcceptorIdentifier, new IsoValue(IsoType.LLCHAR, settings.MerchantId, 35));
	        return m;
        }

        
        /// <summary>
        /// Adds TransactionAmount in the merchant currency; the balance enquiries pass 0 here.
        /// </summary>
        protected IsoMessage  BuildStandardMessage(int mti, string processingCode, string track2data, int spend)
        {
	        IsoMessage m = BuildSpendlessStandardMessage(mti, processingCode, track2data);
            m.SetField(SyreTiaFields.TransactionAmount, new IsoValue(IsoType.AMOUNT, GetCurrency(spend)));

	        return m;
        }

        protected IsoMessage BuildActivateRequest(string track2data)
        {
            return BuildSpendlessStandardMessage(ACTIVATE_REQUEST, ProcessingCodes.Activate, track2data);
        }

        protected IsoMessage BuildDeactivateRequest(string track2data)
        {
            return BuildSpendlessStandardMessage(DEACTIVATE_REQUEST, ProcessingCodes.Deactivate, track2data);
        }
        
        
        /// <summary>
        /// Spend comes from transactionData.CalculateSpend, so the amount and the encoded line
        /// items in the LLLCHAR field describe the same data. A null collection throws before
        /// anything is built.
        /// </summary>
        protected IsoMessage BuildTransactionMessage(int mti, string processingCode, string track2data, TransactionDataCollection transactionData) {
            if (transactionData == null)
                throw new ArgumentNullException("transactionData");

            int spend = transactionData.CalculateSpend();

            IsoMessage m = BuildStandardMessage(mti, processingCode, track2data, spend);
            m.SetField(SyreTiaFields.EncodedTransactionData, new IsoValue(IsoType.LLLCHAR, PlatformUtils.encodeTransactionData(transactionData)));
             
            return m;
        }
        

        protected IsoMessage BuildPurchaseMessage(string track2data, TransactionDataCollection transactionData) {
            return BuildTransactionMessage(PURCHASE_REQUEST, ProcessingCodes.Spend, track2data, transactionData);
        }

        protected IsoMessage BuildPurchaseRefundMessage(String track2data, int refundAmount)
        {
            return BuildStandardMessage(PURCHASE_REFUND_REQUEST, ProcessingCodes.SpendRefund, track2data, refundAmount);
        }

        protected IsoMessage BuildPrepayDepositMessage(string track2data, int refundAmount)
        {
            return BuildStandardMessage(PREPAY_DEPOSIT_REQUEST, ProcessingCodes.Deposit, track2data, refundAmount);
        }

        protected IsoMessage BuildPrepayDepositRefundMessage(String track2data, int refundAmount) {
            return BuildStandardMessage(DEPOSIT_REFUND_REQUEST, ProcessingCodes.DepositRefund, track2data, refundAmount);
        }

        protected IsoMessage BuildPromotionEarnMessage(String track2data, TransactionDataCollection transactionData) {
            return BuildTransactionMessage(PROMOTION_EARN_REQUEST, ProcessingCodes.Promotion, track2data, transactionData);
        }

        /// <summary>
        /// Same MTI and processing code as the next overload. This one carries line items and a
        /// computed spend, the other only a given spend, and both encode the points through
        /// LoyaltyValue into LoyaltyRedeemValue.
        /// </summary>
        protected IsoMessage BuildLoyaltyRedeemMessage(String track2data, TransactionDataCollection transactionData, int numberOfPointsToRedeem) {
            IsoMessage msg = BuildTransactionMessage(LOYALTY_REDEEM_REQUEST, ProcessingCodes.Redeem, track2data, transactionData);
            String value = new LoyaltyValue(LoyaltyType.Points, numberOfPointsToRedeem).Encode();
            msg.SetField(SyreTiaFields.LoyaltyRedeemValue, new IsoValue(IsoType.LLLCHAR, value));
            return msg;
        }

        protected IsoMessage BuildLoyaltyRedeemMessage(String track2data, int spend, int numberOfPointsToRedeem)
        {
            IsoMessage msg = BuildStandardMessage(LOYALTY_REDEEM_REQUEST, ProcessingCodes.Redeem, track2data, spend);
            String value = new LoyaltyValue(LoyaltyType.Points, numberOfPointsToRedeem).Encode();
            msg.SetField(SyreTiaFields.LoyaltyRedeemValue, new IsoValue(IsoType.LLLCHAR, value));
            return msg;
        }

        protected IsoMessage BuildLoyaltyEarnMessage(String track2data, TransactionDataCollection transactionData) {
            return BuildTransactionMessage(LOYALTY_EARN_REQUEST, ProcessingCodes.LoyaltySpend, track2data, transactionData);
        }

        /// <summary>
        /// The two enquiries share an MTI and send a zero amount; only the processing code (Query
        /// or Balance) tells them apart.
        /// </summary>
        protected IsoMessage BuildBalanceEnquiryMessage(String track2data) {
            return BuildStandardMessage(BALANCE_ENQUIRY_MESSAGE, ProcessingCodes.Query, track2data, 0);
        }

        protected IsoMessage BuildPrepayBalanceEnquiryMessage(String track2data) {
            return BuildStandardMessage(BALANCE_ENQUIRY_MESSAGE, ProcessingCodes.Balance, track2data, 0);
        }

        /// <summary>
        /// Example: {11, 41} gives "Error in returned fields:11, 41", with no space after the colon
        /// and no trailing separator.
        /// </summary>
        private static String BuildInvalidEchoedFieldsMessage(int[] invalidFields) {
            StringBuilder message = new StringBuilder();
            message.Append("Error in returned fields:");
            for (int i = 0; i < invalidFields.Length; i++) {
                message.Append(invalidFields[i]);
                if (i < invalidFields.Length - 1) {
                    message.Append(", ");
                }

            }
            return message.ToString();
        }

        /// <summary>
        /// Returns, in fieldsToCheck order, the field numbers that were sent but came back missing
        /// or with different ToString text. Fields absent from the sent message are skipped, and an
        /// empty array means every checked field matched.
        /// </summary>
        protected static int[] CheckEchoedFields(IsoMessage sent, IsoMessage received, int[] fieldsToCheck)
        {
            List<int> errorFields = new List<int>();

            foreach (int field in fieldsToCheck)
            {
                if (sent.HasField(field))
                {
                    if (!received.HasField(field))
                    {
                        errorFields.Add(field);
                    }
                    else
                    {
                        IsoValue sentValue = sent.GetField(field);
                        IsoValue receivedValue = received.GetField(field);
                        if(!sentValue.ToString().Equals(receivedValue.ToString()))
                        {
                            errorFields.Add(field);
                        }
                    }
                }
            }
            return errorFields.ToArray();
        }

        /// <summary>
        /// Initialises the platform using the specified configuration file
        /// </summary>
        /// <param name="filename">path to XML file containing the RalvoniaPlatform settings</param>
        public void Initialise(string filename)
        {
            // loadSettings lets file and XML errors propagate; only a null deserialization result
            // reaches the flag check.
            loadSettings(filename);
            if (!settingsLoaded) {
                throw new RalvoniaPlatformException(Messages.SettingsNotLoaded);
            }
        }

        /// <summary>
        /// Obtain the opening loyalty balance for a card
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <returns>the loyalty balance</returns>
        public int LoyaltyBalanceEnquiry(String track2data)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildBalanceEnquiryMessage(track2data);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);

            // The balance is the numeric value of the reply's PointsBalance field, read after the
            // checks have passed.
            IsoValue result = response.GetField(SyreTiaFields.PointsBalance);
            return PlatformUtils.getNumericValue(result);
        }

        /// <summary>
        /// Obtain the opening prepay balance for a card
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <returns>the prepay balance</returns>
        public int PrepayBalanceEnquiry(String track2data)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildPrepayBalanceEnquiryMessage(track2data);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);

            IsoValue result = response.GetField(SyreTiaFields.Balance);
            return PlatformUtils.getNumericValue(result);
        }

        /// <summary>
        /// Earn loyalty based upon a number of transactions
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="purchases">the transactions</param>
        /// <returns>the number of points earned</returns>
        public ILoyaltyEarnResult EarnLoyalty(String track2data, TransactionDataCollection purchases)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildLoyaltyEarnMessage(track2data, purchases);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);
            // The reply is read with the same extractor that Purchase, PromotionEarn and
            // PurchaseRefund use.
            return ExtractLoyaltyEarnResultFromResponse(response);
        }

        /// <summary>
        /// Earn promotions based upon a number of transactions
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="purchases">the transactions</param>
        /// <returns>the number of points earned</returns>
        public ILoyaltyEarnResult PromotionEarn(String track2data, TransactionDataCollection purchases)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildPromotionEarnMessage(track2data, purchases);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);
            ILoyaltyEarnResult result = ExtractLoyaltyEarnResultFromResponse(response);
            return result;
        }

        /// <summary>
        /// The points figure comes from the reply's LoyaltyRedeemValue field, alongside the
        /// standard amount, trace and retrieval fields.
        /// </summary>
        IRedeemLoyaltyResult getRedeemResultFromResponse(IsoMessage response)
        {
            int suppliedSpend = 0, discountedSpend = 0;
            String auditTraceNumber = "0", retrievalReferenceNumber = "0";

            getStandardResponseFields(response, ref suppliedSpend, ref discountedSpend, ref auditTraceNumber, ref retrievalReferenceNumber);
  
            IsoValue result = response.GetField(SyreTiaFields.LoyaltyRedeemValue);
            int points = PlatformUtils.getNumericValue(result);
            return new RedeemLoyaltyResult(suppliedSpend, discountedSpend, auditTraceNumber, retrievalReferenceNumber, points);
        }

        /// <summary>
        /// Redeem loyalty for a transaction
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="purchases">the transactions</param>
        /// <param name="numberOfPoints">the number of points to redeem</param>
        /// <returns>the number of points redeemed</returns>
        public IRedeemLoyaltyResult RedeemLoyalty(String track2data, TransactionDataCollection purchases, int numberOfPoints)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildLoyaltyRedeemMessage(track2data, purchases, numberOfPoints);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);

            return getRedeemResultFromResponse(response);
        }

        /// <summary>
        ///  Redeem loyalty to subsidise an amount. Does not decode line item data.
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="spend">the spend value</param>
        /// <param name="numberOfPoints">points that are to be redeemed</param>
        /// <returns></returns>
        public IRedeemLoyaltyResult RedeemLoyaltyFromSpend(String track2data, int spend, int numberOfPoints)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            // This overload sends no line items, so the request carries only the given spend and
            // points.
            IsoMessage msg = BuildLoyaltyRedeemMessage(track2data, spend, numberOfPoints);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);

            return getRedeemResultFromResponse(response);
        }

        /// <summary>
        /// Perform a purchase transaction, earning loyalty
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="purchases">the transactions</param>
        public ILoyaltyEarnResult Purchase(String track2data, TransactionDataCollection purchases)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            // Same flow as EarnLoyalty and PromotionEarn with the same MTI; only the processing
            // code differs.
            IsoMessage msg = BuildPurchaseMessage(track2data, purchases);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);
            ILoyaltyEarnResult result = ExtractLoyaltyEarnResultFromResponse(response);
            return result;
        }

        /// <summary>
        /// Making a refund against a card using eftpos
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="refundAmount">amount to refund</param>
        /// <returns></returns>
        public ILoyaltyEarnResult PurchaseRefund(String track2data, int refundAmount)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }

            // The refund goes out as a 0x2400 request with an amount and no line items.
            IsoMessage msg = BuildPurchaseRefundMessage(track2data, refundAmount);
            IsoMessage response = SendMessageAndWait(msg);

            PerformStandardResponseChecks(msg, response);

            return ExtractLoyaltyEarnResultFromResponse(response);
        }

        /// <summary>
        /// Make a prepayment deposit against a card
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="amountToDeposit">amount to deposit defined as an int "cents" value</param>
        public int PrepayDeposit(String track2data, int amountToDeposit)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildPrepayDepositMessage(track2data, amountToDeposit);
            IsoMessage response  = SendMessageAndWait(msg);
            PerformStandardResponseChecks(msg, response);
            // -1 stands for a reply without a Balance field; otherwise the balance is that field's
            // numeric value.
            if (response.HasField(SyreTiaFields.Balance))
            {
                return PlatformUtils.getNumericValue(response.GetField(SyreTiaFields.Balance));
            }
            return -1;
        }

        /// <summary>
        /// Refund a prepayment deposit for a card
        /// </summary>
        /// <param name="track2data">Formatted ISO track 2 data</param>
        /// <param name="amountToRefund">amount to refund from the card's balance</param>
        public int DepositRefund(String track2data, int amountToRefund) {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }

            IsoMessage msg = BuildPrepayDepositRefundMessage(track2data, amountToRefund);
            IsoMessage response = SendMessageAndWait(msg);
            PerformStandardResponseChecks(msg, response);
            // Same -1 result as PrepayDeposit when the reply has no Balance field.
            if (response.HasField(SyreTiaFields.Balance))
            {
                return PlatformUtils.getNumericValue(response.GetField(SyreTiaFields.Balance));
            }
            return -1;
        }

        /// <summary>
        /// Activates a card - first step in card sale
        /// </summary>
        /// <param name="track2data">formatted ISO track 2 data</param>
        public void ActivateCard(String track2data)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            // Activation and deactivation send no amount; success means only that the standard
            // checks passed without throwing.
            IsoMessage msg = BuildActivateRequest(track2data);
            IsoMessage response = SendMessageAndWait(msg);
            PerformStandardResponseChecks(msg, response);
        }

        /// <summary>
        /// Deactivates a card
        /// </summary>
        /// <param name="track2data">formatted ISO track 2 data</param>
        public void DeactivateCard(String track2data)
        {
            if (!settingsLoaded)
            {
                throw new InvalidOperationException(Messages.SettingsNotLoaded);
            }
            IsoMessage msg = BuildDeactivateRequest(track2data);
            IsoMessage response = SendMessageAndWait(msg);
            PerformStandardResponseChecks(msg, response);
        }

        /// <summary>
        /// Wraps the most recent parsed reply with the configured currency code; that reply is kept
        /// even when the checks on it threw.
        /// </summary>
        public ISyreTiaResponse getLastResponse()
        {
            return new SyreTiaResponse(lastResponse, settings.MerchantCurrencyCode);
        }

        /// <summary>
        /// Builds a reversal from caller-supplied values rather than a stored request and reuses
        /// the given trace number instead of drawing a new one. It skips the settingsLoaded and
        /// echo checks, and a reply with no response code counts as success.
        /// </summary>
        public void ReverseTransaction(string processingCode, String traceNumber, String retreivalRequestNumber ,String track2data)
        {
            IsoMessage m = mfact.NewMessage(REVERSAL_REQUEST);
            m.SetField(SyreTiaFields.ProcessingCode, new IsoValue(IsoType.ALPHA, processingCode, 6));
            m.SetField(SyreTiaFields.CardAcceptorTerminalIdentifier, new IsoValue(IsoType.NUMERIC, settings.TerminalCode, 16));
            m.SetField(SyreTiaFields.CardAcceptorIdentifier, new IsoValue(IsoType.LLCHAR, settings.MerchantId, 35));
            m.SetField(SyreTiaFields.SystemsAuditTraceNumber, new IsoValue(IsoType.NUMERIC, traceNumber, 12));
            m.SetField(SyreTiaFields.RetreivalReferenceNumber, new IsoValue(IsoType.ALPHA, retreivalRequestNumber, 12));
            m.SetField(SyreTiaFields.Track2Data, new IsoValue(IsoType.LLCHAR, PlatformUtils.FormatTrack2Data(track2data)));
            IsoMessage response = SendMessageAndWait(m);
            if (response.HasField(SyreTiaFields.TerminalServerResponseCode))
            {
                IsoValue resultCode = response.GetField(SyreTiaFields.TerminalServerResponseCode);
                if (!((String)resultCode.Value).Equals("0000"))
                {
                    throw new RalvoniaServerException(Convert.ToInt32(resultCode.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Returns quietly when nothing has been sent yet. Otherwise copies whichever identifying
        /// fields the last request had, and sends the reversal under that request's MTI-independent
        /// identifiers.
        /// </summary>
        public void ReverseLastRequest()
        {
            if (lastRequest == null) {
                return;
            }
            IsoMessage m = mfact.NewMessage(REVERSAL_REQUEST);
            if (lastRequest.HasField(SyreTiaFields.ProcessingCode))
            {
                m.SetField(SyreTiaFields.ProcessingCode, lastRequest.GetField(SyreTiaFields.ProcessingCode));
            }
            if (lastRequest.HasField(SyreTiaFields.CardAcceptorTerminalIdentifier))
            {
                m.SetField(SyreTiaFields.CardAcceptorTerminalIdentifier, lastRequest.GetField(SyreTiaFields.CardAcceptorTerminalIdentifier));
            }
            if (lastRequest.HasField(SyreTiaFields.CardAcceptorIdentifier))
            {
                m.SetField(SyreTiaFields.CardAcceptorIdentifier, lastRequest.GetField(SyreTiaFields.CardAcceptorIdentifier));
            }
            if (lastRequest.HasField(SyreTiaFields.SystemsAuditTraceNumber))
            {
                m.SetField(SyreTiaFields.SystemsAuditTraceNumber, lastRequest.GetField(SyreTiaFields.SystemsAuditTraceNumber));
            }
            // The retrieval reference is added only when lastResponse echoed the request's audit
            // trace number, which shows that the reply belongs to that request.
            if (lastResponse != null && lastResponse.HasField(SyreTiaFields.RetreivalReferenceNumber)
                && CheckEchoedFields(lastRequest, lastResponse, new int[] { SyreTiaFields.SystemsAuditTraceNumber }).Length == 0)
            {
                m.SetField(SyreTiaFields.RetreivalReferenceNumber, lastResponse.GetField(SyreTiaFields.RetreivalReferenceNumber));
            }
            if (lastRequest.HasField(SyreTiaFields.Track2Data))
            {
                m.SetField(SyreTiaFields.Track2Data, lastRequest.GetField(SyreTiaFields.Track2Data));
            }
            // SendMessageAndWait records this reversal as the new lastRequest.
            IsoMessage response = SendMessageAndWait(m);
            if (response.HasField(SyreTiaFields.TerminalServerResponseCode))
            {
                IsoValue resultCode = response.GetField(SyreTiaFields.TerminalServerResponseCode);
                if (!((String)resultCode.Value).Equals("0000"))
                {
                    throw new RalvoniaServerException(Convert.ToInt32(resultCode.Value, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
