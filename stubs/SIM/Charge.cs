// Stand-in for the outside payment library's SIM.Charge class, which can't be had here.
// Holds only the members SIMWrapper uses. Process posts the transaction as "name=value" lines
// over HTTP to the payment engine at URL and reads its answer in the same form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SIM
{
    public class Charge
    {
        public enum CommType { SecureSocketsLayer = 1 }
        public enum PaymentSoftware { PayWare_Connect = 1 }
        public enum Command { Sale = 1, Credit = 2, Void = 3, PreAuth = 4, Completion = 5 }
        public enum DeviceType { }

        public CommType CommMethod { get; set; }
        public PaymentSoftware PaymentEngine { get; set; }
        public string URL { get; set; }
        public string MerchantKey { get; set; }
        public string IPAddress { get; set; }
        public string Port { get; set; }
        /// <summary>Seconds to wait for the engine; 0 waits 30.</summary>
        public long Timeout { get; set; }
        public string UserID { get; set; }
        public string UserPW { get; set; }
        public string ClientID { get; set; }
        public string Ticket { get; set; }
        public string ServerID { get; set; }
        public string Amount { get; set; }
        public string GratuityAmount { get; set; }
        public Command Action { get; set; }
        public string TroutD { get; set; }
        public string RefTroutD { get; set; }
        public string CardPresent { get; set; }
        public string Card { get; set; }
        public string Track { get; set; }
        public string ExpDate { get; set; }
        public string CVV2 { get; set; }
        public string Member { get; set; }
        public string Street { get; set; }
        public string Zip { get; set; }
        public string ForceFlag { get; set; }
        public int LoggingLevel { get; set; }
        public int MaxLogSize { get; set; }
        public DeviceType Device { get; set; }
        public string Baud { get; set; }
        public string DataBits { get; set; }
        public string Parity { get; set; }
        public string ComPort { get; set; }
        public int ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; } = "";

        private Dictionary<string, string> results = new Dictionary<string, string>();
        private HttpWebRequest pending;

        public string GetResult() { return Value("Result"); }
        public string GetResponseText() { return Value("ResponseText"); }
        public string GetAuthCode() { return Value("AuthCode"); }
        public string GetAVS() { return Value("AVS"); }
        public string GetCVV2() { return Value("CVV2"); }
        public string GetTroutD() { return Value("TroutD"); }
        public bool IsDuplicate() { return Value("Duplicate") == "Y"; }

        private string Value(string name)
        {
            string v;
            return results.TryGetValue(name, out v) ? v : "";
        }

        public void ClearProps()
        {
            Amount = GratuityAmount = TroutD = RefTroutD = CardPresent = Card = Track = ExpDate = CVV2 = "";
            Member = Street = Zip = ForceFlag = Ticket = ServerID = "";
            Action = 0;
            results.Clear();
            ErrorCode = 0;
            ErrorDescription = "";
        }

        /// <summary>
        /// Sends the transaction; true when the engine answered (GetResult tells approval), false
        /// with ErrorCode and ErrorDescription when it could not be reached.
        /// </summary>
        public bool Process()
        {
            if (!Enum.IsDefined(typeof(Command), Action))
                throw new InvalidOperationException("Action " + (int)Action + " names no command.");
            results.Clear();
            var fields = new Dictionary<string, string>
            {
                { "Command", Action.ToString() }, { "Card", Card }, { "Track", Track }, { "ExpDate", ExpDate },
                { "CVV2", CVV2 }, { "Amount", Amount }, { "GratuityAmount", GratuityAmount }, { "TroutD", TroutD },
                { "RefTroutD", RefTroutD }, { "Street", Street }, { "Zip", Zip }, { "ForceFlag", ForceFlag },
                { "UserID", UserID }, { "UserPW", UserPW }, { "ClientID", ClientID }, { "MerchantKey", MerchantKey },
            };
            var body = new StringBuilder();
            foreach (var f in fields)
                body.Append(f.Key).Append('=').Append(f.Value ?? "").Append('\n');
            try
            {
                pending = (HttpWebRequest)WebRequest.Create(URL);
                pending.Method = "POST";
                pending.ContentType = "text/plain";
                pending.Timeout = (int)((Timeout > 0 ? Timeout : 30) * 1000);
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                using (var s = pending.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (var response = pending.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0)
                            results[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
                ErrorCode = 0;
                ErrorDescription = "";
                return true;
            }
            catch (Exception ex) when (ex is WebException || ex is UriFormatException || ex is ArgumentNullException)
            {
                ErrorCode = 1;
                ErrorDescription = "Payment engine not reached: " + ex.Message;
                return false;
            }
            finally
            {
                pending = null;
            }
        }

        public void Shutdown()
        {
            pending?.Abort();
            results.Clear();
        }
    }
}
