/*
 * Runs LorviRioClient's Point integration against a StandIns Terminal that listens on a free
 * loopback port, is created per test and is stopped in Dispose. Paired opens a device from a
 * config with no MacLabel or Mac, and the JSON string OpenDevice returns is the config a caller
 * keeps and feeds back in to resume the pairing. Tests reopen with that string, or alter its
 * Counter or MacLabel, to check how the client resumes or pairs again. Transaction tests set
 * TransactionType and amounts on the client, call ProcessTransaction and read Approved, ResultCode
 * and the card fields.
 */
using System;
using System.IO;
using LorviRio.Point;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace LorviRio.Tests
{
    public class PointClientTests : IDisposable
    {
        readonly Terminal terminal;
        /// <summary>
        /// Ports.Free only checks that the port is unused at that moment; the Terminal then binds
        /// it in the constructor.
        /// </summary>
        readonly int port = Ports.Free();

        public PointClientTests()
        {
            terminal = new Terminal(port, new Card());
            terminal.Start();
        }

        public void Dispose()
        {
            terminal.Stop();
        }

        string NewConfig(string address = "127.0.0.1")
        {
            // An empty MacLabel and Mac with Counter 0 describe a terminal not yet paired. The
            // address is a parameter so tests can pass an empty or unresolvable one.
            return new JObject { ["Address"] = address, ["Port"] = port, ["MacLabel"] = "", ["Mac"] = "", ["Counter"] = 0 }.ToString();
        }

        /// <summary>Pairs once and gives back the client and the config a POS would store.</summary>
        LorviRioClient Paired(out string config)
        {
            var c = new LorviRioClient();
            config = c.OpenDevice(NewConfig());
            Assert.True(c.DeviceConnected);
            return c;
        }

        [Fact]
        public void OpenDevicePairsANewTerminalAndReturnsTheConfigToStore()
        {
            string config;
            Paired(out config);
            var stored = JObject.Parse(config);
            // The first pairing is expected to yield label P_1, a key that decodes from base64 to
            // 16 bytes, and a counter still at 0.
            Assert.Equal("P_1", (string)stored["MacLabel"]);
            Assert.Equal(16, Convert.FromBase64String((string)stored["Mac"]).Length);
            Assert.Equal(0, (int)stored["Counter"]);
        }

        [Fact]
        public void OpenDeviceWithASavedPairingTestsTheMac()
        {
            string config;
            Paired(out config);
            var c = new LorviRioClient();
            // Reopening with the saved pairing keeps label P_1 and raises Counter from 0 to 1
            // instead of pairing again. DeviceRegister then pairs anew and returns a config
            // labelled P_2, after which verification still succeeds.
            config = c.OpenDevice(config);
            Assert.True(c.DeviceConnected);
            Assert.Equal("-1", c.ResultCode);
            Assert.Equal("P_1", (string)JObject.Parse(config)["MacLabel"]);
            Assert.Equal(1, (int)JObject.Parse(config)["Counter"]);
            Assert.True(c.DeviceVerify());
            Assert.Equal("P_2", (string)JObject.Parse(c.DeviceRegister("4321"))["MacLabel"]);
            Assert.True(c.DeviceVerify());
        }

        [Fact]
        public void StaleCounterIsRecoveredThroughGetCounter()
        {
            string config;
            Paired(out config);
            // Three reopens move the stored counter past 1, so setting it back to 1 makes it
            // stale. The expected 5 shows the client recovered the terminal's counter and carried
            // on instead of failing.
            for (int i = 0; i < 3; i++)
                config = new LorviRioClient().OpenDevice(config);
            var stale = JObject.Parse(config);
            stale["Counter"] = 1;
            var c = new LorviRioClient();
            config = c.OpenDevice(stale.ToString());
            Assert.True(c.DeviceConnected);
            Assert.Equal(5, (int)JObject.Parse(config)["Counter"]);
        }

        [Fact]
        public void UnknownMacLabelPairsAgain()
        {
            string config;
            Paired(out config);
            var unknown = JObject.Parse(config);
            // P_99 was never issued by this terminal, so the client is expected to pair again and
            // receive the next label, P_2.
            unknown["MacLabel"] = "P_99";
            var c = new LorviRioClient();
            config = c.OpenDevice(unknown.ToString());
            Assert.True(c.DeviceConnected);
            Assert.Equal("P_2", (string)JObject.Parse(config)["MacLabel"]);
        }

        [Fact]
        public void SessionLeftOpenIsFinishedBeforeTheNextRequest()
        {
            string config;
            var c = Paired(out config);
            c.TransactionType = 1;
            c.PurchaseAmount = 1M;
            // A second PointClient on the same client opens a session that is left open after the
            // sale. Reopening with the serialized Config must still connect, so that session has
            // to be finished before the next request.
            var open = new PointClient(c);
            Assert.True(open.Start());
            c.ProcessTransaction();
            Assert.True(c.Approved);
            open.Start();
            var again = new LorviRioClient();
            // The config returned by the inner OpenDevice is handed straight to a new client.
            again.OpenDevice(c.OpenDevice(Newtonsoft.Json.JsonConvert.SerializeObject(c.Config)));
            Assert.True(again.DeviceConnected);
        }

        [Fact]
        public void NoAddressOrUnreachableTerminalLeavesTheDeviceDisconnected()
        {
            var c = new LorviRioClient();
            // With an empty address, OpenDevice returns the config unchanged and only sets the
            // message.
            Assert.Equal(NewConfig(""), c.OpenDevice(NewConfig("")));
            Assert.Equal("No device address defined", c.ResultText);
            Assert.False(c.DeviceConnected);

            // An unresolvable host, and later a stopped terminal, both give ResultCode 0 and no
            // connection. The stopped case also returns the config exactly as it was passed in.
            c.OpenDevice(NewConfig("no-such-address"));
            Assert.False(c.DeviceConnected);
            Assert.Equal("0", c.ResultCode);

            string config;
            Paired(out config);
            terminal.Stop();
            Assert.Equal(config, c.OpenDevice(config));
            Assert.False(c.DeviceConnected);
            Assert.Equal("0", c.ResultCode);
        }

        [Fact]
        public void SaleThenVoidAtTheTerminal()
        {
            string config;
            var c = Paired(out config);
            c.TransactionType = (int)PointTransactionTypes.Sale;
            c.PurchaseAmount = 12.5M;
            c.GratuityAmount = 2M;
            c.ProcessTransaction();
            Assert.True(c.Approved);
            // The card details come back from the terminal, and the 2 sent as GratuityAmount is
            // read back as CounterTip.
            Assert.Equal("4", c.ResultCode);
            Assert.Equal("XXXXXXXXXXXX1111", c.MaskedCardNumber);
            Assert.Equal("1230", c.CardExp);
            Assert.Equal("VISA", c.CardType);
            Assert.Equal("JANE DOE", c.CardHolder);
            Assert.Equal("Chip", c.CardEntryMethod);
            Assert.Equal(2M, c.CounterTip);

            c.TransactionType = (int)PointTransactionTypes.VoidSale;
            c.ProcessTransaction();
            Assert.True(c.Approved);
            Assert.Equal("7", c.ResultCode);
            // Voiding the same sale a second time is expected to be declined.
            c.ProcessTransaction();
            Assert.False(c.Approved);
        }

        [Fact]
        public void TipIsSentAndReadWithAPointWhateverTheCulture()
        {
            string config;
            var c = Paired(out config);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under a culture whose decimal separator is a comma, CounterTip must still equal 2.
            // The finally restores the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                c.TransactionType = (int)PointTransactionTypes.Sale;
                c.PurchaseAmount = 12.5M;
                c.GratuityAmount = 2M;
                c.ProcessTransaction();
                Assert.True(c.Approved);
                Assert.Equal(2M, c.CounterTip);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CreditIsApproved()
        {
            string config;
            var c = Paired(out config);
            c.TransactionType = (int)PointTransactionTypes.Credit;
            c.PaymentType = "CREDIT";
            c.PurchaseAmount = 3M;
            // ProcessTransaction returns the result text, here CREDIT APPROVED.
            Assert.Equal("CREDIT APPROVED", c.ProcessTransaction());
            Assert.True(c.Approved);
            Assert.Equal("4", c.ResultCode);
        }

        [Fact]
        public void AuthorizeThenAddTipCompletesTheAuthorizationOnce()
        {
            string config;
            var c = Paired(out config);
            c.TransactionType = (int)PointTransactionTypes.Authorize;
            c.PurchaseAmount = 20M;
            c.ProcessTransaction();
            Assert.True(c.Approved);
            // The authorization gives ResultCode 5, and AddTip then completes it with the tip,
            // giving 4 and CounterTip 3.
            Assert.Equal("5", c.ResultCode);

            c.TransactionType = (int)PointTransactionTypes.AddTip;
            c.GratuityAmount = 3M;
            c.ProcessTransaction();
            Assert.True(c.Approved);
            Assert.Equal("4", c.ResultCode);
            Assert.Equal(3M, c.CounterTip);
            // A raw type number 93, not one of the named types used here, is expected not to be
            // approved.
            c.TransactionType = 93;
            c.ProcessTransaction();
            Assert.False(c.Approved);
        }

        [Fact]
        public void NotConnectedSendsNothing()
        {
            var c = new LorviRioClient();
            c.OpenDevice(NewConfig(""));
            c.TransactionType = 1;
            // With no address, the transaction is refused with the same message OpenDevice set.
            Assert.Equal("No device address defined", c.ProcessTransaction());
            Assert.False(c.Approved);
        }

        [Fact]
        public void GenerateSignatureFileWritesTheTerminalsImage()
        {
            string config;
            var c = Paired(out config);
            c.TransactionType = 1;
            c.PurchaseAmount = 1M;
            c.ProcessTransaction();
            // The signature captured during the sale is written to a temp file, then read back as
            // an image that must be 60 pixels wide.
            string file = Path.GetTempFileName();
            Assert.True(c.GenerateSignatureFile(file));
            using (var image = System.Drawing.Image.FromFile(file))
                Assert.Equal(60, image.Width);
        }

        [Fact]
        public void CancelAtTheTerminalOffersManualEntryAndAlwaysPromptAsksFirst()
        {
            string config;
            var c = Paired(out config);
            // A cancel at the terminal makes the client show PromptForManualEntry. The answering
            // thread starts first because the dialog appears during ProcessTransaction, and Join
            // waits until it has clicked Yes.
            terminal.CancelAtNextPrompt = true;
            c.TransactionType = 1;
            c.PurchaseAmount = 6M;
            var answer = Dialogs.Answer<PromptForManualEntry>(p => p.Yes.PerformClick());
            c.ProcessTransaction();
            answer.Join();
            Assert.True(c.Approved);
            Assert.Equal("Keyed", c.CardEntryMethod);

            // With AlwaysPrompt and PromptForCard off, PromptForEntryMethod is expected before any
            // card read, and choosing Keyed gives a keyed entry.
            c.ManualEntryLevel = ManualEntryLevel.AlwaysPrompt;
            c.PromptForCard = false;
            answer = Dialogs.Answer<PromptForEntryMethod>(p => p.Keyed.PerformClick());
            c.ProcessTransaction();
            answer.Join();
            Assert.Equal("Keyed", c.CardEntryMethod);
        }
    }
}
