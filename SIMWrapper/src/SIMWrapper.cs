/*
 * Exposes a single Charge instance to COM clients as a late- and early-bindable object whose
 * properties pass straight through to it, with integer properties cast to and from Charge's enum
 * types. The constructor sets transport defaults, callers then set properties and call Process,
 * and afterwards read the result getters and the ErrorCode and ErrorDescription copies. Process
 * turns any exception from Charge into error code 99 and a log entry, so it never throws to the
 * COM caller. ClearProps and Shutdown only forward to Charge.
 */
using System;
using System.Runtime.InteropServices;
using SIM;

namespace SIMWrapper
{
    [Serializable]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("LorviRio.SIMWrapper")]
    public class SIMWrapper
    {
        /// <summary>
        /// Created once in the constructor and shared by every property and method, so all settings
        /// and results belong to this one Charge object until Shutdown.
        /// </summary>
        Charge oSIM;
        /// <summary>
        /// Stays 0, like the description's empty string, until the first Process call, because both
        /// are only written there.
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// An int from a COM client is cast to the enum without range checks, so an undefined
        /// number is stored as that raw enum value.
        /// </summary>
        public int CommMethod { get { return (int)oSIM.CommMethod; } set { oSIM.CommMethod = (Charge.CommType)value; } }
        public int PaymentEngine { get { return (int)oSIM.PaymentEngine; } set { oSIM.PaymentEngine = (Charge.PaymentSoftware)value; } }
        public string URL { get { return oSIM.URL; } set { oSIM.URL = value; } }
        public string MerchantKey { get { return oSIM.MerchantKey; } set { oSIM.MerchantKey = value; } }
        public string IPAddress { get { return oSIM.IPAddress; } set { oSIM.IPAddress = value; } }
        public string Port { get { return oSIM.Port; } set { oSIM.Port = value; } }
        public long Timeout { get { return oSIM.Timeout; } set { oSIM.Timeout = value; } }
        public string UserID { get { return oSIM.UserID; } set { oSIM.UserID = value; } }
        public string ClientID { get { return oSIM.ClientID; } set { oSIM.ClientID = value; } }
        public string Ticket { get { return oSIM.Ticket; } set { oSIM.Ticket = value; } }
        public string ServerID { get { return oSIM.ServerID; } set { oSIM.ServerID = value; } }
        public string Amount { get { return oSIM.Amount; } set { oSIM.Amount = value; } }
        public string GratuityAmount { get { return oSIM.GratuityAmount; } set { oSIM.GratuityAmount = value; } }
        public int Action { get { return (int)oSIM.Action; } set { oSIM.Action = (Charge.Command)value; } }
        public string TroutD { get { return oSIM.TroutD; } set { oSIM.TroutD = value; } }
        public string RefTroutD { get { return oSIM.RefTroutD; } set { oSIM.RefTroutD = value; } }
        public string CardPresent { get { return oSIM.CardPresent; } set { oSIM.CardPresent = value; } }
        public string ExpDate { get { return oSIM.ExpDate; } set { oSIM.ExpDate = value; } }
        public string Member { get { return oSIM.Member; } set { oSIM.Member = value; } }
        public string Street { get { return oSIM.Street; } set { oSIM.Street = value; } }
        public string Zip { get { return oSIM.Zip; } set { oSIM.Zip = value; } }
        public int LoggingLevel { get { return oSIM.LoggingLevel; } set { oSIM.LoggingLevel = value; } }
        public int MaxLogSize { get { return oSIM.MaxLogSize; } set { oSIM.MaxLogSize = value; } }
        public string ForceFlag { get { return oSIM.ForceFlag; } set { oSIM.ForceFlag = value; } }
        public int Device { get { return (int)oSIM.Device; } set { oSIM.Device = (Charge.DeviceType)value; } }
        public string Baud { get { return oSIM.Baud; } set { oSIM.Baud = value; } }
        public string Databits { get { return oSIM.DataBits; } set { oSIM.DataBits = value; } }
        public string Parity { get { return oSIM.Parity; } set { oSIM.Parity = value; } }
        public string ComPort { get { return oSIM.ComPort; } set { oSIM.ComPort = value; } }
        /// <summary>
        /// Each read calls into Charge again rather than returning a cached value; the same holds
        /// for the other Get properties and IsDuplicate.
        /// </summary>
        public string GetResult { get { return oSIM.GetResult(); } }
        public string GetResponseText { get { return oSIM.GetResponseText(); } }
        public int ErrorCode { get { return _errorCode; } }
        public string ErrorDescription { get { return _errorDescription; } }
        public string GetAuthCode { get { return oSIM.GetAuthCode(); } }
        public string GetAVS { get { return oSIM.GetAVS(); } }
        public string GetCVV2 { get { return oSIM.GetCVV2(); } }
        public string GetTroutD { get { return oSIM.GetTroutD(); } }
        public bool IsDuplicate { get { return oSIM.IsDuplicate(); } }
        /// <summary>
        /// These four properties have setters only, so a COM client can assign them but never read
        /// them back through this wrapper.
        /// </summary>
        public string Card { set { oSIM.Card = value; } }
        public string Track { set { oSIM.Track = value; } }
        public string CVV2 { set { oSIM.CVV2 = value; } }
        public string UserPW { set { oSIM.UserPW = value; } }
        private string _errorDescription = "";
        
        public SIMWrapper()
        {
            // Sets the protocol process-wide on ServicePointManager, replacing any earlier choice,
            // so it affects every later connection the host makes, not just this object's.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            oSIM = new Charge();
            // These defaults run before any caller code, so a client that sets CommMethod,
            // PaymentEngine or the logging properties afterwards overrides them.
            oSIM.CommMethod = Charge.CommType.SecureSocketsLayer;
            oSIM.PaymentEngine = Charge.PaymentSoftware.PayWare_Connect;
            oSIM.LoggingLevel = 3;
            oSIM.MaxLogSize = 5;
        }

        public void ClearProps()
        {
            oSIM.ClearProps();
        }

        public bool Process()
        {
            bool ret = false;
            try
            {
                ret = oSIM.Process();
                // Copied only after Process returns normally, so a caller reads the outcome of the
                // latest call; the previous values stay in place until then.
                _errorCode = oSIM.ErrorCode;
                _errorDescription = oSIM.ErrorDescription;
            }
            catch (Exception ex)
            {
                // The logging result is ignored, so a failed log write leaves the returned false
                // and code 99 unchanged.
                SIMWrapper.WriteErrorLog(ex);
                ret = false;
                _errorCode = 99;
                _errorDescription = "An error occured in the LorviRio integration.  Please try again or contact RALRAREX for assistance.";
            }
            return ret;
        }

        public void Shutdown()
        {
            oSIM.Shutdown();
        }

        static private bool WriteErrorLog(Exception objException)
        {
            // Any exception while opening or writing the file, including a missing Source,
            // TargetSite or StackTrace on the exception, is caught below and turns into false.
            bool blnReturn = false;
            string strLogFileName = "simwrapper.log";
            try
            {
                // The relative file name resolves against the host process's current directory, so
                // the log lands wherever the calling application runs from. Opening in append mode
                // keeps earlier entries. The writer is released even when a write fails.
                using System.IO.StreamWriter objFile = new System.IO.StreamWriter(strLogFileName, true);
                // Uses local time in the current culture's format, so entries from machines with
                // different settings are formatted differently.
                objFile.WriteLine("Date/Time   : " + System.DateTime.Now.ToString());
                objFile.WriteLine("Source      : " + objException.Source.Trim());
                objFile.WriteLine("Method      : " + objException.TargetSite.Name);
                objFile.WriteLine("Computer    : " + System.Net.Dns.GetHostName());
                objFile.WriteLine("Error       : " + objException.Message.Trim());
                objFile.WriteLine("Stack Trace : " + objException.StackTrace.Trim());
                objFile.WriteLine("------------------------------------------------------------------------------------------------");
                objFile.Flush();
                objFile.Close();
                blnReturn = true;
            }
            catch (Exception)
            {
                blnReturn = false;
            }
            return blnReturn;
        }

    }
}
