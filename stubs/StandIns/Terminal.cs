// Stand-in for the payment terminal that LorviRioPoint drives: TCP on 127.0.0.1, one XML
// TRANSACTION per connection answered with one RESPONSE. Pairs with RSA-wrapped MAC keys, checks
// the HMAC-SHA256 of each signed request's COUNTER, keeps a session and runs payments on the card
// the program was started with.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

namespace StandIns
{
    /// <summary>
    /// Stands in for the payment terminal: a background thread takes one loopback TCP connection at
    /// a time, reads until &lt;/TRANSACTION&gt; and writes back one RESPONSE. SECURITY REGISTER
    /// returns a new MAC_LABEL and a random 16-byte key, encrypted with the caller's RSA public
    /// key. Every later command needs a known label, and all but GET_COUNTER need a COUNTER above
    /// the last one with a matching HMAC-SHA256. One session flag gates PAYMENT commands, and new
    /// AUTH, CAPTURE and CREDIT payments are kept by CTROUTD for later VOID and CAPTURE.
    /// </summary>
    public class Terminal
    {
        class Pairing { public byte[] Key; public int LastCounter; }
        class Payment { public string Command, Amount; public bool Voided, Completed; }

        /// <summary>The customer cancels (59001) at the next card prompt, once.</summary>
        public bool CancelAtNextPrompt;

        private readonly TcpListener listener;
        private readonly Card card;
        private readonly Dictionary<string, Pairing> pairings = new Dictionary<string, Pairing>();
        private readonly Dictionary<string, Payment> payments = new Dictionary<string, Payment>();
        private readonly Random random = new Random();
        private bool sessionOpen;
        private int nextLabel = 1, nextTroutD = 100, nextCTroutD = 500;

