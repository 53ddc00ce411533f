// Plays the POS's part: creates one component's client, runs one sale and prints the outcome.
//   PosExample clearent|point|sim HOST PORT AMOUNT
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace PosExample
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 on wrong usage or an unknown component name and 0 once a sale has run, so a
        /// declined or unreached sale still returns 0.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: PosExample clearent|point|sim HOST PORT AMOUNT");
                return 2;
            }
            string host = args[1], port = args[2];
            // The invariant culture means the amount is written with a dot, e.g. 12.50; text that
            // is not a number throws FormatException and ends the program.
            decimal amount = decimal.Parse(args[3], CultureInfo.InvariantCulture);
            switch (args[0])
            {
                case "clearent":
                    {
                        var c = new LorviRio.Clearent.LorviRioClient();
                        c.SetConfig(new JObject { ["ApiKey"] = "example-key", ["GatewayUri"] = "http://" + host + ":" + port }.ToString());
                        c.PurchaseAmount = amount;
                        // The string Sale returns is dropped; the outcome is read from the
                        // client's properties afterwards.
                        c.Sale();
                        Print(c.Approved, c.ResultCode, c.ResultText, "AuthNbr", c.AuthNbr, "CardTranId", c.CardTranId,
                            "Card", c.MaskedCardNumber + " " + c.CardType, "CardHolder", c.CardHolder, "Error", c.ErrorCode + " " + c.ErrorMsg);
                        return 0;
                    }
                case "point":
                    {
                        var c = new LorviRio.Point.LorviRioClient();
                        // OpenDevice gets a blank MacLabel and Mac and Counter 0, and the config
                        // it returns is only printed, not saved.
                        var config = new JObject { ["Address"] = host, ["Port"] = int.Parse(port), ["MacLabel"] = "", ["Mac"] = "", ["Counter"] = 0 };
                        Console.WriteLine("Config to store: " + c.OpenDevice(config.ToString(Newtonsoft.Json.Formatting.None)));
                        c.TransactionType = (int)LorviRio.Point.PointTransactionTypes.Sale;
                        c.PurchaseAmount = amount;
                        c.ProcessTransaction();
                        Print(c.Approved, c.ResultCode, c.ResultText, "AuthNbr", c.AuthNbr, "TroutD", c.TroutD + " / " + c.CTroutD,
                            "Card", c.MaskedCardNumber + " " + c.CardType, "CardHolder", c.CardHolder);
                        return 0;
                    }
                case "sim":
                    {
                        var w = new SIMWrapper.SIMWrapper { URL = "http://" + host + ":" + port + "/", Timeout = 30 };
                        w.ClearProps();
                        w.Action = 1;
                        w.Card = "4111111111111111";
                        w.ExpDate = "1230";
                        // Two decimals with a dot, e.g. an amount of 5 gives 5.00.
                        w.Amount = amount.ToString("0.00", CultureInfo.InvariantCulture);
                        bool answered = w.Process();
                        // Approval means GetResult equals APPROVED; the result text is the
                        // response text when Process returned true and the error description when
                        // it returned false.
                        Print(w.GetResult == "APPROVED", w.GetResult, answered ? w.GetResponseText : w.ErrorDescription,
                            "AuthCode", w.GetAuthCode, "TroutD", w.GetTroutD, "Duplicate", w.IsDuplicate.ToString(), "ErrorCode", w.ErrorCode.ToString());
                        return 0;
                    }
            }
            Console.WriteLine("unknown component " + args[0]);
            return 2;
        }

        static void Print(bool approved, string result, string resultText, params string[] fields)
        {
            Console.WriteLine(approved ? "Approved" : "Not approved: " + result);
            Console.WriteLine("ResultText: " + resultText);
            // Fields come as name/value pairs; the i + 1 < Length test stops before an unpaired
            // trailing name, so with an odd count the last name is dropped.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                Console.WriteLine(fields[i] + ": " + fields[i + 1]);
        }
    }
}
