namespace Resto.Front.Api.SellaRel
{
    public enum EnumVoucherState : int
    {
        /// <summary>
        /// Pay states start at 1000 and refund states at 2000; the low digit marks sent (0) or
        /// unsent (1).
        /// </summary>
        PaySent = 0x3E8,
        PayUnsent = 0x3E9,
        RefundSent = 0x7D0,
        RefundUnsent = 0x7D1
    }
}
