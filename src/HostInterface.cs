/*
 * Enumerations for the payment host and pinpad. Each one carries StringEnumConverter, so Json.NET
 * writes and reads it by member name, such as "Online", rather than by its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.SellaRel
{
    #region Enums
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumAuthType
    {
        Online = 0,
        Offline = 1
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumCommand
    {
        /// <summary>
        /// The numbers are explicit and not in declaration order, so code casting to or from int
        /// depends on each value and not on its position.
        /// </summary>
        Balance = 9,
        DayTotal = 11,
        StatusPP = 12,
        Payment = 8,
        Refund = 10
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumMasterPaymentStatus
    {
        NoPayment = 0,
        InProgress = 1
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumPPStateResponse
    {
        EftPosNotConnected = 0,
        ExpectedPollResponse = 1,
        ReadyToPayment = 2,
        OperationInProgress = 3,
        OccupiedEftPos = 4,
        PaymentTerminated = 5
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumPrintDataToPos
    {
        Disabled = 48,
        Enabled = 49
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumProtocol88Status {
        PrepareToWork,
        PaymentByCardRequest,
        BalanceRequest,
        ConnectionWithPinpad,
        Connected,
        ResponseSuccessful,
        ResponseFailed,
        WaitingAnswer
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumPagamentoTypology
    {
        /// <summary>
        /// ScreenChanged compares stored voucher Type integers against (int)Voucher and
        /// (int)VoucherHand, so these numbers must stay as they are.
        /// </summary>
        Card = 1,
        Voucher = 2,
        VoucherHand = 3
    }
    #endregion
}
