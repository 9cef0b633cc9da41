/*
 * Declares the card-host operations: initialisation from a file name, reversal of the last request
 * or of a given one, loyalty earn, balance, redeem and promotion calls, purchase and refund,
 * prepaid deposit and balance, and card activation or deactivation. Most card operations take raw
 * track-2 data. Basket-based ones also take a TransactionDataCollection, and results come back as
 * ints or result interfaces.
 */
using System;


namespace Ralvonia.HostComms

{
    public interface IRalvoniaPlatform
    {
        void Initialise(String filename);
        ISyreTiaResponse getLastResponse();
        
        void ReverseLastRequest();

        void ReverseTransaction(String processingCode, String traceNumber, String retreivalRequestNumber, String track2data);

        ILoyaltyEarnResult EarnLoyalty(String track2data, TransactionDataCollection purchases); 
        
        int LoyaltyBalanceEnquiry(String track2data);
        
        IRedeemLoyaltyResult RedeemLoyalty(String track2data, TransactionDataCollection purchases, int numberOfPoints);

        IRedeemLoyaltyResult RedeemLoyaltyFromSpend(String track2data, int spend, int numberOfPoints);

        ILoyaltyEarnResult PromotionEarn(String track2data, TransactionDataCollection purchases);
        
        ILoyaltyEarnResult Purchase(String track2data, TransactionDataCollection purchases);

        ILoyaltyEarnResult PurchaseRefund(String track2data, int refundAmount);

        int PrepayDeposit(String track2data, int amountToDeposit);

        int PrepayBalanceEnquiry(String track2data);

        void DeactivateCard(String track2data);

        void ActivateCard(String track2data);
    }
}
