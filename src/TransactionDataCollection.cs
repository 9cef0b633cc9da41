/*
 * Gathers transaction items by their Key and keeps one bundle per key, whose count grows when the
 * same key is added again. The Get...Bundles methods filter the bundles by ItemType.
 * CalculateSpend totals unit price times count over product bundles only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class TransactionDataCollection : ITransactionDataCollection
	{
		private Dictionary<TransactionItemKey, TransactionItemBundle> members;

		/// <summary>
		/// Counts distinct keys, not units; adding one item twice gives 1.
		/// </summary>
		public int Count
		{
			get
			{
				return members.Count;
			}
		}

		public TransactionDataCollection()
		{
			members = new Dictionary<TransactionItemKey, TransactionItemBundle>();
		}

		/// <summary>
		/// Only the bundle's Item and Count are taken; the bundle object itself, and any extra data
		/// of a subclass such as RedeemTransactionItemBundle, is not stored.
		/// </summary>
		public void Add(TransactionItemBundle bundle) 
		{
			if(bundle == null)
				throw new ArgumentNullException("bundle");

			Add(bundle.Item, bundle.Count);
		}

		public void Add(TransactionItem itemToAdd)
		{
			Add(itemToAdd, 1);
		}

		public void Add(TransactionItem itemToAdd, int numberOfItems)
		{
			TransactionItemBundle itemBundle;
			if (members.ContainsKey(itemToAdd.Key)) 
			{
				// The first item stored under a key is kept; a later item with the same key but
				// another price only adds to the count.
				itemBundle = members[itemToAdd.Key];
				itemBundle.Count += numberOfItems;
			}
			else 
			{
				itemBundle = new TransactionItemBundle();
				itemBundle.Item = itemToAdd;
				itemBundle.Count = numberOfItems;
				members.Add(itemToAdd.Key, itemBundle);
			}
		}

		public int CalculateSpend() 
		{
			int spend = 0;
			ITransactionItemBundle[] allProducts = GetProductBundles();
			foreach (TransactionItemBundle itemBundle in allProducts) 
			{
				// For example, one SKU priced 250, added with counts 2 and 3, gives 250 * 5 =
				// 1250.
				spend += itemBundle.Item.UnitPrice * itemBundle.Count;
			}
			return spend;
		}

		private ITransactionItemBundle[] GetSpecificBundles(ItemType searchType) 
		{
			List<TransactionItemBundle> bundles = new List<TransactionItemBundle>();
			foreach (TransactionItemBundle itemBundle in members.Values) 
			{
				if (itemBundle.Item.ItemType == searchType) 
				{
					bundles.Add(itemBundle);
				}
			}
			return bundles.ToArray();
		}

		public ITransactionItemBundle[] GetProductBundles () 
		{
			return GetSpecificBundles(ItemType.ProductSku);
		}
		public ITransactionItemBundle[] GetPromotionCodeBundles () 
		{
			return GetSpecificBundles(ItemType.PromotionCode);
		}
		public ITransactionItemBundle[] GetCouponBundles () 
		{
			return GetSpecificBundles(ItemType.CouponCode);
		}
		public ITransactionItemBundle[] GetEGiftBundles () 
		{
			return GetSpecificBundles(ItemType.EGiftCode);
		}

		public IEnumerator GetEnumerator()
		{
			return members.Values.GetEnumerator();
		}
	}
}
