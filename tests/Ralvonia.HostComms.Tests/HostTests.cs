/*
 * Drives a RalvoniaPlatform through each card and basket call against a SyreTiaHost on a local
 * port, and checks the returned balances and results and the action codes of refused requests. One
 * host is started for the whole class and shared by every test. Each test gets a new platform from
 * Settings.Initialise and a card number made from a fresh Guid, so no test sees another's card.
 * Calls follow the order a till would use: activate first, then deposit or earn, then spend,
 * refund or reverse. A few tests start their own host or point the platform at a port with no
 * listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Ralvonia.HostComms.Tests
{
    /// <summary>
    /// Each call of the platform as a point-of-sale program makes it, against the SyreTia host stand-in.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which host.Port then reports; because the
        /// field is static, one host serves the whole class.
        /// </summary>
        private static readonly SyreTiaHost host = SyreTiaHost.Start(0);
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own platform
        /// and its own settings file.
        /// </summary>
        private readonly RalvoniaPlatform platform = Settings.Initialise(host.Port);
        private readonly TransactionItemFactory factory = new TransactionItemFactory();
        /// <summary>
        /// Casting the hash to uint keeps it non-negative, so the card number between ";6002" and
        /// "=" is digits only.
        /// </summary>
        private readonly string card = ";6002" + (uint)Guid.NewGuid().GetHashCode() + "=2912?";

        private TransactionDataCollection Basket(params TransactionItem[] items)
        {
            // Items are added one at a time with the default count, so passing the same product
            // twice merges it into one bundle of count 2.
            TransactionDataCollection basket = new TransactionDataCollection();
            foreach (TransactionItem item in items)
            {
                basket.Add(item);
            }
            return basket;
        }

        private static int FreePort()
        {
            // Binding to port 0 and stopping straight away yields a port that had no listener a
            // moment ago; tests use it to make connections fail.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            return port;
        }

        private static void AssertRefused(int actionCode, Action call)
        {
            // The call must throw RalvoniaServerException with exactly this ActionCode; any other
            // exception, or none at all, fails the test.
            Assert.Equal(actionCode, Assert.Throws<RalvoniaServerException>(call).ActionCode);
        }

        [Fact]
        public void ActivatedCardStartsEmptyAndActivatesOnce()
        {
            // A balance enquiry on a fresh card is refused with 1011 until ActivateCard runs.
            // After activation both balances are zero, and a second activation is refused with
            // 1028.
            AssertRefused(1011, () => platform.LoyaltyBalanceEnquiry(card));
            platform.ActivateCard(card);

            Assert.Equal(0, platform.LoyaltyBalanceEnquiry(card));
            Assert.Equal(0, platform.PrepayBalanceEnquiry(card));
            AssertRefused(1028, () => platform.ActivateCard(card));
        }

        [Fact]
        public void DeactivatedCardIsRefusedWithItsMessage()
        {
            platform.ActivateCard(card);
            platform.DeactivateCard(card);

            // The refusal carries the action code and the matching message text, and deactivating
            // the card again is refused with 1029.
            RalvoniaServerException e = Assert.Throws<RalvoniaServerException>(() => platform.PrepayBalanceEnquiry(card));
            Assert.Equal(1004, e.ActionCode);
            Assert.Equal("Restricted or deactivated card", e.Message);
            AssertRefused(1029, () => platform.DeactivateCard(card));
        }

        [Fact]
        public void DepositAndItsRefundMoveThePrepayBalance()
        {
            platform.ActivateCard(card);

            // Both calls return the new prepay balance: 0 + 1000 = 1000, then 1000 - 400 = 600.
            // Refunding 700 from 600 is refused with 1016 and leaves the balance at 600.
            Assert.Equal(1000, platform.PrepayDeposit(card, 1000));
            Assert.Equal(600, platform.DepositRefund(card, 400));
            AssertRefused(1016, () => platform.DepositRefund(card, 700));
            Assert.Equal(600, platform.PrepayBalanceEnquiry(card));
        }

        [Fact]
        public void PurchasePaysTheDiscountedBasketAndEarnsPoints()
        {
            platform.ActivateCard(card);
            platform.PrepayDeposit(card, 2000);
            TransactionItem cola = factory.CreateProductSku("SKU1", 150, "Cola");
            // The two colas merge into one bundle, so supplied spend is 150 + 150 + 300 = 600; the
            // promotion and the coupon add nothing to it.
            TransactionDataCollection basket = Basket(cola, cola, factory.CreateProductSku("SKU2", 300, "Crisps"),
                factory.CreatePromotionCode("PR10", 10, "Ten off"), factory.CreateCouponCode("CP01", 0, "Free cola"));

            ILoyaltyEarnResult result = platform.Purchase(card, basket);

            Assert.Equal(600, result.SuppliedSpend);
            // 420 = 600 - 150 for the free cola - 30 of total discount. Prepay falls to 2000 - 420
            // = 1580, and one point per whole hundred of 420 gives 4.
            Assert.Equal(420, result.DiscountedSpend);
            Assert.Equal("Cola", Assert.Single(result.FreeProducts).Name);
            Assert.Equal(30, result.TotalDiscount);
            Assert.Equal(4, result.Earned.Value);
            Assert.Equal(0, result.Balance.Value);
            Assert.Equal(1580, ((LoyaltyEarnResult)result).PrepayBalance);
            // Index 3 is the coupon, the fourth bundle after the merged cola, the crisps and the
            // promotion, and it carries the receipt text.
            Assert.Equal(new[] { "1 x Cola free" }, result.AllItems[3].ReceiptLines);
            // A 2000 basket against the remaining 1580 prepay balance is refused with 1016.
            AssertRefused(1016, () => platform.Purchase(card, Basket(factory.CreateProductSku("SKU3", 2000, "Wine"))));
        }

        [Fact]
        public void EarnLoyaltyAddsAPointPerHundred()
        {
            platform.ActivateCard(card);

            ILoyaltyEarnResult result = platform.EarnLoyalty(card, Basket(factory.CreateProductSku("SKU1", 1550, "Wine")));

            // 1550 earns 15 points, since the remaining 50 earns nothing, and no prepay money
            // moves.
            Assert.Equal(15, result.Earned.Value);
            Assert.Equal(15, platform.LoyaltyBalanceEnquiry(card));
            Assert.Equal(0, platform.PrepayBalanceEnquiry(card));
        }

        [Fact]
        public void PromotionEarnDiscountsWithoutPoints()
        {
            platform.ActivateCard(card);

            ILoyaltyEarnResult result = platform.PromotionEarn(card, Basket(factory.CreateProductSku("SKU1", 1000, "Wine"),
                factory.CreatePromotionCode("PR20", 20, "Twenty off")));

            // Twenty off 1000 gives one discounted item worth 200 and spend of 800. Earned is null
            // and the loyalty balance stays at 0, so this call earns no points.
            Assert.Equal(200, Assert.Single(result.DiscountedItems).RedeemValue);
            Assert.Equal(800, result.DiscountedSpend);
            Assert.Null(result.Earned);
            Assert.Equal(0, platform.LoyaltyBalanceEnquiry(card));
        }

        [Fact]
        public void PurchaseRefundReturnsTheMoneyAndTakesThePoints()
        {
            platform.ActivateCard(card);
            platform.PrepayDeposit(card, 1000);
            platform.Purchase(card, Basket(factory.CreateProductSku("SKU1", 500, "Wine")));

            // After 500 of the 1000 is spent and 5 points are earned, refunding 500 restores
            // prepay to 1000 and takes the 5 points back, reported as InstantRedeemed.
            ILoyaltyEarnResult result = platform.PurchaseRefund(card, 500);

            Assert.Equal(5, result.InstantRedeemed.Value);
            Assert.Equal(1000, ((LoyaltyEarnResult)result).PrepayBalance);
            Assert.Equal(0, platform.LoyaltyBalanceEnquiry(card));
        }

        [Fact]
        public void RedeemLoyaltyTakesPointsOffTheBasket()
        {
            platform.ActivateCard(card);
            platform.EarnLoyalty(card, Basket(factory.CreateProductSku("SKU1", 3000, "Wine")));

            // Spending 3000 earned 30 points. Redeeming 20 takes 500 down to 480 and leaves 10
            // points, so the later request for 11 points is refused with 1801.
            IRedeemLoyaltyResult result = platform.RedeemLoyalty(card, Basket(factory.CreateProductSku("SKU2", 500, "Cheese")), 20);

            Assert.Equal(500, result.SuppliedSpend);
            Assert.Equal(480, result.DiscountedSpend);
            Assert.Equal(10, result.NewBalance);
            AssertRefused(1801, () => platform.RedeemLoyalty(card, Basket(factory.CreateProductSku("SKU2", 500, "Cheese")), 11));
        }

        [Fact]
        public void RedeemLoyaltyFromSpendTakesPointsOffTheSpend()
        {
            platform.ActivateCard(card);
            platform.EarnLoyalty(card, Basket(factory.CreateProductSku("SKU1", 3000, "Wine")));

            // With arguments 20 and 30 against a 30-point balance, the discounted spend and the
            // points balance both end at 0.
            IRedeemLoyaltyResult result = platform.RedeemLoyaltyFromSpend(card, 20, 30);

            Assert.Equal(0, result.DiscountedSpend);
            Assert.Equal(0, result.NewBalance);
            Assert.Equal(0, platform.LoyaltyBalanceEnquiry(card));
        }

        [Fact]
        public void ReverseTransactionUndoesItOnce()
        {
            platform.ActivateCard(card);
            platform.PrepayDeposit(card, 500);
            // getLastResponse supplies the audit trace and retrieval reference numbers that
            // identify the deposit to reverse.
            ISyreTiaResponse deposit = platform.getLastResponse();

            platform.ReverseTransaction(ProcessingCodes.Deposit, deposit.SystemAuditTraceNumber, deposit.RetrievalReferenceNumber, card);

            Assert.Equal(0, platform.PrepayBalanceEnquiry(card));
            // Reversing the same deposit a second time is refused with 1901, and a reference the
            // host never issued is refused with 1900.
            AssertRefused(1901, () => platform.ReverseTransaction(ProcessingCodes.Deposit, deposit.SystemAuditTraceNumber, deposit.RetrievalReferenceNumber, card));
            AssertRefused(1900, () => platform.ReverseTransaction(ProcessingCodes.Deposit, "1", "999999999999", card));
        }

        [Fact]
        public void ReverseLastRequestUndoesIt()
        {
            platform.ActivateCard(card);
            platform.PrepayDeposit(card, 500);

            // No reference is passed; the platform undoes its latest request, here the 500
            // deposit.
            platform.ReverseLastRequest();

            Assert.Equal(0, platform.PrepayBalanceEnquiry(card));
            platform.PrepayDeposit(card, 500);
            // Pointing the same platform at an unused port makes the 300 deposit fail. After
            // switching back, the last request is that failed deposit, so reversing it leaves the
            // earlier 500 in place.
            platform.Initialise(Settings.Write(FreePort()));
            Assert.Throws<RalvoniaServerException>(() => platform.PrepayDeposit(card, 300));
            platform.Initialise(Settings.Write(host.Port));
            platform.ReverseLastRequest();
            Assert.Equal(500, platform.PrepayBalanceEnquiry(card));
        }

        [Fact]
        public void ResponseSplitAcrossRecordsIsRead()
        {
            SyreTiaHost split = SyreTiaHost.Start(0);
            // With this host's RecordSize set to 5, ActivateCard must still complete; the test has
            // no Assert, so any exception fails it.
            split.RecordSize = 5;

            Settings.Initialise(split.Port).ActivateCard(card);
        }

        [Fact]
        public void LastResponseGivesTheHostsAnswer()
        {
            platform.ActivateCard(card);
            platform.PrepayDeposit(card, 500);

            ISyreTiaResponse response = platform.getLastResponse();

            Assert.Equal("0000", response.ActionCode);
            Assert.Equal(ProcessingCodes.Deposit, response.ProcessingCode);
            Assert.Equal(500, response.OriginalTransactionAmount);
            // TerminalCode 1001 from the settings comes back left-padded with zeros to 16 digits,
            // and MerchantId comes back as MerchantCode.
            Assert.Equal("0000000000001001", response.TerminalId);
            Assert.Equal("RALVONIA01", response.MerchantCode);
            Assert.Matches("^[0-9]{12}$", response.RetrievalReferenceNumber);
            Assert.NotEqual(DateTime.MinValue, response.TransmissionDateAndTime);
        }

        [Fact]
        public void NoHostListeningIsANetworkError()
        {
            // With nothing listening, the failure reaches the caller as RalvoniaServerException
            // with action code 9999, not as a socket exception.
            RalvoniaServerException e = Assert.Throws<RalvoniaServerException>(() => Settings.Initialise(FreePort()).ActivateCard(card));
            Assert.Equal(9999, e.ActionCode);
            Assert.Equal("Network error", e.Message);
        }

        [Fact]
        public void DumpFilesHoldTheSentAndReceivedMessages()
        {
            // Fresh temp paths mean each file holds only what this single ActivateCard wrote.
            string sent = Settings.TempPath(".sent"), received = Settings.TempPath(".received");

            Settings.Initialise(host.Port, sent, received).ActivateCard(card);

            Assert.StartsWith("2604", File.ReadAllText(sent));
            // Substring drops both sentinels and "?" is added back, so the request ends with the
            // track data minus its leading ';', then the 16-digit terminal id and the merchant id
            // prefixed with its length, 10.
            Assert.EndsWith(card.Substring(1, card.Length - 2) + "?0000000000001001" + "10RALVONIA01", File.ReadAllText(sent));
            Assert.StartsWith("2614", File.ReadAllText(received));
        }
    }
}
