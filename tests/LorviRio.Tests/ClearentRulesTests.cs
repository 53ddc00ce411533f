/*
 * Tests the Clearent response and request rules of LorviRioClient with no terminal or server.
 * Literal JSON responses are deserialized into Result with Json.NET and passed to
 * ClearentParsers.ParseResult, and the outcome is read back from the client's properties.
 * Request.LoadValues is checked through the fields it fills from a client. Several tests reuse one
 * client across calls, so later assertions depend on state left by earlier ParseResult or
 * SetConfig calls.
 */
using System;
using LorviRio.Clearent;
using LorviRio.Clearent.Structures;
using Newtonsoft.Json;
using Xunit;

namespace LorviRio.Tests
{
    public class ClearentRulesTests
    {
        static Result Parse(string json)
        {
            return JsonConvert.DeserializeObject<Result>(json);
        }

        [Fact]
        public void ParseResultClearsApprovalOnAnotherResultCodeOrAMissingTransaction()
        {
            // The approval code is set to 036, so a 000 result is not taken as approval even
            // though its message reads Approved, but the code and text still reach ErrorCode and
            // ErrorMsg.
            var c = new LorviRioClient { successfulTransactionResult = "036" };
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"payload\":{\"transaction\":{\"result-code\":\"000\",\"display-message\":\"Approved\"}}}"));
            Assert.False(c.Approved);
            Assert.Equal("000", c.ErrorCode);
            Assert.Equal("Approved", c.ErrorMsg);

            // With requiresTransactionPayload on, a 200 response whose payload has no transaction
            // must leave Approved false.
            c.requiresTransactionPayload = true;
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"payload\":{}}"));
            Assert.False(c.Approved);

            // A 400 response carries its reason under payload.error, and its error-message and
            // result-code are expected in ResultText and ResultCode.
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"400\",\"payload\":{\"error\":{\"result-code\":\"12\",\"error-message\":\"Bad\"}}}"));
            Assert.Equal("Bad", c.ResultText);
            Assert.Equal("12", c.ResultCode);
        }

        [Fact]
        public void ParseTokenJoinsIdAndExpiryAndKeepsTheTransactionsMaskedNumber()
        {
            var c = new LorviRioClient();
            // The token is token-id followed by exp-date (1234567890123456 + 1225). The masked
            // number is twelve X plus the token-id's last four digits, and CardHolder is the last
            // name, a comma and a space.
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"payload\":{\"tokenResponse\":{\"token-id\":\"1234567890123456\",\"exp-date\":\"1225\",\"customer-last-name\":\"Smith\"}}}"));
            Assert.True(c.Approved);
            Assert.Equal("12345678901234561225", c.CardToken);
            Assert.Equal("XXXXXXXXXXXX3456", c.MaskedCardNumber);
            Assert.Equal("Smith, ", c.CardHolder);

            c = new LorviRioClient();
            // When a transaction sits beside the token response, its card field is expected as the
            // masked number instead of one built from token-id.
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"payload\":{\"transaction\":{\"card\":\"XXXX9999\"},\"tokenResponse\":{\"token-id\":\"1234567890123456\",\"exp-date\":\"1225\"}}}"));
            Assert.Equal("XXXX9999", c.MaskedCardNumber);
        }

        [Fact]
        public void TokenFromLinksTakesTheExpiryFromTheTransactionOrTheSwipe()
        {
            var c = new LorviRioClient();
            // The links entry with rel token gives the id, and the transaction gives the expiry,
            // so 555 + 0130 makes 5550130.
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"links\":[{\"rel\":\"token\",\"id\":\"555\"}],\"payload\":{\"transaction\":{\"exp-date\":\"0130\",\"card-type\":\"VISA\"}}}"));
            Assert.Equal("5550130", c.CardToken);
            Assert.Equal("VISA", c.CardType);
            // With no transaction, the expiry comes from the swipe instead. The four characters
            // after the last caret, 2807, are swapped to 0728, giving 5550728.
            c.EncryptedTrackData = "%B5555555555554444^DOE/JOHN^2807101?";
            ClearentParsers.ParseResult(c, Parse("{\"code\":\"200\",\"links\":[{\"rel\":\"token\",\"id\":\"555\"}],\"payload\":{}}"));
            Assert.Equal("5550728", c.CardToken);
            Assert.Equal("MASTERCARD", c.CardType);
        }

        [Fact]
        public void LoadValuesSendsTipTokenAndSwipeAsTheRulesSay()
        {
            // The trimmed token is split so that its last four characters become ExpDate and the
            // rest the card: " abc1225 " gives abc and 1225. CreateToken stays null and the key is
            // absent from the JSON.
            var c = new LorviRioClient { PurchaseAmount = 12.5M, GratuityAmount = 2M, UseCardToken = true, CardToken = " abc1225 " };
            var r = new Request();
            r.LoadValues(c);
            Assert.Equal("12.50", r.Amount);
            Assert.Equal("2.00", r.TipAmount);
            Assert.Equal("abc", r.Card);
            Assert.Equal("1225", r.ExpDate);
            Assert.Null(r.CreateToken);
            Assert.DoesNotContain("create-token", r.GetJson());

            // UseCardToken is still set from above, yet the expiry is expected from the swipe.
            // TipOnDevice leaves TipAmount unset, and Tokenize sends create-token as the string
            // true.
            c.SetConfig("{\"TipOnDevice\":true,\"UseMSR\":true}");
            c.Tokenize = true;
            c.EncryptedTrackData = "%B5555555555554444^DOE/JOHN^2807101?";
            r = new Request();
            r.LoadValues(c);
            Assert.Null(r.TipAmount);
            Assert.Equal("true", r.CreateToken);
            Assert.Equal("0728", r.ExpDate);
            Assert.Equal("MASTERCARD", r.CardType);
            Assert.Equal("MAGTEK", r.TrackFormat);

            // A track in the ;...= form has no caret, so the expected expiry is empty and the card
            // type invalid.
            c.EncryptedTrackData = ";5555555555554444=2807101?";
            r = new Request();
            r.LoadValues(c);
            Assert.Equal("", r.ExpDate);
            Assert.Equal("invalid", r.CardType);
        }

        [Fact]
        public void AmountsAreSentWithAPointWhateverTheCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so 12.50 here shows the amount is not formatted
            // with the thread culture. The finally restores the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var r = new Request();
                r.LoadValues(new LorviRioClient { PurchaseAmount = 12.5M, GratuityAmount = 2M });
                Assert.Equal("12.50", r.Amount);
                Assert.Equal("2.00", r.TipAmount);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GetCardTypeMatchesTheWholeNumberAfterTheFirstTwoCharacters()
        {
            var r = new Request();
            Assert.Equal("VISA", r.GetCardType("%B4111111111111111^X^"));
            Assert.Equal("AMERICAN EXPRESS", r.GetCardType("%B378282246310005^X^"));
            Assert.Equal("DISCOVER", r.GetCardType("%B6011111111111117^X^"));
            // Only 41111 follows %B here, so although it starts with 4 like the VISA above, it is
            // expected to be invalid.
            Assert.Equal("invalid", r.GetCardType("%B41111^X^"));
        }

        [Fact]
        public void ParseExpDateSwapsTheFourCharactersAfterTheLastCaret()
        {
            var r = new Request();
            Assert.Equal("1225", r.ParseExpDate("%B4111^DOE^2512101?"));
            // 2512 after the last caret becomes 1225. With only two characters after the caret,
            // the result is empty rather than partial.
            Assert.Equal("", r.ParseExpDate("%B4111^DOE^25"));
        }
    }
}
