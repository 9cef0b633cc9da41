/*
 * Checks parts of the platform that need no running host: the guard against calls made before
 * Initialise, the text form of LoyaltyValue, the messages of RalvoniaServerException, audit
 * numbering kept through its file, and the check that a response echoes its request. Two small
 * nested subclasses let the tests build an AuditNumberGenerator from a file name and call
 * PerformStandardResponseChecks directly.
 */
using System;
using System.IO;
using Solab.Iso8583;
using Xunit;

namespace Ralvonia.HostComms.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// Passes the file name straight through to AuditNumberGenerator's constructor.
        /// </summary>
        private class Generator : AuditNumberGenerator
        {
            public Generator(string filename) : base(filename) { }
        }

        /// <summary>
        /// Deriving from RalvoniaPlatform is what lets the test call the static
        /// PerformStandardResponseChecks.
        /// </summary>
        private class Checks : RalvoniaPlatform
        {
            public static void Check(IsoMessage sent, IsoMessage received)
            {
                PerformStandardResponseChecks(sent, received);
            }
        }

        [Fact]
        public void CallsBeforeInitialiseAskForTheSettings()
        {
            RalvoniaPlatform platform = new RalvoniaPlatform();

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => platform.LoyaltyBalanceEnquiry(";6001?"));
            Assert.Equal("The RalvoniaPlatformSettings must be loaded using SettingsLoader first", e.Message);
        }

        [Fact]
        public void LoyaltyValueRoundTrips()
        {
            // The text is 13 characters: a leading type digit, 0 for points and 1 for an amount
            // here, then a 12-digit zero-padded value.
            Assert.Equal("0000000000123", new LoyaltyValue(LoyaltyType.Points, 123).Encode());
            LoyaltyValue amount = new LoyaltyValue("1000000000456");
            Assert.Equal(LoyaltyType.Amount, amount.Type);
            Assert.Equal(456, amount.Value);
        }

        [Fact]
        public void ServerExceptionExplainsItsActionCode()
        {
            Assert.Equal("Restricted or deactivated card", new RalvoniaServerException(1004).Message);
            // An action code with no entry falls back to a fixed message instead of throwing.
            Assert.Equal("No message for given action code", new RalvoniaServerException(4242).Message);
        }

        [Fact]
        public void AuditHighWordIsKeptInItsFileAndRollsEveryTenThousand()
        {
            string file = Settings.TempPath(".xml");

            // Each generator built on the file raises the stored high word by one, and numbers are
            // high x 10000 + low. The first gives 10001 and the second 20001, then 20002 to 29999;
            // the next rolls the high word to 3, giving 30000, which the file then records.
            Assert.Equal(10001, new Generator(file).NextNumber);
            Generator second = new Generator(file);
            Assert.Equal(20001, second.NextNumber);
            for (int n = 2; n < 10000; n++)
            {
                Assert.Equal(20000 + n, second.NextNumber);
            }
            Assert.Equal(30000, second.NextNumber);
            Assert.Contains("AuditTrailHighNumber=\"3\"", File.ReadAllText(file));
        }

        [Fact]
        public void ResponseThatDoesNotEchoTheRequestIsRefused()
        {
            IsoMessage sent = new IsoMessage(0x2604);
            sent.SetField(SyreTiaFields.SystemsAuditTraceNumber, new IsoValue(IsoType.NUMERIC, 1L, 12));
            sent.SetField(SyreTiaFields.Track2Data, new IsoValue(IsoType.LLCHAR, ";6001?"));
            IsoMessage received = new IsoMessage(0x2614);
            // The response carries audit number 2 instead of 1 and has no track-2 field, so the
            // error names fields 11 and 35 together.
            received.SetField(SyreTiaFields.SystemsAuditTraceNumber, new IsoValue(IsoType.NUMERIC, "000000000002", 12));
            received.SetField(SyreTiaFields.TerminalServerResponseCode, new IsoValue(IsoType.NUMERIC, "0000", 4));

            RalvoniaPlatformException e = Assert.Throws<RalvoniaPlatformException>(() => Checks.Check(sent, received));
            Assert.Equal("Error in returned fields:11, 35", e.Message);
        }

        [Fact]
        public void SimpleCreatesAndAddsMembers()
        {
            Simple simple = new Simple();
            ISimpleMember member = simple.Create();

            Assert.Equal("Hello", member.S1);
            Assert.Equal("C# World", member.S2);
            Assert.Equal("Added", simple.Add(member));
        }
    }
}
