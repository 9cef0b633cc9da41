/*
 * Carries the connection, merchant, currency, file and timeout settings as one object that
 * XmlSerializer reads and writes, with each property as an attribute of a single element. The
 * parameterless constructor runs before the attributes are applied, so numeric settings missing
 * from the XML keep the defaults below, while missing string settings stay null. Values are stored
 * as given.
 */
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Ralvonia.HostComms
{
	[ComVisible(false)]
	public class RalvoniaPlatformSettings
	{
		private string serverHost;
		private int serverPort;
		private string merchantName;
		private string merchantId;
		private string terminalCode;
		private string storeCode;
		private int merchantCountryCode;
		private string auditTraceFileStore;
		private int merchantCurrencyCode;
		private int merchantCurrencyMinorUnits;
		private string n8583ConfigFile;
		private string sendDumpFile;
		private string receiveDumpFile;
		private int loyaltyRedeemDivisor;
		private int networkTimeout;

		/// <summary>
		/// Defaults applied by the constructor; an XML attribute for the same property overrides
		/// them.
		/// </summary>
		private static int DEFAULT_MERCHANT_COUNTRY_CODE = 372;
		private static int DEFAULT_CURRENCY_CODE = 978;
		private static int DEFAULT_MERCHANT_CURRENCY_MINOR_UNITS = 2;
		private static int DEFAULT_LOYALTYREDEEM_DIVISOR = 100;
		private static int DEFAULT_NETWORK_TIMEOUT = 3000;

		/// <summary>
		/// Without a name, XmlAttribute uses the property name, so the XML carries
		/// ServerHost="...".
		/// </summary>
		[XmlAttribute]
		public string ServerHost
		{
			get { return serverHost; }
			set { serverHost = value; }
		}

		/// <summary>
		/// Integer attributes must hold text that parses as an int, or deserialization throws.
		/// </summary>
		[XmlAttribute]
		public int ServerPort
		{
			get { return serverPort; }
			set { serverPort = value; }
		}

		[XmlAttribute]
		public string MerchantName
		{
			get { return merchantName; }
			set { merchantName = value; }
		}

		[XmlAttribute]
		public string MerchantId
		{
			get { return merchantId; }
			set { merchantId = value; }
		}

		[XmlAttribute]
		public string TerminalCode
		{
			get { return terminalCode; }
			set { terminalCode = value; }
		}

		[XmlAttribute]
		public string StoreCode
		{
			get { return storeCode; }
			set { storeCode = value; }
		}

		[XmlAttribute]
		public int MerchantCountryCode
		{
			get { return merchantCountryCode; }
			set { merchantCountryCode = value; }
		}

		[XmlAttribute]
		public string AuditTraceFileStore 
		{
			get { return auditTraceFileStore; }
			set { auditTraceFileStore = value; }
		}

		[XmlAttribute]
		public int MerchantCurrencyCode
		{
			get { return merchantCurrencyCode; }
			set { merchantCurrencyCode = value; }
		}

		[XmlAttribute]
		public int MerchantCurrencyMinorUnits
		{
			get { return merchantCurrencyMinorUnits; }
			set { merchantCurrencyMinorUnits = value; }
		}

		/// <summary>
		/// Defaults to 100 when absent; any value read from the XML, including 0, is stored as is.
		/// </summary>
		[XmlAttribute]
		public int LoyaltyRedeemDivisor
		{
			get { return loyaltyRedeemDivisor; }
			set { loyaltyRedeemDivisor = value; }
		}
		
		[XmlAttribute]
		public string N8583ConfigFile
		{
			get { return n8583ConfigFile; }
			set { n8583ConfigFile = value; }
		}

		[XmlAttribute]
		public string SendDumpFile 
		{
			get { return sendDumpFile; }
			set { sendDumpFile = value; }
		}

		[XmlAttribute]
		public string ReceiveDumpFile 
		{
			get { return receiveDumpFile; }
			set { receiveDumpFile = value; }
		}
		[XmlAttribute]
		public int NetworkTimeout
		{
			get { return networkTimeout; }
			set { networkTimeout = value; }
		}
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor; it sets only the five numeric
		/// defaults, so ServerPort stays zero until set.
		/// </summary>
		public RalvoniaPlatformSettings()
		{
			MerchantCountryCode = DEFAULT_MERCHANT_COUNTRY_CODE;
			MerchantCurrencyCode = DEFAULT_CURRENCY_CODE;
			MerchantCurrencyMinorUnits = DEFAULT_MERCHANT_CURRENCY_MINOR_UNITS;
			LoyaltyRedeemDivisor = DEFAULT_LOYALTYREDEEM_DIVISOR;
			NetworkTimeout = DEFAULT_NETWORK_TIMEOUT;
		}
	}
}
