/*
 * Exposes a payment terminal to COM callers. A caller passes a JSON configuration string to
 * OpenDevice. OpenDevice pings the device address, checks the stored credentials through
 * PointClient.TestMac and, when needed, pairs with the terminal using a generated entry code. It
 * then hands back the updated configuration as JSON for the caller to keep. For a payment, the
 * caller sets the transaction properties and calls ProcessTransaction, which shows a status
 * window, dispatches on TransactionType to a PointClient call and returns ResultText. PointClient
 * is built with this instance, and the result properties are read back from it once each call
 * returns.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace LorviRio.Point
{
    /// <summary>
    /// AutoDual generates a class interface that COM clients can call both late-bound and through a
    /// vtable, and ProgId is the name they use to create the object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("LorviRioPoint.Client")]
    [ComVisible(true)]
    public class LorviRioClient
    {

        /// <summary>
        /// Built from the JSON passed to OpenDevice and serialized back by it, so values changed
        /// here, such as Counter after a retry, reach the caller only through OpenDevice's return
        /// value.
        /// </summary>
        public PointConfig Config;
        public bool DeviceConnected;
        public delegate void TestMethod_Delegate();
        /// <summary>
        /// Of the levels, only AlwaysPrompt is checked in this class; the default needs no action
        /// here.
        /// </summary>
        public ManualEntryLevel ManualEntryLevel = ManualEntryLevel.PromptAfterCancel;

        /// <summary>
        /// Created in the constructor; ProcessTransaction shows its own StatusForm built with this
        /// instance instead.
        /// </summary>
        private StatusForm statusForm;
        private FormManager frmManager;
        /// <summary>
        /// Error codes that OpenDevice has already retried. It is cleared only in the constructor,
        /// so each code triggers at most one retry per instance, which bounds OpenDevice's
        /// recursion.
        /// </summary>
        private List<string> RetriedErrors;
        private PointClient _client;
        /// <summary>
        /// Shared by all instances; the NLog configuration it writes through is replaced globally
        /// each time an instance is constructed.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        #region Public properties 
        public decimal PurchaseAmount { get; set; }
        public string PaymentType { get; set; }
        public decimal GratuityAmount { get; set; }
        public decimal CashBackAmount { get; set; }
        public string Clerk { get; set; }
        public string Receipt { get; set; }
        public string TranNbr { get; set; }
        public int Guest { get; set; }
        public string ReceiptPrefix { get; set; }
        public string Source { get; set; }
        public string ReferenceNumber { get; set; }
        public int TransactionType { get; set; }
        public string AvsZip { get; set; }
        public string AvsAddress { get; set; }
        public bool ForceDuplicates { get; set; }
        public string CardToken { get; set; }
        public bool PromptForCard { get; set; }
        public bool Approved { get; set; }
        public string ResultCode { get; set; }
        public string ResultText { get; set; }
        public string AuthNbr { get; set; }
        public string AVSResult { get; set; }
        public string CVV2Result { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public string TroutD { get; set; }
        public string CTroutD { get; set; }
        public bool IsDuplicate { get; set; }
        public string SignatureData { get; set; }
        public decimal CounterTip { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardExp { get; set; }
        public string CardType { get; set; }
        public string CardHolder { get; set; }
        public string CardEntryMethod { get; set; }
        public bool Swiped { get; set; }
        public bool CardPresent { get; set; }
        #endregion 

        /// <summary>
        /// Sets the flags, creates the status form, starts an empty retry list and installs the
        /// file logging configuration.
        /// </summary>
        public LorviRioClient()
        {
            ForceDuplicates = false;
            IsDuplicate = false;
            DeviceConnected = false;
            PromptForCard = false;
            statusForm = new StatusForm();
            ResetErrors();
            InitializeLogger();
        }

        private void InitializeLogger()
        {
            var config = new NLog.Config.LoggingConfiguration();

            var logfile = new NLog.Targets.FileTarget();
            config.AddTarget("file", logfile);

            // Once the log passes 4,000,000 bytes it is archived with rolling numbering; the
            // {####} placeholder takes a four-digit archive index.
            logfile.FileName = @"c:/LorviRio/logs/LorviRioPoint.log";
            logfile.Layout = @"${longdate} ${message}";
            logfile.ArchiveAboveSize = 4000000; // about 4MB
            logfile.ArchiveFileName = @"c:/LorviRio/logs/LorviRioPoint{####}.log";
            logfile.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Rolling;

            // Routes every logger name, from Trace level upward, to the file target.
            var rule = new NLog.Config.LoggingRule("*", LogLevel.Trace, logfile);
            config.LoggingRules.Add(rule);

            NLog.LogManager.Configuration = config;
        }
        private void ResetErrors()
        {
            RetriedErrors = new List<string>();
        }
        /// <summary>
        /// Returns true only the first time a code is seen and records it; for example, the first
        /// "59003" gives true, and a second "59003" gives false.
        /// </summary>
        private bool CheckErrors(string error)
        {
            var result = false;
            if (RetriedErrors.IndexOf(error) < 0)
            {
                result = true;
                RetriedErrors.Add(error);
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Resets every input and result property to zero, empty or false; Config, DeviceConnected
        /// and ManualEntryLevel are left as they are.
        /// </summary>
        internal void ClearTransaction()
        {
            this.PurchaseAmount = 0.00M;
            this.PaymentType = "";
            this.GratuityAmount = 0.00M;
            this.CashBackAmount = 0.00M;
            this.Clerk = "";
            this.Receipt = "";
            this.TranNbr = "";
            this.Guest = 0;
            this.ReceiptPrefix = "";
            this.Source = "";
            this.ReferenceNumber = "";
            this.TransactionType = 0;
            this.AvsZip = "";
            this.AvsAddress = "";
            this.ForceDuplicates = false;
            this.CardToken = "";
            this.PromptForCard = false;

            this.Approved = false;
            this.ResultCode = "";
            this.ResultText = "";
            this.AuthNbr = "";
            this.AVSResult = "";
            this.CVV2Result = "";
            this.ErrorCode = "";
            this.ErrorMsg = "";
            this.TroutD = "";
            this.CTroutD = "";
            this.IsDuplicate = false;
            this.MaskedCardNumber = "";
            this.CardExp = "";
            this.CardType = "";
            this.CardHolder = "";
            this.CardEntryMethod = "";
            this.Swiped = false;
            this.CardPresent = false;
            this.SignatureData = "";
        }

        /// <summary>
        /// Array.IndexOf compares with Equals, so boxed ints match by value; InList(2, 1, 2, 3) is
        /// true.
        /// </summary>
        public static bool InList(object toExpression, params object[] toItems)
        {
            return Array.IndexOf(toItems, toExpression) > -1;
        }

        /// <summary>
        /// Decodes SignatureData from Base64 and overwrites fileName. Invalid Base64 throws a
        /// FormatException and null throws an ArgumentNullException, so the method returns true or
        /// throws; an empty string writes an empty file.
        /// </summary>
        public bool GenerateSignatureFile(string fileName)
        {
            using (var inStream = new MemoryStream(Convert.FromBase64String(SignatureData)))
            using (var outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                inStream.WriteTo(outStream);
                inStream.Close();

                outStream.Flush();
                outStream.Close();
            }
            return true;
        }

        public string OpenDevice(string configString)
        {
            // An empty configuration string, as on first setup, gives an empty config and so
            // "No device address defined".
            Config = Newtonsoft.Json.JsonConvert.DeserializeObject<PointConfig>(configString) ?? new PointConfig();
            // Created only after Config is set, because PointClient works with this instance;
            // every other method that uses _client needs OpenDevice to have run first.
            _client = new PointClient(this);
            // determine if a new pairing is required?
            var registerRequired = false;
            // Set when a known error code should be retried once by calling OpenDevice again.
            var retryRequest = false;
            // verify device status
            try
            {
                // is a device address configured?
                if (string.IsNullOrWhiteSpace(Config.Address))
                {
                    DeviceConnected = false;
                    ResultCode = "0";
                    ResultText = "No device address defined";
                    return configString;
                }
                // is the device address reachable?
                using Ping pingSender = new Ping();
                // Parse the address to determine if valid 
                var address = IPAddress.Parse(Config.Address);
                // Send the ping and capture the Reply object.
                PingReply reply = pingSender.Send(Config.Address, 1000);
                // Send waits up to 1000 ms; any status other than Success, such as TimedOut, is
                // reported as an invalid address and the input configuration is returned
                // unchanged.
                if (reply.Status != IPStatus.Success)
                {
                    DeviceConnected = false;
                    ResultCode = "0";
                    ResultText = "Invalid device address";
                    return configString;
                }
            }
            catch (Exception e)
            {
                // Reached when IPAddress.Parse rejects the address, for example a host name rather
                // than an IP, or when Send throws; the exception message becomes ResultText.
                logger.Error("Unable to ping {0} -- Error: {1}", Config.Address, e.Message);
                DeviceConnected = false;
                ResultCode = "0";
                ResultText = e.Message;
                return configString;
            }

            // are the credentials configured?
            try
            {
                // Without both Mac and MacLabel the terminal cannot be tested, so pairing is the
                // only path.
                if (string.IsNullOrWhiteSpace(Config.Mac) || string.IsNullOrWhiteSpace(Config.MacLabel))
                {   // new terminal pairing is required
                    registerRequired = true;
                }
                else
                {
                    // if we know our credentials, check to see if good to go
                    if (!_client.TestMac())
                    {
                        // Branches on the ResultCode left after TestMac fails.
                        switch (ResultCode)
                        {
                            // Returns the input configuration without pairing or retrying.
                            case "0": // Unable to connect, so we must retest?
                                return configString;
                            case "59003": // bad counter
                                // On the first occurrence, Finish is called and OpenDevice then
                                // retries; a repeat of "59003" just falls through without retry or
                                // pairing.
                                retryRequest = CheckErrors(ResultCode);
                                if(retryRequest)
                                    _client.Finish();
                                break;
                            case "40005": // Invalid mac key, let's try to get updated counter
                                retryRequest = CheckErrors(ResultCode);
                                if (retryRequest)
                                { 
                                    // For example, when LastCounter returns 41, Config.Counter
                                    // becomes 42; when the sum is not positive, the stored counter
                                    // is raised by five instead, say from 10 to 15.
                                    var counter = _client.LastCounter() + 1;
                                    if (counter > 0)
                                    {
                                        Config.Counter = counter;
                                    }
                                    else
                                    { 
                                        // LastCounter returned 0; invalidate 
                                        Config.Counter = Config.Counter + 5;
                                    }
                                }
                                break;
                            case "40008":  // document id check failed = invalid MAC label?
                                // Code 40008 and every unlisted code lead to pairing with new
                                // credentials.
                                registerRequired = true;
                                break;
                            default:
                                registerRequired = true;
                                break;
                        }
                    }
                }
            }
            catch
            {   // error occurred; let's register with new credentials
                // Any exception in the credential check, including one thrown by TestMac,
                // LastCounter or Finish, falls back to pairing.
                registerRequired = true;
            }
            // The recursive call replaces Config and _client, and its return value is dropped.
            // This call then continues and serializes the possibly updated Config, and it may
            // still pair if registerRequired was set.
            if(retryRequest)
            { 
                // call this method again since we are going to try again....
                OpenDevice(Newtonsoft.Json.JsonConvert.SerializeObject(Config));
            }
            // The generated four-digit code is shown on screen and passed to Register.
            if(registerRequired)
            {
                // set the entry code and show pop-up for entry at device 
                var entryCode = GenPin(4);
                // The entry code is shown on screen while Register runs, so the user can key it in
                // at the device. The window closes once Register returns or throws.
                RegisterForm r = new RegisterForm(entryCode);
                this.ShowForm(r);
                try
                {
                    _client.Register(entryCode);
                }
                finally
                {
                    this.CloseForm(r);
                }
            }
            // return the configuration string to calling program         
            return Newtonsoft.Json.JsonConvert.SerializeObject(Config);
        }

        /// <summary>
        /// Needs _client from a previous OpenDevice call.
        /// </summary>
        public bool DeviceVerify()
        {
            return _client.TestMac();
        }
        /// <summary>
        /// Pairs using a code supplied by the caller instead of a generated one, and returns the
        /// resulting Config as JSON for the caller to store.
        /// </summary>
        public string DeviceRegister(string entryCode)
        {
            _client.Register(entryCode);
            return Newtonsoft.Json.JsonConvert.SerializeObject(Config);
        }
        /// <summary>
        /// Builds a digit string from cryptographic random bytes. Bytes 252 to 255 are discarded so
        /// that the 252 remaining values, 28 times 9, map evenly onto 0 to 8; the digit 9 never
        /// appears, and a digit equal to the previous one is redrawn. For example, the draws 17,
        /// 200, 255 and 9 give "820": 255 is skipped, and drawing continues until the length is
        /// reached.
        /// </summary>
        internal static string GenPin(int length)
        {
            var builder = new StringBuilder();
            var lastChar = -1;

            using (var rand = RandomNumberGenerator.Create())
            {
                var buffer = new byte[1];
                while (builder.Length < length)
                {
                    rand.GetBytes(buffer);
                    if (buffer[0] >= 252)
                        continue;
                    var c = buffer[0] % 9;
                    if (c != lastChar)
                    {
                        builder.Append(c.ToString());
                        lastChar = c;
                    }
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// When no device is connected, Approved is cleared and the ResultText left by OpenDevice
        /// is returned without contacting the terminal.
        /// </summary>
        public string ProcessTransaction()
        {
            if (!this.DeviceConnected)
            {
                this.Approved = false;
                return this.ResultText;
            }
            // This prompt only covers sales, credits and authorizations when no card token is
            // supplied.
            if (this.ManualEntryLevel == ManualEntryLevel.AlwaysPrompt)
            {
                // The entry-method dialog runs modally and sets PromptForCard before the status
                // window opens.
                if (InList(TransactionType, (int)PointTransactionTypes.Sale, (int)PointTransactionTypes.Credit, (int)PointTransactionTypes.Authorize) && String.IsNullOrWhiteSpace(CardToken))
                { 
                        var promptForEntryMethod = new PromptForEntryMethod();
                        promptForEntryMethod.ShowDialog();
                        PromptForCard = promptForEntryMethod.PromptForCard;
                }
            }
             
            // The status window stays up while the PointClient call blocks, and is closed once it
            // returns.
            var form = new StatusForm(this);
            this.ShowForm(form);
            switch (this.TransactionType)
            {
                case (int)PointTransactionTypes.Sale:
                    this.Sale();
                    break;
                case (int)PointTransactionTypes.VoidSale:
                    this.VoidSale();
                    break;
                case (int)PointTransactionTypes.Credit:
                    this.Credit();
                    break;
                case (int)PointTransactionTypes.Authorize:
                    this.Authorize();
                    break;
                case (int)PointTransactionTypes.AddTip:
                    this.AddGratuity();
                    break;
                // Code 93 is handled the same way as AddTip, through Completion.
                case 93:
                    this.AddGratuity();
                    break;
                // For any other type nothing is sent, and whatever ResultText already holds is
                // returned.
                default:
                    break;
            }
            this.CloseForm(form);
            return this.ResultText;
        }

        /// <summary>
        /// These wrappers delegate to PointClient and return ResultText; ProcessTransaction ignores
        /// their return values and reads ResultText itself.
        /// </summary>
        private string Sale()
        {
            this._client.Sale();
            return this.ResultText;
        }
        private string Credit()
        {
            this._client.Credit();
            return this.ResultText;
        }
        private string VoidSale()
        {
            this._client.VoidSale();
            return this.ResultText;
        }
        private string Authorize()
        {
            this._client.Authorize();
            return this.ResultText;
        }
        private string AddGratuity()
        {
            this._client.Completion();
            return this.ResultText;
        }

        /// <summary>
        /// The first call creates a FormManager for the form; later calls reuse it until its
        /// message loop exits, and the handler then clears the field so that the next call creates
        /// a new manager.
        /// </summary>
        public void ShowForm(Form f)
        {
            // Get a reference to the UI thread
            if (this.frmManager == null)
            {
                this.frmManager = new FormManager(f);
                frmManager.MessageLoopExit += frmManager_MessageLoopExit;
            }
            else
            {
                // Show the form
                this.frmManager.ShowForm(f);
            }
        }

        /// <summary>
        /// Polls up to 100 times at 10 ms, about one second, for the form's handle, since Invoke
        /// needs one. The close is then marshalled to the form's own thread; if no handle appears,
        /// the form is not closed and a trace entry is logged.
        /// </summary>
        public void CloseForm(Form f)
        {
            int c = 0;
            while ((!f.IsHandleCreated) && (c < 100))
            {
                System.Threading.Thread.Sleep(10);
                c += 1;
            }
            if (f.IsHandleCreated)
            {
                try
                {
                    f.Invoke(new System.Windows.Forms.MethodInvoker(() => f.Close()));
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }
            }
            else
            {
                logger.Trace("Handle not created.");
            }
        }

        /// <summary>
        /// Dropping the reference makes the next ShowForm create a fresh FormManager.
        /// </summary>
        private void frmManager_MessageLoopExit()
        {
            frmManager = null;
        }

        /// <summary>
        /// Closes PointClient's stream for the transaction in progress; needs OpenDevice to have
        /// created _client.
        /// </summary>
        public void UserCancel()
        {
            this._client.CloseStream();
        }
    }
}
