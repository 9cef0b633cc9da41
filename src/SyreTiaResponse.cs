using System;
using Solab.Iso8583;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	internal class SyreTiaResponse : ISyreTiaResponse
	{
		private int originalTransactionAmount;
		private int actualTransactionAmount;
		private DateTime transmissionDateAndTime;
		private string systemAuditTraceNumber;
		private DateTime localTransactionDateAndTime;
		private string messageErrorIndicator;
		private string retrievalReferenceNumber;
		private string approvalCode;
		private string actionCode;
		private string terminalId;
		private string merchantCode;
		private string processingCode;

		public int OriginalTransactionAmount
		{
			get
			{
				return originalTransactionAmount;
			}
		}

		public int ActualTransactionAmount 
		{
			get
			{
				return actualTransactionAmount;
			}
		}

		public DateTime TransmissionDateAndTime
		{
			get
			{
				return transmissionDateAndTime;
			}
		}

		public string SystemAuditTraceNumber
		{
			get
			{
				return systemAuditTraceNumber;
			}
		}

		public DateTime LocalTransactionDateAndTime
		{
			get
			{
				return localTransactionDateAndTime;
			}
		}

		public string MessageErrorIndicator
		{
			get
			{
				return messageErrorIndicator;
			}
		}

		public string RetrievalReferenceNumber
		{
			get
			{
				return retrievalReferenceNumber;
			}
		}

		public string ApprovalCode
		{
			get
			{
				return approvalCode;
			}
		}

		public string ActionCode
		{
			get
			{
				return actionCode;
			}
		}

		public string TerminalId
		{
			get
			{
				return terminalId;
			}
		}

		public string MerchantCode
		{
			get
			{
				return merchantCode;
			}
		}

		public string ProcessingCode
		{
			get
			{
				return processingCode;
			}
		}

		private const string NOTPRESENT = "NOTPRESENT";

		private static string getStringValue(IsoMessage msg, int fieldNum, string ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return (string)val.Value;
			}
			else return ifNotPresent;
		}
		private static DateTime getDateTimeValue(IsoMessage msg, int fieldNum, DateTime ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return (DateTime)val.Value;
			}
			else return ifNotPresent;
		}
		private static int getCurrencyValue(IsoMessage msg, int fieldNum, int ifNotPresent, int merchantCurrencyCode)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );

				// for the time being we'll treat all custom numeric 
				//   fields like the Currency values, and take the value
				//   as being Minor Unit initialized based on the merchant 
				//   currency settings.
				return ((CurrencyAmount)val.Value).MinorUnitsValue;
			}			
			else return ifNotPresent;
		}
		private static int getIntValue(IsoMessage msg, int fieldNum, int ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return PlatformUtils.getNumericValue(val);
			}			
			else return ifNotPresent;
		}


		public SyreTiaResponse(IsoMessage response, int merchantCurrencyCode)
		{
			originalTransactionAmount	= SyreTiaResponse.getCurrencyValue ( response, 4, -1, merchantCurrencyCode);
			actualTransactionAmount		= SyreTiaResponse.getCurrencyValue ( response, 6, -1, merchantCurrencyCode);
			transmissionDateAndTime		= SyreTiaResponse.getDateTimeValue ( response, 7, DateTime.MinValue);
			systemAuditTraceNumber		= getStringValue ( response, 11, SyreTiaResponse.NOTPRESENT );
			localTransactionDateAndTime	= SyreTiaResponse.getDateTimeValue ( response, 12, DateTime.MinValue);
			messageErrorIndicator		= getStringValue ( response, 18, SyreTiaResponse.NOTPRESENT );
			retrievalReferenceNumber	= getStringValue ( response, 37, SyreTiaResponse.NOTPRESENT );
			approvalCode				= getStringValue ( response, 38, SyreTiaResponse.NOTPRESENT );
			actionCode					= getStringValue ( response, 39, SyreTiaResponse.NOTPRESENT );
			terminalId					= getStringValue ( response, 41, SyreTiaResponse.NOTPRESENT );
			merchantCode				= getStringValue ( response, 42, SyreTiaResponse.NOTPRESENT );
			processingCode				= getStringValue ( response, 3, SyreTiaResponse.NOTPRESENT );
		}
	}
}
