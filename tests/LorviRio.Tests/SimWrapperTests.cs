/*
 * Drives SIMWrapper against a StandIns Engine that listens over HTTP on a free loopback port, is
 * created per test and is stopped in Dispose. Wrapper points a new wrapper at that engine, clears
 * its properties and sets the action, card, expiry 1230 and amount. Each test then adjusts fields,
 * calls Process and reads the Get properties. Process returns true for declines as well as
 * approvals, and false when the engine is unreachable or the action is unknown, with ErrorCode and
 * ErrorDescription set.
 */
using System;
using System.IO;
using StandIns;
using Xunit;

namespace LorviRio.Tests
{
    public class SimWrapperTests : IDisposable
    {
        readonly Engine engine;
        readonly int port = Ports.Free();

        public SimWrapperTests()
        {
            engine = new Engine(port);
            engine.Start();
        }

        public void Dispose()
        {
            engine.Stop();
        }

        SIMWrapper.SIMWrapper Wrapper(int action, string card, string amount)
        {
            var w = new SIMWrapper.SIMWrapper { URL = "http://127.0.0.1:" + port + "/", Timeout = 5, UserID = "clerk", ClientID = "100" };
            w.ClearProps();
            w.Action = action;
            w.Card = card;
            w.ExpDate = "1230";
            w.Amount = amount;
            return w;
        }

        [Fact]
        public void SaleIsApprovedWithTroutDAuthCodeAvsAndCvv2()
        {
            var w = Wrapper(1, "4111111111111111", "12.50");
            w.Street = "1 Main St";
            w.Zip = "12345";
            w.CVV2 = "123";
            Assert.True(w.Process());
            Assert.Equal("APPROVED", w.GetResult);
            // With street, zip and CVV2 sent, AVS is expected to be Y and CVV2 M, along with a
            // six-character auth code and a non-empty TroutD.
            Assert.Equal(6, w.GetAuthCode.Length);
            Assert.NotEqual("", w.GetTroutD);
            Assert.Equal("Y", w.GetAVS);
            Assert.Equal("M", w.GetCVV2);
            Assert.Equal(0, w.ErrorCode);
        }

        [Theory]
        [InlineData("4111111111111112", "1230", "1.00", "Invalid card number")]
        [InlineData("4111111111111111", "0120", "1.00", "expired")]
        [InlineData("4111111111111111", "1230", "0.00", "above zero")]
        public void BadCardExpiryOrAmountIsDeclinedSayingWhy(string card, string exp, string amount, string why)
        {
            // Action 4 is used here. Each row's reason must appear in the response text, with AVS
            // N and CVV2 P.
            var w = Wrapper(4, card, amount);
            w.ExpDate = exp;
            Assert.True(w.Process());
            Assert.Equal("DECLINED", w.GetResult);
            Assert.Contains(why, w.GetResponseText);
            Assert.Equal("N", w.GetAVS);
            Assert.Equal("P", w.GetCVV2);
        }

        [Fact]
        public void VoidTakesOnlyAnApprovedTroutDOnce()
        {
            var w = Wrapper(1, "5500000000000004", "20.00");
            w.Process();
            string troutD = w.GetTroutD;
            // ClearProps empties the sale's fields, so the void (action 3) carries only the action
            // and the TroutD.
            w.ClearProps();
            w.Action = 3;
            w.TroutD = troutD;
            Assert.True(w.Process());
            Assert.Equal("APPROVED", w.GetResult);
            // Sending the same void again is declined, so a TroutD can be voided only once.
            Assert.True(w.Process());
            Assert.Equal("DECLINED", w.GetResult);
        }

        [Fact]
        public void CompletionNeedsAnApprovedPreAuth()
        {
            var w = Wrapper(1, "4012888888881881", "8.00");
            w.Process();
            w.Action = 5;
            w.TroutD = w.GetTroutD;
            // A completion (action 5) on a sale's TroutD is declined, while one on an action 4
            // TroutD below is approved.
            w.Process();
            Assert.Equal("DECLINED", w.GetResult);
            w = Wrapper(4, "4012888888881881", "9.00");
            w.Process();
            w.Action = 5;
            w.TroutD = w.GetTroutD;
            w.Process();
            Assert.Equal("APPROVED", w.GetResult);
        }

        [Fact]
        public void SameCardAndAmountIsDuplicateUnlessForced()
        {
            // The first sale with this card and amount goes through. An identical second one is
            // flagged IsDuplicate and declined until ForceFlag is the string TRUE.
            Wrapper(1, "6011111111111117", "7.00").Process();
            var w = Wrapper(1, "6011111111111117", "7.00");
            w.Process();
            Assert.True(w.IsDuplicate);
            Assert.Equal("DECLINED", w.GetResult);
            w.ForceFlag = "TRUE";
            w.Process();
            Assert.False(w.IsDuplicate);
            Assert.Equal("APPROVED", w.GetResult);
        }

        [Fact]
        public void SwipedTrackGivesCardAndExpiry()
        {
            var w = Wrapper(1, "", "3.00");
            // Card and expiry are empty, so the engine must take both from the track.
            w.ExpDate = "";
            w.Track = "%B378282246310005^DOE/JOHN^3012101?";
            w.Process();
            Assert.Equal("APPROVED", w.GetResult);
        }

        [Fact]
        public void EngineDownReturnsFalseWithErrorCodeAndDescription()
        {
            var w = Wrapper(1, "4111111111111111", "1.00");
            // A second free port has no listener, so the request cannot reach the engine.
            w.URL = "http://127.0.0.1:" + Ports.Free() + "/";
            Assert.False(w.Process());
            Assert.NotEqual(0, w.ErrorCode);
            Assert.Contains("not reached", w.ErrorDescription);
        }

        [Fact]
        public void ActionNamingNoCommandIsWrapperError99AndLogged()
        {
            // The log is deleted first so that the text checked afterwards comes from this run,
            // where action 42 names no command and gives error 99.
            File.Delete("simwrapper.log");
            var w = Wrapper(42, "4111111111111111", "1.00");
            Assert.False(w.Process());
            Assert.Equal(99, w.ErrorCode);
            Assert.Contains("LorviRio integration", w.ErrorDescription);
            Assert.Contains("names no command", File.ReadAllText("simwrapper.log"));
        }
    }
}
