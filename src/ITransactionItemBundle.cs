/*
 * Pairs one TransactionItem with a settable count, plus a debug text form.
 */
using System;


namespace Ralvonia.HostComms
{
    public interface ITransactionItemBundle
    {
        int Count { get; set; }

        TransactionItem Item { get; set; }

        String ToDebugString();
    }
   
}
