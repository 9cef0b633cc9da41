/*
 * Copies selected fields of a parsed IsoMessage response into read-only properties, once, in the
 * constructor. Each field goes through a helper that checks HasField first and returns a marker
 * value when the field is absent: -1 for amounts, DateTime.MinValue for times and NOTPRESENT for
 * text. Some fields are named through SyreTiaFields constants and others by literal number. A
 * present field whose value has a different type than the one its helper casts to throws
 * InvalidCastException.
 */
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

		/// <summary>
		/// Returned for absent text fields, so callers should test for this string rather than
		/// null.
		/// </summary>
		private const string NOTPRESENT = "NOTPRESENT";

		/// <summary>
		/// The field value must already be a string in the parsed message; the cast does no
		/// conversion.
		/// </summary>
		private static string getStringValue(IsoMessage msg, int fieldNum, string ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return (string)val.Value;
			}
			else return ifNotPresent;
		}
		/// <summary>
		/// Same pattern for times; a present field must hold a DateTime.
		/// </summary>
		private static DateTime getDateTimeValue(IsoMessage msg, int fieldNum, DateTime ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return (DateTime)val.Value;
			}
			else return ifNotPresent;
		}
		/// <summary>
		/// A present field must have been parsed into a CurrencyAmount, whose MinorUnitsValue is
		/// returned.
		/// </summary>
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
		/// <summary>
		/// Hands conversion of a present field to PlatformUtils.getNumericValue.
		/// </summary>
		private static int getIntValue(IsoMessage msg, int fieldNum, int ifNotPresent)
		{
			if ( msg.HasField(fieldNum) ) 
			{
				IsoValue val = msg.GetField ( fieldNum );
				return PlatformUtils.getNumericValue(val);
			}			
			else return ifNotPresent;
		}


		/// <summary>
		/// Reads every field up front, so the values here do not follow later changes to the
		/// response.
		/// </summary>
		public SyreTiaResponse(IsoMessage response, int merchantCurrencyCode)
		{
			originalTransactionAmount	= getCurrencyValue ( response, SyreTiaFields.TransactionAmount, -1, merchantCurrencyCode);
			// Both amounts default to -1 so an absent amount can be told apart from a zero amount.
			actualTransactionAmount		= getCurrencyValue ( response, 6, -1, merchantCurrencyCode);
			transmissionDateAndTime		= getDateTimeValue ( response, 7, DateTime.MinValue);
			systemAuditTraceNumber		= getStringValue ( response, SyreTiaFields.SystemsAuditTraceNumber, NOTPRESENT );
			localTransactionDateAndTime	= getDateTimeValue ( response, SyreTiaFields.LocalTransactionDateTime, DateTime.MinValue);
			messageErrorIndicator		= getStringValue ( response, 18, NOTPRESENT );
			retrievalReferenceNumber	= getStringValue ( response, SyreTiaFields.RetreivalReferenceNumber, NOTPRESENT );
			approvalCode				= getStringValue ( response, 38, NOTPRESENT );
			// The action code is kept as the text of the field, not converted to a number.
			actionCode					= getStringValue ( response, SyreTiaFields.TerminalServerResponseCode, NOTPRESENT );
			terminalId					= getStringValue ( response, SyreTiaFields.CardAcceptorTerminalIdentifier, NOTPRESENT );
			merchantCode				= getStringValue ( response, SyreTiaFields.CardAcceptorIdentifier, NOTPRESENT );
			processingCode				= getStringValue ( response, SyreTiaFields.ProcessingCode, NOTPRESENT );
		}
	}
}
