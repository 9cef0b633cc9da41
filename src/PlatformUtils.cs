/*
 * Reformats card track-2 strings, and packs or unpacks transaction item lists in fixed ISO 8583
 * field layouts from the Solab library. Outgoing lists are written to a memory stream as a
 * two-digit count followed by per-item fields, and returned as an ASCII string. Incoming
 * redemption responses are read from a byte buffer. Each decoder advances a shared offset by
 * reference, so the next field starts where the previous one ended. The order of reads and writes
 * is the wire layout, so reordering any of them shifts every later field.
 */
namespace Ralvonia.HostComms
{
    using Solab.Iso8583.Parsing;
    using Solab.Iso8583;
    using System.IO;
    using System.Text;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds only static members, and the private constructor keeps it from being instantiated.
    /// </summary>
    internal class PlatformUtils
    {
		private PlatformUtils() { }
		/**
		 * Compose Track2 data from another formatted Track2 data.
		 * This method tests whether the current track2data is enclosed
		 * in the ';' '?' start stop sentinals from bank cards and if absent adds them.
		 */
		public static string FormatTrack2Data(string track2data) 
		{
			// Example: "1234=5678" becomes ";1234=5678?", ";1234=5678?" is returned unchanged, and
			// an empty string becomes ";?".
			StringBuilder newTrack2 = new StringBuilder();
			
			if (!track2data.StartsWith(";")) 
			{
				newTrack2.Append(";");
			}
				
			newTrack2.Append(track2data);
			
			if (!track2data.EndsWith("?")) 
			{
				newTrack2.Append("?");
			}
				
			return newTrack2.ToString();
		}

        /**
         * Use this method to format a card pan number into a track 2 format. Hint: It uses
         * PANFromTrack2Data.
         */
        public static String FormatTrack2AsJustPAN(String track2data)
        {
            // Example: ";1234=5678?" yields the PAN "1234", which is wrapped again as ";1234?".
            return FormatTrack2Data(PANFromTrack2Data(track2data));
        }

        /**
         * This method extracts the card pan number from raw track2 data (e.g. read from Track2).
         * 
         * @param track2data
         */
        public static String PANFromTrack2Data(string track2data)
        {
            // The PAN is everything before the first '='. With no '=' the whole string is kept, so
            // a trailing '?' would remain in the result.
            string[] data = track2data.Split('=');
            string pan = data[0];
            if (pan.StartsWith(";"))
            {
                return pan.Substring(1);
            }
            return pan;
        }

		public static string encodeTransactionData(TransactionDataCollection data)
		{
            // The count field is two numeric digits, so the header is capped at 99 and the loop
            // below stops after 99 bundles to keep header and body in step. For example, 150 items
            // give "99" followed by 99 bundles.
            MemoryStream outs = new MemoryStream();
			
			int size = data.Count;
			if (size > 99) 
				size = 99;
			
			IsoValue val = new IsoValue(IsoType.NUMERIC, size,2);
			val.Write(outs);
		
			int index = 0;
			// Each element is cast to TransactionItemBundle, so the collection's enumerator must
			// yield that type.
			foreach (TransactionItemBundle bundle in data) 
			{
				encodeTransactionItemBundle(bundle,outs);
                index++;
				if (index == 99)
				   break;
			}
			
			byte[] contents = outs.ToArray();    
            return Encoding.ASCII.GetString(contents);
		}

		protected static string ItemType2Char(ItemType type) 
		{
            // Unrecognised types fall back to "G", the same letter as EGiftCode.
            switch (type)
            {
                case ItemType.ProductSku: return "T";
                case ItemType.PromotionCode: return "P";
                case ItemType.CouponCode: return "C";
                case ItemType.EGiftCode: return "G";
                default: return "G";
            }
		}
		
		protected static ItemType Char2ItemType(string typeAsChar) 
		{
			// This is the inverse of ItemType2Char: any letter other than T, P or C, including
			// "G", decodes as EGiftCode, and null input throws on Equals.
			if (typeAsChar.Equals("T")) 
			{
				return ItemType.ProductSku;
			} 
			else if (typeAsChar.Equals("P")) 
			{
				return ItemType.PromotionCode;
			} 
			else if (typeAsChar.Equals("C")) 
			{
				return ItemType.CouponCode;
			} 
			
			return ItemType.EGiftCode;
		}
		
