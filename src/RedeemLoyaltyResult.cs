/*
 * Holds the outcome of a loyalty redemption as read-only values fixed at construction: the spend
 * before and after discount, the audit trace and retrieval reference numbers, and the new balance.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	internal class RedeemLoyaltyResult : IRedeemLoyaltyResult
	{
		private int suppliedSpend;
		private int discountedSpend;
		private string auditTraceNumber;
		private string retrievalReferenceNumber;
		private int newBalance;

		/// <summary>
		/// Leaves every value at its default, zero for numbers and null for the two strings.
		/// </summary>
		public RedeemLoyaltyResult() 
		{
		}

		/// <summary>
		/// Arguments are stored without checks.
		/// </summary>
		public RedeemLoyaltyResult(int suppliedSpend, int discountedSpend, string auditTraceNumber, string retrievalReferenceNumber, int newBalance) 
		{
			this.suppliedSpend = suppliedSpend;
			this.discountedSpend = discountedSpend;
			this.auditTraceNumber = auditTraceNumber;
			this.retrievalReferenceNumber = retrievalReferenceNumber;
			this.newBalance = newBalance;
		}

		public int SuppliedSpend
		{
			get
			{
				return suppliedSpend;
			}
		}

		public int DiscountedSpend
		{
			get
			{
				return discountedSpend;
			}
		}

		public string AuditTraceNumber
		{
			get
			{
				return auditTraceNumber;
			}
		}

		public string RetrievalReferenceNumber
		{
			get
			{
				return retrievalReferenceNumber;
			}
		}
		public int NewBalance
		{
			get
			{
				return newBalance;
			}
		}

		/// <summary>
		/// Joins labels and values into one line for logging; a null number string adds nothing
		/// after its label.
		/// </summary>
		public string toDebugString()
		{
			StringBuilder builder = new StringBuilder();

			builder.Append( "[RedeemLoyaltyResult:" );

			builder.Append("Supplied Spend:");
			builder.Append(SuppliedSpend);
			builder.Append(", Discountedspend:");
			builder.Append(DiscountedSpend);
			builder.Append(", AuditTraceNum:");
			builder.Append(AuditTraceNumber);
			builder.Append(", Remote Transaction Id:");
			builder.Append(RetrievalReferenceNumber);
			builder.Append("New Balance:");
			builder.Append(NewBalance);

			return builder.ToString();
		}

	}
}
