// Stand-in for the Solab.Iso8583 library (see IsoValue.cs): a message and the factory that makes and parses them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Solab.Iso8583.Parsing;

namespace Solab.Iso8583
{
    /// <summary>
    /// A message: its type and fields 2 to 64. The body is the type in four hex digits, the bitmap
    /// in sixteen hex digits, then the fields in order.
    /// </summary>
    public class IsoMessage
    {
        private readonly SortedDictionary<int, IsoValue> fields = new SortedDictionary<int, IsoValue>();

        public IsoMessage(int type)
        {
            Type = type;
        }

        public int Type { get; }

        public byte? Stx { get; set; }

        public byte? Etx { get; set; }

        /// <summary>Whether an LRC follows: the XOR of every byte after the STX.</summary>
        public bool IncludeLRC { get; set; }

        public void SetField(int index, IsoValue value)
        {
            fields[index] = value;
        }

        public IsoValue GetField(int index)
        {
            IsoValue value;
            return fields.TryGetValue(index, out value) ? value : null;
        }

        public bool HasField(int index)
        {
            return fields.ContainsKey(index);
        }

        /// <summary>
        /// Writes STX, the body's length in lengthBytes big-endian bytes, the body, ETX and the LRC.
        /// </summary>
        /// <param name="binaryBitmap">only false, a hex bitmap, is written by this stand-in</param>
        public void Write(Stream outs, int lengthBytes, bool binaryBitmap)
        {
            if (binaryBitmap)
                throw new NotSupportedException("Only a hex bitmap is written");
            ulong bitmap = 0;
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<int, IsoValue> field in fields)
            {
                bitmap |= 1UL << (64 - field.Key);
                body.Append(field.Value.Encode());
            }
            byte[] data = Encoding.ASCII.GetBytes(Type.ToString("X4", CultureInfo.InvariantCulture)
                + bitmap.ToString("X16", CultureInfo.InvariantCulture) + body);
            MemoryStream frame = new MemoryStream();
            for (int i = lengthBytes - 1; i >= 0; i--)
                frame.WriteByte((byte)(data.Length >> (8 * i)));
            frame.Write(data, 0, data.Length);
            if (Etx.HasValue)
                frame.WriteByte(Etx.Value);
            if (IncludeLRC)
            {
                byte lrc = 0;
                foreach (byte b in frame.ToArray())
                    lrc ^= b;
                frame.WriteByte(lrc);
            }
            if (Stx.HasValue)
                outs.WriteByte(Stx.Value);
            frame.WriteTo(outs);
        }
    }

    /// <summary>Makes new messages, and parses them by the layouts that ConfigParser read.</summary>
    public class MessageFactory
    {
        private readonly Dictionary<int, Dictionary<int, FieldParseInfo>> parseMap =
            new Dictionary<int, Dictionary<int, FieldParseInfo>>();

        internal void SetParseMap(int type, Dictionary<int, FieldParseInfo> fields)
        {
            parseMap[type] = fields;
        }

        public IsoMessage NewMessage(int type)
        {
            return new IsoMessage(type);
        }

        /// <summary>Parses a message body that starts headerLength bytes into buf.</summary>
        public IsoMessage ParseMessage(byte[] buf, int headerLength)
        {
            Encoding ascii = Encoding.ASCII;
            int type = Convert.ToInt32(ascii.GetString(buf, headerLength, 4), 16);
            ulong bitmap = Convert.ToUInt64(ascii.GetString(buf, headerLength + 4, 16), 16);
            Dictionary<int, FieldParseInfo> fields;
            if (!parseMap.TryGetValue(type, out fields))
                throw new InvalidDataException("No parse layout for message type " + type.ToString("X4"));
            IsoMessage message = new IsoMessage(type);
            int offset = headerLength + 20;
            for (int index = 2; index <= 64; index++)
            {
                if ((bitmap & (1UL << (64 - index))) == 0)
                    continue;
                FieldParseInfo info;
                if (!fields.TryGetValue(index, out info))
                    throw new InvalidDataException("No parse layout for field " + index + " of message type " + type.ToString("X4"));
                IsoValue value = info.Parse(buf, offset, ascii);
                message.SetField(index, value);
                offset += value.Encode().Length;
            }
            return message;
        }
    }
}