		/// <summary>
		/// Writes one bundle as a 1-character type letter, an LLVAR code (two length digits, then
		/// the text), a 12-digit unit price, a 3-digit count and an LLVAR name. For example,
		/// product "AB" with price 150, count 2 and name "Tea" gives "T02AB00000000015000203Tea".
		/// </summary>
		protected static void encodeTransactionItemBundle(TransactionItemBundle bundle, Stream outs) 
		{
			// Item Type
			IsoValue val = new IsoValue(IsoType.ALPHA, ItemType2Char(bundle.Item.ItemType), 1);
			val.Write(outs);
			
			// Code
            val = new IsoValue(IsoType.LLVAR, bundle.Item.Code);
			val.Write(outs);
			
			// Unit Price
			val = new IsoValue(IsoType.NUMERIC, bundle.Item.UnitPrice, 12);
			val.Write(outs);
			
			// Count
			val = new IsoValue(IsoType.NUMERIC, bundle.Count, 3);
			val.Write(outs);
			
			// Name
			val = new IsoValue(IsoType.LLVAR, bundle.Item.Name);
			val.Write(outs);
		}
        public static int getNumericValue(IsoValue v)
        {
            // Numeric fields arrive as digit strings, so "000000012345" parses to 12345, and
            // anything above Int32.MaxValue is rejected rather than truncated.
            long intValue = long.Parse((string)v.Value);
            if (intValue > Int32.MaxValue)
            {
                throw new ArgumentException("Value is too large for an Int32");
            }
            return Convert.ToInt32(intValue);
        }
        /**
         * @param buf
         * @param offset the offset in the buffer for us to start reading from
         */
        public static RedeemTransactionItemBundle[] decodeRedeemedTransactionData(Byte[] buf, int offset)
        {
            List<RedeemTransactionItemBundle> result = new List<RedeemTransactionItemBundle>();
            // The response starts with a two-digit bundle count at offset. The bundles follow back
            // to back, and each decoder moves offset past what it read.
            FieldParseInfo countInfo = new FieldParseInfo(IsoType.NUMERIC, 2);
            IsoValue countField = countInfo.Parse(buf, offset, Encoding.ASCII);
            offset += 2;

            int count = getNumericValue(countField);
            for (int n = 0; n < count; n++)
            {
                RedeemTransactionItemBundle nextBundle = decodeTransactionItemBundle(buf, ref offset);
                result.Add(nextBundle);
            }
            return result.ToArray();
        }
        

        [Obsolete]
        public static float currencyValueToFloat(CurrencyAmount value, int expectedCountryCode)
        {
            // Rejects a response amount whose currency code differs from the expected one before
            // converting it to float.
            if (value.CurrencyCode != expectedCountryCode)
            {
                throw new ArgumentException("Invalid currency code in response");
            }

            return value.FloatValue;
        }
        protected static String[] decodeReceiptLines(Byte[] buffer, int numLines, ref int offset)
        {
            String[] result = new String[numLines];
            // Each receipt line is an LLVAR: two ASCII length digits, then the text.
            FieldParseInfo receiptLineInfo = new FieldParseInfo(IsoType.LLVAR, 99);
            for (int n = 0; n < numLines; n++)
            {
                IsoValue nextLine = receiptLineInfo.Parse(buffer, offset, Encoding.ASCII);
                result[n] = (String)nextLine.Value;
                // The offset moves by the text length plus the 2-digit prefix, so "THANK YOU" (9
                // characters) moves it by 11. This treats the character count as the byte count,
                // which holds for ASCII.
                offset += result[n].Length;
                offset += 2; // size of length indicator
            }
            return result;
        }
        
