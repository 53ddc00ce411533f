using LorviRio.Base;
using LorviRio.Clearent.Structures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace LorviRio.Clearent
{
    [Guid("248BC329-2604-4160-8EBD-89B92B08CF5F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ILorviRioBaseEvents))]
    [ProgId("LorviRioClearent.Client")]
    [ComVisible(true)]
    public class LorviRioClient : ILorviRioBase
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public bool requiresTransactionPayload;
        public string successfulTransactionResult = string.Empty;

        internal ClearentConfig config;
        internal string hppTransactionType;
        internal bool isDeviceRequest;

        string endPoint;
        string requestBody;
        string httpMethod;
        string hppKey;
        string hppDomain;
        FormManager frmManager;
        bool transactionCompleted;

        public decimal PurchaseAmount { get; set; }
        public decimal GratuityAmount { get; set; }
        public decimal CashBackAmount { get; set; }
        public string Clerk { get; set; }
        public string Receipt { get; set; }
        public string TranNbr { get; set; }
        public int Guest { get; set; }
        public string ReceiptPrefix { get; set; }
        public string Source { get; set; }
        public string ReferenceCardTranId { get; set; }
        public string ReferenceNumber { get; set; }
        public string TransactionType { get; set; }
        public string AvsZip { get; set; }
        public string AVSAddress { get; set; }
        public bool BuildReceipt { get; set; }
        public string PaymentType { get; set; }
        public bool SignatureRequired { get; set; }
        public bool Tokenize { get; set; }
        public bool UseCardToken { get; set; }
        public bool Headless { get; set; }


        /// <summary>
        /// Response Properties
        /// </summary>
        public bool Approved { get; set; }
        public string ResultCode { get; set; }
        public string ResultText { get; set; }
        public string AuthNbr { get; set; }
        public string AVSResult { get; set; }
        public string CVV2Result { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public string CardTranId { get; set; }
        public string SignatureFile { get; set; }
        public decimal CounterTip { get; set; }
        public string CardToken { get; set; }
        public string ProcessorResponse { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardExp { get; set; }
        public string CardType { get; set; }
        public string CardHolder { get; set; }
        public string CardEntryMethod { get; set; }
        public bool Swiped { get; set; }
        public bool CardPresent { get; set; }
        public string EncryptedTrackData { get; set; }

        // Only set if IsEmv == true
        public bool IsEmv { get; set; }
        public string TerminalNumber { get; set; }
        public string EntryLegend { get; set; }
        public string EntryMethod { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string TVR { get; set; }
        public string AppCrypto { get; set; }
        public string AppTranCounter { get; set; }
        public string TranStatusInfo { get; set; }
        public string RespCode { get; set; }
        public string TranRefNumber { get; set; }
        public string ValidationCode { get; set; }
        public string EMVTransaction { get; set; }

        public LorviRioClient()
        {
            // Runs before the first log call so the separator line below reaches the file target.
            InitializeLogger();
            logger.Info(new string('-', 40));
            config = new ClearentConfig();
            isDeviceRequest = true;
            transactionCompleted = false;
            Headless = false;
            // ServicePointManager is process-wide, so this forces TLS 1.2 for every HTTP
            // connection in the host application, not just this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Use this to configure your client before submitting the transaction.
        /// Must submit the full config containing at least the ApiKey.
        /// </summary>
        /// <param name="configJson"></param>
        public void SetConfig(string configJson)
        {
            logger.Info("Config received.");
            // Replaces the whole config object. Fields missing from the JSON take the
            // ClearentConfig defaults, including SandboxMode true and UseMSR false.
            config = JsonConvert.DeserializeObject<ClearentConfig>(configJson);
        }

        #region Logging setup

        private void InitializeLogger()
        {
            // Leaves an existing NLog setup that has rules alone, so a host application's own
            // configuration wins over the file target below.
            if (NLog.LogManager.Configuration != null &&
                NLog.LogManager.Configuration.LoggingRules.Count > 0)
            {
                //Already initialized.
                return;
            }

            LoggingConfiguration config = new LoggingConfiguration();
            FileTarget logFile = new FileTarget();
            config.AddTarget("file", logFile);
            logFile.FileName = "c:/LorviRio/logs/LorviRioClearent.log";
            logFile.Layout = "${longdate} ${message}";
            // Rolls over at about 4 MB; archives are numbered in sequence into the four-digit
            // {####} slot.
            logFile.ArchiveAboveSize = 4000000;
            logFile.ArchiveFileName = "c:/LorviRio/logs/LorviRioClearent{####}.log";
            logFile.ArchiveNumbering = ArchiveNumberingMode.Sequence;
            // Only Info and above are logged, so logger.Trace calls such as the one in CloseForm
            // write nothing under this configuration.
            LoggingRule rule = new LoggingRule("*", LogLevel.Info, logFile);
            config.LoggingRules.Add(rule);
            NLog.LogManager.Configuration = config;
        }

        #endregion

        #region ZION API

        public async System.Threading.Tasks.Task<string> SaleAsync()
        {
            endPoint = "terminal/transactions/sale";
            TransactionType = "SALE";
            hppTransactionType = TransactionType;
            isDeviceRequest = true;
            requiresTransactionPayload = true;
            // ClearentParsers.ParseResult compares this against the transaction's result code. A
            // mismatch clears Approved even when the response code is "200".
            successfulTransactionResult = "000";

            if (this.UseCardToken)
            {
                //Use token for sale transaction
                //Use the rest/v2/ API URL for the sale

                if (String.IsNullOrEmpty(CardToken))
                {
                    ErrorCode = "999";
                    ErrorMsg = "No card token submitted for transaction.";
                    
                    logger.Info("** Failed before submission: TranNbr: {0}  Error: {1}", TranNbr, ErrorMsg);
                    
                    // This path returns an empty string, while Auth and Credit return "ERROR"; the
                    // details are in ErrorCode and ErrorMsg.
                    return "";
                }
                else
                {
                    endPoint = "transactions/sale";
                    // A stored token needs no card capture, so the request goes to the
                    // non-terminal endpoint and isDeviceRequest is cleared.
                    isDeviceRequest = false;
                }
            }
            else
            {
                //Token not provided, need to capture new card details.
                if (config.UseMSR)
                {
                    //Swipe desired.  Will pop up a window awaiting swipe unless UseMSR is set to false in client config.
                    endPoint = "transactions/sale";
                    isDeviceRequest = false;
                    ShowMsrForm();
                    // ShowMsrForm sets this when the user cancelled or the hosted page already
                    // completed the transaction. Either way nothing more is posted and ResultText
                    // is returned.
                    if (transactionCompleted)
                    {
                        return ResultText;
                    }
                }
            }

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            requestBody = request.GetJson();
            httpMethod = "POST";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        public async System.Threading.Tasks.Task<string> AuthAsync()
        {
            endPoint = "terminal/transactions/auth";
            TransactionType = "AUTH";
            hppTransactionType = TransactionType;
            requiresTransactionPayload = true;
            successfulTransactionResult = "000";
            isDeviceRequest = true;

            if (this.UseCardToken)
            {
                //Use token for Auth transaction.
                //Use the rest/v2/ API URL for the sale

                if (String.IsNullOrEmpty(CardToken))
                {
                    ErrorCode = "999";
                    ErrorMsg = "No card token submitted for transaction.";

                    logger.Info("** Failed before submission: TranNbr: {0}  Error: {1}", TranNbr, ErrorMsg);

                    return "ERROR";
                }
                else
                {
                    endPoint = "transactions/auth";
                    isDeviceRequest = false;
                }
            }
            else
            {
                //Token not provided, need to capture new card details.
                if (config.UseMSR)
                {
                    //Swipe desired.  Will pop up a window awaiting swipe unless UseMSR is set to false in client config.
                    endPoint = "transactions/auth";
                    isDeviceRequest = false;
                    ShowMsrForm();
                    if (transactionCompleted)
                    {
                        return ResultText;
                    }
                }
            }

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            requestBody = request.GetJson();
            httpMethod = "POST";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        //The need for these two transaction types should be unnecessary for Clearent.  Auth and Void should take care
        //of everything we would need to complete the action.
        public async System.Threading.Tasks.Task<string> CaptureAsync()
        {
            endPoint = "transactions/capture";
            TransactionType = "CAPTURE";
            isDeviceRequest = false;
            requiresTransactionPayload = true;
            successfulTransactionResult = "000";

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            requestBody = request.GetJson();
            httpMethod = "POST";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        public async System.Threading.Tasks.Task<string> VoidAsync()
        {
            endPoint = "transactions/void";
            TransactionType = "VOID";
            isDeviceRequest = false;
            requiresTransactionPayload = true;
            // ParseResult clears Approved unless the returned transaction result code equals this
            // value, so voids are judged against a different code from the other transaction
            // types.
            successfulTransactionResult = "036";

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            // Cleared after LoadValues so the void body carries no amount.
            request.Amount = null;
            requestBody = request.GetJson();
            httpMethod = "POST";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        public async System.Threading.Tasks.Task<string> CreditAsync()
        {
            endPoint = "terminal/transactions/refund";
            TransactionType = "REFUND";
            hppTransactionType = TransactionType;
            isDeviceRequest = true;
            requiresTransactionPayload = true;
            successfulTransactionResult = "000";

            if (UseCardToken)
            {
                //Use token for the refund transaction
                //Use the rest/v2/ API URL for the refund

                if (String.IsNullOrEmpty(CardToken))
                {
                    ErrorCode = "999";
                    ErrorMsg = "No card token submitted for transaction.";

                    logger.Info("** Failed before submission: TranNbr: {0}  Error: {1}", TranNbr, ErrorMsg);

                    return "ERROR";
                }
                else
                {
                    endPoint = "transactions/refund";
                    isDeviceRequest = false;
                }
            }
            else
            {
                //Token not provided, need to capture new card details.
                if (config.UseMSR)
                {
                    //Swipe desired.  Will pop up a window awaiting swipe unless UseMSR is set to false in client config.
                    endPoint = "transactions/refund";
                    isDeviceRequest = false;
                    ShowMsrForm();
                    if (transactionCompleted)
                    {
                        return ResultText;
                    }
                }
            }
            // Refunds never request a card token, whichever path is taken above. This must stay
            // before LoadValues reads the properties.
            Tokenize = false;

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            requestBody = request.GetJson();
            httpMethod = "POST";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        public async System.Threading.Tasks.Task<string> AdjustAsync()
        {
            endPoint = string.Format("transactions/{0}", this.ReferenceCardTranId);
            TransactionType = "ADJUST";
            isDeviceRequest = false;
            requiresTransactionPayload = true;
            successfulTransactionResult = "000";

            // The body is built by hand with a single tip field, so a GratuityAmount of 2.5 is
            // sent as "2.50". The transaction being adjusted is named only in the URL.
            requestBody = string.Format("{{\"tip-amount\": \"{0}\"}}", this.GratuityAmount.ToString("0.00", CultureInfo.InvariantCulture));
            httpMethod = "PUT";

            await RunTransactionAsync().ConfigureAwait(false);
            return ResultText;
        }

        public async System.Threading.Tasks.Task<string> DebitSaleAsync()
        {
            // A debit sale is posted exactly like a sale.
            return await SaleAsync().ConfigureAwait(false);
        }

        #endregion

        #region Interface APIs

        public string Sale()
        {
            // The async path uses ConfigureAwait(false), so blocking here from a thread with a
            // synchronization context does not wait on a continuation that needs that same thread.
            // GetResult rethrows the original exception, not an AggregateException.
            return SaleAsync().GetAwaiter().GetResult();
        }

        public string Auth()
        {
            return AuthAsync().GetAwaiter().GetResult();
        }

        public string Capture()
        {
            return CaptureAsync().GetAwaiter().GetResult();
        }

        public string Void()
        {
            return VoidAsync().GetAwaiter().GetResult();
        }

        public string Credit()
        {
            return CreditAsync().GetAwaiter().GetResult();
        }

        public string Adjust()
        {
            return AdjustAsync().GetAwaiter().GetResult();
        }

        public string DebitSale()
        {
            return DebitSaleAsync().GetAwaiter().GetResult();
        }

        public string VaultAdd()
        {
            // The device path requests a token only. TransactionType stays "AUTH", while
            // hppTransactionType names the token-only request.
            endPoint = "terminal/transactions/token-only";
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;
            TransactionType = "AUTH";
            hppTransactionType = "CARD-TOKEN-ONLY";
            Tokenize = true;
            isDeviceRequest = true;

            // With UseMSR the card is swiped in MsrForm and posted to "tokens". Tokenize is
            // cleared because that response carries the token, which ParseTokenFromLinks reads.
            if (config.UseMSR)
            {
                endPoint = "tokens";
                Tokenize = false;
                isDeviceRequest = false;
                ShowMsrForm();
                if (transactionCompleted)
                {
                    return ResultText;
                }
            }

            Structures.Request request = new Structures.Request();
            request.LoadValues(this);
            // The MSR path posts to "tokens", so the amount, type and invoice that LoadValues
            // filled are left out of that body.
            if (config.UseMSR)
            {
                request.Amount = null;
                request.Type = null;
                request.Invoice = null;
            }
            requestBody = request.GetJson();
            httpMethod = "POST";

            RunTransactionAsync().GetAwaiter().GetResult();

            // On approval the caller gets the combined token from ParseToken or
            // ParseTokenFromLinks instead of the display message.
            if (Approved)
            {
                ResultText = CardToken;
            }

            return ResultText;
        }

        public string VaultDelete()
        {
            isDeviceRequest = true;
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;

            string token = string.Empty;
            if (String.IsNullOrWhiteSpace(this.CardToken))
            {
                token = this.CardToken;
            }
            else
            {
                // Drops the last four characters. This undoes the token-plus-expiry join made in
                // ParseToken when the expiry there is four characters long.
                token = this.CardToken.Substring(0, this.CardToken.Length - 4);
            }

            endPoint = string.Format("tokens/{0}", token);
            TransactionType = "Delete Token";
            requestBody = string.Empty;
            httpMethod = "DELETE";

            RunTransactionAsync().GetAwaiter().GetResult();

            return this.ResultText;
        }

        public string VaultUpdateExp()
        {
            // This action not handled by this processor.
            throw new NotSupportedException("This action is not handled by this processor.");
        }

        public string DeviceDisplayText(string cText)
        {
            return string.Empty;
        }

        public string DeviceReadCard()
        {
            return string.Empty;
        }

        /// <summary>
        /// Queries the open batch endpoint to retrieve summary information about the current open batch.
        /// </summary>
        /// <returns></returns>
        public string GetOpenBatch()
        {
            endPoint = "batches/open";
            TransactionType = "BATCH_QUERY";
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;
            isDeviceRequest = false;
            requestBody = string.Empty;
            httpMethod = "GET";

            RunTransactionAsync().GetAwaiter().GetResult();

            return ResultText;
        }

        /// <summary>
        /// Closes an open batch and initiates the ACH process for a particular batch. 
        /// </summary>
        /// <returns></returns>
        public string CloseOpenBatch()
        {
            endPoint = "batches/open";
            TransactionType = "BATCH_CLOSE";
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;
            isDeviceRequest = false;
            requestBody = string.Empty;
            // Same path as GetOpenBatch; only the PUT method makes this a close.
            httpMethod = "PUT";

            RunTransactionAsync().GetAwaiter().GetResult();

            return ResultText;
        }

        public string TransactionSearch(string invoice)
        {
            endPoint = "transactions";
            TransactionType = "";
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;
            isDeviceRequest = false;
            // Looks for the invoice over the last month, up to the end of today.
            StringBuilder query = new StringBuilder("?");
            query.Append(string.Format("start-date={0}&", DateTime.Today.AddMonths(-1).ToString("MM-dd-yy", CultureInfo.InvariantCulture) + "%2000:00"));
            query.Append(string.Format("end-date={0}&", DateTime.Today.ToString("MM-dd-yy", CultureInfo.InvariantCulture) + "%2023:59"));
            query.Append(string.Format("invoice={0}&", Uri.EscapeDataString(invoice ?? string.Empty)));
            query.Append("page-size=9999&level=merchant");
            endPoint = endPoint + query.ToString();
            requestBody = string.Empty;
            httpMethod = "GET";

            RunTransactionAsync().GetAwaiter().GetResult();

            return ResultText;
        }

        /// <summary>
        /// Use this method to validate the transaction JWT that came back from the HPP call.  You should pass us
        /// the raw JWT so that we can extract the 4 token responses from Clearent.  Once we get the payload back from validating the JWT
        /// we will set the appropriate fields in the _lorviRio object and return the payload to the caller.
        /// 
        /// Before calling validate you should have already configured your client with the correct api-public-key
        /// 
        /// https://github.com/Clearent/clearent-hpp-csharp
        /// </summary>
        /// <param name="hppPayload"></param>
        /// <param name="hppApiKey"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<string> HppValidate(string hppPayload, string hppApiKey, string domain)
        {
            endPoint = "hpp/verify";
            TransactionType = "";
            requiresTransactionPayload = false;
            successfulTransactionResult = string.Empty;
            isDeviceRequest = false;
            requestBody = hppPayload;  // Raw JWT string
            httpMethod = "POST";
            hppKey = hppApiKey;
            hppDomain = domain;

            await RunTransactionAsync();
            return ResultText;
        }

        #endregion

        private void ShowMsrForm()
        {
            MsrForm f = new MsrForm(this);

            f.ShowDialog();
            // ShowDialog blocks until MsrForm closes, and MsrFormResult decides whether the caller
            // goes on to post the transaction.
            switch (f.MsrFormResult)
            {
                case MsrFormResult.Cancelled:
                    //Set message in structure for AM.
                    ErrorCode = "999";
                    ErrorMsg = "Transaction cancelled by user.";

                    logger.Info("** Transaction cancelled by user.", TranNbr, ErrorMsg);

                    // Stops the calling method from submitting anything after a cancel.
                    transactionCompleted = true;

                    break;
                case MsrFormResult.CardSwiped:
                    transactionCompleted = false;
                    // MsrForm receives this client; the name is read from EncryptedTrackData after
                    // the dialog closes.
                    this.CardHolder = GetNameFromEncryptedSwipe(this.EncryptedTrackData);
                    break;
                case MsrFormResult.HppTransaction:
                    // The hosted page has already run the transaction, so its result is parsed
                    // here and the caller does not post it again.
                    Result r = JsonConvert.DeserializeObject<Result>(f.HppResult);
                    ClearentParsers.ParseResult(this, r);
                    logger.Info("HPP Transaction Results:" + JToken.Parse(f.HppResult));
                    transactionCompleted = true;
                    break;
                default:
                    break;
            }
        }

        private static string GetNameFromEncryptedSwipe(string swipeData)
        {
            string cardHolderName = string.Empty;

            try
            {
                // Takes the text before the first '|', then the text before the first ';', and
                // returns the second '^' field when there are at least three. For example,
                // "B123^DOE/JANE^99" gives "DOE/JANE". Split always yields at least one element,
                // so only a null input reaches the catch.
                string[] track = swipeData.Split('|');
                if (track.Length > 0)
                {
                    string[] card = track[0].Split(';');
                    if (card.Length > 0)
                    {
                        string[] nameparts = card[0].Split('^');
                        if (nameparts.Length > 2)
                        {
                            cardHolderName = nameparts[1];
                        }
                    }
                }
            }
            catch
            {
                // Returned in place of a name when the swipe data cannot be read, which includes a
                // null input.
                cardHolderName = "Error reading name";
            }

            return cardHolderName;
        }

        private async System.Threading.Tasks.Task RunTransactionAsync()
        {
            // The status window stays up for the whole request and is closed at the end, after the
            // response has been parsed.
            StatusForm statusForm = new StatusForm(this);
            ShowForm(statusForm);

            // Cleared before the request so a failed call does not leave the previous
            // transaction's response or result text for the caller to read.
            ProcessorResponse = string.Empty;
            ResultText = string.Empty;

            string endpointUri = this.config.TransactionUri + endPoint;

            logger.Info("{0}: {1}/{2}", httpMethod, config.BaseUri, endpointUri);
            logger.Info(">> Request: {0}", requestBody);

            // Built for every method, but GET and DELETE do not send it.
            StringContent content = new StringContent(requestBody);
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");

            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(config.BaseUri);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(config.JsonMediaType));
            
            if (!string.IsNullOrWhiteSpace(config.ApiKey))
            {
                client.DefaultRequestHeaders.Add("api-key", config.ApiKey);
            }

            // hppKey and hppDomain are only set by HppValidate, but they stay on this instance.
            // Once it has run, these headers go out with every later request from the same client.
            if (!string.IsNullOrWhiteSpace(hppKey))
            {
                client.DefaultRequestHeaders.Add("public-key", hppKey);
            }

            if (!string.IsNullOrWhiteSpace(hppDomain))
            {
                client.DefaultRequestHeaders.Add("domain", hppDomain);
            }

            bool submitted = false;
            string responseJson = string.Empty;
            try
            {
                switch (httpMethod)
                {
                    case "POST":
                        HttpResponseMessage responsePost = await client.PostAsync(endpointUri, content).ConfigureAwait(false);
                        HttpStatusCode statusCodePost = responsePost.StatusCode;
                        logger.Info(statusCodePost);
                        // The default completion option buffers the body before the await returns,
                        // so this read does not wait on the network.
                        responseJson = responsePost.Content.ReadAsStringAsync().Result;
                        submitted = true;
                        break;
                    case "GET":
                        HttpResponseMessage responseGet = await client.GetAsync(endpointUri).ConfigureAwait(false);
                        HttpStatusCode statusCodeGet = responseGet.StatusCode;
                        logger.Info(statusCodeGet);
                        responseJson = responseGet.Content.ReadAsStringAsync().Result;
                        submitted = true;
                        break;
                    case "PUT":
                        HttpResponseMessage responsePut = await client.PutAsync(endpointUri, content).ConfigureAwait(false);
                        HttpStatusCode statusCodePut = responsePut.StatusCode;
                        logger.Info(statusCodePut);
                        responseJson = responsePut.Content.ReadAsStringAsync().Result;
                        submitted = true;
                        break;
                    case "DELETE":
                        HttpResponseMessage responseDelete = await client.DeleteAsync(endpointUri).ConfigureAwait(false);
                        HttpStatusCode statusCodeDelete = responseDelete.StatusCode;
                        logger.Info(statusCodeDelete);
                        responseJson = responseDelete.Content.ReadAsStringAsync().Result;
                        submitted = true;
                        break;
                    default:
                        this.Approved = false;
                        this.ErrorCode = "999";
                        // Leaves submitted false, so nothing is parsed and the caller sees
                        // Approved false with this message.
                        this.ErrorMsg = String.Format("Invalid HttpMethod {0} submitted.", this.httpMethod);
                        logger.Info("** Invalid HttpMethod {0} submitted.", httpMethod);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                Approved = false;
                ErrorCode = "999";
                // Connection failures end here with ErrorCode 999 and no response parsed.
                ErrorMsg = ex.Message;
            }

            // HttpClient does not throw on error status codes, so a 4xx or 5xx body is parsed like
            // any other and ClearentParsers decides approval from its contents. Only the
            // invalid-method and exception paths skip parsing. A body that is not the gateway's
            // result JSON, such as an empty one or an HTML error page, ends with ErrorCode 999.
            try
            {
                if (submitted)
                {
                    // Re-formats the JSON with indentation so the log and ProcessorResponse get a
                    // readable copy.
                    responseJson = JToken.Parse(responseJson).ToString();
                    logger.Info("<< Response: {0}", responseJson);
                    ProcessorResponse = responseJson;  //Return the string as is to the caller in case they want to do their own parsing.

                    Result result = JsonConvert.DeserializeObject<Result>(responseJson);

                    ClearentParsers.ParseResult(this, result);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                Approved = false;
                ErrorCode = "999";
                ErrorMsg = ex.Message;
            }

            content.Dispose();
            client.Dispose();
            CloseForm(statusForm);
        }

        private void GetCard()
        {
            //Bring a form up on top of the current POS software so the user can swipe a card.

            MsrForm frm = new MsrForm(this);

            frm.ShowDialog();
        }

        /// <summary>
        /// Shows a form using best available means.  If headless == true, then the form will not shown at all.
        /// If there is no message pump already running we will create a new thread and run a message pump.
        /// If there is already a message pump running, we will attempt to use that existing message pump using
        /// Invoke().
        /// In the future we may support calling the POS software and give it the form so it can integrate it into it's
        /// own UI.
        /// </summary>
        /// <param name="f"></param>
        public void ShowForm(Form f)
        {
            // In headless mode no form is shown, so CloseForm also returns early and never waits
            // for a handle.
            if (Headless)
            {
                return;
            }

            // The first form is handed to the new FormManager's constructor rather than to
            // ShowForm. Later forms reuse its message loop until MessageLoopExit clears it.
            if (frmManager == null)
            {
                frmManager = new FormManager(f);
                frmManager.MessageLoopExit += new FormManager.MessageLoopExitEventHandler(frmManager_MessageLoopExit);
                return;
            }

            frmManager.ShowForm(f);
        }

        public void CloseForm(Form f)
        {
            if (Headless)
            {
                return;
            }

            //Wait up to 1 second for the handle to be set before trying to close it.
            for (int i = 0; !f.IsHandleCreated && i < 100; i++)
            {
                System.Threading.Thread.Sleep(10);
            }

            if (f.IsHandleCreated)
            {
                try
                {
                    // Invoke runs Close on the thread that owns the form's handle, which is the
                    // FormManager message loop and not necessarily the caller's thread.
                    f.Invoke(new MethodInvoker(delegate ()
                    {
                        f.Close();
                    }));
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }
            else
            {
                logger.Trace("Handle not created.");
            }
        }

        private void frmManager_MessageLoopExit()
        {
            //Event fires in the message loop when it exits.  We need to set frmManager to null
            //so that it is recreated the next time ShowForm is called.
            frmManager = null;
        }

        public void UserCancel()
        {
            // Not sure what this is meant to do but wont be implemented for Clearent GW
        }

        public static void StrToFile(string cExpression, string cFileName, bool lAdditive)
        {
            //Replacement for the alaska.prg file of the same name.
            //Writes out data to a file (appends all the time).

            FileStream fileStream = new FileStream(cFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            StreamWriter streamWriter = new StreamWriter(fileStream);
            // Seeks to the end so text is always appended; OpenOrCreate creates the file when it
            // does not exist.
            streamWriter.BaseStream.Seek(0, SeekOrigin.End);
            streamWriter.Write(cExpression);
            streamWriter.Flush();
            streamWriter.Close();
            fileStream.Close();
        }
    }
}
