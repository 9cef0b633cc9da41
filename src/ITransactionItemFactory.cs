/*
 * Factory contract with one method per item kind, each building a TransactionItem from a code, an
 * integer unit price and a name.
 */
using System;

namespace Ralvonia.HostComms
{   
    public interface ITransactionItemFactory
    {
        TransactionItem CreateCouponCode(String code, int unitPrice, String name);

        TransactionItem CreateEGiftCode(String code, int unitPrice, String name);

        TransactionItem CreateProductSku(String code, int unitPrice, String name);

        TransactionItem CreatePromotionCode(String code, int unitPrice, String name);
    }  

}
