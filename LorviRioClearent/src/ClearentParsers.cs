/*
 * Maps a deserialized gateway Result onto a LorviRioClient's response properties. ParseResult
 * decides approval from the result code, copies any error details, then hands the transaction
 * payload to ParseTransaction and the token data to ParseToken, or to ParseTokenFromLinks when no
 * token response came back. The client's requiresTransactionPayload and
 * successfulTransactionResult fields must be set by the calling operation before the request,
 * because they decide approval here.
 */
using LorviRio.Clearent.Structures;
using NLog;


namespace LorviRio.Clearent
{
    public class ClearentParsers
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Approved ends true only when Code is "200" and, if a transaction is present and an
        /// expected result is set, its result code matches that expected value. For example, a void
        /// expecting "036" that gets code "200" with transaction result "000" ends not approved,
        /// with ErrorCode "000".
        /// </summary>
        public static void ParseResult(LorviRioClient c, Result r)
        {
            c.Approved = false;

            if (r.Code == "200")
            {
                c.Approved = true;
            }
            else
            {
                c.Approved = false;

                if (r.Payload.Error != null)
                {
                    c.ResultText = r.Payload.Error.ErrorMessage;
                    c.ResultCode = r.Payload.Error.ResultCode;
                    c.ErrorCode = r.Payload.Error.ResultCode;
                    c.ErrorMsg = r.Payload.Error.ErrorMessage;
                }
            }

            // ParseTransaction runs after the mismatch check and overwrites ResultText and
            // ResultCode with the transaction's values, but ErrorMsg and ErrorCode keep what the
            // check set.
            if (r.Payload.Transaction != null)
            {
                if (string.IsNullOrEmpty(c.successfulTransactionResult) == false &&
                    string.Compare(c.successfulTransactionResult, r.Payload.Transaction.ResultCode) != 0)
                {
                    c.Approved = false;
                    c.ErrorMsg = r.Payload.Transaction.DisplayMessage;
                    c.ErrorCode = r.Payload.Transaction.ResultCode;
                }

                ParseTransaction(c, r.Payload.Transaction);
            }
            else if (c.requiresTransactionPayload)
            {
                // A response without a transaction, for an operation that needs one, is refused
                // even when its code is "200".
                c.Approved = false;

                if (r.Payload.Error != null)
                {
                    c.ResultText = r.Payload.Error.ErrorMessage;
                    c.ResultCode = r.Payload.Error.ResultCode;
                    c.ErrorCode = r.Payload.Error.ResultCode;
                    c.ErrorMsg = r.Payload.Error.ErrorMessage;
                }
            }

            if (r.Payload.TokenResponse != null)
            {
                ParseToken(c, r.Payload.TokenResponse);
            }
            else
            {
                //The VaultAdd (MSR version) transaction returns the Token data with no transaction information.
                //Parse the links to find the token id and exp date.
                ParseTokenFromLinks(c, r);
            }
        }

        static void ParseToken(LorviRioClient c, TokenResponse t)
        {
            // With TokenId "1234567890" and ExpDate "1225", the token is "12345678901225".
            // VaultDelete drops the last four characters of CardToken to get back the id.
            c.CardToken = $"{t.TokenId}{t.ExpDate}";  //We combine the ID with the Exp due to a quirk in the original processor.
            c.CardExp = t.ExpDate;
            c.CardType = t.CardType;
            if (string.IsNullOrWhiteSpace(c.MaskedCardNumber))
            {
                // Runs after ParseTransaction, so a masked number the transaction supplied is kept
                // and only a missing one is built from the token's last four characters.
                c.MaskedCardNumber = $"XXXXXXXXXXXX{t.TokenId.Substring(t.TokenId.Length - 4, 4)}";
            }
            // The check passes if either name part is present, giving "Last, First" or a name with
            // one side empty.
            if (!string.IsNullOrWhiteSpace(t.CustomerFirstName + t.CustomerLastName))
            {
                c.CardHolder = $"{t.CustomerLastName}, {t.CustomerFirstName}";
            }
            
        }

        /// <summary>
        /// Each link whose Rel is exactly "token" sets the token, so with several such links the
        /// last one wins.
        /// </summary>
        internal static void ParseTokenFromLinks(LorviRioClient c, Result r)
        {
            if (r.Links != null)
            {
                foreach (Link l in r.Links)
                {
                    if (string.Compare(l.Rel, "token") == 0)
                    {
                        try
                        {
                            // With no transaction in the payload, as the MSR VaultAdd answers, the
                            // expiry and card type are read from the swiped track data, as the
                            // request sent them.
                            Request sent = new Request();
                            Transaction t = r.Payload.Transaction;
                            string exp = t != null ? t.ExpDate : sent.ParseExpDate(c.EncryptedTrackData);
                            c.CardToken = l.Id + exp;
                            c.CardExp = exp;
                            c.CardType = t != null ? t.CardType : sent.GetCardType(c.EncryptedTrackData);
                        }
                        catch (System.Exception ex)
                        {
                            logger.Error(ex);
                            // On any failure the token is emptied, so an approved VaultAdd then
                            // returns an empty string as its result.
                            c.CardToken = string.Empty;
                        }
                    }
                }
            }
        }

        static void ParseTransaction(LorviRioClient p, Transaction t)
        {
            p.ResultText = t.DisplayMessage;
            p.ResultCode = t.ResultCode;
            p.AuthNbr = t.AuthorizationCode;
            p.CardTranId = t.Id;
            p.CardEntryMethod = t.EmvEntryMethod;
            if (!string.IsNullOrWhiteSpace(t.CustomerFirstName + t.CustomerLastName))
            {
                p.CardHolder = $"{t.CustomerLastName}, {t.CustomerFirstName}";
            }
            // Masked number and card type are replaced unconditionally, while the card holder is
            // replaced only when the transaction carries a name, keeping the one read from a swipe
            // otherwise.
            p.MaskedCardNumber = t.Card;
            p.CardType = t.CardType;            
            if (p.config.TipOnDevice)
            {
                p.CounterTip = t.TipAmount;
            }
            if (t.EmvEntryMethod != null)
            {
                // This method only ever sets IsEmv to true, and copies the EMV details only when
                // the Emv block is present.
                p.IsEmv = true;
                p.EntryMethod = t.EmvEntryMethod;
                if (t.Emv != null)
                {
                    p.ApplicationId = t.Emv.ApplicationId;
                    p.ApplicationName = t.Emv.ApplicationName;
                    p.TVR = t.Emv.TerminalVerificationResults;
                    p.TranStatusInfo = t.Emv.TransactionStatusInformation;
                    p.AppTranCounter = t.Emv.ApplicationTransactionCounter;
                }
            }
        }
    }
}
