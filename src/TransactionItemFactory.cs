/*
 * Builds TransactionItem objects whose ItemType is fixed by the method called. That type decides
 * which Get...Bundles list the item lands in and whether CalculateSpend counts it, since only
 * ProductSku items add to spend.
 */
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class TransactionItemFactory : ITransactionItemFactory
	{
		public TransactionItem CreateProductSku(string code, int unitPrice, string name) 
		{
			return new TransactionItem(ItemType.ProductSku, code, unitPrice, name);
		}

		public TransactionItem CreatePromotionCode(string code, int unitPrice, string name)
		{
			return new TransactionItem(ItemType.PromotionCode, code, unitPrice, name);
		}

		public TransactionItem CreateCouponCode(string code, int unitPrice, string name)
		{
			return new TransactionItem(ItemType.CouponCode, code, unitPrice, name);
		}

		public TransactionItem CreateEGiftCode(string code, int unitPrice, string name)
		{
			return new TransactionItem(ItemType.EGiftCode, code, unitPrice, name);
		}
	}
}
