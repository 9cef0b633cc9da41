/*
 * Pairs a transaction item with a count; both are settable so the collection can raise the count
 * in place. ToDebugString is virtual so RedeemTransactionItemBundle can add its redeem fields, and
 * it requires Item to be set.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class TransactionItemBundle : ITransactionItemBundle
	{
		private TransactionItem item;
		private int numItems;

		public TransactionItem Item
		{
			get
			{
				return item;
			}
			set
			{
				item = value;
			}
		}

		public int Count
		{
			get
			{
				return numItems;
			}
			set
			{
				numItems = value;
			}
		}

		public virtual string ToDebugString()
		{
			StringBuilder builder = new StringBuilder();

			builder.Append( "[TransactionItem : " );
			builder.Append( Item.ToDebugString() );
			builder.Append( ", " );
			builder.Append( "Count = " );
			builder.Append( Count );
			builder.Append( "]" );

			return builder.ToString();
		}

		public TransactionItemBundle()
		{
		}
	}
}