        public Terminal(int port, Card card)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.card = card;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { return; }
                try
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var text = new StringBuilder();
                        var decoder = Encoding.UTF8.GetDecoder();
                        var bytes = new byte[4096];
                        var chars = new char[4096];
                        int read, end;
                        while ((end = text.ToString().IndexOf("</TRANSACTION>")) < 0 && (read = stream.Read(bytes, 0, bytes.Length)) > 0)
                            text.Append(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0));
                        if (end < 0)
                            continue;
                        var request = XElement.Parse(text.ToString(0, end + 14).Trim('\uFEFF', ' ', '\r', '\n', '\t'));
                        byte[] answer = Encoding.UTF8.GetBytes(Handle(request).ToString(SaveOptions.DisableFormatting));
                        stream.Write(answer, 0, answer.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is System.Xml.XmlException)
                {
                    Console.Error.WriteLine("Terminal: " + ex.Message);
                }
            }
        }

        private XElement Handle(XElement request)
        {
            Func<string, string> get = k => (string)request.Element(k) ?? "";
            string command = get("FUNCTION_TYPE") + " " + get("COMMAND");
            Pairing pairing;
            pairings.TryGetValue(get("MAC_LABEL"), out pairing);

            if (command == "SECURITY REGISTER")
                return Register(get("ENTRY_CODE"), get("KEY"));
            if (pairing == null)
                return Response("40008", "Invalid MAC label");
            if (command == "ADMIN GET_COUNTER")
                return Response("-1", "Counter", "COUNTER", pairing.LastCounter.ToString());

            int counter;
            string mac = Convert.ToBase64String(new HMACSHA256(pairing.Key).ComputeHash(Encoding.UTF8.GetBytes(get("COUNTER"))));
            if (!int.TryParse(get("COUNTER"), out counter) || counter <= pairing.LastCounter || mac != get("MAC"))
                return Response("40005", "Invalid HMAC");
            pairing.LastCounter = counter;

            switch (command)
            {
                case "SECURITY TEST_MAC":
                    return sessionOpen ? Response("59003", "Session in progress") : Response("-1", "Match");
                case "SESSION START":
                    if (sessionOpen)
                        return Response("59003", "Session in progress");
                    sessionOpen = true;
                    return Response("-1", "Session started");
                case "SESSION FINISH":
                    sessionOpen = false;
                    return Response("-1", "Session finished");
            }
            if (!command.StartsWith("PAYMENT "))
                return Response("59005", "Unsupported command " + command);
            if (!sessionOpen)
                return Response("59004", "No session open");
            return Pay(get("COMMAND"), get("CTROUTD"), get("TRANS_AMOUNT"), get("TIP_AMOUNT"), get("MANUAL_ENTRY") == "TRUE");
        }

        private XElement Register(string entryCode, string key)
        {
            if (entryCode == "")
                return Response("59005", "No entry code");
            byte[] macKey = new byte[16];
            random.NextBytes(macKey);
            var rsa = new Pkcs1Encoding(new RsaEngine());
            try { rsa.Init(true, PublicKeyFactory.CreateKey(Convert.FromBase64String(key))); }
            catch (Exception ex) { return Response("59005", "Unusable KEY: " + ex.Message); }
            string label = "P_" + (nextLabel++);
            pairings[label] = new Pairing { Key = macKey };
            return Response("-1", "Registered", "MAC_LABEL", label,
                "MAC_KEY", Convert.ToBase64String(rsa.ProcessBlock(macKey, 0, macKey.Length)));
        }

        private XElement Pay(string command, string ctroutd, string amountText, string tipText, bool keyed)
        {
            decimal amount, tip;
            decimal.TryParse(tipText, NumberStyles.Number, CultureInfo.InvariantCulture, out tip);
            bool amountOk = decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
            Payment original = null;
            string resultCode = "4";
            if (command == "VOID" || (command == "CAPTURE" && ctroutd != ""))
            {
                if (!payments.TryGetValue(ctroutd, out original) || original.Voided)
                    return Response("59005", "Unknown or voided CTROUTD " + ctroutd);
                if (command == "CAPTURE" && (original.Command != "AUTH" || original.Completed))
                    return Response("59005", "CTROUTD " + ctroutd + " is no open authorization");
                if (command == "VOID")
                {
                    original.Voided = true;
                    resultCode = "7";
                    amountText = original.Amount;
                }
                else
                    original.Completed = true;
            }
            else if (command == "AUTH" || command == "CAPTURE" || command == "CREDIT")
            {
                if (CancelAtNextPrompt && !keyed)
                {
                    CancelAtNextPrompt = false;
                    return Response("59001", "Cancelled by customer");
                }
                if (!amountOk)
                    return Response("59005", "TRANS_AMOUNT must be above zero");
                ctroutd = (nextCTroutD++).ToString();
                payments[ctroutd] = new Payment { Command = command, Amount = amountText };
                resultCode = command == "AUTH" ? "5" : "4";
            }
            else
                return Response("59005", "Unsupported payment command " + command);

            return Response(resultCode, command + " APPROVED",
                "TROUTD", (nextTroutD++).ToString(), "CTROUTD", ctroutd,
                "AUTH_CODE", random.Next(100000, 999999).ToString(), "PAYMENT_TYPE", "CREDIT",
                "PAYMENT_MEDIA", card.Brand, "ACCT_NUM", card.Masked,
                "CARD_EXP_MONTH", card.Exp.Substring(0, 2), "CARD_EXP_YEAR", card.Exp.Substring(2),
                "CARDHOLDER", card.FirstName + " " + card.LastName, "CARD_ENTRY_MODE", keyed ? "Keyed" : "Chip",
                "TRANS_AMOUNT", amountText, "TIP_AMOUNT", tip.ToString("0.00", CultureInfo.InvariantCulture),
                "SIGNATUREDATA", BlankSignature());
        }

        private static string BlankSignature()
        {
            using (var image = new Bitmap(60, 20))
            using (var g = Graphics.FromImage(image))
            using (var png = new MemoryStream())
            {
                g.Clear(Color.White);
                image.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        private static XElement Response(string resultCode, string text, params string[] fields)
        {
            var response = new XElement("RESPONSE", new XElement("RESULT_CODE", resultCode), new XElement("RESPONSE_TEXT", text));
            for (int i = 0; i + 1 < fields.Length; i += 2)
                response.Add(new XElement(fields[i], fields[i + 1]));
            return response;
        }
    }
}
