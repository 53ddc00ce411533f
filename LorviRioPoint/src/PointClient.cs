/*
 * Drives a payment device over TCP by exchanging XML TRANSACTION requests and RESPONSE replies,
 * opening one new connection per request through Send. Register pairs with the device by sending a
 * fresh RSA public key and decrypting the MAC key the device returns. That key, its label and a
 * counter reset to 0 are stored in the shared PointConfig. Each signed command then increments
 * config.Counter and sends the HMAC-SHA256 of its decimal text, so the counter and key must
 * persist between calls. Payment methods wrap their request between Start and Finish, and
 * ParseResponse copies reply fields onto the LorviRioClient, whose ResultCode, Approved and
 * DeviceConnected report the outcome.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using NLog;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;

namespace LorviRio.Point
{
	internal class PointClient
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Requests are written with no XML declaration, tab-indented, with one attribute per line,
		/// and encoded as UTF-8 bytes on the socket.
		/// </summary>
		private static readonly XmlWriterSettings WRITER_SETTINGS = 
    		new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8,
     			 IndentChars = "\t", Indent = true, NewLineOnAttributes = true };

		/// <summary>
		/// CloseInput false leaves closing the NetworkStream to the TcpClient's using block, and
		/// Fragment conformance lets the reader accept a reply without document-level checks.
		/// </summary>
		private static readonly XmlReaderSettings READER_SETTINGS = 
    		new XmlReaderSettings { CloseInput = false, IgnoreWhitespace = true,
     			 ConformanceLevel = ConformanceLevel.Fragment};

		/// <summary>
		/// Holds the stream of the connection most recently opened by Send, so CloseStream can
		/// reach it; it is null until the first Send.
		/// </summary>
		private NetworkStream stream;
		private LorviRioClient transaction;
		/// <summary>
		/// Read timeouts in milliseconds: the short one for session, admin and test commands, the
		/// long one for pairing, payments and secondary-port commands.
		/// </summary>
		private const int SHORT_TIMEOUT = 5000; // 5 seconds
		private const int LONG_TIMEOUT = 300000; // 5 minutes
		public PointConfig config { get; set; }
		/// <summary>
		/// Key for the HMAC that signs each counter; the constructor loads it from config.Mac and
		/// Register replaces it.
		/// </summary>
		private byte[] macKey = new byte[0];

		public PointClient(LorviRioClient transaction)
		{
			this.transaction = transaction;
			// PointConfig is a class, so this is the same object as transaction.Config; changes to
			// Counter, Mac and MacLabel made here are seen through transaction.Config, from which
			// Send reads Address and Port.
			config = transaction.Config;
			// Convert.FromBase64String throws FormatException on malformed text; a config with no
			// Mac yet, as before its first pairing, gives an empty key.
			macKey = Convert.FromBase64String(config.Mac ?? string.Empty);
		}

		#region Security
		/// <summary>
		/// Pairs with the device using the long timeout. The freshly generated 2048-bit RSA public
		/// key goes out as base64 DER SubjectPublicKeyInfo together with the entry code, and the
		/// device's MAC_KEY reply is decrypted with the matching private key. On success config
		/// gets the new label, the key and a counter of 0, and DeviceConnected becomes true. A
		/// missing MAC_LABEL or MAC_KEY sets DeviceConnected and Approved to false and returns
		/// early, with MacLabel already overwritten by the empty value.
		/// </summary>
		public void Register(string entryCode)
		{
			RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(2048);
			var subjectPublicKeyInfo = SubjectPublicKeyInfoFactory 
				.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsaProvider));
			string publicKey = Convert.ToBase64String (subjectPublicKeyInfo.ToAsn1Object().GetDerEncoded());

			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECURITY");
				xmlWriter.WriteElementString("COMMAND", "REGISTER");
				xmlWriter.WriteElementString("ENTRY_CODE", entryCode);
				xmlWriter.WriteElementString("KEY", publicKey);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, LONG_TIMEOUT);
			ParseResponse(response);
			
			// Result code "-1" counts as success here and in the other commands; on any other code
			// the flags are cleared, but the label and key are still looked up below.
			if (transaction.ResultCode != "-1")
			{
				transaction.DeviceConnected = false;
				transaction.Approved = false;
			}

			config.MacLabel = FindInResponse(response, "MAC_LABEL");
			if(string.IsNullOrEmpty(config.MacLabel))
			{
				transaction.DeviceConnected = false;
				transaction.Approved = false;
				return;
			}

			string cipherText = FindInResponse(response, "MAC_KEY");
			if(string.IsNullOrEmpty(cipherText))
			{
				transaction.DeviceConnected = false;
				transaction.Approved = false;
				return;
			}

			transaction.DeviceConnected = true;

			byte[] encryptedKey = Convert.FromBase64String(cipherText);
			
			// Passing false for fOAEP selects PKCS#1 v1.5 padding. Storing the key as base64 in
			// config.Mac lets a later PointClient built from the same config load the same key.
			macKey = rsaProvider.Decrypt(encryptedKey, false);
			config.Mac = Convert.ToBase64String(macKey);
			// The counter restarts at 0 with each new key, so the first signed command after
			// pairing sends COUNTER "1".
			config.Counter = 0;

			logger.Trace("MAC Label: {0}", config.MacLabel);
		}

		/// <summary>
		/// Checks that the device accepts a MAC made from the current key and the next counter
		/// value. It sets DeviceConnected from the reply and returns true only for result "-1".
		/// </summary>
		public bool TestMac()
		{
			// Every signed command pre-increments the shared counter before signing. For example,
			// Counter 7 becomes 8, and the request sends "8" with the MAC of "8". The increment
			// happens before Send, so a failed send still uses up that value.
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);

			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECURITY");
				xmlWriter.WriteElementString("COMMAND", "TEST_MAC");

				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, SHORT_TIMEOUT);
			ParseResponse(response);

			switch (transaction.ResultCode)
			{
			case "-1":
				transaction.DeviceConnected = true;
				return true;
			default:
				transaction.DeviceConnected = false;
				return false;
			}
		}

		/// <summary>
		/// The request is unsigned and identified only by the label. A failure clears Approved, and
		/// config keeps its label, key and counter either way.
		/// </summary>
		public void Unregister()
		{
			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECURITY");
				xmlWriter.WriteElementString("COMMAND", "UNREGISTER");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, SHORT_TIMEOUT);
			ParseResponse(response);

			if(transaction.ResultCode != "-1"){
				transaction.Approved = false;
			}
		}

		/// <summary>
		/// Asks the device for its last counter for this label, without signing or incrementing
		/// config.Counter; returns -1 when the result code is not "-1".
		/// </summary>
		internal int LastCounter(){
			int lastCounter;

			XDocument request = new XDocument();
			using(XmlWriter xmlWriter = request.CreateWriter()){
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "ADMIN");
				xmlWriter.WriteElementString("COMMAND", "GET_COUNTER");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, SHORT_TIMEOUT);
			ParseResponse(response);

			if(transaction.ResultCode == "-1")
				lastCounter = Convert.ToInt32(FindInResponse(response, "COUNTER"));
			else
				lastCounter = -1;

			return lastCounter;
		}
		#endregion

		#region Session
		/// <summary>
		/// Opens a device session. It returns false at once when DeviceConnected is false;
		/// otherwise it returns true only when the START reply, or its single retry, reports "-1".
		/// Only RESULT_CODE is read, so the transaction's other result fields keep the values from
		/// earlier replies.
		/// </summary>
		public bool Start()
		{
			if(!transaction.DeviceConnected)
				return false;

			bool result = true;

			XDocument response = SendStart();
			string resultCode = FindInResponse(response, "RESULT_CODE");
			if (resultCode != "-1")
			{
				transaction.Approved = false;
				result = false;

				// check for negative counter
				// RESPONSE_TEXT: Invalid HMAC
				// ERROR_CODE: 59003
				// ERROR_TEXT: Invalid MAC
				if (resultCode == "59003")
				{
					// On code 59003, a FINISH is sent to close any open session and START is tried
					// once more, each with a new counter value. Approved stays false even when the
					// retry succeeds.
					Finish();
					response = SendStart();
					resultCode = FindInResponse(response, "RESULT_CODE");
					if (resultCode == "-1")
					{
						result = true;
					}
				}
			}
			logger.Trace("RESULT_CODE: {0}", resultCode);
			return result;
		}

		/// <summary>
		/// Builds and sends a signed SESSION START. SERVER_ID and INVOICE are written only when
		/// Clerk and TranNbr contain non-blank text.
		/// </summary>
		private XDocument SendStart()
		{
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);

			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SESSION");
				xmlWriter.WriteElementString("COMMAND", "START");

				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				if (!string.IsNullOrWhiteSpace(transaction.Clerk))
				{
					xmlWriter.WriteElementString("SERVER_ID", transaction.Clerk);
				}
				if (!string.IsNullOrWhiteSpace(transaction.TranNbr))
				{
					xmlWriter.WriteElementString("INVOICE", transaction.TranNbr);
				}

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			return Send(request, SHORT_TIMEOUT);
		}

		/// <summary>
		/// Closes the session with a signed FINISH. A failure clears Approved, so a payment
		/// approved just before ends up unapproved. Like Start, it reads only RESULT_CODE and
		/// leaves the payment reply's fields on the transaction.
		/// </summary>
		public void Finish()
		{
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);

			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SESSION");
				xmlWriter.WriteElementString("COMMAND", "FINISH");

				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, SHORT_TIMEOUT);
			string resultCode = FindInResponse(response, "RESULT_CODE");
			if (resultCode != "-1")
			{
				transaction.Approved = false;
			}
			logger.Info("RESULT_CODE: {0}", resultCode);
		}
		#endregion

		#region Payments

		/// <summary>
		/// Runs a credit authorization inside a session: Start, then an AUTH request, then Finish,
		/// with Approved set from the AUTH result code. Under ManualEntryLevel.PromptAfterCancel, a
		/// cancelled request opens the manual-entry dialog. If the user chooses manual entry, the
		/// request is rebuilt with MANUAL_ENTRY "TRUE" and a new counter inside the same session.
		/// </summary>
		public void Authorize()
		{
			if(!Start())
				return;

			// promptAgain is reset at the top of each pass, so the loop repeats only when the
			// dialog asks for manual entry; declining it, or any other result, ends the loop.
			bool promptAgain = true;
			while(promptAgain){
				promptAgain = false;

				string counter = (++config.Counter).ToString();
				string mac = PrintMacAsBase64(macKey, counter);
				XDocument request = new XDocument();
				using(XmlWriter xmlWriter = request.CreateWriter()){
					xmlWriter.WriteStartDocument();
					xmlWriter.WriteStartElement("TRANSACTION");
					xmlWriter.WriteElementString("FUNCTION_TYPE", "PAYMENT");
					xmlWriter.WriteElementString("COMMAND", "AUTH");
					xmlWriter.WriteElementString("PAYMENT_TYPE", "CREDIT");
					// The amount sent is purchase plus gratuity. For example, 12.50 and 2.00 send
					// TRANS_AMOUNT "14.50" and TIP_AMOUNT "2.00", with a '.' whatever the
					// machine's culture.
					xmlWriter.WriteElementString("TRANS_AMOUNT", (transaction.PurchaseAmount + transaction.GratuityAmount).ToString("0.00", CultureInfo.InvariantCulture));
					xmlWriter.WriteElementString("TIP_AMOUNT", transaction.GratuityAmount.ToString("0.00", CultureInfo.InvariantCulture));

					if(!string.IsNullOrWhiteSpace(transaction.CardToken)){
						xmlWriter.WriteElementString("REF_TROUTD", transaction.CardToken);
					}

					// bool.ToString gives "True" or "False", so after ToUpper the device receives
					// "TRUE" or "FALSE".
					xmlWriter.WriteElementString("MANUAL_ENTRY", transaction.PromptForCard.ToString().ToUpper());
					xmlWriter.WriteElementString("FORCE_FLAG", transaction.ForceDuplicates.ToString().ToUpper());
					xmlWriter.WriteElementString("COUNTER", counter);
					xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
					xmlWriter.WriteElementString("MAC", mac);

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndDocument();
				}

				XDocument response = Send(request, LONG_TIMEOUT);
				ParseResponse(response);

				if (transaction.ResultCode != "5") // 5 = auth approved
				{
					transaction.Approved = false;
				}
				else
				{
					transaction.Approved = true;
				}

				logger.Info("RESULT_CODE: {0}", transaction.ResultCode);

				if (transaction.ManualEntryLevel == ManualEntryLevel.PromptAfterCancel 
					&& transaction.ResultCode == "59001" // 59001 = user cancel
				)
				{
					// Prompt for manual entry of card
					PromptForManualEntry prompt = new PromptForManualEntry();
					// ShowDialog blocks until the user closes the modal form, and the device
					// session stays open while it waits.
					prompt.ShowDialog();
					if (prompt.PromptForCard)
					{
						transaction.PromptForCard = prompt.PromptForCard;
						promptAgain = true;
						continue;
					}
				}
			}

			// Runs once after the loop, whatever the outcome, to close the session that Start
			// opened.
			Finish();
		}

		/// <summary>
		/// Captures an earlier authorization named by transaction.CTroutD, for purchase plus
		/// gratuity. TIP_AMOUNT is sent only for a non-zero gratuity; for example, 20.00 with no
		/// gratuity sends only TRANS_AMOUNT "20.00".
		/// </summary>
		public void Completion()
		{
			if(!Start())
				return;

			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);

			XDocument request = new XDocument();
			using(XmlWriter xmlWriter = request.CreateWriter()){
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "PAYMENT");
				xmlWriter.WriteElementString("COMMAND", "CAPTURE");
				xmlWriter.WriteElementString("PAYMENT_TYPE", "CREDIT");
				xmlWriter.WriteElementString("CTROUTD", transaction.CTroutD.ToString());
				xmlWriter.WriteElementString("TRANS_AMOUNT", (transaction.PurchaseAmount + transaction.GratuityAmount).ToString("0.00", CultureInfo.InvariantCulture));

				if (transaction.GratuityAmount != default(decimal))
				{
					xmlWriter.WriteElementString("TIP_AMOUNT", transaction.GratuityAmount.ToString("0.00", CultureInfo.InvariantCulture));
				}

				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, LONG_TIMEOUT);
			ParseResponse(response);

			if (transaction.ResultCode != "4") // 4 = capture approved
			{
				transaction.Approved = false;
			}
			else
			{
				transaction.Approved = true;
			}

			logger.Info("RESULT_CODE: {0}", transaction.ResultCode);

			Finish();
		}

		/// <summary>
		/// Performs a sale as a single CAPTURE with no earlier CTROUTD, following the same Start,
		/// manual-entry retry and Finish flow as Authorize.
		/// </summary>
		public void Sale()
		{
			if(!Start())
				return;

			bool promptAgain = true;
			while(promptAgain){
				promptAgain = false;

				string counter = (++config.Counter).ToString();
				string mac = PrintMacAsBase64(macKey, counter);
				XDocument request = new XDocument();
				using(XmlWriter xmlWriter = request.CreateWriter()){
					xmlWriter.WriteStartDocument();
					xmlWriter.WriteStartElement("TRANSACTION");
					xmlWriter.WriteElementString("FUNCTION_TYPE", "PAYMENT");
					xmlWriter.WriteElementString("COMMAND", "CAPTURE");

					xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
					xmlWriter.WriteElementString("COUNTER", counter);
					xmlWriter.WriteElementString("MAC", mac);

					if(!string.IsNullOrWhiteSpace(transaction.CardToken)){
						xmlWriter.WriteElementString("REF_TROUTD", transaction.CardToken);
					}

					xmlWriter.WriteElementString("TRANS_AMOUNT", (transaction.PurchaseAmount + transaction.GratuityAmount).ToString("0.00", CultureInfo.InvariantCulture));
					xmlWriter.WriteElementString("TIP_AMOUNT", transaction.GratuityAmount.ToString("0.00", CultureInfo.InvariantCulture));
					xmlWriter.WriteElementString("FORCE_FLAG", transaction.ForceDuplicates.ToString().ToUpper());
					xmlWriter.WriteElementString("MANUAL_ENTRY", transaction.PromptForCard.ToString().ToUpper());

					// PAYMENT_TYPE "CREDIT" is written only when debit is not allowed; when
					// AllowDebit is true the element is left out entirely.
					if(!transaction.Config.AllowDebit)
						xmlWriter.WriteElementString("PAYMENT_TYPE", "CREDIT");

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndDocument();
				}

				XDocument response = Send(request, LONG_TIMEOUT);
				ParseResponse(response);

				if (transaction.ResultCode != "4") // 4 = capture approved
				{
					transaction.Approved = false;
				}
				else
				{
					transaction.Approved = true;
				}

				if (transaction.ManualEntryLevel == ManualEntryLevel.PromptAfterCancel 
					&& transaction.ResultCode == "59001" // 59001 = user cancel
				)
				{
					// Prompt for manual entry of card
					PromptForManualEntry prompt = new PromptForManualEntry();
					prompt.ShowDialog();
					if (prompt.PromptForCard)
					{
						transaction.PromptForCard = prompt.PromptForCard;
						promptAgain = true;
						continue;
					}
				}
					
				// Logged after each pass that does not loop back, including a cancel the user
				// declined to retry manually.
				logger.Info("RESULT_CODE: {0} - {1}", transaction.ResultCode, transaction.ResultText);
			}

			Finish();
		}

		/// <summary>
		/// Voids the transaction named by CTroutD, using its PaymentType. Both values come from
		/// fields ParseResponse filled from an earlier reply, and Start does not overwrite them.
		/// </summary>
		public void VoidSale()
		{
			if(!Start())
				return;

			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);
			XDocument request = new XDocument();
			using(XmlWriter xmlWriter = request.CreateWriter()){
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "PAYMENT");
				xmlWriter.WriteElementString("COMMAND", "VOID");
				xmlWriter.WriteElementString("PAYMENT_TYPE", transaction.PaymentType);
				xmlWriter.WriteElementString("CTROUTD", transaction.CTroutD.ToString());
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			XDocument response = Send(request, LONG_TIMEOUT);
			ParseResponse(response);

			if (transaction.ResultCode != "7") // 7 = void approved
			{
				transaction.Approved = false;
			}
			else
			{
				transaction.Approved = true;
			}

			logger.Info("RESULT_CODE: {0}", transaction.ResultCode);

			Finish();
		}

		/// <summary>
		/// Issues a refund with the same session and manual-entry retry flow as Authorize.
		/// PAYMENT_TYPE comes from transaction.PaymentType, and a card token, when present, is sent
		/// as CTROUTD rather than REF_TROUTD.
		/// </summary>
		public void Credit()
		{
			if(!Start())
				return;

			bool promptAgain = true;
			while(promptAgain){
				promptAgain = false;

				string counter = (++config.Counter).ToString();
				string mac = PrintMacAsBase64(macKey, counter);
				XDocument request = new XDocument();
				using(XmlWriter xmlWriter = request.CreateWriter()){
					xmlWriter.WriteStartDocument();
					xmlWriter.WriteStartElement("TRANSACTION");
					xmlWriter.WriteElementString("FUNCTION_TYPE", "PAYMENT");
					xmlWriter.WriteElementString("COMMAND", "CREDIT");
					xmlWriter.WriteElementString("PAYMENT_TYPE", transaction.PaymentType);
					xmlWriter.WriteElementString("TRANS_AMOUNT", (transaction.PurchaseAmount + transaction.GratuityAmount).ToString("0.00", CultureInfo.InvariantCulture));

					if(!string.IsNullOrWhiteSpace(transaction.CardToken)){
						xmlWriter.WriteElementString("CTROUTD", transaction.CardToken);
					}

					xmlWriter.WriteElementString("MANUAL_ENTRY", transaction.PromptForCard.ToString().ToUpper());
					xmlWriter.WriteElementString("FORCE_FLAG", transaction.ForceDuplicates.ToString().ToUpper());
					xmlWriter.WriteElementString("COUNTER", counter);
					xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
					xmlWriter.WriteElementString("MAC", mac);

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndDocument();
				}

				XDocument response = Send(request, LONG_TIMEOUT);
				ParseResponse(response);

				if (transaction.ResultCode != "4") // 4 = return approved
				{
					transaction.Approved = false;
				}
				else
				{
					transaction.Approved = true;
				}

				logger.Info("RESULT_CODE: {0}", transaction.ResultCode);

				if (transaction.ManualEntryLevel == ManualEntryLevel.PromptAfterCancel 
					&& transaction.ResultCode == "59001" // 59001 = user cancel
				)
				{
					// Prompt for manual entry of card
					PromptForManualEntry prompt = new PromptForManualEntry();
					prompt.ShowDialog();
					if (prompt.PromptForCard)
					{
						transaction.PromptForCard = prompt.PromptForCard;
						promptAgain = true;
						continue;
					}
				}
			}

			Finish();
		}

		/// <summary>
		/// Sends a signed LAST_TRAN report request outside any session. Send logs the reply, but it
		/// is not parsed, so the transaction's fields are unchanged.
		/// </summary>
		internal void LastTransaction(){
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);
			XDocument request = new XDocument();
			using(XmlWriter xmlWriter = request.CreateWriter()){
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "REPORT");
				xmlWriter.WriteElementString("COMMAND", "LAST_TRAN");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("MAC", mac);
				xmlWriter.WriteElementString("COUNTER", counter);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}
			Send(request, SHORT_TIMEOUT);
		}

		public void DailySummaryReport()
		{
		}
		#endregion

		#region Utility

		/// <summary>
		/// Overwrites every listed transaction field from the reply. An element the reply lacks
		/// becomes an empty string or 0, so values from an earlier reply are not kept. CardExp
		/// joins month and year text; for example, "04" and "27" give "0427".
		/// </summary>
		private void ParseResponse(XDocument response)
		{
			transaction.ResultCode = FindInResponse(response, "RESULT_CODE");
			transaction.ResultText = FindInResponse(response, "RESPONSE_TEXT");
			transaction.AuthNbr = FindInResponse(response, "AUTH_CODE");
			transaction.AVSResult = FindInResponse(response, "AVS_CODE");
			transaction.CVV2Result = FindInResponse(response, "CVV2_CODE");
			transaction.TroutD = FindInResponse(response, "TROUTD");
			transaction.CTroutD = FindInResponse(response, "CTROUTD");
			transaction.PaymentType = FindInResponse(response, "PAYMENT_TYPE");
			transaction.MaskedCardNumber = FindInResponse(response, "ACCT_NUM");
			transaction.CardExp = FindInResponse(response, "CARD_EXP_MONTH") + FindInResponse(response, "CARD_EXP_YEAR");
			transaction.CardType = FindInResponse(response, "PAYMENT_MEDIA");
			transaction.CardHolder = FindInResponse(response, "CARDHOLDER");
			transaction.CardEntryMethod = FindInResponse(response, "CARD_ENTRY_MODE");
			transaction.SignatureData = FindInResponse(response, "SIGNATUREDATA");

			transaction.CounterTip = FindInResponseDecimal (response, "TIP_AMOUNT");
			transaction.CashBackAmount = FindInResponseDecimal (response, "CASHBACK_AMNT");
		}

		/// <summary>
		/// A blank or missing value gives 0. Other text is parsed with a '.' decimal separator,
		/// whatever the machine's culture, and non-numeric text throws FormatException.
		/// </summary>
		private decimal FindInResponseDecimal(XDocument response, string resultKey)
		{
			decimal decimalValue = 0.0M;

			if(string.IsNullOrWhiteSpace(FindInResponse(response, resultKey)))
				decimalValue = default(decimal);
			else
				decimalValue = Convert.ToDecimal(FindInResponse(response, resultKey), CultureInfo.InvariantCulture);

			return decimalValue;
		}

		/// <summary>
		/// Looks only at direct children of a root RESPONSE element; a missing root or a missing
		/// element gives an empty string.
		/// </summary>
		private string FindInResponse(XDocument response, string resultKey)
		{
			string result = string.Empty;
			if (response.Element("RESPONSE") != null
			    && response.Element ("RESPONSE").Element (resultKey) != null) {
				result = response.Element ("RESPONSE").Element (resultKey).Value;
				if (result == null) {
					result = string.Empty;
				}
			}

			return result;
		}

		/// <summary>
		/// Returns "CREDIT", or "CREDIT|DEBIT" when the config allows debit.
		/// </summary>
		private string GenPaymentTypes(){
			string result = "CREDIT";

			if(transaction.Config.AllowDebit)
				result += "|DEBIT";

			return result;
		}

		/// <summary>
		/// Builds a reply shaped like the device's, with RESULT_CODE "0". Callers therefore treat a
		/// transport failure as a failed, unapproved command without having to catch exceptions.
		/// </summary>
		private XDocument GenerateError(string message)
		{
			XDocument response = new XDocument();
			using (XmlWriter xmlWriter = response.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("RESPONSE");
				xmlWriter.WriteElementString("RESULT_CODE", "0");
				xmlWriter.WriteElementString("RESPONSE_TEXT", message);
				xmlWriter.WriteElementString("ERROR_CODE", "1");
				xmlWriter.WriteElementString("ERROR_TEXT", message);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			logger.Error("Error:  \r\n-------------------------------\r\n{0}\r\n-------------------------------\r\n", response.ToString(SaveOptions.None));
			return response;
		}

		private XDocument Send(XDocument request, int timeout = LONG_TIMEOUT)
		{
			// Uses the port configured in transaction.Config.
			return Send(request, transaction.Config.Port, timeout);
		}

		/// <summary>
		/// Opens a new TCP connection for each call, writes the request, then reads the reply with
		/// the given timeout in milliseconds. Any exception is logged and turned into a
		/// GenerateError reply, so callers always get a document back. The connection closes when
		/// the using block ends.
		/// </summary>
		private XDocument Send(XDocument request, int port, int timeout = LONG_TIMEOUT)
		{
			logger.Info(">> Sending Request: \r\n------------------------------\r\n{0}\r\n------------------------------\r\n", request.ToString(SaveOptions.None));

			try
			{
				using (TcpClient tcpClient = new TcpClient(transaction.Config.Address, port))
				{
					// send request
					stream = tcpClient.GetStream();
					// Disposing this writer flushes the request, and its default CloseOutput of
					// false keeps the stream open for reading the reply.
					using (XmlWriter xmlWriter = XmlWriter.Create(stream, WRITER_SETTINGS))
					{
						request.WriteTo(xmlWriter);
					}

					System.Threading.Thread.Sleep(10);

					// get response
					stream.ReadTimeout = timeout;
					// Copies elements, attributes and text into a new document one node at a time;
					// other node kinds are dropped.
					XmlReader xmlReader = XmlReader.Create(stream, READER_SETTINGS);
					XDocument response = new XDocument();
					using (XmlWriter xmlWriter = response.CreateWriter())
					{
						// elementCount tracks nesting depth. When it returns to 0, or RESPONSE
						// closes, the reader is closed, which makes the next Read return false and
						// ends the loop without waiting for more bytes. For example, a RESPONSE
						// holding one RESULT_CODE goes to depth 1, then 2, then 1, then 0.
						int elementCount = 0;
						while (xmlReader.Read())
						{
							switch (xmlReader.NodeType)
							{
								case XmlNodeType.Element:
									elementCount += 1;
									xmlWriter.WriteStartElement(xmlReader.Name);
									xmlWriter.WriteAttributes(xmlReader, false);
									break;
								case XmlNodeType.Text:
									xmlWriter.WriteString(xmlReader.Value);
									break;
								case XmlNodeType.EndElement:
									xmlWriter.WriteEndElement();
									elementCount -= 1;
									if (elementCount == 0 || xmlReader.Name == "RESPONSE")
										xmlReader.Close();
									break;
							}
						}
					}

					logger.Info("<< Response:  \r\n------------------------------\r\n{0}\r\n------------------------------\r\n", response.ToString(SaveOptions.None));

					return response;
				}
			}
			catch (IOException ioException)
			{
				logger.Error(ioException);
				// A read timeout or a socket failure arrives as an IOException wrapping a
				// SocketException, and that exception's error code is put into the message.
				if (ioException.InnerException is SocketException socket)
				{
					return GenerateError(string.Format("No response received from device. {0}", socket.SocketErrorCode));
				}
				else
				{
					return GenerateError(ioException.Message);
				}
			}
			catch (Exception exception)
			{
				logger.Error(exception);
				return GenerateError(exception.Message);
			}
		}

		/// <summary>
		/// Closes the stream from the latest Send; stream is null until a Send has run.
		/// </summary>
		public void CloseStream()
		{
			stream.Close();
		}

		/// <summary>
		/// Signs the counter's decimal text with HMAC-SHA256 keyed by macKey over its UTF-8 bytes.
		/// The result is a 32-byte hash, which becomes 44 base64 characters.
		/// </summary>
		private static string PrintMacAsBase64(byte[] macKey, string counter)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(counter);
			HMACSHA256 mac = new HMACSHA256(macKey);
			byte[] hash = mac.ComputeHash(bytes);
			return Convert.ToBase64String(hash);
		}

		/// <summary>
		/// Sends a signed CANCEL to port 5016 instead of the configured port, outside any session.
		/// Send logs the reply, which is otherwise discarded.
		/// </summary>
		public void Cancel()
		{
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);
			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECONDARYPORT");
				xmlWriter.WriteElementString("COMMAND", "CANCEL");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			Send(request, 5016, LONG_TIMEOUT);
		}

		/// <summary>
		/// Has the same shape as Cancel with COMMAND STATUS, and nothing from the reply reaches the
		/// transaction.
		/// </summary>
		public void Status()
		{
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);
			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECONDARYPORT");
				xmlWriter.WriteElementString("COMMAND", "STATUS");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			Send(request, 5016, LONG_TIMEOUT);
		}

		/// <summary>
		/// Sends REBOOT on the same secondary port, also discarding the reply.
		/// </summary>
		public void Reboot()
		{
			string counter = (++config.Counter).ToString();
			string mac = PrintMacAsBase64(macKey, counter);
			XDocument request = new XDocument();
			using (XmlWriter xmlWriter = request.CreateWriter())
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("TRANSACTION");
				xmlWriter.WriteElementString("FUNCTION_TYPE", "SECONDARYPORT");
				xmlWriter.WriteElementString("COMMAND", "REBOOT");
				xmlWriter.WriteElementString("MAC_LABEL", config.MacLabel);
				xmlWriter.WriteElementString("COUNTER", counter);
				xmlWriter.WriteElementString("MAC", mac);

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}

			Send(request, 5016, LONG_TIMEOUT);
		}
		#endregion
	}
}
