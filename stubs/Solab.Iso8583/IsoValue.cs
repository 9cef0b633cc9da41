// Stand-in for the Solab.Iso8583 library, which no package registry serves here. It holds only the
// members that Ralvonia.HostComms and the SyreTia host stand-in call, and encodes and parses for real, in ASCII.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Solab.Iso8583
{
    /// <summary>
    /// Field types. NUMERIC is zero-padded left and ALPHA space-padded right to their length; the LL and LLL
    /// types carry the text's length in two or three digits before it; DATE10 is MMddHHmmss, DATE4 MMdd.
    /// </summary>
    public enum IsoType { NUMERIC, ALPHA, LLVAR, LLCHAR, LLLCHAR, DATE10, DATE4, AMOUNT }

    /// <summary>
    /// An amount in minor units of a currency; AMOUNT writes it as currency code (3 digits),
    /// minor units (1 digit) and amount (12 digits).
    /// </summary>
    public class CurrencyAmount
    {
        public CurrencyAmount(int currencyCode, int minorUnits, int amount)
        {
            CurrencyCode = currencyCode;
            MinorUnits = minorUnits;
            MinorUnitsValue = amount;
        }

        public int CurrencyCode { get; }

        public int MinorUnits { get; }

        public int MinorUnitsValue { get; }

        public float FloatValue
        {
            get { return (float)(MinorUnitsValue / Math.Pow(10, MinorUnits)); }
        }
    }

    /// <summary>
    /// A field's value and its text. The length given is the fixed width of NUMERIC and ALPHA,
    /// and the most that the text of the variable types may hold (0 for no limit).
    /// </summary>
    public class IsoValue
    {
        private readonly string text;

        public IsoValue(IsoType type, object value) : this(type, value, 0)
        {
        }

        public IsoValue(IsoType type, object value, int length)
        {
            Type = type;
            Value = value;
            text = Format(type, value, length);
            if (length > 0 && text.Length > length)
            {
                throw new ArgumentException("'" + text + "' is longer than its field's " + length + " characters");
            }
        }

        public IsoType Type { get; }

        public object Value { get; }

        /// <summary>The length of the field's data, without a length prefix.</summary>
        public int Length
        {
            get { return text.Length; }
        }

        private static string Format(IsoType type, object value, int length)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case IsoType.NUMERIC: return Convert.ToString(value, inv).PadLeft(length, '0');
                case IsoType.ALPHA: return Convert.ToString(value, inv).PadRight(length);
                case IsoType.DATE10: return ((DateTime)value).ToString("MMddHHmmss", inv);
                case IsoType.DATE4: return ((DateTime)value).ToString("MMdd", inv);
                case IsoType.AMOUNT:
                    CurrencyAmount amount = (CurrencyAmount)value;
                    return amount.CurrencyCode.ToString("D3", inv) + amount.MinorUnits.ToString("D1", inv)
                        + amount.MinorUnitsValue.ToString("D12", inv);
                default: return Convert.ToString(value, inv) ?? "";
            }
        }

        /// <summary>The text as it is sent: the data, after its length for the variable types.</summary>
        internal string Encode()
        {
            switch (Type)
            {
                case IsoType.LLVAR:
                case IsoType.LLCHAR: return text.Length.ToString("D2", CultureInfo.InvariantCulture) + text;
                case IsoType.LLLCHAR: return text.Length.ToString("D3", CultureInfo.InvariantCulture) + text;
                default: return text;
            }
        }

        public void Write(Stream outs)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(Encode());
            outs.Write(bytes, 0, bytes.Length);
        }

        public override string ToString()
        {
            return text;
        }
    }
}
