/*
 * Holds a loyalty type and an integer value and converts them to and from a digit string: one
 * digit for the type, then the value.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;

using Solab.Iso8583;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class LoyaltyValue : ILoyaltyValue
	{
		private LoyaltyType type;
		private int value;

		public LoyaltyType Type
		{
			get
			{
				return type;
			}
		}

		public int Value
		{
			get
			{
				return value;
			}
		}


		public LoyaltyValue(LoyaltyType type, int value)
		{
			this.type = type;
			this.value = value;
		}

		public LoyaltyValue(string encodedLoyalty)
		{
			if(encodedLoyalty == null)
				throw new ArgumentNullException("encodedLoyalty");

			// The first character is the type and everything after it is the value, so the type
			// must be a single digit for Encode output to parse back; an empty string throws.
			type = (LoyaltyType)Convert.ToInt16 ( encodedLoyalty.Substring(0,1), CultureInfo.InvariantCulture );
			value = Int32.Parse ( encodedLoyalty.Substring(1), CultureInfo.InvariantCulture );
		}

		public string Encode()
		{
			// Written as fixed numeric fields of 1 and 12 digits, the layout the string
			// constructor reads.
			IsoValue typeField  = new IsoValue(IsoType.NUMERIC, (int)type, 1);
			IsoValue valueField = new IsoValue(IsoType.NUMERIC, value, 12);

			MemoryStream bytes = new MemoryStream();

			typeField.Write(bytes);
			valueField.Write(bytes);

			byte[] encoded = bytes.ToArray();
			return Encoding.ASCII.GetString(encoded);
		}
	}
}
