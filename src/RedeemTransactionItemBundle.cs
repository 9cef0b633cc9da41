using System.Text;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	/// <summary>
	/// Adds redeem details to a bundle. TransactionDataCollection.Add(TransactionItemBundle) copies
	/// only Item and Count, so these fields are not kept there.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class RedeemTransactionItemBundle : TransactionItemBundle, IRedeemTransactionItemBundle
	{
		private LoyaltyRedeemType redeemType;
		private int redeemValue;
		private string[] receiptLines;

		/// <summary>
		/// Should only be used for REDEEM Loyalty Transactions. <br/>
		/// TYPE indicates the type of Loyalty Redeem.
		/// </summary>
		public LoyaltyRedeemType RedeemType
		{
			get
			{
				return redeemType;
			}
			set
			{
				redeemType = value;
			}
		}
		/// <summary>
		/// Should only be used for REDEEM Loyalty Transactions. <br/>
		/// REDEEM VALUE is the amount that the customer will get in exchange for their Loyalty points. 
		/// </summary>
		public int RedeemValue
		{
			get
			{
				return redeemValue;
			}
			set
			{
				redeemValue = value;
			}
		}
		/// <summary>
		/// Should only be used for REDEEM Loyalty Transactions. <br/>
		/// RECEIPTLINES is a list of strings that describes the Loyalty redeem.
		/// </summary>
		public string[] ReceiptLines
		{
			get
			{
				// Returns the stored array itself, so changes the caller makes to it show up here.
				return receiptLines;
			}
			set
			{
				receiptLines = value;
			}
		}

		/// <summary>
		/// Item must be set. The receipt section appears only when there is at least one line, and
		/// every line, the last included, is followed by ", ".
		/// </summary>
		public override string ToDebugString()
		{
			StringBuilder builder = new StringBuilder();

			builder.Append( "[ RedeemTransactionItembundle: Item="  );
			builder.Append( Item.ToDebugString()  );
			builder.Append( ", Count="  );
			builder.Append( Count  );
			builder.Append( ", RedeemType="  );
			builder.Append( RedeemType  );
			builder.Append( ", RedeemValue="  );
			builder.Append( RedeemValue  );
			if ( ReceiptLines != null && ReceiptLines.Length > 0 )
			{
				builder.Append( ", ReceiptLines:["  );
				foreach ( string line in ReceiptLines)
				{
					builder.Append( line  );
					builder.Append( ", " );
				}
				builder.Append( "] " );
			}
			builder.Append( "]" );

			return builder.ToString();
		}
	}
}
