/*
 * Checks how TransactionDataCollection builds a basket, totals its spend and groups its bundles by
 * type, along with the track-2 helpers. It also checks the fixed-width text that PlatformUtils
 * writes for a basket and reads back from a redeemed basket, and how LoyaltyEarnResult totals its
 * bundles. No host is needed, and every expected value can be traced by hand from the items each
 * test adds.
 */
using System.Text;
using Xunit;

namespace Ralvonia.HostComms.Tests
{
    public class BasketTests
    {
        private readonly TransactionItemFactory factory = new TransactionItemFactory();

        [Fact]
        public void SameItemMergesSpendCountsProductsOnlyAndBundlesGoByType()
        {
            TransactionDataCollection basket = new TransactionDataCollection();
            basket.Add(factory.CreateProductSku("SKU1", 150, "Cola"));
            // A second, separately created SKU1 item with count 2 joins the existing bundle
            // instead of adding a new one, so SKU1 ends with count 3.
            basket.Add(factory.CreateProductSku("SKU1", 150, "Cola"), 2);
            basket.Add(factory.CreateProductSku("SKU2", 300, "Crisps"));
            basket.Add(factory.CreatePromotionCode("SKU1", 10, "Ten off"));
            basket.Add(factory.CreateCouponCode("CP01", 0, "Coupon"));
            basket.Add(factory.CreateEGiftCode("EG01", 500, "Gift"));

            // There are five bundles: SKU1, SKU2, the promotion, the coupon and the e-gift. The
            // promotion shares the code SKU1 with the product but stays a separate bundle because
            // its type differs.
            Assert.Equal(5, basket.Count);
            // Only products count toward spend: 3 x 150 + 300 = 750. The promotion's 10 and the
            // e-gift's 500 are left out.
            Assert.Equal(3 * 150 + 300, basket.CalculateSpend());
            Assert.Equal(3, basket.GetProductBundles()[0].Count);
            Assert.Equal(2, basket.GetProductBundles().Length);
            Assert.Equal("SKU1", basket.GetPromotionCodeBundles()[0].Item.Code);
            Assert.Equal("CP01", basket.GetCouponBundles()[0].Item.Code);
            Assert.Equal("EG01", basket.GetEGiftBundles()[0].Item.Code);
        }

        [Fact]
        public void Track2DataGetsItsSentinelsOnce()
        {
            // Sentinels are added only when they are missing, so formatting an already framed
            // track gives back the same string.
            Assert.Equal(";6001=2512?", PlatformUtils.FormatTrack2Data("6001=2512"));
            Assert.Equal(";6001=2512?", PlatformUtils.FormatTrack2Data(";6001=2512?"));
            // The PAN is the part between the leading sentinel and the '=' separator.
            Assert.Equal("6001", PlatformUtils.PANFromTrack2Data(";6001=2512?"));
            // The separator and everything after it are dropped, and the sentinels are kept around
            // the PAN alone.
            Assert.Equal(";6001?", PlatformUtils.FormatTrack2AsJustPAN("6001=2512"));
        }

        [Fact]
        public void BasketIsEncodedLineByLine()
        {
            TransactionDataCollection basket = new TransactionDataCollection();
            basket.Add(factory.CreateProductSku("SKU1", 150, "Cola"), 2);
            basket.Add(factory.CreatePromotionCode("PR10", 10, "Ten off"));

            // The expected text is a two-digit line count, then per line a type letter, a
            // two-digit code length and the code, a twelve-digit value, a three-digit count, and
            // the name prefixed with its two-digit length, for example T, 04, SKU1, 000000000150,
            // 002, then 04Cola.
            Assert.Equal("02" + "T04SKU1000000000150002" + "04Cola" + "P04PR10000000000010001" + "07Ten off",
                PlatformUtils.encodeTransactionData(basket));
        }

        [Fact]
        public void RedeemedBasketIsDecoded()
        {
            Settings.Initialise(1);
            // The leading 03 matches the three bundles asserted below. Each line starts in the
            // encoded layout and then carries redeem data, and the coupon line ends with
            // length-prefixed receipt texts such as 13 for "One cola free".
            string data = "03"
                + "T04SKU1000000000150002" + "04Cola" + "1" + "03200"
                + "T04SKU2000000000300001" + "06Crisps" + "2" + "0245"
                + "C04CP01000000000000" + "002" + "13One cola free" + "10Thank you!";

            RedeemTransactionItemBundle[] bundles = PlatformUtils.decodeRedeemedTransactionData(Encoding.ASCII.GetBytes(data), 0);

            Assert.Equal(3, bundles.Length);
            Assert.Equal(LoyaltyRedeemType.FreeProduct, bundles[0].RedeemType);
            Assert.Equal(2, bundles[0].RedeemValue);
            Assert.Equal("Cola", bundles[0].Item.Name);
            Assert.Equal(LoyaltyRedeemType.PercentageRedemption, bundles[1].RedeemType);
            Assert.Equal(45, bundles[1].RedeemValue);
            Assert.Equal(ItemType.CouponCode, bundles[2].Item.ItemType);
            // Both length-prefixed texts after the coupon line become its receipt lines, in order.
            Assert.Equal(new[] { "One cola free", "Thank you!" }, bundles[2].ReceiptLines);
        }

        [Fact]
        public void EarnResultAddsDiscountsAndListsFreeProducts()
        {
            TransactionItem cola = factory.CreateProductSku("SKU1", 150, "Cola");
            RedeemTransactionItemBundle free = new RedeemTransactionItemBundle { Item = cola, Count = 3, RedeemType = LoyaltyRedeemType.FreeProduct, RedeemValue = 2 };
            RedeemTransactionItemBundle off = new RedeemTransactionItemBundle { Item = cola, RedeemType = LoyaltyRedeemType.PercentageRedemption, RedeemValue = 45 };
            RedeemTransactionItemBundle none = new RedeemTransactionItemBundle { Item = cola, RedeemType = LoyaltyRedeemType.NoRedemption, RedeemValue = 30 };

            LoyaltyEarnResult result = new LoyaltyEarnResult(new[] { free, off, none }, 750, 555, "1", "2");

            // Only the PercentageRedemption value of 45 adds to the total; the NoRedemption
            // bundle's 30 and the free-product bundle add nothing.
            Assert.Equal(45, result.TotalDiscount);
            // The free-product bundle lists its item RedeemValue times (2), not Count times (3).
            Assert.Equal(new[] { cola, cola }, result.FreeProducts);
        }
    }
}
