// Stand-in for the Solab.Iso8583 library (see IsoValue.cs): parsing a field, and reading the layout file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Solab.Iso8583.Parsing
{
    /// <summary>How to parse one field: its type and length (the most for the variable types, 0 for no limit).</summary>
    public class FieldParseInfo
    {
        private readonly IsoType type;
        private readonly int length;

        public FieldParseInfo(IsoType type, int length)
        {
            this.type = type;
            this.length = length;
        }

        /// <summary>
        /// Parses the field at pos. NUMERIC, ALPHA and the variable types give a string, DATE10 and DATE4
        /// a DateTime in this year, AMOUNT a CurrencyAmount.
        /// </summary>
        public IsoValue Parse(byte[] buf, int pos, Encoding encoding)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case IsoType.NUMERIC:
                case IsoType.ALPHA:
                    return new IsoValue(type, encoding.GetString(buf, pos, length), length);
                case IsoType.LLVAR:
                case IsoType.LLCHAR:
                case IsoType.LLLCHAR:
                    int digits = type == IsoType.LLLCHAR ? 3 : 2;
                    int size = int.Parse(encoding.GetString(buf, pos, digits), inv);
                    return new IsoValue(type, encoding.GetString(buf, pos + digits, size), length);
                case IsoType.DATE10:
                case IsoType.DATE4:
                    string date = DateTime.Now.Year.ToString("D4", inv) + encoding.GetString(buf, pos, type == IsoType.DATE10 ? 10 : 4);
                    string format = type == IsoType.DATE10 ? "yyyyMMddHHmmss" : "yyyyMMdd";
                    return new IsoValue(type, DateTime.ParseExact(date, format, inv));
                default:
                    string amount = encoding.GetString(buf, pos, 16);
                    return new IsoValue(type, new CurrencyAmount(int.Parse(amount.Substring(0, 3), inv),
                        int.Parse(amount.Substring(3, 1), inv), int.Parse(amount.Substring(4), inv)));
            }
        }
    }

    /// <summary>
    /// Reads a layout file: a root element holding, per message type, &lt;parse type="2210"&gt; (hex) with
    /// &lt;field num="39" type="NUMERIC" length="4"/&gt; for each field.
    /// </summary>
    public static class ConfigParser
    {
        public static MessageFactory CreateFromFile(string path)
        {
            MessageFactory mfact = new MessageFactory();
            foreach (XElement parse in XDocument.Load(path).Root.Elements("parse"))
            {
                Dictionary<int, FieldParseInfo> fields = new Dictionary<int, FieldParseInfo>();
                foreach (XElement field in parse.Elements("field"))
                {
                    fields[(int)field.Attribute("num")] = new FieldParseInfo(
                        Enum.Parse<IsoType>((string)field.Attribute("type")), (int?)field.Attribute("length") ?? 0);
                }
                mfact.SetParseMap(Convert.ToInt32((string)parse.Attribute("type"), 16), fields);
            }
            return mfact;
        }
    }
}
