/*
 * Declares the COM contract a POS uses to drive a LorviRio client: a configuration call, one
 * method per transaction or device request that returns a string, and a flat set of properties.
 * The properties fall into a group a caller sets before a call (amounts, clerk, flags such as
 * Tokenize or Headless) and a group it reads afterwards (Approved, ResultCode, card and EMV
 * details). The example program drives a Clearent client in this order: config, PurchaseAmount,
 * Sale, then the result fields.
 */
using System.Runtime.InteropServices;

namespace LorviRio.Base
{
    /// <summary>
    /// The COM interface of a LorviRio client: the only way a POS reaches a class that is
    /// ClassInterfaceType.None.
    /// </summary>
    [Guid("6C1E0F7A-3B52-4C8E-9E2B-5D6A7F1C2B41")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface ILorviRioBase
    {
        /// <summary>
        /// Callers of a dual interface reach its members by vtable slot in declaration order, so
        /// adding, removing or reordering members changes the slots that early-bound COM callers
        /// were built against. SetConfig takes JSON text; the example passes an object with ApiKey
        /// and GatewayUri.
        /// </summary>
        void SetConfig(string configJson);
        string Sale();
        string Auth();
        string Capture();
        string Void();
        string Credit();
        string Adjust();
        string DebitSale();
        string VaultAdd();
        string VaultDelete();
        string VaultUpdateExp();
        string DeviceDisplayText(string cText);
        string DeviceReadCard();
        string GetOpenBatch();
        string CloseOpenBatch();
        string TransactionSearch(string invoice);
        System.Threading.Tasks.Task<string> HppValidate(string hppPayload, string hppApiKey, string domain);
        void UserCancel();

        /// <summary>
        /// The example sets only PurchaseAmount before Sale and leaves the other request fields at
        /// their defaults.
        /// </summary>
        decimal PurchaseAmount { get; set; }
        decimal GratuityAmount { get; set; }
        decimal CashBackAmount { get; set; }
        string Clerk { get; set; }
        string Receipt { get; set; }
        string TranNbr { get; set; }
        int Guest { get; set; }
        string ReceiptPrefix { get; set; }
        string Source { get; set; }
        string ReferenceCardTranId { get; set; }
        string ReferenceNumber { get; set; }
        string TransactionType { get; set; }
        string AvsZip { get; set; }
        string AVSAddress { get; set; }
        bool BuildReceipt { get; set; }
        string PaymentType { get; set; }
        bool SignatureRequired { get; set; }
        bool Tokenize { get; set; }
        bool UseCardToken { get; set; }
        bool Headless { get; set; }

        /// <summary>
        /// The example tests Approved to print either Approved or Not approved with ResultCode, and
        /// prints ErrorCode and ErrorMsg next to it.
        /// </summary>
        bool Approved { get; set; }
        string ResultCode { get; set; }
        string ResultText { get; set; }
        string AuthNbr { get; set; }
        string AVSResult { get; set; }
        string CVV2Result { get; set; }
        string ErrorCode { get; set; }
        string ErrorMsg { get; set; }
        string CardTranId { get; set; }
        string SignatureFile { get; set; }
        decimal CounterTip { get; set; }
        string CardToken { get; set; }
        string ProcessorResponse { get; set; }
        string MaskedCardNumber { get; set; }
        string CardExp { get; set; }
        string CardType { get; set; }
        string CardHolder { get; set; }
        string CardEntryMethod { get; set; }
        bool Swiped { get; set; }
        bool CardPresent { get; set; }
        string EncryptedTrackData { get; set; }
        bool IsEmv { get; set; }
        string TerminalNumber { get; set; }
        string EntryLegend { get; set; }
        string EntryMethod { get; set; }
        string ApplicationId { get; set; }
        string ApplicationName { get; set; }
        string TVR { get; set; }
        string AppCrypto { get; set; }
        string AppTranCounter { get; set; }
        string TranStatusInfo { get; set; }
        string RespCode { get; set; }
        string TranRefNumber { get; set; }
        string ValidationCode { get; set; }
        string EMVTransaction { get; set; }
    }

    /// <summary>
    /// The COM event source of a LorviRio client. The clients raise no events yet.
    /// </summary>
    [Guid("0B7D4E29-8A61-4F3C-A5D0-2E9C6B8F7A13")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface ILorviRioBaseEvents
    {
    }
}
