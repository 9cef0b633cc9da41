// Part of the SyreTia host stand-in (SyreTiaHost.cs): the cards it keeps in memory, by the PAN of the
// track 2 data, and what each request does to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Solab.Iso8583;
using Solab.Iso8583.Parsing;

namespace Ralvonia.HostComms
{
    internal class Cards
    {
        private class Card
        {
            public bool Active;
            public int Points;
            public int Prepay;
        }

        /// <summary>What a transaction did, so that a reversal can undo it.</summary>
        private class Done
        {
            public Card Card;
            public bool WasActive;
            public int Points;
            public int Prepay;
            public bool Reversed;
            public string Trace;
        }

        private class Line
        {
            public string Type;
            public string Code;
            public int Price;
            public int Count;
            public string Name;
        }

        private static readonly int[] Echoed = { 3, 4, 11, 12, 13, 35, 41, 42 };
        private static readonly string[] AnswersPrepay =
            { ProcessingCodes.Deposit, ProcessingCodes.DepositRefund, ProcessingCodes.Spend, ProcessingCodes.SpendRefund };

        private readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();
        private readonly Dictionary<string, Done> done = new Dictionary<string, Done>();
        private long lastReference;

        /// <summary>The response: the request's type plus 0x10, the echoed fields, a new reference and the action code.</summary>
        public IsoMessage Answer(IsoMessage request)
        {
            IsoMessage response = new IsoMessage(request.Type + 0x10);
            foreach (int field in Echoed)
            {
                if (request.HasField(field))
                    response.SetField(field, request.GetField(field));
            }
            response.SetField(7, new IsoValue(IsoType.DATE10, DateTime.Now));
            lock (this)
            {
                string reference = (++lastReference).ToString("D12");
                response.SetField(SyreTiaFields.RetreivalReferenceNumber, new IsoValue(IsoType.ALPHA, reference, 12));
                int actionCode = Work(request, response, reference);
                response.SetField(SyreTiaFields.TerminalServerResponseCode, new IsoValue(IsoType.NUMERIC, actionCode, 4));
            }
            return response;
        }

        private int Work(IsoMessage request, IsoMessage response, string reference)
        {
            string pan = ((string)request.GetField(SyreTiaFields.Track2Data).Value).Trim(';', '?').Split('=')[0];
            string trace = pan + "/" + request.GetField(SyreTiaFields.SystemsAuditTraceNumber).Value;
            if (request.Type == 0x2400 && request.HasField(SyreTiaFields.RetreivalReferenceNumber))
                return Reverse(((string)request.GetField(SyreTiaFields.RetreivalReferenceNumber).Value).Trim());
            string original = done.Keys.FirstOrDefault(r => done[r].Trace == trace);
            if (request.Type == 0x2400 && original != null)     // a reversal without the reference finds its original by trace number
                return Reverse(original);
            string code = (string)request.GetField(SyreTiaFields.ProcessingCode).Value;
            Card card;
            cards.TryGetValue(pan, out card);
            bool active = true;
            int points = 0, prepay = 0;
            if (code == ProcessingCodes.Activate)
            {
                if (card != null && card.Active)
                    return 1028;
                card = card ?? (cards[pan] = new Card());
            }
            else if (code == ProcessingCodes.Deactivate)
            {
                if (card == null || !card.Active)
                    return 1029;
                active = false;
            }
            else
            {
                if (card == null)
                    return 1011;
                if (!card.Active)
                    return 1004;
                int actionCode = Transact(code, request, response, card, ref points, ref prepay);
                if (actionCode != 0)
                    return actionCode;
            }
            done[reference] = new Done { Card = card, WasActive = card.Active, Points = points, Prepay = prepay, Trace = trace };
            card.Active = active;
            card.Points += points;
            card.Prepay += prepay;
            if (AnswersPrepay.Contains(code))
                response.SetField(SyreTiaFields.Balance, new IsoValue(IsoType.NUMERIC, card.Prepay, 12));
            return 0;
        }

        /// <summary>Works out what a transaction on an active card changes, and the fields that answer it.</summary>
        private int Transact(string code, IsoMessage request, IsoMessage response, Card card, ref int points, ref int prepay)
        {
            CurrencyAmount amount = request.HasField(SyreTiaFields.TransactionAmount)
                ? (CurrencyAmount)request.GetField(SyreTiaFields.TransactionAmount).Value : new CurrencyAmount(0, 0, 0);
            int spend = amount.MinorUnitsValue;
            switch (code)
            {
                case ProcessingCodes.Query:
                    response.SetField(SyreTiaFields.PointsBalance, Loyalty(card.Points));
                    return 0;
                case ProcessingCodes.Balance:
                    response.SetField(SyreTiaFields.Balance, new IsoValue(IsoType.NUMERIC, card.Prepay, 12));
                    return 0;
                case ProcessingCodes.Deposit:
                    prepay = spend;
                    return 0;
                case ProcessingCodes.DepositRefund:
                    prepay = -spend;
                    return spend > card.Prepay ? 1016 : 0;
                case ProcessingCodes.SpendRefund:
                    prepay = spend;
                    points = -Math.Min(card.Points, spend / 100);
                    response.SetField(SyreTiaFields.DebitPoints, Loyalty(-points));
                    response.SetField(SyreTiaFields.PointsBalance, Loyalty(card.Points));
                    return 0;
                case ProcessingCodes.Redeem:
                    points = -new LoyaltyValue((string)request.GetField(SyreTiaFields.LoyaltyRedeemValue).Value).Value;
                    if (-points > card.Points)
                        return 1801;
                    response.SetField(6, Amount(amount, Math.Max(0, spend + points)));
                    response.SetField(SyreTiaFields.LoyaltyRedeemValue, Loyalty(card.Points + points));
                    return 0;
                case ProcessingCodes.Spend:
                case ProcessingCodes.LoyaltySpend:
                case ProcessingCodes.Promotion:
                    spend = Basket((string)request.GetField(SyreTiaFields.EncodedTransactionData).Value, response);
                    response.SetField(6, Amount(amount, spend));
                    if (code == ProcessingCodes.Promotion)
                        return 0;
                    points = spend / 100;
                    response.SetField(SyreTiaFields.PointsBalance, Loyalty(card.Points));
                    response.SetField(SyreTiaFields.CreditPoints, Loyalty(points));
                    if (code == ProcessingCodes.LoyaltySpend)
                        return 0;
                    prepay = -spend;
                    return spend > card.Prepay ? 1016 : 0;
                default:
                    return 1015;
            }
        }

