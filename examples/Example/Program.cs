using System;

namespace Ralvonia.HostComms
{
    /// <summary>
    /// The library as a point-of-sale program uses it: initialise from the settings file (first argument),
    /// activate a new card, deposit, buy a small basket with a promotion code and a coupon, and ask both balances.
    /// </summary>
    public class Example
    {
        public static void Main(string[] args)
        {
            RalvoniaPlatform platform = new RalvoniaPlatform();
            platform.Initialise(args.Length > 0 ? args[0] : "src/RalvoniaPlatform.xml");
            String track2 = ";6001" + DateTime.Now.ToString("MMddHHmmssfff") + "=2912?";

            platform.ActivateCard(track2);
            Console.WriteLine("Activated card " + track2);
            Console.WriteLine("Prepay balance after depositing 2000: " + platform.PrepayDeposit(track2, 2000));

            TransactionItemFactory factory = new TransactionItemFactory();
            TransactionDataCollection basket = new TransactionDataCollection();
            basket.Add(factory.CreateProductSku("5000112637922", 150, "Cola"), 2);
            basket.Add(factory.CreateProductSku("5000328311543", 300, "Crisps"));
            basket.Add(factory.CreatePromotionCode("PROMO10", 10, "Ten percent off"));
            basket.Add(factory.CreateCouponCode("FREECOLA", 0, "Free cola"));
            ILoyaltyEarnResult purchase = platform.Purchase(track2, basket);
            Console.WriteLine("Purchase: " + purchase.ToDebugString());
            Console.WriteLine("Points earned: " + purchase.Earned.Value + ", discount: " + purchase.TotalDiscount
                + ", free products: " + purchase.FreeProducts.Length);

            Console.WriteLine("Loyalty balance: " + platform.LoyaltyBalanceEnquiry(track2));
            Console.WriteLine("Prepay balance: " + platform.PrepayBalanceEnquiry(track2));
        }
    }
}
