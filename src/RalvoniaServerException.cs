/*
 * Wraps an integer action code from the host as an exception. Message ignores the base exception
 * text. Instead it looks the code up in a static table built once by the static constructor, and
 * falls back to fixed text for codes outside it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class RalvoniaServerException : Exception, IRalvoniaServerException
	{
		/// <summary>
		/// The code given to the constructor, unchanged.
		/// </summary>
		public int ActionCode
		{
			get
			{
				return actionCode;
			}
		}

		/// <summary>
		/// The Message about the possible error reason. 
		/// </summary>
		/// <returns>Exception message.</returns>
		public override string Message
		{
			get
			{
				// ContainsKey keeps unknown codes from throwing KeyNotFoundException; for example
				// 1016 yields "Not sufficient fund" while 1234 yields the fallback text.
				if (messages.ContainsKey(actionCode))
					return messages[actionCode];

				return "No message for given action code";
			}
		}

		/// <summary>
		/// Shared by all instances and filled only in the static constructor, so lookups never
		/// change it.
		/// </summary>
		private static Dictionary<int, string> messages;
		private int actionCode;
		/// <summary>
		/// Runs once before the type is first used; Dictionary.Add throws on a repeated key, so
		/// each code may appear only once in this list.
		/// </summary>
		static RalvoniaServerException()
		{
			messages = new Dictionary<int, string>();
			messages.Add(0, "Transaction approved");
			messages.Add(1000, "Transaction rejected");
			messages.Add(1001, "Expired card");
			messages.Add(1002, "Suspected fraud card");
			messages.Add(1004, "Restricted or deactivated card");
			messages.Add(1007, "Refer to card issuer");
			messages.Add(1009, "Invalid card acceptor");
			messages.Add(1011, "Invalid card number");
			messages.Add(1012, "Invalid coupon number");
			messages.Add(1015, "Requested processing code not supported");
			messages.Add(1016, "Not sufficient fund");
			messages.Add(1017, "No fund for refund");
			messages.Add(1022, "Security violation");
			messages.Add(1025, "Card not activated");
			messages.Add(1026, "Card already active");
			messages.Add(1027, "Card already deactivated");
			messages.Add(1028, "Card activation failed");
			messages.Add(1029, "Card deactivation failed");
			messages.Add(1030, "Currency not supported");
			messages.Add(1035, "Account closed");
			messages.Add(1040, "User is not active");
			messages.Add(1041, "Merchant group is not active");
			messages.Add(1042, "Coupon data error");
			messages.Add(1043, "Coupon not active");
			messages.Add(1051, "Loyalty redemption allowed for registered users only");
			messages.Add(1054, "Vendor not found");
			messages.Add(1055, "vendor not effective");
			messages.Add(1056, "Vendor data invalid");
			messages.Add(1064, "Declined, transaction processed offline");
			messages.Add(1065, "Declined, unable to process offline");
			messages.Add(1800, "Unable to process loyalty earned");
			messages.Add(1801, "Unable to redeem loyalty");
			messages.Add(1810, "Loyalty location eligibility error");
			messages.Add(1820, "Loyalty date range error");
			messages.Add(1830, "Loyalty time range error");
			messages.Add(1899, "Loyalty processing error");
			messages.Add(1900, "Invalid reference number");
			messages.Add(1901, "Invalid void transaction");
			messages.Add(3007, "Date format error");
			messages.Add(3008, "Terminal data error");
			messages.Add(3009, "Invalid data error");
			messages.Add(9991, "Prepaid eligibility error");
			messages.Add(9994, "Below TXN amount limit");
			messages.Add(9995, "Over TXN amount limit");
			messages.Add(9996, "Over card balance limit");
			messages.Add(9997, "TRACK2 error");
			messages.Add(9998, "Gift Data Error");
			messages.Add(9999, "Network error");
		}

		/// <summary>
		/// No message is passed to the base constructor because Message is computed from the code,
		/// which also maps 0 to "Transaction approved".
		/// </summary>
		public RalvoniaServerException(int actionCode)
		{
			this.actionCode = actionCode;
		}
	}
}
