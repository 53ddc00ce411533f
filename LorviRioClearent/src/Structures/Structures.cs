/*
 * Defines the JSON shapes sent to and received from a card payment gateway, with Newtonsoft.Json
 * attributes mapping each property to a hyphenated key. LoadValues fills an outgoing Request from
 * a LorviRioClient. It formats the amounts and splits a stored card token, and for swiped cards it
 * derives an expiry and card brand from the track data through ParseExpDate and GetCardType.
 * GetJson then writes the Request as compact JSON that leaves out every null property. A reply
 * deserializes into Result, whose Payload may hold a Transaction (with nested Emv and Address
 * parts), a TokenResponse or an Error, and whose Links holds Link entries. LoadValues must run
 * before GetJson, since a new Request has only null properties and serializes to an empty object.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorviRio.Clearent.Structures
{
    /// <summary>
    /// Outgoing request body. Every property is a string or an Address, so each one can stay null
    /// and be dropped by GetJson. Numeric values such as Amount are sent as text already formatted
    /// by LoadValues.
    /// </summary>
    [ComVisible(false)]
    public class Request
    {
        [JsonProperty("amount")]
        public string Amount
        {
            get;
            set;
        }

        [JsonProperty("authorization-code")]
        public string AuthorizationCode
        {
            get;
            set;
        }

        [JsonProperty("billing")]
        public Address Billing
        {
            get;
            set;
        }

        [JsonProperty("billing-is-shipping")]
        public string BillingIsShipping
        {
            get;
            set;
        }

        /// <summary>
        /// Set only from a stored card token: everything but its last four characters.
        /// </summary>
        [JsonProperty("card")]
        public string Card
        {
            get;
            set;
        }

        [JsonProperty("card-type")]
        public string CardType
        {
            get;
            set;
        }

        [JsonProperty("check-field")]
        public string CheckField
        {
            get;
            set;
        }

        [JsonProperty("client-ip")]
        public string ClientIp
        {
            get;
            set;
        }

        [JsonProperty("comments")]
        public string Comments
        {
            get;
            set;
        }

        [JsonProperty("contactless")]
        public string Contactless
        {
            get;
            set;
        }

        [JsonProperty("contactless-device")]
        public string ContactlessDevice
        {
            get;
            set;
        }

        /// <summary>
        /// Sent as the literal string "true" when tokenizing. Otherwise it stays null and
        /// "create-token" is left out of the JSON.
        /// </summary>
        [JsonProperty("create-token")]
        public string CreateToken
        {
            get;
            set;
        }

        [JsonProperty("csc")]
        public string Csc
        {
            get;
            set;
        }

        [JsonProperty("customer-id")]
        public string CustomerId
        {
            get;
            set;
        }

        [JsonProperty("cvm")]
        public string Cvm
        {
            get;
            set;
        }

        [JsonProperty("description")]
        public string Description
        {
            get;
            set;
        }

        [JsonProperty("email-address")]
        public string EmailAddress
        {
            get;
            set;
        }

        [JsonProperty("emv-data")]
        public string EmvData
        {
            get;
            set;
        }

        [JsonProperty("emv-entry-method")]
        public string EmvEntryMethod
        {
            get;
            set;
        }

        [JsonProperty("encrypted-track-data")]
        public string EncryptedTrackData
        {
            get;
            set;
        }

        /// <summary>
        /// Holds either the last four characters of a card token or the swapped expiry from the
        /// track data. When both branches of LoadValues run, the track value wins because it is
        /// assigned later.
        /// </summary>
        [JsonProperty("exp-date")]
        public string ExpDate
        {
            get;
            set;
        }

        [JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [JsonProperty("invoice")]
        public string Invoice
        {
            get;
            set;
        }

        [JsonProperty("key-serial-number")]
        public string KeySerialNumber
        {
            get;
            set;
        }

        [JsonProperty("order-id")]
        public string OrderId
        {
            get;
            set;
        }

        [JsonProperty("pin-data")]
        public string PinData
        {
            get;
            set;
        }

        [JsonProperty("purchase-order")]
        public string PurchaseOrder
        {
            get;
            set;
        }

        [JsonProperty("sales-tax-amount")]
        public string SalesTaxAmount
        {
            get;
            set;
        }

        [JsonProperty("sales-tax-type")]
        public string SalesTaxType
        {
            get;
            set;
        }

        [JsonProperty("shipping")]
        public Address Shipping
        {
            get;
            set;
        }

        [JsonProperty("software-type")]
        public string SoftwareType
        {
            get;
            set;
        }

        [JsonProperty("software-type-version")]
        public string SoftwareTypeVersion
        {
            get;
            set;
        }

        [JsonProperty("tip-amount")]
        public string TipAmount
        {
            get;
            set;
        }

        [JsonProperty("token-description")]
        public string TokenDescription
        {
            get;
            set;
        }

        [JsonProperty("track2-data")]
        public string Track2Data
        {
            get;
            set;
        }

        [JsonProperty("track-format")]
        public string TrackFormat
        {
            get;
            set;
        }

        [JsonProperty("type")]
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Copies one client's values into this request and writes a trimmed CardToken back to the
        /// client. Fields it does not set keep whatever value they already had. Calling it a second
        /// time on the same instance therefore keeps values from the first call wherever the second
        /// leaves a field unset.
        /// </summary>
        public void LoadValues(LorviRioClient c)
        {
            // A null receipt leaves Invoice null, so "invoice" is omitted.
            this.Invoice = c.Receipt;

            // A tip is sent only when it is above zero and is not collected on the device.
            // Otherwise TipAmount stays null and the "tip-amount" key is omitted. The "0.00"
            // format rounds to two places, e.g. 5.005 becomes "5.01", always with a '.' whatever
            // the machine's culture.
            if (c.GratuityAmount > 0M && !c.config.TipOnDevice)
                this.TipAmount = c.GratuityAmount.ToString("0.00", CultureInfo.InvariantCulture);
            this.Type = c.TransactionType;            
            // Amount is always set, unlike the tip: a zero purchase still sends "0.00". The
            // invariant culture keeps a '.' separator, e.g. 12.5 becomes "12.50" even on a machine
            // whose culture uses a comma.
            this.Amount = c.PurchaseAmount.ToString("0.00", CultureInfo.InvariantCulture);
            // A null reference id leaves Id null, so "id" is left out of the JSON.
            this.Id = c.ReferenceCardTranId;
            if (c.Tokenize)
                this.CreateToken = "true";
            if (c.UseCardToken)
            {
                // The trimmed token is stored back on the client, so the caller sees the change.
                // The token must be non-null and at least four characters long after trimming, or
                // Trim or Substring throws here.
                c.CardToken = c.CardToken.Trim();
                // The last four characters are taken as the expiry. For example, the token
                // "ABCDEFGH1225" gives Card "ABCDEFGH" and ExpDate "1225".
                this.Card = c.CardToken.Substring(0, c.CardToken.Length - 4);
                this.ExpDate = c.CardToken.Substring(c.CardToken.Length - 4);
            }
            // Runs independently of the token branch, so both can apply to one request. Null or
            // whitespace-only track data counts as absent, which also keeps null away from
            // GetCardType, whose own code does not check for it.
            if (c.config.UseMSR && !string.IsNullOrWhiteSpace(c.EncryptedTrackData))
            {
                // A fixed track-format name, sent whenever track data is used.
                this.TrackFormat = "MAGTEK";
                this.EncryptedTrackData = c.EncryptedTrackData;
                // Replaces any expiry set from the token above.
                this.ExpDate = ParseExpDate(c.EncryptedTrackData);
                // The result can be "invalid", and that text is still sent as the card type.
                this.CardType = GetCardType(c.EncryptedTrackData);
            }
        }

        /// <summary>
        /// Reads the four characters after the last '^' and swaps their halves. For example
        /// "...^2512..." gives "1225". Track data with no '^', or any exception, such as fewer
        /// than four characters after the '^', returns an empty string. The empty ExpDate is then
        /// still serialized, because only nulls are dropped.
        /// </summary>
        internal string ParseExpDate(string trackData)
        {
            try
            {
                // Uses the last caret, so the four characters read are those after the final
                // separator, not after an earlier one.
                var caret = trackData.LastIndexOf('^');
                if (caret < 0)
                    return string.Empty;
                var e = trackData.Substring(caret + 1, 4);
                // The two pairs are swapped without checking that they are digits. For example, e
                // = "3007" gives "07" + "30" = "0730".
                return e.Substring(2, 2) + e.Substring(0, 2);
            }
            catch 
            {
                // Also reached when trackData is null, because LastIndexOf then throws inside the
                // try.
                return string.Empty;
            }
        }

        /// <summary>
        /// The number is taken from index 2 up to the first '^'. The first two characters are
        /// skipped. A string with no '^', such as track-2-only data, or one whose first '^' is
        /// before index 2, gives an empty number and so "invalid".
        /// </summary>
        internal string GetCardType(string trackData)
        {
            // The first caret, not the last, ends the number, so everything after it is ignored.
            var caret = trackData.IndexOf('^');
            // For "XY4111111111111111^..." the caret is at index 18, so pan is the 16 characters
            // from index 2 to 17.
            var pan = caret < 2 ? string.Empty : trackData.Substring(2, caret - 2);
            // The patterns are built anew on each call. Each is anchored at both ends and allows
            // digits only, so a number with spaces or dashes, or one of the wrong length, matches
            // none of them. This one accepts a 4 followed by 12 or 15 digits, giving 13 or 16
            // digits in all.
            var visaRegex = new System.Text.RegularExpressions.Regex("^4[0-9]{12}(?:[0-9]{3})?$");
            // Accepts only 51 to 55 followed by 14 more digits. Any other leading pair, such as
            // 50, gives "invalid".
            var mastercardRegex = new System.Text.RegularExpressions.Regex("^5[1-5][0-9]{14}$");
            var amexRegex = new System.Text.RegularExpressions.Regex("^3[47][0-9]{13}$");
            // Accepts prefixes 300 to 305, 36 or 38, padded with digits to 14 in all.
            var dinersRegex = new System.Text.RegularExpressions.Regex("^3(?:0[0-5]|[68][0-9])[0-9]{11}$");
            var discoverRegex = new System.Text.RegularExpressions.Regex("^6(?:011|5[0-9]{2})[0-9]{12}$");
            // A prefix of 2131 or 1800 plus 11 digits makes 15 digits. The prefix 35 plus three
            // more digits plus 11 makes 16.
            var jcbRegex = new System.Text.RegularExpressions.Regex("^(?:2131|1800|35\\d{3})\\d{11}$");
            // No two patterns accept the same leading digits, so the order of the checks changes
            // no result. For example, "378282246310005" (15 digits, starting 37) fails the Visa
            // and Mastercard checks and returns "AMERICAN EXPRESS".
            if (visaRegex.IsMatch(pan))
                return "VISA";
            if (mastercardRegex.IsMatch(pan))
                return "MASTERCARD";
            if (amexRegex.IsMatch(pan))
                return "AMERICAN EXPRESS";
            if (dinersRegex.IsMatch(pan))
                return "DINERS CLUB";
            if (discoverRegex.IsMatch(pan))
                return "DISCOVER";
            if (jcbRegex.IsMatch(pan))
                return "JCB";
            // Also returned for an empty pan.
            return "invalid";
        }

        /// <summary>
        /// Produces compact, single-line output with the JsonProperty keys as names.
        /// </summary>
        public string GetJson()
        {
            var settings = new JsonSerializerSettings();
            // Drops null properties only. Empty strings, such as an ExpDate from a failed parse,
            // are still written.
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.Formatting = Formatting.None;
            return JsonConvert.SerializeObject(this, settings);
        }
    }

    /// <summary>
    /// EMV details nested in a Transaction under "emv". Every value is kept as a string.
    /// </summary>
    [ComVisible(false)]
    public class Emv
    {
        [JsonProperty("application-id")]
        public string ApplicationId
        {
            get;
            set;
        }

        [JsonProperty("application-name")]
        public string ApplicationName
        {
            get;
            set;
        }

        [JsonProperty("application-transaction-counter")]
        public string ApplicationTransactionCounter
        {
            get;
            set;
        }

        [JsonProperty("iad")]
        public string Iad
        {
            get;
            set;
        }

        [JsonProperty("terminal-verification-results")]
        public string TerminalVerificationResults
        {
            get;
            set;
        }

        [JsonProperty("transaction-certificate")]
        public string TransactionCertificate
        {
            get;
            set;
        }

        [JsonProperty("transaction-status-information")]
        public string TransactionStatusInformation
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Uses public fields rather than properties. Newtonsoft.Json still maps them by their
    /// JsonProperty names.
    /// </summary>
    [ComVisible(false)]
    public class Error
    {
        [JsonProperty(PropertyName = "result-code")]
        public string ResultCode;

        [JsonProperty(PropertyName = "error-message")]
        public string ErrorMessage;

        [JsonProperty(PropertyName = "time-stamp")]
        public string TimeStamp;
    }

    /// <summary>
    /// One entry of Result.Links.
    /// </summary>
    [ComVisible(false)]
    public class Link
    {
        [JsonProperty("href")]
        public string Href
        {
            get;
            set;
        }

        [JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [JsonProperty("rel")]
        public string Rel
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds whichever of the token, transaction and error objects the reply carries. Keys missing
    /// from the JSON leave their properties null.
    /// </summary>
    [ComVisible(false)]
    public class Payload
    {
        [JsonProperty("payloadType")]
        public string PayloadType
        {
            get;
            set;
        }

        [JsonProperty("tokenResponse")]
        public TokenResponse TokenResponse
        {
            get;
            set;
        }

        [JsonProperty("transaction")]
        public Transaction Transaction
        {
            get;
            set;
        }

        [JsonProperty("error")]
        public Error Error
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Top-level shape of a reply, with the details in Payload.
    /// </summary>
    [ComVisible(false)]
    public class Result
    {
        [JsonProperty("code")]
        public string Code
        {
            get;
            set;
        }

        [JsonProperty("exchange-id")]
        public string ExchangeId
        {
            get;
            set;
        }

        /// <summary>
        /// Null when the reply has no "links" key.
        /// </summary>
        [JsonProperty("links")]
        public Link[] Links
        {
            get;
            set;
        }

        [JsonProperty("payload")]
        public Payload Payload
        {
            get;
            set;
        }

        [JsonProperty("status")]
        public string Status
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Token details read from Payload.TokenResponse. Every value, dates and counts included, is
    /// declared as a string.
    /// </summary>
    [ComVisible(false)]
    public class TokenResponse
    {
        [JsonProperty("card-type")]
        public string CardType
        {
            get;
            set;
        }

        [JsonProperty("created")]
        public string Created
        {
            get;
            set;
        }

        [JsonProperty("exp-date")]
        public string ExpDate
        {
            get;
            set;
        }

        [JsonProperty("last-four-digits")]
        public string LastFourDigits
        {
            get;
            set;
        }

        [JsonProperty("status")]
        public string Status
        {
            get;
            set;
        }

        [JsonProperty("times-used")]
        public string TimesUsed
        {
            get;
            set;
        }

        [JsonProperty("token-id")]
        public string TokenId
        {
            get;
            set;
        }

        [JsonProperty("updated")]
        public string Updated
        {
            get;
            set;
        }

        [JsonProperty("customer-first-name")]
        public string CustomerFirstName
        {
            get;
            set;
        }

        [JsonProperty("customer-last-name")]
        public string CustomerLastName
        {
            get;
            set;
        }
        
    }

    /// <summary>
    /// Unlike in Request, Amount and TipAmount here are decimal. They can't hold null and default
    /// to 0 when their key is missing.
    /// </summary>
    [ComVisible(false)]
    public class Transaction
    {
        /// <summary>
        /// Decimal here, while Request.Amount is text. It stays 0 when the reply has no "amount"
        /// key.
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount
        {
            get;
            set;
        }

        [JsonProperty("authorization-code")]
        public string AuthorizationCode
        {
            get;
            set;
        }

        [JsonProperty("avs-result-code")]
        public string AvsResultCode
        {
            get;
            set;
        }

        [JsonProperty("avs-result-code-description")]
        public string AvsResultCodeDescription
        {
            get;
            set;
        }

        [JsonProperty("avs-street")]
        public string AvsStreet
        {
            get;
            set;
        }

        [JsonProperty("avs-zip")]
        public string AvsZip
        {
            get;
            set;
        }

        [JsonProperty("batch-string-id")]
        public string BatchStringId
        {
            get;
            set;
        }

        [JsonProperty("billing")]
        public Address Billing
        {
            get;
            set;
        }

        [JsonProperty("billing-is-shipping")]
        public string BillingIsShipping
        {
            get;
            set;
        }

        [JsonProperty("card")]
        public string Card
        {
            get;
            set;
        }

        [JsonProperty("card-type")]
        public string CardType
        {
            get;
            set;
        }

        [JsonProperty("client-ip")]
        public string ClientIp
        {
            get;
            set;
        }

        [JsonProperty("comments")]
        public string Comments
        {
            get;
            set;
        }

        [JsonProperty("contactless")]
        public string Contactless
        {
            get;
            set;
        }

        [JsonProperty("contactless-device")]
        public string ContactlessDevice
        {
            get;
            set;
        }

        [JsonProperty("created")]
        public string Created
        {
            get;
            set;
        }

        [JsonProperty("csc")]
        public string Csc
        {
            get;
            set;
        }

        [JsonProperty("csc-result-code")]
        public string CscResultCode
        {
            get;
            set;
        }

        [JsonProperty("csc-result-code-description")]
        public string CscResultCodeDescription
        {
            get;
            set;
        }

        [JsonProperty("customer-first-name")]
        public string CustomerFirstName
        {
            get;
            set;
        }

        [JsonProperty("customer-id")]
        public string CustomerId
        {
            get;
            set;
        }

        [JsonProperty("customer-last-name")]
        public string CustomerLastName
        {
            get;
            set;
        }

        [JsonProperty("cvm")]
        public string Cvm
        {
            get;
            set;
        }

        [JsonProperty("description")]
        public string Description
        {
            get;
            set;
        }

        [JsonProperty("display-message")]
        public string DisplayMessage
        {
            get;
            set;
        }

        [JsonProperty("email-address")]
        public string EmailAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Nested EMV details, separate from the raw EmvData and EmvDataResponse strings.
        /// </summary>
        [JsonProperty("emv")]
        public Emv Emv
        {
            get;
            set;
        }

        [JsonProperty("emv-data")]
        public string EmvData
        {
            get;
            set;
        }

        [JsonProperty("emv-data-response")]
        public string EmvDataResponse
        {
            get;
            set;
        }

        [JsonProperty("emv-entry-method")]
        public string EmvEntryMethod
        {
            get;
            set;
        }

        [JsonProperty("entry-method")]
        public string EntryMethod
        {
            get;
            set;
        }

        [JsonProperty("exp-date")]
        public string ExpDate
        {
            get;
            set;
        }

        [JsonProperty("first-recurring-transaction")]
        public string FirstRecurringTransaction
        {
            get;
            set;
        }

        [JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [JsonProperty("invoice")]
        public string Invoice
        {
            get;
            set;
        }

        [JsonProperty("key-serial-number")]
        public string KeySerialNumber
        {
            get;
            set;
        }

        [JsonProperty("last-four")]
        public string LastFour
        {
            get;
            set;
        }

        [JsonProperty("order-id")]
        public string OrderId
        {
            get;
            set;
        }

        [JsonProperty("original-amount")]
        public string OriginalAmount
        {
            get;
            set;
        }

        [JsonProperty("pending")]
        public string Pending
        {
            get;
            set;
        }

        [JsonProperty("plan-name")]
        public string PlanName
        {
            get;
            set;
        }

        [JsonProperty("purchase-order")]
        public string PurchaseOrder
        {
            get;
            set;
        }

        [JsonProperty("ref-id")]
        public string RefId
        {
            get;
            set;
        }

        [JsonProperty("result")]
        public string Result
        {
            get;
            set;
        }

        [JsonProperty("result-code")]
        public string ResultCode
        {
            get;
            set;
        }

        [JsonProperty("sales-tax-amount")]
        public string SalesTaxAmount
        {
            get;
            set;
        }

        [JsonProperty("sales-tax-type")]
        public string SalesTaxType
        {
            get;
            set;
        }

        [JsonProperty("server-id")]
        public string ServerId
        {
            get;
            set;
        }

        [JsonProperty("settled")]
        public string Settled
        {
            get;
            set;
        }

        [JsonProperty("shipping")]
        public Address Shipping
        {
            get;
            set;
        }

        [JsonProperty("signature-base-64-image")]
        public string SignatureBase64Image
        {
            get;
            set;
        }

        [JsonProperty("software-type")]
        public string SoftwareType
        {
            get;
            set;
        }

        [JsonProperty("status")]
        public string Status
        {
            get;
            set;
        }

        [JsonProperty("tip-adjusted")]
        public string TipAdjusted
        {
            get;
            set;
        }

        [JsonProperty("tip-adjusted-amount")]
        public string TipAdjustedAmount
        {
            get;
            set;
        }

        /// <summary>
        /// Decimal, while Request.TipAmount is text. It stays 0 when "tip-amount" is missing, so a
        /// missing tip and a zero tip look the same.
        /// </summary>
        [JsonProperty("tip-amount")]
        public decimal TipAmount
        {
            get;
            set;
        }

        [JsonProperty("type")]
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Flags such as voided, settled and pending are declared as strings, not bool.
        /// </summary>
        [JsonProperty("voided")]
        public string Voided
        {
            get;
            set;
        }

        [JsonProperty("voided-auth")]
        public string VoidedAuth
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Billing or shipping address of a request or transaction.
    /// </summary>
    [ComVisible(false)]
    public class Address
    {
    }
}
