// Stand-in for the card gateway's REST API (rest/v2/) that LorviRioClearent calls. Answers in the
// gateway's result JSON (code, status, exchange-id, links, payload), computed from each request.
// The terminal/... paths stand for the card terminal: the card presented there is the one the
// program was started with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    /// <summary>
    /// Answers the gateway's REST routes in memory. Handle strips the rest/v2/ prefix, reads a body
    /// that starts with '{' as JSON, refuses a request without an api-key header and dispatches on
    /// method plus path. Sales, auths, refunds, captures and voids all go through NewTransaction,
    /// which approves any positive amount and numbers transactions from 5000; the card comes from
    /// the terminal, swiped track data, a stored token or the original transaction. Transactions
    /// and tokens sit in dictionaries shared by all requests, and the open batch is every unvoided
    /// transaction still flagged InOpenBatch.
    /// </summary>
    public class Gateway : HttpStandIn
    {
        class Tx { public JObject Json; public Card Card; public DateTime Created; public bool InOpenBatch; }

        private readonly Card terminalCard;
        private readonly Dictionary<string, Tx> transactions = new Dictionary<string, Tx>();
        private readonly Dictionary<string, Card> tokens = new Dictionary<string, Card>();
        private readonly Random random = new Random();
        private int nextId = 5000, nextToken = 1, batchId = 1;

        public Gateway(int port, Card terminalCard) : base(port)
        {
            this.terminalCard = terminalCard;
        }

        protected override string ContentType { get { return "application/json"; } }

        protected override string Handle(HttpListenerRequest request, string body, ref int status)
        {
            string path = request.Url.AbsolutePath;
            string route = request.HttpMethod + " " + (path.StartsWith("/rest/v2/") ? path.Substring(9) : path);
            JObject b;
            try { b = body.TrimStart().StartsWith("{") ? JObject.Parse(body) : new JObject(); }
            catch (JsonException) { return Fail(ref status, 400, "Malformed JSON body"); }
            Func<string, string> get = k => (string)b[k] ?? "";

            if (string.IsNullOrWhiteSpace(request.Headers["api-key"]))
                return Fail(ref status, 401, "Missing api-key header");
            switch (route)
            {
                case "POST terminal/transactions/sale":
                case "POST terminal/transactions/auth":
                case "POST terminal/transactions/refund":
                    return NewTransaction(ref status, route.Substring(route.LastIndexOf('/') + 1), terminalCard, "TERMINAL", b);
                case "POST terminal/transactions/token-only":
                    return Ok(new JObject { ["tokenResponse"] = NewToken(terminalCard) }, "tokenResponse");
                case "POST transactions/sale":
                case "POST transactions/auth":
                case "POST transactions/refund":
                    {
                        Card card;
                        string entry = get("encrypted-track-data") != "" ? "SWIPE" : "TOKEN";
                        string error = entry == "SWIPE" ? FromTrack(get("encrypted-track-data"), out card) : FromToken(get("card"), get("exp-date"), out card);
                        if (error != null)
                            return Fail(ref status, 400, error);
                        return NewTransaction(ref status, route.Substring(route.LastIndexOf('/') + 1), card, entry, b);
                    }
                case "POST transactions/capture":
                case "POST transactions/void":
                    {
                        Tx original;
                        if (!transactions.TryGetValue(get("id"), out original))
                            return Fail(ref status, 400, "Unknown transaction id " + get("id"));
                        if ((string)original.Json["voided"] == "true")
                            return Fail(ref status, 400, "Transaction " + get("id") + " is voided");
                        bool isVoid = route.EndsWith("void");
                        if (isVoid)
                        {
                            original.Json["voided"] = "true";
                            b["amount"] = original.Json["amount"];
                        }
                        else if (!(decimal.TryParse(get("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) && amount > 0))
                            b["amount"] = original.Json["amount"];
                        return NewTransaction(ref status, isVoid ? "void" : "capture", original.Card, (string)original.Json["entry-method"], b);
                    }
                case "POST tokens":
                    {
                        Card card;
                        string error = FromTrack(get("encrypted-track-data"), out card);
                        if (error != null)
                            return Fail(ref status, 400, error);
                        return Ok(new JObject { ["tokenResponse"] = NewToken(card) }, "tokenResponse");
                    }
                case "GET batches/open":
                    return Ok(new JObject { ["batch"] = Batch("OPEN") }, "batch");
                case "PUT batches/open":
                    {
                        JObject closed = Batch("CLOSED");
                        foreach (var t in transactions.Values)
                            t.InOpenBatch = false;
                        batchId++;
                        return Ok(new JObject { ["batch"] = closed }, "batch");
                    }
                case "GET transactions":
                    {
                        DateTime from, to;
                        if (!ReadDate(request.QueryString["start-date"], out from) || !ReadDate(request.QueryString["end-date"], out to))
                            return Fail(ref status, 400, "start-date and end-date must read MM-dd-yy HH:mm");
                        string invoice = request.QueryString["invoice"];
                        var found = transactions.Values.Where(t => t.Created >= from && t.Created <= to.AddSeconds(59)
                            && (string.IsNullOrEmpty(invoice) || (string)t.Json["invoice"] == invoice)).Select(t => t.Json);
                        return Ok(new JObject { ["transactions"] = new JObject { ["transaction"] = new JArray(found) } }, "transactions");
                    }
                case "POST hpp/verify":
                    {
                        string[] parts = body.Trim().Split('.');
                        try
                        {
                            if (parts.Length != 3)
                                throw new FormatException("A JWT has three parts.");
                            string p = parts[1].Replace('-', '+').Replace('_', '/');
                            p = p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=');
                            var payload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p)));
                            return Ok(payload, (string)payload["payloadType"] ?? "transaction");
                        }
                        catch (Exception ex) when (ex is FormatException || ex is JsonException)
                        {
                            return Fail(ref status, 400, "Malformed JWT: " + ex.Message);
                        }
                    }
            }
            if (route.StartsWith("PUT transactions/"))
            {
                Tx t;
                if (!transactions.TryGetValue(route.Substring(17), out t))
                    return Fail(ref status, 404, "Unknown transaction id " + route.Substring(17));
                decimal tip;
                if (!decimal.TryParse(get("tip-amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out tip) || tip < 0)
                    return Fail(ref status, 400, "tip-amount must be a number not below zero");
                t.Json["tip-amount"] = tip;
                t.Json["tip-adjusted"] = "true";
                return Ok(new JObject { ["transaction"] = t.Json }, "transaction");
            }
            if (route.StartsWith("DELETE tokens/"))
            {
                string id = route.Substring(14);
                Card card;
                if (!tokens.TryGetValue(id, out card))
                    return Fail(ref status, 404, "Unknown token " + id);
                tokens.Remove(id);
                var deleted = TokenJson(id, card);
                deleted["status"] = "DELETED";
                return Ok(new JObject { ["tokenResponse"] = deleted }, "tokenResponse");
            }
            return Fail(ref status, 404, "No such resource: " + route);
        }

        private string NewTransaction(ref int status, string type, Card card, string entry, JObject b)
        {
            decimal amount;
            if (!decimal.TryParse((string)b["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                return Fail(ref status, 400, "Amount must be above zero");
            string id = (nextId++).ToString();
            bool isVoid = type == "void";
            var json = new JObject
            {
                ["id"] = id,
                ["type"] = type.ToUpperInvariant(),
                ["amount"] = amount,
                ["tip-amount"] = decimal.TryParse((string)b["tip-amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal tip) ? tip : 0M,
                ["result"] = "APPROVED",
                ["result-code"] = isVoid ? "036" : "000",
                ["display-message"] = isVoid ? "Void approved" : "Transaction approved",
                ["authorization-code"] = random.Next(100000, 999999).ToString(),
                ["card"] = card.Masked,
                ["card-type"] = card.Brand,
                ["exp-date"] = card.Exp,
                ["customer-first-name"] = card.FirstName,
                ["customer-last-name"] = card.LastName,
                ["invoice"] = b["invoice"],
                ["ref-id"] = b["id"],
                ["entry-method"] = entry,
                ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["status"] = "APPROVED",
            };
            transactions[id] = new Tx { Json = json, Card = card, Created = DateTime.Now, InOpenBatch = type != "auth" && !isVoid };
            var payload = new JObject { ["transaction"] = json };
            var links = new JArray(new JObject { ["rel"] = "transaction", ["id"] = id, ["href"] = "/rest/v2/transactions/" + id });
            if ((string)b["create-token"] == "true")
            {
                var token = NewToken(card);
                payload["tokenResponse"] = token;
                links.Add(new JObject { ["rel"] = "token", ["id"] = token["token-id"], ["href"] = "/rest/v2/tokens/" + token["token-id"] });
            }
            return Answer(200, "success", payload, "transaction", links);
        }

        private JObject NewToken(Card card)
        {
            string id = "1" + (nextToken++).ToString("D11") + card.Number.Substring(card.Number.Length - 4);
            tokens[id] = card;
            return TokenJson(id, card);
        }

        private static JObject TokenJson(string id, Card card)
        {
            return new JObject
            {
                ["token-id"] = id,
                ["exp-date"] = card.Exp,
                ["card-type"] = card.Brand,
                ["last-four-digits"] = card.Number.Substring(card.Number.Length - 4),
                ["customer-first-name"] = card.FirstName,
                ["customer-last-name"] = card.LastName,
                ["status"] = "ACTIVE",
                ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }

        private string FromToken(string tokenId, string exp, out Card card)
        {
            if (!tokens.TryGetValue(tokenId, out card) || card.Exp != exp)
                return "Unknown token " + tokenId;
            return null;
        }

        /// <summary>
        /// The number runs from the third character up to the first '^', the name lies between the
        /// '^'s and YYMM follows the last '^'.
        /// </summary>
        private static string FromTrack(string track, out Card card)
        {
            card = null;
            string[] parts = track.Split('^');
            if (parts.Length < 3 || parts[0].Length < 3 || parts[2].Length < 4)
                return "Unreadable track data";
            card = new Card { Number = parts[0].Substring(2), Name = parts[1], Exp = parts[2].Substring(2, 2) + parts[2].Substring(0, 2) };
            return Card.Luhn(card.Number) ? null : "Invalid card number";
        }

        private JObject Batch(string status)
        {
            var open = transactions.Values.Where(t => t.InOpenBatch && (string)t.Json["voided"] != "true").Select(t => t.Json).ToList();
            Func<JObject, decimal> total = t => (decimal)t["amount"] + (decimal)t["tip-amount"];
            var sales = open.Where(t => (string)t["type"] != "REFUND").ToList();
            var refunds = open.Where(t => (string)t["type"] == "REFUND").ToList();
            return new JObject
            {
                ["id"] = batchId.ToString(),
                ["status"] = status,
                ["sales-count"] = sales.Count,
                ["sales-total"] = sales.Sum(total),
                ["refunds-count"] = refunds.Count,
                ["refunds-total"] = refunds.Sum(total),
                ["net-amount"] = sales.Sum(total) - refunds.Sum(total),
            };
        }

        private static bool ReadDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text ?? "", "MM-dd-yy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private string Ok(JObject payload, string payloadType)
        {
            return Answer(200, "success", payload, payloadType, null);
        }

        private string Fail(ref int status, int code, string message)
        {
            status = code;
            var error = new JObject
            {
                ["result-code"] = code.ToString(),
                ["error-message"] = message,
                ["time-stamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            return Answer(code, "fail", new JObject { ["error"] = error }, "error", null);
        }

        private string Answer(int code, string status, JObject payload, string payloadType, JArray links)
        {
            payload["payloadType"] = payloadType;
            var result = new JObject
            {
                ["code"] = code.ToString(),
                ["status"] = status,
                ["exchange-id"] = Guid.NewGuid().ToString(),
                ["payload"] = payload,
            };
            if (links != null)
                result["links"] = links;
            return result.ToString(Formatting.None);
        }
    }
}
