using System;
using System.Text;
using LorviRio.Clearent;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace LorviRio.Tests
{
    public class ClearentClientTests : IDisposable
    {
        /// <summary>
        /// Terminal routes charge the default Card given here, and the masked number, name and
        /// brand asserted below come from that card.
        /// </summary>
        readonly Gateway gateway;
        /// <summary>
        /// The field initializer runs before the constructor, so the gateway and every client from
        /// Client share this port.
        /// </summary>
        readonly int port = Ports.Free();

        public ClearentClientTests()
        {
            gateway = new Gateway(port, new Card());
            gateway.Start();
        }

        public void Dispose()
        {
            gateway.Stop();
        }

        /// <summary>
        /// Each call gives a fresh client, so values left on one client never leak into a request
        /// made with another.
        /// </summary>
        LorviRioClient Client(string apiKey = "key", bool tipOnDevice = false, bool useMsr = false)
        {
            var c = new LorviRioClient { Headless = true };
            c.SetConfig(new JObject { ["ApiKey"] = apiKey, ["GatewayUri"] = "http://127.0.0.1:" + port, ["TipOnDevice"] = tipOnDevice, ["UseMSR"] = useMsr }.ToString());
            return c;
        }

        /// <summary>
        /// A separate client issues the token, so the caller's client keeps the state the test set
        /// on it.
        /// </summary>
        string TerminalToken()
        {
            var c = Client();
            return c.VaultAdd();
        }

        [Fact]
        public void TerminalSaleIsApprovedWithTheTerminalCardAndToken()
        {
            var c = Client();
            c.PurchaseAmount = 12.50M;
            c.Receipt = "INV1";
            c.Tokenize = true;
            c.Sale();
            Assert.True(c.Approved);
            Assert.Equal("000", c.ResultCode);
            Assert.Equal("XXXXXXXXXXXX1111", c.MaskedCardNumber);
            Assert.Equal("DOE, JANE", c.CardHolder);
            Assert.Equal("VISA", c.CardType);
            // The gateway builds a token id from "1", an 11-digit counter and the card's last four
            // digits, so the first token in a fresh gateway is 1, then 00000000001, then 1111.
            Assert.EndsWith("11111230", c.CardToken);
            // The stub copies the request's invoice into payload.transaction.invoice, so this
            // proves Receipt was sent as the invoice.
            Assert.Equal("INV1", (string)JObject.Parse(c.ProcessorResponse)["payload"]["transaction"]["invoice"]);
        }

        [Fact]
        public void TokenSaleUsesTheIssuedTokenAndRefusesAnEmptyOrUnknownOne()
        {
            var c = Client();
            c.UseCardToken = true;
            c.CardToken = TerminalToken();
            c.PurchaseAmount = 5M;
            c.Sale();
            Assert.True(c.Approved);
            Assert.Equal("TOKEN", (string)JObject.Parse(c.ProcessorResponse)["payload"]["transaction"]["entry-method"]);

            c = Client();
            c.UseCardToken = true;
            c.CardToken = "";
            // An empty token fails with error 999 here, unlike the gateway's 400 "Unknown token";
            // Sale returns an empty string while Auth and Credit return ERROR.
            Assert.Equal("", c.Sale());
            Assert.Equal("999", c.ErrorCode);
            Assert.Equal("ERROR", c.Auth());
            Assert.Equal("ERROR", c.Credit());

            // This token was never issued, so the gateway's tokens lookup fails and FromToken's
            // "Unknown token" message reaches ErrorMsg.
            c.CardToken = "99999999999911111230";
            c.PurchaseAmount = 5M;
            c.Sale();
            Assert.False(c.Approved);
            Assert.Contains("Unknown token", c.ErrorMsg);
        }

        [Fact]
        public void AuthThenCaptureOfItsId()
        {
            var c = Client();
            c.PurchaseAmount = 20M;
            c.Auth();
            Assert.True(c.Approved);
            var capture = Client();
            capture.ReferenceCardTranId = c.CardTranId;
            // A capture with a positive amount keeps that amount, so 22 is stored rather than the
            // authorized 20; a zero or unreadable amount would fall back to the authorization's
            // 20.
            capture.PurchaseAmount = 22M;
            capture.Capture();
            Assert.True(capture.Approved);
            Assert.Equal(22M, (decimal)JObject.Parse(capture.ProcessorResponse)["payload"]["transaction"]["amount"]);

            // Id 1 is below the gateway's first id of 5000, so the lookup fails with 400 Unknown
            // transaction id.
            capture.ReferenceCardTranId = "1";
            capture.Capture();
            Assert.False(capture.Approved);
        }

        [Fact]
        public void VoidIsApprovedWith036OnceAndLeavesTheBatch()
        {
            var c = Client();
            c.PurchaseAmount = 9M;
            c.Sale();
            var v = Client();
            v.ReferenceCardTranId = c.CardTranId;
            v.Void();
            Assert.True(v.Approved);
            Assert.Equal("036", v.ResultCode);
            // The gateway marks the original "voided" on the first void, so a second void of the
            // same id gets a 400.
            v.Void();
            Assert.False(v.Approved);
            // The batch skips the voided sale, and the VOID record was created with InOpenBatch
            // false, so sales-count is 0.
            var b = Client();
            b.GetOpenBatch();
            Assert.Equal(0, (int)JObject.Parse(b.ProcessorResponse)["payload"]["batch"]["sales-count"]);
        }

        [Fact]
        public void RefundAtTheTerminalIsApprovedAndNeverTokenized()
        {
            var c = Client();
            c.PurchaseAmount = 4M;
            c.Tokenize = true;
            c.Credit();
            Assert.True(c.Approved);
            var response = JObject.Parse(c.ProcessorResponse);
            Assert.Equal("REFUND", (string)response["payload"]["transaction"]["type"]);
            // The gateway adds tokenResponse whenever create-token is "true", so its absence shows
            // the credit went out without that flag although Tokenize is set.
            Assert.Null(response["payload"]["tokenResponse"]);
        }

        [Fact]
        public void TipAdjustSetsTheTipReadBackAsCounterTip()
        {
            var c = Client();
            c.PurchaseAmount = 30M;
            c.Sale();
            var a = Client(tipOnDevice: true);
            a.ReferenceCardTranId = c.CardTranId;
            // The gateway keeps a tip only from a request's tip-amount; on the adjust route a
            // negative or unreadable value is refused with 400.
            a.GratuityAmount = 4.5M;
            a.Adjust();
            Assert.True(a.Approved);
            Assert.Equal(4.5M, a.CounterTip);
        }

        [Fact]
        public void VaultAddIssuesATokenThatVaultDeleteRemoves()
        {
            var c = Client();
            string token = c.VaultAdd();
            Assert.True(c.Approved);
            Assert.Equal(token, c.CardToken);
            Assert.EndsWith("1230", token);
            c.VaultDelete();
            Assert.True(c.Approved);
            c.CardToken = token;
            // The first delete removed the token from the gateway's dictionary, so the second gets
            // 404, which the client reports as ErrorCode.
            c.VaultDelete();
            Assert.False(c.Approved);
            Assert.Equal("404", c.ErrorCode);
        }

        [Fact]
        public void OpenBatchSumsSalesLessRefundsAndCloseBatchEmptiesIt()
        {
            var s = Client();
            s.PurchaseAmount = 10M;
            s.GratuityAmount = 2M;
            s.Sale();
            var r = Client();
            r.PurchaseAmount = 3M;
            r.Credit();
            var b = Client();
            b.GetOpenBatch();
            Assert.True(b.Approved);
            var batch = JObject.Parse(b.ProcessorResponse)["payload"]["batch"];
            // Each entry counts amount plus tip-amount: the sale gives 10 + 2 = 12, the refund 3,
            // and the net is 12 - 3 = 9.
            Assert.Equal(9M, (decimal)batch["net-amount"]);

            var close = Client();
            close.CloseOpenBatch();
            Assert.True(close.Approved);
            Assert.Equal("CLOSED", (string)JObject.Parse(close.ProcessorResponse)["payload"]["batch"]["status"]);
            // Closing cleared InOpenBatch on every stored transaction and raised the batch id, so
            // the new open batch has no entries and a net of 0.
            b.GetOpenBatch();
            Assert.Equal(0M, (decimal)JObject.Parse(b.ProcessorResponse)["payload"]["batch"]["net-amount"]);
        }

        [Fact]
        public void OneClientJudgesEachCallByItsOwnRules()
        {
            var c = Client();
            c.PurchaseAmount = 6M;
            c.Sale();
            Assert.True(c.Approved);
            c.GetOpenBatch();
            Assert.True(c.Approved);
            // After a sale and a batch read on the same client, the token must still come from
            // this call's tokenResponse, ending in the default card's digits.
            string token = c.VaultAdd();
            Assert.True(c.Approved);
            Assert.Equal(c.CardToken, token);
            Assert.EndsWith("11111230", token);
        }

        [Fact]
        public void SearchFindsTheInvoicesTransaction()
        {
            var s = Client();
            s.PurchaseAmount = 1M;
            s.Receipt = "INV1";
            s.Sale();
            s.Receipt = "INV2";
            s.Sale();
            var c = Client();
            // The gateway matches invoice exactly and keeps transactions created between
            // start-date and end-date plus 59 seconds. Both sales here are recent, so only the
            // invoice filter separates INV1 from INV2.
            c.TransactionSearch("INV1");
            Assert.True(c.Approved);
            var found = (JArray)JObject.Parse(c.ProcessorResponse)["payload"]["transactions"]["transaction"];
            Assert.Equal("INV1", (string)Assert.Single(found)["invoice"]);
        }

        static string Jwt(string payload)
        {
            // Base64url strips the '=' padding, and the gateway adds it back with (4 - length % 4)
            // % 4 characters: a 10-character part gets 2. The gateway checks only that there are
            // three parts and that the middle one decodes to JSON, so the third part can be any
            // text.
            Func<string, string> b64 = t => Convert.ToBase64String(Encoding.UTF8.GetBytes(t)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return b64("{\"alg\":\"HS256\"}") + "." + b64(payload) + ".c2ln";
        }

        [Fact]
        public async System.Threading.Tasks.Task HppValidateReadsTheJwtPayloadAndRefusesAMalformedOne()
        {
            var c = Client();
            // A JWT body does not start with '{', so the gateway skips JSON parsing and decodes
            // the raw body, returning the payload with its own payloadType.
            await c.HppValidate(Jwt("{\"payloadType\":\"transaction\",\"transaction\":{\"id\":\"77\",\"result-code\":\"000\",\"display-message\":\"Approved\",\"card\":\"XXXX4242\"}}"), "pub", "shop");
            Assert.True(c.Approved);
            Assert.Equal("77", c.CardTranId);
            Assert.Equal("XXXX4242", c.MaskedCardNumber);

            // With no dots the text splits into one part, so the gateway throws its "A JWT has
            // three parts." FormatException and answers 400 "Malformed JWT: ...".
            await c.HppValidate("not-a-jwt", "pub", "shop");
            Assert.False(c.Approved);
            Assert.Contains("Malformed JWT", c.ErrorMsg);
        }

        [Fact]
        public void StatusWindowRunsOnItsOwnLoopForEachRequest()
        {
            var c = Client();
            // Headless is switched off only after Client has run SetConfig, so this client differs
            // from the others only in this flag.
            c.Headless = false;
            c.PurchaseAmount = 2M;
            var window = new StatusForm(c);
            Assert.Contains("card terminal", window.Message.Text);
            c.Sale();
            Assert.True(c.Approved);
            c.ReferenceCardTranId = c.CardTranId;
            c.Void();
            Assert.True(c.Approved);
            Assert.DoesNotContain("card terminal", new StatusForm(c).Message.Text);
        }

        [Fact]
        public void SwipeWindowSendsTheTrackOrCancels()
        {
            var c = Client(useMsr: true);
            c.PurchaseAmount = 5M;
            Action<MsrForm> swipe = f =>
            {
                // The gateway takes the number from the third character to the first '^'
                // (5555555555554444), the name SMITH/ANN, and the expiry 0728 by swapping the
                // first four digits, 2807, of the last part. The number must also pass the Luhn
                // check.
                f.Swipe.Text = "%B5555555555554444^SMITH/ANN^2807101?";
                Dialogs.Press(f.Swipe, System.Windows.Forms.Keys.Enter);
            };
            var answer = Dialogs.Answer(swipe);
            c.Sale();
            answer.Join();
            Assert.True(c.Approved);
            Assert.Equal("XXXXXXXXXXXX4444", c.MaskedCardNumber);
            Assert.Equal("SWIPE", (string)JObject.Parse(c.ProcessorResponse)["payload"]["transaction"]["entry-method"]);

            c = Client(useMsr: true);
            answer = Dialogs.Answer(swipe);
            string token = c.VaultAdd();
            answer.Join();
            Assert.True(c.Approved);
            // The token ends with the swiped card's last four digits, 4444, followed by the 0728
            // expiry derived from the track.
            Assert.EndsWith("44440728", token);

            // Here the window is closed with its cancel button instead of a swipe, and the client
            // gives error 999.
            var cancel = Dialogs.Answer<MsrForm>(f => f.CancelButton.PerformClick());
            c.Auth();
            cancel.Join();
            Assert.Equal("999", c.ErrorCode);
            Assert.Equal("Transaction cancelled by user.", c.ErrorMsg);
        }

        [Fact]
        public void MissingApiKeyIsRefused()
        {
            // The gateway checks api-key after parsing the body but before routing, so a request
            // with an empty key gets 401, which becomes ErrorCode.
            var c = Client(apiKey: "");
            c.PurchaseAmount = 1M;
            c.Sale();
            Assert.False(c.Approved);
            Assert.Equal("401", c.ErrorCode);
        }

        /// <summary>
        /// Answers every request with status 502 and an HTML body, so the client gets a reply it
        /// cannot read as JSON.
        /// </summary>
        class HtmlErrorPage : HttpStandIn
        {
            public HtmlErrorPage(int port) : base(port) { }
            protected override string ContentType { get { return "text/html"; } }
            protected override string Handle(System.Net.HttpListenerRequest request, string body, ref int status)
            {
                status = 502;
                return "<html><body>Bad Gateway</body></html>";
            }
        }

        [Fact]
        public void UnreachableGatewayOrAPageThatIsNotJsonGivesError999()
        {
            var c = Client();
            c.PurchaseAmount = 1M;
            // For a non-void approval, Sale returns the gateway's display-message, which confirms
            // the first config works before it is swapped.
            Assert.Equal("Transaction approved", c.Sale());
            // Nothing listens on a newly freed port, so the request cannot connect.
            c.SetConfig("{\"ApiKey\":\"k\",\"GatewayUri\":\"http://127.0.0.1:" + Ports.Free() + "\"}");
            Assert.Equal("", c.Sale());
            Assert.False(c.Approved);
            Assert.Equal("999", c.ErrorCode);

            int htmlPort = Ports.Free();
            var page = new HtmlErrorPage(htmlPort);
            page.Start();
            try
            {
                c.SetConfig("{\"ApiKey\":\"k\",\"GatewayUri\":\"http://127.0.0.1:" + htmlPort + "\"}");
                // Clearing ErrorCode ensures the 999 asserted below comes from the HTML reply and
                // not from the earlier failed connection.
                c.ErrorCode = "";
                // Any non-empty token will do, because the HTML page answers every request the
                // same way.
                c.CardToken = "12345678901234561225";
                Assert.Equal("", c.VaultDelete());
                Assert.False(c.Approved);
                Assert.Equal("999", c.ErrorCode);
            }
            finally
            {
                // Stopping the page in finally frees its port and ends its thread even when an
                // assert fails.
                page.Stop();
            }
        }
    }
}