        private static IsoValue Loyalty(int points)
        {
            return new IsoValue(IsoType.LLLCHAR, new LoyaltyValue(LoyaltyType.Points, points).Encode());
        }

        private static IsoValue Amount(CurrencyAmount like, int minorUnits)
        {
            return new IsoValue(IsoType.AMOUNT, new CurrencyAmount(like.CurrencyCode, like.MinorUnits, minorUnits));
        }

        private int Reverse(string reference)
        {
            Done transaction;
            if (!done.TryGetValue(reference, out transaction))
                return 1900;
            if (transaction.Reversed)
                return 1901;
            transaction.Reversed = true;
            transaction.Card.Active = transaction.WasActive;
            transaction.Card.Points -= transaction.Points;
            transaction.Card.Prepay -= transaction.Prepay;
            return 0;
        }

        /// <summary>
        /// Reads the basket and writes back what each line earned (field 62); gives the spend after discounts.
        /// A coupon makes one unit of the cheapest product free; a promotion code whose unit price is N takes
        /// N percent off every other product line.
        /// </summary>
        private int Basket(string data, IsoMessage response)
        {
            byte[] buf = Encoding.ASCII.GetBytes(data);
            int offset = 0;
            string Next(IsoType type, int length)
            {
                IsoValue value = new FieldParseInfo(type, length).Parse(buf, offset, Encoding.ASCII);
                offset += value.Length + (type == IsoType.LLVAR ? 2 : 0);
                return (string)value.Value;
            }
            List<Line> lines = new List<Line>();
            for (int n = int.Parse(Next(IsoType.NUMERIC, 2)); n > 0; n--)
            {
                lines.Add(new Line { Type = Next(IsoType.ALPHA, 1), Code = Next(IsoType.LLVAR, 0),
                    Price = int.Parse(Next(IsoType.NUMERIC, 12)), Count = int.Parse(Next(IsoType.NUMERIC, 3)), Name = Next(IsoType.LLVAR, 0) });
            }
            int percent = lines.Where(l => l.Type == "P").Sum(l => l.Price);
            Line cheapest = lines.Where(l => l.Type == "T").OrderBy(l => l.Price).FirstOrDefault();
            int free = cheapest == null ? 0 : Math.Min(cheapest.Count, lines.Where(l => l.Type == "C").Sum(l => l.Count));

            MemoryStream outs = new MemoryStream();
            new IsoValue(IsoType.NUMERIC, lines.Count, 2).Write(outs);
            int spend = 0;
            foreach (Line line in lines)
            {
                new IsoValue(IsoType.ALPHA, line.Type, 1).Write(outs);
                new IsoValue(IsoType.LLVAR, line.Code).Write(outs);
                new IsoValue(IsoType.NUMERIC, line.Price, 12).Write(outs);
                if (line.Type == "T")
                {
                    int total = line.Price * line.Count;
                    new IsoValue(IsoType.NUMERIC, line.Count, 3).Write(outs);
                    new IsoValue(IsoType.LLVAR, line.Name).Write(outs);
                    if (line == cheapest && free > 0)
                    {
                        total -= line.Price * free;
                        new IsoValue(IsoType.NUMERIC, (int)LoyaltyRedeemType.FreeProduct, 1).Write(outs);
                        new IsoValue(IsoType.LLVAR, 100 * free).Write(outs);
                    }
                    else if (percent > 0)
                    {
                        int discount = total * percent / 100;
                        total -= discount;
                        new IsoValue(IsoType.NUMERIC, (int)LoyaltyRedeemType.PercentageRedemption, 1).Write(outs);
                        new IsoValue(IsoType.LLVAR, discount).Write(outs);
                    }
                    else
                    {
                        new IsoValue(IsoType.NUMERIC, (int)LoyaltyRedeemType.NoRedemption, 1).Write(outs);
                    }
                    spend += total;
                    continue;
                }
                string receipt = line.Type == "P" ? line.Code + ": " + line.Price + "% off the products"
                    : line.Type == "C" ? (free > 0 ? free + " x " + cheapest.Name + " free" : "No product for coupon " + line.Code)
                    : "E-gift " + line.Code + ": nothing to redeem";
                new IsoValue(IsoType.NUMERIC, 1, 3).Write(outs);
                new IsoValue(IsoType.LLVAR, receipt).Write(outs);
            }
            response.SetField(SyreTiaFields.RedeemedTransactionData, new IsoValue(IsoType.LLLCHAR, Encoding.ASCII.GetString(outs.ToArray())));
            return spend;
        }
    }
}
