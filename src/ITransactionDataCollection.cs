/*
 * Basket contract: add items singly, with a quantity or as bundles, compute total spend as an int,
 * and fetch bundles grouped by item kind.
 */
namespace Ralvonia.HostComms
{   
    public interface ITransactionDataCollection
    {
        void Add(TransactionItem itemToAdd);

        void Add(TransactionItem itemToAdd, int numberOfItems);

        void Add(TransactionItemBundle bundle);

        int CalculateSpend();

        int Count { get; }

        ITransactionItemBundle[] GetCouponBundles();

        ITransactionItemBundle[] GetEGiftBundles();

        ITransactionItemBundle[] GetProductBundles();

        ITransactionItemBundle[] GetPromotionCodeBundles();
    }  
  
}
