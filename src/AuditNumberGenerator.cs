/*
 * Hands out rising audit trace numbers built from a high part kept in an XML file and a low
 * counter kept in memory. getInstance creates one shared generator, and its constructor rolls the
 * stored high part, so each new process starts a fresh block of 10000 numbers. Every number taken
 * advances the low counter, and after 9999 numbers the high part is rolled and saved again.
 */
using System.IO;
using System.Xml.Serialization;

namespace Ralvonia.HostComms
{
	internal class AuditNumberGenerator : IAuditTraceGenerator
	{
		private static IAuditTraceGenerator instance;
		private PersistedAuditTraceHiWord hiPart;
		private int hiWord;
		private int loWord;

		/// <summary>
		/// Later calls return the first generator and ignore their filename.
		/// </summary>
		public static IAuditTraceGenerator getInstance(string filename)
		{
			if (instance == null)
				instance = new AuditNumberGenerator(filename);

			return instance;
		}

		protected AuditNumberGenerator(string filename)
		{
			hiPart = new PersistedAuditTraceHiWord(filename);
			hiWord = hiPart.RollNumber();
			loWord = 0;
		}

		public long RetrieveNextNumber()
		{
			loWord ++;
			if (loWord == 10000)
			{
				hiWord = hiPart.RollNumber();
				loWord = 0;
			}
			// The long literal keeps the product from overflowing int; with high part 5, numbers
			// run 50001 to 59999, then 60000 after the roll.
			return hiWord * 10000L + loWord;
		}

		/// <summary>
		/// Each read of this property consumes a number.
		/// </summary>
		public long NextNumber
		{
			get
			{
				return RetrieveNextNumber();
			}
		}
	}

	internal class PersistedAuditTraceHiWord
	{
		private string xmlFileName;
		private SerializableAuditTraceNumber theNumber;

		public PersistedAuditTraceHiWord(string filename)
		{
			xmlFileName = filename;
			XmlSerializer serializer = new XmlSerializer(typeof(SerializableAuditTraceNumber));
			try
			{
				FileStream stream = new FileStream(filename, FileMode.Open);
				theNumber = (SerializableAuditTraceNumber)serializer.Deserialize(stream);
				stream.Close();
			}
			catch (FileNotFoundException)
			{
				theNumber = new SerializableAuditTraceNumber();
				theNumber.Number = 0;
			}
		}

		public int RollNumber()
		{
			theNumber.Number ++;
			XmlSerializer serializer = new XmlSerializer(typeof(SerializableAuditTraceNumber));
			FileStream stream = new FileStream(xmlFileName, FileMode.Create);
			serializer.Serialize(stream, theNumber);
			stream.Close();
			return theNumber.Number;
		}
	}

	[System.Runtime.InteropServices.ComVisible(false)]
	public class SerializableAuditTraceNumber
	{
		private int number;

		[XmlAttribute(AttributeName = "AuditTrailHighNumber")]
		public int Number
		{
			get
			{
				return number;
			}
			set
			{
				number = value;
			}
		}
	}
}
