// Stand-in for the payment engine that SIM.Charge (stubs/SIM) posts to: "name=value" lines in,
// "name=value" lines out. Approves, declines, voids and completes from each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace StandIns
{
    public class Engine : HttpStandIn
    {
        class Approval { public string Command, Card, Amount; public bool Voided, Completed; }

        private readonly Dictionary<string, Approval> approvals = new Dictionary<string, Approval>();
        private readonly HashSet<string> approvedCardAmounts = new HashSet<string>();
        private readonly Random random = new Random();
        private int nextTroutD = 1000;

        public Engine(int port) : base(port) { }

        protected override string ContentType { get { return "text/plain"; } }

        protected override string Handle(HttpListenerRequest request, string body, ref int status)
        {
            var f = new Dictionary<string, string>();
            foreach (string line in body.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    f[line.Substring(0, eq)] = line.Substring(eq + 1).Trim();
            }
            Func<string, string> get = k => f.ContainsKey(k) ? f[k] : "";
            var answer = new Dictionary<string, string>();
            string avs = get("Street") != "" ? (get("Zip") != "" ? "Y" : "A") : (get("Zip") != "" ? "Z" : "N");
            string command = get("Command");
            if (command == "Sale" || command == "PreAuth" || command == "Credit")
            {
                string card = get("Card"), exp = get("ExpDate");
                if (card == "" && get("Track") != "")
                    ReadTrack(get("Track"), out card, out exp);
                decimal amount;
                bool amountOk = decimal.TryParse(get("Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
                string key = card + "|" + get("Amount");
                string force = get("ForceFlag").ToUpperInvariant();
                if (!Card.Luhn(card))
                    Decline(answer, "Invalid card number");
                else if (!Card.NotExpired(exp, DateTime.Today))
                    Decline(answer, "Card expired or expiry date invalid");
                else if (!amountOk)
                    Decline(answer, "Amount must be above zero");
                else if (command != "Credit" && approvedCardAmounts.Contains(key) && force != "TRUE" && force != "Y" && force != "1")
                {
                    Decline(answer, "Duplicate transaction");
                    answer["Duplicate"] = "Y";
                }
                else
                {
                    if (command != "Credit")
                        approvedCardAmounts.Add(key);
                    Approve(answer, new Approval { Command = command, Card = card, Amount = get("Amount") });
                }
                answer["AVS"] = avs;
                answer["CVV2"] = get("CVV2") != "" ? "M" : "P";
            }
            else if (command == "Void" || command == "Completion")
            {
                string troutD = get("TroutD") != "" ? get("TroutD") : get("RefTroutD");
                Approval original;
                if (!approvals.TryGetValue(troutD, out original) || original.Voided)
                    Decline(answer, "Unknown or voided TroutD " + troutD);
                else if (command == "Completion" && (original.Command != "PreAuth" || original.Completed))
                    Decline(answer, "TroutD " + troutD + " is no open pre-auth");
                else
                {
                    if (command == "Void")
                        original.Voided = true;
                    else
                        original.Completed = true;
                    Approve(answer, new Approval { Command = command, Card = original.Card, Amount = get("Amount") != "" ? get("Amount") : original.Amount });
                }
            }
            else
                Decline(answer, "Unknown command " + command);

            var text = new StringBuilder();
            foreach (var a in answer)
                text.Append(a.Key).Append('=').Append(a.Value).Append('\n');
            return text.ToString();
        }

        private void Approve(Dictionary<string, string> answer, Approval approval)
        {
            string troutD = (nextTroutD++).ToString();
            approvals[troutD] = approval;
            answer["Result"] = "APPROVED";
            answer["ResponseText"] = approval.Command + " approved";
            answer["AuthCode"] = random.Next(100000, 999999).ToString();
            answer["TroutD"] = troutD;
        }

        private static void Decline(Dictionary<string, string> answer, string why)
        {
            answer["Result"] = "DECLINED";
            answer["ResponseText"] = why;
        }

        /// <summary>
        /// Track 1 (%B number ^ name ^ YYMM...) or track 2 (;number = YYMM...); the expiry comes back
        /// as MMYY.
        /// </summary>
        private static void ReadTrack(string track, out string card, out string exp)
        {
            string t = track.TrimStart('%', ';', 'B', 'b');
            int sep = t.IndexOfAny(new[] { '^', '=' });
            card = sep < 0 ? t : t.Substring(0, sep);
            string rest = sep < 0 ? "" : t.Substring(sep + 1);
            if (sep >= 0 && t[sep] == '^')
                rest = rest.IndexOf('^') < 0 ? "" : rest.Substring(rest.IndexOf('^') + 1);
            exp = rest.Length >= 4 ? rest.Substring(2, 2) + rest.Substring(0, 2) : "";
        }
    }
}