        /// <summary>
        /// The response layout differs from encodeTransactionItemBundle. After the type, code and
        /// 12-digit price, only ProductSku ("T") entries carry a count, a name and a redemption
        /// indicator. Other types carry a three-digit receipt-line count followed by that many
        /// LLVAR lines.
        /// </summary>
        protected static RedeemTransactionItemBundle decodeTransactionItemBundle(Byte[] buffer, ref int offset)
        {
            RedeemTransactionItemBundle curBundle = new RedeemTransactionItemBundle();
            String typeCharValue;
            FieldParseInfo itemTypeInfo = new FieldParseInfo(IsoType.ALPHA, 1);
            IsoValue itemTypeValue = itemTypeInfo.Parse(buffer, offset, Encoding.ASCII);
            typeCharValue = (String)itemTypeValue.Value;
            ItemType itemType = Char2ItemType(typeCharValue);

            offset++; // increment offset, since we want to read the next couple of fields
            FieldParseInfo codeInfo = new FieldParseInfo(IsoType.LLVAR, 0);
            IsoValue codeValue = codeInfo.Parse(buffer, offset, Encoding.ASCII);
            offset += codeValue.Length; // offset for actual length of data read 
            offset += 2; // offset for size of data field (LLVAR is a 2-byte prefix, plus data)
            String code = (String)codeValue.Value;
            FieldParseInfo unitPriceInfo = new FieldParseInfo(IsoType.NUMERIC, 12);
            IsoValue unitPriceValue = unitPriceInfo.Parse(buffer, offset, Encoding.ASCII);
            offset += 12;
            int unitPrice = getNumericValue(unitPriceValue);

            if (itemType == ItemType.ProductSku)
            {
                // for T items, we read the count and name fields
                FieldParseInfo countInfo = new FieldParseInfo(IsoType.NUMERIC, 3);
                IsoValue countValue = countInfo.Parse(buffer, offset, Encoding.ASCII);
                offset += 3;
                int count = getNumericValue(countValue);
                FieldParseInfo nameInfo = new FieldParseInfo(IsoType.LLVAR, 0);
                IsoValue nameValue = nameInfo.Parse(buffer, offset, Encoding.ASCII);
                offset += nameValue.Length;
                offset += 2;
                string name = (String)nameValue.Value;
                // create transaction item
                curBundle.Item = new TransactionItem(itemType, code, unitPrice, name);
                curBundle.Count = count;

                // now parse redemption indicator
                FieldParseInfo redeemInfo = new FieldParseInfo(IsoType.NUMERIC, 1);
                IsoValue redeemValue = redeemInfo.Parse(buffer, offset, Encoding.ASCII);
                offset = offset + 1;
                int redeemCode = getNumericValue(redeemValue);

                // The single indicator digit is cast straight to LoyaltyRedeemType, so the digit
                // values must match that enum's underlying numbers.
                curBundle.RedeemType = (LoyaltyRedeemType)redeemCode;
                if (curBundle.RedeemType == LoyaltyRedeemType.NoRedemption)
                {
                    // break out, no more data
                    curBundle.RedeemValue = 0;
                    return curBundle;
                }
                // finally, read the redeemed amount
                redeemInfo = new FieldParseInfo(IsoType.LLVAR, 0);
                redeemValue = redeemInfo.Parse(buffer, offset, Encoding.ASCII);
                offset = offset + redeemValue.Length + 2;
                curBundle.RedeemValue = getNumericValue(redeemValue);
                // For FreeProduct the amount is integer-divided by the configured
                // LoyaltyRedeemDivisor, so 250 with a divisor of 100 gives 2 free items and the
                // remainder is dropped.
                if (curBundle.RedeemType == LoyaltyRedeemType.FreeProduct)
                {
                    // adjust down into actual free product count
                    curBundle.RedeemValue /= RalvoniaPlatform.getSettings().LoyaltyRedeemDivisor;
                }
            }
            else
            {
                // every other item has no name, but carries receipt lines
                curBundle.Item = new TransactionItem(itemType, code, unitPrice, null);
                FieldParseInfo numReceiptLinesInfo = new FieldParseInfo(IsoType.NUMERIC, 3);
                IsoValue numReceiptLinesValue = numReceiptLinesInfo.Parse(buffer, offset, Encoding.ASCII);
                offset = offset + 3;
                // A three-digit count (0 to 999) fits in Int16, and a count of zero yields an
                // empty array from decodeReceiptLines.
                int numReceiptLines = Convert.ToInt16(numReceiptLinesValue.Value, System.Globalization.CultureInfo.InvariantCulture);
                String[] receiptLines = decodeReceiptLines(buffer, numReceiptLines, ref offset);
                curBundle.ReceiptLines = receiptLines;
            }
            return curBundle;

        }
    }
}
